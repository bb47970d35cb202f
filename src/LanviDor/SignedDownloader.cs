/*
 * Downloads update data over HTTP with a bearer token handler in the pipeline, and rejects
 * downloaded text that fails signature verification against the configured RSA public keys.
 * CreateHttpClient places BearerTokenMessageHandler in front of the base class's handler, so every
 * request passes through it first. DownloadString lets the base class fetch the text, then checks
 * it before handing it back.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Velopack.Sources;
using CYSAREX.Authentication;

namespace LanviDor;

internal class SignedDownloader : HttpClientFileDownloader
{
    private readonly RSA[] _publicKeys;
    private readonly IBearerTokenProvider _tokenProvider;

    public SignedDownloader(RSA[] publicKeys, IBearerTokenProvider tokenProvider)
    {
        _publicKeys = publicKeys;
        _tokenProvider = tokenProvider;
    }

    protected override HttpClient CreateHttpClient(IDictionary<string, string>? httpRequestHeaders, double timeout)
    {
        HttpClient httpClient = new HttpClient(new BearerTokenMessageHandler(_tokenProvider)
        {
            InnerHandler = CreateHttpClientHandler()
        });
        httpClient.DefaultRequestHeaders.UserAgent.Add(UserAgent);
        foreach (var item in httpRequestHeaders ?? new Dictionary<string, string>())
            httpClient.DefaultRequestHeaders.Add(item.Key, item.Value);
        // The timeout is read as minutes, so a value of 0.5 gives a 30-second limit.
        httpClient.Timeout = TimeSpan.FromMinutes(timeout);
        return httpClient;
    }

    public override async Task<string> DownloadString(string url, IDictionary<string, string>? headers, double timeout)
    {
        string releases = await base.DownloadString(url, headers, timeout);

        // A null or empty body is returned without a check; any other body that fails verification
        // throws instead of being returned.
        if (!string.IsNullOrEmpty(releases) && !TS.Installation.VelopackSignatureHelper.VerifySignature(
                releases.AsSpan(), _publicKeys))
            throw new CryptographicException("Signature verification failed");

        return releases;
    }
}
