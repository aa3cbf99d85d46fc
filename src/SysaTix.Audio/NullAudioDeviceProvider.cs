namespace SysaTix.Audio;

/// <summary>
/// Default provider — no audio backend, no devices. Register the
/// PortAudio-backed provider in DI to enable real enumeration.
/// </summary>
public sealed class NullAudioDeviceProvider : IAudioDeviceProvider
{
  /// <summary>
  /// One shared empty array is returned for both directions, so callers get a non-null list with no
  /// allocation.
  /// </summary>
  private static readonly IReadOnlyList<(string id, string display)> Empty = Array.Empty<(string, string)>();

  /// <summary>
  /// Always empty; the id/display tuple shape matches the PortAudio provider.
  /// </summary>
  public IReadOnlyList<(string id, string display)> ListInputDevices() => Empty;

  public IReadOnlyList<(string id, string display)> ListOutputDevices() => Empty;
}
