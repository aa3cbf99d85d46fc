/*
 * Parses each UDP datagram as one XML document and reads title, artist, category, cart and
 * duration from the root's child elements or attributes, trying several spellings of each name.
 * The category goes through the CategoryMapper, and the result is raised as a single Card through
 * FireCardsReady. The category plus cart of the last accepted card is kept between calls, so a
 * repeat of the same event is dropped. Any parse or processing error is logged as a warning and
 * the datagram is discarded.
 */
using System.Globalization;
using System.Net;
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;
using SysaTix.Metadata.WideOrbit;

namespace SysaTix.Metadata.Listeners;

/// <summary>
/// RCS NexGen listener. Receives UDP datagrams in XML format —
/// each datagram is one complete XML event. No STX/CR framing needed.
/// </summary>
public sealed class NexGenListener : UdpListenerBase
{
    private readonly CategoryMapper _categoryMapper;
    /// <summary>
    /// Null until the first card is accepted, so the first datagram is never treated as a
    /// duplicate.
    /// </summary>
    private string? _prevIdentifier;

    public NexGenListener(
        int                         port,
        CategoryMapper              categoryMapper,
        ILogger<NexGenListener>     logger,
        string?                     bindIp = null)
        : base(port, logger, bindIp)
    {
        _categoryMapper = categoryMapper;
    }

    protected override void HandleDatagram(string raw, IPEndPoint from, DateTimeOffset arrivedAt)
    {
        Logger.LogDebug("NexGen datagram from {From}: {Raw}", from, raw);

        try
        {
            // NexGen datagrams are XML; field names vary by station configuration
            var root = System.Xml.Linq.XDocument.Parse(raw).Root
                       ?? throw new InvalidOperationException("No root element.");

            string title    = GetField(root, "Title", "TITLE", "title");
            string artist   = GetField(root, "Artist", "ARTIST", "artist");
            string category = GetField(root, "Category", "CAT", "CATEGORY", "category");
            string cart     = GetField(root, "Cart", "CART", "cart", "ID", "id");
            // The value is read as seconds: "3.5" gives 3500 ms. A missing or unparseable duration
            // gives 0, so EndsAt equals StartsAt.
            double duration = double.TryParse(GetField(root, "Duration", "DURATION"), CultureInfo.InvariantCulture, out double d) ? d * 1000d : 0;

            string internalCategory = _categoryMapper.Map(category, cart, string.Empty);
            // Joined with no separator, so category "MUS" and cart "1234" give "MUS1234".
            string identifier       = category + cart;

            if (identifier == _prevIdentifier)
            {
                Logger.LogDebug("NexGen: dropping duplicate {Id}", identifier);
                return;
            }
            // Set only after the duplicate check, so a run of identical datagrams yields one card.
            _prevIdentifier = identifier;

            var card = new Card
            {
                Title            = title,
                Artist           = artist,
                Category         = internalCategory,
                OriginalCategory = category,
                Cart             = cart,
                Identifier       = identifier,
                DurationMs       = duration,
                StartsAt         = arrivedAt,
                EndsAt           = arrivedAt.AddMilliseconds(duration)
            };

            Logger.LogInformation("NexGen: [{Cat}] {Artist} – {Title}", internalCategory, artist, title);
            FireCardsReady([card]);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "NexGen: failed to parse datagram.");
        }
    }

    private static string GetField(System.Xml.Linq.XElement root, params string[] names)
    {
        foreach (string name in names)
        {
            // The child element is checked before the attribute. An empty but present element
            // returns "" and stops the search through later names.
            string? val = root.Element(name)?.Value
                       ?? root.Attribute(name)?.Value;
            if (val is not null) return val.Trim();
        }
        return string.Empty;
    }
}
