using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace WelleTro;

/// <summary>
/// Builds a 1280x720 PNG collage from explicitly supplied official-source images: download (with
/// the page as referer), decode through FFmpeg, then crop and resize around each focus point. No
/// pixel is generated.
/// </summary>
public sealed class WebpageImageMontageService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;

    public WebpageImageMontageService(ToolLocator tools, Action<string> log)
    {
        _tools = tools;
        _log = log;
    }

    public async Task<string> BuildThumbnailCollageAsync(Workspace workspace, string outputName, IReadOnlyList<WebThumbnailAsset> assets, CancellationToken ct)
    {
        if (assets.Count is < 3 or > 6)
            throw new InvalidOperationException("An official-source thumbnail needs 3 to 6 image assets.");
        var ffmpeg = _tools.FfmpegPath ?? throw new InvalidOperationException("FFmpeg was not found. Click Setup / Update Tools first.");
        var workDir = Path.Combine(workspace.WorkDir, "official_thumbnail");
        Directory.CreateDirectory(workDir);
        var runner = new ProcessRunner(_log);
        var images = new List<Bitmap>();
        try
        {
            for (var i = 0; i < assets.Count; i++)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, assets[i].Url);
                request.Headers.UserAgent.ParseAdd("WelleTro/1.0.14");
                if (Uri.TryCreate(assets[i].Referer, UriKind.Absolute, out var referer))
                    request.Headers.Referrer = referer;
                using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var download = Path.Combine(workDir, $"asset_{i}.download");
                await File.WriteAllBytesAsync(download, await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
                var decoded = Path.Combine(workDir, $"asset_{i}.png");
                var exit = await runner.RunAsync(ffmpeg, ["-y", "-hide_banner", "-loglevel", "error", "-i", download, "-frames:v", "1", decoded], ct, quietConsole: true).ConfigureAwait(false);
                if (exit != 0 || !File.Exists(decoded))
                    throw new InvalidOperationException("The image at " + assets[i].Url + " could not be decoded.");
                images.Add(new Bitmap(decoded));
            }
            Directory.CreateDirectory(workspace.OutputDir);
            var output = Path.Combine(workspace.OutputDir, YouTubePublishingService.SafeName(Path.GetFileNameWithoutExtension(outputName)) + ".png");
            using (var collage = new Bitmap(1280, 720, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(collage))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.Clear(Color.Black);
                    // Three images fill one row; four to six share two rows, the top row taking
                    // the odd one.
                    var rows = images.Count <= 3 ? 1 : 2;
                    var topCount = (images.Count + rows - 1) / rows;
                    for (var i = 0; i < images.Count; i++)
                    {
                        var row = i < topCount ? 0 : 1;
                        var inRow = row == 0 ? topCount : images.Count - topCount;
                        var column = row == 0 ? i : i - topCount;
                        var cell = new RectangleF(1280f * column / inRow, 720f * row / rows, 1280f / inRow, 720f / rows);
                        YouTubePublishingService.DrawCover(g, images[i], cell, Math.Clamp(assets[i].FocusX, 0, 1), Math.Clamp(assets[i].FocusY, 0, 1));
                    }
                }
                collage.Save(output, ImageFormat.Png);
            }
            _log("Official-source thumbnail collage: " + output);
            return output;
        }
        finally
        {
            foreach (var image in images)
                image.Dispose();
        }
    }
}
