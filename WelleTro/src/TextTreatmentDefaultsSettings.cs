/*
 * Holds text-treatment layout and colour defaults and stores them as indented JSON in the shared
 * settings directory. Load returns built-in defaults when the file is missing or unreadable;
 * otherwise it deserialises the file and passes the result through Normalize. Normalize clamps the
 * numeric ranges, hands palette, colour-mode, font and colour strings to TextTreatmentRenderer,
 * and refills blank placement and overlay strings. Save runs the same Normalize and stamps version
 * 5 before writing; unlike the narration defaults, Load never writes the file and applies no
 * version migration.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

public sealed class TextTreatmentDefaultsSettings
{
    [JsonPropertyName("placement")]
    public string Placement { get; set; } = "full-left";

    [JsonPropertyName("panel_width_percent")]
    public int PanelWidthPercent { get; set; } = 37;

    [JsonPropertyName("panel_height_percent")]
    public int PanelHeightPercent { get; set; } = 100;

    [JsonPropertyName("text_overhang_percent")]
    public int TextOverhangPercent { get; set; } = 6;

    [JsonPropertyName("palette")]
    public string Palette { get; set; } = "gold";

    [JsonPropertyName("text_color_mode")]
    public string TextColorMode { get; set; } = "last-accent";

    [JsonPropertyName("font_family")]
    public string FontFamily { get; set; } = "Impact";

    [JsonPropertyName("text_size_percent")]
    public int TextSizePercent { get; set; } = 82;

    [JsonPropertyName("panel_angle_degrees")]
    public int PanelAngleDegrees { get; set; }

    [JsonPropertyName("panel_primary_color")]
    public string? PanelPrimaryColor { get; set; }

    [JsonPropertyName("panel_secondary_color")]
    public string? PanelSecondaryColor { get; set; }

    [JsonPropertyName("dark_primary_color")]
    public string? DarkPrimaryColor { get; set; }

    [JsonPropertyName("dark_secondary_color")]
    public string? DarkSecondaryColor { get; set; }

    [JsonPropertyName("primary_text_color")]
    public string? PrimaryTextColor { get; set; }

    [JsonPropertyName("accent_text_color")]
    public string? AccentTextColor { get; set; }

    [JsonPropertyName("edge_color")]
    public string? EdgeColor { get; set; }

    [JsonPropertyName("text_offset_x_percent")]
    public int TextOffsetXPercent { get; set; }

    [JsonPropertyName("text_offset_y_percent")]
    public int TextOffsetYPercent { get; set; }

    [JsonPropertyName("overlay_style")]
    public string OverlayStyle { get; set; } = "bold-overhang";

    [JsonPropertyName("overlay_position")]
    public string OverlayPosition { get; set; } = "center_left";

    [JsonPropertyName("classic_font_size")]
    public int ClassicFontSize { get; set; } = 36;

    [JsonPropertyName("classic_box")]
    public bool ClassicBox { get; set; } = true;

    [JsonPropertyName("overlay_panel_opacity_percent")]
    public int OverlayPanelOpacityPercent { get; set; } = 100;

    [JsonPropertyName("settings_version")]
    public int SettingsVersion { get; set; } = 5;

    public static string SettingsPath => Path.Combine(
        ChatGptIntegrationSettings.SettingsDirectory,
        "text-treatment-defaults.json");

    /// <summary>
    /// Never throws: any read, parse or normalisation error yields a fresh default object.
    /// </summary>
    public static TextTreatmentDefaultsSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                // Returned without Normalize; the initializer values already lie inside every
                // clamp range.
                return new TextTreatmentDefaultsSettings();
            }

            var loaded = JsonSerializer.Deserialize<TextTreatmentDefaultsSettings>(
                File.ReadAllText(SettingsPath),
                FcJson.Options);
            // A file holding just null falls back to defaults, which still go through Normalize.
            var settings = loaded ?? new TextTreatmentDefaultsSettings();
            settings.Normalize();
            return settings;
        }
        catch
        {
            return new TextTreatmentDefaultsSettings();
        }
    }

    /// <summary>
    /// Normalize runs first, so out-of-range values set in memory are clamped before they reach
    /// disk; SettingsVersion is only stamped here and is never read back to migrate anything.
    /// </summary>
    public void Save()
    {
        Normalize();
        SettingsVersion = 5;
        Directory.CreateDirectory(ChatGptIntegrationSettings.SettingsDirectory);
        File.WriteAllText(
            SettingsPath,
            JsonSerializer.Serialize(this, new JsonSerializerOptions(FcJson.Options) { WriteIndented = true }));
    }

    /// <summary>
    /// Private, so values assigned directly to properties stay unclamped until the next Save or
    /// Load.
    /// </summary>
    private void Normalize()
    {
        // Example: a panel width of 5 becomes 12 and 130 becomes 100, and an angle of -60 becomes
        // -45.
        PanelWidthPercent = Math.Clamp(PanelWidthPercent, 12, 100);
        PanelHeightPercent = Math.Clamp(PanelHeightPercent, 12, 100);
        PanelAngleDegrees = Math.Clamp(PanelAngleDegrees, -45, 45);
        TextOverhangPercent = Math.Clamp(TextOverhangPercent, 0, 20);
        ClassicFontSize = Math.Clamp(ClassicFontSize, 12, 144);
        OverlayPanelOpacityPercent = Math.Clamp(OverlayPanelOpacityPercent, 0, 100);
        TextSizePercent = Math.Clamp(TextSizePercent, 25, 140);
        // Which palette, colour mode, font and colour strings are accepted is decided by
        // TextTreatmentRenderer, not here.
        Palette = TextTreatmentRenderer.NormalizePalette(Palette);
        TextColorMode = TextTreatmentRenderer.NormalizeTextColorMode(TextColorMode);
        FontFamily = TextTreatmentRenderer.NormalizeFontFamily(FontFamily);
        PanelPrimaryColor = TextTreatmentRenderer.NormalizeOptionalColor(PanelPrimaryColor);
        PanelSecondaryColor = TextTreatmentRenderer.NormalizeOptionalColor(PanelSecondaryColor);
        DarkPrimaryColor = TextTreatmentRenderer.NormalizeOptionalColor(DarkPrimaryColor);
        DarkSecondaryColor = TextTreatmentRenderer.NormalizeOptionalColor(DarkSecondaryColor);
        PrimaryTextColor = TextTreatmentRenderer.NormalizeOptionalColor(PrimaryTextColor);
        AccentTextColor = TextTreatmentRenderer.NormalizeOptionalColor(AccentTextColor);
        EdgeColor = TextTreatmentRenderer.NormalizeOptionalColor(EdgeColor);
        // Offsets of -80 and 70 become -50 and 50.
        TextOffsetXPercent = Math.Clamp(TextOffsetXPercent, -50, 50);
        TextOffsetYPercent = Math.Clamp(TextOffsetYPercent, -50, 50);
        // These three strings are only checked for null or whitespace, which a null in the file
        // also produces; any other value is kept as is, even if unknown.
        if (string.IsNullOrWhiteSpace(Placement))
        {
            Placement = "full-left";
        }
        if (string.IsNullOrWhiteSpace(OverlayStyle))
        {
            OverlayStyle = "bold-overhang";
        }
        if (string.IsNullOrWhiteSpace(OverlayPosition))
        {
            OverlayPosition = "center_left";
        }
    }
}
