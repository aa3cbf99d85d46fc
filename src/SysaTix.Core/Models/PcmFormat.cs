namespace SysaTix.Core.Models;

/// <summary>
/// Defines the characteristics of uncompressed PCM audio.
/// Used to properly compute buffer sizes and detect stalls.
/// </summary>
public sealed record PcmFormat
{
	/// <summary>
	/// Default format: 48kHz, 16-bit, stereo.
	/// This matches what TTS engines, HLS players, and cross-fade buffers use.
	/// </summary>
	public static readonly PcmFormat Default = new();

	/// <summary>
	/// Sample rate in Hz. Standard broadcast rate is 48kHz.
	/// </summary>
	public int SampleRate { get; init; } = 48000;

	/// <summary>
	/// Number of audio channels. 2 = stereo.
	/// </summary>
	public int Channels { get; init; } = 2;

	/// <summary>
	/// Bits per sample. 16-bit is CD quality.
	/// </summary>
	public int BitsPerSample { get; init; } = 16;

	/// <summary>
	/// Bytes per sample (per channel).
	/// </summary>
	public int BytesPerSample => BitsPerSample / 8;

	/// <summary>
	/// Bytes per frame (all channels combined).
	/// </summary>
	public int BytesPerFrame => Channels * BytesPerSample;

	/// <summary>
	/// Compute how many bytes of PCM represent a given duration.
	/// Rounds to nearest frame boundary.
	/// </summary>
	public int SecondsToBytes(double seconds)
		=> (int)(Math.Round(seconds * SampleRate) * BytesPerFrame);

	/// <summary>
	/// Compute duration in seconds from a byte count.
	/// </summary>
	public double BytesToSeconds(int bytes)
		=> (double)bytes / BytesPerFrame / SampleRate;
}
