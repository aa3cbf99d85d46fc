namespace SysaTix.Delivery.Encoding;

/// <summary>
/// MIME types and HLS CODECS strings for the codecs <see cref="FfmpegEncoder"/> produces.
/// </summary>
public static class CodecInfo
{
    /// <summary>Unknown codecs are announced as audio/mpeg.</summary>
    public static string ContentType(string codec) => codec.ToLowerInvariant() switch
    {
        "mp3"   => "audio/mpeg",
        "heaac" => "audio/aacp",
        "aac"   => "audio/aac",
        "ogg"   => "application/ogg",
        "opus"  => "audio/ogg",
        "flac"  => "audio/ogg",
        _       => "audio/mpeg"
    };

    /// <summary>RFC 6381 codec string for the master playlist's CODECS attribute.</summary>
    public static string HlsCodecs(string codec, string bitrate) => codec.ToLowerInvariant() switch
    {
        "heaac" => "mp4a.40.5",
        "mp3"   => "mp4a.40.34",
        "ogg"   => "vorbis",
        "opus"  => "opus",
        "flac"  => "flac",
        _       => "mp4a.40.2"
    };
}
