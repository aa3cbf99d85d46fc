/*
 * Tests of the pipeline stage that turns timestamped PCM into numbered chunks and fans them out.
 * The tokenizer holds a validated token back for a configured span of audio and then emits it in
 * its own chunk with empty PCM, and the broadcaster gives each subscriber the same chunk objects
 * in a bounded queue that drops the oldest chunk.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SysaTix.Core.Models;
using SysaTix.Pipeline;

namespace SysaTix.Audio.Tests;

public class PipelineTests
{
    [Fact]
    public void TokenizerService_emits_the_token_after_the_configured_delay_of_audio()
    {
        var tokenizer = new TokenizerService(new TokenizerConfig { TokenDelaySeconds = 0.5 },
            NullLogger<TokenizerService>.Instance);
        var (_, reader) = tokenizer.Broadcaster.Subscribe();
        double clock = Math.Floor(AudioTests.UnixNow) - 100;   // audio stamped before the token
        var block = new byte[PcmFormat.Default.SecondsToBytes(0.01)];

        for (int i = 0; i < 100; i++) tokenizer.OnPcm(clock + i * 0.01, block);
        var token = new Token(((long)AudioTests.UnixNow).ToString(), "test");
        tokenizer.OnTokenValidated(token);                      // lands on the block at clock + 0.99
        for (int i = 100; i < 300; i++) tokenizer.OnPcm(clock + i * 0.01, block);

        var chunks = new List<MarkedPcmChunk>();
        while (reader.TryRead(out var c)) chunks.Add(c);
        // Sequence numbers start at 1 and run without gaps, the token's own chunk included.
        Assert.Equal(Enumerable.Range(1, chunks.Count).Select(n => (long)n), chunks.Select(c => c.Sequence));
        int at = chunks.FindIndex(c => c.Tokens.Count > 0);
        Assert.Same(token, Assert.Single(chunks[at].Tokens));
        Assert.Empty(chunks[at].Pcm);
        Assert.Equal(150, chunks.Take(at).Count(c => c.Pcm.Length > 0));   // 0.5 s after its block
        // The last audio chunk before the token is block 149: the token's block at clock + 0.99
        // plus 0.5 s of 10 ms blocks.
        Assert.Equal(clock + 1.49, chunks[at - 1].WordClock!.Value, 6);
    }

    [Fact]
    public void ChunkBroadcaster_fans_out_to_each_subscriber_and_drops_the_oldest_when_full()
    {
        var broadcaster = new ChunkBroadcaster();
        var (idA, a) = broadcaster.Subscribe();
        var (idB, b) = broadcaster.Subscribe();

        // 501 chunks into a queue that holds 500 drop exactly one, the oldest.
        for (long n = 1; n <= 501; n++) broadcaster.Broadcast(new MarkedPcmChunk(n, [], [], n));

        Assert.True(a.TryRead(out var firstA));
        Assert.True(b.TryRead(out var firstB));
        Assert.Equal(2, firstA.Sequence);                       // chunk 1 dropped
        Assert.Same(firstA, firstB);
        Assert.Equal(1, broadcaster.GetDropCount(idA));
        // 500 chunks are left after the drop, and one of them was read from b.
        Assert.Equal(499, broadcaster.GetQueueDepth(idB));
    }
}
