namespace SysaTix.Audio.Dsp;

/// <summary>
/// Direct Form II Transposed biquad filter.
/// State per channel so one instance handles stereo with no cross-contamination.
/// </summary>
public sealed class BiquadFilter
{
    private double _b0, _b1, _b2;
    private double _a1, _a2;
    private readonly double[] _z1 = new double[2];
    private readonly double[] _z2 = new double[2];
    private BiquadFilter? _cascade;

    // Process one sample for the given channel (0=L, 1=R)
    public float Process(float input, int channel)
    {
        var x = (double)input;
        // Direct Form II Transposed: the output uses only the current input plus stored state, and
        // both state terms are then updated from that output.
        var y = _b0 * x + _z1[channel];
        _z1[channel] = _b1 * x - _a1 * y + _z2[channel];
        _z2[channel] = _b2 * x - _a2 * y;
        var result = (float)y;
        // The float result of this stage feeds the cascaded stage, so precision drops to single
        // between the two LR4 halves.
        return _cascade != null ? _cascade.Process(result, channel) : result;
    }

    public void Reset()
    {
        // Clears the state of both channels and of the cascade chain, so a reused filter starts
        // without the tail of the previous signal.
        _z1[0] = _z1[1] = _z2[0] = _z2[1] = 0.0;
        _cascade?.Reset();
    }

    // ── Coefficient factory methods ───────────────────────────────────────

    /// <summary>
    /// Linkwitz-Riley 4th-order section (high- or low-pass), built from
    /// two cascaded 2nd-order Butterworth filters.
    /// </summary>
    public void SetLinkwitzRiley4(double freqHz, int sampleRate, bool highPass)
    {
        // These setters clear _cascade, so the cascade has to be created after the first stage's
        // coefficients are set.
        if (highPass) SetButterworthHighPass(freqHz, sampleRate);
        else SetButterworthLowPass(freqHz, sampleRate);

        // LR4 = Butterworth²: the cascaded stage applies the same
        // 2nd-order transform again.
        _cascade = new BiquadFilter();
        if (highPass) _cascade.SetButterworthHighPass(freqHz, sampleRate);
        else _cascade.SetButterworthLowPass(freqHz, sampleRate);
    }

    public void SetButterworthHighPass(double freqHz, int sampleRate)
    {
        var w0 = 2 * Math.PI * freqHz / sampleRate;
        var sinW0 = Math.Sin(w0);
        var cosW0 = Math.Cos(w0);
        // Q = 1/sqrt(2) gives a Butterworth response, -3 dB at freqHz. Two in series give -6 dB,
        // which is what LR4 band summing relies on.
        var alpha = sinW0 / Math.Sqrt(2); // Q = Math.Sqrt(2) / 2

        var a0 = 1 + alpha;
        _b0 = (1 + cosW0) / 2 / a0;
        _b1 = -(1 + cosW0) / a0;
        _b2 = (1 + cosW0) / 2 / a0;
        _a1 = -2 * cosW0 / a0;
        _a2 = (1 - alpha) / a0;
        _cascade = null;
    }

    public void SetButterworthLowPass(double freqHz, int sampleRate)
    {
        var w0 = 2 * Math.PI * freqHz / sampleRate;
        var sinW0 = Math.Sin(w0);
        var cosW0 = Math.Cos(w0);
        var alpha = sinW0 / Math.Sqrt(2);

        var a0 = 1 + alpha;
        _b0 = (1 - cosW0) / 2 / a0;
        _b1 = (1 - cosW0) / a0;
        _b2 = (1 - cosW0) / 2 / a0;
        _a1 = -2 * cosW0 / a0;
        _a2 = (1 - alpha) / a0;
        _cascade = null;
    }

    /// <summary>High-shelf filter (used for "air" presence band).</summary>
    public void SetHighShelf(double freqHz, double gainDb, int sampleRate)
    {
        const double shelfSlope = 1.0;
        // Because this value is the square root of linear gain, +6 dB gives about 1.41 here rather
        // than 2.
        var gain = Math.Pow(10, gainDb / 40.0); // sqrt of linear gain
        var w0 = 2 * Math.PI * freqHz / sampleRate;
        var sinW0 = Math.Sin(w0);
        var cosW0 = Math.Cos(w0);
        // With shelfSlope fixed at 1, the square-root term reduces to sqrt(2).
        var alpha = sinW0 / 2 * Math.Sqrt((gain + 1 / gain) * (1.0 / shelfSlope - 1) + 2);
        var beta = 2 * Math.Sqrt(gain) * alpha;

        var a0 = gain + 1 - (gain - 1) * cosW0 + beta;
        _b0 = gain * (gain + 1 + (gain - 1) * cosW0 + beta) / a0;
        _b1 = -2 * gain * (gain - 1 + (gain + 1) * cosW0) / a0;
        _b2 = gain * (gain + 1 + (gain - 1) * cosW0 - beta) / a0;
        _a1 = 2 * (gain - 1 - (gain + 1) * cosW0) / a0;
        _a2 = (gain + 1 - (gain - 1) * cosW0 - beta) / a0;
        _cascade = null;
    }

    /// <summary>
    /// Raw coefficient override.
    /// </summary>
    public void SetCoefficients(double b0, double b1, double b2, double a1, double a2)
    {
        _b0 = b0;
        _b1 = b1;
        _b2 = b2;
        _a1 = a1;
        _a2 = a2;
        _cascade = null;
    }
}
