/*
 * Does nothing on publish; Subscribe hands out an empty id and a reader of a fresh channel that is
 * never written to.
 */
using System.Threading.Channels;

namespace SysaTix.Core.Monitoring;

public sealed class NoopEncoderTap : IEncoderTap
{
  public bool HasSubscribers => false;

  public void Publish(in EncoderTapPacket packet) { }

  public ChannelReader<EncoderTapPacket> Subscribe(out Guid subscriptionId)
  {
    subscriptionId = Guid.Empty;
    return Channel.CreateUnbounded<EncoderTapPacket>().Reader;
  }

  public void Unsubscribe(Guid subscriptionId) { }
}
