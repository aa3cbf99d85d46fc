/*
 * Reads ENCO now-playing text as newline-terminated lines. TryExtractPacket frames the lines and
 * HandlePacket turns each one into a Card. HandlePacket splits the line on '|' into title, artist,
 * category, cart and an optional duration. A line whose category and cart repeat the previous
 * accepted line is dropped. Each accepted line fires CardsReady with a one-card array.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;
using SysaTix.Metadata.WideOrbit;

namespace SysaTix.Metadata.Listeners;

/// <summary>
/// Listens for ENCO pipe-delimited now-playing lines over TCP.
/// Format: Title|Artist|Category|Cart|Duration(ms)
/// </summary>
public sealed class EncoListener : TcpServerListenerBase
{
    private readonly CategoryMapper _categoryMapper;
    /// <summary>
    /// Starts as null, so the first well-formed line always passes. Only the line immediately
    /// before is compared, so a sequence of carts A, B, A fires three cards.
    /// </summary>
    private string? _prevIdentifier;

    public EncoListener(
        int port,
        CategoryMapper categoryMapper,
        ILogger<EncoListener> logger,
        string? bindIp = null)
        : base(port, logger, bindIp)
    {
        _categoryMapper = categoryMapper;
    }

    protected override bool TryExtractPacket(StringBuilder buffer, out string packet)
    {
        var bufStr = buffer.ToString();
        var endOfLine = bufStr.IndexOf('\n');
        // Without a newline the partial line stays in the buffer until more data arrives.
        if (endOfLine < 0) { packet = string.Empty; return false; }

        // Strips the carriage return of CRLF endings.
        packet = bufStr[..endOfLine].TrimEnd('\r');
        buffer.Remove(0, endOfLine + 1);
        return true;
    }

    protected override void HandlePacket(string packet, DateTimeOffset arrivedAt)
    {
        var parts = packet.Split('|');
        // A line with fewer than four fields, such as "a|b|c", is skipped.
        if (parts.Length < 4)
        {
            Logger.LogDebug("ENCO: skipping short line: {Line}", packet);
            return;
        }

        var title    = parts[0].Trim();
        var artist   = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        var origCat  = parts.Length > 2 ? parts[2].Trim() : string.Empty;
        var cart     = parts.Length > 3 ? parts[3].Trim() : string.Empty;
        // The duration is used as milliseconds without conversion; a missing or unparseable fifth
        // field gives 0. Any fields after the fifth are ignored.
        var durMs    = parts.Length > 4 && double.TryParse(parts[4], CultureInfo.InvariantCulture, out var d) ? d : 0.0;

        var category   = _categoryMapper.Map(origCat, cart);
        var identifier = origCat + cart;

        // The dedupe key ignores title and artist, so a new title under the same category and cart
        // is dropped.
        if (identifier == _prevIdentifier)
        {
            Logger.LogDebug("ENCO: dropping duplicate {Id}", identifier);
            return;
        }
        _prevIdentifier = identifier;

        var card = new Card
        {
            Title            = title,
            Artist           = artist,
            Category         = category,
            OriginalCategory = origCat,
            Cart             = cart,
            Identifier       = identifier,
            DurationMs       = durMs,
            StartsAt         = arrivedAt,
            EndsAt           = arrivedAt.AddMilliseconds(durMs),
        };

        Logger.LogInformation("ENCO: [{Cat}] {Artist} – {Title}", category, artist, title);
        FireCardsReady(new[] { card });
    }
}
