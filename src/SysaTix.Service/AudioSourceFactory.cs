using Microsoft.Extensions.Options;
using SysaTix.Audio;
using SysaTix.Audio.Dsp;
using SysaTix.Core.Models;

namespace SysaTix.Service;

/// <summary>
/// Builds the <see cref="IAudioSource"/> from configuration. Created as a
/// singleton; each <see cref="Create"/> call returns a fresh source instance
/// (sources are stateful, so the runtime obtains one per playback run).
/// </summary>
public sealed class AudioSourceFactory
{
    public const int MixerChannelCount = 6;

    private readonly IOptionsMonitor<SysaTixSettings> _settings;
    private readonly PcmFormat _format;
    private readonly ILoggerFactory _loggerFactory;
    private readonly AudioDevicePersistence? _devicePersistence;

    /// <summary>
    /// Optional live-mixer state (null when the control panel isn't wired, e.g. plain
    /// test construction). When present, each built channel's gain/on is
    /// read through <see cref="MixedAudioSource.ChannelConfig.GainDbProvider"/> /
    /// <see cref="MixedAudioSource.ChannelConfig.OnProvider"/> so a channel-strip move is
    /// re-read without restarting the player.
    /// </summary>
    private readonly LiveMixerState? _liveMixer;

    /// <summary>Shared Windows audio-capture health (null when the control panel isn't wired).</summary>
    private readonly CaptureHealthState? _captureHealth;

    public AudioSourceFactory(IOptionsMonitor<SysaTixSettings> settings,
                              PcmFormat format,
                              ILoggerFactory loggerFactory,
                              AudioDevicePersistence? devicePersistence = null,
                              LiveMixerState? liveMixer = null,
                              CaptureHealthState? captureHealth = null)
    {
        _settings = settings;
        _format = format;
        _loggerFactory = loggerFactory;
        _devicePersistence = devicePersistence;
        _liveMixer = liveMixer;
        _captureHealth = captureHealth;
    }

    /// <summary>
    /// Build from the <i>current</i> settings (single source, or a mixer of
    /// <see cref="MixerChannelCount"/> channels). Gain and on/off changes are
    /// re-read in place; if an operator changes a channel's source or device,
    /// rebuild the source.
    /// </summary>
    public IAudioSource Create()
    {
        var s = _settings.CurrentValue;
        if (!s.MixerEnabled)
            return BuildSingle(s.AudioSource,
                               () => _settings.CurrentValue.AudioDeviceId,
                               resolved => _devicePersistence?.PersistPrimaryAsync(resolved));

        // Mixer mode: six channels, always constructed. None strips become a
        // NullAudioSource (a silent source has no effect on the additive sum),
        // matching the always-six-strip control-panel layout. Channels with the
        // same source and device share one capture instance.
        var bySource = new Dictionary<string, IAudioSource>(StringComparer.Ordinal);
        var channels = new List<MixedAudioSource.ChannelConfig>(MixerChannelCount);
        for (var i = 0; i < MixerChannelCount; i++)
        {
            var ch = ChannelAt(s, i);
            var active = ch.Source != AudioSourceType.None;
            IAudioSource source;
            if (active)
            {
                // The key joins source type and configured device id, so two strips naming the
                // same capture device read from a single instance. Two blank ids on the same
                // source type also count as one device.
                var key = ch.Source + "|" + ch.DeviceId;
                if (!bySource.TryGetValue(key, out var existing))
                {
                    // The index is copied per iteration so each lambda keeps its own channel
                    // number. The first channel with a given key is the one whose device id is
                    // read and persisted for the shared source.
                    var idx = i;
                    existing = BuildSingle(
                        ch.Source,
                        () => ChannelAt(_settings.CurrentValue, idx).DeviceId,
                        resolved => _devicePersistence?.PersistMixerChannelAsync(idx, resolved));
                    bySource[key] = existing;
                }
                source = existing;
            }
            else
                source = new NullAudioSource();

            // A separate copy is needed because these providers are built for every channel,
            // including ones that reuse a shared source.
            var capturedIdx = i;
            channels.Add(new MixedAudioSource.ChannelConfig
            {
                Source = source,
                GainDbProvider = () => _liveMixer?.GetGainDb(capturedIdx) ?? ChannelAt(_settings.CurrentValue, capturedIdx).GainDb,
                OnProvider = () => _liveMixer?.GetOn(capturedIdx) ?? ChannelAt(_settings.CurrentValue, capturedIdx).On,
                CanDriveTempo = active,
            });
        }
        _loggerFactory.CreateLogger<AudioSourceFactory>()
            .LogInformation("Mixer engaged: {N} channels (primary={Primary}).", MixerChannelCount, ChannelAt(s, 0).Source);
        return new MixedAudioSource(channels);
    }

    /// <summary>
    /// Channels past the end of the configured list read as default settings, so a short list still
    /// yields six strips.
    /// </summary>
    private static MixerChannelSettings ChannelAt(SysaTixSettings s, int i)
        => s.MixerChannels.Count > i ? s.MixerChannels[i] : new MixerChannelSettings();

    private IAudioSource BuildSingle(AudioSourceType type,
                                     Func<string> deviceIdProvider,
                                     Action<string> onDeviceResolved)
    {
        var s = _settings.CurrentValue;
        // RTP ignores the device provider and persistence callback, because it listens on a port
        // instead of a device.
        if (type == AudioSourceType.Rtp)
            return new RtpAudioSource(s.RtpPort, _loggerFactory.CreateLogger<RtpAudioSource>());
        if (type == AudioSourceType.None)
            return new NullAudioSource();

        // Pick capture backend. PortAudio is the cross-platform path;
        // Wasapi is the auto default on Windows and is skipped on other
        // platforms. Explicit Wasapi on a non-Windows host logs a warning
        // and falls back to NullAudioSource — config error shouldn't crash
        // the service.
        var backend = s.AudioBackend switch
        {
            AudioBackend.Wasapi    => AudioBackend.Wasapi,
            AudioBackend.PortAudio => AudioBackend.PortAudio,
            _ => OperatingSystem.IsWindows() ? AudioBackend.Wasapi : AudioBackend.PortAudio,
        };

        if (backend == AudioBackend.PortAudio)
            return new PortAudioCapture(_format, deviceIdProvider, _loggerFactory.CreateLogger<PortAudioCapture>());

        // This branch is reached on non-Windows hosts only when Wasapi was set explicitly, because
        // auto selection never picks Wasapi there.
        if (!OperatingSystem.IsWindows())
        {
            _loggerFactory.CreateLogger<AudioSourceFactory>()
                .LogWarning("AudioBackend=Wasapi requested on non-Windows host; using NullAudioSource. Switch to PortAudio or Auto.");
            return new NullAudioSource();
        }

        // Every source type other than WasapiLoopback, RTP and None falls through to plain Wasapi
        // capture. Only the Wasapi sources receive the persistence callback.
        return type == AudioSourceType.WasapiLoopback
            ? new WasapiLoopbackSource(_format, deviceIdProvider,
                _loggerFactory.CreateLogger<WasapiLoopbackSource>(), _captureHealth)
                { OnDeviceResolved = onDeviceResolved }
            : new WasapiCapture(_format, deviceIdProvider,
                _loggerFactory.CreateLogger<WasapiCapture>(),
                processor: null, health: _captureHealth)
                { OnDeviceResolved = onDeviceResolved };
    }
}
