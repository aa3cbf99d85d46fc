namespace SysaTix.Metadata.Listeners;

using System.Text;
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using SysaTix.Core.Models;
using SysaTix.Metadata.WideOrbit;

/// <summary>
/// Base for TCP listeners whose protocol is XML. Handles packet framing via
/// <see cref="XmlPacketFramer"/> (null-byte terminator or root-element close tag),
/// parses the XML document, and calls <see cref="ExtractCard"/> for each packet.
///
/// Implementors subclass this instead of <see cref="TcpServerListenerBase"/> directly.
/// The framing is not overridable here; if a vendor uses a different protocol entirely
/// use <see cref="TcpServerListenerBase"/> directly and implement both
/// <c>TryExtractPacket</c> and <c>HandlePacket</c> yourself.
/// </summary>
public abstract class XmlTcpListenerBase : TcpServerListenerBase
{
    protected readonly CategoryMapper CategoryMapper;
    /// <summary>
    /// Last identifier passed on, kept for this listener's lifetime. A packet that ExtractCard
    /// drops leaves it unchanged, so A, dropped packet, A still suppresses the second A.
    /// </summary>
    private string? _prevIdentifier;

    protected XmlTcpListenerBase(
        int port,
        CategoryMapper categoryMapper,
        ILogger logger,
        string? bindIp = null)
        : base(port, logger, bindIp)
    {
        CategoryMapper = categoryMapper;
    }

    // XML packet framing.
    protected override bool TryExtractPacket(StringBuilder buffer, out string packet) =>
        XmlPacketFramer.TryExtract(buffer, out packet);

    protected override void HandlePacket(string packet, DateTimeOffset arrivedAt)
    {
        Logger.LogDebug("{Name} packet: {Packet}", GetType().Name, packet);

        // This also catches exceptions from ExtractCard and from CardsReady handlers. The packet
        // is logged and dropped while the listener keeps running.
        try
        {
            // Parse throws on text with no root element, so Root is non-null once it returns.
            XDocument doc = XDocument.Parse(packet);
            Card? card = ExtractCard(doc.Root!, arrivedAt);

            if (card is null) { return; }

            // Suppress consecutive duplicate cards (some systems send the same card twice).
            if (card.Identifier == _prevIdentifier)
            {
                Logger.LogDebug("{Name}: dropping duplicate {Id}", GetType().Name, card.Identifier);
                return;
            }
            // Updated only for cards that are passed on. Only back-to-back repeats are suppressed,
            // so A, B, A emits all three.
            _prevIdentifier = card.Identifier;

            Logger.LogInformation(
                "{Name}: [{Cat}] {Artist} – {Title}",
                GetType().Name, card.Category, card.Artist, card.Title);

            FireCardsReady([card]);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "{Name}: failed to parse XML packet.", GetType().Name);
        }
    }

    /// <summary>
    /// Extracts a <see cref="Card"/> from the root XML element of one packet.
    /// Return <c>null</c> to silently drop the packet (e.g. unrecognised message type).
    /// </summary>
    protected abstract Card? ExtractCard(XElement root, DateTimeOffset arrivedAt);

    /// <summary>Safely reads an attribute or child-element value from an XElement.</summary>
    protected static string Attr(XElement? el, params string[] names)
    {
        // A missing element yields an empty string, so callers can pass chained Element() lookups
        // directly.
        if (el is null) { return string.Empty; }
        foreach (var name in names)
        {
            // Try child element first (e.g. <Cart><Title>...</Title></Cart>)
            string? value = el.Element(name)?.Value;
            // Fall back to attribute (e.g. <Cart Title="..." Category="..."/>)
            value ??= el.Attribute(name)?.Value;

            // Names are tried in order, child element before attribute. A whitespace-only value is
            // not empty, so it stops the search and returns "".
            if (!string.IsNullOrEmpty(value)) { return value.Trim(); }
        }
        return string.Empty;
    }
}
