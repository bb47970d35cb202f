using Avalonia;
using Velopack;

namespace VelopackInstaller;

internal static class Program
{
    /// <summary>
    /// Everything the installer logs; the main window shows it in its log box.
    /// </summary>
    public static TextLogger Log { get; } = new();

    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must run first: it handles install, update and uninstall hooks and may exit or
        // restart the process before any window opens.
        VelopackApp.Build().Run();

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
