/*
 * Keeps one desktop instance per session. The first process to take a named mutex holds it in a
 * static field and waits on a named auto-reset event; later processes set that event so the
 * running instance shows its window. Both names use the Local\ prefix, so they are scoped to the
 * current session.
 */
using System;
using System.Threading;

namespace SysaTix.Desktop.Services;

public static class SingleInstance
{
    private const string MutexName = @"Local\SysaTix.Desktop";
    private const string ShowEvent  = @"Local\SysaTix.Desktop.Show";

    private static Mutex? _mutex;

    public static bool TryClaim()
    {
        try
        {
            _mutex = new Mutex(false, MutexName);
            // WaitOne(0) tests without blocking; an abandoned mutex is granted to the caller, so
            // that case also counts as claimed.
            try { if (_mutex.WaitOne(0)) return true; }
            catch (AbandonedMutexException) { return true; }
            return false;
        }
        catch
        {
            return true; // If mutex creation fails, proceed normally
        }
    }

    /// <summary>Signals the already-running instance to show its window.</summary>
    public static void SignalExisting()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            if (EventWaitHandle.TryOpenExisting(ShowEvent, out var ev))
                using (ev) ev.Set();
        }
        catch { }
    }

    public static void ListenForShow(Action show)
    {
        if (!OperatingSystem.IsWindows()) return;
        EventWaitHandle ev;
        try
        {
            ev = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEvent);
        }
        catch { return; }
        var t = new Thread(() =>
        {
            while (ev.WaitOne()) { show(); }
        })
        { IsBackground = true, Name = "SingleInstance.Show" };
        t.Start();
    }
}
