/*
 * Turns each XML packet that the base listener has already parsed into a now-playing Card. It
 * locates the event element and skips events whose status marks them as not playing. Each field is
 * read through Attr from a list of alternative attribute names. The duration is normalised to
 * milliseconds, and the category is resolved through the shared CategoryMapper.
 */
using System.Globalization;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;
using SysaTix.Metadata.WideOrbit;

namespace SysaTix.Metadata.Listeners;

/// <summary>
/// Listens for a WideOrbit AudioVault now-playing XML feed over TCP.
/// </summary>
public sealed class AudioVaultListener : XmlTcpListenerBase
{
    public AudioVaultListener(
        int port,
        CategoryMapper categoryMapper,
        ILogger<AudioVaultListener> logger,
        string? bindIp = null)
        : base(port, categoryMapper, logger, bindIp) { }

    protected override Card? ExtractCard(XElement root, DateTimeOffset arrivedAt)
    {
        if (root == null) return null;

        // The event is either the root element itself (<Event> or <NowPlaying>) or a child of it
        var evt = root.Name.LocalName is "Event" or "NowPlaying"
                  ? root
                  : root.Element("Event") ?? root.Element("NowPlaying") ?? root.Elements().FirstOrDefault();
        if (evt == null) return null;

        // A missing or empty status is accepted; "Playing" in any case, or exactly "0", is also
        // accepted, while a value such as "1" or "Stopped" yields no card.
        var status = Attr(evt, "Status", "status", "State");
        if (!string.IsNullOrEmpty(status) &&
            !status.Equals("playing", StringComparison.OrdinalIgnoreCase) &&
            !status.Equals("0", StringComparison.Ordinal))
            return null;

        var title = Attr(evt, "Title", "SongTitle", "title");
        var artist = Attr(evt, "Artist", "ArtistName", "artist");
        var type = Attr(evt, "Category", "Type", "category");
        var cart = Attr(evt, "Cart", "CutID", "CartID", "cart");
        var durStr = Attr(evt, "Duration", "Length");

        // A missing or unparseable duration gives 0, so EndsAt equals StartsAt.
        var durMs = double.TryParse(durStr, CultureInfo.InvariantCulture, out var d) ? d : 0.0;
        // For example, "180" becomes 180000 ms, while "180000" is kept as 180000 ms.
        if (durMs > 0 && durMs < 10_000) durMs *= 1000; // values below 10000 are taken as seconds

        var category   = CategoryMapper.Map(type, cart);
        // The identifier joins category and cart, for example "MUS" + "1234" gives "MUS1234".
        var identifier = type + cart;

        return new Card
        {
            Title            = title,
            Artist           = artist,
            Category         = category,
            OriginalCategory = type,
            Cart             = cart,
            Identifier       = identifier,
            DurationMs       = durMs,
            StartsAt         = arrivedAt,
            EndsAt           = arrivedAt.AddMilliseconds(durMs),
        };
    }
}
