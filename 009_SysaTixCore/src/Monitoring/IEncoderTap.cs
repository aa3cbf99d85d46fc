using System.Threading.Channels;

namespace SysaTix.Core.Monitoring;

public interface IEncoderTap
{
  bool HasSubscribers { get; }

  /// <summary>
  /// Called on the encoder path, so implementations must not block.
  /// </summary>
  void Publish(in EncoderTapPacket packet);

  /// <summary>
  /// The returned reader only gets packets published after this call.
  /// </summary>
  ChannelReader<EncoderTapPacket> Subscribe(out Guid subscriptionId);
  void Unsubscribe(Guid subscriptionId);
}

public readonly record struct StreamKey(string Codec, string Bitrate);

public readonly record struct EncoderTapPacket(
  StreamKey Key,
  PacketKind Kind,
  ReadOnlyMemory<byte> Payload,
  long MonotonicIndex,
  DateTime CapturedUtc);
