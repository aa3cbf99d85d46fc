using SysaTix.Core.Models;

namespace SysaTix.Delivery.Segmenting;

public sealed record HlsSegmenterConfig
{
    /// <summary>Format of the PCM fed in, used to turn bytes into seconds.</summary>
    public PcmFormat Format { get; init; } = PcmFormat.Default;

    /// <summary>A token cut waits until the segment is at least this long.</summary>
    public double MinPeriodSeconds { get; init; } = 2;

    /// <summary>A segment is cut when it reaches this length.</summary>
    public double MaxPeriodSeconds { get; init; } = 10;

    /// <summary>When true for a segment's card, its ADTS copyright bits are flipped.</summary>
    public Func<Card?, bool>? FlipBitCheck { get; init; }
}
