using System.Net;
using System.Net.Sockets;

namespace SysaTix.Audio;

/// <summary>Minimal RTP sender (fire-and-forget UDP for audio preview).</summary>
public sealed class RtpAudioSender : IDisposable
{
    private readonly UdpClient  _udp;
    private readonly IPEndPoint _endpoint;
    private readonly uint       _ssrc;
    private ushort              _seq;
    private uint                _timestamp;

    public RtpAudioSender(string host, int port)
    {
        _udp      = new UdpClient();
        _endpoint = new IPEndPoint(IPAddress.Parse(host), port);
        // A random SSRC identifies this stream to receivers.
        _ssrc     = (uint)Random.Shared.Next();
    }

    public void Send(byte[] pcm)
    {
        // Payload type 11 (L16 — big-endian in network byte order).
        var packet = new byte[12 + pcm.Length];
        packet[0] = 0x80;                           // V=2, no padding, no extension, CC=0
        packet[1] = 11;                             // PT=11 (L16)
        packet[2] = (byte)(_seq >> 8);
        packet[3] = (byte)(_seq & 0xFF);
        packet[4] = (byte)(_timestamp >> 24);
        packet[5] = (byte)(_timestamp >> 16);
        packet[6] = (byte)(_timestamp >> 8);
        packet[7] = (byte)(_timestamp & 0xFF);
        packet[8] = (byte)(_ssrc >> 24);
        packet[9] = (byte)(_ssrc >> 16);
        packet[10] = (byte)(_ssrc >> 8);
        packet[11] = (byte)(_ssrc & 0xFF);

        // Swap to big-endian for network byte order.
        for (int i = 0; i < pcm.Length; i += 2)
        {
            packet[12 + i]     = pcm[i + 1];
            packet[12 + i + 1] = pcm[i];
        }

        // The sequence number wraps from 65535 to 0, which RTP permits.
        _seq++;
        // The timestamp advances by sample count, not frames: 1920 bytes adds 960 however many
        // channels there are.
        _timestamp += (uint)(pcm.Length / 2);

        try { _udp.Send(packet, packet.Length, _endpoint); }
        catch { /* ignore preview drops */ }
    }

    public void Dispose() => _udp.Dispose();
}
