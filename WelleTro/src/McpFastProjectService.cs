/*
 * Serves fast reads and targeted in-place edits of a render-ready project file for MCP tool calls.
 * Read methods go through a small cache keyed on the file's full path, write time and length, and
 * return shared project instances plus compact rows whose Index is the position in start-time
 * order. Each edit method takes a private lock, loads a fresh copy from disk, applies
 * JSON-described changes, validates the whole project, then saves through a backup, a temp file
 * and a reload check before replacing the file and refreshing the cache. Timeline and narration
 * edits can ripple later segments by a change in duration, and changing footage or placement
 * clears editorial verification recorded on a segment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelleTro;

internal static class McpFastProjectService
{
    /// <summary>
    /// Serializes the whole load, modify, validate and save sequence of every edit method, so two
    /// concurrent edits cannot both start from the same file contents and have the later save drop
    /// the earlier one's changes.
    /// </summary>
    private static readonly object EditSync = new();
    /// <summary>
    /// Guards the four cache fields below, which are read and written together so a cached project
    /// is never paired with another file's stamp.
    /// </summary>
    private static readonly object CacheSync = new();
    /// <summary>
    /// Cache key: the full path, compared case-insensitively, plus the file's UTC last-write ticks
    /// and byte length; a mismatch in any of them forces a reload.
    /// </summary>
    private static string? CachedProjectPath;
    private static long CachedProjectTicks;
    private static long CachedProjectLength;
    /// <summary>
    /// Edit paths modify their own freshly loaded copy, which only becomes the cached instance
    /// after it has been saved.
    /// </summary>
    private static FcProject? CachedProject;

    /// <summary>
    /// Reads through the cache, so repeated calls while the file is unchanged do not re-parse it;
    /// the write time comes straight from the file system rather than from the cached data.
    /// </summary>
    public static McpProjectSummaryResult GetSummary()
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        var project = GetRenderProjectCached(ws.ProjectFile);
        var sharedState = BridgeSharedState.Read();
        return new McpProjectSummaryResult
        {
            File = ws.ProjectFile,
            ProjectName = project.ProjectName,
            Fps = project.Fps,
            DurationSeconds = ProjectDuration(project),
            TimelineCount = project.Timeline.Count,
            SourceCount = project.Sources.Count,
            Narration = project.Narration,
            Subtitles = project.Subtitles,
            Music = project.Music,
            MusicAssetStart = project.MusicAssetStart,
            OutputLayout = project.OutputLayout,
            MusicVolume = project.MusicVolume,
            MusicDuckVolume = project.MusicDuckVolume,
            MixProjectMusic = project.MixProjectMusic,
            MusicSectionCount = project.MusicSections.Count,
            AutoDuckMusicUnderSourceAudio = project.AutoDuckMusicUnderSourceAudio,
            MixSourceAudio = project.MixSourceAudio,
            SourceAudioVolume = project.SourceAudioVolume,
            NarrationOverrideCount = project.NarrationOverrides.Count,
            NarrationPartCount = project.NarrationParts.Count,
            NarrationEditCount = project.NarrationEdits.Count,
            ProjectLastWriteUtc = File.GetLastWriteTimeUtc(ws.ProjectFile),
            ProjectContentVersion = McpBridgeRuntime.CurrentProjectContentVersion,
            Notes = project.Notes
        };
    }

    /// <summary>
    /// Applies a partial audio patch: only keys present in the object change, and absent keys keep
    /// their saved values. Volumes are clamped into 0 to 1, so a music_volume of 1.4 is stored as 1
    /// and -0.2 as 0, and a negative music_asset_start becomes 0. A wrong JSON kind for a boolean
    /// or numeric key makes the JsonElement getter throw, and nothing is saved.
    /// </summary>
    public static McpProjectSummaryResult EditProjectAudio(string patchJson)
    {
        lock (EditSync)
        {
            var ws = McpBridgeRuntime.RequireWorkspace();
            // Loaded from disk rather than from the cache, so a patch that fails midway leaves
            // both the cached instance and the file untouched.
            var project = RequireRenderProject(ws.ProjectFile);
            using var doc = JsonDocument.Parse(patchJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("Audio patch must be a JSON object.");

            var root = doc.RootElement;
            if (root.TryGetProperty("mix_project_music", out var mixMusic)) project.MixProjectMusic = mixMusic.GetBoolean();
            if (root.TryGetProperty("music_volume", out var music)) project.MusicVolume = Math.Clamp(music.GetDouble(), 0, 1);
            if (root.TryGetProperty("music_duck_volume", out var duck)) project.MusicDuckVolume = Math.Clamp(duck.GetDouble(), 0, 1);
            if (root.TryGetProperty("auto_duck_music_under_source_audio", out var autoDuck)) project.AutoDuckMusicUnderSourceAudio = autoDuck.GetBoolean();
            if (root.TryGetProperty("mix_source_audio", out var mixSource)) project.MixSourceAudio = mixSource.GetBoolean();
            if (root.TryGetProperty("source_audio_volume", out var sourceVol)) project.SourceAudioVolume = Math.Clamp(sourceVol.GetDouble(), 0, 1);
            // For the string fields an explicit JSON null clears the value; any other non-string
            // kind makes GetString throw.
            if (root.TryGetProperty("music", out var readMusic)) project.Music = readMusic.ValueKind == JsonValueKind.Null ? null : readMusic.GetString();
            if (root.TryGetProperty("music_asset_start", out var readMusicAssetStart)) project.MusicAssetStart = Math.Max(0, readMusicAssetStart.GetDouble());
            // List fields are replaced wholesale, not merged; a JSON null deserializes to null and
            // is stored as an empty list.
            if (root.TryGetProperty("music_sections", out var readMusicSections)) project.MusicSections = JsonSerializer.Deserialize<List<FcMusicSection>>(readMusicSections.GetRawText(), FcJson.Options) ?? new List<FcMusicSection>();
            if (root.TryGetProperty("narration", out var readNarration)) project.Narration = readNarration.ValueKind == JsonValueKind.Null ? null : readNarration.GetString();
            if (root.TryGetProperty("subtitles", out var readSubtitles)) project.Subtitles = readSubtitles.ValueKind == JsonValueKind.Null ? null : readSubtitles.GetString();
            if (root.TryGetProperty("narration_overrides", out var readNarrationOverrides)) project.NarrationOverrides = JsonSerializer.Deserialize<List<FcNarrationOverride>>(readNarrationOverrides.GetRawText(), FcJson.Options) ?? new List<FcNarrationOverride>();

            // The whole project is validated, not only the patched fields, so a file that was
            // already out of range also blocks an audio patch.
            ValidateFastProject(project, ws);
            SaveInPlace(ws, project, "mcp_audio");
            // Unlike the timeline and narration edits, this path does not call
            // NotifyProjectContentChanged; it reports the project through SetCurrentProject
            // instead.
            McpBridgeRuntime.SetCurrentProject(ws.ProjectFile);
            McpBridgeRuntime.Log("Fast MCP project-audio patch applied.");
            // Built after saving, so the read hits the cache entry SaveInPlace just filled with
            // this same instance.
            return GetSummary();
        }
    }

    /// <summary>
    /// Returns one page of the timeline ordered by start time with ties broken by case-insensitive
    /// ID, the same order whose positions GetSegment and CompactRows report as Index.
    /// </summary>
    public static McpTimelineResult GetTimeline(int startIndex, int count)
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        var project = GetRenderProjectCached(ws.ProjectFile);
        var ordered = project.Timeline
            .OrderBy(x => x.TimelineStart)
            .ThenBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A start past the end is pulled back to the count, so with 12 segments a start of 20
        // becomes 12 and an empty page comes back with TotalCount still 12; negative starts become
        // 0.
        startIndex = Math.Clamp(startIndex, 0, Math.Max(0, ordered.Count));
        // Page size stays between 1 and 100, so a request for 0 returns one row and a request for
        // 500 returns at most 100.
        count = Math.Clamp(count, 1, 100);

        var rows = ordered
            .Skip(startIndex)
            .Take(count)
            .Select((x, offset) => ToCompactRow(project, x, startIndex + offset))
            .ToList();

        return new McpTimelineResult
        {
            TotalCount = ordered.Count,
            StartIndex = startIndex,
            ReturnedCount = rows.Count,
            ProjectDurationSeconds = ProjectDuration(project),
            Items = rows
        };
    }

    /// <summary>
    /// Reports for each project source whether it is downloaded and what media metadata is known,
    /// taking values from the download state when the local file exists and otherwise from a scout
    /// manifest if one loads.
    /// </summary>
    public static McpSourcesResult GetSources()
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        var project = GetRenderProjectCached(ws.ProjectFile);
        var state = ws.LoadState();
        var scout = new SourceScoutService(ws, new ToolLocator(), McpBridgeRuntime.Log);
        var result = new McpSourcesResult { Count = project.Sources.Count };
        foreach (var source in project.Sources)
        {
            // A source with no entry in the saved state leaves download null.
            state.Sources.TryGetValue(source.Id, out var download);
            // Downloaded needs a state entry, a non-blank local path and an existing file at that
            // path resolved against the workspace; an entry whose file was deleted counts as not
            // downloaded.
            var downloaded = download is not null && !string.IsNullOrWhiteSpace(download.LocalFile)
                             && File.Exists(ws.Resolve(download.LocalFile));
            // The manifest is only looked up for sources that are not downloaded, so a downloaded
            // source never reports manifest values.
            var manifest = downloaded ? null : scout.TryLoad(source.Id, source.Url);
            // AnalysisKind is "production" for downloaded sources, the manifest kind otherwise,
            // and empty when neither exists; the numeric fields fall back to 0 the same way.
            result.Sources.Add(new McpSourceSummary
            {
                Id = source.Id,
                Title = source.Title,
                Url = source.Url,
                Downloaded = downloaded,
                ProductionReady = downloaded,
                AnalysisReady = downloaded || manifest is not null,
                AnalysisKind = downloaded ? "production" : manifest?.Kind ?? "",
                LocalFile = download?.LocalFile,
                DurationSeconds = downloaded ? download?.DurationSeconds ?? 0 : manifest?.DurationSeconds ?? 0,
                Width = downloaded ? download?.Width ?? 0 : manifest?.Width ?? 0,
                Height = downloaded ? download?.Height ?? 0 : manifest?.Height ?? 0,
                Fps = downloaded ? download?.Fps ?? 0 : manifest?.Fps ?? 0
            });
        }
        return result;
    }


    /// <summary>
    /// Looks up one segment by case-insensitive ID and returns it with its position in start-time
    /// order, its source entry and its download details.
    /// </summary>
    public static McpSegmentResult GetSegment(string segmentId)
    {
        if (string.IsNullOrWhiteSpace(segmentId))
            throw new ArgumentException("segment_id is required.");

        var ws = McpBridgeRuntime.RequireWorkspace();
        var project = GetRenderProjectCached(ws.ProjectFile);
        // Sorted in the same order as GetTimeline, so the returned Index matches the row index a
        // caller saw there.
        var ordered = project.Timeline
            .OrderBy(x => x.TimelineStart)
            .ThenBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var index = ordered.FindIndex(x => string.Equals(x.Id, segmentId, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            throw new KeyNotFoundException($"Timeline segment '{segmentId}' was not found.");

        var segment = ordered[index];
        // A segment without a source ID, or whose ID matches no source, gets a null Source rather
        // than an error.
        var source = string.IsNullOrWhiteSpace(segment.SourceId)
            ? null
            : project.Sources.FirstOrDefault(x => string.Equals(x.Id, segment.SourceId, StringComparison.OrdinalIgnoreCase));
        var state = ws.LoadState();
        // A null source ID looks up the empty key, which normally leaves download null, so
        // SourceDownloaded is false and the duration 0.
        state.Sources.TryGetValue(segment.SourceId ?? "", out var download);
        return new McpSegmentResult
        {
            Index = index,
            Segment = segment,
            Source = source,
            SourceDownloaded = download is not null && !string.IsNullOrWhiteSpace(download.LocalFile)
                && File.Exists(ws.Resolve(download.LocalFile)),
            LocalFile = download?.LocalFile,
            SourceDurationSeconds = download?.DurationSeconds ?? 0
        };
    }

    /// <summary>
    /// Batch form of GetSegment for up to 25 IDs; the state file is loaded once and shared by all
    /// the lookups.
    /// </summary>
    public static McpSegmentsResult GetSegments(IReadOnlyList<string> segmentIds)
    {
        if (segmentIds.Count == 0)
            throw new ArgumentException("At least one segment ID is required.");
        if (segmentIds.Count > 25)
            throw new InvalidOperationException("get_segments is limited to 25 segment IDs per call.");

        var ws = McpBridgeRuntime.RequireWorkspace();
        var project = GetRenderProjectCached(ws.ProjectFile);
        var ordered = project.Timeline
            .OrderBy(x => x.TimelineStart)
            .ThenBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var state = ws.LoadState();
        var result = new McpSegmentsResult();
        // IDs differing only in case are looked up once and blank entries are skipped, so Count
        // can be lower than the number of IDs passed in: ["a", "A", " "] gives one result.
        foreach (var requested in segmentIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(requested))
                continue;
            var index = ordered.FindIndex(x => string.Equals(x.Id, requested, StringComparison.OrdinalIgnoreCase));
            // One unknown ID fails the whole call; no partial list is returned.
            if (index < 0)
                throw new KeyNotFoundException($"Timeline segment '{requested}' was not found.");
            var segment = ordered[index];
            var source = string.IsNullOrWhiteSpace(segment.SourceId)
                ? null
                : project.Sources.FirstOrDefault(x => string.Equals(x.Id, segment.SourceId, StringComparison.OrdinalIgnoreCase));
            state.Sources.TryGetValue(segment.SourceId ?? "", out var download);
            result.Segments.Add(new McpSegmentResult
            {
                Index = index,
                Segment = segment,
                Source = source,
                SourceDownloaded = download is not null && !string.IsNullOrWhiteSpace(download.LocalFile)
                    && File.Exists(ws.Resolve(download.LocalFile)),
                LocalFile = download?.LocalFile,
                SourceDurationSeconds = download?.DurationSeconds ?? 0
            });
        }
        result.Count = result.Segments.Count;
        return result;
    }

    /// <summary>
    /// Applies a batch of up to 50 patch or choose_alternative operations and saves them as one
    /// write; a single JSON value is treated as a batch of one. Operations run in order on the same
    /// in-memory copy, so a later one sees earlier changes, including ripple shifts. If any
    /// operation or the final validation throws, nothing is saved and the file keeps its prior
    /// content.
    /// </summary>
    public static McpFastEditResult EditTimeline(string editsJson)
    {
        if (string.IsNullOrWhiteSpace(editsJson))
            throw new ArgumentException("edits_json is required.");

        lock (EditSync)
        {
            var ws = McpBridgeRuntime.RequireWorkspace();
            // As in EditProjectAudio, a fresh copy from disk is edited, so a rejected batch leaves
            // the cached instance untouched.
            var project = RequireRenderProject(ws.ProjectFile);

            using var doc = JsonDocument.Parse(editsJson);
            // Each element is cloned so it stays usable independent of the parsed document's
            // buffers; a non-object root is wrapped here and then rejected by
            // ApplyTimelineOperation.
            var operations = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().Select(x => x.Clone()).ToList()
                : new List<JsonElement> { doc.RootElement.Clone() };

            // An empty array reaches this point with zero operations and is rejected.
            if (operations.Count == 0)
                throw new InvalidOperationException("No timeline edits were supplied.");
            if (operations.Count > 50)
                throw new InvalidOperationException("A single fast-edit batch is limited to 50 operations.");

            // Collects the ID of every segment touched, directly or by ripple, case-insensitively
            // so each is reported once.
            var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var op in operations)
                ApplyTimelineOperation(project, op, changed);

            ValidateFastProject(project, ws);
            // The backup path returned is the copy of the file as it was before this batch.
            var backup = SaveInPlace(ws, project, "mcp_timeline");
            // The returned content version comes from the shared-state notification, letting
            // callers tell this save apart from earlier ones.
            var contentVersion = BridgeSharedState.NotifyProjectContentChanged(ws.ProjectFile);
            McpBridgeRuntime.Log($"Fast MCP timeline edit applied: {operations.Count} operation(s), {changed.Count} segment(s).");
            // Only the changed segments come back as rows, each with its index in the post-edit
            // start-time order.
            return new McpFastEditResult
            {
                File = ws.ProjectFile,
                BackupFile = backup,
                ProjectContentVersion = contentVersion,
                ProjectDurationSeconds = ProjectDuration(project),
                ChangedSegments = changed.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
                UpdatedItems = CompactRows(project, changed),
                AppliedOperations = operations.Count,
                Message = "Targeted timeline edit saved in place. The WELTETEC Timeline/live preview will refresh automatically."
            };
        }
    }

    /// <summary>
    /// Adds or removes narration edits and shifts the timeline to follow the narration's change in
    /// length. The duration change of an added edit is estimated asynchronously before the edit
    /// lock is taken, since C# does not allow await inside a lock. Removing or clearing reuses the
    /// deltas stored on the edits, so undo needs no estimate.
    /// </summary>
    public static async Task<McpFastEditResult> EditNarrationAsync(string operationJson)
    {
        if (string.IsNullOrWhiteSpace(operationJson))
            throw new ArgumentException("operation_json is required.");

        var ws = McpBridgeRuntime.RequireWorkspace();
        // This first load only enforces the render-ready check before the possibly slow estimate;
        // the copy actually edited is reloaded under the lock.
        var project = RequireRenderProject(ws.ProjectFile);
        using var doc = JsonDocument.Parse(operationJson);
        var op = doc.RootElement;
        if (op.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Narration operation must be a JSON object.");

        // A missing or non-string action means add.
        var action = GetString(op, "action")?.Trim().ToLowerInvariant() ?? "add";
        FcNarrationEdit? edit = null;
        // Ripple is on unless the key holds the JSON literal false, so "ripple": 0 or "ripple":
        // "false" still ripple.
        bool ripple = !op.TryGetProperty("ripple", out var rippleEl) || rippleEl.ValueKind != JsonValueKind.False;
        if (action == "add")
        {
            if (!op.TryGetProperty("edit", out var editEl) || editEl.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("Narration add operation requires an edit object.");
            edit = JsonSerializer.Deserialize<FcNarrationEdit>(editEl.GetRawText(), FcJson.Options)
                   ?? throw new InvalidOperationException("Could not parse narration edit.");
            ValidateNarrationEdit(edit);
            var narrationService = new NarrationEditService(ws, new ToolLocator(), McpBridgeRuntime.Log);
            var delta = await narrationService.EstimateDeltaAsync(edit).ConfigureAwait(false);
            // With ripple off the stored delta is 0, so the add moves no segments and a later undo
            // of it moves none either.
            edit.TimelineDeltaSeconds = ripple ? delta : 0d;
        }

        lock (EditSync)
        {
            // Reloaded under the lock so an edit saved by another call while the estimate was
            // running is kept rather than overwritten.
            project = RequireRenderProject(ws.ProjectFile);
            var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            switch (action)
            {
                case "add":
                    project.NarrationEdits.Add(edit!);
                    // Example: an edit at 12 s with delta 1.5 moves a segment at 12.0 s to 13.5 s
                    // and one at 20 s to 21.5 s, while one at 11.9 s stays.
                    RippleNarration(project, edit!.StartSeconds, edit.TimelineDeltaSeconds, changed);
                    break;
                case "remove_last":
                    // With no edits recorded, remove_last changes nothing, but the project is
                    // still validated and saved.
                    if (project.NarrationEdits.Count > 0)
                    {
                        // Example: an add at 10 s with delta -2 moved segments from 10 s onward to
                        // 8 s onward, so this undo shifts everything from 8 s by +2.
                        var removed = project.NarrationEdits[^1];
                        project.NarrationEdits.RemoveAt(project.NarrationEdits.Count - 1);
                        // This undoes the ripple the removed edit applied, using the delta stored
                        // on it rather than a fresh estimate. A negative delta pulled segments before
                        // the edit point, so the undo starts where they now sit.
                        RippleNarration(project, removed.StartSeconds + Math.Min(0, removed.TimelineDeltaSeconds), -removed.TimelineDeltaSeconds, changed);
                    }
                    break;
                case "clear":
                    // The ripples are undone newest first, the reverse of the order they were
                    // applied. Each undo starts where its own add left the segments it moved,
                    // so the timeline returns to its state before the edits. The list is
                    // only cleared once every ripple has been undone.
                    for (int i = project.NarrationEdits.Count - 1; i >= 0; i--)
                    {
                        var removed = project.NarrationEdits[i];
                        RippleNarration(project, removed.StartSeconds + Math.Min(0, removed.TimelineDeltaSeconds), -removed.TimelineDeltaSeconds, changed);
                    }
                    project.NarrationEdits.Clear();
                    break;
                default:
                    throw new InvalidOperationException("Unsupported narration action. Use add, remove_last or clear.");
            }

            ValidateFastProject(project, ws);
            // Subtitles are rebuilt after validation, only when a subtitle track is set.
            if (!string.IsNullOrWhiteSpace(project.Subtitles))
                new SubtitleEditService(ws).Materialize(project);
            var backup = SaveInPlace(ws, project, "mcp_narration");
            var contentVersion = BridgeSharedState.NotifyProjectContentChanged(ws.ProjectFile);
            McpBridgeRuntime.Log("Fast MCP narration edit applied: " + action + ".");
            return new McpFastEditResult
            {
                File = ws.ProjectFile,
                BackupFile = backup,
                ProjectContentVersion = contentVersion,
                ProjectDurationSeconds = ProjectDuration(project),
                ChangedSegments = changed.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
                UpdatedItems = CompactRows(project, changed),
                AppliedOperations = 1,
                Message = "Narration edit saved in place; subtitle timing is kept synchronized and the WELTETEC Timeline/live preview will refresh automatically."
            };
        }
    }

    /// <summary>
    /// Applies one operation to the in-memory project and records the touched IDs. The segment is
    /// found in the unsorted timeline by case-insensitive ID. choose_alternative returns early;
    /// patch falls through to the patch handling below the switch.
    /// </summary>
    private static void ApplyTimelineOperation(FcProject project, JsonElement op, HashSet<string> changed)
    {
        if (op.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Each timeline edit must be a JSON object.");

        // A missing action means patch; the value is trimmed and lowercased, so " Patch " also
        // matches.
        var action = GetString(op, "action")?.Trim().ToLowerInvariant() ?? "patch";
        var segmentId = GetString(op, "segment_id")
            ?? throw new InvalidOperationException("Each fast timeline edit requires segment_id.");
        var segment = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, segmentId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Timeline segment '{segmentId}' was not found.");
        // Same default as narration edits: only a literal false turns ripple off.
        var ripple = !op.TryGetProperty("ripple", out var rippleEl) || rippleEl.ValueKind != JsonValueKind.False;

        switch (action)
        {
            case "patch":
                break;
            case "choose_alternative":
                // A do_not_change segment refuses any alternative, whereas a patch may still clear
                // the flag itself.
                if (segment.DoNotChange)
                    throw new InvalidOperationException($"Segment '{segmentId}' is marked do_not_change. Unmark it before choosing an alternative.");
                if (!op.TryGetProperty("rank", out var rankEl) || !rankEl.TryGetInt32(out var rank))
                    throw new InvalidOperationException($"choose_alternative for '{segmentId}' requires an integer rank.");
                ChooseAlternative(project, segment, rank, ripple, changed);
                // Added here because ChooseAlternative itself only records the ripple-shifted
                // segments.
                changed.Add(segment.Id);
                return;
            default:
                throw new InvalidOperationException("Fast timeline edits support action='patch' or action='choose_alternative'. Use apply_revision for structural insert/remove operations.");
        }

        if (!op.TryGetProperty("patch", out var patch) || patch.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException($"Timeline patch for '{segmentId}' requires a patch object.");
        if (segment.DoNotChange)
        {
            // Every key must be do_not_change, so a locked segment can only be unlocked or
            // re-marked; an empty patch object also passes and changes nothing.
            var allowed = patch.EnumerateObject().All(x => string.Equals(x.Name, "do_not_change", StringComparison.OrdinalIgnoreCase));
            if (!allowed)
                throw new InvalidOperationException($"Segment '{segmentId}' is marked do_not_change. Unmark it before changing footage/timing.");
        }

        var oldDuration = segment.Duration;
        // Downstream segments are chosen before the patch, by the segment's old start, so moving
        // the segment in the same patch does not change which segments ripple. Only segments
        // starting more than 0.5 ms later are included; one sharing the same start is left alone.
        var downstream = project.Timeline.Where(x => !ReferenceEquals(x, segment) && x.TimelineStart > segment.TimelineStart + 0.0005).ToList();
        ApplyPatch(project, segment, patch);
        if (ripple && Math.Abs(segment.Duration - oldDuration) > 0.0005)
        {
            // Example: duration 4 changed to 6 gives delta 2, moving a downstream segment at 10 s
            // to 12 s; shrinking 4 to 1 gives -3, and a downstream segment at 1.5 s stops at 0
            // because of the clamp.
            var delta = segment.Duration - oldDuration;
            foreach (var item in downstream)
            {
                item.TimelineStart = Math.Max(0, item.TimelineStart + delta);
                changed.Add(item.Id);
            }
        }
        changed.Add(segment.Id);
    }

    /// <summary>
    /// Writes each patch field onto the segment after checking its value, then clears editorial
    /// proof according to what changed. Field names are trimmed and lowercased before matching, and
    /// an unknown field throws, which aborts the whole batch since nothing is saved. The old
    /// footage and placement values are captured first so the comparison afterwards sees the net
    /// change.
    /// </summary>
    private static void ApplyPatch(FcProject project, FcTimelineItem item, JsonElement patch)
    {
        var oldSourceId = item.SourceId;
        var oldSourceStart = item.SourceStart;
        var oldDuration = item.Duration;
        var oldSpeed = item.Speed;
        var oldTimelineStart = item.TimelineStart;
        // Records whether the caller set the rank, so a source change does not wipe a rank
        // supplied in the same patch.
        var sourceChoiceExplicit = patch.TryGetProperty("source_choice_rank", out _);

        foreach (var p in patch.EnumerateObject())
        {
            var name = p.Name.Trim().ToLowerInvariant();
            var value = p.Value;
            switch (name)
            {
                case "name":
                    item.Name = RequireString(value, name);
                    break;
                case "timeline_start":
                    item.TimelineStart = RequireNonNegativeDouble(value, name);
                    break;
                case "duration":
                    item.Duration = RequirePositiveDouble(value, name);
                    break;
                case "source_id":
                    // A JSON null detaches the segment from any source; a non-null ID must exist
                    // in the project's source list.
                    item.SourceId = value.ValueKind == JsonValueKind.Null ? null : RequireString(value, name);
                    if (!string.IsNullOrWhiteSpace(item.SourceId) && !project.Sources.Any(x => string.Equals(x.Id, item.SourceId, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidOperationException($"Unknown source_id '{item.SourceId}'. Call get_sources for valid source IDs.");
                    break;
                case "source_start":
                    item.SourceStart = RequireNonNegativeDouble(value, name);
                    break;
                case "asset":
                    item.Asset = OptionalString(value, name);
                    break;
                case "text":
                    item.Text = OptionalString(value, name);
                    break;
                case "background":
                    item.Background = RequireString(value, name);
                    break;
                case "speed":
                    item.Speed = RequirePositiveDouble(value, name);
                    break;
                case "fit":
                    item.Fit = RequireString(value, name);
                    break;
                case "portrait_focus_x":
                    // Negative values are rejected before the clamp, so the clamp only pulls
                    // values above 1 down to 1.
                    item.PortraitFocusX = Math.Clamp(RequireNonNegativeDouble(value, name), 0, 1);
                    break;
                case "motion":
                    item.Motion = RequireString(value, name);
                    break;
                case "transition":
                    item.Transition = RequireString(value, name);
                    break;
                case "transition_duration":
                    item.TransitionDuration = RequireNonNegativeDouble(value, name);
                    break;
                case "overlay":
                    item.Overlay = value.ValueKind == JsonValueKind.Null
                        ? null
                        : JsonSerializer.Deserialize<FcOverlay>(value.GetRawText(), FcJson.Options)
                          ?? throw new InvalidOperationException("Invalid overlay object.");
                    break;
                case "source_choice_rank":
                    // A JSON null clears the rank; a non-integer value makes GetInt32 throw.
                    item.SourceChoiceRank = value.ValueKind == JsonValueKind.Null ? null : value.GetInt32();
                    break;
                case "source_alternatives":
                    // The alternative list is replaced, not merged; a JSON null becomes an empty
                    // list.
                    item.SourceAlternatives = JsonSerializer.Deserialize<List<FcSourceAlternative>>(value.GetRawText(), FcJson.Options)
                        ?? new List<FcSourceAlternative>();
                    break;
                case "source_audio_mode":
                    item.SourceAudioMode = ValidateSourceAudioMode(RequireString(value, name));
                    break;
                case "music_mode":
                    item.MusicMode = ValidateMusicMode(RequireString(value, name));
                    break;
                case "do_not_change":
                    item.DoNotChange = RequireBool(value, name);
                    break;
                case "notes":
                    item.Notes = OptionalString(value, name);
                    break;
                default:
                    throw new InvalidOperationException($"Unsupported fast timeline patch field '{p.Name}'.");
            }
        }

        // Switching to another source without naming a rank means the old rank no longer describes
        // the footage.
        if (!sourceChoiceExplicit && !string.Equals(oldSourceId, item.SourceId, StringComparison.OrdinalIgnoreCase))
            item.SourceChoiceRank = null;

        // A change in source, source start, duration or speed beyond the 0.0005 tolerance means
        // different footage plays, so every lock and the auto-match record are dropped. Changes to
        // name, text, overlay and the other fields leave all proof intact.
        if (!string.Equals(oldSourceId, item.SourceId, StringComparison.OrdinalIgnoreCase)
            || Math.Abs(oldSourceStart - item.SourceStart) > 0.0005
            || Math.Abs(oldDuration - item.Duration) > 0.0005
            || Math.Abs(oldSpeed - item.Speed) > 0.0005)
        {
            InvalidateEditorialProof(item);
        }
        else if (Math.Abs(oldTimelineStart - item.TimelineStart) > 0.0005)
        {
            // Only the timeline position moved: the footage is unchanged, so evidence and action
            // locks stay, but narration sync and rendered proof no longer hold.
            item.SyncLock = null;
            item.RenderedVerification = null;
            if (item.EditorialAutoMatch is not null)
            {
                item.EditorialAutoMatch.AudioAligned = false;
                item.EditorialAutoMatch.RenderedResultVerified = false;
                item.EditorialAutoMatch.HumanApproved = false;
                // The status falls back to the strongest lock still verified: a verified action
                // lock beats scene inspection, and with neither it becomes unresolved.
                item.EditorialAutoMatch.Status = item.ActionLock?.Verified == true
                    ? "literal_action_verified"
                    : item.EvidenceLock?.Verified == true ? "scene_inspected" : "unresolved";
                item.EditorialAutoMatch.Reason = "Timeline placement changed; narration sync/rendered proof must be re-verified.";
                item.EditorialAutoMatch.UpdatedUtc = DateTime.UtcNow.ToString("O");
            }
        }
    }

    /// <summary>
    /// Drops every verification record on the segment; called whenever its footage changes.
    /// </summary>
    private static void InvalidateEditorialProof(FcTimelineItem item)
    {
        item.EvidenceLock = null;
        item.ActionLock = null;
        item.SyncLock = null;
        item.RenderedVerification = null;
        item.EditorialAutoMatch = null;
    }

    /// <summary>
    /// Returns the trimmed, lowercased form, so " ON " is stored as "on".
    /// </summary>
    private static string ValidateSourceAudioMode(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized is not ("project" or "on" or "off"))
            throw new InvalidOperationException("source_audio_mode must be project, on or off.");
        return normalized;
    }

    /// <summary>
    /// Same normalization as the source audio mode, so "Duck" is stored as "duck".
    /// </summary>
    private static string ValidateMusicMode(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized is not ("auto" or "normal" or "duck" or "mute"))
            throw new InvalidOperationException("music_mode must be auto, normal, duck or mute.");
        return normalized;
    }

    /// <summary>
    /// Swaps the segment's footage for one of its ranked alternatives while keeping the previous
    /// choice in the list, so the swap can be reversed by choosing that rank again.
    /// </summary>
    private static void ChooseAlternative(FcProject project, FcTimelineItem segment, int rank, bool ripple, HashSet<string> changed)
    {
        // When ranks repeat, the first alternative with the requested rank is used.
        var alternative = segment.SourceAlternatives.FirstOrDefault(x => x.Rank == rank)
            ?? throw new InvalidOperationException($"Segment '{segment.Id}' has no source alternative with rank {rank}.");
        if (!project.Sources.Any(x => string.Equals(x.Id, alternative.SourceId, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Alternative rank {rank} references unknown source '{alternative.SourceId}'.");

        var oldDuration = segment.Duration;
        // Captures the current footage under its existing rank, or under the next free rank when
        // it has none.
        var old = new FcSourceAlternative
        {
            Rank = segment.SourceChoiceRank ?? NextAlternativeRank(segment),
            SourceId = segment.SourceId ?? "",
            SourceStart = segment.SourceStart,
            Duration = segment.Duration,
            Speed = segment.Speed,
            Label = "Previous selection",
            Reason = "Saved automatically before selecting another ranked source through MCP."
        };
        // The chosen alternative leaves the list because it becomes the current selection.
        segment.SourceAlternatives.Remove(alternative);
        // The old choice is not kept when the segment had no source or an equal choice is already
        // listed, which avoids duplicates on repeated swaps.
        if (!string.IsNullOrWhiteSpace(old.SourceId)
            && !segment.SourceAlternatives.Any(x => SameChoice(x, old)))
            segment.SourceAlternatives.Add(old);

        segment.SourceId = alternative.SourceId;
        segment.SourceStart = alternative.SourceStart;
        // An alternative without its own duration or speed keeps the segment's current value.
        segment.Duration = alternative.Duration ?? segment.Duration;
        segment.Speed = alternative.Speed ?? segment.Speed;
        segment.SourceChoiceRank = alternative.Rank;
        // New footage voids all proof, as in ApplyPatch.
        InvalidateEditorialProof(segment);

        // The list is kept sorted by rank, then by source ID.
        segment.SourceAlternatives = segment.SourceAlternatives
            .OrderBy(x => x.Rank)
            .ThenBy(x => x.SourceId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Ripples like a patch; the segment's start has not moved, so downstream is taken from its
        // current start.
        if (ripple && Math.Abs(segment.Duration - oldDuration) > 0.0005)
        {
            var delta = segment.Duration - oldDuration;
            foreach (var item in project.Timeline.Where(x => !ReferenceEquals(x, segment) && x.TimelineStart > segment.TimelineStart + 0.0005))
            {
                item.TimelineStart = Math.Max(0, item.TimelineStart + delta);
                changed.Add(item.Id);
            }
        }
    }

    /// <summary>
    /// Shifts every segment starting at or after fromTime, within 0.5 ms, by delta and clamps at 0.
    /// Unlike the patch ripple, a segment sitting exactly at the point moves too. Deltas of 0.5 ms
    /// or less are ignored and record no changes.
    /// </summary>
    private static void RippleNarration(FcProject project, double fromTime, double delta, HashSet<string> changed)
    {
        if (Math.Abs(delta) <= 0.0005) return;
        foreach (var item in project.Timeline.Where(x => x.TimelineStart >= fromTime - 0.0005))
        {
            item.TimelineStart = Math.Max(0, item.TimelineStart + delta);
            changed.Add(item.Id);
        }
    }

    /// <summary>
    /// Checks an added edit before its delta is estimated. The type is compared trimmed and
    /// lowercased, but the edit keeps the type text it was sent with.
    /// </summary>
    private static void ValidateNarrationEdit(FcNarrationEdit edit)
    {
        if (edit.StartSeconds < 0) throw new InvalidOperationException("Narration edit start_seconds cannot be negative.");
        var type = edit.Type.Trim().ToLowerInvariant();
        if (type is not ("insert_pause" or "remove_range" or "speed_range" or "replace_range"))
            throw new InvalidOperationException("Narration edit type must be insert_pause, remove_range, speed_range or replace_range.");
        // With the next check, every supported type needs a positive duration; only the message
        // differs for pauses.
        if (type != "insert_pause" && edit.Duration <= 0)
            throw new InvalidOperationException("Narration edit duration must be greater than zero.");
        if (type == "insert_pause" && edit.Duration <= 0)
            throw new InvalidOperationException("Inserted pause duration must be greater than zero.");
        // Speed is only checked for speed_range; other types accept any speed value.
        if (type == "speed_range" && edit.Speed <= 0)
            throw new InvalidOperationException("Narration speed must be greater than zero.");
        if (type == "replace_range" && string.IsNullOrWhiteSpace(edit.Asset))
            throw new InvalidOperationException("replace_range requires an asset.");
    }

    /// <summary>
    /// Parses the file from disk on every call, bypassing the cache, which is what gives edit paths
    /// their own copy. Projects of any other kind are rejected before any change is made.
    /// </summary>
    private static FcProject RequireRenderProject(string file)
    {
        var document = ProjectDocument.Load(file);
        if (document.Kind != ProjectRecipeKind.RenderReady)
            throw new InvalidOperationException("Fast project tools are available only for render-ready format-2 projects. Use the full project/scene-analysis workflow for semantic director projects.");
        return document.RenderProject;
    }

    /// <summary>
    /// Returns the cached instance when path, write time and length all match; otherwise loads,
    /// stores and returns a new one. The same object goes to every reader until the file changes,
    /// so read paths only read from it. A missing file makes FileInfo.Length throw before the lock
    /// is taken.
    /// </summary>
    private static FcProject GetRenderProjectCached(string file)
    {
        var fullPath = Path.GetFullPath(file);
        var info = new FileInfo(fullPath);
        var ticks = info.LastWriteTimeUtc.Ticks;
        var length = info.Length;
        lock (CacheSync)
        {
            if (CachedProject is not null
                && string.Equals(CachedProjectPath, fullPath, StringComparison.OrdinalIgnoreCase)
                && CachedProjectTicks == ticks
                && CachedProjectLength == length)
                return CachedProject;

            var loaded = RequireRenderProject(fullPath);
            CachedProjectPath = fullPath;
            CachedProjectTicks = ticks;
            CachedProjectLength = length;
            CachedProject = loaded;
            return loaded;
        }
    }

    /// <summary>
    /// Called right after the saved file replaces the project, so the next read reuses the saved
    /// instance instead of parsing the file it was just written from.
    /// </summary>
    private static void UpdateCache(string file, FcProject project)
    {
        var info = new FileInfo(file);
        lock (CacheSync)
        {
            CachedProjectPath = Path.GetFullPath(file);
            CachedProjectTicks = info.LastWriteTimeUtc.Ticks;
            CachedProjectLength = info.Length;
            CachedProject = project;
        }
    }

    /// <summary>
    /// Checks the whole project against the ranges the fast tools allow and throws on the first
    /// violation, before anything is written. The source range check uses the download state, so it
    /// applies only to downloaded sources with a known duration.
    /// </summary>
    private static void ValidateFastProject(FcProject project, Workspace ws)
    {
        if (!string.Equals(project.OutputLayout, "landscape", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(project.OutputLayout, "shorts", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("output_layout must be landscape or shorts.");
        if (project.MusicAssetStart < 0)
            throw new InvalidOperationException("music_asset_start cannot be negative.");
        if (project.MusicVolume is < 0 or > 1)
            throw new InvalidOperationException("music_volume must be between 0 and 1.");
        if (project.MusicDuckVolume is < 0 or > 1)
            throw new InvalidOperationException("music_duck_volume must be between 0 and 1.");
        foreach (var section in project.MusicSections)
        {
            // Each music section needs an ID and an asset, non-negative start, asset start and
            // fades, a positive duration and a volume from 0 to 2, a wider range than the
            // project-level 0 to 1.
            if (string.IsNullOrWhiteSpace(section.Id) || string.IsNullOrWhiteSpace(section.Asset) ||
                section.TimelineStart < 0 || section.Duration <= 0 || section.AssetStart < 0 ||
                section.Volume is < 0 or > 2 || section.FadeIn < 0 || section.FadeOut < 0)
                throw new InvalidOperationException($"Invalid music_sections entry '{section.Id}'.");
        }
        if (project.SourceAudioVolume is < 0 or > 1)
            throw new InvalidOperationException("source_audio_volume must be between 0 and 1.");

        // IDs are compared case-insensitively here, matching the lookups elsewhere, so "Intro" and
        // "intro" count as duplicates.
        var duplicate = project.Timeline.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            throw new InvalidOperationException($"Duplicate timeline segment id '{duplicate.Key}'.");
        var sourceIds = project.Sources.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var state = ws.LoadState();
        foreach (var item in project.Timeline)
        {
            if (string.IsNullOrWhiteSpace(item.Id))
                throw new InvalidOperationException("Timeline segment id cannot be empty.");
            if (item.TimelineStart < 0)
                throw new InvalidOperationException($"Segment '{item.Id}' timeline_start cannot be negative.");
            if (item.Duration <= 0)
                throw new InvalidOperationException($"Segment '{item.Id}' duration must be greater than zero.");
            if (item.PortraitFocusX is < 0 or > 1)
                throw new InvalidOperationException($"Segment '{item.Id}' portrait_focus_x must be between 0 and 1.");
            // Allowed speed is 0.1x to 8x inclusive.
            if (item.Speed is < 0.1 or > 8)
                throw new InvalidOperationException($"Segment '{item.Id}' speed must be between 0.10x and 8.00x.");
            if (item.SourceStart < 0)
                throw new InvalidOperationException($"Segment '{item.Id}' source_start cannot be negative.");
            if (!TimelineAudioPolicy.IsValidSourceMode(item.SourceAudioMode))
                throw new InvalidOperationException($"Segment '{item.Id}' source_audio_mode must be project, on or off.");
            if (!TimelineAudioPolicy.IsValidMusicMode(item.MusicMode))
                throw new InvalidOperationException($"Segment '{item.Id}' music_mode must be auto, normal, duck or mute.");
            // Only video segments must reference a known source; other types may have none.
            if (item.Type.Equals("video", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(item.SourceId) || !sourceIds.Contains(item.SourceId))
                    throw new InvalidOperationException($"Video segment '{item.Id}' must reference a known source_id.");
                // Source time consumed is duration times speed past source_start: source_start 30,
                // duration 10 and speed 1.5 need 45 s, which fails against a 44.9 s source because
                // 45 exceeds 44.95 with the 50 ms allowance.
                if (state.Sources.TryGetValue(item.SourceId, out var src) && src.DurationSeconds > 0
                    && item.SourceStart + item.Duration * item.Speed > src.DurationSeconds + 0.05)
                {
                    throw new InvalidOperationException(
                        $"Segment '{item.Id}' requests source through {item.SourceStart + item.Duration * item.Speed:0.###}s, beyond downloaded source '{item.SourceId}' duration {src.DurationSeconds:0.###}s.");
                }
            }
            var overlay = item.Overlay;
            if (overlay is not null)
            {
                if (overlay.FontSize <= 0)
                    throw new InvalidOperationException($"Segment '{item.Id}' overlay font_size must be greater than zero.");
                if (overlay.PanelOpacityPercent is < 0 or > 100)
                    throw new InvalidOperationException($"Segment '{item.Id}' overlay panel_opacity_percent must be between 0 and 100.");
                if (overlay.StartSeconds < 0)
                    throw new InvalidOperationException($"Segment '{item.Id}' overlay start_seconds cannot be negative.");
                if (overlay.DurationSeconds.HasValue && overlay.DurationSeconds.Value <= 0)
                    throw new InvalidOperationException($"Segment '{item.Id}' overlay duration_seconds must be greater than zero when supplied.");
            }
        }
    }

    /// <summary>
    /// Replaces the workspace project file and returns the backup path. The current file is first
    /// copied to a timestamped backup named stem_before_tag, then the project is written to a temp
    /// file in the work directory and reloaded to prove it parses, and only then moved over the
    /// project file. If writing or reloading throws, the project file is unchanged but the backup
    /// remains.
    /// </summary>
    private static string SaveInPlace(Workspace ws, FcProject project, string tag)
    {
        var backupDir = ws.BackupsDir;
        Directory.CreateDirectory(backupDir);
        var stem = Path.GetFileNameWithoutExtension(ws.ProjectFile);
        // The timestamp has millisecond precision; overwrite covers two saves with the same tag in
        // the same millisecond.
        var backup = Path.Combine(backupDir, $"{stem}_before_{tag}_{DateTime.Now:yyyyMMdd_HHmmss_fff}{ProjectFileTypes.BackupProjectExtension(ws.ProjectFile)}");
        File.Copy(ws.ProjectFile, backup, overwrite: true);

        // Validate the saved JSON through the neutral model, then replace the
        // current project.
        Directory.CreateDirectory(ws.WorkDir);
        // A new GUID per call keeps temp files from different saves apart.
        var temp = Path.Combine(ws.WorkDir, $"mcp_fast_{Guid.NewGuid():N}.ftproject");
        try
        {
            FcJson.Save(temp, project);
            _ = ProjectDocument.Load(temp);
            File.Move(temp, ws.ProjectFile, overwrite: true);
            UpdateCache(ws.ProjectFile, project);
        }
        finally
        {
            // Removes the temp file when the move did not happen; delete errors are ignored so
            // they do not hide the original exception.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }

        // Each tag passed in starts with mcp_, so the prune prefix matches backups from all three
        // edit kinds, and 30 are kept in total.
        PruneMcpBackups(backupDir, stem, 30);
        // Two activity events follow a completed save: one naming the project file and one naming
        // the backup.
        McpActivityRelay.Publish("[ChatGPT] Project saved: " + ws.ProjectFile, "mcp.activity", ws.ProjectFile, null);
        McpActivityRelay.Publish("[ChatGPT] Safety backup: " + backup, "mcp.activity", ws.ProjectFile, null);
        return backup;
    }

    /// <summary>
    /// Deletes all but the newest keep backups for this stem, ordered by last write time. Every
    /// failure is swallowed, so pruning never fails a save that already succeeded.
    /// </summary>
    private static void PruneMcpBackups(string backups, string stem, int keep)
    {
        try
        {
            var prefix = stem + "_before_mcp_";
            foreach (var old in ProjectFileTypes.EnumerateProjects(backups, SearchOption.TopDirectoryOnly)
                         .Where(x => Path.GetFileName(x).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                         .OrderByDescending(File.GetLastWriteTimeUtc)
                         .Skip(keep))
            {
                try { File.Delete(old); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// One above the highest existing rank and never below 1: ranks 1, 2 and 3 give 4, and an empty
    /// list gives 2 because the default of 1 is used as the maximum.
    /// </summary>
    private static int NextAlternativeRank(FcTimelineItem item)
        => Math.Max(1, item.SourceAlternatives.Select(x => x.Rank).DefaultIfEmpty(1).Max() + 1);

    /// <summary>
    /// Two choices match when source IDs agree case-insensitively and start, duration and speed
    /// each differ by less than 0.001; a missing duration counts as 0 and a missing speed as 1.
    /// </summary>
    private static bool SameChoice(FcSourceAlternative a, FcSourceAlternative b)
        => string.Equals(a.SourceId, b.SourceId, StringComparison.OrdinalIgnoreCase)
           && Math.Abs(a.SourceStart - b.SourceStart) < 0.001
           && Math.Abs((a.Duration ?? 0) - (b.Duration ?? 0)) < 0.001
           && Math.Abs((a.Speed ?? 1) - (b.Speed ?? 1)) < 0.001;

    /// <summary>
    /// Numbers the whole timeline in start-time order before filtering, so each row's Index is its
    /// position in the full timeline as GetTimeline reports it, not within the filtered set.
    /// </summary>
    private static List<McpTimelineRow> CompactRows(FcProject project, IEnumerable<string> ids)
    {
        var wanted = ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return project.Timeline
            .OrderBy(x => x.TimelineStart)
            .ThenBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .Select((x, index) => new { x, index })
            .Where(row => wanted.Contains(row.x.Id))
            .Select(row => ToCompactRow(project, row.x, row.index))
            .ToList();
    }

    /// <summary>
    /// Builds the compact row for one segment. Original source times are resolved only when a
    /// source ID is set, and a failed resolution leaves them empty instead of failing the listing.
    /// </summary>
    private static McpTimelineRow ToCompactRow(FcProject project, FcTimelineItem item, int index)
    {
        SourceTimeService.SourceRange? range = null;
        if (!string.IsNullOrWhiteSpace(item.SourceId))
        {
            try { range = SourceTimeService.ResolveTimelineRange(project, item); }
            catch { /* Preserve compact timeline output for unresolved direct source references. */ }
        }

        // An auto-match status wins when present; otherwise the strongest verified record names
        // the state in the order rendered result, audio sync, action, scene inspection, and
        // unresolved when none is verified.
        var state = item.EditorialAutoMatch?.Status
            ?? (item.RenderedVerification?.Verified == true ? "rendered_result_verified"
                : item.SyncLock?.Verified == true ? "audio_aligned"
                : item.ActionLock?.Verified == true ? "literal_action_verified"
                : item.EvidenceLock?.Verified == true ? "scene_inspected" : "unresolved");

        // LocalSourceEnd is source_start plus duration times speed: source_start 5, duration 4 and
        // speed 2 give 13.
        return new McpTimelineRow
        {
            Index = index,
            Id = item.Id,
            Name = item.Name,
            Type = item.Type,
            TimelineStart = item.TimelineStart,
            Duration = item.Duration,
            SourceId = item.SourceId,
            OriginalSourceId = range?.OriginalSourceId,
            SourceStart = item.SourceStart,
            OriginalSourceStart = range?.OriginalStart,
            LocalSourceEnd = item.SourceStart + Math.Max(0, item.Duration * item.Speed),
            OriginalSourceEnd = range?.OriginalEnd,
            SourceTimeDisplay = range is null ? "" : SourceTimeService.FormatDual(range.Value),
            Speed = item.Speed,
            EditorialState = state,
            HasEvidenceLock = item.EvidenceLock?.Verified == true,
            HasActionLock = item.ActionLock?.Verified == true,
            HasSyncLock = item.SyncLock?.Verified == true,
            RenderedVerified = item.RenderedVerification?.Verified == true,
            HasOverlay = item.Overlay is not null,
            AlternativeCount = item.SourceAlternatives.Count,
            SourceChoiceRank = item.SourceChoiceRank,
            SourceAudioMode = TimelineAudioPolicy.NormalizeSourceMode(item.SourceAudioMode),
            MusicMode = TimelineAudioPolicy.NormalizeMusicMode(item.MusicMode),
            DoNotChange = item.DoNotChange,
            PortraitFocusX = Math.Clamp(item.PortraitFocusX, 0, 1)
        };
    }

    /// <summary>
    /// The end of the latest-ending segment, not a sum, so gaps and overlaps count as placed:
    /// segments at 0–5 s and 3–7 s give 7, and an empty timeline gives 0.
    /// </summary>
    private static double ProjectDuration(FcProject project)
        => project.Timeline.Count == 0 ? 0 : project.Timeline.Max(x => x.TimelineStart + x.Duration);

    /// <summary>
    /// Missing keys and non-string values both yield null, so a numeric action falls back to the
    /// caller's default action.
    /// </summary>
    private static string? GetString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Rejects empty and whitespace-only strings as well as non-string kinds.
    /// </summary>
    private static string RequireString(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidOperationException($"'{name}' must be a non-empty string.");
        return value.GetString()!;
    }

    /// <summary>
    /// Unlike RequireString, an empty string is accepted and stored as is.
    /// </summary>
    private static string? OptionalString(JsonElement value, string name)
        => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            _ => throw new InvalidOperationException($"'{name}' must be a string or null.")
        };

    /// <summary>
    /// Only JSON true and false are accepted; 1, 0 or "true" throw.
    /// </summary>
    private static bool RequireBool(JsonElement value, string name)
        => value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new InvalidOperationException($"'{name}' must be true or false.")
        };

    /// <summary>
    /// Zero and negative numbers are rejected; duration and speed set through this still face the
    /// range checks in ValidateFastProject, such as speed 0.1 to 8.
    /// </summary>
    private static double RequirePositiveDouble(JsonElement value, string name)
    {
        if (!value.TryGetDouble(out var d) || d <= 0)
            throw new InvalidOperationException($"'{name}' must be greater than zero.");
        return d;
    }

    /// <summary>
    /// Zero passes; used for starts and offsets, where 0 is a valid position.
    /// </summary>
    private static double RequireNonNegativeDouble(JsonElement value, string name)
    {
        if (!value.TryGetDouble(out var d) || d < 0)
            throw new InvalidOperationException($"'{name}' cannot be negative.");
        return d;
    }
}
