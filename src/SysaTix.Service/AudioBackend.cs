using System.Text.Json.Serialization;

namespace SysaTix.Service;

/// <summary>
/// Capture driver selector.
/// <para>
/// <c>Auto</c> lets the service choose, <c>Wasapi</c> forces WASAPI,
/// <c>PortAudio</c> forces the PortAudio path.
/// </para>
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AudioBackend
{
    /// <summary>
    /// Auto is 0, so a missing or default value selects automatic choice.
    /// </summary>
    Auto = 0,
    Wasapi = 1,
    PortAudio = 2
}
