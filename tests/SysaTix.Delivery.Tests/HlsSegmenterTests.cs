using System.Globalization;
using System.Threading.Channels;
using Microsoft.Extensions.Logging.Abstractions;
using SysaTix.Core.Models;
using SysaTix.Delivery.Encoding;
using SysaTix.Delivery.Segmenting;
using SysaTix.Pipeline;

namespace SysaTix.Delivery.Tests;

public class HlsSegmenterTests
{
    [Fact]
    public async Task Cuts_at_a_token_and_at_the_max_period_with_names_and_frame_counts()
    {
        // On a comma-decimal host the token's event time with a dot still reads the same.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var seg = new HlsSegmenter(
                new HlsSegmenterConfig { MinPeriodSeconds = 1, MaxPeriodSeconds = 3, FlipBitCheck = c => c?.Category == "COM1" },
                new FfmpegEncoderConfig { Codec = "aac", Bitrate = "64k" },
                new SegmentNamer("aac"),
                NullLogger<HlsSegmenter>.Instance);
            var input = Channel.CreateUnbounded<MarkedPcmChunk>();
            var run = seg.RunAsync(input.Reader, CancellationToken.None);

            var token = new Token("1700000000.5") { Card = new Card { Title = "Spot", Category = "COM1" } };
            token.Validate();
            // 100 ms chunks at twice real time: 2.1 s with the token on the last chunk, 3.0 s to the max
            // cut, then 0.5 s left for the final segment.
            for (int i = 1; i <= 56; i++)
            {
                await input.Writer.WriteAsync(new MarkedPcmChunk(null, Loopback.Tone(0.1), i == 21 ? [token] : [], i));
                await Task.Delay(50);
            }
            input.Writer.Complete();
            await run.WaitAsync(TimeSpan.FromSeconds(20));

            var segments = new List<Segment>();
            await foreach (var s in seg.Output.Reader.ReadAllAsync()) segments.Add(s);
            Assert.Equal(
                ["segment-00000001-1700000000.5.aac", "segment-00000002-1700000000.5.aac", "segment-00000003-1700000000.5.aac"],
                segments.Select(s => s.Name));
            // 8192 PCM bytes per frame: 2.1 s, 3.0 s and 0.5 s.
            Assert.Equal([49, 70, 11], segments.Select(s => s.FrameCount));
            Assert.Equal(1700000000.5, segments[0].EventId);
            Assert.Equal("Spot", segments[0].Card?.Title);
            // Only the token's COM1 card flips the ADTS copyright bit.
            Assert.Equal(0x20, segments[0].Data[3] & 0x20);
            Assert.Equal(0, segments[1].Data[3] & 0x20);

            var (seconds, errors) = await Loopback.DecodeAsync(segments.SelectMany(s => s.Data).ToArray(), "aac");
            Assert.Equal("", errors);
            Assert.InRange(seconds, 5.4, 5.8);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
