using System.Globalization;

namespace SysaTix.Delivery.Segmenting;

/// <summary>
/// Names segments "segment-XXXXXXXX-&lt;unix seconds&gt;.&lt;ext&gt;", XXXXXXXX a hex counter so names stay
/// unique when the start time repeats. MetaApiClient reads the time back between the last '-' and '.'.
/// </summary>
public sealed class SegmentNamer(string codec)
{
    private readonly string _ext = codec.ToLowerInvariant() switch
    {
        "aac" or "heaac" => "aac",
        "mp3" => "mp3",
        "opus" => "opus",
        _ => "ogg"
    };
    private int _counter;

    public string Next(double startTime) =>
        string.Create(CultureInfo.InvariantCulture,
            $"segment-{Interlocked.Increment(ref _counter):x8}-{startTime:0.###}.{_ext}");
}
