/*
 * Turns each render-mix buffer into 16-bit stereo PCM at the configured rate and raises
 * DataAvailable stamped with Unix seconds; it follows WasapiCapture's path except that no
 * processor runs.
 */
using NAudio.Wave;
using SysaTix.Audio.Dsp;

namespace SysaTix.Audio;

public sealed partial class WasapiLoopbackSource
{
    /// <summary>
    /// Render mix → stereo float → (resample) → 16-bit PCM stamped with Unix seconds.
    /// </summary>
    private void OnData(object? sender, WaveInEventArgs e)
    {
        var wf = _capture!.WaveFormat;
        // A new empty buffer on each callback: integer formats get a freshly sized array every
        // time, while float formats are read in place.
        var buf = Array.Empty<float>();
        var samples = WasapiCapture.DecodeToFloat(wf, e.Buffer.AsSpan(0, e.BytesRecorded), ref buf);
        if (samples.Length < wf.Channels) return;
        _health?.RecordFrames(samples.Length / wf.Channels, wf.SampleRate);

        var stereo = NormalizeToStereo(samples, wf.Channels);
        if (wf.SampleRate != _format.SampleRate)
            stereo = (_resampler ??= new StreamingLinearResampler(wf.SampleRate, _format.SampleRate)).Process(stereo);

        var pcm = new byte[stereo.Length * 2];
        FormatConverter.FloatToInt16(stereo, pcm);
        DataAvailable?.Invoke((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds, pcm);
    }
}
