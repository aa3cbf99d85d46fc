using System.Text.Json.Nodes;
using SysaTix.Desktop.Services;
using static SysaTix.Service.Tests.AudioWorkerTests;

namespace SysaTix.Service.Tests;

/// <summary>Needs the HTTP stand-in stubs/ingest/ingest.py on 127.0.0.1:18080 (.ci/run starts it).</summary>
[Collection(EngineCollection.Name)]
public class IngestStandInTests(EngineFixture engine)
{
    private const string Ingest = "http://127.0.0.1:18080";
    private EngineClient Client => engine.Client;

    [Fact]
    public async Task Hls_mount_uploads_segments_and_the_playlist_to_its_host()
    {
        int port = FreeUdpPort();
        await Client.PatchSettingsAsync(new JsonObject { ["audioSource"] = "Rtp", ["rtpPort"] = port, ["mixerEnabled"] = false });
        using var cts = new CancellationTokenSource();
        // The tone task starts before the mount exists so audio is already arriving when encoding
        // begins; it is awaited only in the finally block.
        var tone = SendToneAsync(port, cts.Token);
        try
        {
            (await Client.PutMountsAsync([new MountInfo
            {
                // With 2-second segments, the third upload event needs about six seconds of tone.
                Name = "ais", Type = "AIS", Host = Ingest, User = "radio7", Path = "live", Pass = "pw", Codec = "mp3", SegmentSeconds = 2,
            }])).EnsureSuccessStatusCode();
            // The streaming playlist follows once three segments are up.
            var (name, size) = await FirstAsync<(string Name, int Size)>(
                h => Client.SegmentUploaded += (n, s, seq, _, _) => { if (seq == 3) h((n, s)); }, _ => true);

            using var http = new HttpClient();
            // More than 8000 bytes shows the third segment holds encoded audio rather than an
            // empty file.
            Assert.True(size > 8000, $"{size} bytes");
            Assert.Contains(name, await http.GetStringAsync($"{Ingest}/radio7/live/playlist.m3u8"));
            Assert.True((await Client.GetMountStatusAsync())["ais"].Ok);
        }
        finally
        {
            // Removing every mount before stopping the tone leaves no mount in place for later
            // tests that share the engine.
            await Client.PutMountsAsync([]);
            cts.Cancel();
            await tone;
        }
    }

    [Fact]
    public async Task Ldr_test_reports_heartbeat_and_now_playing_with_the_card_on_air()
    {
        await Client.PatchSettingsAsync(new JsonObject
        {
            ["ldrEnabled"] = true, ["ldrApiKey"] = "key", ["ldrStationId"] = "42", ["ldrUsername"] = "user", ["ldrPassword"] = "pw",
            ["ldrApiUrl"] = Ingest + "/ldr/", ["ldrNowPlayingUrl"] = Ingest + "/ldr/np",
        });
        (await Client.PushMetadataOverrideAsync("On Air Song", "Band", "", "MUS", "")).EnsureSuccessStatusCode();

        // The reply is JSON whose heartbeat and nowPlaying objects each carry an ok flag, and
        // whose sent field holds the now-playing text that went out.
        var result = (await Client.TestLdrAsync())!;

        Assert.True((bool)result["heartbeat"]!["ok"]!, result.ToJsonString());
        Assert.True((bool)result["nowPlaying"]!["ok"]!, result.ToJsonString());
        Assert.Contains("On Air Song", (string)result["sent"]!);
    }

    [Fact]
    public async Task Support_bundle_is_sent_and_the_bundle_id_comes_back()
    {
        // A station name with an accented letter goes out in a header too.
        await Client.PatchSettingsAsync(new JsonObject { ["supportBundleUrl"] = Ingest + "/support", ["stationName"] = "Radio Café" });

        // The call returns a tuple, and error is passed as the assert message so a failure shows
        // why the send failed.
        var (ok, bundleId, bytes, error) = await Client.SendSupportBundleAsync("no audio since 9");

        Assert.True(ok, error);
        Assert.StartsWith("bundle-", bundleId);
        Assert.True(bytes > 0);
    }
}
