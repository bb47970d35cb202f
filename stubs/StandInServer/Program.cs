// Stand-in for the servers the installer talks to, for running and testing it on a machine that
// can't reach them; not the real backend. It serves, over HTTPS on 127.0.0.1:443:
// - each environment's backend (https://NAME.lanvidor.com): its sign-in options from
//   ../environments.json and the client's feed under /clients/, for a token that /token issued;
// - the identity provider (https://login.lanvidor.com): discovery, a sign-in page and a token
//   endpoint for the OAuth 2 authorization code flow with PKCE.
// setup.sh makes the certificate and points the names at this machine; pack-feed.sh fills feed/.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

// The program runs from bin/<configuration>/<framework>/ inside stubs/StandInServer.
var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
var feed = Path.Combine(stubs, "feed");
const string Authority = "https://login.lanvidor.com";

var environments = JsonNode.Parse(File.ReadAllText(Path.Combine(stubs, "environments.json")))!.AsObject();
using var signingKey = RSA.Create();
signingKey.ImportFromPem(File.ReadAllText(Path.Combine(stubs, "feed-signing.private.pem")));
var certificate = X509Certificate2.CreateFromPemFile(
    Path.Combine(stubs, "certs", "server.crt"), Path.Combine(stubs, "certs", "server.key"));

var codeChallenges = new ConcurrentDictionary<string, string>();
var accessTokens = new ConcurrentDictionary<string, bool>();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

// The environment is the first label of the host name; a name not in the data file has none.
JsonObject? EnvironmentOf(HttpContext context)
    => environments[context.Request.Host.Host.Split('.')[0]] as JsonObject;

app.MapGet("/login/identityproviders", (HttpContext context) =>
    EnvironmentOf(context) is { } environment
        ? Results.Content(environment["IdentityProviders"]!.ToJsonString(), "application/json")
        : Results.NotFound());

app.MapGet("/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, object>
{
    ["issuer"] = Authority,
    ["authorization_endpoint"] = $"{Authority}/authorize",
    ["token_endpoint"] = $"{Authority}/token",
    ["response_types_supported"] = new[] { "code" },
    ["code_challenge_methods_supported"] = new[] { "S256" },
}));

// The sign-in page: its button goes to the redirect URI with a new code and the caller's state.
app.MapGet("/authorize", (string redirect_uri, string state, string code_challenge) =>
{
    var code = RandomNumberGenerator.GetHexString(32);
    codeChallenges[code] = code_challenge;
    string Encode(string value) => WebUtility.HtmlEncode(value);
    return Results.Content($"""
        <!DOCTYPE html>
        <html><body style="font-family: sans-serif; text-align: center; padding-top: 4em">
        <h1>LanviDor stand-in sign-in</h1>
        <form method="get" action="{Encode(redirect_uri)}">
        <input type="hidden" name="code" value="{code}">
        <input type="hidden" name="state" value="{Encode(state)}">
        <button type="submit" style="font-size: 1.5em">Sign in</button>
        </form></body></html>
        """, "text/html");
});

// Each code is taken once, and only with the verifier whose SHA-256 is its PKCE challenge.
app.MapPost("/token", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    var verifier = Encoding.ASCII.GetBytes(form["code_verifier"].ToString());
    if (!codeChallenges.TryRemove(form["code"].ToString(), out var challenge)
        || Base64Url.EncodeToString(SHA256.HashData(verifier)) != challenge)
    {
        return Results.Json(new Dictionary<string, string> { ["error"] = "invalid_grant" }, statusCode: 400);
    }

    var accessToken = RandomNumberGenerator.GetHexString(64);
    accessTokens[accessToken] = true;
    return Results.Json(new Dictionary<string, object>
    {
        ["access_token"] = accessToken,
        ["token_type"] = "Bearer",
        ["expires_in"] = 3600,
    });
});

// The feed: releases.*.json goes out signed, unless the environment says otherwise.
app.MapGet("/clients/{file}", (HttpContext context, string file) =>
{
    if (EnvironmentOf(context) is not { } environment)
        return Results.NotFound();

    var authorization = context.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || !accessTokens.ContainsKey(authorization["Bearer ".Length..]))
        return Results.Unauthorized();

    var path = Path.Combine(feed, Path.GetFileName(file));
    if (!File.Exists(path))
        return Results.NotFound();

    if (!file.StartsWith("releases.") || !file.EndsWith(".json"))
        return Results.File(path, "application/octet-stream");

    var text = File.ReadAllText(path);
    if (environment["SignFeed"]?.GetValue<bool>() != false)
    {
        var signature = signingKey.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        text += "\n//" + Convert.ToBase64String(signature);
    }

    return Results.Content(text, "application/json");
});

app.Run();
