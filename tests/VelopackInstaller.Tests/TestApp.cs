using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(VelopackInstaller.Tests.TestApp))]

namespace VelopackInstaller.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Lets the UI thread run until the condition holds, for at most ten seconds.</summary>
    public static async Task WaitUntil(Func<bool> condition)
    {
        for (var waited = 0; !condition() && waited < 10_000; waited += 50)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.True(condition());
    }
}
