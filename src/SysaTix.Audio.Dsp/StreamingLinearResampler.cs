/*
 * Resamples interleaved stereo float buffers by linear interpolation, keeping state between calls
 * so consecutive buffers join smoothly. _pos is the read position in input frames within the
 * current buffer; at the end of each call it is shifted back by the buffer length, so a negative
 * position interpolates from the previous buffer's last frame.
 */
namespace SysaTix.Audio.Dsp;

public sealed class StreamingLinearResampler
{
    /// <summary>
    /// Input frames consumed per output frame; for example, 48000 in and 44100 out gives about
    /// 1.088.
    /// </summary>
    private readonly double _step;
    private double _pos;

    private float _prevL, _prevR;
    private bool _hasPrev;

    public StreamingLinearResampler(int inRate, int outRate)
    {
        _step = (double)inRate / outRate;
    }

    public void Reset()
    {
        _pos = 0.0;
        _hasPrev = false;
    }

    public float[] Process(float[] input)
    {
        var inFrames = input.Length / 2;
        if (inFrames == 0)
        {
            return Array.Empty<float>();
        }

        if (!_hasPrev)
        {
            _prevL = input[0];
            _prevR = input[1];
            _hasPrev = true;
            _pos = 0.0;
        }

        var output = new float[Math.Max((int)((inFrames - _pos) / _step) + 2, 0) * 2];
        var outFrame = 0;

        // Stopping below inFrames - 1 keeps i1 inside this buffer.
        while (_pos < inFrames - 1)
        {
            var i0 = (int)Math.Floor(_pos);
            var frac = (float)(_pos - i0);

            float l0, r0;
            if (i0 < 0)
            {
                l0 = _prevL;
                r0 = _prevR;
            }
            else
            {
                l0 = input[i0 * 2];
                r0 = input[i0 * 2 + 1];
            }

            var i1 = i0 + 1;
            output[outFrame * 2] = l0 + frac * (input[i1 * 2] - l0);
            output[outFrame * 2 + 1] = r0 + frac * (input[i1 * 2 + 1] - r0);

            outFrame++;
            _pos += _step;
        }

        _prevL = input[(inFrames - 1) * 2];
        _prevR = input[(inFrames - 1) * 2 + 1];
        // _pos ends at or above -1, so the next call's i0 is never below -1.
        _pos -= inFrames;

        if (outFrame * 2 != output.Length)
        {
            Array.Resize(ref output, outFrame * 2);
        }

        return output;
    }
}
