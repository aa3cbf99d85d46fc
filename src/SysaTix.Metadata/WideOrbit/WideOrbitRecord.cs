/*
 * Holds one parsed entry as the raw text fields of a packet, with defaults so that an absent field
 * reads as empty text and an absent duration reads as 20000 ms. The numeric properties parse those
 * strings on every access and fall back to a fixed value instead of throwing.
 */
using System.Globalization;

namespace SysaTix.Metadata.WideOrbit;

/// <summary>
/// A single parsed record from a WOMS SS32 XML packet.
/// StackPos is empty string for the currently-playing track.
/// </summary>
public sealed record WideOrbitRecord
{
    public string SchedTime  { get; init; } = string.Empty;
    public string AirTime    { get; init; } = string.Empty;
    public string StackPos   { get; init; } = string.Empty;
    public string Title      { get; init; } = string.Empty;
    public string Artist     { get; init; } = string.Empty;
    public string Album      { get; init; } = string.Empty;
    public string Trivia     { get; init; } = string.Empty;
    public string Category   { get; init; } = string.Empty;
    public string Cart       { get; init; } = string.Empty;
    public string Intro      { get; init; } = string.Empty;
    public string End        { get; init; } = string.Empty;
    public string Station    { get; init; } = string.Empty;
    public string DurationMs { get; init; } = "20000";
    public string MediaType  { get; init; } = string.Empty;
    public string Label      { get; init; } = string.Empty;
    public string Publisher  { get; init; } = string.Empty;

    public bool IsCurrentlyPlaying => string.IsNullOrEmpty(StackPos);

    /// <summary>
    /// Parsed with the invariant culture, so "183500" gives 183.5 seconds, while text that is not a
    /// number gives 20 seconds.
    /// </summary>
    public double DurationSeconds
        => double.TryParse(DurationMs, NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) ? ms / 1000.0 : 20.0;

    /// <summary>
    /// Only whole numbers parse, so "8000" gives 8000, while "8.5" or empty text gives 0, which the
    /// translator treats as having no intro.
    /// </summary>
    public int IntroMs
        => int.TryParse(Intro, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
