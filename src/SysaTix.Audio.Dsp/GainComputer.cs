namespace SysaTix.Audio.Dsp;

/// <summary>
/// Computes dynamic gain reduction in dB for a given input level,
/// with optional soft-knee curve for smooth compression onset.
/// </summary>
public sealed class GainComputer
{
    /// <param name="inputDb">Input level in dB (e.g. from EnvelopeFollower)</param>
    /// <returns>Gain to apply in dB (negative = attenuation)</returns>
    public float ComputeGainDb(float inputDb)
    {
        float gainDb;

        // A negative KneeDb falls through to the hard knee.
        if (KneeDb > 0f)
        {
            // Soft knee: smooth transition from unity gain to full compression
            // over the knee width centred on the threshold
            var kneeHalf = KneeDb / 2f;
            var lowerKnee = ThresholdDb - kneeHalf;
            var upperKnee = ThresholdDb + kneeHalf;

            if (inputDb <= lowerKnee)
            {
                // below knee: no gain reduction
                gainDb = 0f;
            }
            else if (inputDb >= upperKnee)
            {
                // above knee: full ratio
                gainDb = (inputDb - ThresholdDb) * (1f / Ratio - 1f);
            }
            else
            {
                // inside knee: quadratic from the lower edge, by the position within the knee
                var x = (inputDb - lowerKnee) / KneeDb;
                // Gain at the lower knee edge is 0, and at the upper edge it equals the full-ratio
                // value. For example, with threshold -20, knee 2 and ratio 3, an input of -20
                // gives -0.67 × 1 × 0.5 / 2 = -0.17 dB, and -19 gives -0.67 × 2 × 1 / 2 = -0.67 dB.
                gainDb = (1f / Ratio - 1f) * (inputDb - lowerKnee) * x / 2f;
            }
        }
        else
        {
            // hard knee
            gainDb = inputDb <= ThresholdDb
                ? 0f
                : (inputDb - ThresholdDb) * (1f / Ratio - 1f);
        }

        return gainDb + MakeupGainDb;
    }

    public float ThresholdDb { get; set; } = -20f;
    /// <summary>
    /// Ratio must be non-zero. Ratio 1 means no compression, and values below 1 expand.
    /// </summary>
    public float Ratio { get; set; } = 3f;
    public float KneeDb { get; set; } = 2f; // 0 = hard knee
    public float MakeupGainDb { get; set; }
}
