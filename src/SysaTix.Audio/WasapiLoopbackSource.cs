using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SysaTix.Audio.Dsp;
using SysaTix.Core.Models;

namespace SysaTix.Audio;

/// <summary>
/// WASAPI loopback capture from any render (playback) device.
/// Captures system audio as it is being played.
/// </summary>
public sealed partial class WasapiLoopbackSource : IAudioSource
{
    private readonly PcmFormat                        _format;
    private readonly Func<string>                     _deviceId;
    private readonly ILogger<WasapiLoopbackSource>    _logger;
    private readonly CaptureHealthState?              _health;

    private MMDevice?                                 _device;
    private NAudio.Wave.WasapiLoopbackCapture?        _capture;
    private StreamingLinearResampler?                 _resampler;

    public event Action<double, byte[]>? DataAvailable;

    /// <summary>If set, called with the device.Id after the render device is resolved
    /// inside Start() (e.g. when falling back to the default endpoint).
    /// Used by the audio service to persist a concrete mapping.</summary>
    public Action<string>? OnDeviceResolved { get; set; }

    public WasapiLoopbackSource(PcmFormat format, Func<string> deviceId, ILogger<WasapiLoopbackSource> logger,
        CaptureHealthState? health = null)
    {
        _format   = format;
        _deviceId = deviceId;
        _logger   = logger;
        _health   = health;
    }

    /// <summary>Enumerate active render devices: (Id, FriendlyName) pairs.</summary>
    public static IReadOnlyList<(string Id, string Name)> ListDevices()
    {
        var enumerator = new MMDeviceEnumerator();
        return enumerator
            .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .Select(d => (d.ID, d.FriendlyName))
            .ToList();
    }

    public void Start()
    {
        // Cleared so a restart cannot carry resampler state from a device with a different mix
        // format.
        _resampler = null;
        // A restart first unhooks and releases the previous capture and device.
        Dispose();
        var enumerator = new MMDeviceEnumerator();
        var deviceId = _deviceId();
        // Without an id, the default multimedia render endpoint is looped back, not the
        // communications one.
        _device = deviceId is not null
            ? enumerator.GetDevice(deviceId)
            : enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

        _logger.LogInformation("Loopback capture from render device: {Device}", _device.FriendlyName);

        // Auto-lock: report the resolved endpoint so it gets persisted, pinning the
        // mapping once rather than re-resolving "default" on every (re)start.
        if (deviceId is null && OnDeviceResolved is not null)
        {
            _logger.LogInformation(
                "Locking resolved loopback device id for future starts: {Id} ({Name})",
                _device.ID, _device.FriendlyName);
            // A throwing persistence callback is logged and capture still proceeds.
            try { OnDeviceResolved(_device.ID); }
            catch (Exception ex) { _logger.LogWarning(ex, "OnDeviceResolved callback threw."); }
        }

        // The capture is created after device resolution and reporting, so a failing callback does
        // not stop the capture from being created.
        _capture = new NAudio.Wave.WasapiLoopbackCapture(_device);

        _capture.DataAvailable    += OnData;
        _capture.RecordingStopped += OnStopped;
        _health?.Reset();
        _capture.StartRecording();
    }

    public void Stop() => _capture?.StopRecording();

    /// <summary>
    /// Channels beyond the first two are dropped and mono is duplicated; a partial trailing frame
    /// is ignored.
    /// </summary>
    private static float[] NormalizeToStereo(Span<float> input, int inCh)
    {
        int frames = input.Length / inCh;
        var output = new float[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            output[i * 2]     = input[i * inCh];
            output[i * 2 + 1] = inCh > 1 ? input[i * inCh + 1] : input[i * inCh];
        }
        return output;
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
            _logger.LogError(e.Exception, "Loopback capture stopped with error.");
        else
            _logger.LogInformation("Loopback capture stopped.");
    }

    /// <summary>
    /// Handlers are removed before disposing so late events do not arrive after teardown.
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
