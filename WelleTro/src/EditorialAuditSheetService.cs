/*
 * Builds an HTML audit sheet from an already rendered video, so each narration cue can be checked
 * against what was actually encoded. CreateAsync first requires FFmpeg and readable SRT cues, then
 * creates a timestamped folder under the workspace output directory. For every overlap between a
 * cue and a timeline item it extracts five still frames and records one row. BuildHtml then turns
 * the rows, together with each item's visual contract and evidence lock, into index.html. Open
 * hands the finished file to the shell.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;

namespace WelleTro;

/// <summary>
/// Directory is the timestamped root folder; RowCount also includes cues that had no timeline item.
/// </summary>
public sealed record EditorialAuditResult(
    string Directory,
    string HtmlFile,
    int RowCount,
    string VideoFile);

public sealed class EditorialAuditSheetService
{
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;
    private readonly Action<string> _log;

    public EditorialAuditSheetService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _runner = new ProcessRunner(log);
        _log = log;
    }

    public async Task<EditorialAuditResult> CreateAsync(
        FcProject project,
        string? explicitVideo,
        CancellationToken ct)
    {
        // Checked before anything touches disk, so a missing FFmpeg leaves no empty audit folder;
        // the later FfmpegPath! relies on this check.
        if (_tools.FfmpegPath is null)
            throw new InvalidOperationException(
                "FFmpeg is required for the final-render Editorial Audit Sheet.");

        string video = ResolveVideo(explicitVideo);
        var verifier = new EditorialVerificationService(_workspace, _tools, _log);
        var cues = verifier.ReadNarrationCues(project);
        // An empty cue list aborts here, before the output folder is created.
        if (cues.Count == 0)
            throw new InvalidOperationException(
                "No readable project SRT is attached. Use the generated narration/SRT in the project before creating the final-render audit sheet.");

        // The folder name is taken from the local clock at one-second precision, so the frames of
        // one run are kept apart from earlier runs.
        string root = Path.Combine(
            _workspace.OutputDir,
            "EditorialAudit_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
        string framesDir = Path.Combine(root, "frames");
        Directory.CreateDirectory(framesDir);

        var rows = new List<AuditRow>();
        int rowNumber = 0;

        foreach (var cue in cues)
        {
            ct.ThrowIfCancellationRequested();
            // An item counts as overlapping only if it extends more than 0.01 s into the cue on
            // either side. For a cue of 2.0–5.0, an item starting at 4.995 is excluded, because
            // 4.995 < 4.99 is false.
            var items = project.Timeline
                .Where(x => x.TimelineStart < cue.End - 0.01 &&
                            x.TimelineStart + x.Duration > cue.Start + 0.01)
                .OrderBy(x => x.TimelineStart)
                .ToList();

            if (items.Count == 0)
            {
                // Cues without an item still get a row, with no frames and no contract, so the
                // sheet shows them with the "warn" style.
                rows.Add(new AuditRow(
                    ++rowNumber,
                    cue.Text,
                    "(no timeline item)",
                    cue.Start,
                    cue.End,
                    Array.Empty<string>(),
                    null,
                    null));
                continue;
            }

            foreach (var item in items)
            {
                // The sampled span is the intersection of the cue and the item, so frames are
                // never taken outside either one.
                double start = Math.Max(cue.Start, item.TimelineStart);
                double end = Math.Min(cue.End, item.TimelineStart + item.Duration);
                // Intersections of 1 ms or less are skipped before a row number is reserved, so
                // numbering stays gap-free.
                if (end <= start + 0.001) continue;

                double coveredDuration = end - start;
                // The last sample backs off from the end by 2% of the covered span, clamped to
                // between 1 ms and 40 ms, and never earlier than start. A 1 s span samples at
                // end−0.02; a 5 s span samples at end−0.04.
                double finalMoment = Math.Max(start, end - Math.Min(
                    0.04,
                    Math.Max(0.001, coveredDuration * 0.02)));

                double[] sampleTimes =
                [
                    start,
                    start + coveredDuration * 0.25,
                    start + coveredDuration * 0.50,
                    start + coveredDuration * 0.75,
                    finalMoment
                ];

                var files = new List<string>();
                // The number is reserved before extraction because it is embedded in the frame
                // file names, for example r007_f3.jpg.
                int thisRow = ++rowNumber;
                for (int i = 0; i < sampleTimes.Length; i++)
                {
                    string file = $"r{thisRow:000}_f{i + 1}.jpg";
                    string path = Path.Combine(framesDir, file);

                    // Timeline seconds are used directly as positions in the rendered video. Each
                    // frame is scaled down and padded to a 384×216 letterbox. Placing -ss before
                    // -i makes FFmpeg seek on the input.
                    int exitCode = await _runner.RunAsync(
                        _tools.FfmpegPath!,
                        [
                            "-hide_banner", "-loglevel", "error",
                            "-ss", sampleTimes[i].ToString("0.###", CultureInfo.InvariantCulture),
                            "-i", video,
                            "-frames:v", "1",
                            "-vf", "scale=384:216:force_original_aspect_ratio=decrease,pad=384:216:(ow-iw)/2:(oh-ih)/2",
                            "-q:v", "3",
                            "-y", path
                        ],
                        ct).ConfigureAwait(false);

                    // A single failed frame aborts the whole sheet; frames already written stay in
                    // the folder.
                    if (exitCode != 0 || !File.Exists(path))
                        throw new InvalidOperationException(
                            "Could not extract final-render audit frame at " +
                            Format(sampleTimes[i]) + ".");
                    // A forward-slash path relative to the root folder, so index.html can load it
                    // as an img src.
                    files.Add("frames/" + file);
                }

                rows.Add(new AuditRow(
                    thisRow,
                    cue.Text,
                    item.Id,
                    start,
                    end,
                    files,
                    item.VisualContract,
                    item.EvidenceLock));
            }
        }

        string html = Path.Combine(root, "index.html");
        // Written as UTF-8 without a byte-order mark, which matches the charset meta tag.
        File.WriteAllText(html, BuildHtml(project, video, rows), new UTF8Encoding(false));
        _log("✓ Final-render Editorial Audit Sheet: " + html);
        return new EditorialAuditResult(root, html, rows.Count, video);
    }

    public static void Open(EditorialAuditResult result) =>
        Process.Start(new ProcessStartInfo(result.HtmlFile) { UseShellExecute = true });

    /// <summary>
    /// An explicit path is used only if it resolves to an existing file. Otherwise the newest
    /// top-level .mp4 in the output directory is chosen, preferring the newest whose name contains
    /// "Preview" in any case.
    /// </summary>
    private string ResolveVideo(string? explicitVideo)
    {
        if (!string.IsNullOrWhiteSpace(explicitVideo))
        {
            string candidate = _workspace.Resolve(explicitVideo);
            if (File.Exists(candidate)) return candidate;
        }

        var all = Directory.Exists(_workspace.OutputDir)
            ? Directory.EnumerateFiles(_workspace.OutputDir, "*.mp4", SearchOption.TopDirectoryOnly)
                .Select(x => new FileInfo(x))
                .OrderByDescending(x => x.LastWriteTimeUtc)
                .ToArray()
            : Array.Empty<FileInfo>();
        var chosen = all.FirstOrDefault(x =>
                         x.Name.Contains("Preview", StringComparison.OrdinalIgnoreCase)) ??
                     all.FirstOrDefault();
        return chosen?.FullName ??
               throw new InvalidOperationException(
                   "No encoded preview/final render exists in Output. " +
                   "Build Preview first, then run Final-render Editorial Audit Sheet.");
    }

    private static string BuildHtml(
        FcProject project,
        string video,
        IReadOnlyList<AuditRow> rows)
    {
        var b = new StringBuilder();
        b.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\"><title>WELTETEC Editorial Audit</title><style>");
        b.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;background:#111;color:#eee;margin:24px}h1{margin-bottom:4px}.meta{color:#aaa;margin-bottom:22px}.row{border:1px solid #444;border-radius:10px;padding:14px;margin:14px 0;background:#1b1b1b}.head{display:flex;gap:18px;align-items:baseline;flex-wrap:wrap}.id{font-weight:700;color:#8cc8ff}.time{color:#aaa}.narr{font-size:17px;margin:10px 0}.frames{display:grid;grid-template-columns:repeat(5,minmax(150px,1fr));gap:7px}.frames img{width:100%;border-radius:5px;border:1px solid #333}.contract{margin-top:10px;padding:9px;background:#242424;border-left:4px solid #777}.ok{border-left-color:#62c174}.bad{border-left-color:#e66}.warn{border-left-color:#e3b341}.labels{font-size:12px;color:#999;display:grid;grid-template-columns:repeat(5,1fr);gap:7px;text-align:center}@media(max-width:900px){.frames,.labels{grid-template-columns:1fr 1fr}.frames img{max-width:100%}}</style></head><body>");
        b.AppendLine($"<h1>Editorial Audit — {H(project.ProjectName)}</h1><div class=\"meta\">Actual rendered output: {H(video)} • WELTETEC {H("1.0.14")}</div>");

        foreach (var row in rows)
        {
            // Verified evidence gives green; otherwise a contract that requires hard evidence
            // gives red; anything else, including a missing contract, gives amber.
            string cls = row.Evidence?.Verified == true ? "ok" :
                         row.Contract?.HardEvidenceRequired == true ? "bad" : "warn";
            b.AppendLine($"<div class=\"row\"><div class=\"head\"><span class=\"id\">{H(row.ItemId)}</span><span class=\"time\">{H(Format(row.Start))}–{H(Format(row.End))}</span></div>");
            b.AppendLine($"<div class=\"narr\">{H(row.Narration)}</div>");
            // Rows without a timeline item have no frames, so both the image strip and the
            // start/25%/50%/75%/end labels are left out.
            if (row.Frames.Count > 0)
            {
                b.AppendLine("<div class=\"frames\">" + string.Join("",
                    row.Frames.Select(x => "<img src=\"" + H(x) + "\">")) + "</div>");
                b.AppendLine("<div class=\"labels\"><span>start</span><span>25%</span><span>50%</span><span>75%</span><span>end</span></div>");
            }
            string contract = row.Contract is null
                ? "No Visual Contract"
                : "MUST SHOW: " + string.Join("; ", row.Contract.MustShow);
            // The reported moment is ActionFrame when set, and SourceStart otherwise.
            string evidence = row.Evidence?.Verified == true
                ? $"Verified evidence: {row.Evidence.Actor} / {row.Evidence.Action} / {row.Evidence.ObjectTarget} @ {Format(row.Evidence.ActionFrame ?? row.Evidence.SourceStart)}"
                : row.Contract?.HardEvidenceRequired == true
                    ? "ERROR: strict narration claim has no verified Evidence Lock."
                    : "Evidence lock optional for this cue.";
            b.AppendLine($"<div class=\"contract {cls}\"><div>{H(contract)}</div><div>{H(evidence)}</div></div></div>");
        }
        b.AppendLine("</body></html>");
        return b.ToString();
    }

    /// <summary>
    /// Negative values are shown as zero; for example, 75.5 seconds renders as 0:01:15.500.
    /// </summary>
    private static string Format(double seconds) =>
        TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"h\:mm\:ss\.fff", CultureInfo.InvariantCulture);
    /// <summary>
    /// Null becomes an empty string, so the interpolations in BuildHtml never emit the word null.
    /// </summary>
    internal static string H(string value) => WebUtility.HtmlEncode(value ?? "");

    /// <summary>
    /// One row per cue-and-item overlap, or per cue with no item, where ItemId holds the "(no
    /// timeline item)" placeholder.
    /// </summary>
    private sealed record AuditRow(
        int Number,
        string Narration,
        string ItemId,
        double Start,
        double End,
        IReadOnlyList<string> Frames,
        FcVisualContract? Contract,
        FcEvidenceLock? Evidence);
}
