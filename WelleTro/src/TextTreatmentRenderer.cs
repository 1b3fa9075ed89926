using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace WelleTro;

/// <summary>
/// Draws the text treatments of overlays and thumbnails: a coloured panel (or gradient) placed by
/// the options, and the headline wrapped into the text zone in heavy outlined type, each word
/// coloured by the text colour mode or its own override. Layout works in the frame's pixels, so
/// the same options give the same picture at every size.
/// </summary>
public static class TextTreatmentRenderer
{
    /// <summary>The place of one headline word in the frame; LineIndex counts wrapped lines from 0.</summary>
    public sealed record HeadlineWordLayout(int Index, string Text, int LineIndex, RectangleF Bounds);

    private sealed record WordBox(int Index, string Text, int LineIndex, RectangleF Bounds, float FontSize);

    public static IReadOnlyList<TextTreatmentStyle> Styles { get; } =
    [
        new("bold-overhang", "Bold Overhang"),
        new("yellow-panel", "Color Panel"),
        new("dark-panel", "Dark Contrast"),
        new("diagonal-yellow", "Diagonal Color"),
        new("image-gradient", "Image Gradient"),
        new("black-yellow-edge", "Black + Color Edge"),
    ];

    public static IReadOnlyList<TextTreatmentPalette> Palettes { get; } =
    [
        Palette("gold", "Gold / Yellow", "#FFD400", "#FFD400", "#F2A900"),
        Palette("orange", "Orange", "#FF8A00", "#FF8A00", "#E05A00"),
        Palette("red", "Red", "#FF3B30", "#E0241B", "#A80F0A"),
        Palette("cyan", "Cyan", "#00E5FF", "#00D1EA", "#0090B8"),
        Palette("blue", "Blue", "#4D9BFF", "#2F6FEB", "#1A48B8"),
        Palette("purple", "Purple", "#C77DFF", "#9D4EDD", "#6A1FB0"),
        Palette("green", "Green", "#4CFF7A", "#22C55E", "#15803D"),
        Palette("mono", "Monochrome", "#D9D9D9", "#F2F2F2", "#BDBDBD"),
    ];

    private static readonly string[] Placements = ["full-left", "full-right", "top-left", "top", "top-right", "center", "bottom-left", "bottom", "bottom-right"];
    private static readonly string[] TextColorModes = ["last-accent", "all-primary", "all-accent", "alternate"];

    public static string NormalizeStyle(string? style)
        => Styles.FirstOrDefault(x => x.Key.Equals((style ?? "").Trim(), StringComparison.OrdinalIgnoreCase))?.Key ?? "bold-overhang";

    public static string NormalizePalette(string? palette)
        => Palettes.FirstOrDefault(x => x.Key.Equals((palette ?? "").Trim(), StringComparison.OrdinalIgnoreCase))?.Key ?? "gold";

    public static string NormalizeTextColorMode(string? mode)
        => TextColorModes.FirstOrDefault(x => x.Equals((mode ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "last-accent";

    public static string NormalizeFontFamily(string? fontFamily) => string.IsNullOrWhiteSpace(fontFamily) ? "Impact" : fontFamily.Trim();

    /// <summary>A readable colour as "#RRGGBB"; blank or unreadable gives null (use the palette's).</summary>
    public static string? NormalizeOptionalColor(string? color) => TryParseColor(color, out var parsed) ? ColorToHex(parsed) : null;

    public static string ColorToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    public static bool TryParseColor(string? value, out Color color)
    {
        color = Color.Empty;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        if (text.StartsWith('#') && text.Length is 4 or 7 or 9 && int.TryParse(text[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
        {
            color = ColorTranslator.FromHtml(text.Length == 9 ? "#" + text[3..] : text);
            return true;
        }
        var known = Color.FromName(text);
        if (!known.IsKnownColor) return false;
        color = Color.FromArgb(known.R, known.G, known.B);
        return true;
    }

    public static TextTreatmentOptions NormalizeOptions(TextTreatmentOptions options) => options with
    {
        Placement = Placements.FirstOrDefault(x => x.Equals((options.Placement ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "full-left",
        PanelWidthPercent = Math.Clamp(options.PanelWidthPercent, 12, 100),
        PanelHeightPercent = Math.Clamp(options.PanelHeightPercent, 12, 100),
        TextOverhangPercent = Math.Clamp(options.TextOverhangPercent, 0, 20),
        Palette = NormalizePalette(options.Palette),
        TextColorMode = NormalizeTextColorMode(options.TextColorMode),
        FontFamily = NormalizeFontFamily(options.FontFamily),
        TextSizePercent = Math.Clamp(options.TextSizePercent, 25, 140),
        PanelPrimaryColor = NormalizeOptionalColor(options.PanelPrimaryColor),
        PanelSecondaryColor = NormalizeOptionalColor(options.PanelSecondaryColor),
        DarkPrimaryColor = NormalizeOptionalColor(options.DarkPrimaryColor),
        DarkSecondaryColor = NormalizeOptionalColor(options.DarkSecondaryColor),
        PrimaryTextColor = NormalizeOptionalColor(options.PrimaryTextColor),
        AccentTextColor = NormalizeOptionalColor(options.AccentTextColor),
        EdgeColor = NormalizeOptionalColor(options.EdgeColor),
        TextOffsetXPercent = Math.Clamp(options.TextOffsetXPercent, -50, 50),
        TextOffsetYPercent = Math.Clamp(options.TextOffsetYPercent, -50, 50),
        PanelAngleDegrees = Math.Clamp(options.PanelAngleDegrees, -45, 45),
        PanelOpacityPercent = Math.Clamp(options.PanelOpacityPercent, 0, 100),
        LineLayoutMode = "auto",
    };

    /// <summary>The options' palette with every explicit colour of the options laid over it.</summary>
    public static TextTreatmentPalette ResolvePalette(TextTreatmentOptions options)
    {
        var palette = Palettes.First(x => x.Key == NormalizePalette(options.Palette));
        Color Pick(string? value, Color fallback) => TryParseColor(value, out var color) ? color : fallback;
        return palette with
        {
            PrimaryText = Pick(options.PrimaryTextColor, palette.PrimaryText),
            AccentText = Pick(options.AccentTextColor, palette.AccentText),
            PanelPrimary = Pick(options.PanelPrimaryColor, palette.PanelPrimary),
            PanelSecondary = Pick(options.PanelSecondaryColor, palette.PanelSecondary),
            DarkPrimary = Pick(options.DarkPrimaryColor, palette.DarkPrimary),
            DarkSecondary = Pick(options.DarkSecondaryColor, palette.DarkSecondary),
            Edge = Pick(options.EdgeColor, palette.Edge),
        };
    }

    /// <summary>
    /// The panel sits at the placement with the options' share of the frame; the text zone is the
    /// panel widened by the overhang toward the picture and moved by the text offsets.
    /// </summary>
    public static (Rectangle Panel, Rectangle Text) GetLayoutRectangles(TextTreatmentOptions options, string style, int width, int height)
    {
        options = NormalizeOptions(options);
        var panelWidth = (int)Math.Round(width * options.PanelWidthPercent / 100.0);
        var panelHeight = (int)Math.Round(height * options.PanelHeightPercent / 100.0);
        var placement = options.Placement;
        var x = placement.EndsWith("right", StringComparison.Ordinal) ? width - panelWidth
            : placement is "top" or "center" or "bottom" ? (width - panelWidth) / 2 : 0;
        var y = placement.StartsWith("top", StringComparison.Ordinal) ? 0
            : placement.StartsWith("bottom", StringComparison.Ordinal) ? height - panelHeight : (height - panelHeight) / 2;
        var panel = new Rectangle(x, y, panelWidth, panelHeight);

        var overhang = (int)Math.Round(width * options.TextOverhangPercent / 100.0);
        var margin = (int)Math.Round(Math.Min(panelWidth, panelHeight) * 0.06);
        var text = Rectangle.Inflate(panel, -margin, -margin);
        if (placement.EndsWith("right", StringComparison.Ordinal)) { text.X -= overhang; text.Width += overhang; }
        else if (placement is "top" or "center" or "bottom") { text.X -= overhang / 2; text.Width += overhang; }
        else text.Width += overhang;
        text.Offset((int)Math.Round(width * options.TextOffsetXPercent / 100.0), (int)Math.Round(height * options.TextOffsetYPercent / 100.0));
        text.Width = Math.Max(1, text.Width);
        text.Height = Math.Max(1, text.Height);
        return (panel, text);
    }

    public static IReadOnlyList<HeadlineWordLayout> GetHeadlineWordLayout(string headline, string style, TextTreatmentOptions options, int width, int height)
        => Layout(headline, style, NormalizeOptions(options), width, height).Select(x => new HeadlineWordLayout(x.Index, x.Text, x.LineIndex, x.Bounds)).ToList();

    public static void Draw(Graphics g, string text, string style, TextTreatmentOptions options, int width, int height)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        options = NormalizeOptions(options);
        style = NormalizeStyle(style);
        var palette = ResolvePalette(options);
        var (panel, _) = GetLayoutRectangles(options, style, width, height);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var alpha = (int)Math.Round(255 * options.PanelOpacityPercent / 100.0);
        var state = g.Save();
        if (options.PanelAngleDegrees != 0)
        {
            g.TranslateTransform(panel.X + panel.Width / 2f, panel.Y + panel.Height / 2f);
            g.RotateTransform(options.PanelAngleDegrees);
            g.TranslateTransform(-(panel.X + panel.Width / 2f), -(panel.Y + panel.Height / 2f));
        }
        DrawPanel(g, style, panel, palette, alpha, options.Placement, width);
        g.Restore(state);

        var words = Layout(text, style, options, width, height);
        var lastLine = words.Count == 0 ? 0 : words.Max(x => x.LineIndex);
        using var family = Family(options.FontFamily);
        using var edge = new Pen(Color.FromArgb(230, palette.DarkPrimary), 1) { LineJoin = LineJoin.Round };
        foreach (var word in words)
        {
            using var path = new GraphicsPath();
            path.AddString(word.Text, family, (int)FontStyle.Bold, word.FontSize, new PointF(word.Bounds.X, word.Bounds.Y), StringFormat.GenericTypographic);
            edge.Width = Math.Max(2, word.FontSize * 0.12f);
            g.DrawPath(edge, path);
            using var fill = new SolidBrush(WordColor(word, lastLine, options, palette));
            g.FillPath(fill, path);
        }
    }

    private static void DrawPanel(Graphics g, string style, Rectangle panel, TextTreatmentPalette palette, int alpha, string placement, int width)
    {
        Color A(Color color, int a) => Color.FromArgb(Math.Clamp(a, 0, 255), color);
        var leftSide = !placement.EndsWith("right", StringComparison.Ordinal);
        switch (style)
        {
            case "image-gradient":
                // A shade from the text side into the picture, wider than the panel.
                var shade = Rectangle.Inflate(panel, panel.Width / 3, 0);
                using (var brush = new LinearGradientBrush(shade, A(palette.DarkPrimary, alpha * 9 / 10), A(palette.DarkPrimary, 0), leftSide ? 0f : 180f))
                    g.FillRectangle(brush, shade);
                break;
            case "dark-panel":
                using (var brush = new LinearGradientBrush(panel, A(palette.DarkPrimary, alpha), A(palette.DarkSecondary, alpha), 90f))
                    g.FillRectangle(brush, panel);
                using (var line = new Pen(A(palette.Edge, alpha), Math.Max(2, width / 320f)))
                    g.DrawRectangle(line, panel);
                break;
            case "diagonal-yellow":
                var slant = panel.Width * 0.18f;
                PointF[] shape = leftSide
                    ? [new(panel.Left, panel.Top), new(panel.Right, panel.Top), new(panel.Right - slant, panel.Bottom), new(panel.Left, panel.Bottom)]
                    : [new(panel.Left + slant, panel.Top), new(panel.Right, panel.Top), new(panel.Right, panel.Bottom), new(panel.Left, panel.Bottom)];
                using (var brush = new LinearGradientBrush(panel, A(palette.PanelPrimary, alpha), A(palette.PanelSecondary, alpha), 90f))
                    g.FillPolygon(brush, shape);
                break;
            case "black-yellow-edge":
                using (var brush = new SolidBrush(A(palette.DarkPrimary, alpha)))
                    g.FillRectangle(brush, panel);
                var stripe = Math.Max(4, panel.Width / 24);
                using (var brush = new SolidBrush(A(palette.Edge, alpha)))
                    g.FillRectangle(brush, leftSide ? panel.Right - stripe : panel.Left, panel.Top, stripe, panel.Height);
                break;
            default:
                // bold-overhang and yellow-panel: the colour panel, shaded top to bottom.
                using (var brush = new LinearGradientBrush(panel, A(palette.PanelPrimary, alpha), A(palette.PanelSecondary, alpha), 90f))
                    g.FillRectangle(brush, panel);
                break;
        }
    }

    private static Color WordColor(WordBox word, int lastLine, TextTreatmentOptions options, TextTreatmentPalette palette)
    {
        if (options.WordColorOverrides?.TryGetValue(word.Index, out var value) == true)
        {
            if (value.Equals("primary", StringComparison.OrdinalIgnoreCase) || value.Equals("main", StringComparison.OrdinalIgnoreCase)) return palette.PrimaryText;
            if (value.Equals("accent", StringComparison.OrdinalIgnoreCase)) return palette.AccentText;
            if (TryParseColor(value, out var color)) return color;
        }
        return options.TextColorMode switch
        {
            "all-primary" => palette.PrimaryText,
            "all-accent" => palette.AccentText,
            "alternate" => word.LineIndex % 2 == 0 ? palette.PrimaryText : palette.AccentText,
            _ => word.LineIndex == lastLine && lastLine > 0 ? palette.AccentText : palette.PrimaryText
        };
    }

    /// <summary>
    /// Wraps the words into the text zone at the largest size whose lines fit (at most a third of
    /// the zone's height), scaled by the text size and each word's size override, and centres the
    /// block vertically.
    /// </summary>
    private static List<WordBox> Layout(string headline, string style, TextTreatmentOptions options, int width, int height)
    {
        var words = (headline ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return [];
        var (_, zone) = GetLayoutRectangles(options, style, width, height);
        using var family = Family(options.FontFamily);
        using var bitmap = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bitmap);
        float Scale(int index) => options.WordSizeOverrides?.TryGetValue(index, out var percent) == true ? Math.Clamp(percent, 25, 300) / 100f : 1f;
        SizeF Measure(string text, float size)
        {
            using var path = new GraphicsPath();
            path.AddString(text, family, (int)FontStyle.Bold, size, PointF.Empty, StringFormat.GenericTypographic);
            var bounds = path.GetBounds();
            return new SizeF(Math.Max(bounds.Right, size * 0.3f), size * 1.05f);
        }

        List<WordBox> Wrap(float size)
        {
            var boxes = new List<WordBox>();
            float x = 0, y = 0, lineHeight = 0;
            var line = 0;
            var space = size * 0.28f;
            for (var i = 0; i < words.Length; i++)
            {
                var wordSize = size * Scale(i);
                var measured = Measure(words[i], wordSize);
                if (x > 0 && x + measured.Width > zone.Width)
                {
                    y += lineHeight;
                    x = 0;
                    lineHeight = 0;
                    line++;
                }
                boxes.Add(new WordBox(i, words[i], line, new RectangleF(x, y, measured.Width, measured.Height), wordSize));
                x += measured.Width + space;
                lineHeight = Math.Max(lineHeight, measured.Height);
            }
            return boxes;
        }

        var fitted = zone.Height / 3f;
        for (; fitted > 6; fitted *= 0.94f)
        {
            var trial = Wrap(fitted);
            if (trial.Max(b => b.Bounds.Bottom) <= zone.Height && trial.All(b => b.Bounds.Right <= zone.Width)) break;
        }
        var result = Wrap(Math.Max(6, fitted * options.TextSizePercent / 100f));
        var blockHeight = result.Max(b => b.Bounds.Bottom);
        var top = zone.Y + Math.Max(0, (zone.Height - blockHeight) / 2);
        return result.Select(b => b with { Bounds = new RectangleF(zone.X + b.Bounds.X, top + b.Bounds.Y, b.Bounds.Width, b.Bounds.Height) }).ToList();
    }

    private static FontFamily Family(string name)
    {
        try { return new FontFamily(name); }
        catch (ArgumentException) { return new FontFamily(System.Drawing.Text.GenericFontFamilies.SansSerif); }
    }

    private static TextTreatmentPalette Palette(string key, string name, string accent, string panel, string panelShade)
        => new(key, name, Color.White, ColorTranslator.FromHtml(accent), ColorTranslator.FromHtml(panel), ColorTranslator.FromHtml(panelShade),
            ColorTranslator.FromHtml("#111111"), ColorTranslator.FromHtml("#2B2B2B"), ColorTranslator.FromHtml(accent));
}
