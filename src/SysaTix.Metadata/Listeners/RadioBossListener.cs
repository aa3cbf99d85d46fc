using System.Globalization;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;
using SysaTix.Metadata.WideOrbit;

namespace SysaTix.Metadata.Listeners;

/// <summary>
/// RadioBOSS listener. RadioBOSS streams <NowPlaying> XML elements over TCP
/// as tracks change — essentially a more capable FAAI with richer metadata.
/// </summary>
public sealed class RadioBossListener : XmlTcpListenerBase
{
    public RadioBossListener(
        int                         port,
        CategoryMapper              categoryMapper,
        ILogger<RadioBossListener>  logger,
        string?                     bindIp = null)
        : base(port, categoryMapper, logger, bindIp)
    {
    }

    protected override Card? ExtractCard(XElement root, DateTimeOffset arrivedAt)
    {
        if (root is null) return null;

        // RadioBOSS wraps events in <NowPlaying> or sets it as root
        XElement? np = root.Name.LocalName == "NowPlaying" ? root : root.Element("NowPlaying");
        if (np is null) return null;

        string title    = Attr(np, "Title", "title");
        string artist   = Attr(np, "Artist", "artist");
        string category = Attr(np, "Category", "Type", "category");
        string cart     = Attr(np, "CartName", "Cart", "cart", "Filename");

        double duration = double.TryParse(Attr(np, "Duration", "Length"), CultureInfo.InvariantCulture, out double dv) ? dv : 0;
        // RadioBOSS reports in seconds — convert to ms
        if (duration > 0 && duration < 10000) duration *= 1000;

        string internalCategory = CategoryMapper.Map(category, cart, string.Empty);
        // Category plus cart forms the identifier, matching the key the NexGen listener builds.
        string identifier       = category + cart;

        return new Card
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
    }
}
