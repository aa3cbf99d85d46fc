/*
 * Accepts TCP connections from the automation system, decodes each connection's bytes as UTF-8,
 * cuts the text into complete XML packets, parses them into records and hands those to the
 * translator. Each client runs as its own unawaited task, so several connections can feed the one
 * shared translator at once, which is why calls into it are serialized with a lock. Cards produced
 * by the translator leave through this class's CardsReady event, which a handler attached in the
 * constructor forwards. Listening begins only when RunAsync is called and ends on cancellation or
 * Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;

namespace SysaTix.Metadata.WideOrbit;

/// <summary>
/// Listens for WideOrbit SS32 TCP connections, frames XML packets,
/// parses them, and feeds them into WideOrbitTranslator.
/// </summary>
public sealed class WideOrbitListener : IAutomationListener, IDisposable
{
    private readonly int                _port;
    private readonly IPAddress          _bindAddr;
    private readonly WideOrbitXmlParser _parser;
    private readonly WideOrbitTranslator _translator;
    private readonly ILogger<WideOrbitListener> _logger;
    private TcpListener? _listener;

    public event Action<IReadOnlyList<Card>>? CardsReady;

    public WideOrbitListener(
        int port,
        WideOrbitXmlParser parser,
        WideOrbitTranslator translator,
        ILogger<WideOrbitListener> logger,
        string? bindIp = null)
    {
        _port      = port;
        // A missing bind address, or one that does not parse, falls back to all interfaces instead
        // of throwing, so a bad value still starts a listener.
        _bindAddr  = string.IsNullOrWhiteSpace(bindIp)
                        ? IPAddress.Any
                        : IPAddress.TryParse(bindIp, out var ip) ? ip : IPAddress.Any;
        _parser     = parser;
        _translator = translator;
        _logger     = logger;

        // Wire translator output to our event
        _translator.CardsReady += cards => CardsReady?.Invoke(cards);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        _listener = new TcpListener(_bindAddr, _port);
        _listener.Start();
        _logger.LogInformation("WideOrbit listener started on {Addr}:{Port}.", _bindAddr, _port);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync(ct);
                    _logger.LogInformation("WideOrbit connected from {Remote}.", client.Client.RemoteEndPoint);
                    // Not awaited, so the loop goes straight back to accepting the next
                    // connection; the client task catches and logs its own errors.
                    _ = HandleClientAsync(client, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "WideOrbit listener error.");
                    // Waits two seconds before the next accept after an unexpected error; the wait
                    // observes the token, so cancellation during it ends RunAsync by exception
                    // once the finally block has stopped the listener.
                    await Task.Delay(2000, ct);
                }
            }
        }
        finally
        {
            _listener.Stop();
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using var stream = client.GetStream();
        var buffer = new StringBuilder();
        var readBuf = new byte[4096];
        // One stateful decoder per connection keeps the leading bytes of a multi-byte UTF-8
        // character that was split across two reads and completes it on the next read.
        var decoder = Encoding.UTF8.GetDecoder();
        var charBuf = new char[Encoding.UTF8.GetMaxCharCount(readBuf.Length)];

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var n = await stream.ReadAsync(readBuf, ct);
                // A read of zero bytes means the remote side closed the connection.
                if (n == 0) break;

                var chars = decoder.GetChars(readBuf, 0, n, charBuf, 0);
                buffer.Append(charBuf, 0, chars);

                // Extract complete packets
                while (TryExtractPacket(buffer, out var xml))
                {
                    var records = _parser.Parse(xml);
                    // Clients connected at once share the one translator, so it takes one packet
                    // at a time.
                    if (records.Count > 0)
                        lock (_translator) _translator.Process(records, DateTimeOffset.UtcNow);
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "WideOrbit client disconnected.");
        }
        finally
        {
            client.Dispose();
        }
    }

    private static bool TryExtractPacket(StringBuilder buffer, out string xml)
        => SysaTix.Metadata.Listeners.XmlPacketFramer.TryExtract(buffer, out xml);

    public void Dispose() => _listener?.Stop();
}
