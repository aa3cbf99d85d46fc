namespace SysaTix.Delivery.Encoding;

/// <summary>
/// Applies lightweight DSP to decoded PCM16 stereo frames before they reach FFmpeg stdin.
/// Operates in-place on the raw buffer — zero extra allocations.
/// </summary>
internal sealed class PreEncodeProcessor
{
    private readonly PreEncodeProcessorConfig _config;

    // High-shelf biquad coefficients (normalized).
    private readonly double _b0, _b1, _b2, _a1, _a2;

    // Per-channel biquad state (transposed direct form II).
    private double _z1L, _z2L, _z1R, _z2R;

    public PreEncodeProcessor(PreEncodeProcessorConfig config, int sampleRate)
    {
        _config = config;

        if (config.ShelfEnabled)
        {
            // RBJ high-shelf biquad (Butterworth Q = 1/√2).
            double a = Math.Pow(10.0, config.ShelfGainDb / 40.0);
            // A frequency at or above half the sample rate puts w0 past π and mirrors the shelf
            // back down.
            double w0 = 2.0 * Math.PI * config.ShelfFreqHz / sampleRate;
            double sinW0 = Math.Sin(w0);
            double cosW0 = Math.Cos(w0);
            double alpha = sinW0 * Math.Sqrt(2.0) / 2.0; // Q = 1/√2

            double a0 = (a + 1.0) - (a - 1.0) * cosW0 + 2.0 * Math.Sqrt(a) * alpha;
            _b0 =  a * ((a + 1.0) + (a - 1.0) * cosW0 + 2.0 * Math.Sqrt(a) * alpha) / a0;
            _b1 = -2.0 * a * ((a - 1.0) + (a + 1.0) * cosW0) / a0;
            _b2 =  a * ((a + 1.0) + (a - 1.0) * cosW0 - 2.0 * Math.Sqrt(a) * alpha) / a0;
            _a1 =  2.0 * ((a - 1.0) - (a + 1.0) * cosW0) / a0;
            _a2 =  ((a + 1.0) - (a - 1.0) * cosW0 - 2.0 * Math.Sqrt(a) * alpha) / a0;
        }
    }

    /// <summary>
    /// Process a slice of the stereo S16LE interleaved buffer in-place.
    /// <paramref name="count"/> must be a multiple of 4 (stereo frame size).
    /// </summary>
    public void Process(byte[] buf, int offset, int count)
    {
        bool shelf = _config.ShelfEnabled;
        bool msWidth = _config.MsWidthEnabled;
        bool dither = _config.DitherEnabled;
        // MsBlend 0 keeps full width and 1 collapses to mono; 0.25 scales the side signal by 0.75.
        double sideScale = 1.0 - _config.MsBlend; // scale factor for the Side component

        // The minus 3 drops a trailing partial frame, so a count that is not a multiple of 4 never
        // reads past the slice; a count under 4 runs no iterations.
        int end = offset + count - 3; // last L sample index (each frame = 4 bytes)

        for (int i = offset; i <= end; i += 4)
        {
            // Decode as normalized doubles.
            double left  = (short)(buf[i]     | (buf[i + 1] << 8)) / 32768.0;
            double right = (short)(buf[i + 2] | (buf[i + 3] << 8)) / 32768.0;

            // --- Mid-Side width ---
            if (msWidth)
            {
                // With sideScale 1, mid plus side gives back the original left and right exactly.
                double mid  = (left + right) * 0.5;
                double side = (left - right) * 0.5 * sideScale;
                left  = mid + side;
                right = mid - side;
            }

            // --- Biquad high-shelf ---
            if (shelf)
            {
                // Transposed Direct Form II
                double outL = _b0 * left + _z1L;
                // Filter state lives across calls, so successive slices must come from one
                // continuous stream in order.
                _z1L = _b1 * left  - _a1 * outL + _z2L;
                _z2L = _b2 * left  - _a2 * outL;

                double outR = _b0 * right + _z1R;
                _z1R = _b1 * right - _a1 * outR + _z2R;
                _z2R = _b2 * right - _a2 * outR;

                left  = outL;
                right = outR;
            }

            // --- TPDF dither (±1 LSB), same value on both channels ---
            if (dither)
            {
                // The difference of two uniform values gives a triangular spread over -1 to +1
                // LSB, centred on zero.
                double d = (Random.Shared.NextDouble() - Random.Shared.NextDouble()) / 32768.0;
                left  += d;
                right += d;
            }

            // Clamp and write back.
            int i16L = (int)Math.Clamp(left  * 32768.0, -32768.0, 32767.0);
            int i16R = (int)Math.Clamp(right * 32768.0, -32768.0, 32767.0);
            // Writing the low byte then the high byte keeps little-endian order; masking the shift
            // keeps negative values in two's complement.
            buf[i]     = (byte)(i16L & 0xFF);
            buf[i + 1] = (byte)((i16L >> 8) & 0xFF);
            buf[i + 2] = (byte)(i16R & 0xFF);
            buf[i + 3] = (byte)((i16R >> 8) & 0xFF);
        }
    }
}
