namespace SysaTix.Metadata.Listeners;

using System.Globalization;
using System.Net;
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using SysaTix.Core.Models;
using SysaTix.Metadata.WideOrbit;

/// <summary>
/// Receives XML datagrams from Zetta Digital over UDP.
///
/// Each datagram is a complete XML packet sent directly to the configured UDP port --
/// there is no TCP stream, no newline framing, and no length prefix.
/// Values are read from the root element's child elements or attributes.
/// </summary>
public sealed class ZettaListener : UdpListenerBase
{
    private readonly CategoryMapper _categoryMapper;

    // Cards are deduped by (category+cart); consecutive duplicates are dropped.
    private string? _prevIdentifier;

    public ZettaListener(
        int port,
        CategoryMapper categoryMapper,
        ILogger<ZettaListener> logger,
        string? bindIp = null)
        : base(port, logger, bindIp)
    {
        _categoryMapper = categoryMapper;
    }

    protected override void HandleDatagram(string raw, IPEndPoint from, DateTimeOffset arrivedAt)
    {
        Logger.LogDebug("Zetta datagram from {From}: {Raw}", from, raw);

        try
        {
            XDocument doc = XDocument.Parse(raw);
            XElement? root = doc.Root ?? throw new InvalidOperationException("No root element.");

            string title = ReadAttr(["SongTitle", "Title", "title"], root);
            string artist = ReadAttr(["ArtistName", "Artist", "artist"], root);
            string category = ReadAttr(["Category", "CAT", "category"], root);
            string cut = ReadAttr(["CutID", "Cut", "Cart", "cart"], root);
            double durationMs = double.TryParse(ReadAttr(["Length", "Duration"], root), CultureInfo.InvariantCulture, out double secs)
                ? secs * 1000.0
                : 0;

            string mapped = _categoryMapper.Map(category, cut);
            string ident = category + cut;

            if (ident == _prevIdentifier)
            {
                Logger.LogDebug("Zetta: dropping duplicate {Id}", ident);
                return;
            }
            _prevIdentifier = ident;

            Card card = new()
            {
                Title = title,
                Artist = artist,
                Category = mapped,
                OriginalCategory = category,
                Cart = cut,
                Identifier = ident,
                DurationMs = durationMs,
                StartsAt = arrivedAt,
                EndsAt = arrivedAt.AddMilliseconds(durationMs),
            };

            Logger.LogInformation("Zetta: [{Cat}] {Artist} – {Title}", mapped, artist, title);
            FireCardsReady([card]);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Zetta: failed to parse datagram.");
        }
    }

    /// <summary>
    /// Reads the first value found for a set of candidate names, searching
    /// child elements first and then root attributes.
    /// </summary>
    private static string ReadAttr(string[] names, XElement root)
    {
        foreach (var name in names)
        {
            string? val = root.Element(name)?.Value ?? root.Attribute(name)?.Value;
            if (val is not null) { return val.Trim(); }
        }
        return string.Empty;
    }
}
