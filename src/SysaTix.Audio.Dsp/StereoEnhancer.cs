namespace SysaTix.Audio.Dsp;

/// <summary>
/// M/S width control with 0–20 ms inter-channel delay and phase-coherence gating for
/// mono-compatibility safety: wide where stereo correlation is high,
/// fixed mono-compatibility at phase boundary.
/// </summary>
public sealed class StereoEnhancer
{
    private const int MaxDelayMs = 20;
    /// <summary>
    /// A linear envelope of 0.0001 is -80 dB.
    /// </summary>
    private const float SquelchThreshold = 0.0001f; // −80 dB squelch floor

    // --- Operational parameters ---
    private float _width;
    private float _diffusion;
    private int _delaySamples; // 0–20 ms delay in samples

    // --- Delay line ---
    private readonly float[] _delayBuf;
    private readonly int _bufLen;
    private int _writePtr;

    // --- Correlation tracking (exponential smoothing) ---
    private readonly float _corrAlpha; // smoothing coefficient for E[L·R/(‖L‖‖R‖)]

    // --- Envelope squelch ---
    private readonly float _envAttack; // 5 ms
    private readonly float _envRelease; // 200 ms
    private readonly int _sampleRate;
    private float _corrLR; // E[L·R]
    private float _corrL2; // E[L²]
    private float _corrR2; // E[R²]
    private float _envL; // envelope level L
    private float _envR; // envelope level R

    public StereoEnhancer(StereoEnhancerSettings settings, int sampleRate)
    {
        _sampleRate = sampleRate;

        // One extra slot lets a full 20 ms delay read back without overwriting the sample it
        // needs; at 48000 Hz this is 961 slots.
        _bufLen = MaxDelayMs * sampleRate / 1000 + 1;
        _delayBuf = new float[_bufLen];
        // One-pole smoothing coefficient for a time constant T is 1 - e^(-1 / (T·rate)); for 100
        // ms at 48000 Hz that is about 0.000208.
        _corrAlpha = 1.0f - MathF.Exp(-1.0f / (0.100f * sampleRate)); // 100 ms
        _envAttack = 1.0f - MathF.Exp(-1.0f / (0.005f * sampleRate)); // 5 ms
        _envRelease = 1.0f - MathF.Exp(-1.0f / (0.200f * sampleRate)); // 200 ms

        UpdateSettings(settings);
    }

    public bool Enabled { get; set; }

    public float Width
    {
        get => _width;
        set => _width = Math.Clamp(value, 0f, 1f);
    }

    public float Diffusion
    {
        get => _diffusion;
        set => _diffusion = Math.Clamp(value, 0f, 0.4f);
    }

    public void UpdateSettings(StereoEnhancerSettings s)
    {
        Enabled = s.Enabled;
        Width = s.Width;
        Diffusion = s.Diffusion;
        // Depth is converted from ms to samples and held to at least 1, so a depth of 0 still
        // gives a one-sample delay.
        _delaySamples = Math.Clamp(
            (int)(s.Depth * _sampleRate / 1000.0f),
            1, _bufLen - 1);
    }

    /// <summary>
    /// Process an interleaved stereo float32 buffer in-place.
    /// </summary>
    public void Process(Span<float> buffer)
    {
        if (!Enabled) return;

        var w = _width;
        var diff = _diffusion;
        var alpha = _corrAlpha;
        var attack = _envAttack;
        var release = _envRelease;
        var delaySamp = _delaySamples;

        // An odd trailing sample is left untouched.
        for (var i = 0; i + 1 < buffer.Length; i += 2)
        {
            var l = buffer[i];
            var r = buffer[i + 1];

            // --- Envelope follower (squelch) ---
            var absL = MathF.Abs(l);
            var absR = MathF.Abs(r);
            _envL += (absL > _envL ? attack : release) * (absL - _envL);
            _envR += (absR > _envR ? attack : release) * (absR - _envR);

            // --- Side signal ---
            var side = l - r;

            // --- Delay line write/read ---
            _delayBuf[_writePtr] = side; // Store current side
            var readIdx = _writePtr - delaySamp;
            if (readIdx < 0) readIdx += _bufLen;
            var delayed = _delayBuf[readIdx];
            if (++_writePtr >= _bufLen) _writePtr = 0;

            // --- Squelch gate: bypass when either channel is below −80 dB ---
            if (_envL < SquelchThreshold || _envR < SquelchThreshold) continue;

            // --- Correlation-driven width envelope ---
            // Outside squelch, measure phase coherence.
            // Channels in sync → boost width → engage delay.
            // Channels diverged → shrink width → channels pass through as original.
            _corrL2 += alpha * (l * l - _corrL2);
            _corrR2 += alpha * (r * r - _corrR2);
            _corrLR += alpha * (l * r - _corrLR);

            // Normalised phase coherence: map the range [0.3, 0.7] to [0, 1]
            // Low or anti-phase coherence → 0 (mono safe). High coherence → 1 (full width).
            var product = _corrL2 * _corrR2;
            // Below 1e-12 of energy product the coherence defaults to 1, which gives full width.
            var coherence = product > 1e-12f
                ? _corrLR / MathF.Sqrt(product)
                : 1.0f; // no energy → default to full width
            // Coherence at 0.3 or below gives 0 width and at 0.7 or above gives full width; 0.5
            // gives 0.5.
            var widthEnv = Math.Clamp((coherence - 0.3f) / (0.7f - 0.3f), 0f, 1f);
            var effW = w * widthEnv;

            // --- Apply delayed side and diffusion ---
            buffer[i] = l + effW * delayed + diff * side;
            buffer[i + 1] = r - effW * delayed - diff * side;
        }
    }
}
