/*
 * Exercises the engine's HTTP API, hub and some services directly: version and self-update, the
 * trial licence, secret masking in settings, profiles, exports and the diagnostics bundle. It also
 * covers the LDR heartbeat retry, a restart race in WorkerController, the packet sniffer, and hub
 * events decoded by the desktop client. Most tests go through the shared EngineClient. The
 * heartbeat test instead builds its own LdrPusher against a loopback TcpListener and answers it
 * with AnswerOneRequestAsync. Settings patched here persist in the shared engine for the tests
 * that follow.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SysaTix.Desktop.Services;
using SysaTix.Service.Hubs;

namespace SysaTix.Service.Tests;

[Collection(EngineCollection.Name)]
public class EngineApiTests(EngineFixture engine)
{
    private EngineClient Client => engine.Client;

    [Fact]
    public async Task Version_is_the_engine_assembly_version_with_no_update()
    {
        var version = await Client.GetVersionAsync();

        // The reported version must equal the engine assembly version. With no update available,
        // triggering a self-update is expected to fail.
        Assert.Equal(typeof(Program).Assembly.GetName().Version!.ToString(), version.Current);
        Assert.False(version.UpdateAvailable);
        Assert.False((await Client.TriggerSelfUpdateAsync()).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Licence_is_a_trial_and_activation_is_refused()
    {
        var license = await Client.GetLicenseAsync();
        using var activate = await Client.ActivateLicenseAsync("ABCD-EFGH");

        Assert.Equal("Trial", license.Tier);
        // A fresh content root is expected to start a full trial; the range leaves room for a
        // partly elapsed first day.
        Assert.InRange(license.TrialDaysRemaining, 29, 30);
        Assert.False(license.IsExpired);
        // A refused activation must leave the tier at Trial.
        Assert.Equal(HttpStatusCode.BadRequest, activate.StatusCode);
        Assert.Equal("Trial", (await Client.GetLicenseAsync()).Tier);
    }

    [Fact]
    public async Task Settings_round_trip_masks_a_secret_and_keeps_it_on_the_next_save()
    {
        // Patches one plain setting and one secret; reading back shows the plain value and the
        // mask in place of the secret.
        using (var first = await Client.PatchSettingsAsync(new JsonObject { ["stationName"] = "KTST", ["s3SecretKey"] = "s3cret" }))
            Assert.True(first.IsSuccessStatusCode);
        var read = await Client.GetSettingsAsync();
        Assert.Equal("KTST", read!["stationName"]!.GetValue<string>());
        Assert.Equal("***REDACTED***", read["s3SecretKey"]!.GetValue<string>());

        // The desktop sends the masked value back with every save.
        using (var second = await Client.PatchSettingsAsync(new JsonObject { ["stationName"] = "KTST-FM", ["ProcessorEnabled"] = false }))
            Assert.True(second.IsSuccessStatusCode);

        // The store's Current holds the second patch's values and the unmasked secret from the
        // first.
        var stored = engine.Get<SettingsStore>().Current;
        Assert.Equal("KTST-FM", stored.StationName);
        Assert.Equal("s3cret", stored.S3SecretKey);
        Assert.False(stored.ProcessorEnabled);   // PascalCase key beside its camelCase twin
        // The real secret is also written to the override file on disk.
        Assert.Contains("s3cret", await File.ReadAllTextAsync(engine.Get<SettingsStore>().OverridePath));
    }

    [Fact]
    public async Task Profile_save_list_load_export_import_delete()
    {
        // A random eight-character suffix keeps the name apart from profiles left by other tests
        // or runs.
        string name = "test-" + Guid.NewGuid().ToString("N")[..8];
        // metaApiKey is a secret that the export is checked to mask further on.
        await Client.PatchSettingsAsync(new JsonObject { ["stationName"] = "Profiled", ["metaApiKey"] = "meta-secret" });

        Assert.True((await Client.SaveProfileAsync(name, "for the test")).IsSuccessStatusCode);
        Assert.Contains(await Client.GetProfilesAsync(), p => p.Name == name && p.Description == "for the test");

        await Client.PatchSettingsAsync(new JsonObject { ["stationName"] = "Changed" });
        // Loading the profile must restore the saved station name over the changed one.
        Assert.True((await Client.LoadProfileAsync(name)).IsSuccessStatusCode);
        Assert.Equal("Profiled", engine.Get<SettingsStore>().Current.StationName);

        using var http = new HttpClient();
        // Fetched with a plain HttpClient from the export URL; the body must carry the mask, not
        // the secret.
        string exported = await http.GetStringAsync(Client.ProfileExportUrl(name));
        Assert.DoesNotContain("meta-secret", exported);
        Assert.Contains("***REDACTED***", exported);

        Assert.True((await Client.DeleteProfileAsync(name)).IsSuccessStatusCode);
        Assert.DoesNotContain(await Client.GetProfilesAsync(), p => p.Name == name);
        // Importing the masked export recreates the deleted profile under the same name.
        Assert.True((await Client.ImportProfileAsync(exported)).IsSuccessStatusCode);
        Assert.Contains(await Client.GetProfilesAsync(), p => p.Name == name);
        Assert.True((await Client.DeleteProfileAsync(name)).IsSuccessStatusCode);
        // After the final delete, loading that name must fail.
        Assert.False((await Client.LoadProfileAsync(name)).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Profile_export_of_an_envelope_with_odd_metadata_never_shows_the_secrets()
    {
        // Writes envelopes straight into the profiles folder under the slug file name the service
        // uses, without going through the API.
        Directory.CreateDirectory(ProfileService.ProfilesDir);
        // One envelope has no createdAt and no description; the other has a number as its
        // description. Both hold a MetaApiKey secret that the export must hide.
        var envelopes = new[]
        {
            new JsonObject { ["schemaVersion"] = 1, ["name"] = "no-created-" + Guid.NewGuid().ToString("N")[..8], ["settings"] = new JsonObject { ["MetaApiKey"] = "meta-secret" } },
            new JsonObject { ["schemaVersion"] = 1, ["name"] = "odd-desc-" + Guid.NewGuid().ToString("N")[..8], ["description"] = 5, ["createdAt"] = DateTime.UtcNow.ToString("o"), ["settings"] = new JsonObject { ["MetaApiKey"] = "meta-secret" } },
        };
        using var http = new HttpClient();
        foreach (var envelope in envelopes)
        {
            string name = envelope["name"]!.GetValue<string>();
            string path = Path.Combine(ProfileService.ProfilesDir, ProfileService.SlugOf(name) + ".json");
            await File.WriteAllTextAsync(path, envelope.ToJsonString());
            try
            {
                using var export = await http.GetAsync(Client.ProfileExportUrl(name));
                Assert.DoesNotContain("meta-secret", await export.Content.ReadAsStringAsync());
            }
            finally
            {
                // Deleted in finally, so a failed assertion does not leave the file in the
                // profiles folder.
                File.Delete(path);
            }
        }
    }

    [Fact]
    public async Task Ldr_heartbeat_attempt_that_times_out_is_retried()
    {
        // Port 0 lets the OS choose a free port, which is read back from the listener's endpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var settings = new SysaTixSettings { LdrEnabled = true, LdrApiKey = "key", LdrApiUrl = $"http://127.0.0.1:{port}/" };
        using var pusher = new LdrPusher(new FixedOptions(settings), NullLogger<LdrPusher>.Instance);
        var server = Task.Run(async () =>
        {
            // The first attempt gets no answer and runs into the 30 s client timeout.
            using var silent = await listener.AcceptTcpClientAsync();
            // The retry opens a second connection, which gets a normal answer with server_up true.
            using var second = await listener.AcceptTcpClientAsync();
            return await AnswerOneRequestAsync(second, "{\"server_up\":true}");
        });

        // Must return true after the retry; because of the silent first attempt, this call takes
        // at least the client timeout.
        Assert.True(await pusher.HeartbeatAsync(CancellationToken.None));
        // The captured request head must name the heartbeat method; the 10 s wait only covers the
        // server task finishing after the pusher has returned.
        Assert.Contains("method=Station.HeartbeatEcho", await server.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Reset_token_read_during_a_restart_does_not_throw()
    {
        var workers = new WorkerController();
        using var done = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // One task calls RequestAutomationRestart in a loop for two seconds while the test thread
        // keeps reading AutomationResetToken. An exception on either side fails the test; the
        // restart loop's exception surfaces through await restarts.
        var restarts = Task.Run(() =>
        {
            while (!done.IsCancellationRequested)
                workers.RequestAutomationRestart();
        });

        while (!done.IsCancellationRequested)
            _ = workers.AutomationResetToken;
        await restarts;
    }

    [Fact]
    public async Task Diagnostics_bundle_holds_the_log_and_masked_settings()
    {
        // Patches in an access key, so the bundle's settings file has a secret to mask.
        await Client.PatchSettingsAsync(new JsonObject { ["s3AccessKey"] = "AKIA-SECRET" });

        byte[] bundle = await Client.CollectSupportBundleAsync();

        using var zip = new ZipArchive(new MemoryStream(bundle));
        // Expects at least one non-empty log entry under logs/ with the SysaTix- prefix.
        Assert.Contains(zip.Entries, e => e.FullName.StartsWith("logs/SysaTix-") && e.Length > 0);
        using var settings = new StreamReader(zip.GetEntry("settings.json")!.Open());
        string text = await settings.ReadToEndAsync();
        Assert.DoesNotContain("AKIA-SECRET", text);
        Assert.Contains("***REDACTED***", text);
    }

    [Fact]
    public async Task Sniffer_reports_the_last_packet_sent_to_its_port_as_field_rows()
    {
        int port;
        // Binds port 0 to learn a free UDP port and releases it when the using block ends, so the
        // sniffer can bind it.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        Assert.True((await Client.SnifferStartAsync("127.0.0.1", port, tcp: false, udp: true)).IsSuccessStatusCode);
        try
        {
            using var udp = new UdpClient();
            JsonObject? packet = null;
            // Sends the JSON packet up to 50 times, 100 ms apart (about 5 s), until the sniffer
            // reports one with a raw field. Resending covers packets that arrive before the
            // sniffer's socket is listening.
            for (int i = 0; i < 50 && packet?["raw"] is null; i++)
            {
                await udp.SendAsync(Encoding.UTF8.GetBytes("{\"title\":\"Sniffed\",\"artist\":\"Band\"}"), new IPEndPoint(IPAddress.Loopback, port));
                await Task.Delay(100);
                packet = await Client.GetSnifferLastPacketAsync();
            }

            // The packet must be classified as Json with a field row for the title key.
            Assert.Equal("Json", packet!["format"]!.GetValue<string>());
            var rows = Assert.IsType<JsonArray>(packet["fields"]);
            Assert.Contains(rows, r => r!["key"]!.GetValue<string>() == "title" && r["value"]!.GetValue<string>() == "Sniffed");
        }
        finally
        {
            await Client.SnifferStopAsync();
        }
    }

    [Fact]
    public async Task Hub_events_reach_the_desktop_with_its_argument_lists()
    {
        // Sends through the engine's hub context directly, so only the hub transport and the
        // desktop client's argument mapping are under test.
        var hub = engine.Get<IHubContext<SysaTixHub, ISysaTixClient>>();
        var metrics = new TaskCompletionSource<ProcessorMetricsDto>(TaskCreationOptions.RunContinuationsAsynchronously);
        var segment = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Client.ProcessorMetrics += m => metrics.TrySetResult(m);
        // Joins the five handler arguments into one string, so a single assertion checks their
        // order.
        Client.SegmentUploaded += (n, size, seq, codec, bitrate) => segment.TrySetResult($"{n}/{size}/{seq}/{codec}/{bitrate}");

        // The 17 arguments map in order onto the DTO: two input levels, three LUFS values, gain
        // reduction, AGC gain, four band gain reductions, four band gate flags, repaired clips and
        // the warm-up flag.
        await hub.Clients.All.ProcessorMetrics(0.5f, 0.25f, -18f, -17f, -16f, 3f, 2f, 1f, 2f, 3f, 4f,
            true, false, true, false, 7, true);
        await hub.Clients.All.SegmentUploaded("segment-1.aac", 1234, 5, "aac", "48k");

        var dto = await metrics.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((0.5f, 0.25f, -18f, -17f, -16f, 3f, 2f), (dto.InL, dto.InR, dto.MomentaryLufs, dto.ShortTermLufs, dto.IntegratedLufs, dto.GainReductionDb, dto.AgcGainDb));
        Assert.Equal([1f, 2f, 3f, 4f], dto.BandGr);
        Assert.Equal([true, false, true, false], dto.BandGated);
        Assert.Equal((7, true), (dto.ClipsRepaired, dto.IsWarmingUp));
        Assert.Equal("segment-1.aac/1234/5/aac/48k", await segment.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>Reads one HTTP request from <paramref name="client"/>, answers it with <paramref name="json"/>
    /// and returns the request line and headers.</summary>
    private static async Task<string> AnswerOneRequestAsync(TcpClient client, string json)
    {
        var stream = client.GetStream();
        var received = new MemoryStream();
        var buffer = new byte[65536];
        // headLength stays -1 until the blank line ending the headers is found; total starts
        // unbounded so reading continues until then.
        int headLength = -1;
        long total = long.MaxValue;
        while (received.Length < total)
        {
            int n = await stream.ReadAsync(buffer);
            // A connection closed by the client ends the read early.
            if (n == 0) break;
            received.Write(buffer, 0, n);
            // After each read, looks for the end of the headers in everything received so far;
            // Latin1 maps each byte to one char, so the index is a byte offset.
            if (headLength < 0 && (headLength = Encoding.Latin1.GetString(received.ToArray()).IndexOf("\r\n\r\n")) >= 0)
            {
                var length = Regex.Match(Encoding.Latin1.GetString(received.ToArray(), 0, headLength), @"Content-Length: (\d+)", RegexOptions.IgnoreCase);
                // Expected request size is the head, plus the four CRLF CRLF bytes, plus
                // Content-Length. For example, a 120-byte head with Content-Length 40 gives 164.
                // Without that header the body counts as empty.
                total = headLength + 4 + (length.Success ? long.Parse(length.Groups[1].Value) : 0);
            }
        }
        byte[] body = Encoding.UTF8.GetBytes(json);
        // Connection: close tells the client not to reuse the socket after this answer.
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
        await stream.WriteAsync(body);
        // Returns only the head; if the blank line was never seen, Math.Max makes it an empty
        // string.
        return Encoding.UTF8.GetString(received.ToArray(), 0, Math.Max(headLength, 0));
    }

    /// <summary>
    /// Gives LdrPusher one fixed settings object; OnChange registers nothing because the value
    /// never changes.
    /// </summary>
    private sealed class FixedOptions(SysaTixSettings value) : IOptionsMonitor<SysaTixSettings>
    {
        public SysaTixSettings CurrentValue => value;
        public SysaTixSettings Get(string? name) => value;
        public IDisposable? OnChange(Action<SysaTixSettings, string?> listener) => null;
    }
}
