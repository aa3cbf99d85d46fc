/*
 * Once per window, after a startup pause, this background loop builds one space-separated
 * key=value log line. It draws on counters from the tokenizer, the delivery worker's ICY and HLS
 * subscribers, the jitter buffer, capture health and restart history, plus process statistics.
 * Each cumulative counter becomes a per-window figure by subtracting a baseline saved on the
 * previous pass, and that baseline is then replaced. Any alarm condition sets a degraded flag and
 * records a reason, which raises the line from Information to Warning and appends the reasons. All
 * baseline state is read and written only by EmitOneWindow, which only the ExecuteAsync loop
 * calls.
 */
using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaTix.Delivery.Segmenting;
using SysaTix.Delivery.Upload;
using SysaTix.Pipeline;
using SysaTix.Audio;

namespace SysaTix.Service;

/// <summary>
/// Periodic ledger emitter. Reads existing counters at a fixed cadence and logs
/// one structured summary line per window to the regular logger.
///
/// Per-subscriber figures are interval sums since the previous emit, so
/// consecutive windows do not double-count. An ICY subscriber that made no
/// socket writes during a window (after having written before) is flagged as
/// stalled.
///
/// Cadence is fixed at 60 s.
/// </summary>
public class ChunkLedgerWorker : BackgroundService
{
    /// <summary>IcyStreamer socket-write avg/max alarm thresholds.</summary>
    private const double IcyWriteAvgAlarmMs = 50.0;
    /// <summary>
    /// The write checks run in the order stall, max, then avg as an else-if chain, so a subscriber
    /// adds at most one write alarm per window.
    /// </summary>
    private const double IcyWriteMaxAlarmMs = 500.0;

    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    /// <summary>
    /// The first line is logged after StartupDelay plus one Window, so about 90 s after start.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);

    private readonly TokenizerService _tokenizer;
    private readonly DeliveryWorker _delivery;
    private readonly CaptureHealthState _captureHealth;
    private readonly CaptureRestartHistory _restartHistory;
    private readonly ILogger<ChunkLedgerWorker> _logger;

    // Progress baselines. Each line reports the change since the last ledger
    // window rather than the ever-growing running total.
    private long _prevEmittedSeq;
    private long _prevSilenceFill;
    private long _prevEvicted;
    private long _prevRefillCount;
    private long _prevCaptureFrames;
    private TimeSpan _prevCaptureElapsed;
    /// <summary>
    /// Keyed by the subscriber Guid from both the ICY and HLS snapshots. A missing key reads as all
    /// zeros, so a new subscriber's first window reports its full running totals.
    /// </summary>
    private readonly Dictionary<Guid, (long Packets, long Gaps, long Dropped)> _prevSubs = new();
    /// <summary>
    /// A stored write count above zero is what later lets a window with no writes count as a stall.
    /// </summary>
    private readonly Dictionary<Guid, (long Writes, long TotalTicks)> _prevIcyWrites = new();

    public ChunkLedgerWorker(
        TokenizerService tokenizer,
        DeliveryWorker delivery,
        CaptureHealthState captureHealth,
        CaptureRestartHistory restartHistory,
        ILogger<ChunkLedgerWorker> logger)
    {
        _tokenizer = tokenizer;
        _delivery = delivery;
        _captureHealth = captureHealth;
        _restartHistory = restartHistory;
        _logger = logger;
    }

    /// <summary>
    /// Cancellation during either delay ends the loop without error. Each later delay starts only
    /// after the previous emit has finished, so windows are spaced by Window plus emit time.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(StartupDelay, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Seeds only the sequence baseline. The other baselines start at zero, so their first
        // window also includes whatever accumulated during the startup delay.
        _prevEmittedSeq = _tokenizer.EmittedSequenceCount;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(Window, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                // An exception from one emit is logged and the loop continues, so a failing
                // counter source does not stop later windows.
                EmitOneWindow();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ChunkLedger window emit faulted.");
            }
        }
    }

    private void EmitOneWindow()
    {
        long curEmitted = _tokenizer.EmittedSequenceCount;
        // A drop in the counter is clamped to zero. Example: baseline 1000 and current 1240 give
        // captured=240, firstSeq=1001, lastSeq=1240. With no new sequences, firstSeq comes out one
        // above lastSeq.
        long emittedDelta = Math.Max(0L, curEmitted - _prevEmittedSeq);
        long firstSeq = _prevEmittedSeq + 1;
        long lastSeq = curEmitted;
        _prevEmittedSeq = curEmitted;

        var line = new System.Text.StringBuilder();
        line.Append("[ChunkLedger] ")
            .Append("window=60s ")
            .Append("captured=").Append(emittedDelta).Append(' ')
            .Append("firstSeq=").Append(firstSeq).Append(' ')
            .Append("lastSeq=").Append(lastSeq).Append(' ');

        bool degraded = false;
        var alarmReasons = new List<string>();

        // Each ICY subscriber adds icy[name]=packets/gaps for the window.
        foreach (var (id, icy) in _delivery.IcyStreamerSnapshot())
        {
            var snap = icy.GetLedgerSnapshot();
            long packets = snap.Consumed;
            long gaps = snap.Gaps;
            // The broadcaster keeps its own drop count per subscriber id, separate from the
            // streamer's gap count.
            long dropped = _tokenizer.Broadcaster.GetDropCount(id);

            var prev = _prevSubs.TryGetValue(id, out var p) ? p : (Packets: 0L, Gaps: 0L, Dropped: 0L);
            long pDelta = packets - prev.Packets;
            long gapsDelta = gaps - prev.Gaps;
            long drDelta = dropped - prev.Dropped;
            // The dictionary is shared by the ICY and HLS loops, so one Guid must not appear in both
            // snapshots. Entries are never removed, so departed subscribers stay in the map.
            _prevSubs[id] = (packets, gaps, dropped);

            line.Append("icy[").Append(icy.Name).Append("]=")
                .Append(pDelta).Append('/').Append(gapsDelta).Append(' ');

            // Any new gap or broadcaster drop in the window marks the whole line degraded.
            if (gapsDelta > 0 || drDelta > 0)
            {
                degraded = true;
                alarmReasons.Add($"ICY[{icy.Name}] gaps={gapsDelta} broadcasterDrops={drDelta}");
            }

            var writes = icy.GetWriteLatencySnapshot();
            long writesNow = writes.Count;
            long totalTicksNow = writes.TicksSum;
            long maxTicksNow = writes.TicksMax;

            var prevWrite = _prevIcyWrites.TryGetValue(id, out var pw) ? pw : (Writes: 0L, TotalTicks: 0L);
            long wDelta = writesNow - prevWrite.Writes;
            // The tick sum is only differenced when writes happened, which keeps avgMs at zero for
            // an idle window. Example: 200 writes and 20,000,000 ticks at a Frequency of
            // 10,000,000 give 100,000 ticks per write, which is 10.0 ms.
            long ticksDelta = wDelta > 0 ? totalTicksNow - prevWrite.TotalTicks : 0L;
            _prevIcyWrites[id] = (writesNow, totalTicksNow);

            double avgMs = wDelta > 0 && Stopwatch.Frequency > 0
                ? (double)ticksDelta / wDelta * 1000.0 / Stopwatch.Frequency
                : 0.0;
            // The max comes straight from the snapshot's TicksMax, with no baseline subtracted.
            double maxMs = maxTicksNow * 1000.0 / Stopwatch.Frequency;

            line.Append("icyWriteAvgMs[").Append(icy.Name).Append("]=")
                .Append(avgMs.ToString("F1")).Append(' ')
                .Append("icyWriteMaxMs[").Append(icy.Name).Append("]=")
                .Append(maxMs.ToString("F1")).Append(' ');

            // Skipped for a subscriber with no stored writes, so one that is new or has never
            // written cannot raise a stall or backpressure alarm.
            if (prevWrite.Writes > 0)
            {
                if (wDelta == 0)
                {
                    degraded = true;
                    alarmReasons.Add($"ICY[{icy.Name}] no socket writes in window (stall)");
                }
                else if (maxMs >= IcyWriteMaxAlarmMs)
                {
                    degraded = true;
                    alarmReasons.Add($"ICY[{icy.Name}] socket write max {maxMs:F0} ms (backpressure)");
                }
                else if (avgMs >= IcyWriteAvgAlarmMs)
                {
                    degraded = true;
                    alarmReasons.Add($"ICY[{icy.Name}] socket write avg {avgMs:F0} ms (backpressure)");
                }
            }
        }

        // HLS segmenters get the same packet, gap and drop accounting as ICY, but no write-latency
        // checks.
        foreach (var (id, segmenter, label) in _delivery.HlsSegmenterSnapshot())
        {
            var snap = segmenter.GetLedgerSnapshot();
            long packets = snap.Consumed;
            long gaps = snap.Gaps;
            long dropped = _tokenizer.Broadcaster.GetDropCount(id);

            var prev = _prevSubs.TryGetValue(id, out var p) ? p : (Packets: 0L, Gaps: 0L, Dropped: 0L);
            long pDelta = packets - prev.Packets;
            long gapsDelta = gaps - prev.Gaps;
            long drDelta = dropped - prev.Dropped;
            // Shares _prevSubs with the ICY loop, so a Guid present in both snapshots would
            // overwrite the other's baseline.
            _prevSubs[id] = (packets, gaps, dropped);

            line.Append("hls[").Append(label).Append("]=")
                .Append(pDelta).Append('/').Append(gapsDelta).Append(' ');

            if (gapsDelta > 0 || drDelta > 0)
            {
                degraded = true;
                alarmReasons.Add($"HLS[{label}] gaps={gapsDelta} broadcasterDrops={drDelta}");
            }
        }

        var jitter = _tokenizer.JitterBuffer;
        // With no jitter buffer, the jitter fields are left out and their baselines stay put. If a
        // buffer appears later, its first deltas cover everything since the last stored values.
        if (jitter is not null)
        {
            long silFill = jitter.SilenceFillBytes;
            long evicted = jitter.EvictedBytes;
            long refills = jitter.RefillCount;
            long silFillDelta = silFill - _prevSilenceFill;
            long evictedDelta = evicted - _prevEvicted;
            long refillsDelta = refills - _prevRefillCount;
            _prevSilenceFill = silFill;
            _prevEvicted = evicted;
            _prevRefillCount = refills;

            // Depth is the current value, not a delta.
            line.Append("jitterSilenceB=").Append(silFillDelta).Append(' ')
                .Append("jitterEvictB=").Append(evictedDelta).Append(' ')
                .Append("jitterDepthB=").Append(jitter.CurrentDepthBytes).Append(' ')
                .Append("jitterRefills=").Append(refillsDelta).Append(' ');

            // Silence fill, eviction and refills are each checked separately, so one window can
            // add up to three jitter reasons.
            if (silFillDelta > 0)
            {
                degraded = true;
                alarmReasons.Add($"jitter silence-fill bytes={silFillDelta}");
            }
            if (evictedDelta > 0)
            {
                degraded = true;
                alarmReasons.Add($"jitter eviction bytes={evictedDelta}");
            }
            if (refillsDelta > 0)
            {
                degraded = true;
                alarmReasons.Add($"jitter deep-drain refills={refillsDelta}");
            }
        }

        var cap = _captureHealth.Get();
        long captureFramesNow = cap.Frames;
        long capDeltaFrames = captureFramesNow - _prevCaptureFrames;
        // Uses the capture's own elapsed time rather than Window, so a late or early wake does not
        // skew the rate.
        var elapsedDelta = cap.Elapsed - _prevCaptureElapsed;
        _prevCaptureFrames = captureFramesNow;
        _prevCaptureElapsed = cap.Elapsed;
        double elapsedSec = elapsedDelta.TotalSeconds;
        // ppm = (observedRate / nominalRate - 1) × 1,000,000.
        double observedRate = elapsedSec > 0 ? capDeltaFrames / elapsedSec : 0;
        // Example: nominal 48000 Hz, 60 s elapsed and 2,880,600 frames give an observed 48010 Hz
        // and about 208.3 ppm. A zero nominal rate or zero elapsed time reports 0 ppm, which never
        // alarms.
        double driftPpm = cap.NominalRate > 0 && elapsedSec > 0
            ? (observedRate / cap.NominalRate - 1.0) * 1_000_000
            : 0;
        // Reported only; the restart count never sets degraded.
        int restarts30d = _restartHistory.CountInWindow();

        line.Append("captureFrames=").Append(capDeltaFrames).Append(' ')
            .Append("driftPpm=").Append(driftPpm.ToString("F1")).Append(' ')
            .Append("restarts30d=").Append(restarts30d).Append(' ');

        // Threshold: alarm only at large drift (>= 5000 ppm = 0.5%).
        if (Math.Abs(driftPpm) >= 5_000)
        {
            degraded = true;
            alarmReasons.Add($"capture drift {driftPpm:F1} ppm (nominal {cap.NominalRate} Hz)");
        }

        // The process handle is disposed at the end of the method. The working set is converted
        // from bytes to whole MiB by integer division, and gen2 is the cumulative collection count
        // since process start.
        using var proc = Process.GetCurrentProcess();
        long rssMb = proc.WorkingSet64 / 1024 / 1024;
        int threadCount = proc.Threads.Count;
        int handleCount = proc.HandleCount;
        int gen2 = GC.CollectionCount(2);

        line.Append("rssMb=").Append(rssMb).Append(' ')
            .Append("gen2=").Append(gen2).Append(' ')
            .Append("threads=").Append(threadCount).Append(' ')
            .Append("handles=").Append(handleCount).Append(' ')
            .Append("status=").Append(degraded ? "DEGRADED" : "ok");

        if (degraded)
        {
            // Reasons keep the order in which they were found: ICY, then HLS, jitter and capture
            // drift.
            line.Append(" — ").Append(string.Join("; ", alarmReasons));
        }

        if (degraded)
        {
            // The whole line is passed as one structured Line property, and degraded is the only
            // thing that decides between Warning and Information.
            _logger.LogWarning("{Line}", line.ToString());
        }
        else
        {
            _logger.LogInformation("{Line}", line.ToString());
        }
    }
}
