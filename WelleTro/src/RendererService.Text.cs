/*
 * Draws the still PNG frames used for text cards and overlays with System.Drawing. DrawTextCard
 * paints an opaque frame with centred white text. DrawOverlay clears a transparent frame and then
 * either draws the classic box itself or hands the text, style and options built from the overlay
 * to TextTreatmentRenderer. The helpers map positions, pick a font family and parse colours, and
 * each of them returns a fallback on blank or unusable input instead of throwing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace WelleTro;

public sealed partial class RendererService
{
    /// <summary>A full-frame text card: the text centred in white on the item's background.</summary>
    private static void DrawTextCard(string text, string? background, int width, int height, string path)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            // A blank or unparsable background gives black.
            g.Clear(ParseColor(background, System.Drawing.Color.Black));
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using var font = new Font(FontFamilyOrDefault("Arial"), Math.Max(12, height / 14f), FontStyle.Bold, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // The layout rectangle leaves 8% of the frame on every side, so at 1920x1080 it is
            // 1612.8 by 907.2 starting at (153.6, 86.4). Long text wraps inside it and is centred
            // both ways.
            g.DrawString(text, font, Brushes.White, new RectangleF(width * 0.08f, height * 0.08f, width * 0.84f, height * 0.84f), format);
        }
        // Saving happens after the Graphics scope has closed, once all drawing on the bitmap is
        // finished.
        bitmap.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// The overlay on a transparent full frame: the classic ("legacy") text box at its position,
    /// or the overlay's text treatment.
    /// </summary>
    private static void DrawOverlay(FcOverlay overlay, int width, int height, string path)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            // The transparent clear keeps every pixel outside the drawn text see-through in the
            // saved PNG.
            g.Clear(System.Drawing.Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // A blank style or "legacy" draws the box. Any other style name goes to the treatment
            // renderer, which gets an empty string for null text.
            if (IsLegacyStyle(overlay.Style)) DrawLegacyOverlay(g, overlay, width, height);
            else TextTreatmentRenderer.Draw(g, overlay.Text ?? "", overlay.Style, TreatmentOptions(overlay), width, height);
        }
        bitmap.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// The overlay's fields are passed by position, so their order must match the
    /// TextTreatmentOptions constructor. Only the position is translated on the way.
    /// </summary>
    private static TextTreatmentOptions TreatmentOptions(FcOverlay o) => new(
        PositionToPlacement(o.Position), o.PanelWidthPercent, o.PanelHeightPercent, o.TextOverhangPercent, o.Palette, o.TextColorMode,
        o.FontFamily, o.TextSizePercent, o.PanelPrimaryColor, o.PanelSecondaryColor, o.DarkPrimaryColor, o.DarkSecondaryColor,
        o.PrimaryTextColor, o.AccentTextColor, o.EdgeColor, o.TextOffsetXPercent, o.TextOffsetYPercent, o.PanelAngleDegrees,
        o.PanelOpacityPercent);

    /// <summary>The overlay's nine positions as the treatment's placements.</summary>
    private static string PositionToPlacement(string? position) => (position ?? "").Trim().ToLowerInvariant() switch
    {
        "top_left" => "top-left",
        "top_center" => "top",
        "top_right" => "top-right",
        "center_left" => "full-left",
        "center" => "center",
        "center_right" => "full-right",
        "bottom_left" => "bottom-left",
        "bottom_center" => "bottom",
        "bottom_right" => "bottom-right",
        _ => "top-left",
    };

    /// <summary>
    /// Surrounding spaces and letter case are ignored, so " Legacy " counts as legacy, and so do
    /// null and whitespace.
    /// </summary>
    private static bool IsLegacyStyle(string? style)
        => string.IsNullOrWhiteSpace(style) || style.Trim().Equals("legacy", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The font size is in pixels of a 1080-line frame, so the box keeps its share of the picture
    /// at every quality.
    /// </summary>
    private static void DrawLegacyOverlay(Graphics g, FcOverlay overlay, int width, int height)
    {
        // Sizes are scaled from a 1080-line frame. At 720 lines the scale is 0.667, so a font_size
        // of 48 becomes 32 px, and the margin is 720 × 20 / 360 = 40 px.
        var scale = height / 1080f;
        var margin = height * 20f / 360f;
        using var font = new Font(FontFamilyOrDefault("Segoe UI"), Math.Max(6, overlay.FontSize * scale), FontStyle.Regular, GraphicsUnit.Pixel);
        var maxWidth = width * 0.8f;
        // Text is measured within 80% of the frame width (truncated to int), so longer text wraps
        // and the measured height grows.
        var size = g.MeasureString(overlay.Text, font, (int)maxWidth);
        // The padding is 35% of the pixel font size on each side of the text.
        var pad = font.Size * 0.35f;
        var boxWidth = size.Width + pad * 2;
        var boxHeight = size.Height + pad * 2;
        var position = (overlay.Position ?? "").Trim().ToLowerInvariant();
        // A "_right" suffix puts the box against the right margin, and a "_center" suffix or
        // "center" centres it. Anything else, including unknown positions, uses the left margin.
        var x = position.EndsWith("_right", StringComparison.Ordinal) ? width - margin - boxWidth
            : position.EndsWith("_center", StringComparison.Ordinal) || position == "center" ? (width - boxWidth) / 2 : margin;
        // The vertical rule reads the prefix instead: "center_left" is centred vertically but sits
        // on the left margin, and unknown positions land at the top margin.
        var y = position.StartsWith("bottom_", StringComparison.Ordinal) ? height - margin - boxHeight
            : position.StartsWith("center_", StringComparison.Ordinal) || position == "center" ? (height - boxHeight) / 2 : margin;
        if (overlay.Box)
        {
            // Opacity scales a maximum alpha of 160, and the clamp keeps it within 0–160. For
            // example, 50% gives 80 and 150% is treated as 100%, giving 160.
            var alpha = (int)Math.Round(160 * Math.Clamp(overlay.PanelOpacityPercent, 0, 100) / 100.0);
            using var box = new SolidBrush(System.Drawing.Color.FromArgb(alpha, 0, 0, 0));
            g.FillRectangle(box, x, y, boxWidth, boxHeight);
        }
        using var shadow = new SolidBrush(System.Drawing.Color.FromArgb(200, 0, 0, 0));
        // The layout is one pixel wider and taller than the measured size, giving the drawn text a
        // little slack over the measurement.
        var layout = new RectangleF(x + pad, y + pad, size.Width + 1, size.Height + 1);
        // The drop shadow is drawn only without a box. It is offset 2 px at 1080 lines, scaled
        // with the frame.
        if (!overlay.Box) g.DrawString(overlay.Text, font, shadow, new RectangleF(layout.X + 2 * scale, layout.Y + 2 * scale, layout.Width, layout.Height));
        g.DrawString(overlay.Text, font, Brushes.White, layout);
    }

    /// <summary>
    /// A name that is not an installed family makes the FontFamily constructor throw
    /// ArgumentException. That exception, like a blank name, falls back to the generic sans-serif
    /// family.
    /// </summary>
    private static FontFamily FontFamilyOrDefault(string? name)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            try { return new FontFamily(name); } catch (ArgumentException) { }
        }
        return FontFamily.GenericSansSerif;
    }

    private static System.Drawing.Color ParseColor(string? value, System.Drawing.Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // ColorTranslator.FromHtml reads forms such as "#RRGGBB" and named colours. Any exception
        // it throws returns the fallback.
        try { return ColorTranslator.FromHtml(value.Trim()); } catch { return fallback; }
    }
}
