/*
 * Tests of the audio layer: capture from the simulated PortAudio device, device listing, an RTP
 * round trip over loopback, two-source mixing and the jitter buffer. Timing-dependent checks poll
 * with WaitUntil rather than sleeping a fixed time, and PCM is built with Stereo as interleaved
 * 16-bit left/right frames. FakeSource raises blocks synchronously on the test thread, so mixer
 * output can be checked in order without any threads.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using SysaTix.Audio;
using SysaTix.Core.Models;

namespace SysaTix.Audio.Tests;

public class AudioTests
{
    /// <summary>
    /// Seconds since the Unix epoch as a double, the scale that capture and RTP timestamps are
    /// checked against with a 30 s window.
    /// </summary>
    internal static double UnixNow => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>
    /// Checks the condition first and then the clock, sleeping 10 ms between tries; it returns
    /// false on timeout instead of throwing, so callers wrap it in Assert.True.
    /// </summary>
    internal static bool WaitUntil(Func<bool> done, int timeoutMs = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) return false;
            Thread.Sleep(10);
        }
        return true;
    }

    /// <summary>
    /// Each frame takes 4 bytes, left sample then right, in the machine's byte order; for example,
    /// Stereo(1000, 2000, 4) gives 16 bytes.
    /// </summary>
    private static byte[] Stereo(short left, short right, int frames)
    {
        var pcm = new byte[frames * 4];
        for (int i = 0; i < pcm.Length; i += 4)
        {
            BitConverter.TryWriteBytes(pcm.AsSpan(i), left);
            BitConverter.TryWriteBytes(pcm.AsSpan(i + 2), right);
        }
        return pcm;
    }

    /// <summary>
    /// Raise calls the handlers on the caller's thread, and Starts counts Start calls so a test can
    /// see how often the mixer started it.
    /// </summary>
    private sealed class FakeSource : IAudioSource
    {
        public event Action<double, byte[]>? DataAvailable;
        public int Starts;
        public void Raise(double t, byte[] pcm) => DataAvailable?.Invoke(t, pcm);
        public void Start() => Starts++;
        public void Stop() { }
        public void Dispose() { }
    }

    [Fact]
    public void PortAudioCapture_delivers_48k_stereo_16bit_blocks_stamped_with_unix_seconds()
    {
        var blocks = new ConcurrentQueue<(double t, byte[] pcm)>();
        using var capture = new PortAudioCapture(PcmFormat.Default, () => "default",
            NullLogger<PortAudioCapture>.Instance);
        capture.DataAvailable += (t, pcm) => blocks.Enqueue((t, pcm));

        capture.Start();
        Assert.True(WaitUntil(() => blocks.Count >= 5));
        capture.Stop();

        var (t0, pcm0) = blocks.First();
        Assert.Equal(480 * 2 * 2, pcm0.Length);          // 10 ms of 48 kHz, 2 ch, 16-bit
        Assert.InRange(t0, UnixNow - 30, UnixNow);
        // Bytes 40 and 42 are the left and right samples of frame 10; a sine starting at phase
        // zero is 0 at frame 0, so a later frame is read.
        short l = BitConverter.ToInt16(pcm0, 40), r = BitConverter.ToInt16(pcm0, 42);
        Assert.NotEqual(0, l);
        Assert.Equal(l, r);
    }

    [Fact]
    public void PortAudioDeviceProvider_lists_the_input_and_output_device()
    {
        var provider = new PortAudioDeviceProvider();

        var input = Assert.Single(provider.ListInputDevices());
        var output = Assert.Single(provider.ListOutputDevices());
        // Ids are "pa:" plus the PortAudio device index: the simulated input is device 0 and the
        // output is device 1.
        Assert.Equal("pa:0", input.id);
        Assert.Equal("pa:1", output.id);
        Assert.NotEqual(input.display, output.display);
    }

    [Fact]
    public void RtpAudioSource_receives_L16_that_RtpAudioSender_sends()
    {
        // The probe binds port 0 to get a free loopback port and releases it on dispose, so the
        // RTP source can bind that port afterwards.
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var got = new ConcurrentQueue<(double t, byte[] pcm)>();
        using var source = new RtpAudioSource(port, NullLogger<RtpAudioSource>.Instance);
        source.DataAvailable += (t, pcm) => got.Enqueue((t, pcm));
        using var sender = new RtpAudioSender("127.0.0.1", port);
        // 240 frames give 960 bytes; 0x1234 has distinct high and low bytes and differs from -2,
        // so swapped bytes or channels would break the equality check below.
        var pcm = Stereo(0x1234, -2, 240);

        source.Start();
        // The source binds asynchronously, so keep sending until a packet arrives.
        Assert.True(WaitUntil(() => { sender.Send(pcm); return !got.IsEmpty; }));
        source.Stop();

        var (t, received) = got.First();
        Assert.Equal(pcm, received);
        Assert.InRange(t, UnixNow - 30, UnixNow);
    }

    [Fact]
    public void RtpAudioSource_start_throws_when_its_port_cannot_be_bound()
    {
        // The holder stays bound for the whole test, so the source's bind to the same port fails
        // inside Start.
        using var holder = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        int port = ((IPEndPoint)holder.Client.LocalEndPoint!).Port;
        using var source = new RtpAudioSource(port, NullLogger<RtpAudioSource>.Instance);

        Assert.Throws<SocketException>(() => source.Start());
    }

    [Fact]
    public void MixedAudioSource_mixes_with_per_channel_gain_and_on_off_and_reports_peaks()
    {
        var a = new FakeSource();
        var b = new FakeSource();
        bool bOn = true;
        // A gain of -6.0206 dB is a factor of 10^(-6.0206/20) ≈ 0.5; the second channel keeps the
        // default gain and is switched by bOn.
        using var mixer = new MixedAudioSource(new[]
        {
            new MixedAudioSource.ChannelConfig { Source = a, GainDbProvider = () => -6.0206f },
            new MixedAudioSource.ChannelConfig { Source = b, OnProvider = () => bOn },
        });
        var mixed = new List<byte[]>();
        mixer.DataAvailable += (_, pcm) => mixed.Add(pcm);
        mixer.Start();

        // The three blocks from b produce no mixed output of their own, since mixed[0] is already
        // the sum with a's first block: 4000 × 0.5 + 1000 = 3000 and -4000 × 0.5 + 2000 = 0.
        for (int i = 0; i < 3; i++) b.Raise(0, Stereo(1000, 2000, 4)); // secondary pre-roll
        a.Raise(1.5, Stereo(4000, -4000, 4));
        bOn = false;
        a.Raise(1.6, Stereo(4000, -4000, 4));

        // The mixer starts each of its sources exactly once.
        Assert.Equal((1, 1), (a.Starts, b.Starts));
        Assert.Equal(Stereo(3000, 0, 4), mixed[0]);           // 4000 × ½ + secondary
        Assert.Equal(Stereo(2000, -2000, 4), mixed[1]);       // secondary switched off
        // Peaks are taken before the gain (4000, not 2000) and reported per side as a (left,
        // right) pair scaled by 32768.
        Assert.Equal((4000 / 32768f, 4000 / 32768f), mixer.ChannelPeak(0));
        Assert.Equal((1000 / 32768f, 2000 / 32768f), mixer.ChannelPeak(1));
        Assert.Equal((0f, 0f), mixer.ChannelPeak(1));          // reading resets the meter
    }

    [Fact]
    public void PcmJitterBuffer_paces_its_output_and_counts_overrun_and_underrun()
    {
        var pulled = new ConcurrentQueue<(double t, byte[] pcm)>();
        using var jb = new PcmJitterBuffer(PcmFormat.Default, targetMs: 20, maxMs: 40, tickMs: 5,
            (t, pcm) => pulled.Enqueue((t, pcm)), NullLogger.Instance);

        // PcmFormat.Default holds 192 bytes per ms (48 frames × 4 bytes); 48 × 80 frames is 80 ms,
        // so 40 ms (7680 bytes) beyond the 40 ms maximum is evicted.
        jb.Push(123.0, Stereo(1000, 1000, 48 * 80));   // 80 ms into a 40 ms buffer
        Assert.Equal(40 * 192, jb.EvictedBytes);

        var sw = Stopwatch.StartNew();
        jb.Start();
        // The 40 ms left drain in 8 ticks of 5 ms, so by the 21st pull the buffer must have run
        // empty and refilled at least once.
        Assert.True(WaitUntil(() => jb.RefillCount > 0 && pulled.Count > 20));
        int ticks = pulled.Count;
        // Pacing check: at most one pull per elapsed 5 ms tick, plus two of slack.
        Assert.True(ticks <= sw.ElapsedMilliseconds / 5 + 2, $"{ticks} ticks in {sw.ElapsedMilliseconds} ms");

        var (t0, first) = pulled.First();
        // The first pull keeps the timestamp given to Push.
        Assert.Equal(123.0, t0);
        Assert.Equal(1000, BitConverter.ToInt16(first, 0));
        // Every pull is one tick, 5 ms = 960 bytes, even when it is filled with silence.
        Assert.All(pulled, p => Assert.Equal(5 * 192, p.pcm.Length));
        Assert.True(jb.SilenceFillBytes > 0);
    }
}
