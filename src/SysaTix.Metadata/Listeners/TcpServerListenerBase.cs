namespace SysaTix.Metadata.Listeners;

using System.Net;
using System.Net.Sockets;
using System.Text;

using Microsoft.Extensions.Logging;

using SysaTix.Core.Models;

/// <summary>
/// Base class for TCP listeners. Accepts connections in a loop, buffers incoming data,
/// extracts complete packets via <see cref="TryExtractPacket"/>, and delegates each
/// packet to <see cref="HandlePacket"/>.
/// </summary>
public abstract class TcpServerListenerBase : IAutomationListener
{
    private readonly int _port;
    private readonly IPAddress _bindAddr;
    protected readonly ILogger Logger;
    private TcpListener? _server;

    /// <summary>
    /// Tries to extract one complete packet from <paramref name="buffer"/>.
    /// When a complete packet is found, removes it from the buffer and returns <c>true</c>.
    /// Returns <c>false</c> when more data is needed to complete the packet.
    /// </summary>
    protected abstract bool TryExtractPacket(StringBuilder buffer, out string packet);

    /// <summary>Called once for each complete packet extracted by <see cref="TryExtractPacket"/>.</summary>
    protected abstract void HandlePacket(string packet, DateTimeOffset arrivedAt);

    public event Action<IReadOnlyList<Card>>? CardsReady;

    protected TcpServerListenerBase(int port, ILogger logger, string? bindIp = null)
    {
        _port = port;
        _bindAddr = ResolveBindAddress(bindIp);
        Logger = logger;
    }

    /// <summary>
    /// Resolves the user-configurable bind address. Null / blank / invalid all
    /// fall back to <see cref="IPAddress.Any"/> (accept connections on every
    /// interface). Accepts both IPv4 and IPv6 literals.
    /// </summary>
    private static IPAddress ResolveBindAddress(string? bindIp)
    {
        if (!string.IsNullOrWhiteSpace(bindIp) && IPAddress.TryParse(bindIp, out IPAddress? parsed))
        {
            return parsed;
        }
        return IPAddress.Any;
    }

    protected void FireCardsReady(IReadOnlyList<Card> cards) =>
        CardsReady?.Invoke(cards);

    public async Task RunAsync(CancellationToken ct)
    {
        _server = new TcpListener(_bindAddr, _port);
        _server.Start();
        Logger.LogInformation(
            "{Name} listener started on {Addr}:{Port}.",
            GetType().Name, _bindAddr, _port);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    TcpClient client = await _server.AcceptTcpClientAsync(ct);
                    Logger.LogInformation(
                        "{Name} connected from {Remote}.",
                        GetType().Name, client.Client.RemoteEndPoint);
                    _ = HandleClientAsync(client, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "{Name} listener error.", GetType().Name);
                    await Task.Delay(2000, ct);
                }
            }
        }
        finally
        {
            _server.Stop();
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using NetworkStream stream = client.GetStream();
        var buffer = new StringBuilder();
        byte[] readBuf = new byte[4096];

        // A decoder accumulates bytes across reads so a multi-byte UTF-8 code
        // unit that straddles a 4 KB chunk boundary is never emitted as a U+FFFD
        // replacement char. The char[] is sized to the decoder's worst case so a
        // 4 KB byte read can never expand past the buffer.
        Decoder decoder = Encoding.UTF8.GetDecoder();
        char[] charBuf = new char[Encoding.UTF8.GetMaxCharCount(readBuf.Length)];

        try
        {
            while (!ct.IsCancellationRequested)
            {
                int bytesRead = await stream.ReadAsync(readBuf, ct);
                if (bytesRead == 0) { break; }

                int charsDecoded = decoder.GetChars(readBuf, 0, bytesRead, charBuf, 0);
                buffer.Append(charBuf, 0, charsDecoded);

                while (TryExtractPacket(buffer, out string? packet))
                {
                    if (!string.IsNullOrWhiteSpace(packet))
                    {
                        HandlePacket(packet, DateTimeOffset.UtcNow);
                    }
                }
            }

            // Universal final-packet flush: if the sender stopped publishing without
            // appending a closing delimiter (common with single-shot test cards), process
            // whatever remains in the buffer now that the stream is confirmed closed.
            // TryExtractPacket already handles internal \0 and XML-root termination;
            // this catch-all handles everything else (plain text, partial JSON, etc.).
            string remainder = buffer.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(remainder))
            {
                HandlePacket(remainder, DateTimeOffset.UtcNow);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Logger.LogWarning(ex, "{Name} client disconnected.", GetType().Name);
        }
        finally
        {
            client.Dispose();
        }
    }
}
