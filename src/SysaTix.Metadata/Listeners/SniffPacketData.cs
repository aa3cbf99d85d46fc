namespace SysaTix.Metadata.Listeners;

/// <summary>
/// Data emitted by <see cref="CustomListener"/>
/// when the configuration field is <c>SniffOnly</c>. It gives the user a usable
/// in-app starting point without requiring a Wireshark/Fiddler capture.
/// </summary>
/// <param name="PacketNumber">Sequential packet counter within the current run.</param>
/// <param name="Raw">Exact UTF-8 decoded payload.</param>
/// <param name="Format">Detected format: JSON, XML, Delimited, or Raw.</param>
/// <param name="Fields">
/// Parsed key-value pairs. For JSON: property names and text values.
/// For XML/XmlTcp: element names and attribute names.
/// For raw/delimited: 1-based index strings (<c>"1"</c>, <c>"2"</c>, …).
/// </param>
/// <param name="SuggestedConfig">
/// For JSON: a JSON Pointer expression identifying the fields that carry the most
/// information. For XML/XmlTcp: an XPath expression. For raw/delimited: a hint for
/// the Delimiter / Fields setting. Empty when no useful structure was detected.
/// </param>
public record SniffPacketData(
    int PacketNumber,
    string Raw,
    string Format,
    Dictionary<string, string> Fields,
    string SuggestedConfig);
