using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;
using SysaTix.Metadata.WideOrbit;

namespace SysaTix.Metadata.Listeners;

/// <summary>
/// Listens for Faasoft Airserver now-playing packets over TCP.
///
/// Airserver sends pipe-delimited lines terminated with \r\n.
/// Field 0 is usually an empty preamble; the data then starts at field 1.
/// Format: |Artist|Title|Type|Category|Length(s)
/// Example:
///   |{{cart_filename}}|{{cart_title}}|{{cart_type}}|{{cart_note}}|{{cart_length_in_seconds}}
///
/// Deduplication uses a time-window approach: if an Artist+Title pair repeats within
/// the length of the currently playing card the packet is dropped.
/// This suppresses Airserver's periodic status-refresh packets without
/// needing a hard minimum-interval that would fight with variable-length carts.
/// </summary>
public sealed class FaaiListener : TcpServerListenerBase
{
    private readonly CategoryMapper _categoryMapper;
    private string? _prevIdentifier;
    private DateTimeOffset _prevCardExpiresAt;

    public FaaiListener(
        int port,
        CategoryMapper categoryMapper,
        ILogger<FaaiListener> logger,
        string? bindIp = null)
        : base(port, logger, bindIp)
    {
        _categoryMapper = categoryMapper;
    }

    protected override bool TryExtractPacket(StringBuilder buffer, out string packet)
    {
        var bufStr = buffer.ToString();
        var endOfLine = bufStr.IndexOf('\n');
        if (endOfLine < 0) { packet = string.Empty; return false; }

        packet = bufStr[..endOfLine].TrimEnd('\r');
        buffer.Remove(0, endOfLine + 1);
        // Blank lines such as keepalives are removed from the buffer and reported as packets;
        // the caller skips them and goes on extracting the lines behind them.
        return true;
    }

    protected override void HandlePacket(string packet, DateTimeOffset arrivedAt)
    {
        static bool LooksLikeTemplate(string value)
            => value.StartsWith("{{") && value.EndsWith("}}");

        Logger.LogDebug("FAAI packet: {Packet}", packet);

        var parts = packet.Split('|');

        // When the first field is empty (the usual preamble) the fields start at index 1;
        // otherwise they start at index 0.
        var offset = parts.Length == 0 || !string.IsNullOrWhiteSpace(parts[0]) ? 0 : 1;

        // At least artist and title are required; type, category and duration may be missing.
        if (parts.Length < offset + 2)
        {
            Logger.LogDebug("FAAI: skipping short packet: {Packet}", packet);
            return;
        }

        var artist   = parts[offset + 0].Trim();
        var title    = parts[offset + 1].Trim();
        var category = parts.Length > offset + 3 ? parts[offset + 3].Trim() : string.Empty;
        var type     = parts.Length > offset + 2 ? parts[offset + 2].Trim() : string.Empty;
        var durSec   = parts.Length > offset + 4 && double.TryParse(parts[offset + 4].Trim(), CultureInfo.InvariantCulture, out var ds) ? ds : 0.0;
        // Airserver sends seconds, so 215 becomes 215000 ms.
        var durMs    = durSec * 1000.0;

        // Drop placeholder/template packets.
        // Airserver can send literal template strings instead of real metadata.
        // We detect this by checking whether any core field is a template token.
        if (LooksLikeTemplate(artist) || LooksLikeTemplate(title) ||
            LooksLikeTemplate(category) || LooksLikeTemplate(type) ||
            (string.IsNullOrEmpty(artist) && string.IsNullOrEmpty(title) && string.IsNullOrEmpty(category)))
        {
            Logger.LogDebug("FAAI: dropping placeholder/keepalive packet: {Packet}", packet);
            return;
        }

        // The category field carries the category code used for mapping.
        // The type field is only logged — not used for category filtering.
        var mapped     = _categoryMapper.Map(category, string.Empty);
        var identifier = artist + title;

        // Time-window dedupe: if the same identifier arrives while the current card
        // hasn't finished playing it's a keepalive/refresh, not a new track.
        if (identifier == _prevIdentifier && arrivedAt < _prevCardExpiresAt)
        {
            Logger.LogDebug("FAAI: dropping duplicate {Id} ({Remaining:F1}s remaining in window)",
                identifier, (_prevCardExpiresAt - arrivedAt).TotalSeconds);
            return;
        }
        _prevIdentifier    = identifier;
        // With no length, repeats are still dropped for 60 s, but the card's EndsAt equals its
        // StartsAt.
        _prevCardExpiresAt = durMs > 0
            ? arrivedAt.AddMilliseconds(durMs)
            : arrivedAt.AddSeconds(60); // fallback for zero-length packets

        var card = new Card
        {
            Title            = title,
            Artist           = artist,
            Category         = mapped,
            OriginalCategory = category,
            Cart             = string.Empty,
            Identifier       = identifier,
            DurationMs       = durMs,
            StartsAt         = arrivedAt,
            EndsAt           = arrivedAt.AddMilliseconds(durMs),
        };

        Logger.LogInformation("FAAI: [{Cat}] [{Type}] {Artist} – {Title}", mapped, type, artist, title);
        FireCardsReady(new[] { card });
    }
}
