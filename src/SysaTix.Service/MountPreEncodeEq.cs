namespace SysaTix.Service;

/// <summary>
/// Per-profile settings for the encode-path finishing chain
/// (high-frequency shelf, dither, M/S width and codec HQ options).
/// </summary>
public sealed class MountPreEncodeEq
{
    /// <summary>
    /// When false, the other fields are ignored by nothing here; the switch below returns false for
    /// opus, flac and unknown codecs.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// Instance defaults differ from every per-codec preset, so a bare new instance matches none of
    /// them.
    /// </summary>
    public float ShelfFreqHz { get; set; } = 8_000f;
    public float ShelfGainDb { get; set; } = -2f;
    public bool DitherEnabled { get; set; } = true;
    public bool MsWidthEnabled { get; set; }
    /// <summary>
    /// Blend factor for M/S width; 0.5 is the value every preset that sets it uses.
    /// </summary>
    public float MsBlend { get; set; } = 0.5f;
    public bool Mp3HqMode { get; set; } = true;
    public bool AacHqMode { get; set; } = true;
    /// <summary>
    /// Only the aac preset sets this true.
    /// </summary>
    public bool PreferLibFdkAac { get; set; }

    /// <summary>
    /// Per-codec default settings.
    /// </summary>
    public static MountPreEncodeEq DefaultsForCodec(string codec) => codec switch
    {
        // HE-AAC: dense HF energy, needs ducking + M/S width + dither.
        "heaac" => new MountPreEncodeEq
        {
            Enabled = true, ShelfFreqHz = 7_000f, ShelfGainDb = -4f,
            DitherEnabled = true, MsWidthEnabled = true, MsBlend = 0.50f
        },
        // MP3: shelf + dither only.
        "mp3" => new MountPreEncodeEq
        {
            Enabled = true, ShelfFreqHz = 14_000f, ShelfGainDb = -2f,
            DitherEnabled = true, Mp3HqMode = true
        },
        // AAC-LC: gentle shelf + HQ mode + libfdk_aac preference.
        "aac" => new MountPreEncodeEq
        {
            Enabled = true, ShelfFreqHz = 12_000f, ShelfGainDb = -1f,
            DitherEnabled = true, PreferLibFdkAac = true, AacHqMode = true
        },
        // Vorbis: shelf + dither.
        "ogg" => new MountPreEncodeEq
        {
            Enabled = true, ShelfFreqHz = 12_000f, ShelfGainDb = -1.5f,
            DitherEnabled = true
        },
        // Opus: disabled by default; libopus has its own VBR heuristics.
        "opus" => new MountPreEncodeEq
        {
            Enabled = false,
            ShelfFreqHz = 14_000f, ShelfGainDb = -1f,
            DitherEnabled = true
        },
        // FLAC: lossless — never condition. Dither would break bit-for-bit.
        "flac" => new MountPreEncodeEq
        {
            Enabled = false, DitherEnabled = false
        },
        // Passthrough is conservative by default.
        _ => new MountPreEncodeEq { Enabled = false, DitherEnabled = true }
    };
}
