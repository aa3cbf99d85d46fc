using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace SysaTix.Core.Monitoring;

/// <summary>
/// Shared zero-copy publish/subscribe pipeline for encoded output packets.
/// </summary>
public interface IEncoderTap
{
	/// <summary>
	/// Publish a packet to all active subscribers.
	/// </summary>
	void Publish(in EncoderTapPacket packet);

	/// <summary>
	/// Subscribe to the packet stream using a non-blocking read pattern.
	/// </summary>
	ChannelReader<EncoderTapPacket> Subscribe(out Guid subscriptionId);

	/// <summary>
	/// Remove an active subscriber.
	/// </summary>
	void Unsubscribe(Guid subscriptionId);

	/// <summary>
	/// True when one or more transport subscribers are connected.
	/// </summary>
	bool HasSubscribers { get; }
}

/// <summary>
/// Identifies what an encoder tap packet carries, either an HLS segment or an ICY stream chunk.
/// </summary>
public enum PacketKind
{
	HlsSegment,
	IcyChunk
}
