namespace SysaTix.Metadata.Listeners;

using System.Net;
using System.Text.Json;

using Microsoft.Extensions.Logging;

using SysaTix.Core.Models;
using SysaTix.Metadata.WideOrbit;

/// <summary>
/// Receives Pypad-style JSON datagrams broadcast by the Rivendell library system over UDP.
///
/// Rivendell's PyPAD publisher sends one JSON object per UDP datagram directly --
/// there is no newline framing, no TCP stream, and no registration handshake.
/// The application simply opens a UDP socket and listens for incoming packets.
/// </summary>
public sealed class RivendellListener : UdpListenerBase
{
    private readonly CategoryMapper _categoryMapper;

    // Cards are deduped by (category+cart); consecutive duplicates are dropped.
    private string? _prevIdentifier;

    public RivendellListener(
        int port,
        CategoryMapper categoryMapper,
        ILogger<RivendellListener> logger,
        string? bindIp = null)
        : base(port, logger, bindIp)
    {
        _categoryMapper = categoryMapper;
    }

    protected override void HandleDatagram(string raw, IPEndPoint from, DateTimeOffset arrivedAt)
    {
        Logger.LogDebug("Rivendell datagram from {From}: {Raw}", from, raw);

        try
        {
            using var doc = JsonDocument.Parse(raw);
            JsonElement root = doc.RootElement;

            // Optional wrapper key used by some Rivendell installs.
            JsonElement el;
            if (root.TryGetProperty("Rivendell", out JsonElement wrapper))
            {
                // Only process events that represent an actively playing instance.
                if (wrapper.TryGetProperty("is_playing", out JsonElement isPlaying) &&
                    !isPlaying.GetBoolean())
                {
                    Logger.LogDebug("Rivendell: skipping non-playing event.");
                    return;
                }
                el = wrapper;
            }
            else
            {
                el = root;
            }

            string title = Str(el, "title", "Title", "song_title");
            string artist = Str(el, "artist", "Artist", "artist_name");
            string group = Str(el, "group_name", "group", "category", "Category");
            string cart = el.TryGetProperty("cart_number", out JsonElement cnEl) && cnEl.ValueKind == JsonValueKind.Number
                ? cnEl.GetInt32().ToString()
                : Str(el, "cart_number", "cart", "Cart");
            double lengthMs = el.TryGetProperty("length", out JsonElement lenEl) ? lenEl.GetDouble() : 0;

            string mapped = _categoryMapper.Map(group, cart);
            string ident = group + cart;

            if (ident == _prevIdentifier)
            {
                Logger.LogDebug("Rivendell: dropping duplicate {Id}", ident);
                return;
            }
            _prevIdentifier = ident;

            Card card = new()
            {
                Title = title,
                Artist = artist,
                Category = mapped,
                OriginalCategory = group,
                Cart = cart,
                Identifier = ident,
                DurationMs = lengthMs,
                StartsAt = arrivedAt,
                EndsAt = arrivedAt.AddMilliseconds(lengthMs),
            };

            Logger.LogInformation("Rivendell: [{Cat}] {Artist} – {Title}", mapped, artist, title);
            FireCardsReady([card]);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Rivendell: failed to parse PyPAD datagram.");
        }
    }

    internal static string Str(JsonElement el, params string[] names)
    {
        foreach (var name in names)
        {
            if (el.TryGetProperty(name, out JsonElement v))
            {
                return v.GetString()?.Trim() ?? string.Empty;
            }
        }
        return string.Empty;
    }
}
