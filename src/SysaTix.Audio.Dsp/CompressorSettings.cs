/*
 * Compressor parameters in dB, ratio and milliseconds. Compressor reads Enabled and the gate
 * settings every frame, but picks up the rest only at construction or UpdateSettings.
 */
namespace SysaTix.Audio.Dsp;

public sealed class CompressorSettings
{
    public float  MakeupGainDb     { get; set; } = 0f;
    public bool   GateEnabled      { get; set; } = false;

    public float ThresholdDb    { get; set; } = -20f;
    public float Ratio          { get; set; } = 3f;
    public float KneeDb         { get; set; } = 2f;
    public float AttackMs       { get; set; } = 20f;
    public float ReleaseMs      { get; set; } = 150f;
    public bool  Enabled        { get; set; } = true;
    public float  GateThresholdDb  { get; set; } = -60f;
    /// <summary>
    /// While gated, this is added in dB to the frame's gain.
    /// </summary>
    public float  GateRangeDb      { get; set; } = -40f;
    public float  GateAttackMs     { get; set; } = 1f;
    public float  GateReleaseMs    { get; set; } = 100f;

}
