namespace SysaTix.Audio.Dsp;

/// <summary>
/// Splits a full-range signal into N+1 bands using N LR4 crossover points.
/// Each crossover uses two cascaded Butterworth 2nd-order sections (= LR4).
/// Caller is responsible for sane crossover point selection.
/// </summary>
public sealed class CrossoverBank
{
    private readonly int _numBands;      // N+1 output bands
    private readonly int _crossoverCount; // N crossover frequencies
    /// <summary>
    /// The second index is the channel. Each entry is a full LR4 filter, itself two cascaded
    /// biquads, used only for that channel.
    /// </summary>
    private readonly BiquadFilter[,] _lpFilters; // [crossoverIndex, channel] - one LR4 filter per channel
    private readonly BiquadFilter[,] _hpFilters;

    public int NumBands => _numBands;

    /// <summary>
    /// Frequencies must be ascending and below Nyquist. Each band takes the high-pass remainder of
    /// the band below it, so out-of-order points leave empty bands. An empty array gives a single
    /// band carrying the input unchanged.
    /// </summary>
    public CrossoverBank(double[] crossoverFrequencies, int sampleRate)
    {
        _crossoverCount = crossoverFrequencies.Length;
        _numBands = _crossoverCount + 1;

        _lpFilters = new BiquadFilter[_crossoverCount, 2];
        _hpFilters = new BiquadFilter[_crossoverCount, 2];

        for (var i = 0; i < _crossoverCount; i++)
        {
            for (var channel = 0; channel < 2; channel++)
            {
                _lpFilters[i, channel] = new BiquadFilter();
                _lpFilters[i, channel].SetLinkwitzRiley4(crossoverFrequencies[i], sampleRate, highPass: false);

                _hpFilters[i, channel] = new BiquadFilter();
                _hpFilters[i, channel].SetLinkwitzRiley4(crossoverFrequencies[i], sampleRate, highPass: true);
            }
        }
    }

    /// <summary>
    /// Split interleaved stereo input into N+1 interleaved stereo band buffers.
    /// bands[0] = lowest, bands[N] = highest.
    /// Each band buffer must be pre-allocated with the same length as input.
    /// </summary>
    public void Split(ReadOnlySpan<float> input, float[][] bands)
    {
        // bands must hold NumBands arrays, each at least input.Length long. An odd trailing sample
        // is ignored.
        var frames = input.Length / 2;

        for (var frame = 0; frame < frames; frame++)
        {
            var l = input[frame * 2];
            var r = input[frame * 2 + 1];

            // cascade: apply HP to each successive remainder
            for (var b = 0; b < _crossoverCount; b++)
            {
                // LP filters for crossover b (one per channel)
                var lpL = _lpFilters[b, 0].Process(l, 0);
                var lpR = _lpFilters[b, 1].Process(r, 1);
                // HP filters for crossover b (one per channel)
                var hpL = _hpFilters[b, 0].Process(l, 0);
                var hpR = _hpFilters[b, 1].Process(r, 1);

                bands[b][frame * 2] = lpL;
                bands[b][frame * 2 + 1] = lpR;

                // remainder fed into next crossover
                l = hpL;
                r = hpR;
            }

            // top band gets whatever is left above the last crossover
            bands[_crossoverCount][frame * 2] = l;
            bands[_crossoverCount][frame * 2 + 1] = r;
        }
    }

    /// <summary>Sum all processed bands back into a single buffer (additive recombination).</summary>
    public void Sum(float[][] bands, Span<float> output, int length)
    {
        // Sum assumes length does not exceed output or any band array.
        output.Slice(0, length).Clear();
        for (var b = 0; b < _numBands; b++)
        {
            for (var i = 0; i < length; i++)
                output[i] += bands[b][i];
        }
    }

    public void Reset()
    {
        for (var i = 0; i < _crossoverCount; i++)
        {
            for (var s = 0; s < 2; s++)
            {
                _lpFilters[i, s].Reset();
                _hpFilters[i, s].Reset();
            }
        }
    }
}
