using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace SysaTix.Desktop.Services;

/// <summary>
/// Plays the engine's live stream by writing each received WebSocket message as raw PCM into a
/// buffered NAudio output.
/// </summary>
public sealed class MonitorListener : IDisposable
{
    private const int SampleRate = 48000;
    private const int Channels = 2;

    private readonly string _token;
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private WaveOutEvent? _output;
    private BufferedWaveProvider? _buffer;
    private Task? _pump;

    /// <summary>
    /// Fires when the receive loop ends. A non-empty message carries the error that ended the
    /// stream; an empty string is raised whenever the loop finishes.
    /// </summary>
    public event Action<string>? Stopped;

    public bool IsListening => _ws?.State == WebSocketState.Open;

    /// <summary>
    /// When true, connects to the low-latency monitor endpoint instead of the normal one.
    /// </summary>
    public bool LowDelay { get; set; } = false;

    public MonitorListener(string token)
    {
        _token = token;
    }

    public async Task StartAsync()
    {
        // A second call while the socket is open is a no-op, so no second pump or output is
        // created.
        if (IsListening)
        {
            return;
        }

        // Output uses WaveOutEvent, so non-Windows hosts get a Stopped message instead of a start.
        if (!OperatingSystem.IsWindows())
        {
            Stopped?.Invoke("Listen is only available on Windows in this build.");
            return;
        }

        // A stream the engine closed, or a connect that failed, leaves its socket, token source and
        // output device behind; they are released before new ones are made.
        await StopAsync();

        _ws = new ClientWebSocket();
        if (!string.IsNullOrEmpty(_token))
        {
            _ws.Options.SetRequestHeader("X-Api-Token", _token);
        }

        _cts = new CancellationTokenSource();
        var path = LowDelay ? "/ws/monitor-lowdelay" : "/ws/monitor";
        var uri = new Uri("ws://localhost:5100" + path);
        await _ws.ConnectAsync(uri, _cts.Token);

        // Incoming bytes are taken as 48 kHz, 16-bit stereo PCM with no header. 750 ms holds 48000
        // × 2 × 2 × 0.75 = 144000 bytes; with discard on overflow, a late consumer loses audio
        // instead of growing latency.
        _buffer = new BufferedWaveProvider(new WaveFormat(SampleRate, 16, Channels))
        {
            BufferDuration = TimeSpan.FromMilliseconds(750),
            DiscardOnBufferOverflow = true
        };

        // Three 100 ms buffers between the buffered provider and the device.
        _output = new WaveOutEvent { DesiredLatency = 100, NumberOfBuffers = 3 };
        _output.Init(_buffer);
        _output.Play();

        _pump = Task.Run(PumpAsync);
    }

    private async Task PumpAsync()
    {
        var buf = new byte[16384];
        try
        {
            while (_ws is not null && _ws.State == WebSocketState.Open && _cts is not null && !_cts.IsCancellationRequested)
            {
                var seg = new ArraySegment<byte>(buf);
                var result = await _ws.ReceiveAsync(seg, _cts.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                if (result.Count > 0)
                {
                    _buffer?.AddSamples(buf, 0, result.Count);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal teardown via StopAsync.
        }
        catch (Exception ex)
        {
            Stopped?.Invoke(ex.Message);
        }
        finally
        {
            // Runs after an error message too, so subscribers see two events on a failure: the
            // error, then the empty string.
            Stopped?.Invoke("");
        }
    }

    public async Task StopAsync()
    {
        try
        {
            _cts?.Cancel();
        }
        catch
        {
        }

        try
        {
            if (_ws is not null && _ws.State == WebSocketState.Open)
            {
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "stop", CancellationToken.None);
            }
        }
        catch
        {
        }

        // Awaited before anything is disposed, so the loop never touches a disposed socket or token
        // source; its exceptions are swallowed because teardown must finish. It resumes off the UI
        // thread, so Dispose blocking that thread cannot deadlock on it.
        try { if (_pump is not null) { await _pump.ConfigureAwait(false); } } catch { }
        _pump = null;

        try { _output?.Stop(); } catch { }
        _output?.Dispose();
        _output = null;
        _buffer = null;

        _ws?.Dispose();
        _ws = null;
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose()
    {
        // Blocks the calling thread until teardown, including the pump, completes.
        StopAsync().GetAwaiter().GetResult();
    }
}
