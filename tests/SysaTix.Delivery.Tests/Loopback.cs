/*
 * Fixed loopback endpoints of the external services the tests run against, plus ffmpeg and timing
 * helpers. Tone builds 48 kHz stereo S16LE PCM with a phase that can continue across chunks,
 * FeedRealTimeAsync pushes it into a pipeline channel at 100 ms pace until cancelled, DecodeAsync
 * pipes encoded bytes through ffmpeg to measure the decoded duration and collect its errors, and
 * Within polls an async check until it returns a value.
 */
using System.Diagnostics;
using System.Threading.Channels;
using SysaTix.Pipeline;

namespace SysaTix.Delivery.Tests;

/// <summary>
/// Where the outside parts listen (started by .ci/run, see README) and small helpers around ffmpeg.
/// </summary>
internal static class Loopback
{
    public const string Host = "127.0.0.1";
    public const int IcecastPort = 18000;       // stubs/icecast/icecast.xml
    public const int ShoutcastPort = 18001;     // its SHOUTcast-compatible source port
    public const string SourcePassword = "sysatix-source";
    public const string Ingest = "http://127.0.0.1:18080"; // stubs/ingest/ingest.py

    /// <summary>48 kHz stereo S16LE 440 Hz tone.</summary>
    public static byte[] Tone(double seconds, int startSample = 0)
    {
        // n frames of 4 bytes each: 0.1 s gives 4800 frames, or 19200 bytes.
        int n = (int)(seconds * 48000);
        var pcm = new byte[n * 4];
        for (int i = 0; i < n; i++)
        {
            // The amplitude is 8000 of 32767; startSample offsets the phase so that consecutive
            // chunks join smoothly.
            short v = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (startSample + i) / 48000.0));
            // The same sample goes to both channels, low byte first.
            pcm[i * 4] = pcm[i * 4 + 2] = (byte)v;
            pcm[i * 4 + 1] = pcm[i * 4 + 3] = (byte)(v >> 8);
        }
        return pcm;
    }

    /// <summary>Feeds 100 ms tone chunks at real-time pace until cancelled.</summary>
    public static async Task FeedRealTimeAsync(ChannelWriter<MarkedPcmChunk> w, CancellationToken ct)
    {
        try
        {
            for (long seq = 1; !ct.IsCancellationRequested; seq++)
            {
                // 4800 frames per chunk, so seq × 4800 continues the phase where the previous
                // chunk left off.
                await w.WriteAsync(new MarkedPcmChunk(null, Tone(0.1, (int)(seq * 4800)), [], seq), ct);
                await Task.Delay(100, ct);
            }
        }
        catch (OperationCanceledException) { }
        // The writer is completed on every exit, so readers of the channel finish; TryComplete
        // does not throw if it is already completed.
        w.TryComplete();
    }

    /// <summary>Decodes with ffmpeg to 48 kHz stereo S16LE: seconds of audio and ffmpeg's error output.</summary>
    public static async Task<(double Seconds, string Errors)> DecodeAsync(byte[] encoded, string format)
    {
        var psi = new ProcessStartInfo("ffmpeg")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var a in new[] { "-v", "error", "-f", format, "-i", "pipe:0", "-f", "s16le", "-ac", "2", "-ar", "48000", "pipe:1" })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stdout and stderr are drained while stdin is being written, otherwise ffmpeg could block
        // on a full pipe and neither side would progress.
        var outTask = Task.Run(async () =>
        {
            long total = 0; var buf = new byte[65536]; int n;
            while ((n = await p.StandardOutput.BaseStream.ReadAsync(buf)) > 0) total += n;
            return total;
        });
        var errTask = p.StandardError.ReadToEndAsync();
        await p.StandardInput.BaseStream.WriteAsync(encoded);
        // Closing stdin is ffmpeg's end of input; only then does stdout reach its end.
        p.StandardInput.Close();
        long bytes = await outTask;
        await p.WaitForExitAsync();
        // 192000 bytes are one second of 48 kHz stereo 16-bit audio, so 384000 bytes give 2.0 s.
        return (bytes / 192000.0, (await errTask).Trim());
    }

    /// <summary>
    /// The limit is checked only before each poll, so a slow poll can run past it; polls are 200 ms
    /// apart, and a TimeoutException is thrown once the time is up.
    /// </summary>
    public static async Task<T> Within<T>(TimeSpan limit, Func<Task<T?>> poll) where T : class
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < limit)
        {
            if (await poll() is { } v) return v;
            await Task.Delay(200);
        }
        throw new TimeoutException($"Nothing within {limit.TotalSeconds:0}s.");
    }
}
