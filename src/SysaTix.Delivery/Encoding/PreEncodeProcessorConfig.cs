namespace SysaTix.Delivery.Encoding;

/// <summary>
/// Pre-encode conditioning for one mount: high shelf, mid/side width and TPDF dither.
/// </summary>
public sealed record PreEncodeProcessorConfig
{
    public bool ShelfEnabled { get; init; }
    public double ShelfFreqHz { get; init; } = 8_000;
    public double ShelfGainDb { get; init; } = -2;
    public bool MsWidthEnabled { get; init; }
    /// <summary>0 keeps full width, 1 collapses to mono.</summary>
    public double MsBlend { get; init; } = 0.5;
    public bool DitherEnabled { get; init; }
}
