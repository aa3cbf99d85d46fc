/*
 * Opens a PortAudio input stream on Start and forwards each callback's block of 16-bit samples to
 * DataAvailable as a new byte array, stamped with UTC seconds since the Unix epoch. The device id
 * is read from the provider on each Start. Start does nothing while a stream exists. Stop stops
 * and disposes the stream and clears it, so a later Start can open a fresh one.
 */
using System.Runtime.InteropServices;
using SysaTix.Core.Models;
using Microsoft.Extensions.Logging;
using PortAudioSharp;

namespace SysaTix.Audio;

/// <summary>
/// Real-time capture from a PortAudio input device.
/// 16-bit signed little-endian at the supplied sample rate and channel count,
/// 480-frame blocksize.
///
/// Device selection:
///   ids of the form "pa:N" use PortAudio device index N.
///   any other string falls back to <see cref="PortAudio.DefaultInputDevice"/>.
/// </summary>
public sealed class PortAudioCapture : IAudioSource, IDisposable
{
  private readonly PcmFormat _format;
  private readonly Func<string> _deviceIdProvider;
  private readonly ILogger<PortAudioCapture> _logger;

  private PortAudioSharp.Stream? _stream;
  /// <summary>
  /// Keeps the callback delegate referenced from this object for as long as the native stream may
  /// invoke it; Stop drops it together with the stream.
  /// </summary>
  private PortAudioSharp.Stream.Callback? _callback;

  // 480 frames ≈ 10 ms @ 48 kHz.
  private const int FramesPerBuffer = 480;

  public event Action<double, byte[]>? DataAvailable;

  public PortAudioCapture(PcmFormat format, Func<string> deviceIdProvider, ILogger<PortAudioCapture> logger)
  {
    _format = format;
    _deviceIdProvider = deviceIdProvider;
    _logger = logger;
    PortAudioRuntime.EnsureInitialized();
  }

  public void Start()
  {
    if (_stream != null) return;

    int deviceIndex = ResolveDeviceIndex(_deviceIdProvider());
    var info = PortAudio.GetDeviceInfo(deviceIndex);
    _logger.LogInformation("PortAudio capture → {Device} (index {Index})", info.name, deviceIndex);

    var p = new StreamParameters
    {
      device = deviceIndex,
      channelCount = _format.Channels,
      sampleFormat = SampleFormat.Int16,
      suggestedLatency = info.defaultLowInputLatency,
      hostApiSpecificStreamInfo = IntPtr.Zero
    };

    _callback = OnCallback;
    _stream = new PortAudioSharp.Stream(p, null, _format.SampleRate, FramesPerBuffer, StreamFlags.NoFlag, _callback, IntPtr.Zero);
    _stream.Start();
  }

  private StreamCallbackResult OnCallback(nint input, nint output, uint frameCount, ref StreamCallbackTimeInfo timeInfo,
    StreamCallbackFlags statusFlags, nint userData)
  {
    if (input == IntPtr.Zero || frameCount == 0) return StreamCallbackResult.Continue;
    try
    {
      // Two bytes per sample, so 480 frames of stereo become 480 × 2 × 2 = 1920 bytes.
      int byteLen = (int)frameCount * _format.Channels * 2; // 16-bit
      var buf = new byte[byteLen];
      Marshal.Copy(input, buf, 0, byteLen);
      // Wall-clock time at callback entry, not the stream timing passed in timeInfo.
      double now = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
      DataAvailable?.Invoke(now, buf);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "PortAudio capture callback threw");
      // A throwing subscriber ends the stream, but _stream stays set, so Start does nothing until
      // Stop has run.
      return StreamCallbackResult.Abort;
    }
    return StreamCallbackResult.Continue;
  }

  public void Stop()
  {
    try { _stream?.Stop(); } catch { }
    try { _stream?.Dispose(); } catch { }
    _stream = null;
    _callback = null;
  }

  public void Dispose() => Stop();

  private static int ResolveDeviceIndex(string id)
  {
    const string prefix = "pa:";
    // "pa:3" with at least four devices gives 3. "pa:x", "pa:-1", an out-of-range index or a blank
    // id fall back to the default input device.
    if (!string.IsNullOrWhiteSpace(id) && id.StartsWith(prefix, StringComparison.Ordinal) &&
        int.TryParse(id.AsSpan(prefix.Length), out int idx) &&
        idx >= 0 && idx < PortAudio.DeviceCount)
    {
      return idx;
    }
    return PortAudio.DefaultInputDevice;
  }
}
