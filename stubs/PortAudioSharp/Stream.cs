// Stand-in for the PortAudio device library (PortAudioSharp): a stream on one of the simulated
// devices. Start runs a thread that calls the callback every framesPerBuffer frames at real-time
// pace, handing an input stream a low 440 Hz tone and discarding what an output stream fills.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PortAudioSharp;

public sealed class Stream : IDisposable
{
    public delegate StreamCallbackResult Callback(IntPtr input, IntPtr output, uint frameCount,
        ref StreamCallbackTimeInfo timeInfo, StreamCallbackFlags statusFlags, IntPtr userData);

    private const double ToneHz = 440, ToneAmplitude = 0.1 * short.MaxValue; // -20 dBFS

    private readonly bool _isInput;
    private readonly int _channels;
    private readonly double _sampleRate;
    private readonly uint _frames;
    private readonly Callback _callback;
    private readonly IntPtr _userData;
    private Thread? _thread;
    private volatile bool _running;
    private long _toneFrame;

    /// <summary>
    /// The stub accepts streamFlags and each parameter's sampleFormat, suggestedLatency and
    /// host-API pointer but ignores them and always hands 16-bit samples, whereas PortAudio opens
    /// the device with the requested format and latency.
    /// </summary>
    public Stream(StreamParameters? inParams, StreamParameters? outParams, double sampleRate, uint framesPerBuffer,
        StreamFlags streamFlags, Callback callback, IntPtr userData)
    {
        var p = inParams ?? outParams ?? throw new ArgumentException("A stream needs input or output parameters.");
        _isInput = inParams is not null;
        var info = PortAudio.GetDeviceInfo(p.device);
        if ((_isInput ? info.maxInputChannels : info.maxOutputChannels) < p.channelCount)
            throw new ArgumentException($"Device {p.device} has no {p.channelCount}-channel {(_isInput ? "input" : "output")}.");
        _channels = p.channelCount;
        _sampleRate = sampleRate;
        _frames = framesPerBuffer;
        _callback = callback;
        _userData = userData;
    }

    public void Start()
    {
        if (_running) return;
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "portaudio-standin" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
        _thread = null;
    }

    public void Dispose() => Stop();

    private void Run()
    {
        int samples = (int)_frames * _channels;
        var pcm = new short[samples];
        IntPtr buf = Marshal.AllocHGlobal(samples * sizeof(short));
        try
        {
            var sw = Stopwatch.StartNew();
            double period = _frames / _sampleRate;
            for (long n = 1; _running; n++)
            {
                // Deadlines count from the start, so a late wake-up does not slow the stream down.
                var wait = TimeSpan.FromSeconds(n * period) - sw.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                if (!_running) break;

                if (_isInput)
                {
                    for (int f = 0; f < _frames; f++, _toneFrame++)
                    {
                        var s = (short)(ToneAmplitude * Math.Sin(2 * Math.PI * ToneHz * _toneFrame / _sampleRate));
                        for (int c = 0; c < _channels; c++) pcm[f * _channels + c] = s;
                    }
                    Marshal.Copy(pcm, 0, buf, samples);
                }

                // Time info is always empty and status flags always zero here, unlike PortAudio,
                // which fills in stream timestamps and reports input and output underflow or
                // overflow.
                var timeInfo = new StreamCallbackTimeInfo();
                var result = _isInput
                    ? _callback(buf, IntPtr.Zero, _frames, ref timeInfo, default, _userData)
                    : _callback(IntPtr.Zero, buf, _frames, ref timeInfo, default, _userData);
                if (result != StreamCallbackResult.Continue) break;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }
}
