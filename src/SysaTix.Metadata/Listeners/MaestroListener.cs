using System.Globalization;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;
using SysaTix.Metadata.WideOrbit;

namespace SysaTix.Metadata.Listeners;

/// <summary>
/// Listens for WideOrbit Maestro's TCP NowPlaying XML output.
/// Maestro emits an XML envelope  &lt;Event&gt;&lt;NowPlaying Title="…" Category="…" Cart="…" /&gt;&lt;/Event&gt;.
/// </summary>
public sealed class MaestroListener : XmlTcpListenerBase
{
    public MaestroListener(
        int port,
        CategoryMapper categoryMapper,
        ILogger<MaestroListener> logger,
        string? bindIp = null)
        : base(port, categoryMapper, logger, bindIp) { }

    protected override Card? ExtractCard(XElement root, DateTimeOffset arrivedAt)
    {
        if (root == null) return null;

        // Maestro wraps the now-playing data inside an <NowPlaying> child of <Event>
        // but may also emit it directly as the root element.
        var np = root.Name.LocalName == "NowPlaying" ? root : root.Element("NowPlaying");
        if (np == null) return null;

        var title  = Attr(np, "Title", "title");
        var artist = Attr(np, "Artist", "artist");
        var type   = Attr(np, "Category", "Type", "category", "Cat");
        var cart   = Attr(np, "Cart", "CartID", "cart", "CutID");
        var durStr = Attr(np, "Duration", "Length", "RunTime");

        var durMs = double.TryParse(durStr, CultureInfo.InvariantCulture, out var d) ? d : 0.0;
        // Example: "180" becomes 180000 ms; "180000" is kept as milliseconds.
        if (durMs > 0 && durMs < 10_000) durMs *= 1000; // values below 10000 are taken as seconds

        var category   = CategoryMapper.Map(type, cart);
        // The identifier joins category and cart, so items with the same category and cart match.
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
