using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SysaTix.Audio.Chain;
using SysaTix.Audio.Dsp;
using SysaTix.Core.Models;

namespace SysaTix.Audio;

/// <summary>
/// WasapiCapture — captures microphone/line-in via WASAPI.
/// </summary>
public sealed partial class WasapiCapture : IAudioSource
{
    private readonly PcmFormat                    _format;
    private readonly Func<string>                 _deviceId;
    private readonly ILogger<WasapiCapture>       _logger;
    private readonly IAudioProcessor?             _processor;
    private readonly CaptureHealthState?          _health;

    private MMDevice?                             _device;
    private NAudio.CoreAudioApi.WasapiCapture?    _capture;
    private StreamingLinearResampler?             _resampler;
    private float[]                               _floatBuf = Array.Empty<float>();

    public event Action<double, byte[]>? DataAvailable;

    /// <summary>If set, called with the device.Id after the capture device is resolved inside
    /// Start(). Used by the audio service to persist the chosen endpoint.</summary>
    public Action<string>? OnDeviceResolved { get; set; }

    public WasapiCapture(
        PcmFormat format,
        Func<string> deviceId,
        ILogger<WasapiCapture> logger,
        IAudioProcessor? processor = null,
        CaptureHealthState? health = null)
    {
        _format   = format;
        _deviceId = deviceId;
        _logger   = logger;
        _processor = processor;
        _health    = health;
    }

    /// <summary>
    /// Throws if enumeration fails, unlike WasapiDeviceProvider, which returns an empty list.
    /// </summary>
    public static IReadOnlyList<(string Id, string Name)> ListDevices()
    {
        var enumerator = new MMDeviceEnumerator();
        return enumerator
            .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(d => (d.ID, d.FriendlyName))
            .ToList();
    }

    public void Start()
    {
        // The resampler is cleared so a restart on a different device cannot reuse state built for
        // the old rate.
        _resampler = null;
        // A restart first unhooks and releases the previous capture and device.
        Dispose();
        var enumerator = new MMDeviceEnumerator();
        var deviceId = _deviceId();
        // A null id selects the default communications capture endpoint.
        _device = deviceId is not null
            ? enumerator.GetDevice(deviceId)
            : enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);

        _capture = new NAudio.CoreAudioApi.WasapiCapture(_device);
        _logger.LogInformation("Capturing from WASAPI device: {Device} ({Rate} Hz, {Ch} ch, {Enc} {Bits}-bit)",
            _device.FriendlyName, _capture.WaveFormat.SampleRate, _capture.WaveFormat.Channels,
            _capture.WaveFormat.Encoding, _capture.WaveFormat.BitsPerSample);

        // Auto-lock: report the resolved endpoint so it gets persisted, pinning the
        // mapping once rather than re-resolving "default" on every (re)start.
        if (deviceId is null && OnDeviceResolved is not null)
        {
            _logger.LogInformation(
                "Locking resolved capture device id for future starts: {Id} ({Name})",
                _device.ID, _device.FriendlyName);
            // A failing persistence callback is logged and does not stop capture from starting.
            try { OnDeviceResolved(_device.ID); }
            catch (Exception ex) { _logger.LogWarning(ex, "OnDeviceResolved callback threw."); }
        }

        _capture.DataAvailable    += OnData;
        _capture.RecordingStopped += OnStopped;
        // Health state is reset before recording starts so no stale counters mix with the new
        // session.
        _health?.Reset();
        _capture.StartRecording();
    }

    public void Stop() => _capture?.StopRecording();

    /// <summary>
    /// Normalize N-channel PCM float input down to stereo.
    /// Arbitrary input format → stereo: copies first 2 channels or duplicates mono.
    /// </summary>
    private static float[] NormalizeToStereo(Span<float> input, int inCh)
    {
        // Trailing samples that do not fill a whole frame are dropped; a mono input is duplicated
        // to both channels.
        int frames = input.Length / inCh;
        var output = new float[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            output[i * 2] = input[i * inCh];
            output[i * 2 + 1] = inCh > 1 ? input[i * inCh + 1] : input[i * inCh];
        }
        return output;
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
            _logger.LogError(e.Exception, "WASAPI capture stopped with error.");
        else
            _logger.LogInformation("WASAPI capture stopped.");
    }

    /// <summary>
    /// Handlers are detached before disposal so no callbacks reach a disposed instance.
    /// </summary>
    public void Dispose()
    {
        if (_capture is not null)
        {
            _capture.DataAvailable    -= OnData;
            _capture.RecordingStopped -= OnStopped;
            _capture.Dispose();
        }
        _device?.Dispose();
    }
}
