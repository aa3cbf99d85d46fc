namespace SysaTix.Delivery.Encoding;

/// <summary>
/// RBJ high-shelf biquad filter. Transposed Direct Form II for numerical stability at low freq/Fs ratios.
/// Operates on interleaved stereo S16LE PCM in-place.
/// </summary>
internal sealed class PreEncodeShelf
{
    private readonly double _b0, _b1, _b2, _a1, _a2;
    private double _z1L, _z2L, _z1R, _z2R;

    public PreEncodeShelf(double freqHz, double gainDb, int sampleRate)
    {
        // A is the square root of linear gain, so +6 dB gives A of about 1.41 and 0 dB gives A of
        // 1, a pass-through filter.
        double a = Math.Pow(10.0, gainDb / 40.0);
        double w0 = 2.0 * Math.PI * freqHz / sampleRate;
        double sinW0 = Math.Sin(w0);
        double cosW0 = Math.Cos(w0);
        double alpha = sinW0 * Math.Sqrt(2.0) / 2.0; // Q = 1/√2 (Butterworth)

        // Every coefficient is divided by a0 so the recursion can assume a leading feedback
        // coefficient of 1.
        double a0 = (a + 1.0) - (a - 1.0) * cosW0 + 2.0 * Math.Sqrt(a) * alpha;
        _b0 =  a * ((a + 1.0) + (a - 1.0) * cosW0 + 2.0 * Math.Sqrt(a) * alpha) / a0;
        _b1 = -2.0 * a * ((a - 1.0) + (a + 1.0) * cosW0) / a0;
        _b2 =  a * ((a + 1.0) + (a - 1.0) * cosW0 - 2.0 * Math.Sqrt(a) * alpha) / a0;
        _a1 =  2.0 * ((a - 1.0) - (a + 1.0) * cosW0) / a0;
        _a2 =  ((a + 1.0) - (a - 1.0) * cosW0 - 2.0 * Math.Sqrt(a) * alpha) / a0;
    }

    /// <summary>Process a slice of the stereo S16LE interleaved buffer in-place. Count must be a multiple of 4.</summary>
    public void Process(byte[] buf, int offset, int count)
    {
        int end = offset + count - 3;
        // Any trailing bytes short of a full 4-byte frame are left untouched.
        for (int i = offset; i <= end; i += 4)
        {
            double left  = (short)(buf[i]     | (buf[i + 1] << 8)) / 32768.0;
            double right = (short)(buf[i + 2] | (buf[i + 3] << 8)) / 32768.0;

            // Transposed Direct Form II
            double outL = _b0 * left + _z1L;
            // Left and right keep separate state so one channel never leaks into the other.
            _z1L = _b1 * left  - _a1 * outL + _z2L;
            _z2L = _b2 * left  - _a2 * outL;

            double outR = _b0 * right + _z1R;
            _z1R = _b1 * right - _a1 * outR + _z2R;
            _z2R = _b2 * right - _a2 * outR;

            left  = outL;
            right = outR;

            // Scaling by 32768 undoes the decode, and the clamp keeps boosted peaks within 16-bit
            // range.
            int i16L = (int)Math.Clamp(left  * 32768.0, -32768.0, 32767.0);
            int i16R = (int)Math.Clamp(right * 32768.0, -32768.0, 32767.0);
            buf[i]     = (byte)(i16L & 0xFF);
            buf[i + 1] = (byte)((i16L >> 8) & 0xFF);
            buf[i + 2] = (byte)(i16R & 0xFF);
            buf[i + 3] = (byte)((i16R >> 8) & 0xFF);
        }
    }
}
