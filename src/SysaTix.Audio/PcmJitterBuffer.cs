using System.Diagnostics;
using SysaTix.Core.Models;
using Microsoft.Extensions.Logging;

namespace SysaTix.Audio;

/// <summary>
/// Clocked playback decoupling between VBAN intake
/// and PortAudio output. Pushing PCM 1:1 with VBAN packets exposes the
/// output to wakeup jitter on every push; this buffer absorbs that jitter by
/// buffering inbound bursts and pulling fixed-size chunks at fixed wall-clock
/// ticks.
///
/// <para>
/// Long inbound gaps drain the buffer. A LOW-WATER silence refill drives the
/// depth back toward the target when that happens. See the field-block
/// commentary below for the algorithm details.
/// </para>
///
/// <para>
/// Algorithm: fixed tick on a dedicated <c>ThreadPriority.AboveNormal</c>
/// thread driven by a <see cref="Stopwatch"/>; each tick computes an
/// instantaneous depth error against the configured target and runs a
/// linear-interpolating resampler at the proportional rate (kp = 0.05,
/// capped at ±1% skew). Buffered bytes are dropped from the head when depth
/// exceeds the configured cap so a pathological producer burst can't leak
/// unbounded.
/// </para>
/// </summary>
public sealed class PcmJitterBuffer : IDisposable
{
  private readonly Action<double, byte[]> _onPull;
  private readonly ILogger _logger;
  private readonly int _bytesPerTick;
  private readonly int _bytesPerFrame;
  private readonly int _framesPerTick;
  private readonly int _tickMs;
  private readonly int _targetDepthBytes;
  private readonly int _maxDepthBytes;
  // Low-water mark for the silence refill (see LowWaterFraction). Computed
  // once at construction as a fraction of _targetDepthBytes.
  private readonly int _lowWaterMarkBytes;
  // Lightweight proportional controller. Tracks instantaneous depth error
  // (queuedBytes - target) and scales the resampling rate proportionally.
  // Capped at ±1% so a sudden burst can't audibly warp pitch — kp = 0.05
  // keeps the controller in the regime where the cap is reached at roughly
  // ±20% depth excursions.
  //
  // Hold-last semantics: when the queue is empty, TryReadFrameLocked fails
  // and the tick emits (0, 0) silence frames.
  private const double MaxSkew = 0.01;
  private const double Kp = 0.05;
  // Low-water mark = 10 % of the configured target depth. When queuedBytes
  // drops below this at a tick, that tick pads the buffer with silence back
  // up to _targetDepthBytes and enqueues it as a new burst — a persistent
  // depth recovery the per-tick resampler alone can't deliver after a long
  // inbound gap.
  private const double LowWaterFraction = 0.10;

  // Cross-burst frame queue. Source events arrive at varying sizes; the tick
  // drains frame by frame relative to queue depth, not chunk boundaries.
  // Segments are taken from `_queue` lazily as the tick needs bytes; the
  // current head segment is held between drains.
  private readonly object _lock = new();
  private readonly Queue<(double wordClock, byte[] pcm)> _queue = new();
  private double? _headWordClock;
  private byte[]? _headPcm;
  private int _headOffset;
  private int _queuedBytes;

  // Resampler state (see OnTick for the per-frame linear-resample
  // algorithm). Frames are advanced from the queue lazily; gap prev/curr
  // values carry into the next tick so a continued gap stays clean
  // (prev=curr=0) while a resumed real signal sees prev=0 (the last gap
  // frame) and curr=resumed (interpolation across the boundary, no click).
  private double _lastWordClock;
  private short _prevL, _prevR, _currL, _currR;
  private double _srcFrac;
  private bool _resamplerPrimed;

  // Silence-fill accounting — counts silence bytes the refill padded in and
  // gap frames the tick emitted when the queue was empty.
  private long _silenceFillBytes;

  // Backlog-cap eviction accounting. Counts source bytes the producer pushed
  // past `_maxDepthBytes`; the buffer dropped these from the head before they
  // reached the output.
  private long _evictedBytes;

  // Low-water refill accounting. Counts how many times the depth-recovery
  // path fired.
  private long _refillCount;

  // Pull thread state.
  private Thread? _pullThread;
  private volatile bool _running;

  public long SilenceFillBytes => Interlocked.Read(ref _silenceFillBytes);
  public long EvictedBytes => Interlocked.Read(ref _evictedBytes);
  public long RefillCount => Interlocked.Read(ref _refillCount);
  public int CurrentDepthBytes
  {
    get
    {
      lock (_lock) return _queuedBytes;
    }
  }

  public PcmJitterBuffer(PcmFormat fmt, int targetMs, int maxMs, int tickMs,
    Action<double, byte[]> onPull, ILogger logger)
  {
    _onPull = onPull;
    _logger = logger;
    _tickMs = tickMs <= 0 ? 1 : tickMs;
    _bytesPerFrame = fmt.BytesPerFrame;
    int bytesPerSecond = fmt.SampleRate * _bytesPerFrame;
    // Integer division per millisecond: 48 kHz stereo 16-bit gives 192 bytes/ms, so a 5 ms tick is
    // 960 bytes = 240 frames.
    _bytesPerTick = (bytesPerSecond / 1000) * _tickMs;
    _framesPerTick = _bytesPerTick / _bytesPerFrame;
    _targetDepthBytes = (bytesPerSecond / 1000) * targetMs;
    // Max depth is never below target, so eviction cannot fight the target the controller steers
    // toward.
    _maxDepthBytes = (bytesPerSecond / 1000) * Math.Max(maxMs, targetMs);
    // Clamp to one frame so the check never fires on a perfectly empty
    // queue (0 < 0 is false, making it a no-op, but a one-frame mark makes
    // the contract obvious and guards against future threshold tweaks).
    _lowWaterMarkBytes = Math.Max(_bytesPerFrame,
      (int)(_targetDepthBytes * LowWaterFraction));
  }

  public void Start()
  {
    if (_running) return;
    _running = true;
    _pullThread = new Thread(PullLoop)
    {
      IsBackground = true,
      Name = "pcm-jitter-pull",
      Priority = ThreadPriority.AboveNormal
    };
    _pullThread.Start();
  }

  /// <summary>
  /// Producer entry, subscribed to the capture source's DataAvailable; takes the
  /// source's wall-clock-ish timestamp and the burst of decoded PCM. The
  /// bytes are appended unchanged; resampling and pacing happen on the pull
  /// thread.
  /// </summary>
  public void Push(double wordClock, byte[] pcm)
  {
    // Empty pushes are ignored so they neither update the timestamp nor add a zero-length segment.
    if (pcm.Length == 0) return;
    lock (_lock)
    {
      _lastWordClock = wordClock;
      _queue.Enqueue((wordClock, pcm));
      _queuedBytes += pcm.Length;
      // Backlog cap: if the queue exceeds the max, drop the oldest bytes
      // so a pathological producer burst can't leak unbounded. Trims in
      // frame-aligned increments to avoid splitting a sample.
      if (_queuedBytes > _maxDepthBytes)
      {
        int excess = _queuedBytes - _maxDepthBytes;
        // Round excess up to whole frames: with 4-byte frames an excess of 5 drops 8 bytes.
        excess = ((excess + _bytesPerFrame - 1) / _bytesPerFrame) * _bytesPerFrame;
        int dropped = DropHeadBytesLocked(excess);
        if (dropped > 0) Interlocked.Add(ref _evictedBytes, dropped);
      }
    }
  }

  private void PullLoop()
  {
    // Pre-roll: don't fire ticks until the buffer crosses the target depth.
    while (_running)
    {
      int snapshot;
      lock (_lock) snapshot = _queuedBytes;
      // Ticks begin only once the target depth has buffered; until then no output is produced.
      if (snapshot >= _targetDepthBytes) break;
      Thread.Sleep(_tickMs);
    }

    var sw = Stopwatch.StartNew();
    long tickTicks = ((long)_tickMs * Stopwatch.Frequency) / 1000L;
    // Deadlines accumulate from a fixed origin, so a late wakeup shortens the next sleep instead
    // of pushing every later tick back.
    long nextTickAt = tickTicks; // first tick at +tickMs from stream start
    var emitBuf = new byte[_bytesPerTick];

    while (_running)
    {
      long now = sw.ElapsedTicks;
      // Sleep until about the next tick deadline, then tick.
      if (now < nextTickAt)
      {
        long sleepMs = ((nextTickAt - now) * 1000L) / Stopwatch.Frequency;
        // Thread.Sleep's millisecond resolution means a tick can fire early or late by up to the
        // timer granularity.
        if (sleepMs > 0) Thread.Sleep((int)sleepMs);
      }
      nextTickAt += tickTicks;
      OnTick(emitBuf);
    }
  }

  private void OnTick(byte[] emitBuf)
  {
    int silenceBytes = 0;
    double wordClockForEmit;

    lock (_lock)
    {
      // wordClock to stamp on this tick's chunk: the head segment's
      // timestamp (or `_lastWordClock` if no segment has been read yet).
      wordClockForEmit = _headWordClock ?? _lastWordClock;

      // Prime the resampler on the first tick after queue is non-empty so
      // we have real audio for prev/curr instead of (0, 0) startup pops.
      if (!_resamplerPrimed && TryReadFrameLocked(out var firstL, out var firstR))
      {
        _prevL = _currL = firstL;
        _prevR = _currR = firstR;
        _srcFrac = 0.0;
        _resamplerPrimed = true;
      }

      // Low-water refill: when the buffered depth has fallen below the
      // low-water mark, the source stream has run out faster than it's been
      // delivering. Pad the queue with a silence burst aimed at returning to
      // target, so the following ticks see a healthy depth and the per-tick
      // resampler can vary normally.
      if (_resamplerPrimed && _queuedBytes < _lowWaterMarkBytes)
      {
        int preDepth = _queuedBytes;
        // The deficit is always positive because preDepth is below the low-water mark, which is at
        // most target.
        int deficit = _targetDepthBytes - preDepth;
        _queue.Enqueue((_lastWordClock, new byte[deficit]));
        _queuedBytes += deficit;
        Interlocked.Add(ref _silenceFillBytes, deficit);
        Interlocked.Increment(ref _refillCount);
        _logger.LogInformation(
          "PcmJitterBuffer: deep-drain refill — depth {PreDepth}B below low-water {LowWater}B, padded {Deficit}B to target {Target}B.",
          preDepth, _lowWaterMarkBytes, deficit, _targetDepthBytes);
      }

      // Rate scale from the depth error: above target the tick consumes
      // slightly more source per output frame, below target slightly less.
      double depthError = (_queuedBytes - _targetDepthBytes) / (double)_targetDepthBytes;
      // Example: depth 20% over target gives 1 + 0.05 × 0.2 = 1.01, exactly the cap; further
      // excursions stay clamped.
      double ratio = Math.Clamp(1.0 + Kp * depthError, 1.0 - MaxSkew, 1.0 + MaxSkew);

      // Output frame counter — each tick emits exactly _framesPerTick frames.
      // The ratio chooses WHICH source samples this frame falls between
      // (linear interpolation in the hot loop below), not how fast the output
      // clock runs.
      //
      // Hold-last semantics: when the queue runs empty (transient producer
      // underrun), `TryReadFrameLocked` fails and the tick emits (0, 0)
      // frames without resetting the resampler phase, so stereo phase stays
      // aligned when the queue refills.
      //
      // silenceBytes only counts gap frames, one _bytesPerFrame each.
      for (int f = 0; f < _framesPerTick; f++)
      {
        _srcFrac += ratio;
        // With ratio near 1, each output frame usually consumes one source frame, occasionally
        // zero or two.
        while (_srcFrac >= 1.0)
        {
          _prevL = _currL;
          _prevR = _currR;
          if (TryReadFrameLocked(out var nL, out var nR))
          {
            _currL = nL;
            _currR = nR;
          }
          else
          {
            // Empty queue: emit silence. When real audio resumes, the next
            // TryReadFrameLocked replaces `curr` while `prev` still holds the
            // last gap value, so the resumed sample arrives as a smooth
            // interpolation ramp from 0.
            _currL = 0;
            _currR = 0;
            silenceBytes += _bytesPerFrame;
          }
          _srcFrac -= 1.0;
        }

        double frac = _srcFrac;
        // Linear interpolation between the two most recent source frames at the fractional phase.
        int outL = (int)Math.Round(_prevL + (_currL - _prevL) * frac);
        int outR = (int)Math.Round(_prevR + (_currR - _prevR) * frac);
        if (outL > short.MaxValue) outL = short.MaxValue;
        else if (outL < short.MinValue) outL = short.MinValue;
        if (outR > short.MaxValue) outR = short.MaxValue;
        else if (outR < short.MinValue) outR = short.MinValue;
        emitBuf[f * _bytesPerFrame] = (byte)(outL & 0xFF);
        emitBuf[(f * _bytesPerFrame) + 1] = (byte)((outL >> 8) & 0xFF);
        emitBuf[(f * _bytesPerFrame) + 2] = (byte)(outR & 0xFF);
        emitBuf[(f * _bytesPerFrame) + 3] = (byte)((outR >> 8) & 0xFF);
      }
    }

    if (silenceBytes > 0)
      Interlocked.Add(ref _silenceFillBytes, silenceBytes);

    // Allocate at pull-callback boundary so the consumer owns the buffer
    // independently from this tick loop. emitBuf delivered to consumer.
    var outBuf = new byte[_bytesPerTick];
    Buffer.BlockCopy(emitBuf, 0, outBuf, 0, _bytesPerTick);

    // A faulting consumer is logged and swallowed so the pull thread keeps ticking.
    try { _onPull(wordClockForEmit, outBuf); }
    catch (Exception ex) { _logger.LogWarning(ex, "PcmJitterBuffer pull callback faulted."); }
  }

  /// <summary>
  /// Read the next 16-bit-LE stereo frame from the source buffer. Returns
  /// false with <c>(0, 0)</c> when the queue is empty. Caller must hold
  /// <c>_lock</c>. Dequeues the next head segment transparently when the
  /// current one is used up, so a large burst flows frame by frame across
  /// multiple ticks.
  /// </summary>
  private bool TryReadFrameLocked(out short L, out short R)
  {
    while (_headPcm == null || _headOffset >= _headPcm.Length)
    {
      if (_queue.Count == 0)
      {
        L = R = 0;
        return false;
      }
      var seg = _queue.Dequeue();
      _headPcm = seg.pcm;
      _headWordClock = seg.wordClock;
      _headOffset = 0;
    }
    int o = _headOffset;
    // Hard-coded to 16-bit stereo at offsets 0 and 2, regardless of _bytesPerFrame.
    L = (short)(_headPcm[o] | (_headPcm[o + 1] << 8));
    R = (short)(_headPcm[o + 2] | (_headPcm[o + 3] << 8));
    o += _bytesPerFrame;
    _headOffset = o;
    _queuedBytes -= _bytesPerFrame;

    // Clear head pointer when fully consumed — next TryReadFrameLocked call
    // dequeues the next segment.
    if (o >= _headPcm.Length)
    {
      _headPcm = null;
      _headOffset = 0;
    }
    return true;
  }

  /// <summary>
  /// Drop up to <paramref name="wanted"/> bytes from the head of the queue.
  /// Returns bytes actually dropped. Caller must hold <c>_lock</c>. Walks
  /// segments so head offsets stay frame-aligned (frame = <c>_bytesPerFrame</c>)
  /// — TryReadFrameLocked assumes that invariant when reading L/R pairs at
  /// <c>(o, o+2)</c>.
  /// </summary>
  private int DropHeadBytesLocked(int wanted)
  {
    int dropped = 0;
    while (dropped < wanted)
    {
      // Drops walk the same head segment as the reader, so partial reads and drops stay
      // consistent.
      if (_headPcm == null)
      {
        if (_queue.Count == 0) break;
        var seg = _queue.Dequeue();
        _headPcm = seg.pcm;
        _headWordClock = seg.wordClock;
        _headOffset = 0;
      }
      int avail = _headPcm.Length - _headOffset;
      int take = Math.Min(avail, wanted - dropped);
      // take is always a multiple of _bytesPerFrame because both _headOffset
      // (initial 0 or advanced by prior takes) and source segment lengths are
      // frame-aligned, and wanted was frame-aligned by the caller.
      _headOffset += take;
      dropped += take;
      _queuedBytes -= take;
      if (_headOffset >= _headPcm.Length)
      {
        _headPcm = null;
        _headOffset = 0;
      }
    }
    return dropped;
  }

  public void Dispose()
  {
    _running = false;
    // Join is bounded at two seconds so Dispose cannot hang on a stalled tick.
    try { _pullThread?.Join(TimeSpan.FromSeconds(2)); }
    catch { }
  }
}
