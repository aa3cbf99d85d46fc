/*
 * Stands in for a real listener when automation is off: CardsReady is never raised, and RunAsync
 * just waits until the token is cancelled.
 */
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;

namespace SysaTix.Metadata.Listeners;

/// <summary>No-op listener used when automation is disabled.</summary>
public sealed class NoneListener : IAutomationListener
{
    public event Action<IReadOnlyList<Card>>? CardsReady;

    private readonly ILogger<NoneListener> _logger;

    public NoneListener(ILogger<NoneListener> logger) => _logger = logger;

    public Task RunAsync(CancellationToken ct)
    {
        _logger.LogInformation("Automation disabled (None). No metadata listener running.");
        // ContinueWith runs even when the delay is cancelled, so the returned task completes
        // normally and callers see no cancellation exception.
        return Task.Delay(Timeout.Infinite, ct).ContinueWith(_ => { }, TaskContinuationOptions.None);
    }
}
