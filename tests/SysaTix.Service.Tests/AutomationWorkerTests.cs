/*
 * Drives the running engine through the desktop's EngineClient and checks the automation side. A
 * metadata override must arrive both as a hub now-playing event and as a token on the tokenizer
 * broadcaster. The tests also cover the seen and flip-bit category lists, the worker status under
 * a trial licence, each automation listener type binding its port, and sniffer mappings saved as
 * custom-listener settings. All tests share one engine through the collection fixture, so settings
 * patched by one test stay in place for the tests that follow.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using SysaTix.Core.Models;
using SysaTix.Desktop.Services;
using SysaTix.Metadata.Listeners;
using SysaTix.Metadata.WideOrbit;
using SysaTix.Pipeline;

namespace SysaTix.Service.Tests;

[Collection(EngineCollection.Name)]
public class AutomationWorkerTests(EngineFixture engine)
{
    private EngineClient Client => engine.Client;

    [Fact]
    public async Task Override_card_reaches_the_desktop_and_the_audio_timeline()
    {
        // Sets the audio source and mixer explicitly, so the test does not depend on settings that
        // an earlier test left in the shared engine.
        await Client.PatchSettingsAsync(new JsonObject { ["audioSource"] = "Wasapi", ["mixerEnabled"] = false });
        var broadcaster = engine.Get<TokenizerService>().Broadcaster;
        // Subscribes before pushing the override, so no chunk carrying the card can be missed; the
        // finally block unsubscribes by the returned id.
        var (id, reader) = broadcaster.Subscribe();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the hub
        // callback that calls TrySetResult.
        var nowPlaying = new TaskCompletionSource<NowPlayingDto>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Filters by title because the handler also sees now-playing events for other cards;
        // TrySetResult ignores any repeat.
        Client.NowPlaying += np => { if (np.Title == "Override Song") nowPlaying.TrySetResult(np); };
        try
        {
            (await Client.PushMetadataOverrideAsync("Override Song", "Band", null!, null!, null!)).EnsureSuccessStatusCode();

            var np = await nowPlaying.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("Band", np.Artist);
            Assert.Equal("SONG", np.Category);   // the dialog's blank category

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            Token token;
            do
            {
                // Reads chunks until one holds a token whose card has the override title. If none
                // arrives, the ten-second token cancels the read and the test fails with
                // OperationCanceledException.
                var chunk = await reader.ReadAsync(cts.Token);
                token = chunk.Tokens.FirstOrDefault(t => t.Card?.Title == "Override Song")!;
            } while (token is null);
            Assert.False(string.IsNullOrEmpty(token.Card!.Cart));
            // The token name must parse as Unix seconds; the invariant culture reads the decimal
            // point the same way on any machine locale.
            Assert.True(double.TryParse(token.Name, System.Globalization.CultureInfo.InvariantCulture, out double unix));
            // Accepts a stamp up to 30 s old and 1 s ahead. For example, at now = 1000 the allowed
            // range is 970 to 1001.
            Assert.InRange(unix, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 30, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1);
        }
        finally
        {
            broadcaster.Unsubscribe(id);
        }
    }

    [Fact]
    public async Task Seen_categories_can_be_forgotten_and_flip_bit_categories_are_saved()
    {
        (await Client.PushMetadataOverrideAsync("Cat Song", "Band", "", "SPOT", "")).EnsureSuccessStatusCode();
        Assert.Contains("SPOT", (await Client.GetCategoriesAsync()).Seen);

        // Deleting a seen category succeeds once; a second delete of the same name finds nothing
        // and returns 404.
        Assert.Equal(HttpStatusCode.OK, (await Client.DeleteCategoryAsync("SPOT")).StatusCode);
        Assert.DoesNotContain("SPOT", (await Client.GetCategoriesAsync()).Seen);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.DeleteCategoryAsync("SPOT")).StatusCode);

        (await Client.PutFlipBitCategoriesAsync(["SPOT", "PSA"])).EnsureSuccessStatusCode();
        // The flip-bit list must come back in the order it was put.
        Assert.Equal(["SPOT", "PSA"], (await Client.GetCategoriesAsync()).FlipBit);
    }

    [Fact]
    public async Task Trial_runs_no_listener_and_the_status_says_why()
    {
        // Under the fixture's trial licence the automation listener is not running; the raw JSON's
        // automationNote must give the trial as the reason.
        Assert.False((await Client.GetWorkersAsync()).AutomationRunning);
        using var http = new HttpClient { BaseAddress = new Uri(Program.Url) };
        var workers = JsonNode.Parse(await http.GetStringAsync("/api/workers"))!;
        Assert.Contains("Trial", (string)workers["automationNote"]!);
    }

    [Theory]
    [InlineData(AutomationType.WideOrbit, true)]
    [InlineData(AutomationType.Enco, true)]
    [InlineData(AutomationType.NexGen, false)]
    [InlineData(AutomationType.Zetta, false)]
    [InlineData(AutomationType.Rivendell, false)]
    [InlineData(AutomationType.RadioBoss, true)]
    [InlineData(AutomationType.IMediaTouch, true)]
    [InlineData(AutomationType.AudioVault, true)]
    [InlineData(AutomationType.Maestro, true)]
    [InlineData(AutomationType.Faai, true)]
    [InlineData(AutomationType.Custom, true)]
    public async Task Listener_of_each_automation_type_binds_its_port_on_localhost(AutomationType type, bool tcp)
    {
        // The same free port number serves as a TCP or a UDP port, depending on the listener type.
        int port = AudioWorkerTests.FreeUdpPort();
        // LocalhostOnly wins over the bind address, which is not on this machine.
        var listener = engine.Get<AutomationWorker>().CreateListener(
            new AutomationSettings { Type = type, Port = port, BindIp = "203.0.113.9", LocalhostOnly = true },
            new CustomListenerConfig { Port = port, BindIp = "127.0.0.1" }, new CategoryMapper());
        using var cts = new CancellationTokenSource();
        // RunAsync is started without awaiting, so the socket can be probed while the listener
        // runs.
        var run = listener.RunAsync(cts.Token);
        try
        {
            await AudioWorkerTests.WaitForAsync(() => Task.FromResult(IsBound(port, tcp)));
        }
        finally
        {
            // Cancelling ends RunAsync. Its OperationCanceledException is swallowed, so only a
            // failed bind check fails the test.
            cts.Cancel();
            try { await run; } catch (OperationCanceledException) { }
            (listener as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// For TCP, a loopback connect that succeeds means something is listening, and a refused
    /// connect throws SocketException and gives false. For UDP, binding the port here throws
    /// SocketException when the listener already holds it, which gives true; a bind that succeeds
    /// gives false.
    /// </summary>
    private static bool IsBound(int port, bool tcp)
    {
        try
        {
            if (tcp) { using var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return true; }
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            return false;
        }
        catch (SocketException) { return !tcp; }
    }

    [Fact]
    public async Task Sniffer_mapping_becomes_the_custom_listener()
    {
        // Sources in angle-bracket and Event@ form are expected to make the saved format Xml,
        // storing title as the title field and Artist as the artist field.
        var fields = new[] { new { source = "<title>", mapsTo = "Title" }, new { source = "Event@Artist", mapsTo = "Artist" } };
        (await Client.SnifferSaveAsync(9123, new { fields })).EnsureSuccessStatusCode();

        // Reads the engine's options monitor directly, so the assertions see what the save stored
        // rather than an API view of it.
        var s = engine.Get<IOptionsMonitor<SysaTixSettings>>().CurrentValue;
        Assert.Equal(AutomationType.Custom, s.Automation.Type);
        Assert.Equal((9123, CustomParserFormat.Xml, "title", "Artist"),
            (s.Custom.Port, s.Custom.Format, s.Custom.TitleField, s.Custom.ArtistField));

        // Bracketed column indexes switch the format to Delimited. The unmapped index 1 becomes
        // Skip, so [0] and [2] give Artist, Skip, Title.
        var columns = new[] { new { source = "[0]", mapsTo = "Artist" }, new { source = "[2]", mapsTo = "Title" } };
        (await Client.SnifferSaveAsync(9124, new { fields = columns })).EnsureSuccessStatusCode();
        s = engine.Get<IOptionsMonitor<SysaTixSettings>>().CurrentValue;
        Assert.Equal(CustomParserFormat.Delimited, s.Custom.Format);
        Assert.Equal(["Artist", "Skip", "Title"], s.Custom.DelimitedFields!);
    }
}
