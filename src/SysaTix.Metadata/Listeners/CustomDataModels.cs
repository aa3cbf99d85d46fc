using System.Text.Json.Serialization;

namespace SysaTix.Metadata.Listeners;

/// <summary>
/// The transport protocol used by <see cref="CustomListener"/>.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CustomSourceMode
{
    /// <summary>
    /// Reads a local file on a poll interval and parses its content.
    /// Useful for any system that writes a metadata file to a shared folder.
    /// </summary>
    File,

    /// <summary>
    /// SysaTix listens for incoming TCP connections and reads packets as
    /// they arrive.
    /// </summary>
    TcpServer,

    /// <summary>
    /// SysaTix connects to the remote host and reads packets from that
    /// connection.
    /// </summary>
    TcpClient,

    /// <summary>
    /// SysaTix opens a UDP socket and reads one datagram per packet.
    /// </summary>
    Udp,
}

/// <summary>
/// The wire format of the packets received by <see cref="CustomListener"/>.
/// <see cref="Auto"/> examines the first
/// non-whitespace byte of each packet to choose the parser automatically.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CustomParserFormat
{
    /// <summary>
    /// Detects the format from the first character: <c>{</c> or <c>[</c> → JSON,
    /// <c>&lt;</c> → XML, anything else → delimited text.
    /// </summary>
    Auto,

    Xml,
    Json,
    Delimited,

    /// <summary>
    /// Entire packet, trimmed, mapped directly to the configured artist and/or title
    /// fields. Useful for simple string-out scripts or plain-text file exports.
    /// </summary>
    Raw,
}

/// <summary>
/// The unit used by the Duration field when the value is not already in seconds.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DurationUnit
{
    Milliseconds,
    Seconds,
}
