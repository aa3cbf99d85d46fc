/*
 * Tests EncoderTap subscription: only packets published after Subscribe reach the reader, and
 * Unsubscribe clears HasSubscribers and completes the reader.
 */
using SysaTix.Core.Monitoring;

namespace SysaTix.Tests;

public class EncoderTapTests
{
    private static EncoderTapPacket Packet(long index) =>
        new(new StreamKey("mp3", "128k"), PacketKind.IcyChunk, new byte[] { 1, 2, 3 }, index, DateTime.UtcNow);

    [Fact]
    public void Subscriber_gets_packets_published_after_it_subscribed_until_it_unsubscribes()
    {
        var tap = new EncoderTap();
        // Published while nobody is subscribed, so this packet never reaches the later reader.
        tap.Publish(Packet(0));
        var reader = tap.Subscribe(out var id);
        Assert.True(tap.HasSubscribers);

        tap.Publish(Packet(1));
        Assert.True(reader.TryRead(out var got));
        Assert.Equal(1, got.MonotonicIndex);
        Assert.False(reader.TryRead(out _));

        tap.Unsubscribe(id);
        Assert.False(tap.HasSubscribers);
        // Unsubscribing completes the reader as well as removing the subscriber.
        Assert.True(reader.Completion.IsCompleted);
    }
}
