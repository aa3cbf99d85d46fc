/*
 * Fans each chunk out to every subscriber's own bounded channel, keyed by a fresh Guid, and keeps
 * a per-subscriber count of overflowed writes. Subscribe creates the channel and a zero counter
 * together. Unsubscribe removes both and completes the writer. CompleteAll completes every writer
 * but leaves the entries registered, so depth and drop queries still answer until Unsubscribe.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace SysaTix.Pipeline;

public sealed class ChunkBroadcaster
{
    private const int BoundedCapacity = 500;
    private readonly ConcurrentDictionary<Guid, Channel<MarkedPcmChunk>> _channels = new();
    private readonly ConcurrentDictionary<Guid, long> _drops = new();

    public (Guid Id, ChannelReader<MarkedPcmChunk> Reader) Subscribe()
    {
        var id = Guid.NewGuid();
        // With DropOldest a write never waits or fails for lack of room: at 500 queued items the
        // oldest one is discarded to make space.
        var channel = Channel.CreateBounded<MarkedPcmChunk>(new BoundedChannelOptions(BoundedCapacity)
        {
            SingleReader = true,
            SingleWriter = true,
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.DropOldest,
        });
        _channels[id] = channel;
        _drops[id] = 0;
        return (id, channel.Reader);
    }

    public void Unsubscribe(Guid id)
    {
        if (_channels.TryRemove(id, out var ch))
            ch.Writer.TryComplete();
        _drops.TryRemove(id, out _);
    }

    public void CompleteAll()
    {
        foreach (var (_, ch) in _channels)
            ch.Writer.TryComplete();
    }

    public int GetQueueDepth(Guid id) =>
        _channels.TryGetValue(id, out var ch) ? ch.Reader.Count : 0;

    public long GetDropCount(Guid id) =>
        _drops.TryGetValue(id, out var n) ? n : 0;

    public void Broadcast(MarkedPcmChunk chunk)
    {
        foreach (var (id, ch) in _channels)
        {
            // The count is checked before the write, so a full queue records one drop and the
            // write then evicts the oldest chunk; for example, a reader 500 chunks behind gains
            // one drop per broadcast.
            if (ch.Reader.Count >= BoundedCapacity)
            {
                _drops.AddOrUpdate(id, 1L, (_, n) => n + 1);
            }
            ch.Writer.TryWrite(chunk);
        }
    }
}
