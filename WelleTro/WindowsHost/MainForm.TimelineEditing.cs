/*
 * These are the timeline editing commands of the main window. Most commands follow the same steps:
 * take the selected render-ready segment, open a dialog, change the in-memory project, save it
 * with FcJson, register the project with McpBridgeRuntime, and reload the UI. Manual source
 * changes and alternative picks keep the displaced source in the segment's SourceAlternatives
 * list, and can ripple later timeline items by the change in duration. ExecuteExternalCommandAsync
 * maps string command names onto these and other window actions, after first selecting the named
 * row in both grids. The grid's validating and end-edit handlers let source time, duration and
 * speed be edited inline, and they save through the same SaveTimelineTimingEdit path as the timing
 * dialog.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using WelleTro;

namespace WelleTro;

public sealed partial class MainForm : ProfessionalForm
{
    /// <summary>
    /// Lets the user pick any downloaded source for the selected video segment. The old source is
    /// pushed into the alternatives list, the new values are written, later items may be rippled,
    /// and then the project is saved. Any exception, including the guard throws below, is caught
    /// and shown through ShowError.
    /// </summary>
    private void ChangeSelectedTimelineSource()
    {
        try
        {
            // A null selection becomes an exception so that the single catch block reports it like
            // any other failure.
            var info = GetSelectedTimelineSourceInfo() ?? throw new InvalidOperationException("Select a render-ready video segment in the Timeline first.");
            // An empty option list aborts before the dialog opens, because the dialog would have
            // nothing to choose from.
            var sourceOptions = GetDownloadedSourceOptions(info.Workspace, info.Project);
            if (sourceOptions.Count == 0)
                throw new InvalidOperationException("No project sources have been downloaded yet.");

            using var form = new SegmentSourceEditForm(
                info.Segment.Id,
                sourceOptions,
                info.Segment.SourceId,
                info.Segment.SourceStart,
                info.Segment.Duration,
                info.Segment.Speed);
            if (form.ShowDialog(this) != DialogResult.OK)
                return;

            // The backup and the preservation step must run before any field is overwritten.
            // PreserveCurrentSourceAsAlternative reads the segment's current SourceId,
            // SourceStart, Duration, Speed and rank.
            EnsureManualTimelineBackup(info.Workspace);
            PreserveCurrentSourceAsAlternative(info.Segment);

            // The old duration is kept so the ripple delta can be computed. For example, a change
            // from 6.0 to 8.5 seconds gives a delta of +2.5.
            var oldDuration = info.Segment.Duration;
            info.Segment.SourceId = form.SelectedSourceId;
            info.Segment.SourceStart = form.SourceStartSeconds;
            info.Segment.Duration = form.DurationSeconds;
            info.Segment.Speed = form.Speed;
            // A manually chosen source matches no ranked alternative, so the rank is cleared.
            // Later preservation then falls back to NextAlternativeRank.
            info.Segment.SourceChoiceRank = null;

            // The ripple changes TimelineStart values on the same project objects, so it must
            // happen before the save for the shifted starts to be written.
            RippleFollowingAfterDurationChange(info.Project, info.Segment, form.DurationSeconds - oldDuration);

            FcJson.Save(info.Workspace.ProjectFile, info.Project);
            // The bridge is pointed at the project file only after the save, so it sees the
            // updated contents.
            McpBridgeRuntime.SetCurrentProject(info.Workspace.ProjectFile);
            Log($"Timeline source changed manually: {info.Segment.Id} -> {form.SelectedSourceId} @ {FormatTime(form.SourceStartSeconds)}");
            _status.Text = $"Changed source for '{info.Segment.Id}'.";
            LoadProjectUi();
            RefreshLiveTimelinePreviewAfterEdit();
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Builds a choice list with the current source first, followed by every stored ranked
    /// alternative, and shows it in SourceAlternativesForm. The user can preview a choice or apply
    /// one.
    /// </summary>
    private void ShowSelectedTimelineSourceAlternatives()
    {
        try
        {
            var info = GetSelectedTimelineSegmentInfo() ?? throw new InvalidOperationException("Select a render-ready timeline segment first.");
            // Only video segments that have a SourceId qualify. The type comparison ignores case.
            if (!info.Segment.Type.Equals("video", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(info.Segment.SourceId))
                throw new InvalidOperationException("Source alternatives are available only for video segments.");

            if (info.Segment.SourceAlternatives.Count == 0)
                throw new InvalidOperationException("This segment does not contain ranked source alternatives in the project.");

            // Builds a map from source id to display name, using the id when the title is blank.
            // ToDictionary throws if two sources share an id ignoring case, and that error reaches
            // ShowError.
            var sourceNames = info.Project.Sources.ToDictionary(
                s => s.Id,
                s => string.IsNullOrWhiteSpace(s.Title) ? s.Id : s.Title!,
                StringComparer.OrdinalIgnoreCase);

            var choices = new List<SegmentSourceChoice>
            {
                new()
                {
                    // The current entry may have a null Rank after a manual change. A stored speed
                    // of zero or less is shown as 1.0.
                    Rank = info.Segment.SourceChoiceRank,
                    SourceId = info.Segment.SourceId!,
                    SourceStart = info.Segment.SourceStart,
                    Duration = info.Segment.Duration,
                    Speed = info.Segment.Speed <= 0 ? 1.0 : info.Segment.Speed,
                    Label = "Current selection",
                    Reason = "Currently selected for this segment.",
                    IsCurrent = true
                }
            };

            // When an alternative leaves Duration or Speed null, it inherits the segment's current
            // value. For example, an alternative with only a start time shows the segment's 6.0 s
            // duration.
            choices.AddRange(info.Segment.SourceAlternatives
                .Select(a => new SegmentSourceChoice
                {
                    Rank = a.Rank,
                    SourceId = a.SourceId,
                    SourceStart = a.SourceStart,
                    Duration = a.Duration ?? info.Segment.Duration,
                    Speed = a.Speed ?? info.Segment.Speed,
                    Score = a.Score,
                    Label = string.IsNullOrWhiteSpace(a.Label) ? null : a.Label,
                    Reason = string.IsNullOrWhiteSpace(a.Reason) ? null : a.Reason
                }));

            using var form = new SourceAlternativesForm(info.Segment.Id, choices, sourceNames);
            // The preview handler captures info, so every preview in this dialog session refers to
            // the same segment and project objects.
            form.PreviewRequested += choice => PreviewTimelineChoice(info, choice);
            // Cancelling, choosing nothing, or choosing the current entry leaves the project
            // untouched and unsaved.
            if (form.ShowDialog(this) != DialogResult.OK || form.SelectedChoice == null || form.SelectedChoice.IsCurrent) return;

            ApplyTimelineSourceChoice(info, form.SelectedChoice);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Previews one choice. It prefers the live timeline preview window and falls back to a
    /// standalone SourcePreviewForm on the local file.
    /// </summary>
    private void PreviewTimelineChoice((Workspace Workspace, FcProject Project, FcTimelineItem Segment) info, SegmentSourceChoice choice)
    {
        try
        {
            // The source must appear in the workspace state and its resolved local file must
            // exist. Otherwise the preview fails before any window opens.
            var state = info.Workspace.LoadState();
            if (!state.Sources.TryGetValue(choice.SourceId, out var sourceState))
                throw new InvalidOperationException($"Alternative source '{choice.SourceId}' has not been downloaded yet.");
            var file = info.Workspace.Resolve(sourceState.LocalFile);
            if (!File.Exists(file))
                throw new FileNotFoundException("Alternative source file is missing.", file);

            // If the live preview window is missing or closed, this first tries to open it through
            // WatchLiveTimeline.
            if (_liveTimelinePreviewForm == null || _liveTimelinePreviewForm.IsDisposed)
                WatchLiveTimeline(null);

            // The window is checked again because WatchLiveTimeline may not have produced a usable
            // window. The fallback below handles that case.
            if (_liveTimelinePreviewForm != null && !_liveTimelinePreviewForm.IsDisposed)
            {
                _liveTimelinePreviewForm.Activate();
                _liveTimelinePreviewForm.PreviewSegmentChoiceAsync(
                    info.Segment.Id,
                    choice.SourceId,
                    choice.SourceStart,
                    choice.Duration,
                    choice.Speed);
                return;
            }

            var preview = new SourcePreviewForm(file, choice.SourceStart, info.Segment.Id + " alternative", choice.Duration, choice.Speed);
            // Open standalone previews are tracked in _sourcePreviewForms and removed when they
            // close. The list count decides each new window's position offset.
            _sourcePreviewForms.Add(preview);
            preview.FormClosed += (_, _) => _sourcePreviewForms.Remove(preview);
            // Positioning next to this form is skipped in external tool host mode.
            if (!_externalToolHostMode)
                preview.PositionNear(this, _sourcePreviewForms.Count - 1);
            ShowModelessTool(preview);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Makes a chosen alternative the segment's current source, and turns the previous current
    /// values into a "Previous selection" alternative. The caller does not catch errors here, so
    /// exceptions go to the caller's catch.
    /// </summary>
    private void ApplyTimelineSourceChoice((Workspace Workspace, FcProject Project, FcTimelineItem Segment) info, SegmentSourceChoice choice)
    {
        EnsureManualTimelineBackup(info.Workspace);
        var oldDuration = info.Segment.Duration;
        // The previous selection keeps its own rank if it had one. Otherwise it gets the next rank
        // after the highest stored rank.
        var oldChoice = new FcSourceAlternative
        {
            Rank = info.Segment.SourceChoiceRank ?? NextAlternativeRank(info.Segment),
            SourceId = info.Segment.SourceId ?? "",
            SourceStart = info.Segment.SourceStart,
            Duration = info.Segment.Duration,
            Speed = info.Segment.Speed,
            Label = "Previous selection",
            Reason = "Previously selected source choice."
        };

        // Keep the former alternative list, but make the selected choice current.
        info.Segment.SourceAlternatives.RemoveAll(a => SameChoice(a, choice));
        // The previous choice is not stored when the segment had no source, or when an equal entry
        // is already present. This prevents duplicates after repeated switching.
        if (!string.IsNullOrWhiteSpace(oldChoice.SourceId) && !info.Segment.SourceAlternatives.Any(a => SameChoice(a, oldChoice)))
            info.Segment.SourceAlternatives.Add(oldChoice);

        info.Segment.SourceId = choice.SourceId;
        info.Segment.SourceStart = choice.SourceStart;
        info.Segment.Duration = choice.Duration;
        info.Segment.Speed = choice.Speed;
        info.Segment.SourceChoiceRank = choice.Rank;
        // The list is re-sorted by rank, then by source id ignoring case, so the dialog order
        // stays stable after each switch.
        info.Segment.SourceAlternatives = [.. info.Segment.SourceAlternatives.OrderBy(a => a.Rank).ThenBy(a => a.SourceId, StringComparer.OrdinalIgnoreCase)];

        // The ripple delta uses the chosen duration against the old one, in the same way as the
        // manual change.
        RippleFollowingAfterDurationChange(info.Project, info.Segment, choice.Duration - oldDuration);

        FcJson.Save(info.Workspace.ProjectFile, info.Project);
        McpBridgeRuntime.SetCurrentProject(info.Workspace.ProjectFile);
        Log($"Source alternative selected: {info.Segment.Id} -> rank {(choice.Rank?.ToString() ?? "—")}, {choice.SourceId} @ {FormatTime(choice.SourceStart)}");
        _status.Text = $"Selected source alternative for '{info.Segment.Id}'.";
        LoadProjectUi();
        RefreshLiveTimelinePreviewAfterEdit();
    }

    /// <summary>
    /// Compares a stored alternative with a dialog choice within a 1 ms tolerance. A null Duration
    /// or Speed on the stored side takes b's value and therefore always matches. This is how an
    /// inherited value is treated as the same choice.
    /// </summary>
    private static bool SameChoice(FcSourceAlternative a, SegmentSourceChoice b)
    {
        return string.Equals(a.SourceId, b.SourceId, StringComparison.OrdinalIgnoreCase) &&
               Math.Abs(a.SourceStart - b.SourceStart) < 0.001 &&
               Math.Abs((a.Duration ?? b.Duration) - b.Duration) < 0.001 &&
               Math.Abs((a.Speed ?? b.Speed) - b.Speed) < 0.001;
    }

    /// <summary>
    /// Compares two stored alternatives. A null Duration counts as 0 and a null Speed as 1, so a
    /// null speed matches an explicit 1.0 but a null duration does not match 6.0.
    /// </summary>
    private static bool SameChoice(FcSourceAlternative a, FcSourceAlternative b)
    {
        return string.Equals(a.SourceId, b.SourceId, StringComparison.OrdinalIgnoreCase) &&
               Math.Abs(a.SourceStart - b.SourceStart) < 0.001 &&
               Math.Abs((a.Duration ?? 0) - (b.Duration ?? 0)) < 0.001 &&
               Math.Abs((a.Speed ?? 1) - (b.Speed ?? 1)) < 0.001;
    }

    /// <summary>
    /// Returns one above the highest stored rank, with a minimum of 1. Ranks {1, 3} give 4, an
    /// empty list gives 2 through DefaultIfEmpty(1), and a lone rank of -5 gives 1.
    /// </summary>
    private static int NextAlternativeRank(FcTimelineItem segment)
    {
        return Math.Max(1, segment.SourceAlternatives.Select(a => a.Rank).DefaultIfEmpty(1).Max() + 1);
    }

    /// <summary>
    /// Saves the segment's current source as an alternative before a manual change. It does nothing
    /// when there is no SourceId or when an equal entry is already stored.
    /// </summary>
    private static void PreserveCurrentSourceAsAlternative(FcTimelineItem segment)
    {
        if (string.IsNullOrWhiteSpace(segment.SourceId)) return;
        var current = new FcSourceAlternative
        {
            Rank = segment.SourceChoiceRank ?? NextAlternativeRank(segment),
            SourceId = segment.SourceId,
            SourceStart = segment.SourceStart,
            Duration = segment.Duration,
            Speed = segment.Speed,
            Label = "Previous selection",
            Reason = "Saved automatically before a manual source change."
        };
        if (!segment.SourceAlternatives.Any(a => SameChoice(a, current)))
            segment.SourceAlternatives.Add(current);
    }

    /// <summary>
    /// When ripple mode is on, shifts every item that starts after the edited segment by the
    /// duration delta. Deltas within 0.5 ms are ignored.
    /// </summary>
    private void RippleFollowingAfterDurationChange(FcProject project, FcTimelineItem segment, double delta)
    {
        if (!_rippleTimeline.Checked || Math.Abs(delta) <= 0.0005) return;

        // Sorting by TimelineStart puts the items in play order. The list holds the same item
        // objects, so shifting them changes project.Timeline directly.
        var ordered = project.Timeline.OrderBy(x => x.TimelineStart).ToList();
        // The segment is matched by reference or by id ignoring case. If it is not found, nothing
        // moves.
        var index = ordered.FindIndex(x => ReferenceEquals(x, segment) || string.Equals(x.Id, segment.Id, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;

        for (var i = index + 1; i < ordered.Count; i++)
        {
            // Starts are clamped at zero. For example, with a delta of +2.5, items at 16 and 20
            // move to 18.5 and 22.5. With a delta of -20, an item at 16 moves to 0.
            ordered[i].TimelineStart = Math.Max(0.0, ordered[i].TimelineStart + delta);
        }
    }

    /// <summary>
    /// Opens Windows Explorer with the selected segment's downloaded source file highlighted
    /// through the /select switch.
    /// </summary>
    private void OpenSelectedTimelineSourceLocation()
    {
        try
        {
            var info = GetSelectedTimelineSourceInfo() ?? throw new InvalidOperationException("Select a downloaded video segment in the Timeline first.");
            if (!File.Exists(info.SourceFile))
                throw new FileNotFoundException("The selected source has not been downloaded locally.", info.SourceFile);

            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{info.SourceFile}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Edits start, duration and speed for the selected segment through a modal dialog, passes the
    /// results to SaveTimelineTimingEdit, and reloads the UI only when the dialog returns OK.
    /// </summary>
    private void EditSelectedTimelineTiming()
    {
        try
        {
            var info = GetSelectedTimelineSourceInfo() ?? throw new InvalidOperationException("Select a render-ready video segment in the Timeline first.");
            using var form = new TimelineTimingEditForm(info.Segment.Id, info.Segment.SourceStart, info.Segment.Duration, info.Segment.Speed);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                SaveTimelineTimingEdit(
                    info.Workspace,
                    info.Project,
                    info.Segment,
                    form.SourceStartSeconds,
                    form.DurationSeconds,
                    form.Speed);
                LoadProjectUi();
            }
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Opens the narration editor for a render-ready project. It first awaits the narration
    /// assembly step and requires narration to be present afterwards.
    /// </summary>
    private async Task EditNarrationAsync()
    {
        try
        {
            var ws = RequireWorkspace();
            var document = ProjectDocument.Load(ws.ProjectFile);
            if (document.Kind != ProjectRecipeKind.RenderReady)
                throw new InvalidOperationException("Narration editing is available only for render-ready projects.");

            var project = document.RenderProject;
            var assembler = new WelleTro.NarrationAssemblyService(ws, _tools!, Log);
            // The assembler runs with saveProject: true before the narration check, so the check
            // sees project.Narration as the assembler left it.
            await assembler.EnsureBuiltAsync(project, saveProject: true, CancellationToken.None);
            if (string.IsNullOrWhiteSpace(project.Narration))
                throw new InvalidOperationException("The current render-ready project does not define narration or narration_parts.");

            // The form is not wrapped in using because it stays open as a modeless tool after this
            // method returns.
            var form = new NarrationEditForm(ws, _tools!, Log);
            form.ProjectChanged += () =>
            {
                // Changes reported by the editor are ignored once this window is disposed.
                // BeginInvoke queues the reload and the live preview refresh on this form's UI
                // thread.
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    LoadProjectUi();
                    RefreshLiveTimelinePreviewAfterEdit();
                }));
            };
            ShowModelessTool(form);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Edits or removes the selected item's overlay. A null ResultOverlay from the dialog clears
    /// the overlay, and the log and status text then say "removed".
    /// </summary>
    private void EditSelectedTimelineOverlay()
    {
        try
        {
            var info = GetSelectedTimelineSegmentInfo() ?? throw new InvalidOperationException("Select a render-ready timeline item first.");
            using var form = new OverlayEditForm(info.Segment.Id, info.Segment.Duration, info.Segment.Overlay);
            if (form.ShowDialog(this) != DialogResult.OK) return;

            EnsureManualTimelineBackup(info.Workspace);
            info.Segment.Overlay = form.ResultOverlay;
            FcJson.Save(info.Workspace.ProjectFile, info.Project);
            McpBridgeRuntime.SetCurrentProject(info.Workspace.ProjectFile);
            var label = form.ResultOverlay is null ? "removed" : "saved";
            Log($"Timeline overlay {label}: {info.Segment.Id}");
            _status.Text = $"Overlay {label} for '{info.Segment.Id}'.";
            LoadProjectUi();
            RefreshLiveTimelinePreviewAfterEdit();
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// True while a cancellable task is running, a source download or AI project build is active,
    /// or any other application form is open. Any open dialog or tool window therefore counts as
    /// activity.
    /// </summary>
    public bool HasExternalActivity =>
        _cts is not null ||
        _sourceDownloadActive ||
        _projectAiBuildActive ||
        Application.OpenForms.Cast<Form>().Any(f => !ReferenceEquals(f, this));

    /// <summary>
    /// Runs a named UI command for an external caller. Unknown names throw
    /// InvalidOperationException, which this method does not catch.
    /// </summary>
    public async Task ExecuteExternalCommandAsync(
        string command,
        string? itemId = null,
        IReadOnlyDictionary<string, string>? arguments = null)
    {
        // The id is tried in both the sources grid and the timeline grid. An id that exists in
        // only one grid selects only there, and the other selection is left as it was.
        if (!string.IsNullOrWhiteSpace(itemId))
        {
            SelectSourceRowById(itemId);
            SelectTimelineRowById(itemId);
        }

        // A missing argument map becomes empty, so lookups such as "revision" simply find nothing.
        arguments ??= new Dictionary<string, string>();

        switch (command)
        {
            case "project.create_shorts":
                OpenShortsCreator();
                return;

            case "project.apply_revision":
                ApplyRevision(arguments.TryGetValue("revision", out var revision) ? revision : null);
                return;

            case "project.open_folder":
                // The folder opens only when the path in the project file box exists. Otherwise
                // the command silently does nothing.
                if (File.Exists(_projectFile.Text.Trim()))
                    OpenFolder(RequireWorkspace().Root);
                return;

            case "sources.webpage_montage":
                await OpenWebpageImageMontageAsync(replaceSelected: false);
                return;

            case "sources.webpage_montage_selected":
                await OpenWebpageImageMontageAsync(replaceSelected: true);
                return;

            case "sources.capture":
                await OpenCaptureSourceAsync();
                return;

            case "sources.open_browser":
                OpenSelectedSourceInBrowser();
                return;

            case "sources.watch":
                WatchSelectedSource();
                return;

            case "sources.open_location":
                OpenSelectedSourceLocation();
                return;

            case "timeline.watch_full":
                WatchFullTimeline();
                return;

            case "timeline.live_preview":
                WatchLiveTimeline(itemId);
                return;

            case "timeline.watch_source":
                WatchSelectedTimelineSourceFromTime();
                return;

            case "timeline.source_alternatives":
                ShowSelectedTimelineSourceAlternatives();
                return;

            case "timeline.change_source":
                ChangeSelectedTimelineSource();
                return;

            case "timeline.open_source_location":
                OpenSelectedTimelineSourceLocation();
                return;

            case "timeline.edit_timing":
                EditSelectedTimelineTiming();
                return;

            case "timeline.edit_overlay":
                EditSelectedTimelineOverlay();
                return;

            case "timeline.music_sections":
                OpenMusicSections();
                return;

            case "workflow.presentation_review":
                await RunTaskAsync(PresentationReviewAsync, "Reviewing presentation…");
                return;

            case "workflow.editorial_auto_match":
                await RunTaskAsync(EditorialAutoMatchAsync, "Editorial Auto-Match…");
                return;

            case "workflow.editorial_verification":
                OpenEditorialWorkbench();
                return;

            case "workflow.narration_studio":
                OpenNarrationStudio();
                return;

            case "workflow.project_audio":
                OpenProjectAudio();
                return;

            case "workflow.edit_narration":
                await EditNarrationAsync();
                return;

            case "utility.audio_mixer":
                await OpenAudioMixerAsync();
                return;

            case "utility.subtitle_join":
                OpenSubtitleJoin();
                return;

            case "build.ai4k":
                StartAi4KBuild();
                return;

            case "utility.ai_upscale_videos":
                OpenAiVideoUpscaler();
                return;

            case "utility.lossless_join":
                OpenLosslessJoin();
                return;

            case "publish.youtube":
                OpenYouTubePublishing();
                return;

            case "publish.thumbnail_composer":
                OpenThumbnailComposer();
                return;

            case "chat.integration":
                OpenChatGptIntegration();
                return;

            case "chat.make_active":
                await MakeThisWindowChatGptActiveAsync();
                return;

            case "chat.show":
                await ShowChatPaneAsync();
                return;

            case "chat.export_handoff":
                ExportHandoff();
                return;

            case "settings.download_auth":
                OpenDownloadAuthentication();
                return;

            case "settings.file_associations":
                AssociateFileTypes();
                return;

            case "settings.explorer_thumbnail_install":
                InstallExplorerThumbnailComposerMenu();
                return;

            case "settings.explorer_thumbnail_remove":
                RemoveExplorerThumbnailComposerMenu();
                return;

            case "settings.explorer_ai_install":
                InstallExplorerAiUpscaleMenu();
                return;

            case "settings.explorer_ai_remove":
                RemoveExplorerAiUpscaleMenu();
                return;

            case "settings.explorer_narration_install":
                InstallExplorerNarrationNormalizeMenu();
                return;

            case "settings.explorer_narration_remove":
                RemoveExplorerNarrationNormalizeMenu();
                return;

            case "settings.desktop_shortcut":
                CreateDesktopShortcut();
                return;

            case "settings.hotkeys":
                OpenHotkeys();
                return;

            case "help.main":
                HelpDocumentService.OpenGeneralHelp(this);
                return;

            case "help.timeline_text_overlay":
                HelpDocumentService.OpenGeneralHelpSection(this, "timeline-text-overlay");
                return;

            case "help.third_party":
                LegalDocumentService.OpenThirdPartyNotices(this);
                return;

            case "help.eula":
                LegalDocumentService.OpenEula(this);
                return;

            default:
                throw new InvalidOperationException($"Unsupported Windows UI command: {command}");
        }
    }

    /// <summary>
    /// Selects the first sources row whose trimmed "id" cell matches ignoring case, and makes its
    /// first cell current. When no row matches, the existing selection is kept.
    /// </summary>
    private void SelectSourceRowById(string id)
    {
        foreach (DataGridViewRow row in _sources.Rows)
        {
            var rowId = Convert.ToString(row.Cells["id"].Value)?.Trim();
            if (!string.Equals(rowId, id, StringComparison.OrdinalIgnoreCase))
                continue;

            _sources.ClearSelection();
            row.Selected = true;
            if (row.Cells.Count > 0)
                _sources.CurrentCell = row.Cells[0];
            break;
        }
    }

    /// <summary>
    /// Does the same as SelectSourceRowById, for the timeline grid.
    /// </summary>
    private void SelectTimelineRowById(string id)
    {
        foreach (DataGridViewRow row in _timeline.Rows)
        {
            var rowId = Convert.ToString(row.Cells["id"].Value)?.Trim();
            if (!string.Equals(rowId, id, StringComparison.OrdinalIgnoreCase))
                continue;

            _timeline.ClearSelection();
            row.Selected = true;
            if (row.Cells.Count > 0)
                _timeline.CurrentCell = row.Cells[0];
            break;
        }
    }

    /// <summary>
    /// Rejects invalid input in the editable sourceTime, duration and speed cells before it is
    /// committed. It sets the row's error text, or clears it once the input is valid.
    /// </summary>
    private void TimelineCellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var columnName = _timeline.Columns[e.ColumnIndex].Name;
        if (columnName != "sourceTime" && columnName != "duration" && columnName != "speed") return;

        // Read-only cells are not validated, because they cannot change.
        if (_timeline.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly) return;

        var text = Convert.ToString(e.FormattedValue) ?? "";

        if (columnName == "speed")
        {
            // A trailing "x" is allowed, so "1.5x" becomes 1.5. Invariant culture means "1,5"
            // fails to parse. The accepted range is 0.1 to 8.0 inclusive.
            var speedText = text.Trim().TrimEnd('x', 'X');
            if (!double.TryParse(speedText, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed) || speed < 0.1 || speed > 8.0)
            {
                e.Cancel = true;
                _timeline.Rows[e.RowIndex].ErrorText = "Speed must be between 0.10x and 8.00x.";
            }
            else
            {
                _timeline.Rows[e.RowIndex].ErrorText = "";
            }

            return;
        }

        // Both time columns must parse with TryParseFlexibleTime. Duration must also be above
        // zero, so "0" is refused.
        if (!TryParseFlexibleTime(text, out var value) || (columnName == "duration" && value <= 0))
        {
            e.Cancel = true;
            _timeline.Rows[e.RowIndex].ErrorText = columnName == "duration"
                ? "Duration must be greater than zero. Use seconds (e.g. 6.5) or m:ss.fff."
                : "Source time must be zero or greater. Use seconds (e.g. 75.2) or m:ss.fff.";
        }
        else
        {
            _timeline.Rows[e.RowIndex].ErrorText = "";
        }
    }

    /// <summary>
    /// After a valid inline edit, reloads the project from disk, applies the one changed value to
    /// the matching segment, and saves through SaveTimelineTimingEdit.
    /// </summary>
    private void TimelineCellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        // The row error is cleared for any column, so a message from an abandoned edit does not
        // remain.
        _timeline.Rows[e.RowIndex].ErrorText = "";

        var columnName = _timeline.Columns[e.ColumnIndex].Name;
        if (columnName != "sourceTime" && columnName != "duration" && columnName != "speed") return;

        if (_timeline.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly) return;

        try
        {
            var segmentId = Convert.ToString(_timeline.Rows[e.RowIndex].Cells["id"].Value)?.Trim();
            if (string.IsNullOrWhiteSpace(segmentId)) return;

            var ws = RequireWorkspace();
            var document = ProjectDocument.Load(ws.ProjectFile);
            // Non-render-ready projects and missing segments return without saving. The grid then
            // keeps the typed value until the next reload.
            if (document.Kind != ProjectRecipeKind.RenderReady) return;

            var project = document.RenderProject;
            var segment = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, segmentId, StringComparison.OrdinalIgnoreCase));
            if (segment == null) return;

            // The committed cell Value is parsed here, not the formatted text that was checked
            // during validation.
            var rawValue = Convert.ToString(_timeline.Rows[e.RowIndex].Cells[e.ColumnIndex].Value) ?? "";

            var sourceStart = segment.SourceStart;
            var duration = segment.Duration;
            // The unedited fields keep their saved values, and a stored speed of zero or less
            // becomes 1.0 before saving.
            var speed = segment.Speed <= 0 ? 1.0 : segment.Speed;

            if (columnName == "speed")
            {
                var speedText = rawValue.Trim().TrimEnd('x', 'X');
                if (!double.TryParse(speedText, NumberStyles.Float, CultureInfo.InvariantCulture, out speed))
                    throw new InvalidOperationException("Invalid speed value.");
            }
            else
            {
                if (!TryParseFlexibleTime(rawValue, out var value))
                    throw new InvalidOperationException("Invalid time value.");

                if (columnName == "sourceTime")
                    sourceStart = value;
                else
                    duration = value;
            }

            SaveTimelineTimingEdit(ws, project, segment, sourceStart, duration, speed);
            // BeginInvoke defers the grid rebuild until after this end-edit event finishes,
            // instead of rebuilding the grid from inside its own event.
            BeginInvoke(new Action(LoadProjectUi));
        }
        catch (Exception ex)
        {
            ShowError(ex);
            // After an error, the grid is reloaded so the cells show the saved project values
            // again.
            LoadProjectUi();
        }
    }
}
