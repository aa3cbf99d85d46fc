using System.Text.Json.Serialization;

namespace SysaTix.Service;

/// <summary>
/// Broadcast automation / playout system selector.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AutomationType
{
    /// <summary>
    /// No explicit values; reordering members changes their integers, though JSON stores names.
    /// </summary>
    WideOrbit,
    Enco,
    NexGen,
    Zetta,
    Rivendell,
    RadioBoss,
    IMediaTouch,
    AudioVault,
    Maestro,
    Faai,
    Custom,
    None
}
