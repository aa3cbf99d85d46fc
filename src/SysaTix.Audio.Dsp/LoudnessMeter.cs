namespace SysaTix.Audio.Dsp;

/// <summary>
/// EBU R128 / ITU-R BS.1770-4 loudness measurement.
/// Processes interleaved stereo float32 PCM using fixed 48 kHz K-weighting coefficients
/// and exposes Integrated LUFS, Short-term LUFS, Momentary LUFS, and True Peak dBFS.
/// Thread-safety: Analyze() may be called from a background thread; all public properties
/// are volatile float reads suitable for lock-free polling from the UI thread.
/// </summary>
public sealed class LoudnessMeter
{
    private readonly int _sampleRate;

    // ── Per-channel K-weighting filter pair ────────────────────────────────
    private readonly BiquadFilter[] _stage1 = new BiquadFilter[2];
    private readonly BiquadFilter[] _stage2 = new BiquadFilter[2];

    // ── Rolling windows ────────────────────────────────────────────────────
    // 400 ms for momentary (finest granularity per BS.1770 spec)
    private const double MomentaryWindowSec = 0.4;
    // 3 s for short-term
    private const double ShortTermWindowSec = 3.0;
    // 400 ms gate block size for integrated loudness (non-overlapping)
    private const double IntegrationGateSec = 0.4;

    // Ring buffers of mean-square block values
    private readonly double[] _momentaryBuf;
    private readonly double[] _shortTermBuf;

    // Running sums (index 0 holds the summed channels)
    private readonly double[] _momentaryRaw;
    private readonly double[] _shortTermRaw;

    private long _momentarySamples;
    private long _shortTermSamples;
    private readonly int _momentaryWindowSamples;
    private readonly int _shortTermWindowSamples;

    // Gate block accumulators: 400 ms non-overlapping blocks for integration gating
    private readonly int _gateBlockSamples;
    private double[] _currentGateBlock;
    private long _gateBlockSampleCount;

    // Gate list for integrated loudness
    private readonly Queue<double> _gatedBlocks = new();
    private const int MaxGatedBlocks = 4500; // ~30 minutes of 400 ms blocks, bounded memory

    // −70 LUFS absolute gate as a mean-square, for the gating blocks and the short-term values
    private static readonly double AbsoluteGateMs = Math.Pow(10.0, (-70.0 + 0.691) / 10.0);

    // Short-term values above the absolute gate, for the loudness range
    private readonly Queue<double> _shortTermValues = new();
    private const int MaxShortTermValues = 600; // ~30 minutes of 3 s values, bounded memory

    // Loudness Range: 10th–95th percentile gap of the short-term values (EBU Tech 3342)
    private volatile float _loudnessRange;
    public float IntegratedLufs => _integratedLufs;

    // ── Output values (volatile for lock-free UI polling) ─────────────────
    private volatile float _integratedLufs = float.NegativeInfinity;
    private volatile float _shortTermLufs = float.NegativeInfinity;
    private volatile float _momentaryLufs = float.NegativeInfinity;
    private volatile float _truePeakDbFs = float.NegativeInfinity;

    public LoudnessMeter(int sampleRate)
    {
        _sampleRate = sampleRate;

        // Initialise K-weighting filters with fixed 48 kHz coefficients
        for (var ch = 0; ch < 2; ch++)
        {
            _stage1[ch] = new BiquadFilter();
            _stage1[ch].SetCoefficients(
                b0: 1.53512485958697,
                b1: -2.69169618940638,
                b2: 1.19839281085285,
                a1: -1.69065929318241,
                a2: 0.73248077421585);

            _stage2[ch] = new BiquadFilter();
            _stage2[ch].SetCoefficients(
                b0: 1.0,
                b1: -2.0,
                b2: 1.0,
                a1: -1.99004745483398,
                a2: 0.99007225036621);
        }

        // Window lengths are whole samples truncated from seconds; at 48000 Hz this gives 19200
        // momentary, 144000 short-term and 19200 gate-block samples.
        _momentaryWindowSamples = (int)(MomentaryWindowSec * sampleRate);
        _shortTermWindowSamples = (int)(ShortTermWindowSec * sampleRate);
        _gateBlockSamples = (int)(IntegrationGateSec * sampleRate);

        // Ring buffers are sized in 0.4 s blocks, so 3 s gives ceil(7.5) = 8 entries.
        var momentaryBufLen = (int)Math.Ceiling(MomentaryWindowSec / IntegrationGateSec);   // 1 block
        var shortTermBufLen = (int)Math.Ceiling(ShortTermWindowSec / IntegrationGateSec);   // 7.5 blocks ≈ 8

        _momentaryBuf = new double[momentaryBufLen];
        _shortTermBuf = new double[shortTermBufLen];
        _momentaryRaw = new double[2];
        _shortTermRaw = new double[2];
        _currentGateBlock = new double[2];
    }

    public float ShortTermLufs => _shortTermLufs;
    public float MomentaryLufs => _momentaryLufs;
    public float TruePeakDbFs => _truePeakDbFs;
    public float LoudnessRange => _loudnessRange;

    /// <summary>
    /// Process an interleaved stereo float32 buffer.
    /// Call from an audio/background thread; safe for concurrent polling from UI.
    /// </summary>
    public void Analyze(ReadOnlySpan<float> interleavedStereo)
    {
        for (var i = 0; i < interleavedStereo.Length; i += 2)
        {
            var l = interleavedStereo[i];
            var r = interleavedStereo[i + 1];

            // ── K-weighting ────────────────────────────────────────────
            var lk = _stage2[0].Process(_stage1[0].Process(l, channel: 0), channel: 0);
            var rk = _stage2[1].Process(_stage1[1].Process(r, channel: 1), channel: 1);

            // ── True Peak (sample-peak approximation) ──────────────────
            // Uses the abs-value sample maximum without oversampling, so
            // inter-sample peaks are not captured.
            var absPeak = MathF.Max(MathF.Abs(l), MathF.Abs(r));
            // The 1e-9 floor keeps silence finite, giving at least -180 dBFS instead of negative
            // infinity.
            var peakDb = 20f * MathF.Log10(MathF.Max(absPeak, 1e-9f));
            // The peak only ever rises; it returns to negative infinity only through Reset.
            if (peakDb > _truePeakDbFs) _truePeakDbFs = peakDb;

            // ── Instantaneous mean-square ──────────────────────────────
            var instMs = lk * lk + rk * rk;
            _momentaryRaw[0] += instMs;
            _momentarySamples++;
            _shortTermRaw[0] += instMs;
            _shortTermSamples++;

            // Accumulate into current gate block
            _currentGateBlock[0] += instMs;
            _gateBlockSampleCount++;

            // When gate block is complete, compute its mean-square and push
            if (_gateBlockSampleCount >= _gateBlockSamples)
            {
                var blockMs = _currentGateBlock[0] / _gateBlockSamples;
                CommitGateBlock(blockMs);
                _currentGateBlock[0] = 0;
                _gateBlockSampleCount = 0;
            }

            // ── Commit momentary window ────────────────────────────────
            if (_momentarySamples >= _momentaryWindowSamples)
            {
                var msMomentary = _momentaryRaw[0] / _momentarySamples;
                // The -0.691 offset and the 1e-20 floor keep the log finite; a zero mean-square
                // reads as -200.691 LUFS.
                _momentaryLufs = (float)(-0.691 + 10.0 * Math.Log10(Math.Max(msMomentary, 1e-20)));
                _momentaryRaw[0] = 0;
                _momentarySamples = 0;
            }

            // ── Commit short-term window ───────────────────────────────
            if (_shortTermSamples >= _shortTermWindowSamples)
            {
                var msShortTerm = _shortTermRaw[0] / _shortTermSamples;
                _shortTermLufs = (float)(-0.691 + 10.0 * Math.Log10(Math.Max(msShortTerm, 1e-20)));
                // Values that reach the −70 LUFS absolute gate feed the loudness range.
                if (msShortTerm >= AbsoluteGateMs)
                {
                    if (_shortTermValues.Count >= MaxShortTermValues) _shortTermValues.Dequeue();
                    _shortTermValues.Enqueue(msShortTerm);
                }
                _shortTermRaw[0] = 0;
                _shortTermSamples = 0;
            }
        }
    }

    private void CommitGateBlock(double blockMeanSquare)
    {
        // Absolute gate: block must reach −70 LUFS to be eligible for:
        //   1) Relative gate threshold computation
        //   2) Integrated mean accumulation
        // Blocks below the −70 LUFS boundary are rejected.
        if (blockMeanSquare < AbsoluteGateMs)
            return; // below absolute gate — reject, no state mutation

        // Oldest blocks drop first once the cap is reached, so the integrated value covers at most
        // the latest 4500 blocks.
        if (_gatedBlocks.Count >= MaxGatedBlocks) _gatedBlocks.Dequeue();
        _gatedBlocks.Enqueue(blockMeanSquare);

        // Recompute integrated LUFS
        UpdateIntegrated();
    }

    private void UpdateIntegrated()
    {
        // With no block above the absolute gate, integrated stays at its previous value, negative
        // infinity after construction or Reset.
        if (_gatedBlocks.Count == 0) return;

        // Step 1: absolute gate mean (all eligible blocks already pass −70 LUFS)
        var avgAbove = _gatedBlocks.Average();
        var absGate = -0.691 + 10.0 * Math.Log10(Math.Max(avgAbove, 1e-20));

        // Step 2: relative gate (−10 dB below the absolute-gated loudness)
        var relativeGateMs = Math.Pow(10.0, (absGate - 10.0 + 0.691) / 10.0);
        var gated = _gatedBlocks.Where(b => b >= relativeGateMs).ToList();
        if (gated.Count == 0) return;

        var avgGated = gated.Average();
        _integratedLufs = (float)(-0.691 + 10.0 * Math.Log10(Math.Max(avgGated, 1e-20)));

        // ── Loudness Range (10th–95th percentile of the short-term values, EBU Tech 3342) ──
        if (_shortTermValues.Count >= 2)
        {
            // Relative gate: 20 LU below the mean of the short-term values above the absolute gate.
            var relativeGateStMs = _shortTermValues.Average() / 100.0;
            var sorted = _shortTermValues.Where(x => x >= relativeGateStMs).OrderBy(x => x).ToList();
            // Percentile indices truncate; with 10 values they pick sorted[1] and sorted[9].
            var lo = sorted[(int)(sorted.Count * 0.10)];
            var hi = sorted[(int)(sorted.Count * 0.95)];
            // The range is the dB difference of the two short-term mean-squares, so the -0.691
            // offset cancels.
            var lra = 10.0 * Math.Log10(Math.Max(hi, 1e-20)) - 10.0 * Math.Log10(Math.Max(lo, 1e-20));
            _loudnessRange = (float)lra;
        }
    }

    /// <summary>
    /// Restores the freshly constructed state, filter history included, so a new programme is
    /// measured from scratch.
    /// </summary>
    public void Reset()
    {
        foreach (var s in _stage1) s.Reset();
        foreach (var s in _stage2) s.Reset();
        Array.Clear(_momentaryBuf);
        Array.Clear(_shortTermBuf);
        Array.Clear(_momentaryRaw);
        Array.Clear(_shortTermRaw);
        Array.Clear(_currentGateBlock);
        _momentarySamples = 0;
        _shortTermSamples = 0;
        _gateBlockSampleCount = 0;
        _gatedBlocks.Clear();
        _shortTermValues.Clear();
        _integratedLufs = float.NegativeInfinity;
        _shortTermLufs = float.NegativeInfinity;
        _momentaryLufs = float.NegativeInfinity;
        _truePeakDbFs = float.NegativeInfinity;
        // Loudness range restarts at 0 rather than negative infinity because it is a difference,
        // not a level.
        _loudnessRange = 0;
    }
}
