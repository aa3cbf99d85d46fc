namespace SysaTix.Audio.Dsp;

/// <summary>
/// Feed-forward brickwall limiter with lookahead.
/// A delay line of <see cref="_lookaheadSamples"/> is maintained for
/// both L and R so the gain-reduction shape matches exactly.
/// </summary>
public sealed class LookaheadLimiter
{
    private float _thresholdDb;
    private float _thresholdLinear;
    private readonly int _sampleRate;
    private int _lookaheadSamples;

    // circular delay buffers (L + R)
    private float[] _delayL;
    private float[] _delayR;
    private float[] _delayGain;
    private int _delayHead;

    // instantaneous-ish gain shaper with smooth release
    private float _gainEnvelope = 1f;
    private float _releaseCoeff;
    private volatile float _gainReductionDb;
    private readonly object _swapLock = new();

    public float GainReductionDb => _gainReductionDb;

    public float ThresholdDb
    {
        get => _thresholdDb;
        set
        {
            _thresholdDb = value;
            _thresholdLinear = MathF.Pow(10f, value / 20f);
        }
    }

    public float LookaheadMs { get; private set; }
    public float ReleaseMs { get; private set; }

    public void SetRelease(float releaseMs)
    {
        // Changes smaller than 0.01 ms are ignored. The constructor sets ReleaseMs, so the first
        // call with the same value does nothing.
        if (MathF.Abs(releaseMs - ReleaseMs) < 0.01f) return;
        ReleaseMs = releaseMs;
        _releaseCoeff = 1f - MathF.Exp(-1f / (_sampleRate * (releaseMs / 1000f)));
    }

    /// <summary>
    /// Resize the lookahead delay line atomically.
    /// The audio thread is blocked for microseconds during the swap.
    /// </summary>
    public void SetLookahead(float lookaheadMs)
    {
        if (MathF.Abs(lookaheadMs - LookaheadMs) < 0.01f) return;
        // Truncation is used, with a floor of one sample. For example, 5 ms at 48 kHz gives 240
        // samples.
        var newSamples = Math.Max(1, (int)(lookaheadMs * _sampleRate / 1000f));
        var newL = new float[newSamples];
        var newR = new float[newSamples];
        var newG = new float[newSamples];
        Array.Fill(newG, 1f);

        // New buffers are allocated outside the lock so the audio thread only waits for the
        // reference swap. Delayed audio still in the old line is dropped.
        lock (_swapLock)
        {
            _delayL = newL;
            _delayR = newR;
            _delayGain = newG;
            _delayHead = 0;
            _lookaheadSamples = newSamples;
            _gainEnvelope = 1f;
            LookaheadMs = lookaheadMs;
        }
    }

    public LookaheadLimiter(float thresholdDb, float lookaheadMs, float releaseMs, int sampleRate)
    {
        _sampleRate = sampleRate;
        LookaheadMs = lookaheadMs;
        ReleaseMs = releaseMs;
        ThresholdDb = thresholdDb;
        _lookaheadSamples = Math.Max(1, (int)(lookaheadMs * sampleRate / 1000f));
        _delayL = new float[_lookaheadSamples];
        _delayR = new float[_lookaheadSamples];
        _delayGain = new float[_lookaheadSamples];
        Array.Fill(_delayGain, 1f);
        _releaseCoeff = 1f - MathF.Exp(-1f / (sampleRate * (releaseMs / 1000f)));
    }

    /// <summary>
    /// Process interleaved stereo.
    /// Gain reduction computed on the peak of L+R, applied delayed.
    /// </summary>
    public void Process(Span<float> interleavedStereo)
    {
        lock (_swapLock)
        {
            for (var i = 0; i < interleavedStereo.Length; i += 2)
            {
                // compute desired gain from current signal peak
                var peak = MathF.Max(MathF.Abs(interleavedStereo[i]),
                    MathF.Abs(interleavedStereo[i + 1]));
                // The gain needed to bring this frame's peak exactly to the threshold.
                var target = peak > _thresholdLinear
                    ? _thresholdLinear / peak
                    : 1f;

                // instant attack: clamp down immediately; smooth release
                if (target < _gainEnvelope)
                    _gainEnvelope = target; // instant — limiters must not be late
                else
                    _gainEnvelope += _releaseCoeff * (1f - _gainEnvelope);

                _gainEnvelope = Math.Clamp(_gainEnvelope, 0f, 1f);

                // write into delay line, read from head
                var oldL = _delayL[_delayHead];
                var oldR = _delayR[_delayHead];
                var oldG = _delayGain[_delayHead];

                _delayL[_delayHead] = interleavedStereo[i];
                _delayR[_delayHead] = interleavedStereo[i + 1];
                _delayGain[_delayHead] = _gainEnvelope;

                // Output lags input by _lookaheadSamples frames. The gain read out is the one
                // computed when that old sample went in, not a later one.
                _delayHead = (_delayHead + 1) % _lookaheadSamples;

                interleavedStereo[i] = oldL * oldG;
                interleavedStereo[i + 1] = oldR * oldG;
            }
        }

        // Read outside the lock, so the meter may reflect a swap that happened in between.
        _gainReductionDb = _gainEnvelope < 1f
            ? 20f * MathF.Log10(MathF.Max(_gainEnvelope, 1e-9f))
            : 0f;
    }

    /// <summary>Reset delay line and envelope (call on source switch).</summary>
    public void Reset()
    {
        // Takes _swapLock like SetLookahead, so a call from another thread waits for Process.
        lock (_swapLock)
        {
            Array.Clear(_delayL);
            Array.Clear(_delayR);
            Array.Fill(_delayGain, 1f);
            _delayHead = 0;
            _gainEnvelope = 1f;
        }
    }
}
