/*
 * Runs IcyStreamer against a local icecast2 in both source protocols while a real-time tone feed
 * runs concurrently, then listens as an ordinary HTTP client. Each test waits for the first status
 * callback, checks the audio stream and the mount metadata, and always cancels the shared token
 * and awaits both the feed and the streamer so no task outlives the test. A wrong password must
 * come back as a failed status carrying the server's 401 line.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging.Abstractions;
using SysaTix.Core.Models;
using SysaTix.Delivery.Encoding;
using SysaTix.Delivery.Upload;
using SysaTix.Pipeline;

namespace SysaTix.Delivery.Tests;

/// <summary>Against the real icecast2 started from stubs/icecast/icecast.xml.</summary>
public class IcyStreamerTests
{
    [Fact]
    public Task Icecast_listener_gets_clean_audio_and_card_reaches_the_mount_metadata() =>
        StreamAndListenAsync(IcyProtocol.Icecast, Loopback.IcecastPort, "/t-icecast.mp3");

    /// <summary>
    /// Only the source connects on the SHOUTcast port; the listener below still fetches the mount
    /// from the Icecast port.
    /// </summary>
    [Fact]
    public Task Shoutcast_handshake_on_the_compat_port_streams_with_in_band_metadata() =>
        StreamAndListenAsync(IcyProtocol.SHOUTcast, Loopback.ShoutcastPort, "/sc");

    [Fact]
    public async Task A_refused_source_login_is_reported_through_status_and_LastError()
    {
        using var streamer = new IcyStreamer(new IcyStreamerConfig
        {
            Name = "t", Host = Loopback.Host, Port = Loopback.IcecastPort, MountPoint = "/t-refused.mp3",
            Password = "wrong", EncConfig = new FfmpegEncoderConfig { Codec = "mp3" }
        }, NullLogger<IcyStreamer>.Instance);
        var status = new TaskCompletionSource<(bool Ok, string? Error)>();
        // TrySetResult keeps only the first status change; later reconnect attempts cannot
        // overwrite it.
        streamer.OnStatusChanged = (ok, err) => status.TrySetResult((ok, err));
        var input = Channel.CreateUnbounded<MarkedPcmChunk>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var feed = Loopback.FeedRealTimeAsync(input.Writer, cts.Token);
        var run = streamer.RunAsync(input.Reader, cts.Token);
        var (ok, error) = await status.Task.WaitAsync(TimeSpan.FromSeconds(15));
        // Cancelling ends the feed and the streamer, which are awaited with a bound so a hung task
        // fails the test instead of stalling it.
        cts.Cancel();
        await Task.WhenAll(feed, run).WaitAsync(TimeSpan.FromSeconds(15));

        Assert.False(ok);
        Assert.StartsWith("Icecast rejected: HTTP/1.0 401", error);
        Assert.Equal(error, streamer.LastError);
    }

    /// <summary>MPEG-1 Layer III at 48 kHz: 144 × bitrate / rate bytes, plus padding.</summary>
    private static void AssertContiguousMp3Frames(byte[] b)
    {
        // Layer III bitrates for MPEG-1 in kbps, indexed by the top 4 bits of header byte 2; the
        // free and invalid indexes map to 0 and so yield length 0.
        int[] kbps = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0];
        // A header is 0xFF followed by a byte whose value masked with 0xFE is 0xFA (MPEG-1 Layer
        // III, either protection bit); the sample-rate bits are not read, so 48 kHz is assumed. At
        // 128 kbps a frame is 144 × 128000 / 48000 = 384 bytes, or 385 with the padding bit.
        int Len(int i) => i + 3 < b.Length && b[i] == 0xFF && (b[i + 1] & 0xFE) == 0xFA
            ? 144 * kbps[b[i + 2] >> 4] * 1000 / 48000 + ((b[i + 2] >> 1) & 1) : 0;
        // The listener may join mid-frame, so the start must be a header whose computed end is
        // itself a header, which keeps a stray 0xFF from passing as sync.
        int start = Enumerable.Range(0, 4096).First(i => Len(i) > 0 && Len(i + Len(i)) > 0);
        int frames = 0;
        // From there each frame must run straight into the next until fewer than 4 bytes remain.
        for (int i = start; i + 3 < b.Length; i += Len(i), frames++)
            Assert.True(Len(i) > 0, $"No MPEG frame at byte {i} after {frames} frames.");
        // 48 KiB at about 384 bytes a frame is roughly 128 frames.
        Assert.True(frames > 100);
    }

    private static async Task StreamAndListenAsync(IcyProtocol protocol, int port, string mount)
    {
        using var streamer = new IcyStreamer(new IcyStreamerConfig
        {
            Name = "t", Host = Loopback.Host, Port = port, MountPoint = mount, Protocol = protocol,
            Password = Loopback.SourcePassword, StationName = "SysaTix test",
            EncConfig = new FfmpegEncoderConfig { Codec = "mp3", Bitrate = "128k" }
        }, NullLogger<IcyStreamer>.Instance);
        var connected = new TaskCompletionSource<bool>();
        streamer.OnStatusChanged = (ok, err) => connected.TrySetResult(ok);
        var input = Channel.CreateUnbounded<MarkedPcmChunk>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        var feed = Loopback.FeedRealTimeAsync(input.Writer, cts.Token);
        var run = streamer.RunAsync(input.Reader, cts.Token);
        try
        {
            Assert.True(await connected.Task.WaitAsync(TimeSpan.FromSeconds(15)), streamer.LastError);
            streamer.UpdateCard(new Card { Artist = "Test Artist", Title = "Test Title", Category = "SONG" });

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // A non-success response returns null, so Within retries after 200 ms;
            // ReadExactlyAsync throws if the stream ends before the 48 KiB are read.
            var listened = await Loopback.Within(TimeSpan.FromSeconds(15), async () =>
            {
                using var resp = await http.GetAsync($"http://{Loopback.Host}:{Loopback.IcecastPort}{mount}",
                    HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode) return null;
                await using var body = await resp.Content.ReadAsStreamAsync();
                var buf = new byte[48 * 1024]; // 3 s at 128 kbps
                await body.ReadExactlyAsync(buf);
                return buf;
            });
            // Clean: from the first frame on, MPEG frames follow each other with nothing between them.
            AssertContiguousMp3Frames(listened);
            var (seconds, _) = await Loopback.DecodeAsync(listened, "mp3");
            // 49152 bytes at 128 kbps are about 3.07 s.
            Assert.InRange(seconds, 2.5, 3.5);

            // Icecast publishes the card as "Artist - Title"; polling continues until the status
            // shows it, otherwise Within throws TimeoutException.
            await Loopback.Within(TimeSpan.FromSeconds(10), async () =>
            {
                var status = await http.GetStringAsync($"http://{Loopback.Host}:{Loopback.IcecastPort}/status-json.xsl");
                return status.Contains("\"title\":\"Test Artist - Test Title\"") ? status : null;
            });
        }
        finally
        {
            cts.Cancel();
            await Task.WhenAll(feed, run).WaitAsync(TimeSpan.FromSeconds(15));
        }
    }
}
