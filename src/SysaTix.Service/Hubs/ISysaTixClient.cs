namespace SysaTix.Service.Hubs;

/// <summary>
/// Typed SignalR client contract for the desktop control panel (its EngineClient registers these).
/// </summary>
public interface ISysaTixClient
{
    /// <summary>
    /// Left and right channel levels pushed to the dashboard.
    /// </summary>
    Task AudioLevels(float left, float right);
    /// <summary>
    /// Mixer channel peaks, then the master left and right peaks last.
    /// </summary>
    Task MixerLevels(float[] peaks);
    Task NowPlaying(NowPlayingDto card);
    Task SegmentUploaded(string name, int size, int mediaSequence, string codec, string bitrate);
    Task MountStatus(string name, bool ok, string? error);
    /// <summary>
    /// All loudness figures in LUFS; gain values in dB.
    /// </summary>
    Task ProcessorMetrics(float inL, float inR,
                          float momentaryLufs, float shortTermLufs, float integratedLufs,
                          float gainReductionDb, float agcGainDb,
                          float bandGr0, float bandGr1, float bandGr2, float bandGr3,
                          bool bandGated0, bool bandGated1, bool bandGated2, bool bandGated3,
                          int clipsRepaired, bool isWarmingUp);
    /// <summary>
    /// Raw broadcast metadata packet.
    /// </summary>
    Task SnifferPacket(object data);
    /// <summary>
    /// Reports the address and port the sniffer is bound to along with whether it runs.
    /// </summary>
    Task SnifferStatus(bool isRunning, string bindIp, int port);
    /// <summary>
    /// AI-mapping enrichment result.
    /// </summary>
    Task SnifferAiMapping(object data);
}
