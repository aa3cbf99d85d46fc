namespace SysaTix.Audio.Dsp;

/// <summary>
/// Simple peak/RMS envelope follower using separate attack and release
/// time constants. Operates on linear (not dB) amplitude internally.
/// </summary>
public sealed class EnvelopeFollower
{
    private float _attackCoeff;
    private float _releaseCoeff;
    private float _envelope;

    public EnvelopeFollower(float attackMs, float releaseMs, int sampleRate)
    {
        SetTimes(attackMs, releaseMs, sampleRate);
    }

    /// <summary>
    /// Process one linear amplitude sample, returning the smoothed envelope level.
    /// Input should be linear (0..1 full scale), not dB.
    /// </summary>
    public float ProcessRms(float inputLinear)
    {
        // attack/release decision made in the power domain
        var power = inputLinear * inputLinear;
        // Comparing squares of non-negative values gives the same choice as comparing the
        // amplitudes directly. Because the square root of power equals the input magnitude, this
        // tracks amplitude, not true RMS.
        var coeff = power > (_envelope * _envelope) ? _attackCoeff : _releaseCoeff;
        _envelope += coeff * (MathF.Sqrt(power) - _envelope);
        return _envelope;
    }

    /// <summary>
    /// This shares _envelope with ProcessRms, so mixing both calls on one instance makes them
    /// interfere.
    /// </summary>
    public float ProcessPeak(float inputLinear)
    {
        var abs = MathF.Abs(inputLinear);
        var coeff = abs > _envelope ? _attackCoeff : _releaseCoeff;
        _envelope += coeff * (abs - _envelope);
        return _envelope;
    }

    public void SetTimes(float attackMs, float releaseMs, int sampleRate)
    {
        // A time of zero or below gives a coefficient of 1, so the envelope jumps straight to the
        // input.
        _attackCoeff = attackMs > 0
            ? 1f - MathF.Exp(-1f / (sampleRate * attackMs / 1000f))
            : 1f;
        _releaseCoeff = releaseMs > 0
            ? 1f - MathF.Exp(-1f / (sampleRate * releaseMs / 1000f))
            : 1f;
    }

    public void Reset() => _envelope = 0f;

    public float CurrentValue => _envelope;
}
