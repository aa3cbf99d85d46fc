using System.Text.Json.Serialization;

namespace SysaTix.Service;

/// <summary>
/// GPIO input mode. Defines how contact closures are interpreted.
/// <list type="bullet">
///   <item><description><c>Momentary</c> — pulse-only, using <c>OnPins</c> and <c>OffPins</c>.</description></item>
///   <item><description><c>Latching</c> — pin state held: HIGH = on, LOW = off.</description></item>
///   <item><description><c>FlipLatching</c> — each pulse toggles the state.</description></item>
/// </list>
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GpioTriggerMode
{
    /// <summary>
    /// Momentary reads the OnPins and OffPins lists; the latching modes act on pin state or pulses
    /// instead.
    /// </summary>
    Momentary,
    Latching,
    /// <summary>
    /// Serialised by name; renaming changes the stored value in settings.json.
    /// </summary>
    FlipLatching
}
