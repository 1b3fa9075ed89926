using System.Collections.Generic;
using System.Drawing;

namespace WelleTro;

// ----- Options record ----------------------------------------------
// Carries every preset knob passed to the renderer.
public sealed record TextTreatmentOptions(
    string Placement = "full-left",
    int PanelWidthPercent = 37,
    int PanelHeightPercent = 100,
    int TextOverhangPercent = 6,
    string Palette = "gold",
    string TextColorMode = "last-accent",
    string FontFamily = "Impact",
    int TextSizePercent = 82,
    // Optional explicit colour overrides, null when not set.
    string? PanelPrimaryColor = null,
    string? PanelSecondaryColor = null,
    string? DarkPrimaryColor = null,
    string? DarkSecondaryColor = null,
    string? PrimaryTextColor = null,
    string? AccentTextColor = null,
    string? EdgeColor = null,
    int TextOffsetXPercent = 0,
    int TextOffsetYPercent = 0,
    int PanelAngleDegrees = 0,
    int PanelOpacityPercent = 100,
    string LineLayoutMode = "auto",
    // Per-word overrides, keyed by word index.
    // WordColorOverrides: index -> colour.
    // WordSizeOverrides:  index -> size percent.
    IReadOnlyDictionary<int, string>? WordColorOverrides = null,
    IReadOnlyDictionary<int, int>? WordSizeOverrides = null);

/// <summary>
/// Pairs a stored Key with the label shown to the user for a style choice.
/// </summary>
public sealed record TextTreatmentStyle(string Key, string DisplayName)
{
    /// <summary>
    /// Returns only the display name so pickers list the readable label, while the Key stays
    /// available for matching to the options record.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// Bundles one named colour set. Its Key is the value matched by the Palette string in the options
/// record.
/// </summary>
public sealed record TextTreatmentPalette(
    string Key,
    string DisplayName,
    Color PrimaryText,
    Color AccentText,
    Color PanelPrimary,
    Color PanelSecondary,
    Color DarkPrimary,
    Color DarkSecondary,
    Color Edge)
{
    /// <summary>
    /// Shows the display name in pickers; the colours and Key are not part of the text, so two
    /// palettes with equal names look alike in a list.
    /// </summary>
    public override string ToString() => DisplayName;
}
