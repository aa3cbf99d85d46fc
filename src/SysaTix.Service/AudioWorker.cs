/*
 * Captures PCM from a configured source, paces it through a jitter buffer, optionally runs it
 * through the processing chain, and fans each block out to the tokenizer, the low-delay feed, the
 * monitor outputs and the RTP relay. ExecuteAsync hands RunOnceAsync to WorkerController, which
 * runs it again whenever the audio reset token fires, and every run after the first is recorded as
 * a restart. Each run builds its own source, processor, outputs and jitter buffer. It publishes
 * the processor and outputs in volatile fields so the settings callback can adjust them live, and
 * clears those fields before teardown. The buffer's pull callback, OnPull, does the per-block
 * work, while the run loop pushes meter readings to SignalR clients every 200 ms through a
 * lock-guarded Meters accumulator.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using SysaTix.Audio;
using SysaTix.Audio.Chain;
using SysaTix.Audio.Dsp;
using SysaTix.Core.Models;
using SysaTix.Pipeline;
using SysaTix.Service.Hubs;

namespace SysaTix.Service;

/// <summary>
/// Moves the audio: the source built from the settings → PcmJitterBuffer → the processing chain
/// (when enabled and licensed) → TokenizerService.OnPcm, with the meters, monitor outputs, RTP
/// relay and the low-delay monitor feed on the side. Rebuilt when a restart is requested or the
/// audio settings change.
/// </summary>
public sealed class AudioWorker : BackgroundService
{
    private const int JitterTickMs = 10;
    private static readonly TimeSpan MeterInterval = TimeSpan.FromMilliseconds(200);
    /// <summary>The loudness floor sent in place of a meter that has no reading yet.</summary>
    private const float SilenceLufs = -70f;

    private readonly IOptionsMonitor<SysaTixSettings> _settings;
    private readonly AudioSourceFactory _factory;
    private readonly TokenizerService _tokenizer;
    private readonly WorkerController _workers;
    private readonly LicenseService _license;
    private readonly CaptureRestartHistory _restarts;
    private readonly IHubContext<SysaTixHub, ISysaTixClient> _hub;
    private readonly PcmFormat _format;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<AudioWorker> _logger;

    /// <summary>
    /// These are non-null only while a run is live, so the OnChange callback, which may fire on
    /// another thread, adjusts objects only between their publication and the finally block that
    /// clears them.
    /// </summary>
    private volatile IAudioProcessor? _processor;
    private volatile IAudioOutput? _monitor;
    private volatile IAudioOutput? _jockMonitor;

    public AudioWorker(IOptionsMonitor<SysaTixSettings> settings, AudioSourceFactory factory, TokenizerService tokenizer,
        WorkerController workers, LicenseService license, CaptureRestartHistory restarts,
        IHubContext<SysaTixHub, ISysaTixClient> hub, PcmFormat format, ILoggerFactory loggerFactory)
    {
        _settings = settings;
        _factory = factory;
        _tokenizer = tokenizer;
        _workers = workers;
        _license = license;
        _restarts = restarts;
        _hub = hub;
        _format = format;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<AudioWorker>();

        // Gains, on/off and processor parameters are read live; anything that changes what is
        // built restarts the worker.
        string built = BuildKey(settings.CurrentValue);
        // The lambda captures and updates built, so each change is compared with the key of the
        // last rebuild. Changing only MonitorLevelDb keeps the key and just sets the gain.
        // Changing RtpRelayPort alters the key and requests a restart.
        settings.OnChange(s =>
        {
            if (_processor is { } p) p.Settings = s.Processor;
            if (_monitor is { } m) m.LevelDb = s.MonitorLevelDb;
            if (_jockMonitor is { } j) j.LevelDb = s.JockMonitorLevelDb;
            string key = BuildKey(s);
            if (key == built) return;
            built = key;
            _workers.RequestAudioRestart();
        });
    }

    /// <summary>PCM before the token delay, for /ws/monitor-lowdelay.</summary>
    public ChunkBroadcaster LowDelayFeed { get; } = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        bool first = true;
        await WorkerController.RunUntilStoppedAsync(() => _workers.AudioResetToken, ct =>
        {
            // Every invocation after the first, whether it follows a reset or a failure, is
            // counted as a restart.
            if (!first) _restarts.Record();
            first = false;
            return RunOnceAsync(ct);
        }, ex =>
        {
            _workers.AudioStatus = WorkerStatus.Stopped;
            _logger.LogError(ex, "Audio worker failed; retrying in 2 s.");
        }, stoppingToken);
        // This overrides the Restarting status left by the last run's finally block.
        _workers.AudioStatus = WorkerStatus.Stopped;
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        var s = _settings.CurrentValue;
        // If the processor is enabled but not licensed, processor stays null and audio passes
        // through unprocessed.
        bool processorOn = s.ProcessorEnabled && _license.IsAllowed(LicenseFeature.Processor);
        if (s.ProcessorEnabled && !processorOn)
            _logger.LogWarning("Audio processor is on in the settings but the {Tier} licence does not allow it; audio passes unprocessed.", _license.Tier);

        using var source = _factory.Create();
        // DeclipperAllowed is a delegate, so the licence is checked whenever the processor asks,
        // not once at build time.
        using var processor = processorOn
            ? new AudioProcessor(s.Processor) { DeclipperAllowed = () => _license.IsAllowed(LicenseFeature.DeClipper), TapPoint = s.JockMonitorTapPoint }
            : null;
        // A monitor always exists; with a blank device ID it is a NullAudioOutput, so OnPull
        // enqueues to it without a null check.
        using var monitor = StartOutput(s.AudioOutputDeviceId, s.MonitorLevelDb);
        using var jockMonitor = s.JockMonitorEnabled ? StartOutput(s.JockMonitorDeviceId, s.JockMonitorLevelDb) : null;
        using var relay = s.RtpRelayEnabled && !string.IsNullOrWhiteSpace(s.RtpRelayHost)
            ? new RtpAudioSender(s.RtpRelayHost, s.RtpRelayPort)
            : null;
        // The tap is wired only when both objects exist. This pairs with the check in OnPull so
        // the headphones get exactly one feed, either the tap or the plain PCM.
        if (processor is not null && jockMonitor is not null)
            processor.MonitorTap += block => jockMonitor.Enqueue(ToPcm(block.Span));

        var meters = new Meters();
        using var jitter = new PcmJitterBuffer(_format, s.CaptureJitterBufferMs, s.CaptureJitterBufferMaxMs, JitterTickMs,
            (wordClock, pcm) => OnPull(wordClock, pcm, processor, monitor, jockMonitor, relay, meters),
            _loggerFactory.CreateLogger<PcmJitterBuffer>());
        // The buffer is attached and wired to the source before either is started, so the first
        // captured data reaches a started buffer.
        _tokenizer.AttachJitterBuffer(jitter);
        source.DataAvailable += jitter.Push;

        // The objects are published before starting, so settings changes made during the run reach
        // the live objects.
        _processor = processor;
        _monitor = monitor;
        _jockMonitor = jockMonitor;
        try
        {
            jitter.Start();
            source.Start();
            _workers.AudioStatus = WorkerStatus.Running;
            _logger.LogInformation("Audio worker running: {Source} (processor {Processor}).", source.GetType().Name, processorOn ? "on" : "off");

            // On cancellation Task.Delay throws OperationCanceledException, which ends the run
            // through the finally block.
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(MeterInterval, ct);
                // Mixer strip levels are sent only when the source is a MixedAudioSource.
                await PushMetersAsync(meters, source as MixedAudioSource, processor);
            }
        }
        finally
        {
            // The fields are cleared first, then the handler is unhooked and the source stopped.
            // The using declarations dispose everything afterwards, at method exit.
            _processor = null;
            _monitor = null;
            _jockMonitor = null;
            source.DataAvailable -= jitter.Push;
            source.Stop();
            _workers.AudioStatus = WorkerStatus.Restarting;
        }
    }

    private void OnPull(double wordClock, byte[] pcm, IAudioProcessor? processor, IAudioOutput monitor,
        IAudioOutput? jockMonitor, RtpAudioSender? relay, Meters meters)
    {
        // The PCM holds 16-bit samples, 2 bytes each, so 1920 bytes become 960 floats.
        var samples = new float[pcm.Length / 2];
        FormatConverter.Int16ToFloat(pcm, samples);
        meters.Input(samples);
        if (processor is not null)
        {
            // The chain takes at most 4096 samples per block.
            for (int i = 0; i < samples.Length; i += 4096)
                processor.Process(samples.AsSpan(i, Math.Min(4096, samples.Length - i)));
            // The PCM is re-encoded only after processing; otherwise the original byte array is
            // forwarded unchanged.
            pcm = ToPcm(samples);
        }
        // The output meter reads the processed samples, or the untouched input when there is no
        // processor.
        meters.Output(samples);

        // The same byte array is handed to every consumer below.
        _tokenizer.OnPcm(wordClock, pcm);
        LowDelayFeed.Broadcast(new MarkedPcmChunk(wordClock, pcm, []));
        monitor.Enqueue(pcm);
        // With the processor on, the headphones are fed from its tap point instead.
        if (processor is null) jockMonitor?.Enqueue(pcm);
        relay?.Send(pcm);
    }

    private async Task PushMetersAsync(Meters meters, MixedAudioSource? mixer, IAudioProcessor? processor)
    {
        // Take also zeroes the peaks, so each push covers only the last interval.
        var (inL, inR, outL, outR) = meters.Take();
        await _hub.Clients.All.AudioLevels(outL, outR);
        if (mixer is not null)
        {
            // The layout is one L/R pair per channel, then the output pair. Three channels give 8
            // floats: indices 0 to 5 for the strips and 6 and 7 for the output.
            var peaks = new float[mixer.ChannelCount * 2 + 2];
            for (int i = 0; i < mixer.ChannelCount; i++)
                (peaks[2 * i], peaks[2 * i + 1]) = mixer.ChannelPeak(i);
            (peaks[^2], peaks[^1]) = (outL, outR);
            await _hub.Clients.All.MixerLevels(peaks);
        }

        // Without a processor, empty arrays and zero defaults keep the call shape the same. Band
        // returns 0 and ElementAtOrDefault returns false for the missing entries.
        float[] gr = processor?.BandGainReductionDb ?? [];
        bool[] gated = processor?.BandGated ?? [];
        // The final argument becomes true while integrated loudness is non-finite or at or below
        // the -70 floor.
        float integrated = processor?.IntegratedLufs ?? float.NegativeInfinity;
        await _hub.Clients.All.ProcessorMetrics(inL, inR,
            Lufs(processor?.MomentaryLufs), Lufs(processor?.ShortTermLufs), Lufs(integrated),
            processor?.GainReductionDb ?? 0f, processor?.AgcGainDb ?? 0f,
            Band(gr, 0), Band(gr, 1), Band(gr, 2), Band(gr, 3),
            gated.ElementAtOrDefault(0), gated.ElementAtOrDefault(1), gated.ElementAtOrDefault(2), gated.ElementAtOrDefault(3),
            processor?.ClipsRepaired ?? 0,
            !float.IsFinite(integrated) || integrated <= SilenceLufs);
    }

    private IAudioOutput StartOutput(string? deviceId, float levelDb)
    {
        // A blank device ID yields an output that needs no device. Either kind gets the same level
        // and is started the same way.
        IAudioOutput output = string.IsNullOrWhiteSpace(deviceId)
            ? new NullAudioOutput()
            : new PortAudioOutput(_format, _loggerFactory.CreateLogger<PortAudioOutput>());
        output.LevelDb = levelDb;
        output.Start(deviceId);
        return output;
    }

    private static byte[] ToPcm(ReadOnlySpan<float> samples)
    {
        var pcm = new byte[samples.Length * 2];
        FormatConverter.FloatToInt16(samples, pcm);
        return pcm;
    }

    /// <summary>Non-finite meter readings (no audio measured yet) go out as the silence floor; JSON has no infinity.</summary>
    private static float Lufs(float? value) => value is float v && float.IsFinite(v) ? Math.Max(v, SilenceLufs) : SilenceLufs;

    /// <summary>
    /// This returns 0 for an index past the end or a non-finite reading, so absent bands send zero
    /// reduction.
    /// </summary>
    private static float Band(float[] values, int i) => i < values.Length && float.IsFinite(values[i]) ? values[i] : 0f;

    /// <summary>What the worker builds from; a change of any of these restarts it.</summary>
    private static string BuildKey(SysaTixSettings s) => string.Join('|',
        s.AudioSource, s.AudioBackend, s.AudioDeviceId, s.MixerEnabled,
        string.Join(',', s.MixerChannels.Select(c => c.Source + ":" + c.DeviceId)),
        s.RtpPort, s.RtpRelayEnabled, s.RtpRelayHost, s.RtpRelayPort,
        s.AudioOutputDeviceId, s.JockMonitorEnabled, s.JockMonitorDeviceId, s.JockMonitorTapPoint,
        s.CaptureJitterBufferMs, s.CaptureJitterBufferMaxMs, s.ProcessorEnabled);

    /// <summary>Peak levels of the input and output since the last meter push.</summary>
    private sealed class Meters
    {
        /// <summary>
        /// Input and Output run on the jitter buffer's pull path, while Take runs on the meter
        /// loop, so all three share this lock.
        /// </summary>
        private readonly Lock _lock = new();
        private float _inL, _inR, _outL, _outR;

        public void Input(ReadOnlySpan<float> s) { using (_lock.EnterScope()) Peak(s, ref _inL, ref _inR); }
        public void Output(ReadOnlySpan<float> s) { using (_lock.EnterScope()) Peak(s, ref _outL, ref _outR); }

        public (float InL, float InR, float OutL, float OutR) Take()
        {
            using (_lock.EnterScope())
            {
                var result = (_inL, _inR, _outL, _outR);
                _inL = _inR = _outL = _outR = 0;
                return result;
            }
        }

        /// <summary>
        /// The samples are read as interleaved L/R pairs, and a trailing odd sample is ignored. For
        /// [0.2, -0.5, -0.3, 0.1], l becomes 0.3 and r becomes 0.5, each raised only if above its
        /// earlier value.
        /// </summary>
        private static void Peak(ReadOnlySpan<float> s, ref float l, ref float r)
        {
            for (int i = 0; i + 1 < s.Length; i += 2)
            {
                l = Math.Max(l, Math.Abs(s[i]));
                r = Math.Max(r, Math.Abs(s[i + 1]));
            }
        }
    }
}
