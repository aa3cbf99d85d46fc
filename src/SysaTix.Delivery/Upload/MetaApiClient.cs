using System.Net.Http.Headers;
using System.Security.Cryptography;
using SysaTix.Core.Models;
using SysaTix.Delivery.Segmenting;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace SysaTix.Delivery.Upload;

/// <summary>
/// POSTs JSON segment metadata to the partner Post API.
/// </summary>
public sealed class MetaApiClient
{
    // Duration of one AAC frame in seconds.
    private const double FramePeriod = 0.042666666666666665;

    private readonly MetaApiConfig _config;
    private readonly ILogger<MetaApiClient> _logger;
    private readonly HttpClient _http;

    private int _segSeqNum;
    private int _totalSegments;
    private Card? _currentCard;
    private double _openEventId = -1;

    public MetaApiClient(MetaApiConfig config, ILogger<MetaApiClient> logger)
    {
        _config = config;
        _logger = logger;
        // One HttpClient lives as long as this instance; each POST is capped at 10 seconds.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        if (!string.IsNullOrEmpty(config.ApiKey))
        {
            // Basic-auth credentials are "{station lowercased}-appliance:{key}", ASCII-encoded
            // then Base64, set once for every request from this client.
            var raw = $"{config.Station.ToLowerInvariant()}-appliance:{config.ApiKey}";
            var b64 = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(raw));
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", b64);
        }
    }

    /// <summary>
    /// Called once per segment about to be added to the HLS playlist.
    /// When the Card changes (title/artist differ from the previous card),
    /// a new event is started and the previous event's close info is
    /// attached to the payload. Otherwise the per-event segment counter
    /// is incremented.
    /// </summary>
    /// <param name="segment">Current segment.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task NotifyAsync(Segment segment, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_config.Url)) return;

        Dictionary<string, object>? closeInfo = null;

        // A new event opens only when a segment carries a card whose title or artist differs from
        // the current one; a null card keeps the open event going.
        if (segment.Card != null &&
            !(_currentCard != null &&
              segment.Card.Title  == _currentCard.Title &&
              segment.Card.Artist == _currentCard.Artist))
        {
            // Close info is sent only when an earlier event exists; the first event has no
            // predecessor because _openEventId starts at -1.
            if (_openEventId > 0)
                closeInfo = new() { ["event_id"] = Inv($"{_openEventId:F6}"), ["total_segs"] = _totalSegments };

            _openEventId    = segment.EventId;
            _segSeqNum      = 0;
            _totalSegments  = 0;
            _currentCard    = segment.Card;
        }

        // Until some segment has carried a card, nothing is posted, so leading card-less segments
        // are skipped and never counted.
        if (_openEventId < 0 || _currentCard == null) return;

        // Both counters restart at zero on each new event and count only posted segments, so
        // total_segs in the close info equals the segments posted for that event.
        _segSeqNum++;
        _totalSegments++;

        var segId = ParseSegmentId(segment.Name);
        var card  = _currentCard;
        // The cart id is derived only from title and artist, so the same song always maps to the
        // same id across events.
        var cartId = Convert.ToHexString(
            SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(card.Title + "#" + card.Artist))).ToLowerInvariant();

        // Reported frame_count is scaled to 91.875% of the real count and floored, then clamped to
        // at least 1, e.g. 100 frames → 91, 1 frame → 0 → 1.
        var adjustedFrames = (int)(segment.FrameCount * 0.91875);
        adjustedFrames = Math.Max(adjustedFrames, 1);
        // Both level arrays are the same placeholder string of zeroes, one per reported frame,
        // e.g. 3 frames → "0,0,0".
        var zeroes = string.Join(",", Enumerable.Repeat("0", adjustedFrames));

        // Category falls back from cart to category to the literal "No Metadata" when both are
        // null or empty.
        var cat = !string.IsNullOrEmpty(card.Cart) ? card.Cart
                : !string.IsNullOrEmpty(card.Category) ? card.Category
                : "No Metadata";

        var payload = new Dictionary<string, object>
        {
            ["seq_num"] = _segSeqNum,
            ["segment"] = new Dictionary<string, object>
            {
                ["id"]             = segId,
                ["event"]          = Inv($"/api/v1/event/{_openEventId:F6}/"),
                ["duration"]       = segment.FrameCount * FramePeriod,
                ["frame_count"]    = adjustedFrames,
                ["levels_left"]    = zeroes,
                ["levels_right"]   = zeroes,
                ["aac_size"]       = segment.Data.Length,
                ["seq_num"]        = _segSeqNum
            },
            ["event"] = new Dictionary<string, object>
            {
                ["id"]             = Inv($"{_openEventId:F6}"),
            },
            ["cart"] = new Dictionary<string, object>
            {
                ["id"]             = cartId,
                ["type_name"]      = "automation",
                ["identifier"]     = "X" + cartId[..6].ToUpper(),
                ["title"]          = card.Title,
                ["artist"]         = card.Artist,
                ["album"]          = card.Album ?? "",
                ["album_art_src"]  = card.AlbumArtUrl ?? "",
                ["buy_link"]       = card.BuyLink ?? "",
                ["publisher"]      = card.Publisher ?? "",
                ["itunes_song_id"] = -1,
                ["song_uuid"]      = "",
                ["category_id"]    = cat,
            },
        };

        if (closeInfo != null)
            payload["last_event_info"] = closeInfo;

        // Exactly one trailing slash is forced onto the URL, whether the configured value had none
        // or several.
        var url = _config.Url.TrimEnd('/') + "/";
        try
        {
            var content  = Serialize(payload);
            var response = await _http.PostAsync(url, content, ct);
            var body     = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
                _logger.LogInformation("Post API seg#{Seq} {Artist} — {Title} → {Status}: {Body}",
                    _segSeqNum, card.Artist, card.Title, (int)response.StatusCode, body);
            else
                _logger.LogWarning("Post API POST {Url} → {Status}: {Body}",
                    url, (int)response.StatusCode, body);
        }
        // Only the caller's cancellation is quiet; the client's own timeout is logged below.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Post API POST {Url} failed.", url);
        }
    }

    private static StringContent Serialize(object payload)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(payload);
        return new StringContent(json, System.Text.Encoding.UTF8)
        {
            Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
        };
    }

    // segment-AAAAAAAA-TSTSTSTS.aac → "TSTSTSTS.000000"
    private static string ParseSegmentId(string name)
    {
        // Segment names are parsed by their last '-' and last '.', e.g. "x-1.5.aac" yields "1.5" →
        // "1.500000"; anything unparseable yields "0.000000".
        var dash = name.LastIndexOf('-');
        var dot  = name.LastIndexOf('.');
        if (dash >= 0 && dot > dash &&
            double.TryParse(name[(dash+1)..dot], NumberStyles.Float, CultureInfo.InvariantCulture, out var ts))
            return Inv($"{ts:F6}");
        return "0.000000";
    }

    /// <summary>Forces invariant culture so decimals use '.' always.</summary>
    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Connection settings for the downstream partner Post API.
/// </summary>
public sealed record MetaApiConfig
{
    /// <summary>
    /// Target URL for POSTs (absolute, includes scheme).
    /// </summary>
    public string Url { get; init; } = string.Empty;

    /// <summary>
    /// Station slug used for the Basic-auth username — lowercased on
    /// send as <c>{Station}-appliance</c>.
    /// </summary>
    public string Station { get; init; } = string.Empty;

    /// <summary>
    /// Post API key that pairs with <see cref="Station"/>
    /// in the HTTP Basic password field. Empty string = no auth
    /// header.
    /// </summary>
    public string ApiKey { get; init; } = string.Empty;
}
