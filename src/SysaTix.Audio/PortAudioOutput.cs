/*
 * Plays 16-bit PCM through a PortAudio output stream by queueing caller-supplied chunks that the
 * PortAudio callback drains. Enqueue applies the gain set through LevelDb, and the callback copies
 * queued bytes into the device buffer, carrying a partly used chunk over to the next callback and
 * padding any shortfall with silence. Start must run before Enqueue, since chunks are dropped
 * while no stream exists, and Stop discards whatever is still queued.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using PortAudioSharp;
using SysaTix.Core.Models;

namespace SysaTix.Audio;

/// <summary>
/// PortAudio output (ASIO / WDM-KS / DirectSound).
/// </summary>
public sealed class PortAudioOutput : IAudioOutput
{
    /// <summary>
    /// 480 frames per callback; at 48 kHz that is 10 ms.
    /// </summary>
    private const int FramesPerBuffer = 480; // 10 ms

    private readonly PcmFormat                _format;
    private readonly ILogger<PortAudioOutput> _logger;

    // Residual per-frame pump state.
    private readonly ConcurrentQueue<byte[]> _queue = new();
    private byte[]? _residual;
    private int     _residualOffset;

    private PortAudioSharp.Stream?      _stream;
    private PortAudioSharp.Stream.Callback? _callback;
    private float _gainLinear = 1f;
    /// <summary>
    /// Zero dB maps straight to unity gain; otherwise gain is 10^(dB/20), so -6 gives about 0.501
    /// and +6 about 1.995.
    /// </summary>
    public float LevelDb { set => _gainLinear = value == 0 ? 1f : MathF.Pow(10f, value / 20f); }

    public PortAudioOutput(PcmFormat format, ILogger<PortAudioOutput> logger)
    {
        _format = format;
        _logger = logger;
        PortAudioRuntime.EnsureInitialized();
    }

    public void Start(string? deviceId)
    {
        // A second Start while a stream exists does nothing, so switching device needs Stop first.
        if (_stream is not null) return;

        int deviceIndex = ResolveDeviceIndex(deviceId);
        var devInfo = PortAudio.GetDeviceInfo(deviceIndex);

        _logger.LogInformation("PortAudio output → {Device} (index {Index})", devInfo.name, deviceIndex);

        var outParams = new StreamParameters
        {
            device                     = deviceIndex,
            channelCount               = _format.Channels,
            sampleFormat               = SampleFormat.Int16,
            suggestedLatency           = devInfo.defaultLowOutputLatency,
            hostApiSpecificStreamInfo  = IntPtr.Zero,
        };

        // The delegate is kept in a field so it stays referenced while the native stream may call
        // it.
        _callback = OnCallback;
        _stream = new PortAudioSharp.Stream(
            null,
            outParams,
            _format.SampleRate,
            FramesPerBuffer,
            StreamFlags.NoFlag,
            _callback,
            IntPtr.Zero);

        _stream.Start();
    }

    public void Stop()
    {
        try { _stream?.Stop(); } catch { }
        try { _stream?.Dispose(); } catch { }
        _stream = null;
        _callback = null;
        // Clearing the queue and the residual means a later Start plays nothing left from the
        // previous run.
        while (_queue.TryDequeue(out _)) { }
        _residual = null;
        _residualOffset = 0;
    }

    public void Enqueue(byte[] pcm)
    {
        if (_stream is null) return;

        // At unity gain the caller's array is queued itself rather than copied.
        if (_gainLinear == 1f) { _queue.Enqueue(pcm); return; }
        var scaled = new byte[pcm.Length];
        for (int i = 0; i + 1 < pcm.Length; i += 2)
        {
            // Each byte pair is read as a little-endian signed sample, scaled and clamped, so
            // 20000 at gain 2 becomes 32767 instead of wrapping.
            int s = (short)(pcm[i] | (pcm[i + 1] << 8));
            s = (int)Math.Clamp(s * _gainLinear, short.MinValue, short.MaxValue);
            scaled[i]     = (byte)(s & 0xFF);
            scaled[i + 1] = (byte)((s >> 8) & 0xFF);
        }
        _queue.Enqueue(scaled);
    }

    private StreamCallbackResult OnCallback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData)
    {
        // For 480 stereo frames this is 480 × 2 × 2 = 1920 bytes.
        int bytesNeeded = (int)frameCount * _format.Channels * sizeof(Int16);
        int written = 0;

        while (written < bytesNeeded)
        {
            // A chunk only partly copied last time is resumed at _residualOffset before another is
            // dequeued.
            if (_residual is null || _residualOffset >= _residual.Length)
            {
                if (!_queue.TryDequeue(out var next)) break;
                _residual = next;
                _residualOffset = 0;
            }

            int toCopy = Math.Min(_residual.Length - _residualOffset, bytesNeeded - written);
            Marshal.Copy(_residual, _residualOffset, IntPtr.Add(output, written), toCopy);
            _residualOffset += toCopy;
            written += toCopy;
        }

        // When the queue runs dry the rest of the buffer is zeroed, so the device plays silence.
        if (written < bytesNeeded)
        {
            var silence = new byte[bytesNeeded - written];
            Marshal.Copy(silence, 0, IntPtr.Add(output, written), silence.Length);
        }

        return StreamCallbackResult.Continue;
    }

    public void Dispose() => Stop();

    private static int ResolveDeviceIndex(string? id)
    {
        // An id such as "pa:3" selects index 3 if that device exists; null, other prefixes,
        // unparsable or out-of-range numbers fall back to the default output device.
        if (!string.IsNullOrWhiteSpace(id) && id.StartsWith("pa:") &&
            int.TryParse(id.AsSpan(3), out var idx) &&
            idx >= 0 && idx < PortAudio.DeviceCount)
        {
            return idx;
        }

        return PortAudio.DefaultOutputDevice;
    }
}

internal static class PortAudioRuntime
{
    private static int _initialized;

    public static void EnsureInitialized()
    {
        // Only the first caller gets past the exchange, even with concurrent constructors, so
        // initialization and the process-exit Terminate handler each happen once.
        if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
        PortAudio.Initialize();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { PortAudio.Terminate(); } catch { } };
    }
}
