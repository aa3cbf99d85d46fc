using PortAudioSharp;

namespace SysaTix.Audio;

/// <summary>
/// Enumerates PortAudio devices. Ids are emitted as <c>pa:&lt;index&gt;</c> so the same
/// id string can be passed back to <see cref="PortAudioOutput"/> or other PA-backed sources.
/// </summary>
public sealed class PortAudioDeviceProvider : IAudioDeviceProvider
{
  public PortAudioDeviceProvider()
  {
    PortAudioRuntime.EnsureInitialized();
  }

  public IReadOnlyList<(string id, string display)> ListInputDevices() => Enumerate(input: true);

  public IReadOnlyList<(string id, string display)> ListOutputDevices() => Enumerate(input: false);

  private static IReadOnlyList<(string id, string display)> Enumerate(bool input)
  {
    var list = new List<(string, string)>();
    try
    {
      // An index is only stable while the device list is unchanged, so a stored "pa:N" can resolve
      // to another device after devices are added or removed.
      int count = PortAudio.DeviceCount;
      for (int i = 0; i < count; i++)
      {
        var info = PortAudio.GetDeviceInfo(i);
        bool matches = input ? info.maxInputChannels > 0 : info.maxOutputChannels > 0;
        if (matches) list.Add(($"pa:{i}", info.name));
      }
    }
    catch
    {
      // Backend unavailable — return empty list.
    }
    return list;
  }
}
