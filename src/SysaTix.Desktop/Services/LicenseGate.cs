using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SysaTix.Desktop.Services;

/// <summary>
/// Client-side license tier ladder and codec gate, plus a small modal helper for notices and
/// upgrade prompts.
///
/// Tier ladder, low → high: Expired(-1) → Trial(0) → Basic(1) → Standard(2) → Pro(3) → Premium(4).
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// Ranks are compared numerically; lookups ignore case, so "pro" and "PRO" both rank 3. A new
    /// tier must slot into this numbering to gate correctly.
    /// </summary>
    private static readonly Dictionary<string, int> Rank = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Expired"]  = -1,
        ["Trial"]    = 0,
        ["Basic"]    = 1,
        ["Standard"] = 2,
        ["Pro"]      = 3,
        ["Premium"]  = 4,
    };

    public static bool TierAtLeast(string currentTier, string requiredTier)
    {
        // A null or unrecognised current tier counts as Trial (0), so it passes Trial gates but
        // nothing above.
        int have = Rank.TryGetValue(currentTier ?? "", out var h) ? h : 0;
        // An unrecognised required tier ranks 99, above every known tier, so a misspelt
        // requirement always fails closed.
        int need = Rank.TryGetValue(requiredTier, out var n) ? n : 99;
        return have >= need;
    }

    /// <summary>
    /// Minimum tier needed to select a codec, or null when every tier can use it (MP3 is free
    /// on every tier — Expired included).
    /// </summary>
    public static CodecRequirement? RequiredTierForCodec(string codec)
    {
        // The codec string must be non-null; comparison ignores case, so "MP3" is free as well.
        if (codec.Equals("mp3", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (codec.Equals("aac", StringComparison.OrdinalIgnoreCase)
            || codec.Equals("heaac", StringComparison.OrdinalIgnoreCase))
        {
            // AAC-LC and HE-AAC share one Pro requirement; every other codec falls through to
            // Standard below.
            return new CodecRequirement(
                "Pro",
                "AAC Codec Requires Pro",
                "AAC-LC and HE-AAC codecs are available in the Pro tier and above.");
        }
        // Anything else non-MP3 — Opus, Ogg Vorbis, FLAC, or an unrecognised codec string.
        return new CodecRequirement(
            "Standard",
            codec.ToUpperInvariant() + " Codec Requires Standard",
            "Non-MP3 codecs (Opus, Ogg Vorbis, FLAC) require the Standard tier.");
    }

    /// <summary>
    /// Tier is a key of the rank table, so it can be passed straight to TierAtLeast and
    /// ShowUpgradeAsync.
    /// </summary>
    public sealed record CodecRequirement(string Tier, string Title, string Message);

    /// <summary>
    /// Fetches the current license tier, or returns null when the fetch throws (showing a brief
    /// "couldn't verify" notice when an owner window is given). This never falls back to a
    /// guessed default tier.
    /// </summary>
    public static async Task<string?> FetchTierOrWarnAsync(EngineClient engine, Window? owner)
    {
        try
        {
            // Any exception from the engine call, of whatever type, is treated as an unverified
            // license.
            return (await engine.GetLicenseAsync()).Tier;
        }
        catch
        {
            // A null owner suppresses the notice so callers without a window still get the null
            // result.
            if (owner != null)
            {
                await ShowNoticeAsync(owner, "Couldn't Verify License",
                    "The license tier couldn't be read from the engine. Check that the service is running and try again.");
            }
            // Null means unknown; callers must decide whether to block rather than assume a tier.
            return null;
        }
    }

    public static Task ShowNoticeAsync(Window owner, string title, string message)
    {
        return ShowDialogCoreAsync(owner, title, message, null);
    }

    public static Task ShowUpgradeAsync(Window owner, string title, string message, string requiredTier)
    {
        return ShowDialogCoreAsync(owner, title, message, requiredTier);
    }

    /// <summary>
    /// A null requiredTier hides the "Requires … tier" line, which is how the plain notice differs
    /// from the upgrade prompt.
    /// </summary>
    private static async Task ShowDialogCoreAsync(Window owner, string title, string message, string? requiredTier)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 460,
            Height = 220,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var okButton = new Button
        {
            Content = "OK",
            Background = Brush.Parse("#007aff"),
            Foreground = Brushes.White,
            Padding = new Avalonia.Thickness(18, 4)
        };
        okButton.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 14, Margin = new Avalonia.Thickness(20, 18, 20, 6) },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Avalonia.Thickness(20, 0, 20, 10) },
                new TextBlock
                {
                    Text = requiredTier == null ? "" : "Requires " + requiredTier + " tier or higher.",
                    IsVisible = requiredTier != null,
                    FontSize = 11,
                    Foreground = Brush.Parse("#6e6e73"),
                    Margin = new Avalonia.Thickness(20, 0, 20, 12)
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Avalonia.Thickness(20, 8, 20, 16),
                    Children = { okButton }
                }
            }
        };

        // Modal to the owner; the task completes only when the dialog closes, through OK or the
        // window frame.
        await dialog.ShowDialog(owner);
    }
}
