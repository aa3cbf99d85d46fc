/*
 * Runs each interleaved stereo block in place through a fixed chain: declipper, 30 Hz high-pass,
 * drive trim, AGC, optional multiband compression, stereo enhancer, limiter, output gain, then
 * loudness metering. Settings live in one volatile reference. The Settings setter swaps that
 * reference and pushes the new values into the stages. The band layout is fixed in the
 * constructor, so later settings can retune compressors but cannot re-split bands. A monitor event
 * can receive a copy of the block at one chosen point in the chain.
 */
using SysaTix.Audio.Dsp;

namespace SysaTix.Audio.Chain;

public sealed class AudioProcessor : IAudioProcessor, IDisposable
{
    /// <summary>
    /// Volatile so Process sees a reference swapped by the Settings setter; Process copies it to a
    /// local so a whole block uses one settings object.
    /// </summary>
    private volatile ProcessorSettings _settings;
    private readonly DeClipper _deClipper;
    private readonly BiquadFilter _highPass;
    private readonly AutoGainControl _agc;
    private readonly CrossoverBank _crossover;
    private readonly Compressor[] _bandCompressors;
    private readonly StereoEnhancer _enhancer;
    private readonly LookaheadLimiter _limiter;
    private readonly LoudnessMeter _meter;
    private readonly float[] _scratchInput;
    private readonly float[][] _bandBuffers;
    private readonly float[] _bandGrSnapshot;
    private readonly bool[] _bandGatedSnapshot;
    private readonly int _bandCount;

    public int SampleRate => AudioConstants.SampleRate;
    public int Channels => AudioConstants.Channels;
    public float IntegratedLufs => _meter.IntegratedLufs;
    public float ShortTermLufs => _meter.ShortTermLufs;
    public float MomentaryLufs => _meter.MomentaryLufs;
    public float TruePeakDbFs => _meter.TruePeakDbFs;
    public float GainReductionDb => _limiter.GainReductionDb;
    public float AgcGainDb => _agc.CurrentGainDb;
    public bool AgcGated => _agc.IsGated;

    public int ClipsRepaired => _deClipper.ClipsRepaired;
    public int ClipsAbandoned => _deClipper.ClipsAbandoned;

    /// <summary>
    /// Refills and returns the same array on every get, so an array held by a caller is overwritten
    /// by the next read.
    /// </summary>
    public float[] BandGainReductionDb
    {
        get
        {
            for (int b = 0; b < _bandCount; b++)
                _bandGrSnapshot[b] = _bandCompressors[b].GainReductionDb;
            return _bandGrSnapshot;
        }
    }

    public bool[] BandGated
    {
        get
        {
            for (int b = 0; b < _bandCount; b++)
                _bandGatedSnapshot[b] = _bandCompressors[b].IsGated;
            return _bandGatedSnapshot;
        }
    }

    public ProcessorSettings Settings
    {
        get => _settings;
        set
        {
            // Stage parameters are pushed by ApplySettings, while flags such as DeclipperEnabled,
            // MultibandEnabled and the drive and ceiling gains are read from this reference in
            // each Process call.
            _settings = value;
            ApplySettings(value);
        }
    }

    public MonitorTapPoint TapPoint { get; set; } = MonitorTapPoint.PreLimiter;

    public AudioProcessor(ProcessorSettings settings)
    {
        _settings = settings;

        int sr = AudioConstants.SampleRate;
        // Scratch and band buffers hold at most 4096 samples, so with multiband on a block must
        // not be longer; ProcessorPipeline caps its blocks at the same 4096.
        int blockSize = 4096;

        _deClipper = new DeClipper(AudioConstants.Channels);
        _highPass = new BiquadFilter();
        _highPass.SetButterworthHighPass(30d, sr);
        _agc = new AutoGainControl(settings.Agc, sr);

        // A null or empty band list falls back to the four default bands.
        BandSettings[] bands = settings.Bands is { Length: > 0 } ? settings.Bands : BandSettings.Defaults();
        // Build the crossover from the distinct, positive upper edges.
        double[] crossovers = bands
            .Select(b => b.CrossoverHighHz)
            .Where(f => f > 0)
            .Distinct()
            .OrderBy(f => f)
            .ToArray();

        // Zero or negative upper edges are dropped and duplicate edges are merged, so the defaults
        // give edges 200, 2000 and 8000 Hz.
        _crossover = new CrossoverBank(crossovers, sr);
        // The band count comes from the crossover bank, not from the length of the band list.
        _bandCount = _crossover.NumBands;
        _bandCompressors = new Compressor[_bandCount];
        for (int b = 0; b < _bandCount; b++)
        {
            // Compressor b takes bands[b] by array position while the edges are sorted by
            // frequency, so the two only line up when the list is in ascending edge order; bands
            // past the end of the list get default compressor settings.
            CompressorSettings cs = b < bands.Length ? bands[b].Compressor : new CompressorSettings();
            _bandCompressors[b] = new Compressor(cs, sr);
        }

        _enhancer = new StereoEnhancer(settings.StereoEnhancer, sr);
        _limiter = new LookaheadLimiter(
            settings.LimiterThresholdDb, settings.LimiterLookaheadMs, settings.LimiterReleaseMs, sr);
        _meter = new LoudnessMeter(sr);

        _scratchInput = new float[blockSize];
        _bandBuffers = new float[_bandCount][];
        for (int b = 0; b < _bandCount; b++) _bandBuffers[b] = new float[blockSize];

        _bandGrSnapshot = new float[_bandCount];
        _bandGatedSnapshot = new bool[_bandCount];
    }

    public event Action<ReadOnlyMemory<float>>? MonitorTap;

    /// <summary>
    /// Gates the declipper per block; when null, the declipper runs whenever
    /// it is enabled in the settings.
    /// </summary>
    public Func<bool>? DeclipperAllowed { get; set; }

    public void Process(Span<float> buffer)
    {
        ProcessorSettings settings = _settings;
        // Each TapIf call fires only when its point equals TapPoint, so at most one of the four
        // raises the event per block.
        TapIf(MonitorTapPoint.RawInput, buffer);

        // 1. De-clip first.
        if (settings.DeclipperEnabled && (DeclipperAllowed?.Invoke() ?? true))
            _deClipper.Process(buffer);

        // 2. 30 Hz DC / rumble filter
        for (int i = 0; i < buffer.Length; i += AudioConstants.Channels)
        {
            // Samples alternate left and right, so stepping by two and passing channel 0 and 1
            // feeds each channel separately; the buffer length must be even.
            buffer[i] = _highPass.Process(buffer[i], 0);
            buffer[i + 1] = _highPass.Process(buffer[i + 1], 1);
        }

        // 3. Manual drive trim *before* AGC so AGC sees the boosted signal.
        if (settings.AgcDriveDb != 0f)
        {
            // A drive of 6 dB multiplies every sample by about 1.995.
            float gain = DbToLinear(settings.AgcDriveDb);
            for (int i = 0; i < buffer.Length; i++) buffer[i] *= gain;
        }

        // 4. AGC
        if (settings.AgcEnabled)
            _agc.Process(buffer);

        TapIf(MonitorTapPoint.PostAgc, buffer);

        // 5. Multiband compression
        if (settings.MultibandEnabled && _bandCount > 1)
        {
            // Save input into scratch for the multiband split source
            buffer.CopyTo(_scratchInput.AsSpan(0, buffer.Length));

            // Crossover-split into bands
            _crossover.Split(_scratchInput.AsSpan(0, buffer.Length), _bandBuffers);

            // Compress each band independently
            for (int b = 0; b < _bandCount; b++)
                _bandCompressors[b].Process(_bandBuffers[b].AsSpan(0, buffer.Length));

            // Sum back into buffer
            _crossover.Sum(_bandBuffers, buffer, buffer.Length);
        }
        else if (settings.MultibandEnabled && _bandCount == 1)
        {
            // Single-band fallback
            _bandCompressors[0].Process(buffer);
        }

        // 6. Stereo enhancer
        _enhancer.Process(buffer);

        // PreLimiter, the default point, includes multiband and stereo processing but no limiting
        // or output gain.
        TapIf(MonitorTapPoint.PreLimiter, buffer);

        // 7. Lookahead safety limiter
        if (settings.LimiterEnabled)
            _limiter.Process(buffer);

        // 8. Output ceiling
        if (settings.OutputCeilingDb != 0f)
        {
            // OutputCeilingDb is applied as a plain gain after the limiter, not as a clamp: the
            // default -1 dB scales every sample by about 0.891.
            float gain = DbToLinear(settings.OutputCeilingDb);
            for (int i = 0; i < buffer.Length; i++) buffer[i] *= gain;
        }

        // Final is tapped just before metering, so it is exactly what the meter analyzes and what
        // leaves Process.
        TapIf(MonitorTapPoint.Final, buffer);

        // 9. Loudness metering (read-only)
        _meter.Analyze(buffer);
    }

    /// <summary>
    /// Copies into a new array on each firing so the handler keeps data that later stages will not
    /// alter; the event is read into a local before the null check.
    /// </summary>
    private void TapIf(MonitorTapPoint here, ReadOnlySpan<float> buffer)
    {
        var tap = MonitorTap;
        if (tap is null || here != TapPoint) return;
        float[] copy = new float[buffer.Length];
        buffer.CopyTo(copy);
        tap(copy);
    }

    /// <summary>
    /// Declipper, high-pass and meter take nothing from settings here, and most enable flags are
    /// read per block in Process instead.
    /// </summary>
    private void ApplySettings(ProcessorSettings s)
    {
        _agc.UpdateSettings(s.Agc);
        _agc.Enabled = s.AgcEnabled;

        // Only as many compressors as both sides have are updated; a null band list has none. Band
        // count and crossover edges are fixed at construction, so changed edges take no effect.
        for (int b = 0; b < _bandCount && b < s.Bands?.Length; b++)
            _bandCompressors[b].UpdateSettings(s.Bands[b].Compressor);

        _enhancer.UpdateSettings(s.StereoEnhancer);
        _limiter.ThresholdDb = s.LimiterThresholdDb;
        _limiter.SetLookahead(s.LimiterLookaheadMs);
        _limiter.SetRelease(s.LimiterReleaseMs);
    }

    public void Dispose()
    {
        // No unmanaged resources.
    }

    /// <summary>
    /// For example -6 dB gives 10^(-0.3), about 0.501; the drive and ceiling steps skip 0 dB, where
    /// the factor would be 1.
    /// </summary>
    private static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);
}

/// <summary>
/// Only CrossoverHighHz feeds the crossover in AudioProcessor, and 0 marks the top band, which has
/// no upper edge.
/// </summary>
public sealed class BandSettings
{
    public CompressorSettings Compressor { get; set; } = new();
    public double CrossoverLowHz { get; set; }
    public double CrossoverHighHz { get; set; }

    public static BandSettings[] Defaults() =>
    [
        new()
        {
            CrossoverLowHz = 0,        CrossoverHighHz = 200,
            Compressor = new CompressorSettings { ThresholdDb = -24, Ratio = 3, AttackMs = 50, ReleaseMs = 200, MakeupGainDb = 2 }
        },
        new()
        {
            CrossoverLowHz = 200,      CrossoverHighHz = 2000,
            Compressor = new CompressorSettings { ThresholdDb = -20, Ratio = 3, AttackMs = 20, ReleaseMs = 150, MakeupGainDb = 1 }
        },
        new()
        {
            CrossoverLowHz = 2000,     CrossoverHighHz = 8000,
            Compressor = new CompressorSettings { ThresholdDb = -20, Ratio = 3, AttackMs = 10, ReleaseMs = 100, MakeupGainDb = 1 }
        },
        new()
        {
            CrossoverLowHz = 8000,     CrossoverHighHz = 0,
            Compressor = new CompressorSettings { ThresholdDb = -18, Ratio = 2, AttackMs = 5, ReleaseMs = 80, MakeupGainDb = 0 }
        },
    ];
}
