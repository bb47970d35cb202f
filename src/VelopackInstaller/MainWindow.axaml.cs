/*
 * Asks for an environment name, lists that environment's sign-in providers as buttons, signs the
 * user in through the chosen provider, then checks for, downloads and applies the application's
 * release with Velopack. Typing is debounced for 500 ms before LoadIdentityProvidersAsync builds a
 * URL with TryBuildTenantUrl and fetches the providers. Each button's click runs
 * LoginWithProviderAsync, which passes the signed-in token provider to DownloadAndInstallAsync.
 * _operationInProgress blocks provider reloads and second logins while a sign-in or download runs,
 * and _tenantLoadVersion lets an older provider fetch see that a newer one has started. Failures
 * are logged and shown in the validation text, with the details section expanded.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Linq;
using System.Security.Cryptography;
using Velopack;
using LanviDor;
using LanviDor.Authentication;
using CYSAREX.Authentication;
using Microsoft.Extensions.Logging;

namespace VelopackInstaller;

public partial class MainWindow : Window
{
    private ILogger Log => Program.Log;

    /// <summary>
    /// Each provider load that passes the in-progress check increments this and keeps its own copy;
    /// after the HTTP response it compares the two. For example, load 1 takes 1, then load 2 raises
    /// it to 2, so load 1's late response is dropped without touching the buttons.
    /// </summary>
    private int _tenantLoadVersion;
    /// <summary>
    /// Stays true from the start of a login until its download ends; the provider load, login and
    /// Enter-key paths all check it.
    /// </summary>
    private bool _operationInProgress;

    /// <summary>
    /// Set only after a successful login, and cleared on every provider reload and every failed
    /// login, so a token from another environment is never reused.
    /// </summary>
    private IBearerTokenProvider _tokenProvider;

    public MainWindow()
    {
        InitializeComponent();

        copyright.Text = $"© LanviDor AB {DateTime.Now.Year}. All rights reserved.";
        txtLoginStatus.Text = "Enter an environment to load its sign-in options.";

        // Shows the log gathered so far, then mirrors later updates. LogUpdated may fire off the
        // UI thread, so the assignment is marshalled with a synchronous Invoke.
        log.Text = Program.Log.ToString();

        Program.Log.LogUpdated += (s, e) =>
        {
            Dispatcher.UIThread.Invoke(() => log.Text = e.Text);
        };
    }

    private void Window_Loaded(object? sender, RoutedEventArgs e)
    {
        // Without a Mica backdrop from the platform, fall back to the themed
        // layer colour so the window isn't transparent.
        if (ActualTransparencyLevel != WindowTransparencyLevel.Mica)
        {
            Background = this.TryFindResource("LayerFillBrush", out var brush)
                         && brush is IBrush ib ? ib : Brushes.White;
        }

        txtTenant.Focus();
    }

    private CancellationTokenSource? _tenantInputDebounceCts;

    /// <summary>
    /// Each keystroke cancels the previous pending wait, so only text left unchanged for 500 ms
    /// triggers a load. Typing "abc" quickly cancels the waits for "a" and "b". The same token
    /// reaches the HTTP fetch, so further typing also aborts a request already in flight.
    /// </summary>
    private async void txtTenant_TextChanged(
        object? sender,
        TextChangedEventArgs e)
    {
        // Cancel before Dispose so the previous handler's Task.Delay sees cancellation and ends in
        // the empty catch.
        _tenantInputDebounceCts?.Cancel();
        _tenantInputDebounceCts?.Dispose();
        _tenantInputDebounceCts = new CancellationTokenSource();

        var cancellationToken = _tenantInputDebounceCts.Token;

        try
        {
            await Task.Delay(500, cancellationToken);

            var tenantId = txtTenant.Text?.Trim() ?? string.Empty;

            await LoadIdentityProvidersAsync(tenantId, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // User kept typing — ignore.
        }
    }

    private void txtTenant_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !_operationInProgress)
        {
            // Enter acts like clicking the first provider button, but only while it is enabled.
            // Raising ClickEvent runs the same async handler a mouse click would.
            if (identityProviderButtons.Children
                .OfType<Button>()
                .FirstOrDefault()
                    is { IsEffectivelyEnabled: true } button)
            {
                e.Handled = true;
                button.Focus();
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }
    }

    /// <summary>
    /// Runs in two phases: the update check, whose errors return early, then the download and
    /// apply. A null result from CheckForUpdatesAsync means there is no release to move to.
    /// </summary>
    private async Task DownloadAndInstallAsync(string updateUrl, IBearerTokenProvider tokenProvider)
    {
        UpdateInfo? updates = null;
        UpdateManager? um = null;

        try
        {
            var keys = GetSigningKeys();

            // Downloads go through SignedDownloader with the embedded public keys and the
            // signed-in bearer token.
            var source = new Velopack.Sources.SimpleWebSource(updateUrl, new SignedDownloader(keys, tokenProvider));
            
            um = new UpdateManager(
                source,
                new UpdateOptions
                {
                    // Required to switch channels (e.g., stable → 2.0.0)
                    AllowVersionDowngrade = true
                });

            updateProgress.IsVisible = true;
            txtUpdateProgress.Text = "Checking for updates...";
            
            updates = await um.CheckForUpdatesAsync();
        }
        catch (CryptographicException ex)
        {
            Log.LogError(ex, "Update check failed");
            Fail("The application could not be downloaded because its signature could not be verified. Please contact TS Support.");
            return;
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Update check failed");
            Fail("Could not check for updates. Check the environment name and connection, then try again.");
            return;
        }

        if (updates is null)
        {
            Fail("No application was found for that environment.");
            return;
        }

        txtUpdateProgress.Text = $"Downloading version {updates.TargetFullRelease.Version}";

        try
        {
            // Progress may be reported off the UI thread, so the bar update is marshalled.
            await um.DownloadUpdatesAsync(updates, progress => Dispatcher.UIThread.Invoke(() => downloadProgress.Value = progress));
            
            ApplicationPersistentStorage.SaveServerUriHistory([new Uri(new Uri(updateUrl), "/")]);
            
            um.ApplyUpdatesAndRestart(updates);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Download failed");
            Fail("The download failed. See details below and try again.");
        }
    }

    /// <summary>
    /// Builds one RSA key for every embedded resource whose name ends in ".public.pem", ignoring
    /// case. With no such resources the array is empty.
    /// </summary>
    private static RSA[] GetSigningKeys()
    {
        var assembly = typeof(MainWindow).Assembly;

        return assembly.GetManifestResourceNames()
            .Where(name => name.EndsWith(".public.pem", StringComparison.OrdinalIgnoreCase))
            .Select(name =>
            {
                using var stream = assembly.GetManifestResourceStream(name)!;
                using var reader = new StreamReader(stream);

                var rsa = RSA.Create();
                rsa.ImportFromPem(reader.ReadToEnd());

                return rsa;
            })
            .ToArray();
    }

    /// <summary>
    /// Expands the details toggle so the log explaining the failure is visible next to the message.
    /// </summary>
    private void Fail(string message)
    {
        updateProgress.IsVisible = false;

        ShowValidation(message);
        
        detailsToggle.IsChecked = true;
    }

    private void ShowValidation(string message)
    {
        txtValidation.Text = message;
        txtValidation.IsVisible = true;
    }

    private void HideValidation()
    {
        txtValidation.IsVisible = false;
    }

    private async Task LoadIdentityProvidersAsync(string tenantId, CancellationToken cancellationToken)
    {
        if (_operationInProgress)
            return;

        // Incremented before clearing the UI so any fetch still in flight sees a mismatch and
        // leaves the new state alone.
        var loadVersion = Interlocked.Increment(ref _tenantLoadVersion);
        identityProviderButtons.Children.Clear();
        updateProgress.IsVisible = false;

        HideValidation();
        _tokenProvider = null;

        if (string.IsNullOrWhiteSpace(tenantId))
        {
            txtLoginStatus.Text =
                "Enter an environment to load its sign-in options.";

            return;
        }

        if (!TryBuildTenantUrl(
                tenantId,
                "/login/identityproviders",
                out var providersUrl))
        {
            txtLoginStatus.Text =
                "Enter an environment to load its sign-in options.";

            ShowValidation("Enter a valid environment name.");
            return;
        }

        txtLoginStatus.Text =
            "Loading sign-in options…";

        try
        {
            using var client = new HttpClient();

            var response =
                await client.GetAsync(
                    providersUrl,
                    cancellationToken);

            // The text may have changed while awaiting; if so, a newer load owns the buttons and
            // this result is dropped.
            if (loadVersion != _tenantLoadVersion)
                return;

            if (!response.IsSuccessStatusCode)
            {
                txtLoginStatus.Text =
                    "Could not fetch identity providers for this environment";

                return;
            }

            using var responseStream =
                await response.Content.ReadAsStreamAsync(cancellationToken);

            var identityProviders =
                await System.Text.Json.JsonSerializer.DeserializeAsync(
                    responseStream,
                    InstallerJsonSerializerContext.Default.IdentityProviderArray,
                    cancellationToken);

            if (identityProviders is null || identityProviders.Length == 0)
            {
                txtLoginStatus.Text =
                    "No identity providers configured for this environment";

                return;
            }

            // Support providers are never shown. If they are the only ones configured, a separate
            // message is shown.
            var visibleProviders =
                identityProviders
                    .Where(p =>
                        p.RoleType !=
                        IdentityProviderRole.TSSupportIdentityProvider)
                    .ToArray();

            if (visibleProviders.Length == 0)
            {
                txtLoginStatus.Text = "No login providers available";
                return;
            }

            foreach (var provider in visibleProviders)
            {
                var button = new Button
                {
                    Content =
                        provider.DisplayName
                        ?? provider.ProviderType.ToString()
                };

                button.Classes.Add("provider");
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment =
                    HorizontalAlignment.Center;

                // Azure AD buttons get the provider object itself as Content instead of a string.
                // A display name equal to the environment name is replaced on the provider, which
                // also changes the later "Signing in with" text.
                if (provider.ProviderType == IdentityProviderType.AzureAD)
                {
                    button.Content = provider;
                    if (provider.DisplayName == tenantId)
                        provider.DisplayName = "Sign in with Microsoft";
                }


                // The lambda captures this provider and the environment name that loaded it; a
                // later text change clears these buttons before they could use another
                // environment.
                button.Click += async (_, _) =>
                    await LoginWithProviderAsync(
                        provider,
                        tenantId);

                identityProviderButtons.Children.Add(button);
            }

            txtLoginStatus.Text =
                "Choose how to sign in.";
        }
        catch (OperationCanceledException)
        when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellations that don't come from the debounce token, such as an HttpClient
            // timeout, fall through the filtered catch above and are reported here as failures.
            Log.LogError(ex, "Identity provider fetch failed");
            
            txtLoginStatus.Text =
                "Failed to load login providers";
        }
    }

    private async Task LoginWithProviderAsync(
    IdentityProvider identityProvider,
    string tenantId)
    {
        if (_operationInProgress)
            return;

        // The update URL is built before anything is locked, so an invalid name returns without
        // disabling the buttons.
        if (!TryBuildTenantUrl(
                tenantId,
                "/clients/",
                out var updateUrl))
        {
            ShowValidation("Enter a valid environment name.");
            return;
        }

        // The flag and the disabled buttons stop a second login or a provider reload from starting
        // while this one runs.
        _operationInProgress = true;
        SetProviderButtonsEnabled(false);

        txtLoginStatus.Text =
            $"Signing in with {identityProvider.DisplayName ?? identityProvider.ProviderType.ToString()}...";

        try
        {
            var provider = new AvaloniaOidcBearerTokenProvider(identityProvider, TopLevel.GetTopLevel(this));

            var success = await provider.LoginAsync("", default);

            if (!success)
            {
                txtLoginStatus.Text =
                    "Login failed";
                
                _tokenProvider = null;

                return;
            }

            _tokenProvider = provider;

            txtLoginStatus.Text =
                "Login successful";

            // Awaited inside the try so the lock holds through the download;
            // DownloadAndInstallAsync handles and reports its own errors.
            await DownloadAndInstallAsync(
                updateUrl,
                _tokenProvider);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Login failed");
            
            txtLoginStatus.Text =
                "Login failed";
            
            _tokenProvider = null;
        }
        finally
        {
            // Runs on every exit path, including the early return after a failed login.
            _operationInProgress = false;
            SetProviderButtonsEnabled(true);
        }
    }

    private static bool TryBuildTenantUrl(
        string tenantId,
        string path,
        out string url)
    {
        url = string.Empty;

        tenantId = tenantId?.Trim();

        if (string.IsNullOrEmpty(tenantId) ||
            !TenantLabelRegex().IsMatch(tenantId))
        {
            return false;
        }

        url = $"https://{tenantId}.lanvidor.com{path}";

        return true;
    }

    private void SetProviderButtonsEnabled(bool enabled)
    {
        foreach (var button in identityProviderButtons.Children.OfType<Button>())
            button.IsEnabled = enabled;
    }

    /// <summary>
    /// One letter or digit, then optionally up to 61 letters, digits or hyphens and a final letter
    /// or digit: 1 to 63 characters, ignoring case.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[a-z0-9]([a-z0-9\-]{0,61}[a-z0-9])?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex TenantLabelRegex();
}
