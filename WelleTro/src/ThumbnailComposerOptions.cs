/*
 * Holds the thumbnail composition settings as one immutable positional record in which every
 * parameter has a default, so callers can build it with no arguments and change single values
 * through with-expressions.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// Record equality compares every property, but the two override dictionaries compare by reference
/// rather than by content, and they and the nullable colors default to null, not empty.
/// </summary>
public sealed record ThumbnailComposerOptions(
    string Placement = "full-left",
    int PanelWidthPercent = 37,
    int PanelHeightPercent = 100,
    int TextOverhangPercent = 6,
    string Palette = "gold",
    string TextColorMode = "last-accent",
    string FontFamily = "Impact",
    int TextSizePercent = 82,
    string? PanelPrimaryColor = null,
    string? PanelSecondaryColor = null,
    string? DarkPrimaryColor = null,
    string? DarkSecondaryColor = null,
    string? PrimaryTextColor = null,
    string? AccentTextColor = null,
    string? EdgeColor = null,
    int TextOffsetXPercent = 0,
    int TextOffsetYPercent = 0,
    int ImageOffsetXPercent = 0,
    int ImageOffsetYPercent = 0,
    int PanelAngleDegrees = 0,
    string ImageFitMode = "cover",
    int ImageZoomPercent = 100,
    string LineLayoutMode = "auto",
    IReadOnlyDictionary<int, string>? WordColorOverrides = null,
    IReadOnlyDictionary<int, int>? WordSizeOverrides = null);
