using System.Diagnostics;

namespace SysaTix.Audio;

/// <summary>
/// Captures the source device's
/// effective sample-rate drift relative to its nominal rate.
/// USB clocks are crystal oscillators with ±30 ppm
/// tolerance, so a 48 kHz device can run anywhere from ~47.99856 to
/// ~48.00144 kHz. <see cref="Get"/> returns the frames counted so far,
/// the elapsed time and the derived effective rate and drift.
///
/// <para>
/// Hot path (<see cref="RecordFrames"/>) is one Interlocked add + one
/// stopwatch check; safe to call from any thread without locking.
/// </para>
/// </summary>
public sealed class CaptureHealthState
{
    /// <summary>
    /// The stopwatch starts on the first RecordFrames call, so Elapsed measures from the first
    /// delivered block rather than from construction.
    /// </summary>
    private readonly Stopwatch _sw = new();
    private long _frames;
    private int _nominalRate;
    public void RecordFrames(int inFrames, int nominalRate)
    {
      if (!_sw.IsRunning)
      {
        _sw.Start();
      }
      // Interlocked add keeps concurrent callers from losing counts; the nominal rate is a plain
      // last-writer-wins store.
      Interlocked.Add(ref _frames, inFrames);
      _nominalRate = nominalRate;
    }

    public void Reset()
    {
      Interlocked.Exchange(ref _frames, 0L);
      // Restart zeroes and restarts the clock together, so a snapshot taken after Reset never
      // pairs old frames with new time.
      _sw.Restart();
    }

    public Snapshot Get() => new Snapshot(_sw.Elapsed, Interlocked.Read(ref _frames), _nominalRate);

    public readonly record struct Snapshot(TimeSpan Elapsed, long Frames, int NominalRate)
    {
      /// <summary>
      /// Example: 480,000 frames over 10.0 s gives 48,000 Hz; zero elapsed time yields 0 instead of
      /// dividing by zero.
      /// </summary>
      public double EffectiveRate => Elapsed.TotalSeconds <= 0.0 ? 0.0 : Frames / Elapsed.TotalSeconds;

      /// <summary>
      /// Example: 48,001.44 Hz against a nominal 48,000 gives (1.00003 − 1) × 1e6 = +30 ppm.
      /// </summary>
      public double DriftPpm => NominalRate <= 0 || Elapsed.TotalSeconds <= 0.0 ? 0.0 : (EffectiveRate / NominalRate - 1.0) * 1000000.0;
    }
  }
