using System.Text.Json.Serialization;

namespace SysaTix.Service;

/// <summary>
/// Audio source kind. Persists as its name via JsonStringEnumConverter so
/// settings.json remains human-readable.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AudioSourceType
{
    /// <summary>
    /// Stored by name, so renaming a member breaks existing settings.json files.
    /// </summary>
    Wasapi,
    Rtp,
    WasapiLoopback,
    None
}
