/*
 * Avalonia application class that creates the main window, keeps the process alive after that
 * window closes, and routes tray menu items to showing the window, starting the engine or stopping
 * it. The engine items bring the window forward first, so any dialogs they raise appear over it.
 * Starting and stopping go through EngineLauncher, and outcomes that need attention are shown as
 * LicenseGate notices. StopEngineAsync is shared by the Stop Engine and Exit items, and its result
 * tells Exit whether the engine is confirmed down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using SysaTix.Desktop.Services;
using SysaTix.Desktop.Views;

namespace SysaTix.Desktop;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
            // Closing the window does not end the app; it only shuts down
            // through the tray's Exit item.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // A second launch asks this instance to come forward.
            SingleInstance.ListenForShow(
                () => Dispatcher.UIThread.Post(ShowMainWindow));
        }

        base.OnFrameworkInitializationCompleted();
    }

    // ── System tray ────────────────────────────────────────────

    void OnTrayClicked(object? sender, EventArgs e) => ShowMainWindow();

    void OnTrayOpenClicked(object? sender, EventArgs e) => ShowMainWindow();

    async void OnTrayStartEngineClicked(object? sender, EventArgs e)
    {
        // Without a MainWindow there is no Engine to start and no owner for notices, so the click
        // is ignored.
        var window = MainWindowOrNull();
        if (window is null) return;
        ShowMainWindow();
        // A successful start shows nothing; a notice appears only when the engine was already
        // running or did not come up.
        var result = await EngineLauncher.StartAsync(window.Engine);
        if (result.Outcome == EngineLauncher.Outcome.AlreadyRunning)
            await LicenseGate.ShowNoticeAsync(window, "Engine Running",
                "The engine is already running.");
        else if (!result.EngineUp)
        {
            var (title, message) = EngineLauncher.Describe(result);
            await LicenseGate.ShowNoticeAsync(window, title, message);
        }
    }

    async void OnTrayStopEngineClicked(object? sender, EventArgs e)
    {
        var window = MainWindowOrNull();
        if (window is null) return;
        await StopEngineAsync(window,
            "Stop the engine?",
            "All streams and uploads stop until the engine is started again.");
    }

    async void OnTrayExitClicked(object? sender, EventArgs e)
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;
        var window = MainWindowOrNull();
        // With no MainWindow there is no owner for a confirm dialog, so Exit shuts down at once
        // without asking about the engine.
        if (window is null)
        {
            desktop.Shutdown();
            return;
        }
        // On Windows, Exit shuts down only when StopEngineAsync reports the engine down; a declined
        // or failed stop keeps the app running. Elsewhere the app cannot stop the engine, so Exit
        // shuts down once the stop command has been shown.
        if (await StopEngineAsync(window,
                "Exit and stop the engine?",
                "All streams and uploads stop until Streamin' Demon is opened again.")
            || !OperatingSystem.IsWindows())
        {
            desktop.Shutdown();
        }
    }

    /// <summary>Confirm, stop the service, and report if it is still running.
    /// Returns true when the engine is confirmed down.</summary>
    async Task<bool> StopEngineAsync(MainWindow window, string confirmTitle,
        string confirmBody)
    {
        ShowMainWindow();
        if (!OperatingSystem.IsWindows())
        {
            // On macOS and Linux the command is only displayed for the user to run, and false is
            // returned because nothing here confirms the engine stopped.
            string command = OperatingSystem.IsMacOS()
                ? "sudo launchctl kill TERM system/" +
                  "com.dalriren.sysatix"
                : "sudo systemctl stop sysatix";
            await LicenseGate.ShowNoticeAsync(window, "Stop Engine",
                $"Stop the engine with:\n\n{command}");
            return false;
        }
        bool confirmed = false;
        var dialog = ConfirmDialog.Build(confirmTitle, confirmBody);
        // The flag becomes true only when the dialog raises Confirmed; closing the dialog any
        // other way leaves it false, and nothing is stopped.
        dialog.Confirmed += () => confirmed = true;
        await dialog.ShowDialog(window);
        if (!confirmed) return false;

        var outcome = await EngineLauncher.StopAsync();
        // Stopped, AlreadyStopped and NotInstalled all count as down and yield no message;
        // Cancelled means the elevation prompt was declined; any other outcome is reported as a
        // timeout.
        string? failure = outcome switch
        {
            EngineLauncher.StopOutcome.Stopped or
            EngineLauncher.StopOutcome.AlreadyStopped or
            EngineLauncher.StopOutcome.NotInstalled => null,
            EngineLauncher.StopOutcome.Cancelled =>
                "The engine is still running (the administrator prompt was " +
                "cancelled).",
            _ =>
                "The engine did not stop within 30 seconds. It may still be " +
                "shutting down."
        };
        if (failure is not null)
        {
            await LicenseGate.ShowNoticeAsync(window, "Engine Still Running",
                failure);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Yields null when the lifetime is not a classic desktop one or when its main window is not a
    /// MainWindow.
    /// </summary>
    MainWindow? MainWindowOrNull() =>
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow
        as MainWindow;

    void ShowMainWindow()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && desktop.MainWindow is { } window)
        {
            // A hidden window is shown and a minimized one is restored to Normal before Activate
            // and Focus bring it to the front.
            if (!window.IsVisible) window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            window.Focus();
        }
    }
}
