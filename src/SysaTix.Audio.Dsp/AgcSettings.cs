/*
 * Holds AGC parameters. AutoGainControl keeps this same instance and reads most fields each
 * sample, but AttackMs and ReleaseMs take effect only through its UpdateSettings.
 */
namespace SysaTix.Audio.Dsp;

public sealed class AgcSettings
{
    public float TargetRmsDb    { get; set; } = -18f;
    public float AttackMs       { get; set; } = 500f;
    public float ReleaseMs      { get; set; } = 2000f;
    public float MaxGainDb      { get; set; } = 12f;
    public float MinGainDb      { get; set; } = -20f;
    public bool  Enabled        { get; set; } = true;
    public bool  GateEnabled    { get; set; } = true;
    public float GateThresholdDb { get; set; } = -50f;
}
