namespace SysaTix.Service;

/// <summary>
/// Capability gates checked against the license.
/// </summary>
public enum LicenseFeature
{
    // Every tier (Trial and above)
    IcyStreaming,
    /// <summary>
    /// Members have no explicit values; inserting one shifts the numbers of all later members.
    /// </summary>
    SingleMp3Stream,

    // WasapiLoopbackInput: every tier; the next three: Standard tier and above
    WasapiLoopbackInput,
    MultipleStreams,
    NonMp3Codecs,
    AdjustableReconnect,

    // Pro tier and above
    Processor,
    AacCodec,
    AutomationNowPlaying,

    // Premium tier only
    AdInsertion,
    DeClipper,
    S3Upload,

    /// <summary>
    /// Listed after the Premium-only group without a heading of its own.
    /// </summary>
    WasapiOutput,
}
