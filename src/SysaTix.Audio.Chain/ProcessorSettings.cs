/*
 * Mutable settings read by AudioProcessor; an empty Bands array makes the processor build the
 * default four bands at construction.
 */
using SysaTix.Audio.Dsp;

namespace SysaTix.Audio.Chain;

public sealed class ProcessorSettings
{
    public float InputGainDb { get; set; } = 0f;
    public float OutputCeilingDb { get; set; } = -1f;
    public float TargetLufs { get; set; } = -16f;
    public float AgcDriveDb { get; set; } = 0f;
    public bool DeclipperEnabled { get; set; } = true;
    public bool AgcEnabled { get; set; } = true;
    public bool MultibandEnabled { get; set; } = true;
    public bool LimiterEnabled { get; set; } = true;
    public AgcSettings Agc { get; set; } = new();
    public BandSettings[] Bands { get; set; } = Array.Empty<BandSettings>();
    public StereoEnhancerSettings StereoEnhancer { get; set; } = new();
    public float LimiterThresholdDb { get; set; } = -1f;
    public float LimiterLookaheadMs { get; set; } = 3f;
    /// <summary>
    /// Limiter values are passed unchanged to the limiter at construction and on each settings
    /// change.
    /// </summary>
    public float LimiterReleaseMs { get; set; } = 100f;
}
