using NAudio.Dmo;
using NAudio.Wave;
using SysaTix.Audio.Dsp;

namespace SysaTix.Audio;

public sealed partial class WasapiCapture
{
    /// <summary>
    /// Device buffer → stereo float → (resample) → processor → 16-bit PCM stamped with Unix seconds.
    /// </summary>
    private void OnData(object? sender, WaveInEventArgs e)
    {
        var wf = _capture!.WaveFormat;
        var samples = DecodeToFloat(wf, e.Buffer.AsSpan(0, e.BytesRecorded), ref _floatBuf);
        if (samples.Length < wf.Channels) return;
        _health?.RecordFrames(samples.Length / wf.Channels, wf.SampleRate);

        var stereo = NormalizeToStereo(samples, wf.Channels);
        if (wf.SampleRate != _format.SampleRate)
            stereo = (_resampler ??= new StreamingLinearResampler(wf.SampleRate, _format.SampleRate)).Process(stereo);
        _processor?.Process(stereo);

        var pcm = new byte[stereo.Length * 2];
        FormatConverter.FloatToInt16(stereo, pcm);
        DataAvailable?.Invoke((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds, pcm);
    }

    /// <summary>
    /// Decodes a WASAPI buffer (IEEE float, or 16/24/32-bit PCM) to float samples. Float data is
    /// reinterpreted in place; integer data is converted into <paramref name="buf"/>, grown as needed.
    /// Shared with <see cref="WasapiLoopbackSource"/>.
    /// </summary>
    internal static Span<float> DecodeToFloat(WaveFormat wf, Span<byte> data, ref float[] buf)
    {
        bool isFloat = wf.Encoding == WaveFormatEncoding.IeeeFloat ||
                       (wf is WaveFormatExtensible x && x.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        if (isFloat) return FormatConverter.Float32AsFloats(data);

        int count = data.Length / (wf.BitsPerSample / 8);
        if (buf.Length < count) buf = new float[count];
        var output = buf.AsSpan(0, count);
        switch (wf.BitsPerSample)
        {
            case 16: FormatConverter.Int16ToFloat(data, output); break;
            case 24: FormatConverter.Int24ToFloat(data, output); break;
            case 32: FormatConverter.Int32ToFloat(data, output); break;
            default: return Span<float>.Empty;
        }
        return output;
    }
}
