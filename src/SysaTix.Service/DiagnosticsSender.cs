using Microsoft.Extensions.Options;

namespace SysaTix.Service;

/// <summary>
/// Builds a diagnostics bundle and uploads it to the SysaTix support
/// endpoint over HTTPS, sending the current customer license key with it.
/// Forms part of the customer-initiated "Send diagnostics for support"
/// workflow; the GUI button lives in the app and calls this single method.
/// </summary>
/// <remarks>
/// The endpoint URL comes from <c>SysaTixSettings.SupportBundleUrl</c>.
/// If the URL is empty the sender falls back to the default production URL.
/// </remarks>
public sealed class DiagnosticsSender
{
    // 50 MB hard cap — well above any realistic bundle (log + INI + audio,
    // all small) but bounded against a runaway loop or already-corrupted
    // disk where the aggregator can balloon. Above this we bail rather
    // than send a multi-hundred-megabyte file to the support endpoint.
    private const long MaxUploadBytes = 50L * 1024 * 1024;

    private const string DefaultUrl = "https://api.sysatix.example/support/diagnostics/upload";

    private readonly DiagnosticsCollector _collector;
    private readonly LicenseService _license;
    private readonly IOptionsMonitor<SysaTixSettings> _options;
    private readonly ILogger<DiagnosticsSender> _logger;

    public DiagnosticsSender(
        DiagnosticsCollector collector,
        LicenseService license,
        IOptionsMonitor<SysaTixSettings> options,
        ILogger<DiagnosticsSender> logger)
    {
        _collector = collector;
        _license = license;
        _options = options;
        _logger = logger;
    }

    public async Task<SendResult> SendAsync(string operatorNote, CancellationToken ct)
    {
        // Build the bundle. If the build itself fails we surface that as a
        // "collect failed" result rather than throwing — the GUI needs a
        // status to display, not an exception.
        byte[] bundle;
        try
        {
            bundle = await _collector.BuildAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Diagnostics bundle build failed.");
            return new SendResult(false, null, 0, "collect failed: " + ex.Message);
        }

        // Checked before any network work, so an oversize bundle never opens a connection.
        if (bundle.Length > MaxUploadBytes)
        {
            _logger.LogWarning(
                "Diagnostics bundle is {Bytes} bytes — over the {Cap} cap.",
                bundle.Length, MaxUploadBytes);
            return new SendResult(
                false, null, bundle.Length,
                $"bundle is {(bundle.Length / (1024 * 1024))} MB; over the {MaxUploadBytes / (1024 * 1024)} MB upload cap. Contact support directly with the local zip.");
        }

        // Read from CurrentValue on every send, so a changed setting takes effect without a
        // restart.
        var url = _options.CurrentValue.SupportBundleUrl;
        if (string.IsNullOrWhiteSpace(url))
            url = DefaultUrl;

        // Customer key + station name travel as headers so the backend can
        // tell which installation sent the bundle.
        var customerKey = _license.LicenseKey ?? "(unlicensed)";
        var stationName = _options.CurrentValue.StationName ?? "(unset)";

        // A new client per send; acceptable for a rare, operator-triggered upload. Header values
        // go out as UTF-8, so a station name with accented letters can be sent.
        using var http = new HttpClient(new SocketsHttpHandler { RequestHeaderEncodingSelector = (_, _) => System.Text.Encoding.UTF8 });
        // 2-minute ceiling on the upload. Bundle is at most 50 MB; over a
        // typical 5 Mbit/s broadcast uplink that's ~80 seconds. Anything
        // beyond 2 minutes means the link is genuinely broken and we want
        // the operator to see "send failed" rather than a frozen GUI.
        http.Timeout = TimeSpan.FromMinutes(2);

        using var content = new ByteArrayContent(bundle);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
        content.Headers.Add("X-License-Key", customerKey);
        content.Headers.Add("X-Station-Name", stationName);
        content.Headers.Add("X-Engine-Version", typeof(DiagnosticsSender).Assembly.GetName().Version?.ToString() ?? "?");
        if (!string.IsNullOrWhiteSpace(operatorNote))
            content.Headers.Add("X-Operator-Note", System.Net.WebUtility.UrlEncode(operatorNote));

        try
        {
            using var resp = await http.PostAsync(url, content, ct);
            // The body is read for both success and failure so the log shows what the server said.
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode)
            {
                _logger.LogInformation("Diagnostics bundle uploaded ({Bytes} bytes) to {Url}. Server response: {Body}",
                    bundle.Length, url, Truncate(body, 200));
                // Extract a bundle id from a JSON response if present;
                // otherwise the id stays null.
                var bundleId = ExtractBundleId(body);
                return new SendResult(true, bundleId, bundle.Length, null);
            }
            _logger.LogWarning("Diagnostics upload returned HTTP {Code}: {Body}",
                (int)resp.StatusCode, Truncate(body, 200));
            // Non-success statuses are returned as results, not thrown, so the GUI always has a
            // status to show.
            return new SendResult(false, null, bundle.Length, $"backend returned HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Diagnostics upload to {Url} failed.", url);
            return new SendResult(false, null, bundle.Length, ex.Message);
        }
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "…";

    private static string? ExtractBundleId(string body)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("bundleId", out var id))
                return id.GetString();
        }
        catch { /* not JSON or no usable bundleId */ }
        return null;
    }

    public sealed record SendResult(bool Ok, string? BundleId, long Bytes, string? Error);
}
