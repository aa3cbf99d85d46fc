/*
 * Compresses interleaved stereo in place, frame by frame. The louder channel's absolute value
 * feeds one envelope follower, and GainComputer turns its dB level into a gain, including makeup,
 * that is applied to both channels. A second follower with its own times drives an optional gate.
 * Times and curve values are copied in only by the constructor or UpdateSettings, while Enabled
 * and the gate fields are read from the held settings every frame.
 */
namespace SysaTix.Audio.Dsp;

/// <summary>
/// Feed-forward RMS compressor with optional noise gate, operating on
/// interleaved stereo float buffers. Linked stereo — gain derived from
/// the louder channel, applied equally to both.
/// </summary>
public sealed class Compressor
{
    private readonly EnvelopeFollower _envelope;
    private readonly EnvelopeFollower _gateEnvelope;
    private readonly GainComputer _gainComputer;
    /// <summary>
    /// Kept so UpdateSettings can recompute envelope coefficients at the same rate.
    /// </summary>
    private int _sampleRate;
    private float _gainReductionDb;
    private bool _isGated;
    private CompressorSettings _settings;

    public float GainReductionDb => _gainReductionDb;
    public bool IsGated => _isGated;

    public Compressor(CompressorSettings settings, int sampleRate)
    {
        _sampleRate = sampleRate;
        _envelope = new EnvelopeFollower(settings.AttackMs, settings.ReleaseMs, sampleRate);
        _gateEnvelope = new EnvelopeFollower(settings.GateAttackMs, settings.GateReleaseMs, sampleRate);
        _gainComputer = new GainComputer
        {
            ThresholdDb = settings.ThresholdDb,
            Ratio = settings.Ratio,
            KneeDb = settings.KneeDb,
            MakeupGainDb = settings.MakeupGainDb
        };
        _settings = settings;
    }

    public void Process(Span<float> interleavedStereo)
    {
        // When disabled, the buffer passes unchanged and GainReductionDb and IsGated keep their
        // last values.
        if (!_settings.Enabled) return;

        // Each step consumes one L/R pair, so the buffer length is expected to be even.
        for (var i = 0; i < interleavedStereo.Length; i += 2)
        {
            var l = interleavedStereo[i];
            var r = interleavedStereo[i + 1];

            // linked: drive from the louder channel
            var peak = MathF.Max(MathF.Abs(l), MathF.Abs(r));

            // update gain computer envelope and compute gain
            var inputDb = LinearToDb(_envelope.ProcessRms(peak));
            var gainDb = _gainComputer.ComputeGainDb(inputDb);
            // The reported reduction excludes makeup. With threshold -20 and ratio 3, an input of
            // -14 dB gives a gain of -4 dB. With makeup 3 the gain becomes -1 dB, but this still
            // reads 4.
            _gainReductionDb = -MathF.Min(gainDb - _gainComputer.MakeupGainDb, 0f);

            // gate: force gain reduction when signal is below gate threshold
            if (_settings.GateEnabled)
            {
                var gateEnv = LinearToDb(_gateEnvelope.ProcessRms(peak));
                _isGated = gateEnv < _settings.GateThresholdDb;
                // The range is added on top of the compressor gain, so the default -40 dB scales
                // the frame by a further 0.01.
                if (_isGated)
                    gainDb += _settings.GateRangeDb;
            }
            else
            {
                _isGated = false;
            }

            var linearGain = DbToLinear(gainDb);
            interleavedStereo[i] = l * linearGain;
            interleavedStereo[i + 1] = r * linearGain;
        }
    }

    public void UpdateSettings(CompressorSettings settings)
    {
        _settings = settings;
        _envelope.SetTimes(settings.AttackMs, settings.ReleaseMs, _sampleRate);
        _gateEnvelope.SetTimes(settings.GateAttackMs, settings.GateReleaseMs, _sampleRate);
        _gainComputer.ThresholdDb = settings.ThresholdDb;
        _gainComputer.Ratio = settings.Ratio;
        _gainComputer.KneeDb = settings.KneeDb;
        _gainComputer.MakeupGainDb = settings.MakeupGainDb;
    }

    public void Reset() => _envelope.Reset();

    private static float DbToLinear(float db)
        => MathF.Pow(10f, db / 20f);

    /// <summary>
    /// The 1e-9 floor keeps silence at -180 dB instead of negative infinity.
    /// </summary>
    private static float LinearToDb(float linear)
        => 20f * MathF.Log10(MathF.Max(linear, 1e-9f));
}
