/*
 * Obtains an OAuth2 access token through an authorization-code flow with PKCE and keeps it for
 * reuse. GetTokenAsync builds a session from the IdentityProvider settings, shows the sign-in page
 * through WebAuthenticationBroker on the given TopLevel, then exchanges the returned result for a
 * token. LoginAsync only reports whether that produced a non-empty token. The token is held in one
 * field, so once a flow succeeds, every later call returns that same value without signing in
 * again.
 */
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.OAuth2;
using Avalonia.Platform;
using CYSAREX.Authentication;

namespace LanviDor.Authentication;

internal class AvaloniaOidcBearerTokenProvider : IBearerTokenProvider
{
    private readonly IdentityProvider _identityProvider;
    private readonly TopLevel _topLevel;
    /// <summary>
    /// Stays null until a flow yields a token; if the exchange returns a null AccessToken it
    /// remains null, so the next call starts the whole sign-in again.
    /// </summary>
    private string? _accessToken;

    public AvaloniaOidcBearerTokenProvider(IdentityProvider identityProvider, TopLevel topLevel)
    {
        _identityProvider = identityProvider;
        _topLevel = topLevel;
    }

    public async Task<string?> GetTokenAsync(CancellationToken cancellationToken)
    {
        if (_accessToken is not null)
        {
            return _accessToken;
        }

        var session = await AuthorizationCodePkceSession.CreateAsync(
            _identityProvider.Authority,
            _identityProvider.ClientId,
            _identityProvider.RedirectUri,
            _identityProvider.Scopes,
            cancellationToken: cancellationToken);

        // CallbackFilter lets the session pick out the redirect that carries its own authorization
        // response, and the dialog factory below supplies the embedded web view.
        var options = new WebAuthenticatorOptions(session.AuthorizationUri, session.RedirectUri)
        {
            NonPersistent = false,
            NativeWebDialogFactory = CreateWebDialog,
            Mode = default,
            BrowserOptions = new BrowserOptions()
            {
                CallbackFilter = session.IsCallbackFor,
            },
        };

        var result = await WebAuthenticationBroker.AuthenticateAsync(_topLevel, options);
        var response = await session.ExchangeCodeAsync(result, cancellationToken: cancellationToken);

        return _accessToken = response.AccessToken;
    }

    private NativeWebDialog CreateWebDialog()
    {
        var dialog = new NativeWebDialog
        {
            Title = "LanviDor",
            CanUserResize = false,
        };

        // Platform-specific web view setup: on Windows the view may sign in with the OS primary
        // account, while the Apple and GTK views get a data store that is not kept.
        dialog.EnvironmentRequested += (_, e) =>
        {
            if (e is WindowsWebView2EnvironmentRequestedEventArgs windowsArgs)
            {
                windowsArgs.AllowSingleSignOnUsingOSPrimaryAccount = true;
            }

            if (e is AppleWKWebViewEnvironmentRequestedEventArgs appleArgs)
            {
                appleArgs.NonPersistentDataStore = true;
            }

            if (e is GtkWebViewEnvironmentRequestedEventArgs gtkArgs)
            {
                gtkArgs.EphemeralDataManager = true;
            }
        };

        return dialog;
    }

    public async Task<bool> LoginAsync(string message, CancellationToken cancellationToken)
    {
        var token = await GetTokenAsync(cancellationToken);
        return !string.IsNullOrEmpty(token);
    }
}
