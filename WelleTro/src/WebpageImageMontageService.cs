using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using AngleSharp.Html.Parser;

namespace WelleTro;

/// <summary>
/// Turns an ordinary webpage (an article, a gallery) into local media: it finds the page's
/// images, and builds either a montage video for use as a source or a still collage for a
/// thumbnail. Images are only scaled, cropped and placed; nothing is generated.
/// </summary>
public sealed class WebpageImageMontageService
{
    // Icons, buttons and tracking pixels are smaller than this on both sides.
    private const int MinimumImageSide = 200;
    private const int MaximumCandidates = 60;
    private const int MontageWidth = 1920;
    private const int MontageHeight = 1080;

    private readonly ToolLocator _tools;
    private readonly Action<string> _log;

    public WebpageImageMontageService(ToolLocator tools, Action<string> log)
    {
        _tools = tools;
        _log = log;
    }

    /// <summary>
    /// Reads the page and returns its images in page order (share images first), each with its
    /// size and a small preview.
    /// </summary>
    public async Task<IReadOnlyList<WebpageImageCandidate>> ScanAsync(string pageUrl, CancellationToken ct)
    {
        var page = new Uri(pageUrl);
        using var http = CreateClient();
        var html = await http.GetStringAsync(page, ct).ConfigureAwait(false);
        var document = await new HtmlParser().ParseDocumentAsync(html, ct).ConfigureAwait(false);

        var found = new List<(string Url, string Alt)>();
        void Add(string? value, string alt)
        {
            if (string.IsNullOrWhiteSpace(value) || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return;
            if (Uri.TryCreate(page, value.Trim(), out var absolute) && absolute.Scheme is "http" or "https" &&
                found.All(x => x.Url != absolute.AbsoluteUri))
                found.Add((absolute.AbsoluteUri, alt));
        }

        foreach (var meta in document.QuerySelectorAll("meta[property='og:image'], meta[name='twitter:image']"))
            Add(meta.GetAttribute("content"), "");
        foreach (var img in document.QuerySelectorAll("img"))
        {
            var alt = img.GetAttribute("alt") ?? "";
            // The widest srcset entry is the best copy the page offers.
            var srcset = img.GetAttribute("srcset");
            var widest = string.IsNullOrWhiteSpace(srcset)
                ? null
                : srcset.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(x => x.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    .OrderByDescending(x => x.Length > 1 && int.TryParse(x[1].TrimEnd('w', 'x'), out var w) ? w : 0)
                    .Select(x => x[0])
                    .FirstOrDefault();
            Add(widest ?? img.GetAttribute("data-src") ?? img.GetAttribute("src"), alt);
        }
        foreach (var link in document.QuerySelectorAll("a[href]"))
        {
            var href = link.GetAttribute("href") ?? "";
            var path = href.Split('?', '#')[0];
            if (new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif" }.Any(x => path.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                Add(href, link.TextContent.Trim());
        }

        var candidates = new List<WebpageImageCandidate>();
        foreach (var (url, alt) in found.Take(MaximumCandidates))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var bytes = await DownloadAsync(http, url, pageUrl, ct).ConfigureAwait(false);
                using var stream = new MemoryStream(bytes);
                using var image = Image.FromStream(stream);
                if (image.Width < MinimumImageSide || image.Height < MinimumImageSide) continue;
                var scale = Math.Min(1.0, 240.0 / Math.Max(image.Width, image.Height));
                var thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
                candidates.Add(new WebpageImageCandidate(url, image.Width, image.Height, alt, thumbnail));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log($"Skipped page image {url}: {ex.Message}");
            }
        }
        _log($"Webpage scan: {candidates.Count} usable image(s) of {found.Count} found on {pageUrl}.");
        return candidates;
    }

    /// <summary>
    /// Builds a 1920×1080 montage video in the Sources folder that shows each image, letterboxed
    /// on black, for the given time.
    /// </summary>
    public async Task<WebpageMontageResult> BuildMontageAsync(
        Workspace workspace,
        string sourceId,
        string title,
        string pageUrl,
        string credit,
        IReadOnlyList<string> imageUrls,
        double secondsPerImage,
        CancellationToken ct)
    {
        if (_tools.FfmpegPath is null) throw new InvalidOperationException("FFmpeg was not found. Click Setup / Update Tools first.");
        if (imageUrls.Count == 0) throw new InvalidOperationException("Choose at least one image for the montage.");
        var seconds = Math.Max(0.5, secondsPerImage).ToString("0.###", CultureInfo.InvariantCulture);
        var work = Path.Combine(workspace.WorkDir, "webpage_montage_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            using var http = CreateClient();
            var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error" };
            var filter = new List<string>();
            for (var i = 0; i < imageUrls.Count; i++)
            {
                var file = Path.Combine(work, $"image_{i + 1:000}");
                await File.WriteAllBytesAsync(file, await DownloadAsync(http, imageUrls[i], pageUrl, ct).ConfigureAwait(false), ct).ConfigureAwait(false);
                args.AddRange(["-loop", "1", "-t", seconds, "-i", file]);
                filter.Add($"[{i}:v]scale={MontageWidth}:{MontageHeight}:force_original_aspect_ratio=decrease," +
                           $"pad={MontageWidth}:{MontageHeight}:(ow-iw)/2:(oh-ih)/2:black,setsar=1,fps=30,format=yuv420p[v{i}]");
            }
            var output = Path.Combine(workspace.SourcesDir, FcHash.SafeFileName(sourceId + "_montage") + ".mp4");
            Directory.CreateDirectory(workspace.SourcesDir);
            args.AddRange([
                "-filter_complex", string.Join(";", filter) + ";" + string.Concat(Enumerable.Range(0, imageUrls.Count).Select(i => $"[v{i}]")) +
                                   $"concat=n={imageUrls.Count}:v=1:a=0[out]",
                "-map", "[out]", "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p",
                "-movflags", "+faststart", output
            ]);
            var code = await new ProcessRunner(_log).RunAsync(_tools.FfmpegPath, args, ct).ConfigureAwait(false);
            if (code != 0 || !File.Exists(output)) throw new InvalidOperationException("FFmpeg could not build the webpage montage.");
            _log($"✓ Webpage montage '{sourceId}': {imageUrls.Count} image(s) → {output}");
            return new WebpageMontageResult(sourceId, title, pageUrl, credit, output, imageUrls.Count);
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Builds a 1280×720 PNG in the Output folder from the given images, side by side in equal
    /// columns, each cropped around its focus point.
    /// </summary>
    public async Task<string> BuildThumbnailCollageAsync(
        Workspace workspace,
        string outputName,
        IReadOnlyList<WebThumbnailAsset> assets,
        CancellationToken ct)
    {
        const int width = 1280, height = 720;
        using var http = CreateClient();
        using var canvas = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(canvas))
        {
            graphics.Clear(Color.Black);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            for (var i = 0; i < assets.Count; i++)
            {
                var asset = assets[i];
                var bytes = await DownloadAsync(http, asset.Url, asset.Referer, ct).ConfigureAwait(false);
                using var stream = new MemoryStream(bytes);
                using var image = Image.FromStream(stream);
                var cell = new Rectangle(width * i / assets.Count, 0, width * (i + 1) / assets.Count - width * i / assets.Count, height);
                // Cover fit: the image is scaled to fill the cell and the overflow is cut away
                // around the focus point.
                var scale = Math.Max(cell.Width / (double)image.Width, cell.Height / (double)image.Height);
                var cropWidth = cell.Width / scale;
                var cropHeight = cell.Height / scale;
                var x = Math.Clamp(asset.FocusX * image.Width - cropWidth / 2, 0, image.Width - cropWidth);
                var y = Math.Clamp(asset.FocusY * image.Height - cropHeight / 2, 0, image.Height - cropHeight);
                graphics.DrawImage(image, cell, new RectangleF((float)x, (float)y, (float)cropWidth, (float)cropHeight), GraphicsUnit.Pixel);
            }
        }
        Directory.CreateDirectory(workspace.OutputDir);
        var output = Path.Combine(workspace.OutputDir, FcHash.SafeFileName(outputName) + ".png");
        canvas.Save(output, ImageFormat.Png);
        _log($"✓ Thumbnail collage of {assets.Count} image(s): {output}");
        return output;
    }

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; WelleTro/1.0)");
        return http;
    }

    private static async Task<byte[]> DownloadAsync(HttpClient http, string url, string referer, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (Uri.TryCreate(referer, UriKind.Absolute, out var refererUri)) request.Headers.Referrer = refererUri;
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }
}
