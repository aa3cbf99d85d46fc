/*
 * Static tables describe seven named processing chains and four default compressor bands, and
 * ApplySliders sends the current settings to the engine. SinNames, SinColors, SinDescs and Presets
 * each hold seven entries in the same order. ApplySliders posts its work to the UI thread, where
 * BuildPayload produces what PutProcessorAsync receives.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

public partial class ProcessorView : UserControl
{
    // ─── Chains 1–7 ───────────
    private static readonly string[] SinNames = { "SLOTH", "ENVY", "PRIDE", "LUST", "WRATH", "GREED", "GLUTTONY" };
    /// <summary>
    /// Hex colour strings, one for each entry of SinNames at the same index.
    /// </summary>
    private static readonly string[] SinColors = { "#884433", "#aa4422", "#cc2200", "#dd3300", "#cc5500", "#997700", "#2266aa" };
    private static readonly string[] SinDescs =
    {
        "Barely breathing. A whisper of processing — for purists and cowards.",
        "Green with envy of louder stations. A gentle nudge toward the fire.",
        "Confident and polished. Pride before the fall.",
        "The Voice. The lush sweet spot every engineer chases.",
        "Anger made audible. Punchy, aggressive, take no prisoners.",
        "Take everything. Maximum loudness. The audience gets what you hoard.",
        "ALL OF IT. No dynamics survive. Maximum carnage.",
    };

    /// <summary>
    /// Each row passes its fifteen values to the SinPreset constructor by position, so reordering
    /// them changes which parameter gets which value.
    /// </summary>
    private static readonly SinPreset[] Presets =
    {
        new(-21f, -1f, true, -7.5f, -21f, 1010f, 3000f, 8f, -8f, -1f, 3f, false, 0.35f, 0.12f, 2.5f),
        new(-23f, -1f, false, -2f, -23f, 2000f, 5000f, 6f, -6f, -1f, 3f, false, 0.3f, 0.08f, 2f),
        new(-18f, -1f, true, -1.5f, -18f, 407f, 6500f, 10f, -10f, -1f, 3f, true, 0.4f, 0.15f, 3f),
        new(-16f, -1f, true, 6f, -16f, 517f, 2000f, 12f, -12f, -1f, 3f, true, 0.49f, 0.18f, 5f),
        new(-14f, -0.6f, true, 8f, -2.5f, 322f, 4650f, 14f, -14f, -0.6f, 5f, true, 0.59f, 0.22f, 7f),
        new(-16f, 1.9f, true, 2.5f, -9f, 136f, 7150f, 14f, -27f, 0f, 3f, true, 0.34f, 0.1f, 5f),
        new(-6f, 1.7f, true, 20f, 0f, 1f, 1050f, 26f, -21f, 0f, 3f, true, 0.5f, 0.18f, 5f),
    };

    /// <summary>
    /// Four bands from lowest to highest frequency, with each Label giving that band's range.
    /// </summary>
    private static readonly (string Band, string Label, float Threshold, float Ratio, float Attack, float Release, float Makeup)[] BandDefaults =
    {
        ("Bass", "< 200 Hz", -24f, 3f, 50f, 200f, 2f),
        ("Mid", "200–2000 Hz", -20f, 3f, 20f, 150f, 1f),
        ("Presence", "2–8 kHz", -20f, 3f, 10f, 100f, 1f),
        ("High", "> 8 kHz", -18f, 2f, 5f, 80f, 0f),
    };

    /// <summary>
    /// The argument is ignored, so any caller can pass null.
    /// </summary>
    private void ApplySliders(object? _)
    {
        // Post returns at once without waiting for the send, so this can be called from any
        // thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            // Exceptions from building or sending are discarded, and a failed update simply does
            // not reach the engine.
            try { await _engine.PutProcessorAsync(BuildPayload()); } catch { }
        });
    }
}
