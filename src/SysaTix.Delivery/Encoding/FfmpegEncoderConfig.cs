namespace SysaTix.Delivery.Encoding;

/// <summary>
/// What one <see cref="FfmpegEncoder"/> runs: the ffmpeg binary, the codec and bitrate of the output
/// and the rate of the 16-bit stereo PCM fed in.
/// </summary>
public sealed record FfmpegEncoderConfig
{
    /// <summary>Path or name of the ffmpeg binary (settings FfmpegPath).</summary>
    public string FfmpegPath { get; init; } = "ffmpeg";

    /// <summary>aac, heaac, mp3, ogg (Vorbis), opus or flac.</summary>
    public string Codec { get; init; } = "aac";

    /// <summary>ffmpeg bitrate, e.g. "128k". Not used for flac.</summary>
    public string Bitrate { get; init; } = "128k";

    public int SampleRate { get; init; } = 48000;

    /// <summary>Pre-encode conditioning; null = off.</summary>
    public PreEncodeProcessorConfig? PreEncode { get; init; }
}
