namespace SysaTix.Metadata.Listeners;

using System.Net;
using System.Net.Sockets;
using System.Text;

using Microsoft.Extensions.Logging;

using SysaTix.Core.Models;

/// <summary>
/// Base class for UDP listeners. Binds a <see cref="UdpClient"/> to the configured
/// address and port, receives one datagram per iteration, and delegates each
/// datagram to <see cref="HandleDatagram"/>.
/// </summary>
public abstract class UdpListenerBase : IAutomationListener
{
    private readonly int _port;
    private readonly IPAddress _bindAddr;
    protected readonly ILogger Logger;

    public event Action<IReadOnlyList<Card>>? CardsReady;

    /// <summary>Called once for each received UDP datagram.</summary>
    protected abstract void HandleDatagram(string raw, IPEndPoint from, DateTimeOffset arrivedAt);

    protected UdpListenerBase(int port, ILogger logger, string? bindIp = null)
    {
        _port = port;
        _bindAddr = ResolveBindAddress(bindIp);
        Logger = logger;
    }

    /// <summary>
    /// Resolves the user-configurable bind address. Null / blank / invalid all
    /// fall back to <see cref="IPAddress.Any"/> (accept datagrams on every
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
        using var udp = new UdpClient(new IPEndPoint(_bindAddr, _port));
        Logger.LogInformation(
            "{Name} UDP listener started on {Addr}:{Port}.",
            GetType().Name, _bindAddr, _port);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                UdpReceiveResult result = await udp.ReceiveAsync(ct);
                string raw = Encoding.UTF8.GetString(result.Buffer);
                HandleDatagram(raw, result.RemoteEndPoint, DateTimeOffset.UtcNow);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Logger.LogError(ex, "{Name} UDP receive error.", GetType().Name);
            }
        }
    }
}
