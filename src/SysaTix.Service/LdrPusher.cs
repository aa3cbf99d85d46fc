using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SysaTix.Core.Models;

namespace SysaTix.Service;

/// <summary>
/// Futuri / LDR Now Playing push client.
///
/// Two endpoints:
///  • LdrNowPlayingUrl — HTML-form POST (application/x-www-form-urlencoded) carrying
///    stationId / auth_username / auth_password / songName / artistName / songID / length / timestamp /
///    client — NOT JSON. Fire and forget: only the outcome is logged.
///  • LdrApiUrl (Method API) — `{baseUrl}/?key={apiKey}&method=Station.HeartbeatEcho` — the same flat-form
///    POST; a heartbeat so LDR sees the client as online. Success when the reply carries server_up or
///    success as a truthy value.
///
///  • Heartbeat retries 5 attempts, 1 s apart.
/// </summary>
public sealed partial class LdrPusher : IDisposable
{
    /// <summary>The client name sent to LDR/Futuri.</summary>
    private const string ClientName = "SysaTix";
    private const int HeartbeatMaxAttempts = 5;

    private readonly IOptionsMonitor<SysaTixSettings> _options;
    private readonly ILogger<LdrPusher> _logger;
    private readonly HttpClient _http;
    /// <summary>
    /// The timestamp is kept in UTC so local clock changes cannot shift the 10-minute window.
    /// </summary>
    private DateTime _lastSkipWarning = DateTime.MinValue;

    public LdrPusher(IOptionsMonitor<SysaTixSettings> options, ILogger<LdrPusher> logger)
    {
        _options = options;
        _logger = logger;
        // The 30 s timeout bounds the background posts. The connection test uses its own 5 s
        // window on top of this.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Now-playing configured: the master switch on plus URL, station ID and username non-empty.</summary>
    private bool NowPlayingConfigured()
    {
        var s = _options.CurrentValue;
        return s.LdrEnabled && !string.IsNullOrWhiteSpace(s.LdrNowPlayingUrl)
            && !string.IsNullOrWhiteSpace(s.LdrStationId) && !string.IsNullOrWhiteSpace(s.LdrUsername);
    }

    /// <summary>Method-API configured: the master switch on plus URL and key non-empty.</summary>
    private bool MethodApiConfigured()
    {
        var s = _options.CurrentValue;
        return s.LdrEnabled && !string.IsNullOrWhiteSpace(s.LdrApiUrl) && !string.IsNullOrWhiteSpace(s.LdrApiKey);
    }

    /// <summary>Fire-and-forget "now playing" POST for the card that just aired.</summary>
    public void Push(Card card)
    {
        if (!NowPlayingConfigured())
            return;
        // The task is discarded; PostNowPlayingAsync catches every exception itself, so nothing
        // goes unobserved. The send is never cancelled by a token, only ended by the 30 s client
        // timeout.
        _ = PostNowPlayingAsync(card, CancellationToken.None);
    }

    /// <summary>One now-playing POST; the outcome is only logged. Cancellation is silent; the client timeout is
    /// logged as a failure.</summary>
    private async Task PostNowPlayingAsync(Card card, CancellationToken ct)
    {
        var s = _options.CurrentValue;
        string url = s.LdrNowPlayingUrl.Trim();
        // When IsSentinel reports true, posting is skipped. Sending that stored value would only
        // fail LDR's login.
        if (SensitiveStringConverter.IsSentinel(s.LdrPassword))
        {
            _logger.LogWarning("LDR now-playing skipped — stored LdrPassword is the redaction sentinel. Re-enter the LDR password on the Settings page.");
            return;
        }
        try
        {
            using var form = BuildNowPlayingForm(s, card, out string songId, out string ts);
            using var resp = await _http.PostAsync(url, form, ct);
            resp.EnsureSuccessStatusCode();
            _logger.LogInformation("LDR NowPlaying posted: [{Cat}] {Artist} – {Title} (songID={SongId}, cart='{Cart}', timestamp={Ts})",
                card.Category, card.Artist, card.Title, songId, card.Cart, ts);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LDR PostNowPlaying failed ({Url}).", url);
        }
    }

    /// <summary>One now-playing POST that reports its own outcome (the "Test connection" button) — the same
    /// URL and form the post-song push sends. Never throws.</summary>
    private async Task<LdrCheck> TestNowPlayingAsync(Card card, CancellationToken ct)
    {
        var s = _options.CurrentValue;
        if (!s.LdrEnabled)
            return new LdrCheck(false, "Futuri Now Playing push is switched off.");
        if (string.IsNullOrWhiteSpace(s.LdrNowPlayingUrl))
            return new LdrCheck(false, "No now-playing URL is saved.");
        if (string.IsNullOrWhiteSpace(s.LdrStationId) || string.IsNullOrWhiteSpace(s.LdrUsername))
            return new LdrCheck(false, "Station ID and Username are both required.");
        if (SensitiveStringConverter.IsSentinel(s.LdrPassword))
            return new LdrCheck(false, "The saved password is the redaction placeholder; re-enter it.");

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(TestTimeout);
        try
        {
            // The form is built through a delegate so each send gets fresh content. An HttpContent
            // cannot be sent twice.
            using var resp = await PostOnceRetryingResetAsync(s.LdrNowPlayingUrl.Trim(),
                () => BuildNowPlayingForm(s, card, out _, out _), cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            int status = (int)resp.StatusCode;
            if (!resp.IsSuccessStatusCode)
            {
                string why = Reply(body);
                // A period is appended only when LDR's text lacks terminal punctuation, so the
                // joined sentences read cleanly.
                if (why.Length > 0 && ".!?".IndexOf(why[^1]) < 0) why += ".";   // no terminal mark
                string hint = status == 401 ? "LDR rejected the login: check the Station ID, Username and Password."
                    : status >= 500 && why.Length == 0 ? "LDR gave no error text; the entry may still have been recorded, so check LDR." : "";
                // Empty parts are dropped so no double spaces appear. Example: "HTTP 401
                // Unauthorized. LDR rejected the login: …".
                return new LdrCheck(false, string.Join(" ", new[] { $"HTTP {status} {resp.ReasonPhrase}.", why, hint }.Where(x => x.Length > 0)));
            }
            string detail = Reply(body);
            // A bare HTTP 200 is no acceptance — judge the body.
            if (LooksRejected(body))
                return new LdrCheck(false, "LDR rejected the post: " + detail);
            if (SaysSuccess(body))
                return new LdrCheck(true, detail.Length == 0 ? "LDR replied \"success\"." : "LDR replied \"success\": " + detail);
            // An empty 2xx body is reported as OK, on the reading that LDR ignored a repeat of its
            // current entry.
            if (detail.Length == 0)
                return new LdrCheck(true, "LDR accepted the login but ignored the post: it already shows this song as the current entry (LDR ignores repeats).");
            return new LdrCheck(false, "LDR did not reply \"success\": " + detail);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return new LdrCheck(false, "No answer from LDR within 5 seconds."); }
        catch (Exception ex) { return new LdrCheck(false, Describe(ex)); }
    }

    /// <summary>Whether an LDR reply confirms the post: a JSON object carrying a truthy success, or (non-JSON)
    /// the word "success". A bare HTTP 200 confirms nothing.</summary>
    private static bool SaysSuccess(string body)
    {
        string t = body.Trim();
        if (t.Length == 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(t);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("success", out var success) && IsTruthy(success);
        }
        catch (JsonException) { /* not JSON */ }
        // The word boundaries keep "unsuccessful" from matching. "Success!" and "SUCCESS" do
        // match.
        return Regex.IsMatch(t, @"\bsuccess\b", RegexOptions.IgnoreCase);
    }

    /// <summary>LDR's refusals: a JSON object with a falsy success or a set error, or (non-JSON) an error
    /// word in the text. An "error": null/false/""/0 placeholder is not a refusal.</summary>
    private static bool LooksRejected(string body)
    {
        string t = body.Trim();
        if (t.Length == 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(t);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                var root = doc.RootElement;
                if (root.TryGetProperty("success", out var success) && !IsTruthy(success))
                    return true;
                if (root.TryGetProperty("error", out var error)
                    && error.ValueKind != JsonValueKind.False && error.ValueKind != JsonValueKind.Null
                    && !(error.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(error.GetString()))
                    && !(error.ValueKind == JsonValueKind.Number && error.TryGetInt32(out int n) && n == 0))
                    return true;
            }
            // JSON that is not an object, such as an array or a bare string, is never treated as a
            // refusal.
            return false;
        }
        catch (JsonException) { /* not JSON — plain-text refusals below */ }
        // This runs only for non-JSON bodies, so words inside a JSON message never trigger it.
        return Regex.IsMatch(t, @"\b(error|invalid|denied|unauthori[sz]ed|forbidden|incorrect|fail(ed|ure)?)\b",
            RegexOptions.IgnoreCase);
    }

    /// <summary>The "Test connection" button: a one-shot Method-API heartbeat and a one-shot now-playing
    /// post, both wound down after 5 s. Never throws — every outcome comes back as text for the Settings page.</summary>
    public async Task<LdrTestResult> TestAsync(Card? current, CancellationToken ct)
    {
        // With nothing on air, a dated 180 s test entry stands in, so LDR receives a well-formed
        // post.
        var card = current ?? new Card
        {
            Title = $"Connection test {DateTime.Now:HH:mm:ss}", Artist = ClientName,
            Category = "Music", DurationMs = 180_000, StartsAt = DateTimeOffset.Now,
        };
        string sent = current == null
            ? $"a test entry ({card.Artist} – {card.Title}); no card has played since the engine started"
            : $"the card on air now ({card.Artist} – {card.Title})";
        var hbTask = TestHeartbeatAsync(ct);
        var npTask = TestNowPlayingAsync(card, ct);
        // Both checks run concurrently, so the button answers in about 5 s rather than 10. Neither
        // task throws, so WhenAll cannot fault.
        await Task.WhenAll(hbTask, npTask);
        return new LdrTestResult(await hbTask, await npTask, sent);
    }

    /// <summary>One Method-API heartbeat with the panel's own words per failure mode. A 200 that does not
    /// confirm the key is reported as not confirmed.</summary>
    private async Task<LdrCheck> TestHeartbeatAsync(CancellationToken ct)
    {
        var s = _options.CurrentValue;
        if (!s.LdrEnabled)
            return new LdrCheck(false, "Futuri Now Playing push is switched off.");
        if (string.IsNullOrWhiteSpace(s.LdrApiUrl))
            return new LdrCheck(false, "No API URL is saved.");
        if (string.IsNullOrWhiteSpace(s.LdrApiKey))
            return new LdrCheck(false, "No Method-API key is saved.");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(TestTimeout);
        try
        {
            using var resp = await PostOnceRetryingResetAsync(MethodUrl(s, "Station.HeartbeatEcho"),
                () => new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("client", ClientName) }), cts.Token);
            string body = await resp.Content.ReadAsStringAsync(cts.Token);
            if (!resp.IsSuccessStatusCode)
                return new LdrCheck(false, $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}. {Reply(body)}".TrimEnd());
            // The Method API answers in JSON; confirmation is a truthy server_up or success value.
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.TryGetProperty("server_up", out var up) && IsTruthy(up))
                    return new LdrCheck(true, "LDR accepted the API key and reports the station up.");
                if (root.TryGetProperty("success", out var ok) && IsTruthy(ok))
                    return new LdrCheck(true, "LDR accepted the API key.");
            }
            catch (JsonException) { /* a 200 with a non-JSON body is no confirmation */ }
            return new LdrCheck(false, "LDR replied but did not confirm the key: " + Reply(body));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return new LdrCheck(false, "No answer from LDR within 5 seconds."); }
        catch (Exception ex) { return new LdrCheck(false, Describe(ex)); }
    }

    /// <summary>The exception plus its root cause when they differ.</summary>
    private static string Describe(Exception ex)
    {
        var inner = ex.InnerException;
        return inner != null && inner.Message != ex.Message ? $"{ex.Message} ({inner.Message})" : ex.Message;
    }

    /// <summary>LDR's own message out of an XML (<message>…</message>) or JSON ("message":"…") reply;
    /// falls back to a trimmed snippet of the raw body.</summary>
    private static string Reply(string body)
    {
        // Both XML and JSON "message" values are collected. Duplicates are dropped so a repeated
        // message shows once.
        var messages = Regex.Matches(body ?? "", @"<message>(.*?)</message>|""message""\s*:\s*""(.*?)""",
                RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(m => (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim())
            .Where(s => s.Length > 0).Distinct().ToList();
        return messages.Count > 0 ? Snip(string.Join("; ", messages)) : Snip(body ?? "");
    }

    private static string Snip(string body)
    {
        string t = Regex.Replace(body ?? "", @"\s+", " ").Trim();
        // Whitespace runs collapse to one space before cutting at 160 characters, so a multi-line
        // HTML error page becomes a single short line.
        return t.Length <= 160 ? t : t.Substring(0, 160) + "…";
    }

    /// <summary>The Method-API URL with its key masked, for log lines.</summary>
    private static string MaskKey(string url)
        => Regex.Replace(url, @"([?&]key=)[^&]*", "$1***");

    /// <summary>Method-API URL: baseUrl/?key={escapedKey}&method={method}.</summary>
    private static string MethodUrl(SysaTixSettings s, string method)
    {
        // A null URL falls back to the built-in base. A trailing slash is trimmed so exactly one
        // "/" precedes "?key".
        string baseUrl = (s.LdrApiUrl ?? "http://new.api.ldrhub.com/").TrimEnd('/');
        // The key is escaped so characters such as & or = in it cannot split the query string.
        string key = Uri.EscapeDataString(s.LdrApiKey ?? "");
        return $"{baseUrl}/?key={key}&method={method}";
    }

    #region NowPlay

    /// <summary>The now-playing form body (no post) and its two derived fields — songID and timestamp —
    /// handed back out so callers can log them.</summary>
    private static FormUrlEncodedContent BuildNowPlayingForm(SysaTixSettings s, Card card,
        out string songId, out string ts)
    {
        /* `length` is sent as whole seconds. */
        string length = card.DurationMs > 0
            ? ((int)Math.Round(card.DurationMs / 1000.0)).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "0";
        // A non-blank Cart is sent as-is and wins over the hash, so the same song keeps its ID
        // across title spelling changes.
        songId = !string.IsNullOrWhiteSpace(card.Cart)
            ? card.Cart.Trim()
            : SongId(card.Title ?? "", card.Artist ?? "");
        /* `timestamp` is the card's start in local time ('yyyy-MM-dd: HH:mm:ss'), or now when unset. */
        var startLocal = card.StartsAt != default ? card.StartsAt.ToLocalTime() : DateTimeOffset.Now;
        // The format places a literal colon right after the date, then a space and the 24-hour
        // time. The invariant culture keeps the digits and separators fixed whatever the host
        // locale.
        ts = startLocal.ToString("yyyy-MM-dd: HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

        var fields = new List<KeyValuePair<string, string>>
        {
            new("stationId", s.LdrStationId ?? ""),
            new("auth_username", s.LdrUsername ?? ""),
            new("auth_password", s.LdrPassword ?? ""),
            new("songName", card.Title ?? ""),
            new("artistName", card.Artist ?? ""),
            new("songID", songId),
            new("length", length),
            new("timestamp", ts),
            new("client", ClientName),
        };
        return new FormUrlEncodedContent(fields);
    }

    #endregion

    #region Heart

    /// <summary>One Method-API heartbeat POST (client=SysaTix to {baseUrl}/?key={key}&method=Station.HeartbeatEcho).
    /// Retries 5×/1 s. Success when the reply carries server_up/success truthy.</summary>
    public async Task<bool> HeartbeatAsync(CancellationToken ct)
    {
        if (!MethodApiConfigured())
        {
            // Surface the half-configured state (switch and URL set, key blank) as a throttled warning
            // instead of silence.
            var cfg = _options.CurrentValue;
            // Only the case of switch on, URL set and key blank warns. The switch off or a blank
            // URL counts as deliberately unconfigured and returns false silently.
            if (cfg.LdrEnabled && !string.IsNullOrWhiteSpace(cfg.LdrApiUrl) && string.IsNullOrWhiteSpace(cfg.LdrApiKey)
                && SkipWarningDue())
                _logger.LogWarning("LDR heartbeat skipped — no LdrApiKey is saved. Enter the LDR API key on the Settings page.");
            return false;
        }
        var settings = _options.CurrentValue;
        if (SensitiveStringConverter.IsSentinel(settings.LdrApiKey))
        {
            if (SkipWarningDue())
                _logger.LogWarning("LDR heartbeat skipped — stored LdrApiKey is the redaction sentinel. Re-enter the LDR API key on the Settings page.");
            return false;
        }

        string url = MethodUrl(settings, "Station.HeartbeatEcho");
        for (int attempt = 1; attempt <= HeartbeatMaxAttempts; attempt++)
        {
            try
            {
                using var form = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("client", ClientName) });
                using var resp = await _http.PostAsync(url, form, ct);
                // A non-2xx status throws here, so it is retried like a network error.
                resp.EnsureSuccessStatusCode();
                string body = await resp.Content.ReadAsStringAsync(ct);
                /* Accept any truthy spelling of server_up or success. */
                using var doc = JsonDocument.Parse(body);
                // A present server_up decides the result on its own: a falsy server_up returns
                // false even when success is truthy, and no retry follows.
                if (doc.RootElement.TryGetProperty("server_up", out var up))
                    return IsTruthy(up);
                if (doc.RootElement.TryGetProperty("success", out var ok) && IsTruthy(ok))
                    return true;
                // A JSON reply with neither field is a clean "not confirmed" and is not retried. A
                // non-JSON body makes Parse throw JsonException, which lands in the general catch
                // and does count as a failed attempt.
                return false;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // The URL is passed through MaskKey so the API key never reaches the log; only the
                // exception message is logged, not the exception object.
                _logger.LogWarning("LDR heartbeat attempt {A}/{N} failed ({Url}): {Msg}", attempt, HeartbeatMaxAttempts, MaskKey(url), ex.Message);
                if (attempt < HeartbeatMaxAttempts)
                {
                    // The delay comes only between attempts, so five failures take about 4 s of
                    // waiting plus the request time.
                    try { await Task.Delay(TimeSpan.FromSeconds(1), ct); }
                    catch (OperationCanceledException) { return false; }
                }
            }
        }
        _logger.LogError("LDR heartbeat failed after {N} attempts ({Url}).", HeartbeatMaxAttempts, MaskKey(url));
        return false;
    }

    /// <summary>The skip-warning throttle: at most one warning per 10-minute window.</summary>
    private bool SkipWarningDue()
    {
        // _lastSkipWarning starts at DateTime.MinValue, so the first skip always warns. Both skip
        // reasons share this one window, so one warning can hide the other for 10 minutes.
        if (DateTime.UtcNow - _lastSkipWarning < TimeSpan.FromMinutes(10)) return false;
        _lastSkipWarning = DateTime.UtcNow;
        return true;
    }

    #endregion

    /// <summary>LDR's truthy spellings: JSON true, a non-zero integer, or the string "1"/"true".</summary>
    private static bool IsTruthy(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => el.TryGetInt32(out int i) && i != 0,
        JsonValueKind.String => el.GetString() is "1" or "true",
        _ => false,
    };

    /// <summary>songID for a card without a Cart: the first 10 lowercase hex chars of
    /// SHA256(lowercase "title|artist").</summary>
    public static string SongId(string title, string artist)
    {
        byte[] hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes((title + "|" + artist).ToLowerInvariant()));
        // The 10 hex characters are the first 5 bytes of the hash. Lower-casing the input first
        // makes "Song|Band" and "song|band" give the same ID.
        return Convert.ToHexString(hash).Substring(0, 10).ToLowerInvariant();
    }

    // -------------------------------------------------------------------- test panel ---

    /// <summary>Window for the two one-shot connection-test POSTs.</summary>
    private static readonly TimeSpan TestTimeout = TimeSpan.FromSeconds(5);

    /// <summary>A connection test's outcome: whether the server confirmed, and the words for the admin console.</summary>
    public sealed record LdrCheck(bool Ok, string Detail);

    /// <summary>The "Test connection" button's answers — Heartbeat from the Method API, NowPlaying from the
    /// now-playing URL, and a one-line summary of the entry the now-playing call sent.</summary>
    public sealed record LdrTestResult(LdrCheck Heartbeat, LdrCheck NowPlaying, string Sent);

    public void Dispose() => _http.Dispose();
}
