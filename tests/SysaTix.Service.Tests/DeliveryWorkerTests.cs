/*
 * Checks the delivery side of the shared engine against a local Icecast server and a local S3
 * stub. The tests cover a live mp3 mount whose stream ffmpeg can decode and whose status page
 * picks up override metadata, per-mount status errors, masked passwords and the pre-encode EQ
 * surviving a round trip, and the S3 connection test. Audio comes from AudioWorkerTests'
 * SendToneAsync over RTP on a free port. Each test that puts mounts clears them afterwards with an
 * empty list, so later tests start with none.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using SysaTix.Desktop.Services;
using static SysaTix.Service.Tests.AudioWorkerTests;

namespace SysaTix.Service.Tests;

/// <summary>
/// Needs icecast2 from stubs/icecast/icecast.xml on 127.0.0.1:18000 and s3rver on 127.0.0.1:14570 with
/// the bucket sysatix-test (.ci/run starts both).
/// </summary>
[Collection(EngineCollection.Name)]
public class DeliveryWorkerTests(EngineFixture engine)
{
    /// <summary>
    /// The Icecast stub's source password; the masking test compares against it to tell a masked
    /// value from the stored one.
    /// </summary>
    private const string IcecastSourcePassword = "sysatix-source";
    private EngineClient Client => engine.Client;

    /// <summary>
    /// Builds a loopback Icecast mount served at /name.mp3, so a mount named onair is reachable at
    /// /onair.mp3 on the given port.
    /// </summary>
    private static MountInfo Icecast(string name, int port, string codec = "mp3") => new()
    {
        Name = name, Type = "Icecast", Host = "127.0.0.1", Port = port, Path = "/" + name + ".mp3",
        User = "source", Pass = IcecastSourcePassword, Codec = codec, Bitrate = "128k",
    };

    [Fact]
    public async Task Mp3_icecast_mount_goes_live_with_decodable_audio()
    {
        // Switches the engine to RTP on a free port and starts a tone sender on it, giving the
        // mount audio to encode; the cancellation source stops the tone in finally.
        int port = FreeUdpPort();
        await Client.PatchSettingsAsync(new JsonObject { ["audioSource"] = "Rtp", ["rtpPort"] = port, ["mixerEnabled"] = false });
        using var cts = new CancellationTokenSource();
        var tone = SendToneAsync(port, cts.Token);
        var live = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completes once the hub reports the onair mount as connected.
        Client.MountStatus += (name, ok, _) => { if (name == "onair" && ok) live.TrySetResult(); };
        try
        {
            (await Client.PutMountsAsync([Icecast("onair", 18000)])).EnsureSuccessStatusCode();
            // On timeout, the failure message carries the mount status and every engine log file,
            // so the report shows why the mount never went live.
            try { await live.Task.WaitAsync(TimeSpan.FromSeconds(20)); }
            catch (TimeoutException) { throw new Exception(System.Text.Json.JsonSerializer.Serialize(await Client.GetMountStatusAsync()) + string.Join("\n", Directory.GetFiles(Path.Combine(engine.ContentRoot, "logs")).Select(File.ReadAllText))); }
            Assert.NotNull((await Client.GetMountStatusAsync())["onair"].ConnectedAtUtc);

            string file = Path.Combine(engine.ContentRoot, "listener.mp3");
            using (var http = new HttpClient())
            await using (var stream = await http.GetStreamAsync("http://127.0.0.1:18000/onair.mp3"))
            await using (var output = File.Create(file))
            {
                // Reads exactly 48000 bytes of the live stream within 15 s. At 128 kbit/s that is
                // 16000 bytes a second, so about three seconds of audio.
                var buffer = new byte[48000];
                await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(15));
                await output.WriteAsync(buffer);
            }
            // ffmpeg decodes the captured bytes to a null output at error log level, so any decode
            // problem shows up as stderr text or a non-zero exit code.
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", ["-v", "error", "-f", "mp3", "-i", file, "-f", "null", "-"]) { RedirectStandardError = true })!;
            string errors = await ffmpeg.StandardError.ReadToEndAsync();
            await ffmpeg.WaitForExitAsync();
            Assert.Equal(0, ffmpeg.ExitCode);
            Assert.Equal("", errors.Trim());

            // A card on the timeline reaches the mount's metadata.
            (await Client.PushMetadataOverrideAsync("Icy Song", "Band", "", "MUS", "")).EnsureSuccessStatusCode();
            using var status = new HttpClient();
            // Polls the server's status JSON until it shows the card in Artist - Title form, here
            // Band - Icy Song.
            await WaitForAsync(async () => (await status.GetStringAsync("http://127.0.0.1:18000/status-json.xsl")).Contains("Band - Icy Song"));
        }
        finally
        {
            // Clears the mounts, then stops and awaits the tone sender, so nothing keeps running
            // into the next test.
            await Client.PutMountsAsync([]);
            cts.Cancel();
            await tone;
        }
    }

    [Fact]
    public async Task Mount_status_says_why_a_mount_is_not_live()
    {
        // A port just found free is expected to have no TCP listener, so the first Icecast mount
        // gets a refused connection.
        int closedPort = FreeUdpPort();
        var hls = new MountInfo { Name = "opus-hls", Type = "AIS", Host = "http://127.0.0.1:1", User = "r1", Path = "m", Codec = "opus" };
        try
        {
            (await Client.PutMountsAsync([Icecast("refused", closedPort), Icecast("second", 18000), hls])).EnsureSuccessStatusCode();
            Dictionary<string, MountStatusEntry> status = [];
            // Polls until all three mounts have a status entry, keeping the last fetched map for
            // the assertions.
            await WaitForAsync(async () => (status = await Client.GetMountStatusAsync()).Count == 3);

            Assert.False(status["refused"].Ok);
            Assert.Contains("refused", status["refused"].Error, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("one active", status["second"].Error);
            Assert.Contains("opus", status["opus-hls"].Error);
        }
        finally
        {
            await Client.PutMountsAsync([]);
        }
    }

    [Fact]
    public async Task Masked_password_keeps_the_stored_one_and_the_pre_encode_eq_survives()
    {
        var mount = Icecast("kept", 18000);
        // Stored inactive; the test only checks what the settings keep.
        mount.Active = false;
        (await Client.PutMountsAsync([mount])).EnsureSuccessStatusCode();
        // MP3 pre-encode EQ with a distinctive shelf frequency, so it can be found again on the
        // stored mount.
        var byCodec = new JsonObject { ["MP3"] = new JsonObject { ["enabled"] = true, ["shelfFreqHz"] = 12345 } };
        (await Client.ApplyPreEncodeAsync(byCodec)).EnsureSuccessStatusCode();

        var listed = await Client.GetMountsAsync();
        // The listed password is masked. Putting the list back unchanged must keep both the real
        // password and the EQ applied separately.
        Assert.NotEqual(IcecastSourcePassword, listed[0].Pass);
        (await Client.PutMountsAsync(listed)).EnsureSuccessStatusCode();

        // The options monitor holds the unmasked stored mount.
        var stored = engine.Get<IOptionsMonitor<SysaTixSettings>>().CurrentValue.MountPoints![0];
        Assert.Equal(IcecastSourcePassword, stored.Pass);
        Assert.Equal(12345f, stored.PreEncodeEq!.ShelfFreqHz);
        await Client.PutMountsAsync([]);
    }

    [Fact]
    public async Task S3_test_puts_and_deletes_a_probe_object_and_reports_errors()
    {
        // Points the S3 client at the local stub through the process environment; the variable
        // stays set for the rest of the process.
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:14570");
        await Client.PatchSettingsAsync(new JsonObject { ["s3Bucket"] = "sysatix-test", ["s3AccessKey"] = "S3RVER", ["s3SecretKey"] = "S3RVER" });
        // A working bucket gives ok true; the whole JSON becomes the failure message otherwise.
        var ok = JsonNode.Parse(await (await Client.TestS3Async()).Content.ReadAsStringAsync())!;
        Assert.True((bool)ok["ok"]!, ok.ToJsonString());

        // Only the bucket changes and the keys from the first patch stay, so the error is expected
        // to name the bucket.
        await Client.PatchSettingsAsync(new JsonObject { ["s3Bucket"] = "no-such-bucket" });
        var failed = JsonNode.Parse(await (await Client.TestS3Async()).Content.ReadAsStringAsync())!;
        Assert.False((bool)failed["ok"]!);
        Assert.Contains("bucket", (string)failed["error"]!, StringComparison.OrdinalIgnoreCase);
    }
}
