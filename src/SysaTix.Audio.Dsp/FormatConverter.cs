using System.Runtime.InteropServices;

namespace SysaTix.Audio.Dsp;

/// <summary>
/// Converts raw PCM bytes into interleaved stereo float (-1.0 to 1.0) arrays.
/// All methods write into a caller-supplied buffer to avoid allocation on the audio thread.
/// </summary>
public static class FormatConverter
{
    // scale constants — pre-computed so divisions never happen per-sample
    private const float Int16Scale = 1f / 32768f;
    private const float Int24Scale = 1f / 8388608f;
    private const float Int32Scale = 1f / 2147483648f;

    /// <summary>
    /// Convert signed 16-bit LE interleaved PCM to float.
    /// Output buffer must be at least (pcm.Length / 2) floats long.
    /// </summary>
    public static void Int16ToFloat(ReadOnlySpan<byte> pcm, Span<float> output)
    {
        // The sample count is bounded by the shorter of the two spans. Any trailing odd byte is
        // ignored, and byte order follows the host's endianness.
        var shorts = MemoryMarshal.Cast<byte, short>(pcm);
        for (var i = 0; i < output.Length && i < shorts.Length; i++)
            output[i] = shorts[i] * Int16Scale;
    }

    /// <summary>
    /// Convert float back to signed 16-bit LE interleaved PCM (for testing / monitor out).
    /// </summary>
    public static void FloatToInt16(ReadOnlySpan<float> input, Span<byte> pcm)
    {
        var shorts = MemoryMarshal.Cast<byte, short>(pcm);
        for (var i = 0; i < input.Length && i < shorts.Length; i++)
        {
            var clamped = Math.Clamp(input[i], -1f, 1f);
            // This scales by 32767 while decoding uses 32768, so -1 maps to -32767 and a round
            // trip is slightly off.
            shorts[i] = (short)(clamped * 32767f);
        }
    }

    /// <summary>
    /// Convert signed 24-bit LE interleaved PCM to float.
    /// 24-in-32 containers are handled by Int32ToFloat.
    /// </summary>
    public static void Int24ToFloat(ReadOnlySpan<byte> pcm, Span<float> output)
    {
        var sampleCount = pcm.Length / 3;
        for (var i = 0; i < sampleCount && i < output.Length; i++)
        {
            var offset = i * 3;
            // sign-extend 24-bit into 32-bit
            int raw = pcm[offset] | (pcm[offset + 1] << 8) | (pcm[offset + 2] << 16);
            if ((raw & 0x00800000) != 0) raw |= unchecked((int)0xFF000000);
            output[i] = raw * Int24Scale;
        }
    }

    /// <summary>
    /// Convert signed 32-bit LE interleaved PCM to float.
    /// </summary>
    public static void Int32ToFloat(ReadOnlySpan<byte> pcm, Span<float> output)
    {
        var ints = MemoryMarshal.Cast<byte, int>(pcm);
        for (var i = 0; i < output.Length && i < ints.Length; i++)
            output[i] = ints[i] * Int32Scale;
    }

    /// <summary>
    /// Reinterpret a raw byte span as interleaved float32 in place (IEEE float format).
    /// No conversion needed — reinterpretation only.
    /// </summary>
    public static Span<float> Float32AsFloats(Span<byte> pcm)
        => MemoryMarshal.Cast<byte, float>(pcm);
}
