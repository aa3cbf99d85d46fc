/*
 * Holds serial GPIO input settings, defaulting to disabled, active-high, 50 ms debounce, momentary
 * mode and empty on/off pin lists.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SysaTix.Service;

public sealed class GpioSettings
{
    public bool Enabled { get; set; } = false;
    public string? ComPort { get; set; }
    public bool ActiveHigh { get; set; } = true;
    public int DebounceMs { get; set; } = 50;
    public GpioTriggerMode Mode { get; set; } = GpioTriggerMode.Momentary;
    public List<int> OnPins { get; set; } = new();
    public List<int> OffPins { get; set; } = new();
}
