namespace SysaTix.Service.Hubs;

/// <summary>
/// Typed SignalR client contract for the Blazor Server dashboard.
/// </summary>
public interface ISysaTixClient
{
    /// <summary>
    /// Left and right channel levels pushed to the dashboard.
    /// </summary>
    Task AudioLevels(float left, float right);
    Task NowPlaying(NowPlayingDto card);
    Task SegmentUploaded(string name, int size, int mediaSequence);
    Task MountStatus(string name, bool ok, string? error);
    /// <summary>
    /// All loudness figures in LUFS; gain values in dB.
    /// </summary>
    Task ProcessorMetrics(float momentaryLufs, float integratedLufs, float shortTermLufs,
                          float gainReductionDb, float agcGainDb);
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
