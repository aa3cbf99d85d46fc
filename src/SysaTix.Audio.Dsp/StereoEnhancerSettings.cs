namespace SysaTix.Audio.Dsp;

public sealed class StereoEnhancerSettings
{
    public bool Enabled { get; set; }

    /// <summary>Effective width amount (0–1).</summary>
    public float Width { get; set; } = 0.5f;

    /// <summary>Diffusion amount (0–0.4).</summary>
    public float Diffusion { get; set; } = 0.18f;

    /// <summary>Inter-channel delay in ms (0–20).</summary>
    public float Depth { get; set; } = 5f;
}
