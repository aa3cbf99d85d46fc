/*
 * Unit tests for the audio and DSP pieces: the processing chain, its monitor tap and settings
 * setter, the loudness meter, the declipper, the streaming resampler and the PCM format converter.
 * Three helpers feed them. Sine builds interleaved stereo test tones, Rms measures level, and Run
 * pushes a buffer through an AudioProcessor in 1024-sample blocks.
 */
using SysaTix.Audio.Chain;
using SysaTix.Audio.Dsp;

namespace SysaTix.Tests;

public class AudioChainTests
{
    private const int Rate = 48000;

    /// <summary>Interleaved stereo sine of the given peak amplitude.</summary>
    private static float[] Sine(double seconds, float amplitude, double hz = 997, int rate = Rate)
    {
        // Frame count truncates: 0.01 s at 48000 Hz gives 480 frames, so the buffer holds 960
        // floats.
        int frames = (int)(seconds * rate);
        var buf = new float[frames * 2];
        for (int i = 0; i < frames; i++)
            buf[2 * i] = buf[2 * i + 1] = amplitude * MathF.Sin((float)(2 * Math.PI * hz * i / rate));
        return buf;
    }

    private static float Rms(ReadOnlySpan<float> s)
    {
        double sum = 0;
        foreach (var v in s) sum += v * v;
        // Averages over all interleaved samples; an empty span divides zero by zero and gives NaN.
        return (float)Math.Sqrt(sum / s.Length);
    }

    /// <summary>Runs the signal through the chain in 1024-sample blocks; returns the output.</summary>
    private static float[] Run(AudioProcessor processor, float[] input)
    {
        // The clone is processed in place, which keeps the caller's input untouched for
        // comparison.
        var output = (float[])input.Clone();
        for (int i = 0; i < output.Length; i += 1024)
            processor.Process(output.AsSpan(i, Math.Min(1024, output.Length - i)));
        return output;
    }

    [Theory]
    [InlineData(0.01f)] // -40 dBFS: raised
    [InlineData(1.0f)]  // full scale: lowered and limited
    public void Chain_moves_quiet_and_loud_input_toward_its_target_and_never_exceeds_the_ceiling(float amplitude)
    {
        var settings = new ProcessorSettings();
        using var processor = new AudioProcessor(settings);
        float[] input = Sine(8, amplitude);

        float[] output = Run(processor, input);

        // Each dB setting becomes a linear gain as 10^(dB/20), so -6 dB is about 0.501, and the
        // limiter threshold and output ceiling multiply into one peak limit.
        float ceiling = MathF.Pow(10, settings.OutputCeilingDb / 20) * MathF.Pow(10, settings.LimiterThresholdDb / 20);
        // The 0.1% margin allows for float rounding at the limit.
        Assert.All(output, s => Assert.InRange(MathF.Abs(s), 0, ceiling * 1.001f));
        // Only the second half is measured, giving the level control four seconds to settle first.
        var tail = output.AsSpan(output.Length / 2);
        float target = MathF.Pow(10, settings.Agc.TargetRmsDb / 20);
        // Compares distances from the target in dB, so a -40 dBFS tone must end up nearer the
        // target than it started, and a full-scale tone must too.
        Assert.True(Math.Abs(20 * Math.Log10(Rms(tail) / target)) < Math.Abs(20 * Math.Log10(Rms(input) / target)),
            "output is closer to the target level than the input");
        // Negative infinity would mean the integrated loudness never received a measurable block.
        Assert.False(float.IsNegativeInfinity(processor.IntegratedLufs));
    }

    [Fact]
    public void Monitor_tap_hands_out_the_block_at_its_tap_point()
    {
        using var processor = new AudioProcessor(new ProcessorSettings()) { TapPoint = MonitorTapPoint.RawInput };
        var tapped = new List<float[]>();
        processor.MonitorTap += m => tapped.Add(m.ToArray());
        // 0.01 s is 960 samples, under one 1024-sample block, so Run makes exactly one Process
        // call and the tap fires once.
        float[] block = Sine(0.01, 0.5f);

        Run(processor, block);

        Assert.Equal(block, Assert.Single(tapped));
    }

    [Fact]
    public void Settings_with_a_null_band_list_can_be_assigned_as_in_the_constructor()
    {
        // The constructor already accepts a null band list; this checks that the setter takes one
        // as well and that processing still returns every sample.
        using var processor = new AudioProcessor(new ProcessorSettings { Bands = null! });
        var settings = new ProcessorSettings { Bands = null!, LimiterLookaheadMs = 2 };

        processor.Settings = settings;

        Assert.Same(settings, processor.Settings);
        Assert.Equal(Sine(0.1, 0.5f).Length, Run(processor, Sine(0.1, 0.5f)).Length);
    }

    [Fact]
    public void Loudness_meter_reads_a_minus_20_dbfs_tone_as_about_minus_20_lufs()
    {
        var meter = new LoudnessMeter(Rate);
        // Amplitude 0.1 is a -20 dBFS peak. Per BS.1770, a sine's mean square is 3 dB under its
        // peak, and summing two equal channels adds that 3 dB back, so the tone should read about
        // -20 LUFS.
        float[] tone = Sine(5, 0.1f);

        // 4800 interleaved samples are 2400 frames, or 50 ms blocks: the 5-second tone arrives in
        // 100 calls.
        for (int i = 0; i < tone.Length; i += 4800)
            meter.Analyze(tone.AsSpan(i, 4800));

        Assert.InRange(meter.IntegratedLufs, -20.7f, -19.3f);
        Assert.InRange(meter.MomentaryLufs, -20.7f, -19.3f);
        // True peak is checked within 0.1 dB of 20·log10(0.1) = -20 dBFS.
        Assert.InRange(meter.TruePeakDbFs, -20.1f, -19.9f);
    }

    [Fact]
    public void Loudness_range_of_a_programme_at_two_levels_15_lu_apart_is_about_15_lu()
    {
        var meter = new LoudnessMeter(Rate);
        float[] loud = Sine(30, 0.1f);
        // 10^(-15/20) is about 0.178, so the quiet half peaks near 0.0178, 15 dB under the loud
        // half.
        float[] quiet = Sine(30, 0.1f * MathF.Pow(10, -15 / 20f));

        foreach (float[] part in new[] { loud, quiet })
            for (int i = 0; i < part.Length; i += 4800)
                meter.Analyze(part.AsSpan(i, 4800));

        Assert.InRange(meter.LoudnessRange, 14f, 16f);
    }

    [Fact]
    public void Declipper_rebuilds_the_peaks_of_a_clipped_sine_near_their_original_height()
    {
        // A 1.5-amplitude, 200 Hz tone over 0.02 s spans four cycles; clamping to ±1 flattens
        // every peak.
        float[] original = Sine(0.02, 1.5f, 200);
        float[] clipped = original.Select(s => Math.Clamp(s, -1f, 1f)).ToArray();
        var declipper = new DeClipper();

        declipper.Process(clipped);

        Assert.True(declipper.ClipsRepaired > 0);
        // The rebuilt peaks must come back near the original 1.5, neither left flat at 1 nor
        // overshooting past 1.6.
        Assert.InRange(clipped.Max(), 1.35f, 1.6f);
        Assert.InRange(clipped.Min(), -1.6f, -1.35f);
    }

    [Fact]
    public void Resampler_keeps_a_tone_and_the_frame_count_across_calls()
    {
        // Converts 44100 Hz to 48000 Hz.
        var resampler = new StreamingLinearResampler(44100, Rate);
        float[] input = Sine(1, 0.5f, 440, 44100);

        var output = new List<float>();
        // 882 samples are 441 frames, or 10 ms at 44100 Hz, so one second of input is fed in 100
        // calls and the resampler must carry its position across them.
        for (int i = 0; i < input.Length; i += 882)
            output.AddRange(resampler.Process(input[i..Math.Min(i + 882, input.Length)]));

        // One second of input must yield between 47998 and 48000 output frames.
        Assert.InRange(output.Count / 2, Rate - 2, Rate);
        float[] expected = Sine(1, 0.5f, 440);
        for (int i = 0; i < output.Count; i += 2)
            Assert.InRange(output[i] - expected[i], -0.01f, 0.01f);
    }

    [Fact]
    public void Format_converter_round_trips_16_bit_and_decodes_24_and_32_bit()
    {
        // Includes 0.999 and -1 to exercise both ends of the 16-bit range.
        float[] samples = [0f, 0.5f, -0.5f, 0.999f, -1f];
        byte[] pcm = new byte[samples.Length * 2];
        FormatConverter.FloatToInt16(samples, pcm);
        float[] back = new float[samples.Length];
        FormatConverter.Int16ToFloat(pcm, back);

        // Precision 3 compares the values after rounding to three decimal places.
        for (int i = 0; i < samples.Length; i++) Assert.Equal(samples[i], back[i], 3);

        float[] one = new float[1];
        // The three bytes read little-endian as 0xC00000, which is -4194304 signed; dividing by
        // 2^23 = 8388608 gives -0.5.
        FormatConverter.Int24ToFloat(new byte[] { 0x00, 0x00, 0xC0 }, one);      // -0.5 in 24 bit
        Assert.Equal(-0.5f, one[0]);
        // 0x40000000 is 2^30; dividing by 2^31 gives 0.5.
        FormatConverter.Int32ToFloat(BitConverter.GetBytes(0x40000000), one);  // 0.5 in 32 bit
        Assert.Equal(0.5f, one[0]);
        Assert.Equal(0.25f, FormatConverter.Float32AsFloats(BitConverter.GetBytes(0.25f))[0]);
    }
}
