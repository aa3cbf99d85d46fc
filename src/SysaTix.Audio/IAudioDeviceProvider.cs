namespace SysaTix.Audio;

/// <summary>
/// Lists audio devices as (id, display name) pairs.
/// </summary>
public interface IAudioDeviceProvider
{
    IReadOnlyList<(string id, string display)> ListInputDevices();
    IReadOnlyList<(string id, string display)> ListOutputDevices();
}
