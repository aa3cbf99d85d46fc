using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SysaTix.Core.Monitoring;
using SysaTix.Core.Models;
using SysaTix.Delivery.Encoding;
using SysaTix.Pipeline;

namespace SysaTix.Delivery.Upload;

/// <summary>
/// Encodes PCM via FFmpeg and delivers the result to a broadcast server (Icecast or SHOUTcast)
/// over a direct TCP source connection.
///
/// Threading model:
///   - The ChannelReader feeds the encoder stdin (implicit back-pressure).
///   - The encoder's output channel feeds a single StreamLoop that:
///       writes bytes to TCP, injects ICY metadata when needed,
///       monitors TCP write latency (the bitrate-starvation signal),
///       and reconnects transparently on write failure.
///   - On reconnect: stream is valid immediately, first metadata block
///     fires at the next ICY boundary on the new connection.
/// </summary>
public sealed class IcyStreamer : IDisposable
{
    private readonly IcyStreamerConfig _config;
    private readonly ILogger<IcyStreamer> _logger;

    // -------------------------------------------------------------------------
    // Metadata injection state
    // -------------------------------------------------------------------------

    /// <summary>
    /// The currently-playing card, updated via <see cref="UpdateCard"/>.
    /// Volatile so the streaming thread always sees the latest value without locking.
    /// </summary>
    private volatile Card? _currentCard;

    public string Name => _config.Name;
    public string? LastError { get; private set; }

    /// <summary>
    /// Freshness ledger snapshot for the monitor overlay: markers actually consumed off this
    /// streamer's channel, sequence gaps and the last consumed sequence. Lock-free reads.
    /// </summary>
    public (long Consumed, long Gaps, long LastSeq) GetLedgerSnapshot() =>
        (Interlocked.Read(ref _consumed), Interlocked.Read(ref _gaps), Interlocked.Read(ref _lastConsumedSeq));

    /// <summary>
    /// TCP egress write latency sample: count of writes, summed ticks, and the MAX ticks.
    /// Reading resets the max so each sample reports the worst write since the previous read.
    /// </summary>
    public (long Count, long TicksSum, long TicksMax) GetWriteLatencySnapshot() =>
        (Interlocked.Read(ref _writeCount), Interlocked.Read(ref _writeTicksSum), Interlocked.Exchange(ref _writeMaxTicks, 0L));

    /// <summary>
    /// Update the current card. If the card has changed and the target is Icecast, push the
    /// metadata via the admin API immediately rather than waiting for the next ICY boundary.
    /// </summary>
    public void UpdateCard(Card card)
    {
        // The key comparison covers identifier, category, artist and title. A change in cart alone
        // is not treated as a new card.
        if (_currentCard == null || CardKey(_currentCard) != CardKey(card))
        {
            _logger.LogInformation(
                "[{Name}] Card → [{Cat}/{Cart}] {Artist} - {Title}",
                _config.Name, card.Category, card.Cart, card.Artist, card.Title);

            // For Icecast: push song + category via admin API. No byte-stream write → OTA safe.
            if (_config.Protocol == IcyProtocol.Icecast)
                _ = PushIcecastMetadataAsync(card, CancellationToken.None);
            /* SHOUTcast: metadata travels in the audio byte stream (WriteMetaBlockAsync).
             * Fires at next icy-metaint boundary. Both cases just update _currentCard. */
        }
        // The assignment runs even when the key is unchanged, so the in-stream blocks always read
        // the latest card object.
        _currentCard = card;
    }

    /// <summary>
    /// Full-card identity key: identifier, category, artist and title. Artist is included
    /// so cards with identical titles by different artists still count as a change.
    /// </summary>
    private static string CardKey(Card c) =>
        $"{c.Identifier}\x1F{c.Category}\x1F{c.Artist}\x1F{c.Title}";

    /// <summary>
    /// Fires (true, null) when the ICY source connection is established, and
    /// (false, reason) when a connection attempt or an established connection fails.
    /// </summary>
    public Action<bool, string?>? OnStatusChanged { get; set; }

    public IcyStreamer(IcyStreamerConfig config, ILogger<IcyStreamer> logger)
    {
        _config = config;
        _logger = logger;
    }

    public async Task RunAsync(ChannelReader<MarkedPcmChunk> input, CancellationToken ct)
    {
        // Encoder logging goes to NullLogger, so FFmpeg-side messages never reach this streamer's
        // log.
        var enc = new FfmpegEncoder(_config.EncConfig, NullLogger<FfmpegEncoder>.Instance);
        enc.Start();

        try
        {
            // Both loops run together. The feed's finally closes encoder stdin, which lets FFmpeg
            // drain and end its output channel, which in turn ends the stream loop.
            await Task.WhenAll(
                FeedEncoderAsync(enc, input, ct),
                StreamLoopAsync(enc, ct));
        }
        finally
        {
            enc.Dispose();
        }
    }

    // -------------------------------------------------------------------------
    // FEED: marked PCM pipeline channel → encoder stdin
    // -------------------------------------------------------------------------

    private async Task FeedEncoderAsync(
        FfmpegEncoder enc, ChannelReader<MarkedPcmChunk> input, CancellationToken ct)
    {
        try
        {
            await foreach (MarkedPcmChunk chunk in input.ReadAllAsync(ct))
            {
                // Every consumed chunk counts for the freshness ledger: the sequence makes
                // loss explicit as a gap rather than inferred by rate comparison.
                long priorSeq = Interlocked.Exchange(ref _lastConsumedSeq, chunk.Sequence);
                Interlocked.Increment(ref _consumed);
                // A prior value of 0 means nothing has been consumed yet, so the first chunk never
                // counts as a gap. Only forward skips count. For example, prior 10 and current 14
                // adds 3 gaps. A repeated or lower sequence adds none.
                if (priorSeq > 0 && chunk.Sequence > priorSeq + 1)
                    Interlocked.Add(ref _gaps, chunk.Sequence - priorSeq - 1);

                // Empty chunks still count in the ledger above but are not sent to the encoder.
                if (chunk.Pcm.Length > 0)
                    await enc.WriteAsync(chunk.Pcm, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Close encoder stdin so FFmpeg flushes and exits, even on cancellation
            await enc.FlushAsync();
        }
    }

    // -------------------------------------------------------------------------
    // STREAM LOOP: encoder output → TCP, with latency monitoring and reconnect
    // -------------------------------------------------------------------------

    private async Task StreamLoopAsync(FfmpegEncoder enc, CancellationToken ct)
    {
        var streamKey = new StreamKey(_config.EncConfig.Codec, _config.EncConfig.Bitrate);
        TcpClient?    tcp          = null;
        NetworkStream? stream      = null;
        long          bytesSinceMeta = 0;   // ICY frame bytes written since last metadata block
        long          bytesOut       = 0;   // total encoded bytes for the tap offset

        // Kick off the first connection attempt immediately
        Task<(TcpClient, NetworkStream)?> connectTask = ConnectAsync(ct);

        try
        {
            // Output is read without the token so FFmpeg's flushed tail can still be drained.
            // Cancellation is honoured per frame by the check below.
            await foreach (byte[] frame in enc.Output.ReadAllAsync(CancellationToken.None))
            {
                if (ct.IsCancellationRequested) break;

                // Encoded audio goes to every tap subscriber BEFORE the TCP write, so a
                // stalled socket never delays the tap. The publish is a lookup and a copy,
                // never the socket.
                var tap = _config.Tap;
                // bytesOut advances only while the tap has subscribers, so tap offsets count only
                // the bytes that were published.
                if (tap is { HasSubscribers: true })
                {
                    bytesOut += frame.Length;
                    var packet = new EncoderTapPacket(
                        streamKey, PacketKind.IcyChunk, frame, bytesOut, DateTime.UtcNow);
                    tap.Publish(in packet);
                }

                // Ensure we have a live TCP connection before writing
                if (stream == null)
                {
                    // The connect attempt is never awaited while it is pending. Frames that arrive
                    // while disconnected are tapped but not sent to the server, so the encoder is
                    // never stalled by a slow connect.
                    if (connectTask.IsCompleted)
                    {
                        try
                        {
                            var result = await connectTask;
                            if (result is var (t, s))
                            {
                                tcp            = t;
                                stream         = s;
                                // A new connection starts its own metaint count from zero. The
                                // first metadata block goes out after MetaInt audio bytes on this
                                // socket.
                                bytesSinceMeta = 0;
                                // Connected: clear any offline status.
                                LastError = null;
                                OnStatusChanged?.Invoke(true, null);
                                _logger.LogInformation("[{Name}] ICY connected to {Host}:{Port}.",
                                    _config.Name, _config.Host, _config.Port);
                                // Push current metadata to Icecast so the player overlay immediately
                                // shows the correct song+category. No byte-stream write → safe mid-stream.
                                if (_config.Protocol == IcyProtocol.Icecast && _currentCard is { } c)
                                    _ = PushIcecastMetadataAsync(c, ct);
                            }
                        }
                        catch (Exception ex)
                        {
                            LastError = ex.Message;
                            OnStatusChanged?.Invoke(false, ex.Message);
                            _logger.LogWarning("[{Name}] ICY connect failed: {Err}. Retrying in 5s.",
                                _config.Name, ex.Message);
                            // Failed attempts retry after ReconnectDelaySeconds. The next check
                            // happens when the next frame arrives.
                            connectTask = DelayThenConnectAsync(ct);
                        }
                    }
                }

                if (stream != null)
                {
                    try
                    {
                        bytesSinceMeta = await WriteWithMetaAsync(stream, frame, bytesSinceMeta, ct);
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        LastError = ex.Message;
                        OnStatusChanged?.Invoke(false, ex.Message);
                        _logger.LogWarning("[{Name}] ICY write error: {Err}. Reconnecting.",
                            _config.Name, ex.Message);
                        // Both objects are disposed and nulled so the next frame goes through the
                        // connect path again. The metaint count restarts with the new socket.
                        stream.Dispose();
                        tcp?.Dispose();
                        stream = null;
                        tcp    = null;
                        bytesSinceMeta = 0;
                        connectTask    = DelayThenConnectAsync(ct);
                    }
                }
            }
        }
        finally
        {
            stream?.Dispose();
            tcp?.Dispose();
            // A connect attempt the loop has not taken up still owns its socket, now or when it
            // completes.
            if (stream == null)
                _ = connectTask.ContinueWith(t => { if (t.Result is var (c, s)) { s.Dispose(); c.Dispose(); } },
                    TaskContinuationOptions.OnlyOnRanToCompletion);
        }
    }

    // -------------------------------------------------------------------------
    // TCP connection
    // -------------------------------------------------------------------------

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    private async Task<(TcpClient, NetworkStream)?> DelayThenConnectAsync(CancellationToken ct)
    {
        // A shutdown during the back-off returns null instead of throwing.
        try { await Task.Delay(TimeSpan.FromSeconds(_config.ReconnectDelaySeconds), ct); }
        catch (OperationCanceledException) { return null; }
        return await ConnectAsync(ct);
    }

    /// <summary>
    /// Connects and performs the source handshake under ONE overall ConnectTimeout, so a TCP
    /// connect that completes but never gets a handshake response cannot hang forever.
    /// A genuine cancel (RunAsync shutdown) still propagates; a fired deadline becomes a
    /// TimeoutException carrying the host:port that never answered.
    /// </summary>
    private async Task<(TcpClient, NetworkStream)?> ConnectAsync(CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return null;
        var tcp = new TcpClient();
        // One linked source covers both the TCP connect and the handshake, so the 15 s limit
        // applies to their combined time.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(ConnectTimeout);
        try
        {
            await tcp.ConnectAsync(_config.Host, _config.Port, deadline.Token);
            NetworkStream stream = tcp.GetStream();
            await HandshakeAsync(stream, deadline.Token);
            return (tcp, stream);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            tcp.Dispose();
            throw new TimeoutException(
                $"No response from {_config.Host}:{_config.Port} within {ConnectTimeout.TotalSeconds:0}s (connect/handshake).");
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    private Task HandshakeAsync(NetworkStream stream, CancellationToken ct) =>
        _config.Protocol == IcyProtocol.SHOUTcast
            ? ShoutcastHandshakeAsync(stream, ct)
            : IcecastHandshakeAsync(stream, ct);

    /// <summary>
    /// Icecast source connect — HTTP/1.0 with Basic auth.
    /// </summary>
    private async Task IcecastHandshakeAsync(NetworkStream stream, CancellationToken ct)
    {
        // Icecast source logins default to user "source" when none is configured.
        string user = string.IsNullOrEmpty(_config.User) ? "source" : _config.User;
        string auth = Convert.ToBase64String(
            System.Text.Encoding.ASCII.GetBytes(user + ":" + _config.Password));

        // The mount path always gets a leading slash. For example, "live" becomes "/live".
        string mount = _config.MountPoint.StartsWith('/')
            ? _config.MountPoint
            : "/" + _config.MountPoint;

        // For example, a bitrate of "128k" or "128K" is sent as "128".
        string bitrate = _config.EncConfig.Bitrate.TrimEnd('k', 'K');

        var sb = new System.Text.StringBuilder();
        sb.Append($"SOURCE {mount} HTTP/1.0\r\n");
        sb.Append($"Authorization: Basic {auth}\r\n");
        sb.Append($"Content-Type: {CodecInfo.ContentType(_config.EncConfig.Codec)}\r\n");
        sb.Append($"ice-name: {_config.StationName}\r\n");
        sb.Append("ice-public: 0\r\n");
        sb.Append($"ice-audio-info: bitrate={bitrate}\r\n");
        sb.Append("\r\n");

        await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(sb.ToString()), ct);

        string response = await ReadLineAsync(stream, ct);
        // Any status line containing "200" is accepted as success.
        if (!response.Contains("200"))
            throw new InvalidOperationException($"Icecast rejected: {response.Trim()}");

        await DrainHeadersAsync(stream, ct);
    }

    /// <summary>
    /// SHOUTcast v1 source connect — raw password line + ICY headers.
    /// </summary>
    private async Task ShoutcastHandshakeAsync(NetworkStream stream, CancellationToken ct)
    {
        await stream.WriteAsync(
            System.Text.Encoding.ASCII.GetBytes(_config.Password + "\r\n"), ct);

        string response = await ReadLineAsync(stream, ct);
        // SHOUTcast v1 answers a correct password with "OK2". Header lines follow until a blank
        // line, and only after that are the stream headers sent.
        if (!response.StartsWith("OK2", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"SHOUTcast rejected: {response.Trim()}");

        await DrainHeadersAsync(stream, ct);

        // A bitrate that does not parse after trimming the k suffix is announced as 128.
        int br = int.TryParse(_config.EncConfig.Bitrate.TrimEnd('k', 'K'), out int parsed) ? parsed : 128;
        var sb = new System.Text.StringBuilder();
        sb.Append($"icy-name:{_config.StationName}\r\n");
        sb.Append("icy-genre:Various\r\n");
        sb.Append("icy-url:\r\n");
        sb.Append("icy-pub:0\r\n");
        sb.Append($"icy-br:{br}\r\n");
        // Without it the server assumes MP3 and announces AAC/Ogg mounts to listeners as audio/mpeg.
        sb.Append($"content-type:{CodecInfo.ContentType(_config.EncConfig.Codec)}\r\n");
        // The server strips the in-stream metadata blocks at this cadence, so listeners get clean audio.
        if (_config.MetaInt > 0) sb.Append($"icy-metaint:{_config.MetaInt}\r\n");
        sb.Append("\r\n");

        await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(sb.ToString()), ct);
    }

    /// <summary>Reads one ICY response line (ends with \n). Throws on EOF.</summary>
    private static async Task<string> ReadLineAsync(NetworkStream stream, CancellationToken ct)
    {
        var buf = new byte[1];
        var sb  = new System.Text.StringBuilder();
        while (true)
        {
            int n = await stream.ReadAsync(buf.AsMemory(0, 1), ct);
            if (n == 0) throw new EndOfStreamException("ICY server closed connection during handshake.");
            sb.Append((char)buf[0]);
            // A line ends only at '\n' once at least two characters are present, so a lone first
            // '\n' does not end it. Lines longer than 2048 characters throw.
            if (sb.Length >= 2 && sb[^1] == '\n') break;
            if (sb.Length > 2048)
                throw new InvalidOperationException("ICY handshake response too long.");
        }
        return sb.ToString();
    }

    /// <summary>Drains HTTP response headers until the blank line (\r\n\r\n).</summary>
    private static async Task DrainHeadersAsync(NetworkStream stream, CancellationToken ct)
    {
        var buf = new byte[1];
        // The buffer is seeded with "\r\n" so that a blank line arriving straight after the status
        // line already completes "\r\n\r\n". In that case draining stops after two bytes.
        var sb  = new System.Text.StringBuilder("\r\n");
        while (true)
        {
            int n = await stream.ReadAsync(buf.AsMemory(0, 1), ct);
            if (n == 0) return;
            sb.Append((char)buf[0]);
            if (sb.Length >= 4 && sb.ToString()[^4..] == "\r\n\r\n") break;
            // Stops silently after about 8 KB of headers, and also returns quietly on EOF, unlike
            // ReadLineAsync.
            if (sb.Length > 8192) break;
        }
    }

    /// <summary>
    /// Admin API client for Icecast metadata pushes, created on first use with a 5 s timeout.
    /// </summary>
    private HttpClient? _adminHttp;

    /// <summary>Last ICY metadata-block payload this streamer emitted, so each change is
    /// logged once rather than on every block.</summary>
    private string? _lastLoggedMetablock;

    /// <summary>Highest marker sequence this streamer consumed off its channel, the number
    /// of markers consumed, and the gap total when a sequence skips past the previous one.</summary>
    private long _lastConsumedSeq;
    private long _consumed;
    private long _gaps;

    // TCP egress write-latency sampling: write count, summed ticks and the per-write max.
    // Lock-free; written on the stream loop, read via GetWriteLatencySnapshot.
    private long _writeCount;
    private long _writeTicksSum;
    private long _writeMaxTicks;

    /// <summary>
    /// Push song + category (and cart as StreamType) as Icecast live-source metadata via
    /// the admin API. Failures are logged, never thrown.
    /// </summary>
    private async Task PushIcecastMetadataAsync(Card card, CancellationToken ct)
    {
        try
        {
            // The client is created on first push and its credentials are fixed from then on.
            // Dispose releases it. When two first pushes race, the losing client is released.
            if (_adminHttp == null)
            {
                string user = string.IsNullOrEmpty(_config.User) ? "source" : _config.User;
                string auth = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(user + ":" + _config.Password));
                var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
                if (Interlocked.CompareExchange(ref _adminHttp, http, null) != null) http.Dispose();
            }

            // When a replacement is configured and the flip-bit check applies to this card,
            // the replacement stands in for both song and category.
            string? replacement = _config.CategoryReplacement?.Invoke();
            // Both the replacement and a true flip-bit result are needed. Otherwise the card's own
            // song and category are used.
            bool useReplacement = !string.IsNullOrEmpty(replacement)
                && _config.FlipBitCheck?.Invoke(card) == true;
            string song = useReplacement ? replacement! : (card.Artist + " - " + card.Title).Trim(' ', '-');
            string? categoryValue = useReplacement ? replacement : (card.Category ?? string.Empty);

            string mount = _config.MountPoint.StartsWith('/') ? _config.MountPoint : "/" + _config.MountPoint;
            var qs = new System.Text.StringBuilder();
            qs.Append("?mount=").Append(Uri.EscapeDataString(mount));
            qs.Append("&mode=updinfo");
            qs.Append("&song=").Append(Uri.EscapeDataString(song));
            // An empty category is left out of the query string rather than sent blank.
            if (!string.IsNullOrEmpty(categoryValue))
                qs.Append("&StreamCategory=").Append(Uri.EscapeDataString(categoryValue));
            if (!string.IsNullOrEmpty(card.Cart))
                qs.Append("&StreamType=").Append(Uri.EscapeDataString(card.Cart));

            string url = $"http://{_config.Host}:{_config.Port}/admin/metadata{qs}";
            var resp = await _adminHttp.GetAsync(url, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
                _logger.LogInformation("[{Name}] Icecast metadata pushed: song=\"{Song}\" category=\"{Cat}\"{Tag}",
                    _config.Name, song, categoryValue, (useReplacement ? " (flip-bit replacement)" : ""));
            else
                _logger.LogWarning("[{Name}] Icecast metadata push returned HTTP {Code} for {Song}",
                    _config.Name, (int)resp.StatusCode, song);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[{Name}] Icecast metadata push failed.", _config.Name);
        }
    }


    /// <summary>
    /// Writes <paramref name="frame"/> to the stream, injecting ICY metadata blocks
    /// at every <see cref="IcyStreamerConfig.MetaInt"/> byte boundary. Returns the updated
    /// bytesSinceMeta counter for the next call.
    /// </summary>
    private async Task<long> WriteWithMetaAsync(
        NetworkStream stream, byte[] frame, long bytesSinceMeta, CancellationToken ct)
    {
        // MetaInt=0 signals no metadata, and Icecast takes it through the admin API — write frame as-is.
        if (_config.MetaInt <= 0 || _config.Protocol == IcyProtocol.Icecast)
        {
            await WriteTimedAsync(stream, frame, ct);
            return bytesSinceMeta;
        }

        int offset = 0;
        int remaining = frame.Length;

        while (remaining > 0)
        {
            // The chunk is capped so no write crosses a metaint boundary. For example, with
            // MetaInt 8192, bytesSinceMeta 8000 and a 500-byte frame, 192 bytes are written, then
            // a metadata block, then the remaining 308 bytes with the counter at 308.
            long spaceInBlock = _config.MetaInt - bytesSinceMeta;
            int toWrite = (int)Math.Min(remaining, spaceInBlock);

            await WriteTimedAsync(stream, frame.AsMemory(offset, toWrite), ct);

            offset          += toWrite;
            remaining       -= toWrite;
            bytesSinceMeta  += toWrite;

            // The metadata block goes out exactly when the counter reaches MetaInt, even if the
            // frame ends right there.
            if (bytesSinceMeta >= _config.MetaInt)
            {
                await WriteMetaBlockAsync(stream, ct);
                bytesSinceMeta = 0;
            }
        }

        return bytesSinceMeta;
    }

    /// <summary>
    /// Writes an ICY metadata block carrying the CURRENT card at the write moment:
    /// StreamTitle, StreamCategory and StreamType, padded to 16-byte units (max 255 units).
    /// </summary>
    private async Task WriteMetaBlockAsync(NetworkStream stream, CancellationToken ct)
    {
        Card? card = _currentCard;

        // Flip-bit override: when a replacement is configured and the flip-bit check applies
        // to the current card, the replacement stands in for both title and category.
        string? replacement = _config.CategoryReplacement?.Invoke();
        // The override requires a card, so a null card always yields an empty StreamTitle and no
        // category.
        bool useReplacement = card != null && !string.IsNullOrEmpty(replacement)
            && _config.FlipBitCheck?.Invoke(card) == true;

        string song = useReplacement ? replacement!
                    : card != null   ? (card.Artist + " - " + card.Title).Trim(' ', '-').Replace("'", "")
                    : string.Empty;
        string? categoryValue = useReplacement ? replacement
                              : card?.Category ?? string.Empty;

        var sb = new System.Text.StringBuilder();
        sb.Append("StreamTitle='").Append(song).Append("';");

        // Category: inject when we have one (any card type — AUDIO, PROMO, TRACK, etc.)
        if (!string.IsNullOrEmpty(categoryValue))
            sb.Append("StreamCategory='").Append(IcySanitize(categoryValue)).Append("';");

        // "Type" = the cart code, mirroring admin-API StreamType for SHOUTcast.
        if (!string.IsNullOrEmpty(card?.Cart))
            sb.Append("StreamType='").Append(IcySanitize(card.Cart)).Append("';");

        string payload = sb.ToString();
        byte[] payloadBytes = System.Text.Encoding.UTF8.GetBytes(payload);

        // Each ICY metadata unit = 16 bytes. Length byte = ceil(payloadLen / 16).
        int units = (payloadBytes.Length + 15) / 16;
        if (units > 255) units = 255;   // ICY spec max; truncate if necessary

        // When the payload exceeds 255*16 = 4080 bytes, only the first 4080 bytes are copied, so
        // the UTF-8 text can be cut mid-character.
        int contentLen = Math.Min(payloadBytes.Length, units * 16);

        // 1 length byte + padded content
        byte[] block = new byte[1 + units * 16];
        block[0] = (byte)units;
        Buffer.BlockCopy(payloadBytes, 0, block, 1, contentLen);

        // One line per change, not per block write.
        if (payload != _lastLoggedMetablock)
        {
            _logger.LogInformation("[{Name}] ICY metablock: {Payload}", _config.Name, payload);
            _lastLoggedMetablock = payload;
        }

        await WriteTimedAsync(stream, block, ct);
    }

    /// <summary>
    /// TCP write with egress-latency sampling. Measures how long each write takes and
    /// accumulates count + ticks-sum + max into the interlocked counters read by
    /// <see cref="GetWriteLatencySnapshot"/>. O(1), lock-free.
    /// </summary>
    private async ValueTask WriteTimedAsync(NetworkStream stream, ReadOnlyMemory<byte> mem, CancellationToken ct)
    {
        long t0 = Stopwatch.GetTimestamp();
        await stream.WriteAsync(mem, ct);
        long dt = Stopwatch.GetTimestamp() - t0;
        Interlocked.Increment(ref _writeCount);
        Interlocked.Add(ref _writeTicksSum, dt);
        // Lock-free max update. It retries only while this sample exceeds the stored max and
        // another writer changed the value between the read and the compare-exchange. A smaller
        // sample leaves the loop at once without writing.
        long cur; do { cur = Interlocked.Read(ref _writeMaxTicks); } while (dt > cur && Interlocked.CompareExchange(ref _writeMaxTicks, dt, cur) != cur);
    }

    /// <summary>Strip characters that would break the ICY quoting syntax.</summary>
    private static string IcySanitize(string s) => s.Replace("'", "").Replace(";", "");

    public void Dispose()
    {
        _adminHttp?.Dispose();
        _adminHttp = null;
    }
}
