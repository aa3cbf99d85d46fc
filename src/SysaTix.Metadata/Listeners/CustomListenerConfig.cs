namespace SysaTix.Metadata.Listeners;

/// <summary>
/// All transport, parsing, and field-extraction settings for one CustomListener instance.
///
/// ── New instance goes here, not in external config structs ─────────────────────
///
/// A CustomListenerConfig holds every setting for one audio-system integration.
/// If you ever outgrow the Custom listener framework, copy the listener folder and
/// give the copy its own config struct as well.  Nothing in this file should grow
/// to accommodate protocol-specific logic — keep it a plain data bag.
///
/// ── Field addressing by format ──────────────────────────────────────────────
///
///   Format = Xml
///     TitleField / ArtistField / TypeField / CartField / DurationField
///     Set each to an XPath 1.0 expression resolved with root as the context node.
///     Example values:  "NowPlaying/title",  "Event/@track_name",  "./Info/@artist"
///
///   Format = Json
///     Same properties.  Top-level keys use simple names; nested ones use dot paths.
///     Example values:  "title",  "evt.artist",  "source.cart",  "metadata.track_info.title"
///
///   Format = Delimited
///     Fields are split on Delimiter and named through DelimitedFields.
/// </summary>
public sealed class CustomListenerConfig
{
    // ── Transport ──────────────────────────────────────────────────────────────

    public CustomSourceMode Mode { get; init; } = CustomSourceMode.TcpServer;

    /// <summary>Listen port (TCP server / UDP), or remote port when Mode = TcpClient.</summary>
    public int    Port      { get; init; } = 9000;

    /// <summary>Remote host — only used when Mode = TcpClient.</summary>
    public string Host { get; init; } = "192.0.0.1";

    /// <summary>
    /// Local interface to bind for TcpServer and Udp modes.
    /// Empty = IPAddress.Any (accepts connections from any interface).
    /// Example: "192.0.0.2" to bind only to LAN B.
    /// </summary>
    public string BindIp { get; init; } = string.Empty;

    /// <summary>Absolute path to the file to watch — only used when Mode = File.</summary>
    public string? FilePath { get; init; }

    // ── Packet format ──────────────────────────────────────────────────────────

    /// <summary>
    /// How each packet is structured.  Auto detects the format from the first
    /// received packet and logs the result.
    /// </summary>
    public CustomParserFormat Format { get; init; } = CustomParserFormat.Auto;


    // ── Delimited format ──────────────────────────────────────────────────────

    /// <summary>Field separator for Delimited format.  Defaults to "|".</summary>
    public string Delimiter { get; init; } = "|";

    /// <summary>
    /// A list of field number -> name.
    /// Example: ["artist", "title", "type", "cart", "templateId", "duration"]
    /// Index - 0 = artist
    ///         1 = title
    ///         2 = type
    ///         3 = cart
    ///         4 = templateId
    ///         5 = duration
    /// </summary>
    public List<string>? DelimitedFields { get; set; }

    // ── Field address by format name  ──────────────────────────────────────────────────────
    //
    // XML:
    //   Each value is an XPath 1.0 expression evaluated against the document root.
    //   Example values:  "NowPlaying/title",  "@nowplaying",  "Event/@track_name",  "info/artist"
    //
    // JSON:
    //   Each value is a dot-notation path into the decoded JSON object.
    //   Top-level fields use a single key name.  Nested values use dot as a separator.
    //   Example values:  "title",  "evt.artist",  "source.cart",  "metadata.track_info.title"

    /// <summary>XPath or JSON-path to the Title</summary>
    public string TitleField    { get; init; } = string.Empty;

    /// <summary>XPath or JSON-path to the Artist</summary>
    public string ArtistField   { get; init; } = string.Empty;

    /// <summary>XPath or JSON-path to the Category/Type     e.g. "NowPlaying/category" or "evt.type"</summary>
    public string CategoryField { get; init; } = string.Empty;

    /// <summary>XPath or JSON-path to the Type/Format code  e.g. "Event/@media_type" or "source.kind"</summary>
    public string TypeField { get; init; } = string.Empty;

    /// <summary>XPath or JSON-path to the Cart number       e.g. "Event/@cart_id"</summary>
    public string CartField { get; init; } = string.Empty;

    /// <summary>XPath or JSON-path to the Duration value   e.g. "NowPlaying/@length" or "evt.duration_ms"</summary>
    public string DurationField { get; init; } = string.Empty;

    /// <summary>Unit of the duration value as reported by the source app.</summary>
    public DurationUnit DurationUnit { get; init; } = DurationUnit.Milliseconds;

    // ── Sniff ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// When true the listener logs every received packet plus all extractable fields
    /// and a ready-to-paste suggested config block, but does NOT fire CardsReady.
    /// Use this to discover field addresses before committing to a config.
    ///
    /// The sniff output tells you:
    ///   (a) the raw packet text — confirms the format and shows actual field layout
    ///   (b) every discovered field with its value
    ///   (c) a suggested config fragment you can paste into appsettings.json
    /// </summary>
    public bool SniffOnly { get; init; } = false;

    /// <summary>
    /// Stop sniffing after this many packets (0 = unlimited).
    /// After the limit, log an INFO message reminding you to update your config.
    /// </summary>
    public int SniffPacketLimit { get; init; } = 5;
}
