using System.Collections.Concurrent;

namespace SysaTix.Audio;

/// <summary>
/// Mixes several audio sources at the configured per-channel levels and emits
/// one mixed stream (e.g. into a single VBAN-out).
///
/// One <see cref="MixedAudioSource"/> wraps an ordered list of source channels:
/// <list type="number">
///   <item>Each child <see cref="IAudioSource"/> raises DataAvailable independently.</item>
///   <item>The primary producer (the first channel whose <c>CanDriveTempo</c> is set)
///         drives the output tempo — its DataAvailable events trigger the mix and
///         re-raise on this source's DataAvailable downstream.</item>
///   <item>Secondary producers' samples are queued per-channel; on each primary
///         event, we drain a matching number of samples from each secondary queue,
///         apply per-channel gain + output enable, and sum with the primary.</item>
/// </list>
///
/// This gives the VBAN-out a single sample-accurate stream while keeping the
/// per-stream mix levels un-baked: gain and enable are re-read on every tick.
/// The per-channel meters show each channel's own input peak.
/// </summary>
public sealed class MixedAudioSource : IAudioSource, IDisposable
{
  /// <summary>Configured per-channel parameters. The factory builds these at provision time.</summary>
  public sealed class ChannelConfig
  {
    public required IAudioSource Source { get; init; }
    public Func<float> GainDbProvider { get; init; } = () => 0f;
    public Func<bool> OnProvider { get; init; } = () => true;

    /// <summary>If true, this channel's clock can drive the mixer's output tempo.
    /// Pipelines whose capture source IS VBAN (i.e. follower pipelines with a BT
    /// master) must set this to false — their captured PCM bursts at the master's
    /// tempo, not their local wall clock, so it can't be the tempo reference. The
    /// MixedAudioSource picks the first channel that CAN drive, and falls back to
    /// the first channel when none can. Defaults to true.</summary>
    public bool CanDriveTempo { get; init; } = true;
  }

  private sealed class Channel
  {
    public IAudioSource Source = null!;
    public Func<float> GainDbProvider = () => 0f;
    public Func<bool> OnProvider = () => true;
    public ConcurrentQueue<byte[]> Queue = new();
    public Action<double, byte[]>? Handler;

    // Peak tracking for this channel's input, sampled independently of the downstream mix.
    public float PeakL;
    public float PeakR;

    // Drain state — see DrainSamples.
    public byte[]? CurrentChunk;
    public int CurrentPos;
    public bool Primed;
  }

  // Backlog cap: when a non-primary channel runs more than this many producer
  // callbacks ahead of the primary's drain (failover, stall, post-restart
  // storm), the oldest chunks are evicted instead of audibly piling up as a
  // multi-second delay. The primary defines the output cadence; the producer
  // rarely runs more than ~1 callback (240 frames @ 5 ms) ahead in steady
  // state, but the cap protects against pathological backlog. 64 callbacks
  // ≈ 320 ms @ 5 ms blocksize — comfortably above any normal jitter, well
  // below user-perceptible delay.
  private const int MaxBacklogChunks = 64;

  // Pre-roll: before a non-primary channel starts draining, hold off until the
  // producer queue has at least this many chunks so the first drain has data
  // instead of silence fill. 3 chunks ≈ 15 ms @ 5 ms blocksize — small enough
  // that startup latency is barely perceptible, big enough to absorb the
  // producer-consumer startup race. Once primed, the channel keeps draining as
  // long as data is available; pre-roll only gates the FIRST drain.
  private const int PreRollChunks = 3;

  private readonly Channel[] _channels;
  private readonly int _primaryIndex;

  public event Action<double, byte[]>? DataAvailable;

  public int ChannelCount => _channels.Length;

  /// <summary>Atomically read and zero the peak levels for the channel at <paramref name="index"/>.</summary>
  public (float left, float right) ChannelPeak(int index)
  {
    // The unsigned cast also rejects negative indices in one comparison; out-of-range callers read
    // silence instead of throwing.
    if ((uint)index >= (uint)_channels.Length) return (0, 0);
    return (
      Interlocked.Exchange(ref _channels[index].PeakL, 0f),
      Interlocked.Exchange(ref _channels[index].PeakR, 0f));
  }

  public MixedAudioSource(IEnumerable<ChannelConfig> channels)
  {
    var cfgs = channels.ToArray();
    // CanDriveTempo is not copied into Channel; it is only consulted from cfgs during primary
    // selection below.
    _channels = cfgs.Select(c => new Channel
    {
      Source = c.Source,
      GainDbProvider = c.GainDbProvider,
      OnProvider = c.OnProvider
    }).ToArray();
    if (_channels.Length == 0)
      throw new ArgumentException("MixedAudioSource needs at least one channel.");

    // Clock-driver selection: first child whose channel CAN drive the output
    // tempo. A follower-pipeline channel sets CanDriveTempo=false because its
    // captured PCM bursts at the upstream master's tempo, not its local wall
    // clock. Falling back to channel 0 if no child can drive covers the
    // all-follower mixer.
    _primaryIndex = 0;
    for (int i = 0; i < cfgs.Length; i++)
    {
      if (cfgs[i].CanDriveTempo)
      {
        _primaryIndex = i;
        break;
      }
    }

    for (int i = 0; i < _channels.Length; i++)
    {
      // Copy the loop variable so each secondary lambda captures its own index rather than the
      // final value of i.
      int idx = i;
      if (idx == _primaryIndex)
        _channels[idx].Handler = OnPrimary;
      else
        _channels[idx].Handler = (_, pcm) => OnSecondary(idx, pcm);
      // The handler is stored so Dispose can unsubscribe the exact same delegate instance.
      _channels[idx].Source.DataAvailable += _channels[idx].Handler!;
    }
  }

  public void Start()
  {
    // Distinct keeps a source shared by several channels from being started twice.
    foreach (var s in _channels.Select(c => c.Source).Distinct())
      s.Start();
  }

  public void Stop()
  {
    foreach (var s in _channels.Select(c => c.Source).Distinct())
    {
      try { s.Stop(); } catch { }
    }
    // Clearing drain state and Primed means the next Start re-runs pre-roll instead of replaying
    // stale chunks.
    foreach (var c in _channels)
    {
      while (c.Queue.TryDequeue(out _)) { }
      c.CurrentChunk = null;
      c.CurrentPos = 0;
      c.Primed = false;
    }
  }

  public void Dispose()
  {
    foreach (var c in _channels)
    {
      // Unsubscribe before disposing so a late callback cannot reach a disposed mixer.
      if (c.Handler != null) c.Source.DataAvailable -= c.Handler;
    }
    foreach (var s in _channels.Select(c => c.Source).Distinct())
    {
      try { s.Dispose(); } catch { }
    }
  }

  private void OnSecondary(int idx, byte[] pcm)
  {
    // The peak for this chunk is computed here on the producer's callback,
    // off the per-tick drain.
    var ch = _channels[idx];
    AccumulateStereoPeak(pcm, ref ch.PeakL, ref ch.PeakR);

    // Backlog cap: a non-primary channel can accumulate producer-pushed chunks
    // far faster than the primary drains (failover hiccup, mixer stall, etc.).
    // Drop the oldest backlog when we exceed the cap so the mix doesn't audibly
    // pile up as a multi-second delay. Evicting the head keeps the freshest
    // samples.
    while (ch.Queue.Count >= MaxBacklogChunks)
      ch.Queue.TryDequeue(out _);

    ch.Queue.Enqueue(pcm);

    // Pre-roll: hold off draining until a few chunks have arrived so the first
    // tick after Start/Stop has data to read from instead of immediate silence
    // fill. Once Primed, the channel keeps draining as long as the queue has
    // data — pre-roll only gates the FIRST drain.
    if (!ch.Primed && ch.Queue.Count >= PreRollChunks)
      ch.Primed = true;
  }

  /// <summary>
  /// Runs on the primary producer's thread; output chunk size and timestamp follow the primary
  /// exactly.
  /// </summary>
  private void OnPrimary(double wordClock, byte[] pcm)
  {
    int needBytes = pcm.Length;
    var mixed = new byte[needBytes];

    // Peak from the primary channel's raw input — taken BEFORE gain and the
    // secondary contributions so the primary's meter bar reflects its own
    // bitstream, not the sum of inputs.
    var primary = _channels[_primaryIndex];
    AccumulateStereoPeak(pcm, ref primary.PeakL, ref primary.PeakR);

    // Cache gain/on per channel ONCE per tick instead of re-reading the
    // providers for every sample.
    var linearGain = new float[_channels.Length];
    for (int ch = 0; ch < _channels.Length; ch++)
    {
      var c = _channels[ch];
      // A disabled channel gets gain 0 but is still drained below, so its queue keeps advancing
      // while muted.
      linearGain[ch] = c.OnProvider() ? DbToLinear(c.GainDbProvider()) : 0f;
    }

    // Drain each secondary's queue into a per-tick buffer ONCE up-front. A
    // channel that hasn't finished pre-roll contributes silence — see
    // DrainSamples() below.
    var secondaryBuf = new byte[_channels.Length][];
    for (int ch = 0; ch < _channels.Length; ch++)
    {
      if (ch == _primaryIndex) continue;
      secondaryBuf[ch] = DrainSamples(_channels[ch], needBytes);
    }

    // Sum primary × gain + each secondary's buffer sample-wise. DrainSamples
    // guarantees each secondary buffer is needBytes long, so the inner index
    // is always in range.
    for (int off = 0; off + 1 < needBytes; off += 2)
    {
      // Sum in float so several full-scale inputs can exceed the 16-bit range before the single
      // clamp below.
      float sum = (short)(pcm[off] | (pcm[off + 1] << 8)) * linearGain[_primaryIndex];
      for (int ch = 0; ch < _channels.Length; ch++)
      {
        if (ch == _primaryIndex) continue;
        var sb = secondaryBuf[ch];
        if (sb is null || off + 1 >= sb.Length) continue;
        int sample = (short)(sb[off] | (sb[off + 1] << 8));
        sum += sample * linearGain[ch];
      }

      // Clamp rather than wrap; wrapping would turn overload into sign-flipped noise.
      int clamped = (int)MathF.Round(sum);
      if (clamped > short.MaxValue) clamped = short.MaxValue;
      if (clamped < short.MinValue) clamped = short.MinValue;
      mixed[off]     = (byte)(clamped & 0xFF);
      mixed[off + 1] = (byte)((clamped >> 8) & 0xFF);
    }

    DataAvailable?.Invoke(wordClock, mixed);
  }

  /// <summary>
  /// Pull <paramref name="needBytes"/> of PCM out of the channel's queue, zero-padding
  /// when not enough chunks are available. Pre-roll: until the channel has
  /// accumulated <see cref="PreRollChunks"/> chunks in its queue (set via
  /// <see cref="OnSecondary"/>), returns silence without draining.
  /// </summary>
  private static byte[] DrainSamples(Channel ch, int needBytes)
  {
    var buf = new byte[needBytes];
    // An unprimed channel contributes silence and leaves its queue untouched, so pre-roll can
    // still fill.
    if (!ch.Primed) return buf; // pre-roll

    int filled = 0;
    while (filled < needBytes)
    {
      if (ch.CurrentChunk is null || ch.CurrentPos >= ch.CurrentChunk.Length)
      {
        // Queue ran dry mid-fill: the rest of buf stays zero, which pads the underrun with
        // silence.
        if (!ch.Queue.TryDequeue(out var next)) break;
        ch.CurrentChunk = next;
        ch.CurrentPos = 0;
      }
      // A chunk can be split across ticks; CurrentPos remembers where the next tick resumes.
      int copy = Math.Min(ch.CurrentChunk!.Length - ch.CurrentPos, needBytes - filled);
      Buffer.BlockCopy(ch.CurrentChunk, ch.CurrentPos, buf, filled, copy);
      ch.CurrentPos += copy;
      filled += copy;
    }
    return buf;
  }

  private static void AccumulateStereoPeak(byte[] pcm, ref float storeL, ref float storeR)
  {
    float l = 0, r = 0;
    // Assumes 4-byte stereo frames; a mono stream would be metered as alternating L/R samples.
    for (int i = 0; i + 3 < pcm.Length; i += 4)
    {
      short sl = (short)(pcm[i]     | (pcm[i + 1] << 8));
      short sr = (short)(pcm[i + 2] | (pcm[i + 3] << 8));
      // Dividing by 32768 maps −32768 to exactly 1.0; every other value falls below it.
      float al = MathF.Abs(sl) / 32768f;
      float ar = MathF.Abs(sr) / 32768f;
      if (al > l) l = al;
      if (ar > r) r = ar;
    }
    // CompareExchange-max in case two producer threads ever race here.
    float prev;
    // Retry only while the new peak is larger; a concurrent reader's zeroing from ChannelPeak is
    // never overwritten by a smaller value.
    do { prev = storeL; } while (l > prev && Interlocked.CompareExchange(ref storeL, l, prev) != prev);
    do { prev = storeR; } while (r > prev && Interlocked.CompareExchange(ref storeR, r, prev) != prev);
  }

  /// <summary>
  /// Example: −6 dB → 0.501, 0 dB → 1.0, +6 dB → 1.995.
  /// </summary>
  private static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);
}
