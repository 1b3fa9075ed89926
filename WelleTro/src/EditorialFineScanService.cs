/*
 * Pulls a run of still frames from a local video source around a timeline item's midpoint, or
 * around a given source-local center. It tiles them into labeled contact sheets and writes a JSON
 * index of the samples. CreateAsync first resolves the input file and its duration, then derives
 * the sample times. It calls ffmpeg for each frame that is not already on disk and calls
 * CreateSheet once per batch of up to 20 frames. ToOriginalTime maps each local time to an
 * original time. The output folder name includes a hash of the scan inputs, so a repeat call with
 * the same inputs reuses frames that already exist.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace WelleTro;

public sealed record EditorialFineScanResult(string Directory, string IndexFile, string FirstSheet, IReadOnlyList<double> SampleTimes);

public sealed class EditorialFineScanService
{
    /// <summary>
    /// The runner is built from the same log callback, so ffmpeg runs report through it.
    /// </summary>
    private readonly Workspace _workspace; private readonly ToolLocator _tools; private readonly ProcessRunner _runner; private readonly Action<string> _log;
    public EditorialFineScanService(Workspace workspace, ToolLocator tools, Action<string> log)
    { _workspace = workspace; _tools = tools; _runner = new(log); _log = log; }
    public Task<EditorialFineScanResult> CreateAsync(FcProject project, FcProjectState state, FcTimelineItem item, double radiusSeconds, double intervalSeconds, CancellationToken ct)
        => CreateAsync(project, state, item, radiusSeconds, intervalSeconds, null, ct);
    /// <summary>
    /// Samples around an explicit source-local center when supplied.
    /// </summary>
    public async Task<EditorialFineScanResult> CreateAsync(FcProject project, FcProjectState state, FcTimelineItem item, double radiusSeconds, double intervalSeconds, double? localCenterOverride, CancellationToken ct)
    {
        if (_tools.FfmpegPath is null) throw new InvalidOperationException("FFmpeg is required for Editorial Fine Scan.");
        if (!item.Type.Equals("video", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(item.SourceId)) throw new InvalidOperationException("Editorial Fine Scan requires a selected video timeline item.");
        string sourceId = item.SourceId!; string? input = null; double inputDuration = 0;
        // The file recorded in the state comes first, along with its stored duration. The project
        // source is searched for media only when that file is missing.
        if (state.Sources.TryGetValue(sourceId, out var src) && !string.IsNullOrWhiteSpace(src.LocalFile)) { var mapped = _workspace.Resolve(src.LocalFile); if (File.Exists(mapped)) { input = mapped; inputDuration = src.DurationSeconds; } }
        var original = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
        if (input is null && original is not null) input = SourceLocalMediaResolver.FindExistingMedia(_workspace, original);
        if (input is null || !File.Exists(input)) throw new InvalidOperationException($"Source '{item.SourceId}' is not local. Download Required Footage (or use Candidate Discovery's Use Candidate + Fine Scan) before a fine action scan.");
        // A duration of .01 s or less counts as unknown and is probed from the file.
        if (inputDuration <= .01) inputDuration = (await new MediaProbeService(_tools, _log).ProbeAsync(input, ct).ConfigureAwait(false)).DurationSeconds;
        // For example, a radius of 30 becomes 20, and an interval of .05 becomes .1.
        radiusSeconds = Math.Clamp(radiusSeconds, 2, 20); intervalSeconds = Math.Clamp(intervalSeconds, .1, .75);
        // For example, SourceStart 10, Duration 4 and Speed 2 give a center of 10 + 4 = 14 source
        // seconds.
        var center = localCenterOverride ?? item.SourceStart + Math.Max(0, item.Duration * item.Speed / 2);
        // An unknown duration (0) leaves the end uncapped. A center past the duration makes end
        // smaller than start, so no times are produced.
        double start = Math.Max(0, center - radiusSeconds), end = inputDuration > 0 ? Math.Min(inputDuration, center + radiusSeconds) : center + radiusSeconds;
        // With center 14, radius 5 and interval .5, this gives 21 times: 9, 9.5, … 19. The .001
        // slack keeps the last point despite drift from repeated addition.
        var times = new List<double>(); for (double t = start; t <= end + .001; t += intervalSeconds) times.Add(t);
        // The key includes the item timing, the center, the clamped radius and interval, and the
        // file's write time. Changing any of them selects a new folder instead of stale frames.
        string scanKey = FcHash.Short(string.Join("|", sourceId, item.SourceStart.ToString("0.######", CultureInfo.InvariantCulture), item.Duration.ToString("0.######", CultureInfo.InvariantCulture), item.Speed.ToString("0.######", CultureInfo.InvariantCulture), center.ToString("0.######", CultureInfo.InvariantCulture), radiusSeconds.ToString("0.###", CultureInfo.InvariantCulture), intervalSeconds.ToString("0.###", CultureInfo.InvariantCulture), File.GetLastWriteTimeUtc(input).Ticks.ToString(CultureInfo.InvariantCulture)), 12);
        var root = Path.Combine(_workspace.InternalDir, "editorial", "fine_scans", FcHash.SafeFileName(item.Id) + "_" + scanKey); var frames = Path.Combine(root, "frames"); var sheets = Path.Combine(root, "sheets"); Directory.CreateDirectory(frames); Directory.CreateDirectory(sheets);
        _log($"Editorial Fine Scan: {item.Id} • ±{radiusSeconds:0.#}s • every {intervalSeconds:0.##}s • {times.Count} frame(s).");
        // Frames that already load are skipped. ffmpeg seeks before opening the input and
        // letterboxes one frame into 480x270. A nonzero exit or an unreadable output aborts the
        // whole scan. Cancellation is checked before each frame.
        for (int i = 0; i < times.Count; i++) { ct.ThrowIfCancellationRequested(); var output = Path.Combine(frames, $"frame_{i + 1:000}.jpg"); if (!IsImage(output)) { var code = await _runner.RunAsync(_tools.FfmpegPath, ["-hide_banner", "-loglevel", "error", "-ss", times[i].ToString("0.###", CultureInfo.InvariantCulture), "-i", input, "-frames:v", "1", "-vf", "scale=480:270:force_original_aspect_ratio=decrease,pad=480:270:(ow-iw)/2:(oh-ih)/2", "-q:v", "3", "-y", output], ct).ConfigureAwait(false); if (code != 0 || !IsImage(output)) throw new InvalidOperationException($"Fine Scan could not extract frame {i + 1}/{times.Count} at {Format(times[i])}."); } }
        var range = EditorialVerificationService.ResolveOriginalRange(project, item); var contactSheets = new List<string>();
        // Twenty frames fit the 4-column, 5-row grid drawn by CreateSheet. For example, 45 frames
        // give sheets of 20, 20 and 5.
        for (int offset = 0; offset < times.Count; offset += 20)
        {
            int[] batch = [.. Enumerable.Range(offset, Math.Min(20, times.Count - offset))];
            var sheet = Path.Combine(sheets, $"sheet_{contactSheets.Count + 1:000}.jpg");
            // Each label holds the 1-based frame number and the original time, not the local time.
            CreateSheet(batch.Select(y => Path.Combine(frames, $"frame_{y + 1:000}.jpg")).ToArray(), sheet, batch.Select(y => $"{y + 1:00}  {Format(ToOriginalTime(project, sourceId, times[y]))}").ToArray()); contactSheets.Add(sheet);
        }
        // Image paths are relative to the scan folder, and frame numbers match the files written
        // above.
        var samples = times.Select((t, i) => new { FrameIndex = i + 1, LocalSeconds = t, OriginalSeconds = ToOriginalTime(project, sourceId, t), ImagePath = $"frames/frame_{i + 1:000}.jpg" }).ToArray();
        var json = Path.Combine(root, "fine_scan.json");
        File.WriteAllText(json, JsonSerializer.Serialize(new { Version = "1.0.14", item.Id, SourceId = sourceId, SourceFileIds = range.Item1, TimelineStart = item.TimelineStart, SourceStart = item.SourceStart, RadiusSeconds = radiusSeconds, IntervalSeconds = intervalSeconds, ScanKey = scanKey, Samples = samples, ContactSheets = contactSheets.Select(Path.GetFileName).ToArray() }, new JsonSerializerOptions { WriteIndented = true }));
        // SampleTimes holds original times. When no times were produced, no sheet exists and
        // FirstSheet falls back to the JSON path.
        _log("✓ Editorial Fine Scan ready: " + json); return new(root, json, contactSheets.FirstOrDefault() ?? json, times.Select(t => ToOriginalTime(project, sourceId, t)).ToArray());
    }
    private static double ToOriginalTime(FcProject project, string sourceId, double localTime)
    {
        var point = SourceTimeService.ResolveOriginalPoint(project, sourceId, localTime);
        return point.OriginalTime;
    }
    private static void CreateSheet(IReadOnlyList<string> frames, string output, IReadOnlyList<string> labels)
    {
        // Each cell is 480x270 with a 34 px label strip, and four columns give the 1920 width. For
        // example, 5 frames give 2 rows, so the sheet is 608 px tall.
        int rows = (int)Math.Ceiling(frames.Count / 4.0), width = 1920, height = rows * (270 + 34);
        using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb); using var g = Graphics.FromImage(bitmap); g.Clear(Color.FromArgb(20, 20, 20)); g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        using var font = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Point); using var brush = new SolidBrush(Color.White);
        // The row pitch of 304 equals 270 + 34, and the label starts 7 px below the image.
        for (int i = 0; i < frames.Count; i++) { int left = i % 4 * 480, top = i / 4 * 304; using var image = Image.FromFile(frames[i]); g.DrawImage(image, new Rectangle(left, top, 480, 270)); g.DrawString(labels[i], font, brush, left + 8, top + 270 + 7); }
        bitmap.Save(output, ImageFormat.Jpeg);
    }
    /// <summary>
    /// Any load failure, including a missing file, returns false, which makes the caller regenerate
    /// the frame.
    /// </summary>
    private static bool IsImage(string path) { try { using var image = Image.FromFile(path); return image.Width > 0 && image.Height > 0; } catch { return false; } }
    /// <summary>
    /// Negative values clamp to zero. For example, 75.5 becomes 0:01:15.500.
    /// </summary>
    private static string Format(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"h\:mm\:ss\.fff", CultureInfo.InvariantCulture);
}
