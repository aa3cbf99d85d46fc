using SysaTix.Core.Models;

namespace SysaTix.Delivery.Segmenting;

/// <summary>
/// One encoded segment cut by <see cref="HlsSegmenter"/> and handed to the uploaders.
/// </summary>
public sealed class Segment
{
    public string Name { get; init; } = string.Empty;
    public byte[] Data { get; init; } = [];
    public string Codec { get; init; } = string.Empty;
    public string Bitrate { get; init; } = string.Empty;
    /// <summary>Unix seconds of the event (token) the segment belongs to.</summary>
    public double EventId { get; init; }
    /// <summary>Length in 2048-sample frames (8192 PCM bytes each).</summary>
    public int FrameCount { get; init; }
    public Card? Card { get; init; }
}
