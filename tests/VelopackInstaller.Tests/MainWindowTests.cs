/*
 * Drives the main window on the headless platform through its first state, its refusal of bad
 * environment names and its log panel. WaitUntil lets queued UI work run before a check. The log
 * test goes through the static Program.Log that every window shares.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Logging;

namespace VelopackInstaller.Tests;

public class MainWindowTests
{
    private const string Prompt = "Enter an environment to load its sign-in options.";

    [AvaloniaFact]
    public async Task Opens_with_the_prompt_the_focused_environment_box_and_this_years_copyright()
    {
        var window = new MainWindow();
        window.Show();
        // Waits for the focus to land instead of checking it straight after Show; WaitUntil runs
        // queued UI jobs meanwhile.
        await TestApp.WaitUntil(() => window.txtTenant.IsFocused);

        Assert.Equal(Prompt, window.txtLoginStatus.Text);
        Assert.Equal($"© LanviDor AB {DateTime.Now.Year}. All rights reserved.", window.copyright.Text);
        Assert.False(window.txtValidation.IsVisible);
    }

    /// <summary>
    /// Both names are refused: one starts with a hyphen and the other holds a dot.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("-abc")]
    [InlineData("a.b")]
    public async Task An_invalid_environment_name_is_refused_and_clearing_it_brings_the_prompt_back(string name)
    {
        var window = new MainWindow();
        window.Show();

        window.txtTenant.Text = name;
        await TestApp.WaitUntil(() => window.txtValidation.IsVisible);
        Assert.Equal("Enter a valid environment name.", window.txtValidation.Text);
        // A refused name also leaves the provider area without buttons.
        Assert.Empty(window.identityProviderButtons.Children);

        window.txtTenant.Text = "";
        await TestApp.WaitUntil(() => !window.txtValidation.IsVisible);
        Assert.Equal(Prompt, window.txtLoginStatus.Text);
    }

    [AvaloniaFact]
    public void The_log_box_shows_what_was_logged_and_the_toggle_shows_and_hides_it()
    {
        var window = new MainWindow();
        window.Show();
        Assert.False(window.log.IsVisible);

        // TextLogger raises LogUpdated on the thread that logged, and here that is the UI thread.
        // The text is therefore already in the box on the next line, with no wait.
        Program.Log.LogError("Something went wrong {Number}", 42);
        Assert.Contains("Something went wrong 42", window.log.Text);

        window.detailsToggle.IsChecked = true;
        Assert.True(window.log.IsVisible);
        window.detailsToggle.IsChecked = false;
        Assert.False(window.log.IsVisible);
    }
}
