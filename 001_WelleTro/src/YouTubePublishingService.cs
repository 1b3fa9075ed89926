using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// The project's YouTube publishing pack (title/description variants and thumbnail plans, kept
/// under .weltetec/publishing) and its thumbnail candidates: frames of the rendered MP4 with the
/// plan's headline, written as 1280x720 PNGs into Output.
/// </summary>
public sealed class YouTubePublishingService
{
    private const int ThumbnailWidth = 1280;
    private const int ThumbnailHeight = 720;
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;

    public YouTubePublishingService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
    }

    public string PackagePath => Path.Combine(_workspace.InternalDir, "publishing", "youtube_publish.json");

    public YouTubePublishContext GetContext()
    {
        var document = ProjectDocument.Load(_workspace.ProjectFile);
        var project = document.ToDownloadProject();
        var renderProject = document.Kind == ProjectRecipeKind.RenderReady ? document.RenderProject : null;
        var sources = project.Sources
            .Where(x => !string.IsNullOrWhiteSpace(x.Url))
            .Select(x => new YouTubePublishSource { Id = x.Id, Title = x.Title, Url = x.Url, Credit = x.Credit })
            .ToList();
        var subtitleFiles = new List<string>();
        if (!string.IsNullOrWhiteSpace(renderProject?.Subtitles) && File.Exists(_workspace.Resolve(renderProject.Subtitles)))
            subtitleFiles.Add(_workspace.Resolve(renderProject.Subtitles));
        if (Directory.Exists(_workspace.OutputDir))
            subtitleFiles.AddRange(Directory.EnumerateFiles(_workspace.OutputDir, "*.srt", SearchOption.AllDirectories));
        subtitleFiles = subtitleFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new YouTubePublishContext
        {
            ProjectName = project.ProjectName,
            ProjectKind = document.Kind == ProjectRecipeKind.RenderReady ? "render-ready" : "semantic-director",
            WorkspaceRoot = _workspace.Root,
            SourceBlock = BuildSourceBlock(sources),
            Notes = renderProject?.Notes,
            LatestOutputVideo = LatestOutputVideo(),
            ExistingPublishPackage = File.Exists(PackagePath) ? PackagePath : null,
            Sources = sources,
            SubtitleFiles = subtitleFiles,
            SubtitleText = subtitleFiles.Count == 0 ? null : File.ReadAllText(subtitleFiles[0])
        };
    }

    public static YouTubePublishPackage ParsePackageJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException("package_json is required.");
        var package = JsonSerializer.Deserialize<YouTubePublishPackage>(json, FcJson.Options)
                      ?? throw new InvalidOperationException("Could not parse the YouTube publishing pack.");
        if (package.FormatVersion != 1)
            throw new InvalidOperationException($"Unsupported YouTube publishing pack format_version {package.FormatVersion}; expected 1.");
        return package;
    }

    public string Save(YouTubePublishPackage package)
    {
        FcJson.Save(PackagePath, package);
        _log("YouTube publishing pack saved: " + PackagePath);
        return PackagePath;
    }

    public async Task<IReadOnlyList<string>> RenderThumbnailsAsync(YouTubePublishPackage package, CancellationToken ct)
    {
        if (package.Thumbnails.Count == 0)
            throw new InvalidOperationException("The YouTube publishing pack has no thumbnail variants.");
        var video = string.IsNullOrWhiteSpace(package.ThumbnailVideo) ? LatestOutputVideo() : _workspace.Resolve(package.ThumbnailVideo);
        if (video is null || !File.Exists(video))
            throw new FileNotFoundException("No rendered MP4 exists under Output yet; build the project first.", video);
        var ffmpeg = _tools.FfmpegPath ?? throw new InvalidOperationException("FFmpeg was not found. Click Setup / Update Tools first.");
        var frameDir = Path.Combine(_workspace.WorkDir, "youtube_thumbnails");
        Directory.CreateDirectory(frameDir);
        Directory.CreateDirectory(_workspace.OutputDir);
        var runner = new ProcessRunner(_log);
        var outputs = new List<string>();
        foreach (var variant in package.Thumbnails)
        {
            var times = variant.FrameTimestampsSeconds.Count > 0 ? variant.FrameTimestampsSeconds : [variant.TimestampSeconds];
            var frames = new List<string>();
            foreach (var time in times)
            {
                ct.ThrowIfCancellationRequested();
                var frame = Path.Combine(frameDir, $"{SafeName(variant.Label)}_{frames.Count}.png");
                var exit = await runner.RunAsync(ffmpeg,
                    ["-y", "-hide_banner", "-loglevel", "error", "-ss", Math.Max(0, time).ToString("0.###", CultureInfo.InvariantCulture), "-i", video, "-frames:v", "1", frame],
                    ct, quietConsole: true).ConfigureAwait(false);
                if (exit != 0 || !File.Exists(frame))
                    throw new InvalidOperationException($"FFmpeg could not take the frame at {time:0.###}s for thumbnail {variant.Label}.");
                frames.Add(frame);
            }
            var output = Path.Combine(_workspace.OutputDir, $"{SafeName(package.ProjectName)}_thumbnail_{SafeName(variant.Label)}.png");
            Compose(frames, variant, output);
            _log($"Thumbnail {variant.Label}: {output}");
            outputs.Add(output);
        }
        return outputs;
    }

    private string? LatestOutputVideo() =>
        Directory.Exists(_workspace.OutputDir)
            ? Directory.EnumerateFiles(_workspace.OutputDir, "*.mp4", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;

    private static string BuildSourceBlock(IReadOnlyList<YouTubePublishSource> sources)
    {
        if (sources.Count == 0)
            return "";
        var block = new StringBuilder("Sources:");
        foreach (var source in sources)
            block.Append('\n').Append("- ").Append(string.IsNullOrWhiteSpace(source.Credit) ? source.Title : source.Credit).Append(": ").Append(source.Url);
        return block.ToString();
    }

    /// <summary>
    /// The frames side by side (each cropped to fill its slice), a dark panel on the layout's side
    /// and the headline with its subheadline on it.
    /// </summary>
    private static void Compose(IReadOnlyList<string> frames, YouTubeThumbnailVariant variant, string output)
    {
        using var bitmap = new Bitmap(ThumbnailWidth, ThumbnailHeight, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.Clear(Color.Black);
            var slice = ThumbnailWidth / (float)frames.Count;
            for (var i = 0; i < frames.Count; i++)
            {
                using var frame = new Bitmap(frames[i]);
                DrawCover(g, frame, new RectangleF(i * slice, 0, slice, ThumbnailHeight), 0.5, 0.5);
            }
            var layout = (variant.Layout ?? "").Trim().ToLowerInvariant();
            var panel = layout switch
            {
                "text-left" => new RectangleF(0, 0, ThumbnailWidth * 0.55f, ThumbnailHeight),
                "text-right" => new RectangleF(ThumbnailWidth * 0.45f, 0, ThumbnailWidth * 0.55f, ThumbnailHeight),
                _ => new RectangleF(0, ThumbnailHeight * 0.62f, ThumbnailWidth, ThumbnailHeight * 0.38f)
            };
            using (var shade = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
                g.FillRectangle(shade, panel);
            var text = RectangleF.Inflate(panel, -ThumbnailHeight * 0.05f, -ThumbnailHeight * 0.05f);
            using var headlineFont = new Font(FontFamily.GenericSansSerif, ThumbnailHeight / 9f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var subFont = new Font(FontFamily.GenericSansSerif, ThumbnailHeight / 20f, FontStyle.Bold, GraphicsUnit.Pixel);
            var headlineSize = g.MeasureString(variant.Headline, headlineFont, (int)text.Width);
            var subSize = string.IsNullOrWhiteSpace(variant.Subheadline) ? SizeF.Empty : g.MeasureString(variant.Subheadline, subFont, (int)text.Width);
            var top = text.Y + Math.Max(0, (text.Height - headlineSize.Height - subSize.Height) / 2);
            using var shadow = new SolidBrush(Color.FromArgb(220, 0, 0, 0));
            g.DrawString(variant.Headline, headlineFont, shadow, new RectangleF(text.X + 4, top + 4, text.Width, headlineSize.Height + 1));
            g.DrawString(variant.Headline, headlineFont, Brushes.White, new RectangleF(text.X, top, text.Width, headlineSize.Height + 1));
            if (!string.IsNullOrWhiteSpace(variant.Subheadline))
                g.DrawString(variant.Subheadline, subFont, Brushes.Gold, new RectangleF(text.X, top + headlineSize.Height, text.Width, subSize.Height + 1));
        }
        bitmap.Save(output, ImageFormat.Png);
    }

    /// <summary>Scales the image to fill the cell and crops around the focus point (0..1 each way).</summary>
    private static void DrawCover(Graphics g, Image image, RectangleF cell, double focusX, double focusY)
    {
        var scale = Math.Max(cell.Width / image.Width, cell.Height / image.Height);
        var cropWidth = cell.Width / scale;
        var cropHeight = cell.Height / scale;
        var x = (float)Math.Clamp(image.Width * focusX - cropWidth / 2, 0, image.Width - cropWidth);
        var y = (float)Math.Clamp(image.Height * focusY - cropHeight / 2, 0, image.Height - cropHeight);
        g.DrawImage(image, cell, new RectangleF(x, y, cropWidth, cropHeight), GraphicsUnit.Pixel);
    }

    private static string SafeName(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string((name ?? "").Trim().Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(cleaned) ? "thumbnail" : cleaned;
    }
}
