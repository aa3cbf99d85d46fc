using System.Globalization;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;
using SysaTix.Metadata.WideOrbit;

namespace SysaTix.Metadata.Listeners;

/// <summary>
/// Listens for WideOrbit iMediaTouch Control Data Output XML over TCP.
/// </summary>
public sealed class IMediaTouchListener : XmlTcpListenerBase
{
    public IMediaTouchListener(
        int port,
        CategoryMapper categoryMapper,
        ILogger<IMediaTouchListener> logger,
        string? bindIp = null)
        : base(port, categoryMapper, logger, bindIp) { }

    protected override Card? ExtractCard(XElement root, DateTimeOffset arrivedAt)
    {
        // Returns null for non-on-air positions and missing elements so the base class can skip
        // the packet.
        if (root == null) return null;

        // iMediaTouch control data elements: <Event ...> as root or as a child
        var evt = root.Name.LocalName == "Event" ? root
                  : root.Element("Event") ?? root.Elements().FirstOrDefault();
        if (evt == null) return null;

        // A stack position of "0" marks the on-air event; other positions are skipped
        var stackPos = Attr(evt, "StackPosition", "Position", "stackpos");
        // A missing position is accepted, so a packet without that attribute is treated as on-air.
        if (!string.IsNullOrEmpty(stackPos) && stackPos != "0") return null;

        var title  = Attr(evt, "Title", "title");
        var artist = Attr(evt, "Artist", "artist");
        var type   = Attr(evt, "Category", "Type", "category");
        var cart   = Attr(evt, "Cart", "CartName", "cart", "ID");
        var durStr = Attr(evt, "Duration", "Length");

        var durMs = double.TryParse(durStr, CultureInfo.InvariantCulture, out var d) ? d : 0.0;
        // Example: "240" seconds becomes 240000 ms; a real millisecond value under 10000 is
        // multiplied too.
        if (durMs > 0 && durMs < 10_000) durMs *= 1000; // values below 10000 are taken as seconds

        var category   = CategoryMapper.Map(type, cart);
        // The dedupe key is category plus cart; the title is not part of it.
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
