/*
 * Tests FfmpegEncoder against a real ffmpeg process: PCM written in 100 ms pieces comes out as one
 * encoded frame per channel item, which ffmpeg decodes back to about the same duration without
 * errors. A codec that ffmpeg lacks surfaces ffmpeg's own error as an IOException from WriteAsync,
 * and afterwards no frames are produced.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SysaTix.Delivery.Encoding;

namespace SysaTix.Delivery.Tests;

public class FfmpegEncoderTests
{
    [Theory]
    [InlineData("aac")]
    [InlineData("mp3")]
    public async Task Pcm_comes_out_as_whole_frames_that_ffmpeg_decodes_back(string codec)
    {
        using var enc = new FfmpegEncoder(new FfmpegEncoderConfig { Codec = codec, Bitrate = "128k" },
            NullLogger<FfmpegEncoder>.Instance);
        enc.Start();
        var pcm = Loopback.Tone(2.0);
        // 19200 bytes are 100 ms of 48 kHz stereo 16-bit audio, so the 2 s tone of 384000 bytes
        // takes 20 writes.
        for (int off = 0; off < pcm.Length; off += 19200)
            await enc.WriteAsync(pcm, off, 19200, CancellationToken.None);
        await enc.FlushAsync().WaitAsync(TimeSpan.FromSeconds(20));

        var frames = new List<byte[]>();
        while (enc.Output.TryRead(out var f)) frames.Add(f);
        // After the flush has finished, the output channel is completed as well as drained.
        Assert.True(enc.Output.Completion.IsCompleted);
        Assert.True(frames.Count > 50);
        // Each item is one frame: it starts with a sync word and, for ADTS, is exactly its header length.
        Assert.All(frames, f => Assert.True(f[0] == 0xFF && (f[1] & 0xE0) == 0xE0));
        if (codec == "aac")
            Assert.All(frames, f => Assert.Equal(((f[3] & 3) << 11) | (f[4] << 3) | (f[5] >> 5), f.Length));

        var (seconds, errors) = await Loopback.DecodeAsync(frames.SelectMany(f => f).ToArray(), codec);
        Assert.Equal("", errors);
        // The range leaves some slack around the 2.0 s that were fed in.
        Assert.InRange(seconds, 1.9, 2.2);
    }

    [Fact]
    public async Task A_codec_ffmpeg_lacks_is_reported_with_ffmpegs_error_not_substituted()
    {
        // Debian's ffmpeg has no libfdk_aac, which HE-AAC needs.
        using var enc = new FfmpegEncoder(new FfmpegEncoderConfig { Codec = "heaac", Bitrate = "48k" },
            NullLogger<FfmpegEncoder>.Instance);
        enc.Start();
        var chunk = Loopback.Tone(0.1);
        var err = await Assert.ThrowsAsync<IOException>(async () =>
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Writes go on until ffmpeg's failure surfaces; if it never does, cancellation throws
            // a different exception type and ThrowsAsync fails the test.
            while (true) { await enc.WriteAsync(chunk, cts.Token); await Task.Delay(20, cts.Token); }
        });
        Assert.Contains("libfdk_aac", err.Message);
        await enc.FlushAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // A failed encoder yields no frames at all.
        Assert.False(enc.Output.TryRead(out _));
    }
}
