using System.Threading.Channels;

namespace SysaTix.Core.Monitoring;

/// <summary>
/// Shared zero-copy publish/subscribe pipeline for encoded output packets.
/// </summary>
public interface IEncoderTap
{
  /// <summary>
  /// True when one or more transport subscribers are connected.
  /// </summary>
  bool HasSubscribers { get; }

  /// <summary>
  /// Publish a packet to all active subscribers.
  /// Called on the encoder path, so implementations must not block.
  /// </summary>
  void Publish(in EncoderTapPacket packet);

  /// <summary>
  /// Subscribe to the packet stream using a non-blocking read pattern.
  /// The returned reader only gets packets published after this call.
  /// </summary>
  ChannelReader<EncoderTapPacket> Subscribe(out Guid subscriptionId);

  /// <summary>
  /// Remove an active subscriber.
  /// </summary>
  void Unsubscribe(Guid subscriptionId);
}

/// <summary>
/// Identifies what an encoder tap packet carries, either an HLS segment or an ICY stream chunk.
/// </summary>
public enum PacketKind
{
  HlsSegment,
  IcyChunk
}

public readonly record struct StreamKey(string Codec, string Bitrate);

public readonly record struct EncoderTapPacket(
  StreamKey Key,
  PacketKind Kind,
  ReadOnlyMemory<byte> Payload,
  long MonotonicIndex,
  DateTime CapturedUtc);
