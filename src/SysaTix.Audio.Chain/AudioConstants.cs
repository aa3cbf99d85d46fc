/*
 * Fixed format values for the chain: 48 kHz, two interleaved channels, Nyquist 24 kHz.
 */
namespace SysaTix.Audio.Chain;

public static class AudioConstants
{
    public const int SampleRate = 48_000;
    public const int Channels = 2;
    public const int MaxBlockSize = 2048;
    public const float NyquistHz = SampleRate / 2f;
}
