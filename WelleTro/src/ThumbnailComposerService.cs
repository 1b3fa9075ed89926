using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace WelleTro;

/// <summary>
/// Composes 1280x720 thumbnails: the picture reframed by fit, zoom and offsets, with the headline's
/// text treatment drawn over it.
/// </summary>
public static class ThumbnailComposerService
{
    private const int Width = 1280;
    private const int Height = 720;

    /// <summary>"contain" shows the whole picture on black; anything else fills the frame ("cover").</summary>
    public static string NormalizeImageFitMode(string? mode)
        => string.Equals((mode ?? "").Trim(), "contain", StringComparison.OrdinalIgnoreCase) ? "contain" : "cover";

    /// <summary>The image copied into memory, so the file is not held open.</summary>
    public static Bitmap LoadSourceBitmap(string path)
    {
        using var stream = new MemoryStream(File.ReadAllBytes(path));
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    /// <summary>
    /// The picture scaled to fill (or fit inside) the frame, times the zoom, and moved by the
    /// offsets in percent of the frame.
    /// </summary>
    public static Bitmap RenderReframedImage(Image source, int offsetXPercent, int offsetYPercent, string fitMode, int zoomPercent)
    {
        var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.Black);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        var fit = NormalizeImageFitMode(fitMode) == "contain"
            ? Math.Min(Width / (double)source.Width, Height / (double)source.Height)
            : Math.Max(Width / (double)source.Width, Height / (double)source.Height);
        var scale = fit * Math.Clamp(zoomPercent, 50, 200) / 100.0;
        var w = source.Width * scale;
        var h = source.Height * scale;
        var x = (Width - w) / 2 + Width * Math.Clamp(offsetXPercent, -50, 50) / 100.0;
        var y = (Height - h) / 2 + Height * Math.Clamp(offsetYPercent, -50, 50) / 100.0;
        g.DrawImage(source, (float)x, (float)y, (float)w, (float)h);
        return bitmap;
    }

    public static Bitmap RenderBitmap(Image source, string headline, string style, TextTreatmentOptions options,
        int offsetXPercent, int offsetYPercent, string fitMode, int zoomPercent)
    {
        var bitmap = RenderReframedImage(source, offsetXPercent, offsetYPercent, fitMode, zoomPercent);
        using var g = Graphics.FromImage(bitmap);
        TextTreatmentRenderer.Draw(g, headline, style, options, Width, Height);
        return bitmap;
    }

    /// <summary>Composes the image file with the headline and saves the thumbnail as PNG.</summary>
    public static string Compose(string image, string headline, string style, ThumbnailComposerOptions o, string output)
    {
        using var source = LoadSourceBitmap(image);
        var options = new TextTreatmentOptions(o.Placement, o.PanelWidthPercent, o.PanelHeightPercent, o.TextOverhangPercent, o.Palette,
            o.TextColorMode, o.FontFamily, o.TextSizePercent, o.PanelPrimaryColor, o.PanelSecondaryColor, o.DarkPrimaryColor,
            o.DarkSecondaryColor, o.PrimaryTextColor, o.AccentTextColor, o.EdgeColor, o.TextOffsetXPercent, o.TextOffsetYPercent,
            o.PanelAngleDegrees, 100, o.LineLayoutMode, o.WordColorOverrides, o.WordSizeOverrides);
        using var bitmap = RenderBitmap(source, headline, style, options, o.ImageOffsetXPercent, o.ImageOffsetYPercent, o.ImageFitMode, o.ImageZoomPercent);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        bitmap.Save(output, ImageFormat.Png);
        return output;
    }
}
