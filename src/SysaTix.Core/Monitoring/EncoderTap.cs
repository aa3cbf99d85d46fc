/*
 * Fans each published packet out to every subscriber's own bounded channel, keyed by a
 * subscription id, so a slow reader loses its oldest packets instead of stalling the publisher. A
 * volatile counter of registered subscribers lets Publish return at once when there are none.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace SysaTix.Core.Monitoring;

public sealed class EncoderTap : IEncoderTap
{
  private readonly ConcurrentDictionary<Guid, Channel<EncoderTapPacket>> _subs = new();
  private const int DefaultCapacity = 256;

  private volatile int _subCount;

  public bool HasSubscribers => _subCount > 0;

  public void Publish(in EncoderTapPacket packet)
  {
    if (_subCount == 0)
      return;

    foreach (Channel<EncoderTapPacket> channel in _subs.Values)
    {
      // A full channel discards its oldest packet to make room; a channel already completed by
      // Unsubscribe refuses the write.
      _ = channel.Writer.TryWrite(packet);
    }
  }

  public ChannelReader<EncoderTapPacket> Subscribe(out Guid subscriptionId)
  {
    Channel<EncoderTapPacket> channel = Channel.CreateBounded<EncoderTapPacket>(new BoundedChannelOptions(DefaultCapacity)
    {
      FullMode = BoundedChannelFullMode.DropOldest,
      SingleReader = true,
      SingleWriter = false
    });

    subscriptionId = Guid.NewGuid();
    _subs[subscriptionId] = channel;

    _ = Interlocked.Increment(ref _subCount);
    return channel.Reader;
  }

  public void Unsubscribe(Guid subscriptionId)
  {
    if (!_subs.TryRemove(subscriptionId, out Channel<EncoderTapPacket>? channel))
    {
      return;
    }

    // Only a successful removal decrements, so repeating an id leaves the count unchanged.
    _ = Interlocked.Decrement(ref _subCount);
    _ = channel.Writer.TryComplete();
  }
}
