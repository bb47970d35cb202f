/*
 * Runs the window end to end against the local HTTPS backend in stubs/, which answers by the
 * environment name taken from the host. OpenWithEnvironment types a name and waits until the
 * status shows neither the prompt nor the loading text. Each UI test therefore starts from the
 * outcome of one request for sign-in options. The last test leaves the window alone and checks the
 * server history file written to disk.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using LanviDor.Authentication;

namespace VelopackInstaller.Tests;

/// <summary>
/// Runs the window against the stand-in backend in stubs/, which must be set up and running.
/// </summary>
public class StandInTests
{
    private static async Task<MainWindow> OpenWithEnvironment(string name)
    {
        var window = new MainWindow();
        window.Show();
        window.txtTenant.Text = name;
        // The status text is the only sign that loading has ended. WaitUntil fails after ten
        // seconds if the status stays on either of these texts.
        await TestApp.WaitUntil(() => window.txtLoginStatus.Text is not ("Loading sign-in options…"
            or "Enter an environment to load its sign-in options."));
        return window;
    }

    [AvaloniaFact]
    public async Task An_environment_lists_its_providers_without_support_ones_and_azure_ad_as_microsoft()
    {
        var window = await OpenWithEnvironment("contoso");

        Assert.Equal("Choose how to sign in.", window.txtLoginStatus.Text);
        var buttons = window.identityProviderButtons.Children.OfType<Button>().ToArray();
        Assert.Equal(2, buttons.Length);
        Assert.Equal("Contoso ID", buttons[0].Content);
        // The second button holds the IdentityProvider itself rather than a string, so the name it
        // shows comes from DisplayName.
        var azureAd = Assert.IsType<IdentityProvider>(buttons[1].Content);
        Assert.Equal("Sign in with Microsoft", azureAd.DisplayName);
    }

    /// <summary>
    /// Each row pairs an environment name with the status message the window shows for it. The
    /// provider area stays empty in every row.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("supportonly", "No login providers available")]
    [InlineData("noproviders", "No identity providers configured for this environment")]
    [InlineData("unknown", "Could not fetch identity providers for this environment")]
    [InlineData("offline", "Failed to load login providers")]
    public async Task An_environment_without_options_to_show_says_why(string name, string message)
    {
        var window = await OpenWithEnvironment(name);

        Assert.Equal(message, window.txtLoginStatus.Text);
        Assert.Empty(window.identityProviderButtons.Children);
    }

    [AvaloniaFact]
    public async Task Enter_in_the_environment_box_presses_the_first_provider_button()
    {
        var window = await OpenWithEnvironment("contoso");
        // Focus goes back to the environment box so the Enter key press goes to it.
        window.txtTenant.Focus();

        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        Assert.Equal("Signing in with Contoso ID...", window.txtLoginStatus.Text);
        // This is checked right after the key press, with no wait: every provider button is
        // already disabled.
        Assert.All(window.identityProviderButtons.Children, button => Assert.False(button.IsEnabled));
    }

    [Fact]
    public void The_server_history_is_saved_encrypted()
    {
        var directory = Directory.CreateTempSubdirectory();
        var previous = Environment.CurrentDirectory;
        // The history file is found by a relative path, so the test first switches to a new
        // temporary directory.
        Environment.CurrentDirectory = directory.FullName;
        try
        {
            ApplicationPersistentStorage.SaveServerUriHistory([new Uri("https://contoso.lanvidor.com/")]);

            var saved = File.ReadAllBytes(Path.Combine(@"..\settings\", "servers.dat"));
            Assert.NotEmpty(saved);
            // The host name must not appear in the saved bytes read as UTF-8 text, so the history
            // is not stored in plain form.
            Assert.DoesNotContain("contoso", System.Text.Encoding.UTF8.GetString(saved));
        }
        finally
        {
            // The previous directory is restored so that later tests run where they started.
            Environment.CurrentDirectory = previous;
            directory.Delete(true);
        }
    }
}
