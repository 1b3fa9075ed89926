/*
 * Builds, checks and stores a YouTube publishing pack for one project. GetContext gathers what a
 * writer needs: the project name and kind, source credits formatted as a text block, subtitle
 * files with the first one's text, the newest MP4 under Output, and whether a pack already exists.
 * ParsePackageJson checks a pack written from that context, and Save writes it beside the project
 * file. RenderThumbnailsAsync takes frames from a rendered video with ffmpeg and overlays each
 * variant's headline using the saved text-treatment defaults. The workspace supplies every path,
 * and the log callback receives both progress messages and the process runner's output.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// The project's YouTube publishing pack: the context ChatGPT writes titles and descriptions from
/// (project, source credits, subtitles, latest render), the saved pack beside the project, and its
/// thumbnail variants rendered from frames of the rendered video.
/// </summary>
public sealed class YouTubePublishingService
{
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;
    private readonly Action<string> _log;

    public YouTubePublishingService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        // A null log becomes a no-op, so later _log calls need no null check. The runner is built
        // from the same callback.
        _log = log ?? (_ => { });
        _runner = new ProcessRunner(_log);
    }

    /// <summary>
    /// The name is derived from the project file: a project at Root/Intro.ftproject keeps its pack
    /// at Root/Intro_youtube_publish.json.
    /// </summary>
    public string PackagePath => Path.Combine(_workspace.Root, Path.GetFileNameWithoutExtension(_workspace.ProjectFile) + "_youtube_publish.json");

    /// <summary>
    /// Structural faults throw rather than being repaired. The format version must match exactly
    /// and at least one title is required. Descriptions and thumbnails may be empty lists, but each
    /// entry present needs text. Thumbnail times may be zero but not negative.
    /// </summary>
    public static YouTubePublishPackage ParsePackageJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("The publishing package JSON is empty.");
        var package = JsonSerializer.Deserialize<YouTubePublishPackage>(json, FcJson.Options)
            ?? throw new InvalidOperationException("Could not parse the publishing package.");
        if (package.FormatVersion != WeltetecFormat.PublishingFormatVersion)
            throw new InvalidOperationException($"Publishing package format_version must be {WeltetecFormat.PublishingFormatVersion}.");
        if (package.Titles.Count == 0 || package.Titles.Any(x => string.IsNullOrWhiteSpace(x.Text)))
            throw new InvalidOperationException("The publishing package needs at least one title, and every title needs text.");
        if (package.Descriptions.Any(x => string.IsNullOrWhiteSpace(x.Text)))
            throw new InvalidOperationException("Every description variant needs text.");
        if (package.Thumbnails.Any(x => string.IsNullOrWhiteSpace(x.Headline) || x.TimestampSeconds < 0 || x.FrameTimestampsSeconds.Any(t => t < 0)))
            throw new InvalidOperationException("Every thumbnail variant needs a headline and non-negative frame times.");
        return package;
    }

    public string Save(YouTubePublishPackage package)
    {
        FcJson.Save(PackagePath, package);
        _log("YouTube publishing pack saved: " + PackagePath);
        return PackagePath;
    }

    public YouTubePublishContext GetContext()
    {
        var document = ProjectDocument.Load(_workspace.ProjectFile);
        var context = new YouTubePublishContext
        {
            WorkspaceRoot = _workspace.Root,
            LatestOutputVideo = LatestOutputVideo(),
            ExistingPublishPackage = File.Exists(PackagePath) ? PackagePath : null,
        };
        // Any kind other than RenderReady is read through SemanticProject. There a source's label
        // serves as its title, falling back to its id, and no credit is carried.
        if (document.Kind != ProjectRecipeKind.RenderReady)
        {
            context.ProjectName = document.SemanticProject.Name;
            context.ProjectKind = "semantic-director";
            context.Sources = document.SemanticProject.Sources.Select(x => new YouTubePublishSource { Id = x.Id, Title = x.Label ?? x.Id, Url = x.Url }).ToList();
        }
        else
        {
            var project = document.RenderProject;
            context.ProjectName = project.ProjectName;
            context.ProjectKind = "render-ready";
            context.Notes = project.Notes;
            context.Sources = project.Sources.Select(x => new YouTubePublishSource { Id = x.Id, Title = x.Title, Url = x.CreditUrl ?? x.Url, Credit = x.Credit }).ToList();
            // The subtitle is added only when its resolved file exists. The materialized file is
            // preferred, and the raw resolved path is used when Materialize returns null.
            if (!string.IsNullOrWhiteSpace(project.Subtitles) && File.Exists(_workspace.Resolve(project.Subtitles)))
                context.SubtitleFiles.Add(new SubtitleEditService(_workspace, _log).Materialize(project) ?? _workspace.Resolve(project.Subtitles));
        }
        // SRT files from Output are appended, skipping any path already listed under a
        // case-insensitive match. This keeps a project subtitle that lives in Output from
        // appearing twice.
        if (Directory.Exists(_workspace.OutputDir))
            context.SubtitleFiles.AddRange(Directory.EnumerateFiles(_workspace.OutputDir, "*.srt").Where(x => !context.SubtitleFiles.Contains(x, StringComparer.OrdinalIgnoreCase)));
        context.SubtitleText = context.SubtitleFiles.Count == 0 ? null : File.ReadAllText(context.SubtitleFiles[0]);
        var block = new StringBuilder();
        // Sources without a URL are left out. The heading is written only when the first listed
        // source appears, so a project with no URLs gets an empty SourceBlock. Each line reads
        // like "• Title — URL (Credit)", using the id when the title is blank.
        foreach (var source in context.Sources.Where(x => !string.IsNullOrWhiteSpace(x.Url)))
        {
            if (block.Length == 0) block.AppendLine("Sources:");
            block.Append("• ").Append(string.IsNullOrWhiteSpace(source.Title) ? source.Id : source.Title).Append(" — ").Append(source.Url);
            if (!string.IsNullOrWhiteSpace(source.Credit)) block.Append(" (").Append(source.Credit).Append(')');
            block.AppendLine();
        }
        context.SourceBlock = block.ToString().TrimEnd();
        return context;
    }

    /// <summary>
    /// One 1280x720 PNG in Output per thumbnail variant and frame time: the frame of the pack's
    /// video (else the latest render) with the headline and subheadline in the default text
    /// treatment, placed by the variant's layout.
    /// </summary>
    public async Task<IReadOnlyList<string>> RenderThumbnailsAsync(YouTubePublishPackage package, CancellationToken ct)
    {
        if (package.Thumbnails.Count == 0) throw new InvalidOperationException("The publishing pack has no thumbnail variants.");
        // A relative ThumbnailVideo resolves against the project folder. With none set, the most
        // recently written MP4 in Output is used.
        var video = !string.IsNullOrWhiteSpace(package.ThumbnailVideo) ? _workspace.Resolve(package.ThumbnailVideo) : LatestOutputVideo();
        if (video is null || !File.Exists(video)) throw new FileNotFoundException("No rendered MP4 exists under Output yet. Build a Preview or final video first.");
        var defaults = TextTreatmentDefaultsSettings.Load();
        var work = Path.Combine(_workspace.WorkDir, "thumbnails");
        Directory.CreateDirectory(work);
        Directory.CreateDirectory(_workspace.OutputDir);
        var stem = FcHash.SafeFileName(Path.GetFileNameWithoutExtension(_workspace.ProjectFile));
        var outputs = new List<string>();
        foreach (var variant in package.Thumbnails)
        {
            // A variant that lists frame times gets one image per time. Otherwise its single
            // TimestampSeconds is used.
            var times = variant.FrameTimestampsSeconds.Count > 0 ? variant.FrameTimestampsSeconds : [variant.TimestampSeconds];
            for (var i = 0; i < times.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // A fresh random name per frame keeps extractions in the shared work folder from
                // colliding.
                var frame = Path.Combine(work, $"frame_{Guid.NewGuid():N}.png");
                // Placing -ss before -i seeks the input to that time, and -frames:v 1 writes one
                // image. The time is formatted with the invariant culture, so a decimal-comma
                // locale cannot produce "1,5".
                var result = await _runner.RunWithResultAsync(_tools.FfmpegPath, ["-y", "-hide_banner", "-loglevel", "error", "-nostdin",
                    "-ss", times[i].ToString("0.###", CultureInfo.InvariantCulture), "-i", video, "-frames:v", "1", frame], ct, streamOutput: false).ConfigureAwait(false);
                // A missing frame file fails the same way as a non-zero exit code.
                if (result.ExitCode != 0 || !File.Exists(frame))
                    throw new InvalidOperationException($"Could not read the frame at {times[i]:0.###}s of {Path.GetFileName(video)}: {result.Output.Trim()}");
                var options = new ThumbnailComposerOptions(Placement(variant.Layout), defaults.PanelWidthPercent, defaults.PanelHeightPercent,
                    defaults.TextOverhangPercent, defaults.Palette, defaults.TextColorMode, defaults.FontFamily, defaults.TextSizePercent,
                    defaults.PanelPrimaryColor, defaults.PanelSecondaryColor, defaults.DarkPrimaryColor, defaults.DarkSecondaryColor,
                    defaults.PrimaryTextColor, defaults.AccentTextColor, defaults.EdgeColor, defaults.TextOffsetXPercent, defaults.TextOffsetYPercent,
                    PanelAngleDegrees: defaults.PanelAngleDegrees);
                // For example, project Intro with variant label Bold and two times gives
                // Intro_thumbnail_Bold_1.png and Intro_thumbnail_Bold_2.png, if SafeFileName keeps
                // both names unchanged. A single time drops the numeric suffix.
                var name = $"{stem}_thumbnail_{FcHash.SafeFileName(variant.Label)}{(times.Count > 1 ? "_" + (i + 1) : "")}.png";
                var headline = string.IsNullOrWhiteSpace(variant.Subheadline) ? variant.Headline : variant.Headline + " " + variant.Subheadline;
                outputs.Add(ThumbnailComposerService.Compose(frame, headline, defaults.OverlayStyle, options, Path.Combine(_workspace.OutputDir, name)));
                File.Delete(frame);
            }
        }
        _log($"✓ Rendered {outputs.Count} thumbnail candidate(s) into {_workspace.OutputDir}");
        return outputs;
    }

    /// <summary>
    /// Layout names are matched after trimming and lowercasing, so " Text-Top " maps to top.
    /// Unknown, empty or null layouts fall back to full-left.
    /// </summary>
    private static string Placement(string? layout) => (layout ?? "").Trim().ToLowerInvariant() switch
    {
        "text-right" => "full-right",
        "text-top" => "top",
        "text-bottom" => "bottom",
        "text-center" => "center",
        _ => "full-left",
    };

    /// <summary>
    /// Only the top level of Output is searched and the newest last-write time wins. The result is
    /// null when the folder is missing or holds no MP4.
    /// </summary>
    private string? LatestOutputVideo()
        => Directory.Exists(_workspace.OutputDir)
            ? Directory.EnumerateFiles(_workspace.OutputDir, "*.mp4", SearchOption.TopDirectoryOnly).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
}
