/*
 * Receives RTP over UDP and raises DataAvailable with each payload byte-swapped to little-endian
 * 16-bit samples plus its arrival time. Datagrams that are too short, not version 2, RTCP, or
 * without payload are dropped; the fixed header, any CSRC list and any header extension are
 * stripped. Start launches the receive loop, and Stop and Dispose end it by cancelling the shared
 * token source.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace SysaTix.Audio;

/// <summary>
/// Legacy RTP audio source. Receives RTP over UDP and raises DataAvailable
/// with the payload converted to little-endian PCM.
/// </summary>
public sealed class RtpAudioSource : IAudioSource
{
    private readonly int                      _port;
    private readonly ILogger<RtpAudioSource>  _logger;
    private CancellationTokenSource?          _cts;
    private Task?                             _receiveTask;

    public event Action<double, byte[]>? DataAvailable;

    public RtpAudioSource(int port, ILogger<RtpAudioSource> logger)
    {
        _port   = port;
        _logger = logger;
    }

    public void Start()
    {
        // Each start creates a fresh token; the receive loop runs asynchronously and is not
        // awaited here. The socket is bound before the loop's first await, so a failed bind has
        // already faulted the task and is thrown to the caller.
        _cts = new CancellationTokenSource();
        _receiveTask = ReceiveLoopAsync(_cts.Token);
        if (_receiveTask.IsFaulted) _receiveTask.GetAwaiter().GetResult();
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Stop waits at most two seconds for the loop to exit and ignores errors from that wait.
        try { _receiveTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        sock.Bind(new IPEndPoint(IPAddress.Any, _port));
        _logger.LogInformation("RTP audio source listening on UDP port {Port}.", _port);

        // 65536 bytes holds the largest possible UDP datagram, so no payload is cut short.
        var buf = new byte[65536];
        var remoteEp = new IPEndPoint(IPAddress.Any, 0);
        long packetsReceived = 0;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await sock.ReceiveFromAsync(buf, SocketFlags.None, remoteEp, ct);
                int bytes = result.ReceivedBytes;
                if (++packetsReceived == 1)
                    _logger.LogInformation("RTP: first packet received ({Bytes} bytes).", bytes);
                if (bytes < 12) continue;

                byte b0 = buf[0];

                byte version = (byte)(b0 >> 6);
                if (version != 2) continue;

                byte pt = (byte)(buf[1] & 0x7F);
                // With the marker bit masked, 72–76 is how RTCP packet types 200–204 appear, so
                // control packets sharing the port are skipped.
                if (pt >= 72 && pt <= 76) continue;

                int cc = b0 & 0x0F;
                bool hasExt = (b0 & 0x10) != 0;
                // Each contributing source adds 4 bytes; an extension adds 4 plus its length in
                // 32-bit words, so CC=1 with a 2-word extension gives 12+4+4+8 = 28.
                int headerLen = 12 + cc * 4;
                if (hasExt)
                {
                    if (bytes < headerLen + 4) continue;
                    int extWords = (buf[headerLen + 2] << 8) | buf[headerLen + 3];
                    headerLen += 4 + extWords * 4;
                }
                if (headerLen >= bytes) continue;

                // Unix seconds with millisecond resolution, taken on receipt rather than from the
                // RTP timestamp.
                double arrivalSec = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                int payloadLen = bytes - headerLen;
                var payload = new byte[payloadLen];
                Buffer.BlockCopy(buf, headerLen, payload, 0, payloadLen);

                // Byte-swap big-endian to little-endian
                for (int i = 0; i + 1 < payload.Length; i += 2)
                {
                    var t = payload[i];
                    payload[i] = payload[i + 1];
                    payload[i + 1] = t;
                }

                // Handlers run on the receive loop; an exception they throw is logged and
                // receiving continues.
                DataAvailable?.Invoke(arrivalSec, payload);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { _logger.LogError(ex, "RTP receive error."); }
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        // Dispose cancels without waiting for the loop to finish.
        _cts?.Dispose();
    }
}
