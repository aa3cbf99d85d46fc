namespace SysaTix.Service;

/// <summary>
/// Times of the audio worker's capture restarts, counted over the last 30 days for the ledger's
/// <c>restarts30d</c>. Held in memory, so the count starts again with the engine.
/// </summary>
public sealed class CaptureRestartHistory
{
    private static readonly TimeSpan Window = TimeSpan.FromDays(30);
    private readonly Queue<DateTime> _restarts = new();
    private readonly Lock _lock = new();

    public void Record()
    {
        using (_lock.EnterScope())
            _restarts.Enqueue(DateTime.UtcNow);
    }

    public int CountInWindow()
    {
        using (_lock.EnterScope())
        {
            var cutoff = DateTime.UtcNow - Window;
            while (_restarts.Count > 0 && _restarts.Peek() < cutoff)
                _restarts.Dequeue();
            return _restarts.Count;
        }
    }
}
