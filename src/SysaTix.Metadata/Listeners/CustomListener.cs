using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;
using SysaTix.Metadata.WideOrbit;

namespace SysaTix.Metadata.Listeners;

/// <summary>
/// Generic metadata listener that supports any transport (File / TCP / UDP) and any
/// packet format (XML / JSON / Delimited) through runtime configuration.
///
/// Field extraction is done directly from the raw packet text at runtime using the
/// field addresses in the configuration.  Categories are mapped through the shared
/// CategoryMapper, as in all other listeners.
///
/// ── Quick start ────────────────────────────────────────────────────────────────
/// 1. Configure as TcpServer (accepts inbound audio-system connections) or TcpClient.
/// 2. Set SniffOnly = true and start SysaTix with [Custom] filled in.
/// 3. Trigger a track change in your audio system.
///    The listener prints the raw packet, every discovered field name:value, and a
///    ready-to-paste "suggested config" block to the console log.
/// 4. Copy the suggested block into the [Custom] section of appsettings.json,
///    set SniffOnly = false, and restart.
/// </summary>
public sealed class CustomListener : IAutomationListener, IDisposable
{
    private readonly CustomListenerConfig _config;
    private readonly CategoryMapper _mapper;
    private readonly ILogger<CustomListener> _logger;

    /// <summary>
    /// Counts every sniffed packet and is never reset; it numbers the sniff output and is checked
    /// against SniffPacketLimit.
    /// </summary>
    private int _sniffCount;
    /// <summary>
    /// Holds only the last identifier, so an item that returns after another one is passed on
    /// again.
    /// </summary>
    private string? _prevIdentifier;
    /// <summary>
    /// Starts as the configured format; when that is Auto it is replaced once by the first packet's
    /// detected format and kept for the listener's lifetime.
    /// </summary>
    private CustomParserFormat _resolvedFormat;
    /// <summary>
    /// Taken for each packet, so sources connected at once share the state above one packet at a
    /// time.
    /// </summary>
    private readonly Lock _packetLock = new();

    // ── Event ─────────────────────────────────────────────────────────────────

    public event Action<IReadOnlyList<Card>>? CardsReady;

    /// <summary>
    /// Fired in SniffOnly mode for each received packet.
    /// Carries the raw text, the detected format, and the discovered fields plus
    /// ready-to-paste config fragment — so the dashboard can show them in the UI
    /// instead of requiring you to read the log.
    /// </summary>
    public event Action<SniffPacketData>? SniffReceived;

    // ── Constructor ───────────────────────────────────────────────────────────

    public CustomListener(
        CustomListenerConfig config,
        CategoryMapper mapper,
        ILogger<CustomListener> logger)
    {
        _config         = config;
        _mapper         = mapper;
        _logger         = logger;
        _resolvedFormat = config.Format;
    }

    // ── Lifecycle ─────────────────────────────────────────────────────────────

    public Task RunAsync(CancellationToken ct) => _config.Mode switch
    {
        CustomSourceMode.File      => RunFileAsync(ct),
        CustomSourceMode.TcpServer => RunTcpServerAsync(ct),
        CustomSourceMode.TcpClient => RunTcpClientAsync(ct),
        CustomSourceMode.Udp       => RunUdpAsync(ct),
        _ => throw new InvalidOperationException($"Unknown mode: {_config.Mode}"),
    };

    // ── File mode ─────────────────────────────────────────────────────────────

    private async Task RunFileAsync(CancellationToken ct)
    {
        var path = _config.FilePath
                   ?? throw new InvalidOperationException("CustomListener.FilePath must be set for File mode.");

        _logger.LogInformation("Custom[File] watching: {Path}", path);

        // Read the file if it already exists
        if (File.Exists(path))
        {
            // A file that already exists at start-up is handled once, so the current item shows
            // before any change event arrives.
            var initial = await File.ReadAllTextAsync(path, ct);
            HandlePacket(initial, DateTimeOffset.UtcNow);
        }

        var dir      = Path.GetDirectoryName(path)!;
        var fileName = Path.GetFileName(path);
        using var watcher = new FileSystemWatcher(dir, fileName)
        {
            NotifyFilter        = NotifyFilters.LastWrite | NotifyFilters.Size,
            EnableRaisingEvents = true,
        };

        // The maximum count of 1 merges a burst of Changed events into a single pending read; the
        // CurrentCount check keeps Release from throwing SemaphoreFullException.
        var changed = new SemaphoreSlim(0, 1);
        watcher.Changed += (_, _) =>
        {
            if (changed.CurrentCount == 0) changed.Release();
        };

        while (!ct.IsCancellationRequested)
        {
            await changed.WaitAsync(ct);
            // Waits for the writer to finish so a half-written file is less likely to be parsed;
            // events raised during the delay are merged into one more read.
            await Task.Delay(100, ct); // brief settle for writers
            try
            {
                var txt = await File.ReadAllTextAsync(path, ct);
                HandlePacket(txt, DateTimeOffset.UtcNow);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Custom[File] read error.");
            }
        }
    }

    // ── TCP Server mode ───────────────────────────────────────────────────────

    private async Task RunTcpServerAsync(CancellationToken ct)
    {
        var bindAddr = string.IsNullOrEmpty(_config.BindIp)
                       ? IPAddress.Any
                       : IPAddress.Parse(_config.BindIp);

        var server = new TcpListener(bindAddr, _config.Port);
        server.Start();

        _logger.LogInformation("Custom[TcpServer] listening on {Addr}:{Port}", bindAddr, _config.Port);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await server.AcceptTcpClientAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _logger.LogError(ex, "Custom[TcpServer] accept error.");
                    // The pause keeps a repeating accept failure from spinning the loop.
                    await Task.Delay(2_000, ct);
                    continue;
                }

                _logger.LogInformation("Custom[TcpServer] connected from {Remote}",
                    client.Client.RemoteEndPoint);

                // Each client runs on its own without being awaited, so several sources can be
                // connected at once; they all share the dedupe state and the resolved format, which
                // HandlePacket guards with its lock.
                _ = HandleTcpClientAsync(client, ct);
            }
        }
        finally { server.Stop(); }
    }

    // ── TCP Client mode (outbound) ────────────────────────────────────────────

    private async Task RunTcpClientAsync(CancellationToken ct)
    {
        var host = _config.Host
                   ?? throw new InvalidOperationException("CustomListener.Host must be set for TcpClient mode.");

        _logger.LogInformation("Custom[TcpClient] connecting to {Host}:{Port}", host, _config.Port);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(host, _config.Port, ct);
                _logger.LogInformation("Custom[TcpClient] connected.");
                // Returns when the remote side closes, and the loop then reconnects at once with
                // no delay.
                await HandleTcpClientAsync(client, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Custom[TcpClient] connection error — retrying in 5s.");
                await Task.Delay(5_000, ct);
            }
        }
    }

    private async Task HandleTcpClientAsync(TcpClient client, CancellationToken ct)
    {
        // Takes ownership of the client and disposes it when this method returns, whatever the
        // mode.
        using var _ = client;
        using var stream = client.GetStream();
        var buffer = new StringBuilder();
        var readBuf = new byte[4096];
        // A stateful decoder keeps a multi-byte UTF-8 character that is split across two reads
        // intact.
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized for the worst case of one whole read, so GetChars cannot overflow it.
        var charBuf = new char[Encoding.UTF8.GetMaxCharCount(readBuf.Length)];

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var n = await stream.ReadAsync(readBuf, ct);
                if (n == 0) break;

                buffer.Append(charBuf, 0, decoder.GetChars(readBuf, 0, n, charBuf, 0));

                while (TryExtractTcpPacket(buffer, out var packet))
                    HandlePacket(packet, DateTimeOffset.UtcNow);
            }

            // Flush remainder — covers Delimiter-framed streams with no trailing terminator.
            var remainder = buffer.ToString().Trim();
            // Text shorter than a full packet is still passed on, even when it is a cut-off
            // fragment.
            if (!string.IsNullOrWhiteSpace(remainder))
                HandlePacket(remainder, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Custom[Tcp] client disconnected.");
        }
    }

    /// <summary>
    /// Attempts to pull one complete packet out of the accumulated TCP buffer using
    /// this framing order:
    ///   1. Null byte \0 — explicit hard terminator
    ///   2. XML — the first complete root element in buffers that start with '&lt;' and hold a closing tag
    ///   3. Newline \n — soft boundary for Delimiter-framed systems
    ///
    /// XML framing is tried before newline so that XML streams with no embedded
    /// newlines are framed correctly even when no null terminator is present.
    /// </summary>
    private static bool TryExtractTcpPacket(StringBuilder buffer, out string packet)
    {
        var bufStr = buffer.ToString();

        // 1. Null byte — unambiguous hard terminator
        var nullIdx = bufStr.IndexOf('\0');
        if (nullIdx >= 0)
        {
            packet = bufStr[..nullIdx].Trim();
            buffer.Remove(0, nullIdx + 1);
            // An empty segment is removed and reported too; HandlePacket skips it and the caller
            // goes on extracting the packets behind it.
            return true;
        }

        // 2. XML element framing — buffer starts with '<' and contains '</'
        //    Extract through the end of the first complete root element; an unfinished one waits
        //    in the buffer for the next read.
        if (bufStr.TrimStart().StartsWith('<') && bufStr.Contains("</"))
            return XmlPacketFramer.TryExtract(buffer, out packet);

        // 3. Newline — soft boundary for Delimiter-framed systems
        var nlIdx = bufStr.IndexOf('\n');
        if (nlIdx >= 0)
        {
            // CRLF and LF line endings both work; Trim also removes leading spaces.
            packet = bufStr[..nlIdx].TrimEnd('\r').Trim();
            buffer.Remove(0, nlIdx + 1);
            // A blank line is reported too, so the lines behind it are not left waiting.
            return true;
        }

        packet = string.Empty;
        return false;
    }

    // ── UDP mode ──────────────────────────────────────────────────────────────

    private async Task RunUdpAsync(CancellationToken ct)
    {
        var bindAddr = string.IsNullOrEmpty(_config.BindIp)
                       ? IPAddress.Any
                       : IPAddress.Parse(_config.BindIp);

        using var udp = new UdpClient(new IPEndPoint(bindAddr, _config.Port));

        _logger.LogInformation("Custom[UDP] listening on {Addr}:{Port}", bindAddr, _config.Port);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await udp.ReceiveAsync(ct);
                // Each datagram is handled as one whole packet, with no framing.
                var text = Encoding.UTF8.GetString(result.Buffer);
                HandlePacket(text, DateTimeOffset.UtcNow);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogError(ex, "Custom[UDP] receive error.");
            }
        }
    }

    // ── Dispatch ──────────────────────────────────────────────────────────────

    private void HandlePacket(string raw, DateTimeOffset arrivedAt)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;
        using var scope = _packetLock.EnterScope();

        // Auto-detect the format on the first packet; cache for subsequent packets.
        if (_resolvedFormat == CustomParserFormat.Auto)
        {
            // Detection is done once, so every later packet is parsed as that format even when it
            // differs.
            _resolvedFormat = RawFieldExtractor.DetectFormat(raw);
            _logger.LogInformation("Custom: detected format = {Format}", _resolvedFormat);
        }

        if (_config.SniffOnly)
        {
            // In sniff mode no card is built and the dedupe state is not touched.
            PrintSniff(raw, arrivedAt);
            return;
        }

        var fields = RawFieldExtractor.ExtractCardFields(raw, _resolvedFormat, _config);
        if (fields == null)
        {
            _logger.LogDebug("Custom: packet produced no card fields — raw: {Raw}", raw);
            return;
        }

        var (title, artist, type, cart, durationMs) = fields.Value;

        var category   = _mapper.Map(type, cart);
        // Unlike the XML listeners, this key uses artist plus title, so a repeated song is dropped
        // even when its cart differs.
        var identifier = artist + title;

        if (identifier == _prevIdentifier)
        {
            _logger.LogDebug("Custom: dropping duplicate {Id}", identifier);
            return;
        }
        // Set only after a packet passes, so a packet that is dropped never changes the key.
        _prevIdentifier = identifier;

        var card = new Card
        {
            Title            = title,
            Artist           = artist,
            Category         = category,
            OriginalCategory = type,
            Cart             = cart,
            Identifier       = identifier,
            DurationMs       = durationMs,
            StartsAt         = arrivedAt,
            EndsAt           = arrivedAt.AddMilliseconds(durationMs),
        };

        _logger.LogInformation("Custom: [{Cat}] {Artist} – {Title}", category, artist, title);
        CardsReady?.Invoke(new[] { card });
    }

    // ── Sniff diagnostic ──────────────────────────────────────────────────────

    private void PrintSniff(string raw, DateTimeOffset arrivedAt)
    {
        _sniffCount++;

        // Normally already resolved by HandlePacket; detection here only runs when the detected
        // value is Auto itself.
        var format  = _resolvedFormat == CustomParserFormat.Auto
                      ? RawFieldExtractor.DetectFormat(raw)
                      : _resolvedFormat;
        var fields  = RawFieldExtractor.SniffAllFields(raw, format);
        var config  = RawFieldExtractor.SuggestConfig(format, fields, _config);

        // Fire the event so the dashboard can surface the sniff data in the UI.
        SniffReceived?.Invoke(new SniffPacketData(_sniffCount, raw, format.ToString(), fields, config));

        _logger.LogInformation(
            "──────────────────────────────────────────\n" +
            "SNIFF PACKET #{N} at {Time}  format={Format}\n" +
            "RAW:\n{Raw}\n\n" +
            "DISCOVERED FIELDS:\n{Fields}\n\n" +
            "SUGGESTED CONFIG:\n{Config}\n" +
            "──────────────────────────────────────────",
            _sniffCount,
            arrivedAt.ToLocalTime().ToString("HH:mm:ss"),
            format, raw,
            string.Join("\n", fields.Select(kv => $"  {kv.Key} = {kv.Value}")),
            config);

        // Hitting the limit only writes a log line; packets are still sniffed and logged after it.
        if (_config.SniffPacketLimit > 0 && _sniffCount >= _config.SniffPacketLimit)
            _logger.LogInformation(
                "Sniff limit ({Limit}) reached. " +
                "Update appsettings.json with the suggested config above (set SniffOnly=false) and restart.",
                _config.SniffPacketLimit);
    }

    // ── IDisposable ───────────────────────────────────────────────────────────

    public void Dispose() { }
}
