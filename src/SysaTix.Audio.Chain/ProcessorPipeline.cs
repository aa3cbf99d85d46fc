/*
 * Moves interleaved samples from an input ring buffer through one AudioProcessor into an output
 * ring buffer on a dedicated background thread. A producer fills the input ring and calls
 * NotifyDataAvailable to wake the loop. Start and Stop toggle a volatile flag that the loop polls.
 * Dispose stops the thread before releasing the processor and the wait event.
 */
using System.Threading;

namespace SysaTix.Audio.Chain;

public sealed class ProcessorPipeline : IDisposable
{
    private readonly RingBuffer<float> _input;
    private readonly RingBuffer<float> _output;
    private readonly AudioProcessor _processor;
    private readonly float[] _processBuffer;
    private readonly ManualResetEventSlim _dataReady = new(false);

    private const int MinBlockSamples = 128;
    private const int MaxBlockSamples = 4096;

    private volatile bool _running;
    private Thread? _thread;

    public IAudioProcessor Processor => _processor;

    public ProcessorPipeline(RingBuffer<float> inputRingBuffer, RingBuffer<float> outputRingBuffer, ProcessorSettings settings)
    {
        _input = inputRingBuffer;
        _output = outputRingBuffer;
        _processor = new AudioProcessor(settings);
        // Sized to the largest block the loop reads, matching the processor's 4096-sample internal
        // buffers.
        _processBuffer = new float[MaxBlockSamples];
    }

    public void NotifyDataAvailable() => _dataReady.Set();

    public void Start()
    {
        if (_running) return;
        _running = true;
        _thread = new Thread(ProcessingLoop)
        {
            Priority = ThreadPriority.AboveNormal,
            Name = "AudioProcessorThread",
            IsBackground = true
        };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        _dataReady.Set();
        _thread?.Join(TimeSpan.FromSeconds(2));
        _thread = null;
    }

    private void ProcessingLoop()
    {
        while (_running)
        {
            int available = _input.AvailableRead;
            // Under 128 samples (64 stereo frames) the loop waits; the 5 ms timeout makes it
            // recheck even without a signal.
            if (available < MinBlockSamples)
            {
                _dataReady.Reset();
                _dataReady.Wait(5);
                continue;
            }

            int toRead = Math.Min(available, MaxBlockSamples);
            // For example 4097 available becomes 4096, and 131 becomes 130, so each block holds
            // whole frames.
            toRead = toRead - (toRead % AudioConstants.Channels);  // stereo-aligned

            int n = _input.Read(_processBuffer.AsSpan(0, toRead));
            if (n == 0) continue;

            _processor.Process(_processBuffer.AsSpan(0, n));
            _output.Write(_processBuffer.AsSpan(0, n));
        }
    }

    public void Dispose()
    {
        Stop();
        _processor.Dispose();
        _dataReady.Dispose();
    }
}
