/*
 * Turns narration cues and timeline segments into alignment data and draws JPEG review sheets from
 * it. BuildCues matches each narration cue to the timeline segments it overlaps and gathers their
 * source ids and visual contracts. CreateRenderedSheetAsync draws those cues next to frames taken
 * from the newest encoded preview. The other sheets show ranked candidate thumbnails, or rendered
 * frames for chosen segment ids. Each rendered sheet needs FfmpegPath and an existing preview
 * before it draws anything. Every sheet goes to InternalDir/bridge/alignment_review under a name
 * stamped with the local time, and its path is logged and returned.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Drawing = System.Drawing;

namespace WelleTro;

/// <summary>
/// Holds no state between calls. Each method builds its own verification or director service from
/// the three injected collaborators.
/// </summary>
public sealed class McpAlignmentReviewService
{
    /// <summary>
    /// Used to build helper services and as the root of the output folder.
    /// </summary>
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    /// <summary>
    /// Receives one success line per saved sheet.
    /// </summary>
    private readonly Action<string> _log;
    public McpAlignmentReviewService(Workspace workspace, ToolLocator tools, Action<string> log) { _workspace = workspace; _tools = tools; _log = log; }

    /// <summary>
    /// Returns one entry per narration cue, in the order ReadNarrationCues gives them, numbered
    /// from 1. A cue that overlaps no segment still gets an entry, with empty id and contract
    /// arrays.
    /// </summary>
    public IReadOnlyList<McpAlignmentCue> BuildCues(FcProject project)
    {
        var verification = new EditorialVerificationService(_workspace, _tools, _log);
        var cues = verification.ReadNarrationCues(project);
        var result = new List<McpAlignmentCue>(cues.Count);
        for (int number = 0; number < cues.Count; number++)
        {
            var cue = cues[number];
            // A segment counts only if it overlaps the cue by more than 0.01 s at both edges. For
            // a cue of 10.0–14.0, a segment starting at 14.0 fails (14.0 < 13.99 is false), and
            // one ending at 10.005 fails (10.005 > 10.01 is false). Touching neighbours are
            // therefore excluded.
            var segments = project.Timeline
                .Where(x => x.TimelineStart < cue.End - 0.01 && x.TimelineStart + x.Duration > cue.Start + 0.01)
                .OrderBy(x => x.TimelineStart)
                .ToList();
            // Resolved original source ids, kept in the order first seen with case-insensitive
            // duplicates dropped. This differs from the segments' own SourceId values gathered
            // further down.
            var sources = new List<string>();
            foreach (var segment in segments)
            {
                // An exception while resolving a segment is swallowed. That segment then adds no
                // sources, and for a panel segment any panels after the failing one are skipped
                // too.
                try
                {
                    if (segment.Type.Equals("video", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(segment.SourceId))
                    {
                        var original = EditorialVerificationService.ResolveOriginalRange(project, segment);
                        if (!sources.Contains(original.SourceId, StringComparer.OrdinalIgnoreCase)) sources.Add(original.SourceId);
                    }
                    else if (segment.Type.Equals("panel", StringComparison.OrdinalIgnoreCase)
                             && segment.PanelLayout is not null)
                    {
                        foreach (var panel in segment.PanelLayout.Panels)
                        {
                            var original = EditorialVerificationService.ResolveOriginalPanelRange(project, panel);
                            if (!sources.Contains(original.SourceId, StringComparer.OrdinalIgnoreCase)) sources.Add(original.SourceId);
                        }
                    }
                }
                catch { }
            }
            // Segment-level contracts come first in timeline order, and panel contracts are
            // appended after them. CreateRenderedSheetAsync reads only the first contract, so a
            // segment contract takes precedence over any panel's.
            var segmentContracts = segments
                .Select(x => x.VisualContract)
                .Where(x => x is not null)
                .Cast<FcVisualContract>()
                .ToList();
            var panelContracts = segments
                .Where(x => x.PanelLayout is not null)
                .SelectMany(x => x.PanelLayout!.Panels)
                .Select(x => x.VisualContract)
                .Where(x => x is not null)
                .Cast<FcVisualContract>();
            foreach (var contract in panelContracts) segmentContracts.Add(contract);
            // The list of segment ids keeps blanks, but the direct source ids drop blanks and
            // case-insensitive duplicates.
            result.Add(new McpAlignmentCue(
                number + 1,
                cue.Start,
                cue.End,
                cue.Text,
                segments.Select(x => x.Id).ToArray(),
                segments.Select(x => x.SourceId).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                sources.ToArray(),
                segmentContracts
            ));
        }
        return result;
    }

    /// <summary>
    /// Returns the saved path, the start cue after clamping, the number of cues drawn, and the
    /// total number of cues.
    /// </summary>
    public async Task<(string Path, int StartCue, int CueCount, int TotalCues)> CreateRenderedSheetAsync(
        FcProject project, int startCue, int maxCues, CancellationToken ct)
    {
        if (_tools.FfmpegPath is null) throw new InvalidOperationException("FFmpeg is required for rendered alignment review.");
        var cues = BuildCues(project);
        if (cues.Count == 0) throw new InvalidOperationException("No readable narration/SRT cues exist.");
        // Out-of-range requests are clamped rather than rejected. With 12 cues, startCue 0 becomes
        // 1, startCue 50 becomes 12 (one row), and maxCues 20 becomes 8.
        startCue = Math.Clamp(startCue, 1, cues.Count);
        maxCues = Math.Clamp(maxCues, 1, 8);
        var selected = cues.Skip(startCue - 1).Take(maxCues).ToList();
        var director = new EditorialDirectorService(_workspace, _tools, _log);
        // Checked up front, so a missing preview fails before any drawing or frame extraction.
        if (director.FindLatestPreview() is null) throw new FileNotFoundException("No encoded preview/final MP4 exists. Build Preview first.");

        const int width = 1800;
        int rowHeight = 300;
        // 92 px of header, 300 px per row and a 16 px bottom margin. Eight cues give 92 + 2400 +
        // 16 = 2508 px.
        int height = 92 + selected.Count * rowHeight + 16;
        using var bmp = new Drawing.Bitmap(width, height, PixelFormat.Format24bppRgb);
        using var g = Drawing.Graphics.FromImage(bmp);
        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Drawing.Color.FromArgb(20, 20, 20));
        using var titleFont = new Drawing.Font("Segoe UI", 19f, Drawing.FontStyle.Bold);
        using var metaFont = new Drawing.Font("Segoe UI", 10f);
        using var cueFont = new Drawing.Font("Segoe UI", 11f, Drawing.FontStyle.Bold);
        using var bodyFont = new Drawing.Font("Segoe UI", 10f);
        using var smallFont = new Drawing.Font("Segoe UI", 8.5f);
        using var white = new Drawing.SolidBrush(Drawing.Color.White);
        using var muted = new Drawing.SolidBrush(Drawing.Color.FromArgb(190, 190, 190));
        using var accent = new Drawing.SolidBrush(Drawing.Color.FromArgb(255, 205, 65));
        using var rowBrush = new Drawing.SolidBrush(Drawing.Color.FromArgb(32, 32, 32));
        using var border = new Drawing.Pen(Drawing.Color.FromArgb(72, 72, 72));
        g.DrawString("Rendered Alignment Review — " + project.ProjectName, titleFont, white, 20, 14);
        // The range shown is startCue through startCue + rows − 1, so it matches what was actually
        // selected after clamping.
        g.DrawString($"Narration cues {startCue}–{startCue + selected.Count - 1} of {cues.Count} • judge what is ACTUALLY visible, not source metadata",
            metaFont, muted, 22, 52);

        for (int row = 0; row < selected.Count; row++)
        {
            ct.ThrowIfCancellationRequested();
            var cue = selected[row];
            var top = 92 + row * rowHeight;
            // Each row box is 8 px shorter than the row pitch, which leaves a visible gap between
            // rows.
            g.FillRectangle(rowBrush, 12, top, width - 24, rowHeight - 8);
            g.DrawRectangle(border, 12, top, width - 24, rowHeight - 8);
            // The cue number is zero-padded to three digits. The times go through Format, so they
            // show minutes, seconds and milliseconds.
            var segmentText = $"Cue {cue.CueNumber:000}  {Format(cue.StartSeconds)}–{Format(cue.EndSeconds)}  [{string.Join(", ", cue.SegmentIds)}]";
            g.DrawString(segmentText, cueFont, accent, 26, top + 15);
            var narrationRect = new Drawing.RectangleF(26, top + 46, 610, 92);
            g.DrawString(cue.Narration, bodyFont, white, narrationRect);
            var contract = cue.Contracts.FirstOrDefault();
            // Uses the first contract's MustShow list when one exists. Otherwise the row shows an
            // explicit "no visual contract" note, so the gap stays visible.
            var mustShow = contract is null || contract.MustShow.Count == 0
                ? "MUST SHOW: (no visual contract)"
                : "MUST SHOW: " + string.Join(" • ", contract.MustShow);
            // Prefers the contract's allowed source list. Without one it falls back to the cue's
            // CanonicalSourceIds, or "(none)" when that is empty too.
            var sources = contract is null || contract.AllowedSourceIds.Count == 0
                ? "SOURCE: " + (cue.CanonicalSourceIds.Count == 0 ? "(none)" : string.Join(", ", cue.CanonicalSourceIds))
                : "ALLOWED SOURCE: " + string.Join(", ", contract.AllowedSourceIds);
            var question = contract?.ReviewQuestion ?? "Does this directly support the narration?";
            g.DrawString(mustShow, smallFont, muted, new Drawing.RectangleF(26, top + 146, 610, 54));
            g.DrawString(sources, smallFont, muted, new Drawing.RectangleF(26, top + 204, 610, 28));
            g.DrawString("VERIFY: " + question, smallFont, white, new Drawing.RectangleF(26, top + 232, 610, 48));

            // The 0.05 s floor keeps the three samples spread out even for zero-length or inverted
            // cues. A 10.0–12.0 cue samples 10.4, 11.0 and 11.6 s.
            var duration = Math.Max(0.05, cue.EndSeconds - cue.StartSeconds);
            var sampleTimes = new[] { cue.StartSeconds + duration * 0.20, cue.StartSeconds + duration * 0.50, cue.StartSeconds + duration * 0.80 };
            for (int i = 0; i < sampleTimes.Length; i++)
            {
                // Frames are pulled one at a time and awaited, so each cue costs three sequential
                // extractions.
                var previewPath = await director.ExtractPreviewFrameAsync(sampleTimes[i], ct).ConfigureAwait(false);
                using var image = Drawing.Image.FromFile(previewPath);
                // Thumbnails are 350×197 with a 14 px gap. The third ends at 676 + 728 + 350 =
                // 1754, inside the 1800 px width.
                var x = 676 + i * 364;
                var y = top + 44;
                DrawContained(g, image, new Drawing.Rectangle(x, y, 350, 197));
                g.DrawRectangle(border, x, y, 350, 197);
                g.DrawString(i == 0 ? "20%" : i == 1 ? "50%" : "80%", smallFont, muted, x, y + 197 + 7);
            }
        }

        var outDir = Path.Combine(_workspace.InternalDir, "bridge", "alignment_review");
        Directory.CreateDirectory(outDir);
        // The file name carries the clamped cue range as three-digit numbers plus the local time
        // to the second.
        var path = Path.Combine(outDir, $"alignment_{startCue:000}_{startCue + selected.Count - 1:000}_{DateTime.Now:yyyyMMdd_HHmmss}.jpg");
        bmp.Save(path, ImageFormat.Jpeg);
        _log("✓ MCP rendered alignment review sheet: " + path);
        return (path, startCue, selected.Count, cues.Count);
    }

    /// <summary>
    /// Draws only supplied thumbnails, so unlike the rendered sheets it needs neither FFmpeg nor a
    /// preview and runs synchronously.
    /// </summary>
    public string CreateCandidateSheet(string segmentId, string query, IReadOnlyList<EditorialCandidate> candidates)
    {
        if (candidates.Count == 0) throw new InvalidOperationException("No editorial candidates were returned.");

        // At most eight candidates, two per row. Five candidates give ceil(2.5) = 3 rows and a
        // height of 105 + 945 + 20 = 1070 px.
        var list = candidates.Take(8).ToList();
        int rows = (int)Math.Ceiling(list.Count / 2.0);
        const int width = 1560;
        int height = 105 + rows * 315 + 20;

        using var sheet = new Drawing.Bitmap(width, height, PixelFormat.Format24bppRgb);
        using var g = Drawing.Graphics.FromImage(sheet);
        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Drawing.Color.FromArgb(18, 18, 18));
        using var titleFont = new Drawing.Font("Segoe UI", 18f, Drawing.FontStyle.Bold);
        using var metaFont = new Drawing.Font("Segoe UI", 10f);
        using var nameFont = new Drawing.Font("Segoe UI", 10f, Drawing.FontStyle.Bold);
        using var smallFont = new Drawing.Font("Segoe UI", 8.5f);
        using var white = new Drawing.SolidBrush(Drawing.Color.White);
        using var muted = new Drawing.SolidBrush(Drawing.Color.FromArgb(188, 188, 188));
        using var accent = new Drawing.SolidBrush(Drawing.Color.FromArgb(255, 205, 65));
        using var cardFill = new Drawing.SolidBrush(Drawing.Color.FromArgb(31, 31, 31));
        using var border = new Drawing.Pen(Drawing.Color.FromArgb(72, 72, 72));

        g.DrawString("Alignment Candidates — " + segmentId, titleFont, white, 20, 14);
        g.DrawString(query, metaFont, muted, new Drawing.RectangleF(20, 51, width - 40, 44));

        for (int index = 0; index < list.Count; index++)
        {
            var candidate = list[index];
            var column = index % 2;
            var row = index / 2;
            // The columns sit 760 px apart with 750 px cards. The second card ends at 20 + 760 +
            // 750 = 1530, inside the 1560 px width.
            var left = 20 + column * 760;
            var top = 105 + row * 315;
            g.FillRectangle(cardFill, left, top, 750, 305);
            g.DrawRectangle(border, left, top, 750, 305);

            var thumbRect = new Drawing.Rectangle(left + 12, top + 48, 430, 242);
            // A missing or unreadable thumbnail is replaced by a text note instead of aborting the
            // whole sheet. The border is still drawn.
            try
            {
                using var thumb = Drawing.Image.FromFile(candidate.ThumbnailPath);
                DrawContained(g, thumb, thumbRect);
            }
            catch
            {
                g.DrawString("(thumbnail unavailable)", metaFont, muted, thumbRect);
            }
            g.DrawRectangle(border, thumbRect);

            g.DrawString($"#{index + 1}  {candidate.SourceLabel}", nameFont, accent, left + 12, top + 12);
            // Shows both the candidate's local source time and its resolved original time with the
            // original source id, so the two can be compared.
            g.DrawString($"Local {Format(candidate.SourceTimeSeconds)}  •  Original {Format(candidate.OriginalSourceTimeSeconds)} ({candidate.OriginalSourceId})",
                smallFont, muted, new Drawing.RectangleF(left + 455, top + 52, 280, 44));
            // The score is shown with at most one decimal place.
            g.DrawString($"Score {candidate.Score:0.#}", smallFont, white, left + 455, top + 102);
            g.DrawString(candidate.RankReason, smallFont, muted,
                new Drawing.RectangleF(left + 455, top + 130, 280, 150));
        }

        var outDir = Path.Combine(_workspace.InternalDir, "bridge", "alignment_review");
        Directory.CreateDirectory(outDir);
        var path = Path.Combine(outDir,
            $"candidates_{FcHash.SafeFileName(segmentId)}_{DateTime.Now:yyyyMMdd_HHmmss}.jpg");
        sheet.Save(path, ImageFormat.Jpeg);
        _log("✓ MCP alignment candidate sheet: " + path);
        return path;
    }

    /// <summary>
    /// Renders one midpoint frame per requested segment, with up to five segments on a single
    /// compact strip.
    /// </summary>
    public async Task<string> CreateRenderedSegmentContactSheetAsync(
        FcProject project, IReadOnlyList<string> segmentIds, CancellationToken ct)
    {
        if (_tools.FfmpegPath is null) throw new InvalidOperationException("FFmpeg is required for rendered segment review.");

        // Ids are trimmed and matched case-insensitively, and unknown ids are dropped. Duplicates
        // are removed by Id, and the first five are kept in request order.
        var selected = segmentIds.Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(id => project.Timeline.FirstOrDefault(x => string.Equals(x.Id, id.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Where(x => x is not null).Cast<FcTimelineItem>().DistinctBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Take(5).ToList();
        if (selected.Count == 0) throw new InvalidOperationException("No requested Timeline segment IDs were found.");
        var director = new EditorialDirectorService(_workspace, _tools, _log);
        if (director.FindLatestPreview() is null) throw new FileNotFoundException("No encoded preview/final MP4 exists. Build Preview first.");

        const int cardWidth = 104, cardHeight = 78, rowH = 6, rowW = 532;
        // Because of Take(5), rows is always 1. The height is therefore 78 + 34 + 6 = 118 px.
        int rows = (int)Math.Ceiling(selected.Count / 5.0);
        int height = rows * cardHeight + 34 + rowH;
        using var bmp = new Drawing.Bitmap(rowW, height, PixelFormat.Format24bppRgb);
        using var g = Drawing.Graphics.FromImage(bmp);
        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Drawing.Color.FromArgb(18, 18, 18));
        using var titleFont = new Drawing.Font("Segoe UI", 9f, Drawing.FontStyle.Bold);
        using var labelFont = new Drawing.Font("Segoe UI", 6.5f, Drawing.FontStyle.Bold);
        using var smallFont = new Drawing.Font("Segoe UI", 5.5f);
        using var white = new Drawing.SolidBrush(Drawing.Color.White);
        using var muted = new Drawing.SolidBrush(Drawing.Color.FromArgb(190, 190, 190));
        using var accent = new Drawing.SolidBrush(Drawing.Color.FromArgb(255, 205, 65));
        using var border = new Drawing.Pen(Drawing.Color.FromArgb(72, 72, 72));
        g.DrawString("ACTUAL Rendered Segments — " + project.ProjectName, titleFont, white, 6, 7);
        g.DrawString("midpoint of newest Preview/Final", smallFont, muted, 8, 22);

        for (int i = 0; i < selected.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var item = selected[i];
            var column = i % 5; var row = i / 5;
            var x = 6 + column * cardWidth;
            var y = 34 + row * cardHeight;
            var frameRect = new Drawing.Rectangle(x + 4, y + 4, 96, 54);
            // Samples the segment midpoint on the timeline. The 0.05 s floor gives zero-length
            // segments a time just past their start.
            var t = item.TimelineStart + Math.Max(0.05, item.Duration) * 0.50;
            var path = await director.ExtractPreviewFrameAsync(t, ct).ConfigureAwait(false);
            using (var frame = Drawing.Image.FromFile(path))
            {
                DrawContained(g, frame, frameRect);
                g.DrawRectangle(border, frameRect);
                g.DrawString(item.Id, labelFont, accent, x + 3, y + 54 + 4);
                var purpose = item.VisualContract?.RequiredContext;
                // The label falls back from the contract's RequiredContext, to "panel" for panel
                // segments, to the segment Name. It is then cut to 28 characters plus an ellipsis.
                if (string.IsNullOrWhiteSpace(purpose)) purpose = item.Type.Equals("panel", StringComparison.OrdinalIgnoreCase) ? "panel" : item.Name;
                if (purpose.Length > 28) purpose = purpose[..28] + "…";
                g.DrawString(purpose, smallFont, muted, new Drawing.RectangleF(x + 34, y + 54 + 5, 66, 13));
            }
        }

        var outDir = Path.Combine(_workspace.InternalDir, "bridge", "alignment_review");
        Directory.CreateDirectory(outDir);
        var path2 = Path.Combine(outDir, $"rendered_segments_{selected.First().Id}_{selected.Last().Id}_{DateTime.Now:yyyyMMdd_HHmmss}.jpg");
        // Looks up the installed JPEG codec so a quality of 12 (on GDI+'s 0–100 scale) can be set.
        // If no codec is found, it saves with the default JPEG settings.
        var jpgEncoder = ImageCodecInfo.GetImageEncoders().FirstOrDefault(x => x.FormatID == ImageFormat.Jpeg.Guid);
        if (jpgEncoder is null) bmp.Save(path2, ImageFormat.Jpeg);
        else { using var p = new EncoderParameters(1); p.Param[0] = new EncoderParameter(Encoder.Quality, 12L); bmp.Save(path2, jpgEncoder, p); }
        _log("✓ MCP rendered segment contact sheet: " + path2);
        return path2;
    }

    /// <summary>
    /// Renders three frames of one segment, at 20%, 50% and 80% of its duration, under a short
    /// description of what it must show.
    /// </summary>
    public async Task<string> CreateRenderedSegmentDetailAsync(FcProject project, string segmentId, CancellationToken ct)
    {
        if (_tools.FfmpegPath is null) throw new InvalidOperationException("FFmpeg is required for rendered segment review.");
        // The id is matched case-insensitively but not trimmed. This differs from the contact
        // sheet, which trims.
        var item = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, segmentId, StringComparison.OrdinalIgnoreCase))
                   ?? throw new KeyNotFoundException($"Timeline segment '{segmentId}' was not found.");
        var director = new EditorialDirectorService(_workspace, _tools, _log);
        if (director.FindLatestPreview() is null) throw new FileNotFoundException("No encoded preview/final MP4 exists. Build Preview first.");

        const int width = 752, height = 237;
        using var bmp = new Drawing.Bitmap(width, height, PixelFormat.Format24bppRgb);
        using var g = Drawing.Graphics.FromImage(bmp);
        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Drawing.Color.FromArgb(18, 18, 18));
        using var titleFont = new Drawing.Font("Segoe UI", 11f, Drawing.FontStyle.Bold);
        using var bodyFont = new Drawing.Font("Segoe UI", 7.5f);
        using var white = new Drawing.SolidBrush(Drawing.Color.White);
        using var muted = new Drawing.SolidBrush(Drawing.Color.FromArgb(190, 190, 190));
        using var accent = new Drawing.SolidBrush(Drawing.Color.FromArgb(255, 205, 65));
        using var border = new Drawing.Pen(Drawing.Color.FromArgb(72, 72, 72));
        g.DrawString(item.Id + " — ACTUAL rendered detail", titleFont, accent, 8, 7);
        // Prefers the joined MustShow items, then the ReviewQuestion, then the segment Name. When
        // VisualContract is null, the lifted comparison `null > 0` is false, so it falls through.
        // The text is capped at 150 characters plus an ellipsis.
        var purpose = item.VisualContract?.MustShow.Count > 0 ? string.Join(" • ", item.VisualContract.MustShow) : item.VisualContract?.ReviewQuestion ?? item.Name;
        if (purpose.Length > 150) purpose = purpose[..150] + "…";
        g.DrawString(purpose, bodyFont, white, new Drawing.RectangleF(8, 28, width - 16, 34));

        // For a segment at 30 s lasting 5 s, the samples are 31.0, 32.5 and 34.0 s.
        var t = new[] { item.TimelineStart + Math.Max(.05, item.Duration) * .2, item.TimelineStart + Math.Max(.05, item.Duration) * .5, item.TimelineStart + Math.Max(.05, item.Duration) * .8 };
        for (int i = 0; i < t.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var exPath = await director.ExtractPreviewFrameAsync(t[i], ct).ConfigureAwait(false);
            using var img = Drawing.Image.FromFile(exPath);
            // Frames are 240×135 with an 8 px gap. The third ends at 8 + 496 + 240 = 744, inside
            // the 752 px width.
            int x = 8 + i * 248;
            DrawContained(g, img, new Drawing.Rectangle(x, 68, 240, 135));
            g.DrawRectangle(border, x, 68, 240, 135);
            g.DrawString(i == 0 ? "20%" : i == 1 ? "50%" : "80%", bodyFont, muted, x, 208);
        }

        var outDir = Path.Combine(_workspace.InternalDir, "bridge", "alignment_review");
        Directory.CreateDirectory(outDir);
        var path = Path.Combine(outDir, $"rendered_detail_{FcHash.SafeFileName(segmentId)}_{DateTime.Now:yyyyMMdd_HHmmss}.jpg");
        var encoder = ImageCodecInfo.GetImageEncoders().FirstOrDefault(x => x.FormatID == ImageFormat.Jpeg.Guid);
        if (encoder is null) bmp.Save(path, ImageFormat.Jpeg);
        else
        {
            using var p = new EncoderParameters(1);
            // Quality 25 is used here, against 12 for the contact sheet.
            p.Param[0] = new EncoderParameter(Encoder.Quality, 25L);
            bmp.Save(path, encoder, p);
        }
        _log("✓ MCP rendered segment detail: " + path);
        return path;
    }

    /// <summary>
    /// Scales the image to fit inside the target without distortion and centres it, leaving bars on
    /// the shorter axis. For example, a 1080×1920 frame in a 350×197 box gets scale 197/1920 ≈
    /// 0.1026. It is drawn 111×197 with an x offset of (350 − 111) / 2 = 119.
    /// </summary>
    private static void DrawContained(Drawing.Graphics g, Drawing.Image img, Drawing.Rectangle target)
    {
        double scale = Math.Min(target.Width / (double)img.Width, target.Height / (double)img.Height);
        // The 1 px minimum keeps the destination rectangle non-empty for extreme aspect ratios.
        int w = Math.Max(1, (int)Math.Round(img.Width * scale));
        int h = Math.Max(1, (int)Math.Round(img.Height * scale));
        int x = target.X + (target.Width - w) / 2;
        int y = target.Y + (target.Height - h) / 2;
        g.DrawImage(img, new Drawing.Rectangle(x, y, w, h));
    }

    /// <summary>
    /// Negative times clamp to 0:00.000. The format shows only the minutes component, so 3725.5 s
    /// renders as "2:05.500" with the hour dropped.
    /// </summary>
    private static string Format(double seconds) =>
        TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"m\:ss\.fff",
            System.Globalization.CultureInfo.InvariantCulture);
}
