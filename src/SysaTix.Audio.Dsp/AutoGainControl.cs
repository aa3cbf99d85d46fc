namespace SysaTix.Audio.Dsp;

/// <summary>
/// Single-sample AGC processor: smooths gain toward a target RMS and
/// applies gain in-place to the interleaved stereo buffer.
/// Uses its own envelope time constants (50ms attack / 200ms release)
/// rather than AgcSettings.AttackMs/ReleaseMs, which drive the gain smoothing path.
/// </summary>
public sealed class AutoGainControl
{
    private AgcSettings _settings;
    private readonly int _sampleRate;

    private float _envLinear;                  // envelope in linear amplitude
    private float _envAttackCoeff;             // 1 - exp(-1 / (sampleRate * 50ms))
    private float _envReleaseCoeff;            // 1 - exp(-1 / (sampleRate * 200ms))
    private float _attackCoeff;                // set from settings.AttackMs
    private float _releaseCoeff;               // set from settings.ReleaseMs
    private float _currentGainDb;
    private volatile bool _isGated;

    public float CurrentGainDb => _currentGainDb;
    public bool IsGated => _isGated;

    public bool Enabled
    {
        get => _settings.Enabled;
        set => _settings.Enabled = value;
    }

    public AutoGainControl(AgcSettings settings, int sampleRate)
    {
        _settings = settings;
        _sampleRate = sampleRate;
        _currentGainDb = 0f;
        _envLinear = 0f;
        ComputeCoeffs();
    }

    /// <summary>
    /// Swap settings at runtime and recompute the smoothing coefficients.
    /// Envelope and gate state are preserved across the swap.
    /// </summary>
    public void UpdateSettings(AgcSettings settings)
    {
        _settings = settings;
        ComputeCoeffs();
    }

    /// <summary>
    /// Process interleaved stereo frames in-place.
    /// Gain is linked — identical value applied to both channels after summing.
    /// </summary>
    public void Process(Span<float> interleavedStereo)
    {
        // When disabled, the envelope and gain freeze at their last values and resume from there
        // when re-enabled.
        if (!_settings.Enabled) return;

        // Assumes an even-length buffer of L/R pairs. An odd length reads past the end and throws
        // on the last frame.
        for (var i = 0; i < interleavedStereo.Length; i += 2)
        {
            var l = interleavedStereo[i];
            var r = interleavedStereo[i + 1];

            // instantaneous power (mean of both channels)
            var power = (l * l + r * r) * 0.5f;
            var rms = MathF.Sqrt(power);

            // ── envelope follower ─────────────────────────────────────────────
            var envCoeff = rms > _envLinear ? _envAttackCoeff : _envReleaseCoeff;
            _envLinear += (rms - _envLinear) * envCoeff;

            // ── gate ──────────────────────────────────────────────────────────
            var envDb = LinearToDb(_envLinear);
            // The gate is judged on the smoothed envelope, not the raw sample, so single quiet
            // samples between louder ones do not gate.
            var gated  = _settings.GateEnabled && envDb < _settings.GateThresholdDb;
            _isGated = gated;

            // ── compute target gain ───────────────────────────────────────────
            // while gated, hold gain (don't chase silence upward)
            if (!gated)
            {
                // Gain needed to move the envelope to the target. For example, an envelope at -30
                // dB with a -18 dB target asks for +12 dB, which is exactly the MaxGainDb default.
                var desiredGainDb = Math.Clamp(
                    _settings.TargetRmsDb - envDb,
                    _settings.MinGainDb,
                    _settings.MaxGainDb);

                // ── smooth toward desired gain ────────────────────────────────
                var gainCoeff = desiredGainDb < _currentGainDb
                    ? _attackCoeff   // faster convergence when we need to attenuate
                    : _releaseCoeff; // slower when we need to boost

                // One-pole step toward the desired gain. At 48 kHz with AttackMs 500 the
                // coefficient is about 1 - exp(-1/24000), roughly 4.2e-5 per sample.
                _currentGainDb += (desiredGainDb - _currentGainDb) * gainCoeff;
                // The clamp keeps the gain inside the Min/Max window if the settings change while
                // a gain outside the new bounds is being held.
                _currentGainDb  = Math.Clamp(_currentGainDb, _settings.MinGainDb, _settings.MaxGainDb);
            }

            // ── apply linked gain to both channels ────────────────────────────
            var linearGain = DbToLinear(_currentGainDb);
            interleavedStereo[i]     = l * linearGain;
            interleavedStereo[i + 1] = r * linearGain;
        }
    }

    /// <summary>Reset gain history (call on source/format change or source swap).</summary>
    public void Reset()
    {
        // The gate flag is left as is and is recomputed on the next processed sample.
        _envLinear    = 0f;
        _currentGainDb = 0f;
    }

    // ── private helpers ───────────────────────────────────────────────────────

    private void ComputeCoeffs()
    {
        // RMS envelope follower: 50ms attack, 200ms release
        _envAttackCoeff  = Coeff(50f);
        _envReleaseCoeff = Coeff(200f);
        // Gain smoothing from settings
        _attackCoeff  = Coeff(_settings.AttackMs);
        _releaseCoeff = Coeff(_settings.ReleaseMs);
    }

    /// <summary>
    /// One-pole coefficient for a time constant of timeMs. A zero or negative time gives a
    /// nonsensical coefficient, so callers must pass a positive time.
    /// </summary>
    private float Coeff(float timeMs)
        => 1f - MathF.Exp(-1f / (timeMs * _sampleRate / 1000f));

    private static float DbToLinear(float db)
        => MathF.Pow(10f, db / 20f);

    /// <summary>
    /// The floor of 1e-9 maps silence to -180 dB instead of negative infinity.
    /// </summary>
    private static float LinearToDb(float linear)
        => 20f * MathF.Log10(MathF.Max(linear, 1e-9f));
}
