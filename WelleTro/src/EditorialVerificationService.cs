/*
 * Turns the narration subtitle into timed cues, infers a Visual Contract for timeline rows from
 * the words in those cues, and checks the locks, sync method, Auto-Match state and source scope of
 * every row that has a contract. ReadNarrationCues feeds GenerateMissingContracts, which calls
 * InferContract once for each video or panel row that overlaps narration. AnalyzeAsync then reads
 * the contracts, adds reuse warnings from the director's heatmap and, when asked, adds frame-level
 * duplicate warnings from FFmpeg stills compared through FrameLuma. The only instance state is the
 * workspace, tool locator and log passed to the constructor; everything else is built per call.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>
/// Reads the narration cues, derives Visual Contracts from them and checks the timeline's editorial
/// proof (evidence, literal action, sync, rendered result, source scope and reuse).
/// </summary>
public sealed class EditorialVerificationService
{
    /// <summary>
    /// Matches a trimmed cue timing line such as 00:01:02,500 --&gt; 00:01:05,000 and accepts
    /// either a comma or a dot before the milliseconds; the pattern has no end anchor, so anything
    /// after the end time is ignored.
    /// </summary>
    private static readonly Regex SrtTimeRegex = new(@"^(?<a>\d{1,2}:\d{2}:\d{2}[,.]\d{3})\s*-->\s*(?<b>\d{1,2}:\d{2}:\d{2}[,.]\d{3})", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Removes inline markup such as &lt;i&gt; from the cue body before it is used as narration
    /// text.
    /// </summary>
    private static readonly Regex HtmlTagRegex = new("<[^>]+>", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A word starts with a letter or digit and may go on with apostrophes (straight or curly) and
    /// hyphens, so "don't" and "ice-cold" stay single tokens for the verb and target scan.
    /// </summary>
    private static readonly Regex WordRegex = new(@"[\p{L}\p{N}][\p{L}\p{N}'’\-]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Verbs that make a narration line a literal, visible claim; each maps its inflections to the
    /// base form stored as the contract's required action.
    /// </summary>
    private static readonly Dictionary<string, string> ActionVerbs = BuildActionVerbs(
        "kick", "throw", "hurl", "jump", "attack", "strike", "hit", "slash", "shoot", "fire", "cast", "summon", "burn",
        "freeze", "melt", "explode", "bomb", "place", "plant", "open", "close", "push", "pull", "grab", "lift", "carry",
        "climb", "swim", "dive", "fly", "glide", "ride", "drive", "break", "destroy", "smash", "collect", "pick",
        "equip", "transform", "grapple", "hook", "switch", "activate", "defeat", "dodge", "block", "parry", "catch");

    /// <summary>
    /// Filler words that InferContract skips before an object target, that end the target, and that
    /// can never be taken as the actor; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> ObjectStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "his", "her", "its", "their", "your", "my", "our", "this", "that", "these", "those", "it", "them",
        "up", "down", "out", "off", "on", "in", "into", "onto", "at", "to", "over", "through", "with", "and", "then", "again"
    };

    /// <summary>
    /// Resolves project-relative paths and supplies the internal folder where duplicate-check
    /// frames are cached.
    /// </summary>
    private readonly Workspace _workspace;
    /// <summary>
    /// Provides the FFmpeg path; when it is null, the visual duplicate check only reports that it
    /// was skipped.
    /// </summary>
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;

    public EditorialVerificationService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
    }

    /// <summary>
    /// Cues of the current narration SRT in start order. A project with narration edits reads the
    /// materialized edited subtitle, as the review page does; no readable SRT gives no cues.
    /// </summary>
    public List<EditorialNarrationCue> ReadNarrationCues(FcProject project)
    {
        // Without a subtitle path there is nothing to read, so no edited copy is materialised
        // either.
        if (string.IsNullOrWhiteSpace(project.Subtitles)) return new();
        string? path = null;
        try
        {
            // Only projects with narration edits get a materialised copy; if that gives no
            // existing file, the plain subtitle path is used, resolved against the workspace
            // unless it is already absolute.
            if (project.NarrationEdits.Count > 0) path = new SubtitleEditService(_workspace, _log).Materialize(project, false);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                path = Path.IsPathRooted(project.Subtitles) ? project.Subtitles : _workspace.Resolve(project.Subtitles);
        }
        catch { return new(); }
        // Any failure while materialising or resolving the path gives no cues, and so does a path
        // that does not exist.
        if (!File.Exists(path)) return new();
        var lines = File.ReadAllLines(path);
        var cues = new List<EditorialNarrationCue>();
        for (var i = 0; i < lines.Length; i++)
        {
            var match = SrtTimeRegex.Match(lines[i].Trim());
            // Lines that are not timing lines, that fail to parse, or whose end is not after the
            // start are skipped, so cue numbers and stray text are passed over.
            if (!match.Success || !TryParseSrtTime(match.Groups["a"].Value, out var start) || !TryParseSrtTime(match.Groups["b"].Value, out var end) || end <= start) continue;
            var body = new List<string>();
            // Moves past the timing line; body lines run until the first blank line, and the
            // loop's own increment then steps over that blank line.
            i++;
            while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i])) body.Add(lines[i++].Trim());
            // Multi-line cues are joined with spaces, and a cue that is empty after tag removal is
            // dropped.
            var text = HtmlTagRegex.Replace(string.Join(" ", body), "").Trim();
            if (text.Length > 0) cues.Add(new EditorialNarrationCue(start, end, text));
        }
        // Sorted by start so callers get start order even when the file lists cues out of order.
        return cues.OrderBy(x => x.Start).ToList();
    }

    /// <summary>
    /// Maps a timeline row to the original source id and range it plays, as resolved by
    /// SourceTimeService; the source-scope check uses the id.
    /// </summary>
    public static (string SourceId, double Start, double End) ResolveOriginalRange(FcProject project, FcTimelineItem item)
    {
        var range = SourceTimeService.ResolveTimelineRange(project, item);
        return (range.OriginalSourceId, range.OriginalStart, range.OriginalEnd);
    }

    /// <summary>
    /// Gives the same projection for a panel source.
    /// </summary>
    public static (string SourceId, double Start, double End) ResolveOriginalPanelRange(FcProject project, FcPanelSource panel)
    {
        var range = SourceTimeService.ResolvePanelRange(project, panel);
        return (range.OriginalSourceId, range.OriginalStart, range.OriginalEnd);
    }

    /// <summary>
    /// Derives a contract from free narration or query text. A line with a literal action verb
    /// ("he kicks the crate") becomes a demo contract that must show that action on its target;
    /// any other line is B-roll.
    /// </summary>
    public static FcVisualContract InferContract(string text)
    {
        // Collapses runs of whitespace, including line breaks from joined cues, to single spaces;
        // null text becomes empty and so yields a B-roll contract.
        text = Regex.Replace(text ?? "", @"\s+", " ").Trim();
        var contract = new FcVisualContract { NarrationText = text, GeneratedFrom = "narration" };
        var words = WordRegex.Matches(text).Select(m => m.Value).ToList();
        for (var i = 0; i < words.Count; i++)
        {
            // Only the first word that is a known verb form and is not preceded by an article is
            // used, because the break below ends the scan. Example: "he kicks the crate" maps
            // "kicks" to "kick".
            if (!ActionVerbs.TryGetValue(words[i].ToLowerInvariant(), out var verb)) continue;
            // After an article the word is a noun ("the fire"), not the action.
            if (i > 0 && words[i - 1].ToLowerInvariant() is "a" or "an" or "the") continue;
            // The target is up to three words after the verb: leading stop words are skipped and
            // the next stop word ends it. In "he kicks the crate into the pit", "the" is skipped,
            // "crate" is taken and "into" stops the target.
            var target = words.Skip(i + 1).SkipWhile(ObjectStopWords.Contains).TakeWhile(w => !ObjectStopWords.Contains(w)).Take(3).ToList();
            // The word just before the verb becomes the actor unless it is a stop word or itself a
            // verb form; in "he kicks the crate" the actor is "he", which is not in the stop list.
            if (i > 0 && !ObjectStopWords.Contains(words[i - 1]) && !ActionVerbs.ContainsKey(words[i - 1].ToLowerInvariant()))
                contract.Actor = words[i - 1];
            contract.RequiredAction = verb;
            contract.ObjectTarget = target.Count == 0 ? null : string.Join(" ", target);
            // The must-show line and the review question use the same verb, target and actor, so
            // the example above asks "Does the footage visibly show he kick crate?".
            contract.MustShow.Add(contract.ObjectTarget is null ? $"{verb} visibly happening on screen" : $"{verb} {contract.ObjectTarget} visibly happening on screen");
            contract.VisualRole = VisualRolePolicy.Demo;
            contract.ReviewQuestion = $"Does the footage visibly show {(contract.Actor is null ? "" : contract.Actor + " ")}{verb}{(contract.ObjectTarget is null ? "" : " " + contract.ObjectTarget)}?";
            break;
        }
        // When no verb is found the action stays unset and the contract becomes B-roll; Normalize
        // runs for either role.
        if (contract.RequiredAction is null) contract.VisualRole = VisualRolePolicy.Broll;
        VisualRolePolicy.Normalize(contract);
        return contract;
    }

    /// <summary>
    /// Gives every video or panel row that overlaps narration a contract inferred from the cues it
    /// covers. Rows that already hold one keep it unless replaceExisting is set. Returns how many
    /// rows received a new or different contract.
    /// </summary>
    public int GenerateMissingContracts(FcProject project, bool replaceExisting)
    {
        // Cues are read once and reused for every row.
        var cues = ReadNarrationCues(project);
        var changed = 0;
        foreach (var item in project.Timeline)
        {
            // Only video and panel rows, compared without regard to case, get contracts.
            if (!item.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !item.Type.Equals("panel", StringComparison.OrdinalIgnoreCase)) continue;
            if (item.VisualContract is not null && !replaceExisting) continue;
            // A cue counts when it overlaps the row by more than 0.01 s at either edge. Example: a
            // row from 3 to 9 takes a cue from 8.995 to 12 (3 < 11.99 and 9 > 9.005) but not a cue
            // from 9 to 12 (9 is not above 9.01).
            var text = string.Join(" ", cues
                .Where(c => item.TimelineStart < c.End - 0.01 && item.TimelineStart + item.Duration > c.Start + 0.01)
                .Select(c => c.Text));
            // A row with no overlapping narration keeps whatever contract it already has.
            if (string.IsNullOrWhiteSpace(text)) continue;
            var contract = InferContract(text);
            if (item.VisualContract is { } old)
            {
                // Source scoping is an editorial decision, not a narration fact, so it survives.
                contract.AllowedSourceIds = [.. old.AllowedSourceIds];
                contract.PreferredSourceIds = [.. old.PreferredSourceIds];
                contract.ForbiddenSourceIds = [.. old.ForbiddenSourceIds];
                contract.LayoutHint = old.LayoutHint;
                // The collection expressions give the new contract its own lists. After the scope
                // lists and layout hint are carried over, a contract whose JSON equals the old one
                // is skipped, so a re-run does not count unchanged rows.
                if (System.Text.Json.JsonSerializer.Serialize(old, FcJson.Options) == System.Text.Json.JsonSerializer.Serialize(contract, FcJson.Options)) continue;
            }
            item.VisualContract = contract;
            changed++;
        }
        return changed;
    }

    /// <summary>
    /// Editorial preflight. ERROR issues are proof gaps that block a final build; WARNING issues
    /// (reuse, duplicates, uncertain sync, unverified Auto-Match rows) are reported only.
    /// </summary>
    public async Task<EditorialReport> AnalyzeAsync(FcProject project, FcProjectState state, bool includeVisualDuplicateCheck, CancellationToken ct, double duplicateWindowSeconds = 60)
    {
        // The reuse and duplicate window is held between 10 and 300 seconds, so 5 becomes 10 and
        // 600 becomes 300.
        duplicateWindowSeconds = Math.Clamp(duplicateWindowSeconds, 10, 300);
        var issues = new List<EditorialIssue>();
        var director = new EditorialDirectorService(_workspace, _tools, _log);
        // A row's rendered proof counts only when RenderedVerificationIntegrity.IsCurrent accepts
        // it against this latest preview.
        var preview = director.FindLatestPreview();
        // Only rows with a contract are counted or checked, in timeline order, so per-row issues
        // appear in that order.
        var contracted = project.Timeline.Where(x => x.VisualContract is not null).OrderBy(x => x.TimelineStart).ToList();
        int evidence = 0, action = 0, aligned = 0, rendered = 0, literal = 0, uncertainSync = 0, unverifiedAuto = 0;
        foreach (var item in contracted)
        {
            var contract = item.VisualContract!;
            if (item.EvidenceLock?.Verified == true) evidence++;
            if (item.ActionLock?.Verified == true) action++;
            if (item.SyncLock?.Verified == true) aligned++;
            if (RenderedVerificationIntegrity.IsCurrent(item.RenderedVerification, item, preview)) rendered++;
            // For an evidence contract, a missing action lock is reported first, and the sync
            // error appears only once the action lock is verified, so each such row gets at most
            // one of these two errors.
            if (VisualRolePolicy.IsEvidence(contract))
            {
                literal++;
                if (item.ActionLock?.Verified != true)
                    issues.Add(new EditorialIssue("ERROR", "Literal action", $"The narration claims “{contract.RequiredAction ?? contract.NarrationText}” but no verified Action Lock proves it in the source.", item.Id, item.TimelineStart));
                else if (item.SyncLock?.Verified != true)
                    issues.Add(new EditorialIssue("ERROR", "Audio sync", "The verified action is not aligned to its narration word yet.", item.Id, item.TimelineStart));
            }
            // A verified sync lock whose method does not name forced alignment still counts as
            // aligned above, but it also gets an uncertainty warning.
            if (item.SyncLock?.Verified == true && !IsForcedAlignment(item.SyncLock.AlignmentMethod))
            {
                uncertainSync++;
                issues.Add(new EditorialIssue("WARNING", "Audio sync", $"Sync to “{item.SyncLock.Word}” rests on {(string.IsNullOrWhiteSpace(item.SyncLock.AlignmentMethod) ? "an unknown method" : item.SyncLock.AlignmentMethod)}, not forced word alignment.", item.Id, item.TimelineStart));
            }
            // Only these Auto-Match states are warned about; any other status, or no Auto-Match at
            // all, passes without an issue.
            if (item.EditorialAutoMatch?.Status is "review" or "semantic_candidate" or "scene_inspected" or "unresolved" or "failed")
            {
                unverifiedAuto++;
                issues.Add(new EditorialIssue("WARNING", "Auto-Match", $"Auto-Match state is '{item.EditorialAutoMatch.Status}': {item.EditorialAutoMatch.Reason ?? "not verified"}.", item.Id, item.TimelineStart));
            }
            // Source scope is checked only for video rows that have a source id.
            if (!string.IsNullOrWhiteSpace(item.SourceId) && item.Type.Equals("video", StringComparison.OrdinalIgnoreCase))
            {
                var original = ResolveOriginalRange(project, item).SourceId;
                // A list names the row when any entry, trimmed and compared without regard to
                // case, equals the row's own source id or the original source it resolves to.
                bool Named(IEnumerable<string> ids) => ids.Any(x => string.Equals(x?.Trim(), item.SourceId, StringComparison.OrdinalIgnoreCase) || string.Equals(x?.Trim(), original, StringComparison.OrdinalIgnoreCase));
                // The forbidden list wins: a forbidden source gives only that error, and the
                // allowed list is checked only when it is non-empty.
                if (contract.ForbiddenSourceIds.Count > 0 && Named(contract.ForbiddenSourceIds))
                    issues.Add(new EditorialIssue("ERROR", "Source scope", $"Source '{item.SourceId}' is forbidden by this row's Visual Contract.", item.Id, item.TimelineStart));
                else if (contract.AllowedSourceIds.Count > 0 && !Named(contract.AllowedSourceIds))
                    issues.Add(new EditorialIssue("ERROR", "Source scope", $"Source '{item.SourceId}' is outside the contract's allowed sources ({string.Join(", ", contract.AllowedSourceIds)}).", item.Id, item.TimelineStart));
            }
        }

        // Heatmap windows used two or more times are the reuse candidates.
        var heatmap = director.BuildReuseHeatmap(project, 10);
        var repeated = heatmap.Where(x => x.UseCount >= 2).ToList();
        foreach (var window in repeated)
        {
            var times = window.TimelineTimes;
            // Takes the smallest gap between consecutive timeline times of the window; with fewer
            // than two times there are no gaps and the result is double.MaxValue, so no reuse
            // warning follows. Example: times 12 and 40 give 28, which warns under the default 60
            // s window.
            var closest = Enumerable.Range(1, times.Count - 1).Select(i => times[i] - times[i - 1]).DefaultIfEmpty(double.MaxValue).Min();
            // More than three uses is reported as heavy reuse whatever the spacing, with no
            // segment to jump to; two or three uses warn only when two of them fall closer
            // together than the window.
            if (window.UseCount > 3)
                issues.Add(new EditorialIssue("WARNING", "Heavy reuse", $"{window.OriginalSourceId} {SourceTimeService.Format(window.WindowStart)}–{SourceTimeService.Format(window.WindowEnd)} is used {window.UseCount}× ({string.Join(", ", window.SegmentIds)})."));
            else if (closest < duplicateWindowSeconds)
                issues.Add(new EditorialIssue("WARNING", "Source reuse", $"{window.OriginalSourceId} {SourceTimeService.Format(window.WindowStart)}–{SourceTimeService.Format(window.WindowEnd)} repeats within {closest:0.#}s of timeline ({string.Join(", ", window.SegmentIds)}).", window.SegmentIds.FirstOrDefault(), times.FirstOrDefault()));
        }
        // The frame comparison runs FFmpeg and is done only on request.
        if (includeVisualDuplicateCheck)
            issues.AddRange(await FindVisualDuplicatesAsync(project, state, duplicateWindowSeconds, ct).ConfigureAwait(false));

        return new EditorialReport
        {
            VerifiedEvidenceCount = evidence,
            VerifiedActionCount = action,
            AudioAlignedCount = aligned,
            RenderedVerifiedCount = rendered,
            ContractCount = contracted.Count,
            LiteralActionContractCount = literal,
            RepeatedSceneWindowCount = repeated.Count,
            HeavyReuseClusterCount = heatmap.Count(x => x.UseCount > 3),
            UncertainSyncCount = uncertainSync,
            UnverifiedAutoMatchCount = unverifiedAuto,
            Issues = issues
        };
    }

    /// <summary>
    /// Compares one source frame from the middle of every video row with the rows that follow it
    /// within the window; near-identical pictures from different source ranges are flagged.
    /// </summary>
    private async Task<List<EditorialIssue>> FindVisualDuplicatesAsync(FcProject project, FcProjectState state, double windowSeconds, CancellationToken ct)
    {
        var issues = new List<EditorialIssue>();
        // Without FFmpeg the result is a single warning rather than an empty list, so the report
        // shows that the check did not run.
        if (_tools.FfmpegPath is null)
        {
            issues.Add(new EditorialIssue("WARNING", "Visual duplicate", "FFmpeg is unavailable, so the visual duplicate check was skipped."));
            return issues;
        }
        // Extracted frames are cached here and reused across runs.
        var dir = Path.Combine(_workspace.InternalDir, "editorial", "duplicate_frames");
        Directory.CreateDirectory(dir);
        var runner = new ProcessRunner(_log);
        var signatures = new List<(FcTimelineItem Item, byte[] Luma)>();
        // Rows are visited in timeline order, and the pairing loop below relies on that order to
        // stop early.
        foreach (var item in project.Timeline.Where(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.SourceId)).OrderBy(x => x.TimelineStart))
        {
            ct.ThrowIfCancellationRequested();
            // Rows whose media cannot be found locally are left out of the comparison.
            var media = ResolveSourceMedia(project, state, item.SourceId!);
            if (media is null) continue;
            // The frame is taken at the middle of the source range the row plays: source start
            // plus half of duration times speed. Example: start 42.5, duration 6 and speed 1 give
            // 45.5 s; a negative product clamps the offset to 0.
            var time = item.SourceStart + Math.Max(0, item.Duration * item.Speed) / 2;
            // The cache name hashes the media path and the formatted time, so the same moment of
            // the same file maps to the same JPEG.
            var frame = Path.Combine(dir, FcHash.Short(media + "|" + time.ToString("0.###", CultureInfo.InvariantCulture), 16) + ".jpg");
            if (!File.Exists(frame))
            {
                // Seeks to that time, reads one frame, scales it to 96×54 and overwrites any
                // existing file.
                var code = await runner.RunAsync(_tools.FfmpegPath, ["-hide_banner", "-loglevel", "error", "-ss", time.ToString("0.###", CultureInfo.InvariantCulture), "-i", media, "-frames:v", "1", "-vf", "scale=96:54", "-y", frame], ct).ConfigureAwait(false);
                // A failed extraction only drops that row from the comparison.
                if (code != 0 || !File.Exists(frame)) continue;
            }
            signatures.Add((item, FrameLuma.Read(frame)));
        }
        // Each row is compared with the rows that start less than the window after it; because the
        // list is ordered, the inner loop stops at the first row outside the window.
        for (var i = 0; i < signatures.Count; i++)
            for (var j = i + 1; j < signatures.Count && signatures[j].Item.TimelineStart - signatures[i].Item.TimelineStart < windowSeconds; j++)
            {
                // Frames whose mean luma difference is at most 0.03 (about 7.65 of 255 levels per
                // pixel on average) are reported against the later row, once for each earlier
                // match.
                if (FrameLuma.Difference(signatures[i].Luma, signatures[j].Luma) > 0.03) continue;
                issues.Add(new EditorialIssue("WARNING", "Visual duplicate",
                    $"Looks the same as {signatures[i].Item.Id} only {signatures[j].Item.TimelineStart - signatures[i].Item.TimelineStart:0.#}s earlier on the timeline.",
                    signatures[j].Item.Id, signatures[j].Item.TimelineStart));
            }
        return issues;
    }

    /// <summary>
    /// Prefers the local file from the project state when it exists; otherwise the project source
    /// with that id, ignoring case, goes to SourceLocalMediaResolver, and an unknown id gives null.
    /// </summary>
    private string? ResolveSourceMedia(FcProject project, FcProjectState state, string sourceId)
    {
        if (state.Sources.TryGetValue(sourceId, out var sourceState) && !string.IsNullOrWhiteSpace(sourceState.LocalFile))
        {
            var local = _workspace.Resolve(sourceState.LocalFile);
            if (File.Exists(local)) return local;
        }
        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
        return source is null ? null : SourceLocalMediaResolver.FindExistingMedia(_workspace, source);
    }

    /// <summary>
    /// Only a method text containing "forced" or "mms_fa", ignoring case, counts as forced
    /// alignment; empty or missing text never does.
    /// </summary>
    private static bool IsForcedAlignment(string? method) =>
        !string.IsNullOrWhiteSpace(method) && (method.Contains("forced", StringComparison.OrdinalIgnoreCase) || method.Contains("mms_fa", StringComparison.OrdinalIgnoreCase));

    private static bool TryParseSrtTime(string value, out double seconds)
    {
        seconds = 0;
        // A comma decimal separator becomes a dot before parsing. Example: "00:01:02,500" gives
        // 62.5 seconds.
        if (!TimeSpan.TryParseExact(value.Trim().Replace(',', '.'), @"h\:mm\:ss\.fff", CultureInfo.InvariantCulture, out var span)) return false;
        seconds = span.TotalSeconds;
        return true;
    }

    private static Dictionary<string, string> BuildActionVerbs(params string[] verbs)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var verb in verbs)
        {
            // Regular forms come from each base: the base itself, +s, +es, and -ed and -ing on the
            // base with any final e removed, so "place" gives placed and placing.
            var stem = verb.EndsWith('e') ? verb[..^1] : verb;
            // A final b, d, g, m, n, p or t after a single vowel is doubled for a second -ed/-ing
            // pair, so "grab" also gives grabbed and grabbing; "shoot" is not doubled because
            // another vowel comes before its last vowel, and the pair then repeats the regular
            // one.
            var doubled = verb.Length >= 3 && "bdgmnpt".Contains(verb[^1]) && "aeiou".Contains(verb[^2]) && !"aeiou".Contains(verb[^3]) ? verb + verb[^1] : stem;
            // TryAdd keeps the first mapping when two verbs produce the same form, so verbs
            // earlier in the list win.
            foreach (var form in new[] { verb, verb + "s", verb + "es", stem + "ed", stem + "ing", doubled + "ed", doubled + "ing" })
                map.TryAdd(form, verb);
        }
        // Irregular forms that the rules cannot produce are added by hand; TryAdd leaves any form
        // already generated unchanged.
        map.TryAdd("threw", "throw"); map.TryAdd("thrown", "throw"); map.TryAdd("froze", "freeze"); map.TryAdd("frozen", "freeze");
        map.TryAdd("broke", "break"); map.TryAdd("broken", "break"); map.TryAdd("flew", "fly"); map.TryAdd("flies", "fly");
        map.TryAdd("rode", "ride"); map.TryAdd("drove", "drive"); map.TryAdd("dove", "dive"); map.TryAdd("caught", "catch"); map.TryAdd("struck", "strike");
        return map;
    }
}

/// <summary>
/// Small grey-scale frame signatures: a frame scaled to 96×54 and its mean absolute luma change
/// against another in 0..1, the measure the temporal event analysis uses.
/// </summary>
internal static class FrameLuma
{
    public static byte[] Read(string path)
    {
        using var img = System.Drawing.Image.FromFile(path);
        // The picture is stretched to 96×54 whatever its aspect ratio, into a 24-bit RGB bitmap.
        using var bmp = new System.Drawing.Bitmap(96, 54, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp)) g.DrawImage(img, new System.Drawing.Rectangle(0, 0, 96, 54));
        var luma = new byte[96 * 54];
        var k = 0;
        for (var y = 0; y < 54; y++)
            for (var x = 0; x < 96; x++) { var p = bmp.GetPixel(x, y); luma[k++] = (byte)((p.R * 54 + p.G * 183 + p.B * 19) >> 8); }
        return luma;
    }

    public static double Difference(byte[] a, byte[] b)
    {
        // Only the shorter length is compared, and empty input gives 0. Example: two frames that
        // differ by 10 levels at every pixel give 10/255, about 0.039.
        var n = Math.Min(a.Length, b.Length);
        if (n == 0) return 0;
        long acc = 0;
        for (var i = 0; i < n; i++) acc += Math.Abs(a[i] - b[i]);
        return acc / (255.0 * n);
    }

    /// <summary>
    /// Average brightness in 0..1; empty input gives 0.
    /// </summary>
    public static double Mean(byte[] a) => a.Length == 0 ? 0 : a.Average(x => (double)x) / 255.0;
}
