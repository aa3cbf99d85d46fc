using System.Threading;

namespace SysaTix.Service;

/// <summary>
/// Shared controller to request automation / audio / delivery worker
/// restarts and read their <see cref="WorkerStatus"/>.
/// </summary>
public sealed class WorkerController
{
    /// <summary>
    /// Each token source is single-use; a restart swaps in a fresh one and cancels the old one.
    /// </summary>
    private CancellationTokenSource _automationResetCts = new CancellationTokenSource();
    private CancellationTokenSource _audioResetCts = new CancellationTokenSource();
    private CancellationTokenSource _deliveryResetCts = new CancellationTokenSource();

    /// <summary>Triggered whenever an automation worker restart is requested.</summary>
    public CancellationToken AutomationResetToken => TokenOf(_automationResetCts);
    /// <summary>Triggered whenever an audio worker restart is requested.</summary>
    public CancellationToken AudioResetToken => TokenOf(_audioResetCts);
    /// <summary>Triggered whenever a delivery worker restart is requested.</summary>
    public CancellationToken DeliveryResetToken => TokenOf(_deliveryResetCts);

    /// <summary>
    /// A source read just before a concurrent restart may already be disposed; it was cancelled
    /// first, so its token is reported as a cancelled one.
    /// </summary>
    private static CancellationToken TokenOf(CancellationTokenSource cts)
    {
        try { return cts.Token; }
        catch (ObjectDisposedException) { return new CancellationToken(canceled: true); }
    }

    /// <summary>Current automation worker status.</summary>
    public WorkerStatus AutomationStatus { get; set; } = WorkerStatus.Stopped;
    /// <summary>Current audio worker status.</summary>
    public WorkerStatus AudioStatus { get; set; } = WorkerStatus.Stopped;
    /// <summary>Current delivery worker status.</summary>
    public WorkerStatus DeliveryStatus { get; set; } = WorkerStatus.Stopped;

    /// <summary>
    /// Status is set before cancelling so a worker woken by the token already sees Restarting.
    /// </summary>
    public void RequestAutomationRestart()
    {
        AutomationStatus = WorkerStatus.Restarting;
        // Interlocked.Exchange publishes the new source atomically, so a reader of
        // AutomationResetToken gets either the old or the new token, never a torn reference.
        var oldCts = Interlocked.Exchange(ref _automationResetCts, new CancellationTokenSource());
        oldCts.Cancel();
        // A token fetched before the swap stays cancelled after Dispose; registering on it
        // afterwards can still run the callback at once.
        oldCts.Dispose();
    }

    public void RequestAudioRestart()
    {
        AudioStatus = WorkerStatus.Restarting;
        var oldCts = Interlocked.Exchange(ref _audioResetCts, new CancellationTokenSource());
        oldCts.Cancel();
        oldCts.Dispose();
    }

    public void RequestDeliveryRestart()
    {
        DeliveryStatus = WorkerStatus.Restarting;
        var oldCts = Interlocked.Exchange(ref _deliveryResetCts, new CancellationTokenSource());
        oldCts.Cancel();
        oldCts.Dispose();
    }

    /// <summary>
    /// The loop the workers share: build and run until <paramref name="resetToken"/> fires or the
    /// engine stops, then build again; after a failure, <paramref name="failed"/> is told and the
    /// next build waits 2 s.
    /// </summary>
    public static async Task RunUntilStoppedAsync(Func<CancellationToken> resetToken, Func<CancellationToken, Task> runOnce,
        Action<Exception> failed, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            using var run = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, resetToken());
            try
            {
                await runOnce(run.Token);
            }
            catch (OperationCanceledException) when (run.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                failed(ex);
                try { await Task.Delay(2000, run.Token); } catch (OperationCanceledException) { }
            }
        }
    }
}
