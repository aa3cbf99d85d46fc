using Avalonia;
using Avalonia.ReactiveUI;

namespace SysaTix.Desktop;

static class Program
{
    /// <summary>
    /// Windows UI and COM calls need the main thread to be single threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // A second launch asks the running instance to show its window and
        // exits here, before any engine, tray icon, or window is created.
        if (!Services.SingleInstance.TryClaim())
        {
            // Only the instance that claimed ownership starts Avalonia; this one signals and
            // returns.
            Services.SingleInstance.SignalExisting();
            return;
        }
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseReactiveUI()
            .WithInterFont()
            .LogToTrace();
}
