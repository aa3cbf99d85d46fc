namespace SysaTix.Service;

/// <summary>
/// Writes log entries to a daily file in the configured log directory.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    // Files older than this are deleted (logs are small — one run of the
    // engine writes a few KB — so 2 weeks is a generous post-mortem window
    // without the folder ballooning).
    private const int RetentionDays = 14;
    private readonly string _dir;
    /// <summary>
    /// Static so every provider and logger in the process serialises on the same file, not just
    /// loggers from one provider.
    /// </summary>
    private static readonly Lock _lock = new();
    /// <summary>
    /// Static and unsynchronised; two threads crossing midnight may both prune, which is harmless
    /// because deletion is best-effort.
    /// </summary>
    private static DateTime _lastPruneDay = DateTime.MinValue;

    public FileLoggerProvider(string directory)
    {
        _dir = directory;
        Directory.CreateDirectory(directory);
        PruneOldLogs(directory);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, _dir, _lock);

    public void Dispose() { }

    /// <summary>
    /// Deletes *.log files last written more than <see cref="RetentionDays"/> days ago.
    /// Runs at most once per day (cheap enough to call on every write, but a
    /// sustained log storm shouldn't rescan the folder each line). Best-effort:
    /// a locked file or a missing folder is swallowed — log pruning must never
    /// destabilise the engine.
    /// </summary>
    internal static void PruneOldLogs(string dir)
    {
        var today = DateTime.Today;
        if (_lastPruneDay == today) return;
        // Set before scanning, so a failed scan is not retried until the next day.
        _lastPruneDay = today;
        try
        {
            // Compares against the file's last write time, so a file still being appended to is
            // never old enough to delete.
            var cutoff = DateTime.Now.AddDays(-RetentionDays);
            foreach (var file in Directory.EnumerateFiles(dir, "*.log"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                        File.Delete(file);
                }
                catch { /* best-effort: ignore files locked by an in-flight write */ }
            }
        }
        catch { /* directory vanished / enumeration race – ignore */ }
    }
}

internal sealed class FileLogger : ILogger
{
    private readonly string _category;
    private readonly string _dir;
    private readonly Lock _lock;

    public FileLogger(string category, string dir, Lock fileLock)
    {
        _category = category;
        _dir = dir;
        _lock = fileLock;
    }

    public IDisposable? BeginScope<TState>(TState state) => null;
    /// <summary>
    /// Trace is dropped; everything from Debug upward is written.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        // Keeps only the last segment, e.g. "SysaTix.Service.HeartbeatWorker" becomes
        // "HeartbeatWorker".
        var shortName = _category.Contains('.') ? _category[(_category.LastIndexOf('.') + 1)..] : _category;
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] [{logLevel,-11}] {shortName}: {formatter(state, exception)}";
        if (exception is not null) line += Environment.NewLine + exception;
        // The file name is taken per write, so entries after midnight go into the next day's file
        // automatically.
        var dayFile = Path.Combine(_dir, $"SysaTix-{DateTime.Now:yyyyMMdd}.log");
        try
        {
            // The shared lock stops lines from concurrent loggers interleaving or colliding on the
            // file handle.
            using (_lock.EnterScope())
                File.AppendAllText(dayFile, line + Environment.NewLine);
        }
        catch { /* never throw from logging */ }

        // Roll-off old logs after the write so today's partial log is the one
        // kept. The throttle inside PruneOldLogs keeps this cheap.
        FileLoggerProvider.PruneOldLogs(_dir);
    }
}
