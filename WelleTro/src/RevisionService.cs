/*
 * Loads a render-ready project, applies a revision's timeline operations and then its narration
 * operations to the in-memory project, and replaces the project file only after the revised copy
 * has been saved and loads back. Timeline operations find segments by id, ignoring case, and
 * patch, insert, replace or remove them. Narration operations append or undo narration edits and
 * shift the start of every later segment by each edit's recorded time delta. Any operation that
 * throws does so before anything is written, so the project file stays as it was.
 */
namespace WelleTro;

/// <summary>
/// Applies a ChatGPT revision (.ftrevision, or legacy .fcrevision) to a render-ready project in
/// place. The project file is copied to the private backups folder as
/// "&lt;name&gt;_BEFORE_REVISION_&lt;time&gt;" first, and the revised project is written only after
/// every operation applied and the result loads back.
/// </summary>
public sealed class RevisionService
{
    /// <summary>Returns the project file, which now holds the revised project.</summary>
    public string Apply(string projectFile, string revisionFile)
    {
        var ws = new Workspace(projectFile);
        var document = ProjectDocument.Load(ws.ProjectFile);
        // Only render-ready projects carry a RenderProject, and the timeline and narration edits
        // live there.
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
            throw new InvalidOperationException("Revisions can only be applied to render-ready format-2 projects.");
        var revision = FcJson.Load<FcRevision>(revisionFile);
        // Older or equal revision formats are accepted; only a newer one is refused.
        if (revision.FormatVersion > WeltetecFormat.RevisionFormatVersion)
            throw new InvalidOperationException($"Revision format {revision.FormatVersion} is newer than this version of {WeltetecFormat.ProductName} reads ({WeltetecFormat.RevisionFormatVersion}).");
        // A revision must carry at least one timeline or narration operation.
        if (revision.Operations.Count == 0 && revision.NarrationOperations.Count == 0)
            throw new InvalidOperationException("The revision contains no operations.");

        var project = document.RenderProject;
        // Operations run in listed order, each seeing the result of the one before, and narration
        // ripples run last, so they also shift segments that were inserted earlier.
        foreach (var operation in revision.Operations) ApplyOperation(project, operation);
        foreach (var operation in revision.NarrationOperations) ApplyNarrationOperation(project, operation);

        Directory.CreateDirectory(ws.BackupsDir);
        Directory.CreateDirectory(ws.WorkDir);
        var stem = Path.GetFileNameWithoutExtension(ws.ProjectFile);
        var extension = ProjectFileTypes.BackupProjectExtension(ws.ProjectFile);
        // The backup name has one-second resolution, and the copy below overwrites, so two
        // revisions in the same second leave only the later backup.
        var backup = Path.Combine(ws.BackupsDir, $"{stem}_BEFORE_REVISION_{DateTime.Now:yyyyMMdd_HHmmss}{extension}");
        // The candidate gets a random name in the work folder so the real project file is never
        // half-written.
        var candidate = Path.Combine(ws.WorkDir, $"revision_{Guid.NewGuid():N}{extension}");
        try
        {
            FcJson.Save(candidate, project);
            // Reloading the saved candidate checks that it parses as a project; if it throws,
            // neither the backup nor the move has happened yet.
            ProjectDocument.Load(candidate);
            // The backup is taken only once the candidate has loaded, just before it replaces the
            // original.
            File.Copy(ws.ProjectFile, backup, overwrite: true);
            File.Move(candidate, ws.ProjectFile, overwrite: true);
        }
        finally
        {
            // After a successful move the candidate no longer exists. A failed delete is ignored
            // so it cannot hide the exception that caused the cleanup.
            try { if (File.Exists(candidate)) File.Delete(candidate); } catch { }
        }
        return ws.ProjectFile;
    }

    private static void ApplyOperation(FcProject project, FcRevisionOperation operation)
    {
        // A missing action is treated as an update.
        var action = (operation.Action ?? "update").Trim().ToLowerInvariant();
        // The index is -1 when no segment id is given or no segment has that id; Require turns -1
        // into a KeyNotFoundException for the actions that need a target.
        var index = string.IsNullOrWhiteSpace(operation.SegmentId)
            ? -1
            : project.Timeline.FindIndex(x => string.Equals(x.Id, operation.SegmentId, StringComparison.OrdinalIgnoreCase));
        switch (action)
        {
            case "update":
            case "patch":
                if (operation.Patch is null) throw new InvalidOperationException($"Update of '{operation.SegmentId}' has no patch.");
                ApplyPatch(project, project.Timeline[Require(index, operation)], operation.Patch);
                break;
            // With an id that matches nothing, the index is -1, so the item also goes to the end.
            // For example, following the segment at index 2 gives position 3.
            case "insert":
            case "add":
                var item = RequireItem(project, operation, replacing: null);
                // An insert names the segment it follows; without one it goes to the end.
                project.Timeline.Insert(index < 0 ? project.Timeline.Count : index + 1, item);
                break;
            case "replace":
                var current = project.Timeline[Require(index, operation)];
                // Passing the current item lets the replacement keep that segment's id without
                // failing the duplicate check.
                project.Timeline[index] = RequireItem(project, operation, current);
                break;
            case "remove":
            case "delete":
                project.Timeline.RemoveAt(Require(index, operation));
                break;
            default:
                throw new InvalidOperationException($"Unsupported revision action '{operation.Action}'. Use update, insert, replace or remove.");
        }
    }

    private static int Require(int index, FcRevisionOperation operation)
        => index >= 0 ? index : throw new KeyNotFoundException($"Timeline segment '{operation.SegmentId}' was not found.");

    private static FcTimelineItem RequireItem(FcProject project, FcRevisionOperation operation, FcTimelineItem? replacing)
    {
        var item = operation.Item ?? throw new InvalidOperationException($"The {operation.Action} operation for '{operation.SegmentId}' has no item.");
        if (string.IsNullOrWhiteSpace(item.Id)) throw new InvalidOperationException("A revision item needs an id.");
        // The item being replaced is skipped by reference, not by id, so any other segment with
        // the same id still counts as a duplicate.
        if (project.Timeline.Any(x => !ReferenceEquals(x, replacing) && string.Equals(x.Id, item.Id, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Timeline segment '{item.Id}' already exists.");
        CheckSource(project, item.SourceId);
        return item;
    }

    private static void CheckSource(FcProject project, string? sourceId)
    {
        // A blank source id passes; only a non-blank id absent from the project's sources is
        // refused.
        if (!string.IsNullOrWhiteSpace(sourceId) && !project.Sources.Any(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Unknown source_id '{sourceId}'.");
    }

    private static void ApplyPatch(FcProject project, FcTimelineItem item, FcTimelinePatch patch)
    {
        // The source is checked before any field changes. A bad duration, speed or mode later on
        // leaves earlier fields already changed in memory, but the exception aborts the whole
        // apply before anything is saved.
        CheckSource(project, patch.SourceId);
        if (patch.Name is not null) item.Name = patch.Name;
        if (patch.SourceId is not null) item.SourceId = patch.SourceId;
        // A negative source start becomes 0 rather than failing.
        if (patch.SourceStart is { } sourceStart) item.SourceStart = Math.Max(0, sourceStart);
        if (patch.Duration is { } duration) item.Duration = duration > 0 ? duration : throw new InvalidOperationException($"Segment '{item.Id}' duration must be greater than zero.");
        if (patch.Speed is { } speed) item.Speed = speed > 0 ? speed : throw new InvalidOperationException($"Segment '{item.Id}' speed must be greater than zero.");
        if (patch.Fit is not null) item.Fit = patch.Fit;
        // Focus is clamped to the 0..1 range, so 1.4 becomes 1.
        if (patch.PortraitFocusX is { } focus) item.PortraitFocusX = Math.Clamp(focus, 0, 1);
        if (patch.Motion is not null) item.Motion = patch.Motion;
        if (patch.Asset is not null) item.Asset = patch.Asset;
        if (patch.Text is not null) item.Text = patch.Text;
        if (patch.Transition is not null) item.Transition = patch.Transition;
        if (patch.TransitionDuration is { } transitionDuration) item.TransitionDuration = Math.Max(0, transitionDuration);
        if (patch.Overlay is not null) item.Overlay = patch.Overlay;
        if (patch.SourceChoiceRank is not null) item.SourceChoiceRank = patch.SourceChoiceRank;
        if (patch.SourceAlternatives is not null) item.SourceAlternatives = patch.SourceAlternatives;
        // Audio and music modes are checked first and only then stored in normalized form.
        if (patch.SourceAudioMode is not null)
            item.SourceAudioMode = TimelineAudioPolicy.IsValidSourceMode(patch.SourceAudioMode)
                ? TimelineAudioPolicy.NormalizeSourceMode(patch.SourceAudioMode)
                : throw new InvalidOperationException($"Segment '{item.Id}' source_audio_mode must be project, on or off.");
        if (patch.MusicMode is not null)
            item.MusicMode = TimelineAudioPolicy.IsValidMusicMode(patch.MusicMode)
                ? TimelineAudioPolicy.NormalizeMusicMode(patch.MusicMode)
                : throw new InvalidOperationException($"Segment '{item.Id}' music_mode must be auto, normal, duck or mute.");
    }

    /// <summary>
    /// The fast narration edit's operations. A rippling edit moves every segment from its start by
    /// the time it adds or removes: a pause adds its length, a removed range takes its length, a
    /// speed range changes its length by the speed; a replaced range moves by its stated delta.
    /// </summary>
    private static void ApplyNarrationOperation(FcProject project, FcNarrationRevisionOperation operation)
    {
        // A missing action is treated as add.
        switch ((operation.Action ?? "add").Trim().ToLowerInvariant())
        {
            case "add":
                var edit = operation.Edit ?? throw new InvalidOperationException("Narration add operation requires an edit.");
                var type = edit.Type.Trim().ToLowerInvariant();
                // A start of exactly 0 is allowed; the duration must be positive.
                if (type is not ("insert_pause" or "remove_range" or "speed_range" or "replace_range") || edit.StartSeconds < 0 || edit.Duration <= 0)
                    throw new InvalidOperationException("Narration edit must be insert_pause, remove_range, speed_range or replace_range with a start and a positive duration.");
                // A blank id gets "edit_" plus the first eight hex characters of a new GUID.
                if (string.IsNullOrWhiteSpace(edit.Id)) edit.Id = "edit_" + Guid.NewGuid().ToString("N")[..8];
                // Without ripple the delta is 0. For a speed range of 4 s at speed 2, the delta is
                // 4/2 − 4 = −2 s. A replace range, or a speed range with speed ≤ 0, keeps the
                // delta stated in the edit.
                edit.TimelineDeltaSeconds = !operation.Ripple ? 0 : type switch
                {
                    "insert_pause" => edit.Duration,
                    "remove_range" => -edit.Duration,
                    "speed_range" when edit.Speed > 0 => edit.Duration / edit.Speed - edit.Duration,
                    _ => edit.TimelineDeltaSeconds
                };
                project.NarrationEdits.Add(edit);
                // Segments starting at or after the edit's start move by the delta.
                Ripple(project, edit.StartSeconds, edit.TimelineDeltaSeconds);
                break;
            case "remove_last":
                if (project.NarrationEdits.Count == 0) break;
                var last = project.NarrationEdits[^1];
                project.NarrationEdits.RemoveAt(project.NarrationEdits.Count - 1);
                // Undo shifts by the opposite delta. For a negative delta the shifted segments now
                // start earlier, so the cut-off moves back too: a removal at 10 s with delta −3
                // moved them to 7 s or later, so the undo adds 3 from 7 s.
                Ripple(project, last.StartSeconds + Math.Min(0, last.TimelineDeltaSeconds), -last.TimelineDeltaSeconds);
                break;
            case "clear":
                // Edits are undone newest first, so each reverse shift sees the timeline as it was
                // just after that edit.
                for (var i = project.NarrationEdits.Count - 1; i >= 0; i--)
                    Ripple(project, project.NarrationEdits[i].StartSeconds + Math.Min(0, project.NarrationEdits[i].TimelineDeltaSeconds), -project.NarrationEdits[i].TimelineDeltaSeconds);
                project.NarrationEdits.Clear();
                break;
            default:
                throw new InvalidOperationException($"Unsupported narration revision action '{operation.Action}'. Use add, remove_last or clear.");
        }
    }

    private static void Ripple(FcProject project, double from, double delta)
    {
        // Deltas within half a millisecond are ignored, and the same tolerance lets a segment
        // sitting just before the cut-off still move.
        if (Math.Abs(delta) <= 0.0005) return;
        // A shift never moves a segment before 0, so a large negative delta can stack segments at
        // 0, and a later undo does not restore them exactly.
        foreach (var item in project.Timeline.Where(x => x.TimelineStart >= from - 0.0005))
            item.TimelineStart = Math.Max(0, item.TimelineStart + delta);
    }
}
