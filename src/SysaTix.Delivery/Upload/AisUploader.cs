using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;
using SysaTix.Delivery.Encoding;
using SysaTix.Delivery.Segmenting;

namespace SysaTix.Delivery.Upload;

public sealed class AisUploader : IDisposable
{
    // Sliding window of the 3 most-recently-uploaded segments.
    // The streaming m3u8 lists this window, so a single missed playlist
    // POST is recovered by the next successful one automatically.
    private readonly Queue<(string name, double duration)> _window = new();


    private readonly AisUploaderConfig _config;
    private readonly ILogger<AisUploader> _logger;
    private readonly HttpClient _http;
    private bool _mounted;
    private int _mediaSequence;
    private Card? _currentCard;

    public string Name => _config.Name;
    public string? LastError { get; private set; }

    /// <summary>Update the card used for ID3 tags. Takes effect on the next segment.</summary>
    public void UpdateCard(Card card) => _currentCard = card;

    public AisUploader(AisUploaderConfig config, ILogger<AisUploader> logger)
    {
        _config = config;
        _logger = logger;

        // Basic auth uses the fixed user "source" with the configured password, set once for every
        // request.
        var credentials = System.Convert.ToBase64String(
            System.Text.Encoding.ASCII.GetBytes("source:" + config.Password));

        var handler = new SocketsHttpHandler
        {
            // Recycle connections periodically so stale TCP sessions don't
            // accumulate silently on the Liquidsoap side.
            PooledConnectionLifetime = TimeSpan.FromSeconds(30),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(2)
        };
        _http = new HttpClient(handler, disposeHandler: true)
        {
            // Tight timeout: LAN uploads should complete well under 4s.
            // A slow upload is a to-be-missed upload; retry now rather than
            // falling behind in the segment queue.
            Timeout = TimeSpan.FromSeconds(4)
        };
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic", credentials);
    }

    public async Task<bool> UploadAsync(Segment segment, CancellationToken ct)
    {
        int attempt = 0;
        // MaxRetries counts retries, so there are MaxRetries + 1 attempts in all; 10 gives 11
        // attempts with 10 delays.
        while (attempt <= _config.MaxRetries)
        {
            if (ct.IsCancellationRequested) return false;

            var ok = await TryUploadOnceAsync(segment, ct);
            if (ok) return true;

            // No delay after the last attempt, so the give-up warning follows its failure at once.
            if (attempt < _config.MaxRetries)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(_config.RetryIntervalSeconds), ct);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }
            attempt++;
        }

        _logger.LogWarning("[{Name}] Gave up on {Seg} after {Retries} retries.",
            _config.Name, segment.Name, _config.MaxRetries);
        return false;
    }

    private async Task<bool> TryUploadOnceAsync(Segment segment, CancellationToken ct)
    {
        var host = _config.Host.TrimEnd('/');
        var radioId = _config.RadioId;
        var mount = _config.MountPoint;
        // A segment's card replaces the stored one and stays in use for later segments that carry
        // none.
        if (segment.Card is { } c) _currentCard = c;

        // Mount is initialised once, and again after a failed segment upload.
        if (!_mounted)
        {
            var masterM3u8 = BuildMasterM3u8(segment.Codec, segment.Bitrate, mount);
            var masterUrl = $"{host}/{radioId}/playlist.m3u8";
            if (!await PostAsync(masterUrl, masterM3u8, "application/x-mpegURL", ct))
                return false;
            _mounted = true;
            _logger.LogInformation("[{Name}] Mount initialized.", _config.Name);
        }

        // POST the segment
        var audioUrl = $"{host}/{radioId}/{mount}/{segment.Name}";
        var contentType = CodecInfo.ContentType(segment.Codec);
        var audioBody = _currentCard is not null
            ? PrependId3(segment.Data, _currentCard)
            : segment.Data;
        if (!await PostAsync(audioUrl, audioBody, contentType, ct))
        {
            // Clearing the mount flag makes the next attempt re-post the master playlist before
            // retrying the segment.
            _mounted = false;
            return false;
        }

        // Cleared only after the segment succeeds; a later playlist failure can set it again while
        // this method still returns true.
        LastError = null;

        // Add to sliding window and POST the updated m3u8
        var duration = segment.FrameCount > 0 ? segment.FrameCount * 2048.0 / 48000.0 : 10.0;
        _window.Enqueue((segment.Name, duration));
        if (_window.Count > 3) _window.Dequeue();
        _mediaSequence++;
        _logger.LogInformation("[{Name}] {Seg}", _config.Name, segment.Name);
        // No streaming playlist is posted until three segments have uploaded, so the first two
        // segments are never listed.
        if (_window.Count >= 3)
        {
            // The media sequence is the count of segments dropped off the window: after the 5th
            // upload with 3 listed it is 5 − 3 = 2.
            var m3u8 = BuildStreamingM3u8(_window.ToArray(), _mediaSequence - _window.Count);
            var m3u8Url = $"{host}/{radioId}/{mount}/playlist.m3u8";
            // Retry before dropping — 5xx is transient. A 4xx is not retried;
            // 400 is normal at startup while AIS initialises the mount and is
            // not logged. A dropped playlist self-heals on the next segment cycle.
            bool ok = false;
            for (int attempt = 0; attempt < 3 && !ok; attempt++)
            {
                if (attempt > 0)
                {
                    try { await Task.Delay(TimeSpan.FromMilliseconds(2500), ct); }
                    catch (OperationCanceledException) { break; }
                }
                ok = await PostAsync(m3u8Url, m3u8, "application/x-mpegURL", ct);
                // A 4xx ends the retries at once; only other failures get up to three attempts 2.5
                // s apart. This reads LastError, so it depends on PostAsync having just set it.
                if (!ok && LastError?.StartsWith("HTTP 4") == true) break;
            }
            // StartsWith("HTTP 400") also matches codes like 4000+, but only a leading "HTTP 400"
            // is kept quiet.
            if (!ok && LastError?.StartsWith("HTTP 400") != true)
                _logger.LogWarning("[{Name}] m3u8 upload failed after retries — last error: {Err}",
                    _config.Name, LastError ?? "(unknown)");
        }

        return true;
    }

    private async Task<bool> PostAsync(string url, string body, string contentType, CancellationToken ct)
        => await PostAsync(url, System.Text.Encoding.UTF8.GetBytes(body), contentType, ct);

    private async Task<bool> PostAsync(string url, byte[] data, string contentType, CancellationToken ct)
    {
        try
        {
            using var content = new ByteArrayContent(data);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            using var resp = await _http.PostAsync(url, content, ct);
            // Only 200 and 204 count as success; any other status, including other 2xx, fails and
            // sets LastError.
            if (resp.StatusCode is System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.NoContent)
                return true;
            string? respBody = null;
            // The error body is best effort; a failure reading it must not hide the status code.
            try { respBody = await resp.Content.ReadAsStringAsync(ct); } catch { }
            LastError = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}"
                      + (string.IsNullOrWhiteSpace(respBody) ? "" : " — " + respBody.Trim());
            return false;
        }
        catch (Exception ex)
        {
            // The inner exception message is kept when present, as it usually names the socket or
            // DNS cause.
            LastError = ex.InnerException?.Message ?? ex.Message;
            _logger.LogWarning(ex, "[{Name}] POST failed: {Url}", _config.Name, url);
            return false;
        }
    }

    public void Dispose() => _http.Dispose();

    private static string BuildMasterM3u8(string codec, string bitrate, string mountPoint)
    {
        // "128k" gives 128000; a bitrate that does not parse falls back to 128000.
        var bandwidth = int.TryParse(bitrate.TrimEnd('k', 'K'), out var v) ? v * 1000 : 128_000;
        var codecs = CodecInfo.HlsCodecs(codec, bitrate);
        return $"#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH={bandwidth},CODECS=\"{codecs}\"\n{mountPoint}/playlist.m3u8";
    }

    private static string BuildStreamingM3u8((string name, double duration)[] segments, int mediaSequence)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Per HLS spec, TARGETDURATION must be >= actual max segment duration.
        // Use ceiling so a 10.667s segment yields 11, not 10.
        int targetDuration = (int)System.Math.Ceiling(
            Enumerable.Max(segments, s => s.duration));
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("#EXTM3U");
        sb.AppendLine("#EXT-X-VERSION:3");
        sb.AppendLine($"#EXT-X-TARGETDURATION:{targetDuration}");
        sb.AppendLine($"#EXT-X-MEDIA-SEQUENCE:{mediaSequence}");
        foreach (var (name, duration) in segments)
        {
            sb.Append("#EXTINF:");
            // Invariant culture keeps the decimal point a dot in any locale.
            sb.Append(duration.ToString("0.000", ci));
            sb.AppendLine(",");
            sb.AppendLine(name);
        }
        return sb.ToString();
    }

    private static byte[] PrependId3(byte[] audio, Card card)
    {
        var t = Id3Frame("TIT2", card.Title ?? "");
        var a = Id3Frame("TPE1", card.Artist ?? "");
        var frames = new byte[t.Length + a.Length];
        Buffer.BlockCopy(t, 0, frames, 0, t.Length);
        Buffer.BlockCopy(a, 0, frames, t.Length, a.Length);
        // Syncsafe sizes keep 7 bits per byte so no byte has its high bit set; 300 encodes as 00
        // 00 02 2C.
        var sz = SyncSafe(frames.Length);
        var tag = new byte[10 + frames.Length + audio.Length];
        // ID3v2.4 header: "ID3", version 4.0, no flags, then the syncsafe size of the frames only.
        tag[0] = 0x49; tag[1] = 0x44; tag[2] = 0x33; tag[3] = 0x04; tag[4] = 0x00; tag[5] = 0x00;
        tag[6] = sz[0]; tag[7] = sz[1]; tag[8] = sz[2]; tag[9] = sz[3];
        Buffer.BlockCopy(frames, 0, tag, 10, frames.Length);
        Buffer.BlockCopy(audio, 0, tag, 10 + frames.Length, audio.Length);
        return tag;
    }

    private static byte[] Id3Frame(string id, string text)
    {
        var body = System.Text.Encoding.UTF8.GetBytes(text);
        var frame = new byte[11 + body.Length];
        frame[0] = (byte)id[0]; frame[1] = (byte)id[1]; frame[2] = (byte)id[2]; frame[3] = (byte)id[3];
        // v2.4 frame sizes are syncsafe, like the header's, and cover the encoding byte plus
        // the text.
        var sz = SyncSafe(1 + body.Length);
        frame[4] = sz[0]; frame[5] = sz[1]; frame[6] = sz[2]; frame[7] = sz[3];
        // Bytes 8–9 stay zero as frame flags; encoding byte 3 marks the text as UTF-8.
        frame[10] = 0x03;
        Buffer.BlockCopy(body, 0, frame, 11, body.Length);
        return frame;
    }

    private static byte[] SyncSafe(int n) => new byte[]
        { (byte)((n >> 21) & 0x7F), (byte)((n >> 14) & 0x7F), (byte)((n >> 7) & 0x7F), (byte)(n & 0x7F) };
}
