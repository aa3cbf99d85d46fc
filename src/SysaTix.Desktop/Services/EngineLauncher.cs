using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SysaTix.Desktop.Services;

/// <summary>
/// Finds out whether the engine answers on its port and, on Windows, starts or stops its
/// service ("SysaTix") through an elevated sc.exe. Elsewhere the engine runs as a system
/// service the user manages, so only the probe is done and Describe names the command.
/// </summary>
public static class EngineLauncher
{
    public const string ServiceName = "SysaTix";
    private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(30);

    public enum Outcome { AlreadyRunning, Started, NotInstalled, Cancelled, TimedOut, Failed }

    public enum StopOutcome { Stopped, AlreadyStopped, NotInstalled, Cancelled, TimedOut }

    public sealed record Result(Outcome Outcome, bool EngineUp);

    /// <summary>
    /// Probes GET /api/version; when nothing answers, starts the service (Windows) and waits up
    /// to 30 seconds for it, reporting progress through status.
    /// </summary>
    public static async Task<Result> EnsureRunningAsync(EngineClient engine, Action<string> status)
    {
        status("Connecting to engine…");
        if (await IsUpAsync(engine)) return new(Outcome.AlreadyRunning, true);
        if (!OperatingSystem.IsWindows()) return new(Outcome.Failed, false);

        switch (await QueryAsync())
        {
            case null: return new(Outcome.NotInstalled, false);
            case "STOPPED":
                status("Starting engine…");
                try
                {
                    var sc = RunElevated("start " + ServiceName);
                    await sc.WaitForExitAsync();
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // UAC prompt declined
                {
                    return new(Outcome.Cancelled, false);
                }
                catch
                {
                    return new(Outcome.Failed, false);
                }
                break;
        }

        // Started now, or already starting: wait for the API to answer.
        var deadline = DateTime.UtcNow + WaitLimit;
        while (DateTime.UtcNow < deadline)
        {
            status($"Waiting for engine… {(int)(deadline - DateTime.UtcNow).TotalSeconds} s");
            if (await IsUpAsync(engine)) return new(Outcome.Started, true);
            await Task.Delay(1000);
        }
        return new(Outcome.TimedOut, false);
    }

    public static Task<Result> StartAsync(EngineClient engine) => EnsureRunningAsync(engine, _ => { });

    /// <summary>Stops the service through an elevated sc.exe and waits up to 30 seconds.</summary>
    public static async Task<StopOutcome> StopAsync()
    {
        if (!OperatingSystem.IsWindows()) return StopOutcome.NotInstalled;
        var state = await QueryAsync();
        if (state is null) return StopOutcome.NotInstalled;
        if (state == "STOPPED") return StopOutcome.AlreadyStopped;
        try
        {
            var sc = RunElevated("stop " + ServiceName);
            await sc.WaitForExitAsync();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return StopOutcome.Cancelled;
        }
        var deadline = DateTime.UtcNow + WaitLimit;
        while (DateTime.UtcNow < deadline)
        {
            if (await QueryAsync() == "STOPPED") return StopOutcome.Stopped;
            await Task.Delay(1000);
        }
        return StopOutcome.TimedOut;
    }

    /// <summary>Title and text of the notice for a result that leaves the engine down.</summary>
    public static (string Title, string Message) Describe(Result result) => result.Outcome switch
    {
        Outcome.AlreadyRunning or Outcome.Started =>
            ("Engine Running", "The engine is running."),
        Outcome.NotInstalled =>
            ("Engine Not Installed",
             $"The {ServiceName} service is not installed on this computer. Reinstall Streamin' Demon to add it."),
        Outcome.Cancelled =>
            ("Engine Not Running", "The engine was not started (the administrator prompt was cancelled)."),
        Outcome.TimedOut =>
            ("Engine Not Responding",
             "The engine service was started but did not answer within 30 seconds. It may still be starting."),
        _ when !OperatingSystem.IsWindows() =>
            ("Engine Not Running",
             "The engine is not running. Start it with:\n\n" + (OperatingSystem.IsMacOS()
                 ? "sudo launchctl kickstart system/com.dalriren.sysatix"
                 : "sudo systemctl start sysatix")),
        _ => ("Engine Not Running", "The engine service could not be started."),
    };

    private static async Task<bool> IsUpAsync(EngineClient engine)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await engine.GetVersionAsync(cts.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The service state word from "sc.exe query" (RUNNING, STOPPED, START_PENDING …), or null
    /// when the service does not exist (exit code 1060); "" when it cannot be read.
    /// </summary>
    private static async Task<string?> QueryAsync()
    {
        try
        {
            using var sc = Process.Start(new ProcessStartInfo("sc.exe", "query " + ServiceName)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            })!;
            var output = await sc.StandardOutput.ReadToEndAsync();
            await sc.WaitForExitAsync();
            if (sc.ExitCode == 1060) return null;
            // "        STATE              : 4  RUNNING"
            foreach (var line in output.Split('\n'))
                if (line.Contains("STATE")) return line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[^1].Trim();
        }
        catch { /* state unknown */ }
        return "";
    }

    private static Process RunElevated(string arguments) => Process.Start(new ProcessStartInfo("sc.exe", arguments)
    {
        UseShellExecute = true,
        Verb = "runas",
        WindowStyle = ProcessWindowStyle.Hidden,
    })!;
}
