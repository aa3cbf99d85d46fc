/*
 * Lists active WASAPI capture or render endpoints as id and friendly-name pairs, with both public
 * methods sharing one enumeration routine.
 */
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;

namespace SysaTix.Audio;

/// <summary>
/// WASAPI-backed device enumeration of active capture and render endpoints.
/// Returns an empty list if enumeration fails.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WasapiDeviceProvider : IAudioDeviceProvider
{
    public IReadOnlyList<(string id, string display)> ListInputDevices()
    {
        return Enumerate(DataFlow.Capture);
    }

    public IReadOnlyList<(string id, string display)> ListOutputDevices()
    {
        return Enumerate(DataFlow.Render);
    }

    /// <summary>
    /// Only endpoints in the Active state are returned; disabled or unplugged devices are left out.
    /// </summary>
    private static IReadOnlyList<(string id, string display)> Enumerate(DataFlow flow)
    {
        try
        {
            var enumerator = new MMDeviceEnumerator();
            return enumerator
                .EnumerateAudioEndPoints(flow, DeviceState.Active)
                .Select(d => (d.ID, d.FriendlyName))
                .ToList();
        }
        catch
        {
            // Any failure while enumerating yields an empty list instead of an exception.
            return Array.Empty<(string id, string display)>();
        }
    }
}
