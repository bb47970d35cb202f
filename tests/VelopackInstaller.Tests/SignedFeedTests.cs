/*
 * Tests the signed feed format from both ends. VelopackSignatureHelper.VerifySignature is checked
 * against feeds signed here with keys made for the test run. SignedDownloader is checked against a
 * one-shot HttpListener on loopback, which records the Authorization header it received. Sign
 * builds the same layout that VerifySignature reads: the text, a line break, then "//" and the
 * Base64 signature of the text's UTF-8 bytes.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CYSAREX.Authentication;
using LanviDor;
using TS.Installation;

namespace VelopackInstaller.Tests;

public class SignedFeedTests
{
    private const string Feed = "{\"Assets\":[{\"Version\":\"2.0.0\"}]}";

    /// <summary>
    /// The two keys are created once for the class. OtherKey never signs anything, so it is a key
    /// that never matches.
    /// </summary>
    private static readonly RSA SigningKey = RSA.Create(2048);
    private static readonly RSA OtherKey = RSA.Create(2048);

    private static string Sign(string text, RSA key)
        => text + "\n//" + Convert.ToBase64String(
            key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    [Fact]
    public void A_feed_signed_by_any_one_of_the_keys_is_accepted()
    {
        // Each key is tried in turn, so the signer may come second. Trailing whitespace is trimmed
        // before the last line is found, so an extra line break still verifies.
        Assert.True(VelopackSignatureHelper.VerifySignature(Sign(Feed, SigningKey), [OtherKey, SigningKey]));
        Assert.True(VelopackSignatureHelper.VerifySignature(Sign(Feed, SigningKey) + "\n", [SigningKey]));
    }

    [Fact]
    public void A_changed_unsigned_or_badly_signed_feed_or_no_key_is_refused()
    {
        var signed = Sign(Feed, SigningKey);

        // Changing one character changes the bytes that are hashed, so verification fails even
        // though the signature line is untouched.
        Assert.False(VelopackSignatureHelper.VerifySignature(signed.Replace("2.0.0", "2.0.1"), [SigningKey]));
        Assert.False(VelopackSignatureHelper.VerifySignature(signed, [OtherKey]));
        // With no line break there is no signature line, so false comes back before any key is
        // tried.
        Assert.False(VelopackSignatureHelper.VerifySignature(Feed, [SigningKey]));
        // This line starts with "//", but the rest fails TryFromBase64Chars.
        Assert.False(VelopackSignatureHelper.VerifySignature(Feed + "\n//not base64!", [SigningKey]));
        // An empty key array ends the loop without a match.
        Assert.False(VelopackSignatureHelper.VerifySignature(signed, []));
    }

    private sealed class FixedTokenProvider : IBearerTokenProvider
    {
        /// <summary>
        /// Returns a fixed value so the test can compare the exact header that is sent.
        /// </summary>
        public Task<string> GetTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult("test-token");
    }

    /// <summary>Serves one response with the given body and returns the request's Authorization header.</summary>
    private static async Task<(string? Result, string? Authorization)> Download(string body)
    {
        // Binding to port 0 lets the system choose a free port. The probe is stopped so that
        // HttpListener can use that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        // Serving runs on its own task while the download proceeds. It answers one request only,
        // then yields that request's Authorization header.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            return context.Request.Headers["Authorization"];
        });

        var downloader = new SignedDownloader([SigningKey], new FixedTokenProvider());
        try
        {
            var result = await downloader.DownloadString($"http://127.0.0.1:{port}/releases.linux.json", null, 1);
            return (result, await serve);
        }
        catch
        {
            // The serving task is still awaited on failure before the download's exception is
            // rethrown.
            await serve;
            throw;
        }
    }

    [Fact]
    public async Task The_downloader_sends_the_bearer_token_and_returns_a_signed_feed_as_it_came()
    {
        var signed = Sign(Feed, SigningKey);

        var (result, authorization) = await Download(signed);

        Assert.Equal(signed, result);
        Assert.Equal("Bearer test-token", authorization);
    }

    [Fact]
    public async Task The_downloader_refuses_an_unsigned_feed_and_passes_an_empty_body_through()
    {
        // An unsigned body makes the downloader throw a CryptographicException.
        await Assert.ThrowsAsync<CryptographicException>(() => Download(Feed));
        // An empty body comes back as an empty string instead of being refused.
        Assert.Equal("", (await Download("")).Result);
    }
}
