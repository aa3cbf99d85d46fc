/*
 * Runs against the shared engine from EngineFixture and checks the audio worker from the desktop
 * client's side: level meters from an RTP tone, the live mixer switch, worker restarts, the
 * headphone monitor, the monitor websocket, trial-mode metrics and processor settings. The tests
 * patch engine settings that they all share, so each one sets the audio source and mixer fields it
 * relies on. SendToneAsync, FirstAsync and WaitForAsync are internal so other test classes can use
 * them.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using SysaTix.Audio;
using SysaTix.Desktop.Services;

namespace SysaTix.Service.Tests;

[Collection(EngineCollection.Name)]
public class AudioWorkerTests(EngineFixture engine)
{
    /// <summary>
    /// All tests go through the fixture's single EngineClient, so an event handler a test adds
    /// stays attached afterwards.
    /// </summary>
    private EngineClient Client => engine.Client;

    internal static int FreeUdpPort()
    {
        // Binding to port 0 lets the OS choose a free loopback port; the port is released when the
        // probe is disposed.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>Sends a 1 kHz tone at half scale as L16 RTP, 10 ms a packet, until cancelled.</summary>
    internal static async Task SendToneAsync(int port, CancellationToken ct)
    {
        using var sender = new RtpAudioSender("127.0.0.1", port);
        // 1920 bytes hold 480 stereo frames of 16-bit samples, which is 10 ms at 48 kHz. A 1 kHz
        // tone fits exactly 10 cycles in that span, so the same buffer repeats without a seam.
        var pcm = new byte[1920];
        for (int f = 0; f < 480; f++)
        {
            // 16384 is half of 16-bit full scale, so the tone peaks near 0.5, inside the 0.3 to
            // 0.6 ranges the tests assert.
            short v = (short)(16384 * Math.Sin(2 * Math.PI * 1000 * f / 48000.0));
            BitConverter.TryWriteBytes(pcm.AsSpan(f * 4), v);
            BitConverter.TryWriteBytes(pcm.AsSpan(f * 4 + 2), v);
        }
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        // Cancellation ends the loop through the exception, which is swallowed so the awaited task
        // completes normally.
        try { while (await timer.WaitForNextTickAsync(ct)) sender.Send(pcm); }
        catch (OperationCanceledException) { }
    }

    internal static async Task<T> FirstAsync<T>(Action<Action<T>> subscribe, Func<T, bool> match)
    {
        // Continuations run asynchronously, so the awaiting test does not carry on inside the
        // engine client's event callback.
        var got = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => { if (match(v)) got.TrySetResult(v); });
        // Throws TimeoutException if nothing matches within 15 s.
        return await got.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    [Fact]
    public async Task Rtp_source_moves_the_level_meters_at_the_desktop()
    {
        int port = FreeUdpPort();
        await Client.PatchSettingsAsync(new JsonObject { ["audioSource"] = "Rtp", ["rtpPort"] = port, ["mixerEnabled"] = false });
        using var cts = new CancellationTokenSource();
        var tone = SendToneAsync(port, cts.Token);

        var (left, right) = await FirstAsync<(float L, float R)>(
            h => Client.AudioLevels += (l, r, _, _) => h((l, r)), v => v.L > 0.3f);
        cts.Cancel();
        await tone;

        Assert.InRange(left, 0.3f, 0.6f);
        Assert.InRange(right, 0.3f, 0.6f);
    }

    [Fact]
    public async Task Mixer_channel_switched_off_live_silences_the_master()
    {
        int port = FreeUdpPort();
        await Client.PatchSettingsAsync(new JsonObject
        {
            ["rtpPort"] = port,
            ["mixerEnabled"] = true,
            ["mixerChannels"] = new JsonArray(new JsonObject { ["source"] = "Rtp", ["on"] = true, ["gainDb"] = 0 }),
        });
        using var cts = new CancellationTokenSource();
        var tone = SendToneAsync(port, cts.Token);
        try
        {
            // Waits for a 14-value mixer report whose first channel carries the tone; the last two
            // values are then read as the master pair.
            await FirstAsync<float[]>(h => Client.MixerLevels += h, p => p.Length == 14 && p[0] > 0.3f);

            Assert.True((await Client.PostMixerLiveAsync(0, null, on: false)).IsSuccessStatusCode);
            // Channel meters read the channel's own input (pre-fader); the master goes silent
            // without a restart.
            var off = await FirstAsync<float[]>(h => Client.MixerLevels += h, p => p[^2] == 0 && p[^1] == 0);
            Assert.True(off[0] > 0.3f);
        }
        finally
        {
            // The channel is switched back on and the mixer disabled, so later tests start from
            // the same state.
            await Client.PostMixerLiveAsync(0, null, on: true);
            await Client.PatchSettingsAsync(new JsonObject { ["mixerEnabled"] = false });
            cts.Cancel();
            await tone;
        }
    }

    [Fact]
    public async Task Worker_restart_is_recorded_and_the_worker_runs_again()
    {
        var history = engine.Get<CaptureRestartHistory>();
        await WaitForAsync(async () => (await Client.GetWorkersAsync()).AudioRunning);
        // The history count is taken only once audio is running, so the restart must raise it.
        int before = history.CountInWindow();

        Assert.True((await Client.RestartWorkerAsync("audio")).IsSuccessStatusCode);

        // Both conditions must hold together: the restart is recorded and the worker reports
        // running again.
        await WaitForAsync(async () => history.CountInWindow() > before && (await Client.GetWorkersAsync()).AudioRunning);
        Assert.False((await Client.RestartWorkerAsync("nonsense")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Headphone_monitor_plays_unprocessed_audio_and_takes_its_level_without_a_restart()
    {
        var history = engine.Get<CaptureRestartHistory>();
        var worker = engine.Get<AudioWorker>();
        // Reads the worker's private monitor output through reflection; the monitor tests are tied
        // to that field name.
        IAudioOutput? Jock() => (IAudioOutput?)Private(worker, "_jockMonitor");
        await Client.PatchSettingsAsync(new JsonObject
        {
            ["audioSource"] = "Wasapi", ["mixerEnabled"] = false, ["processorEnabled"] = false,
            ["jockMonitorEnabled"] = true, ["jockMonitorDeviceId"] = "pa:1", ["jockMonitorLevelDb"] = 0,
        });
        // The stand-in output device has taken a chunk of the tone.
        await WaitForAsync(() => Task.FromResult(Jock() is PortAudioOutput o && Private(o, "_residual") is byte[] pcm && pcm.Any(b => b != 0)));
        var jock = Jock()!;
        int restarts = history.CountInWindow();

        // −6 dB is a linear gain of 10^(−6/20) ≈ 0.501, below the 0.6 threshold checked next.
        await Client.PatchSettingsAsync(new JsonObject { ["jockMonitorLevelDb"] = -6 });

        await WaitForAsync(() => Task.FromResult((float)Private(jock, "_gainLinear")! < 0.6f));
        // After the wait, the same output object and an unchanged restart count show the level was
        // applied without rebuilding the monitor.
        await Task.Delay(500);
        Assert.Same(jock, Jock());
        Assert.Equal(restarts, history.CountInWindow());
    }

    private static object? Private(object o, string field) =>
        o.GetType().GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(o);

    [Theory]
    [InlineData("/ws/monitor")]
    [InlineData("/ws/monitor-lowdelay")]
    public async Task Monitor_socket_streams_pcm_frames(string path)
    {
        await Client.PatchSettingsAsync(new JsonObject { ["audioSource"] = "Wasapi", ["mixerEnabled"] = false });
        using var socket = new ClientWebSocket();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await socket.ConnectAsync(new Uri("ws://localhost:5100" + path), cts.Token);

        var buffer = new byte[65536];
        var result = await socket.ReceiveAsync(buffer, cts.Token);

        Assert.Equal(WebSocketMessageType.Binary, result.MessageType);
        // A non-empty binary message whose length is a whole multiple of four bytes.
        Assert.True(result.Count > 0 && result.Count % 4 == 0, $"{result.Count} bytes");
    }

    [Fact]
    public async Task Trial_licence_leaves_audio_unprocessed_and_metrics_still_carry_input_peaks()
    {
        int port = FreeUdpPort();
        await Client.PatchSettingsAsync(new JsonObject { ["audioSource"] = "Rtp", ["rtpPort"] = port, ["mixerEnabled"] = false, ["processorEnabled"] = true });
        using var cts = new CancellationTokenSource();
        var tone = SendToneAsync(port, cts.Token);

        var metrics = await FirstAsync<ProcessorMetricsDto>(h => Client.ProcessorMetrics += h, m => m.InL > 0.3f);
        var levels = await FirstAsync<(float L, float R)>(h => Client.AudioLevels += (l, r, _, _) => h((l, r)), v => v.L > 0.3f);
        cts.Cancel();
        await tone;

        // Within 0.02, the outgoing level matches the processor's input peak, so trial mode passes
        // audio through unprocessed.
        Assert.Equal(metrics.InL, levels.L, 0.02f);   // what goes out is what came in
        Assert.True(metrics.IsWarmingUp);
        Assert.Equal(0f, metrics.GainReductionDb);
    }

    [Fact]
    public async Task Processor_settings_put_are_read_back()
    {
        var processor = (await Client.GetProcessorAsync())!;
        processor["targetLufs"] = -14.5;
        processor["limiterEnabled"] = false;

        Assert.True((await Client.PutProcessorAsync(processor)).IsSuccessStatusCode);

        var read = (await Client.GetProcessorAsync())!;
        // The values are read back from a fresh GET, so this checks what the engine stored rather
        // than the local object.
        Assert.Equal(-14.5, read["targetLufs"]!.GetValue<double>());
        Assert.False(read["limiterEnabled"]!.GetValue<bool>());
    }

    internal static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        // Polls every 100 ms and fails the test after 15 s.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in 15 s");
            await Task.Delay(100);
        }
    }
}
