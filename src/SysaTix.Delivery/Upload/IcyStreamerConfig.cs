namespace SysaTix.Delivery.Upload;

/// <summary>
/// One destination — everything <see cref="IcyStreamer"/> needs to push
/// audio to one mount point.
/// </summary>
public sealed record IcyStreamerConfig
{
    /// <summary>
    /// Human-readable label used in log lines and metrics so multiple
    /// concurrent transmits can be told apart. Defaults to the empty
    /// string.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Target hostname or IP literal.
    /// </summary>
    public string Host { get; init; } = string.Empty;

    /// <summary>
    /// Target port. Default <c>8000</c>.
    /// </summary>
    public int Port { get; init; } = 8000;

    /// <summary>
    /// Mount point. Default <c>/stream</c>.
    /// </summary>
    public string MountPoint { get; init; } = "/stream";

    /// <summary>
    /// Source user. Default <c>source</c>.
    /// </summary>
    public string User { get; init; } = "source";

    /// <summary>
    /// Source password.
    /// </summary>
    public string Password { get; init; } = string.Empty;

    /// <summary>
    /// Station identifier sent as the ICY <c>icy-name</c> header.
    /// Default empty.
    /// </summary>
    public string StationName { get; init; } = string.Empty;

    /// <summary>
    /// Wire protocol. Defaults to <see cref="IcyProtocol.Icecast"/>.
    /// </summary>
    public IcyProtocol Protocol { get; init; } = IcyProtocol.Icecast;

    /// <summary>
    /// SHOUTcast metadata cadence advertised to the receiver via the
    /// <c>icy-metaint</c> header. Default <c>8192</c>. Icecast gets its
    /// metadata through the admin API instead, never in the stream.
    /// </summary>
    public int MetaInt { get; init; } = 8192;

    /// <summary>
    /// Seconds between reconnect attempts after the socket dies
    /// or fails to open. Default <c>20</c>.
    /// </summary>
    public int ReconnectDelaySeconds { get; init; } = 20;

    /// <summary>
    /// Encoder configuration for this transmit.
    /// </summary>
    public Encoding.FfmpegEncoderConfig EncConfig { get; init; } = new();

    /// <summary>
    /// Optional encoder tap for event log capture.
    /// </summary>
    public Core.Monitoring.IEncoderTap? Tap { get; init; }

    /// <summary>
    /// Gets or initializes a delegate that determines if a card is in a flip-bit category, whose song and
    /// category the category replacement, when set, stands in for.
    /// </summary>
    public Func<Core.Models.Card, bool>? FlipBitCheck { get; init; }

    /// <summary>
    /// Gets or initializes a delegate that provides category replacement strings.
    /// </summary>
    public Func<string>? CategoryReplacement { get; init; }
}
