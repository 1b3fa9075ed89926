/*
 * Timeline and source commands for the main window: each handler reads the current selection from
 * the Timeline or Sources grid and checks it against the open project, and most ask for
 * confirmation before acting. Some handlers change the project model in place, call
 * _session.MarkDirty and then PersistAndRefreshAsync, so the edit is flagged before it is saved
 * and redrawn. Others change nothing locally and pass an operation name plus string arguments to
 * RunPlatformAsync. Problems that need no dialog are reported through _status.Text, and most
 * handlers return silently when no project is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using WelleTro.Application;

namespace WelleTro.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Collects source ids from selected video rows and from every panel inside selected panel
    /// rows. It keeps only those that still need approval, asks for confirmation, and hands the ids
    /// to the platform operation; the flags are not changed locally.
    /// </summary>
    private async Task ApproveSelectedQualityReviewClipsAsync()
    {
        if (_session.Project is null)
        {
            return;
        }
        // The case-insensitive set merges a source used by several rows or panels into one id.
        var candidateIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in SelectedTimelineItems())
        {
            if (item.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.SourceId))
            {
                candidateIds.Add(item.SourceId);
            }
            else if (item.Type.Equals("panel", StringComparison.OrdinalIgnoreCase) && item.PanelLayout is not null)
            {
                foreach (var panel in item.PanelLayout.Panels)
                {
                    if (!string.IsNullOrWhiteSpace(panel.SourceId))
                    {
                        candidateIds.Add(panel.SourceId);
                    }
                }
            }
        }

        // Going through Project.Sources drops ids with no registered source. A source qualifies if
        // it is not yet allowed and is either flagged pending or measured too small.
        var sourceIds = _session.Project.Sources
            .Where(x => candidateIds.Contains(x.Id) && !x.AllowBelowMinimum && (x.QualityReviewPending || IsSourceMeasuredBelowMinimum(x)))
            .Select(x => x.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An empty result means nothing red and unaccepted was selected, so no dialog is shown.
        if (sourceIds.Length == 0)
        {
            _status.Text = "Select one or more red below-minimum Timeline rows that have not already been accepted.";
            return;
        }

        if (!await ConfirmAsync(
                "Approve Below Project Minimum",
                $"Accept the current measured quality of {sourceIds.Length} selected source(s) for this project?\n\n" +
                "The Quality column will keep showing the real resolution in red with 'accepted', and Technical Preflight will keep a warning, but the quality will no longer block the build."))
        {
            return;
        }

        // The ids are sent as one newline-separated string under "sourceIds".
        await RunPlatformAsync(
            "timeline.quality_approve_below_minimum",
            requiresProject: true,
            arguments: new Dictionary<string, string> { ["sourceIds"] = string.Join('\n', sourceIds) });
    }

    /// <summary>
    /// The required height is the largest of 1080, the source's MinHeight and the project minimum.
    /// For example, MinHeight 720 and a project minimum of 1440 give 1440, so a measured height of
    /// 1080 counts as below. A source with no runtime entry, or a height of 0 (not measured),
    /// returns false.
    /// </summary>
    private bool IsSourceMeasuredBelowMinimum(FcSource source)
    {
        if (_session.Project is null)
        {
            return false;
        }
        var required = Math.Max(1080, Math.Max(source.MinHeight, _session.Project.QualityRules.MinimumSourceHeight));
        return required > 0
            && _runtime.Sources.TryGetValue(source.Id, out var runtime)
            && runtime.Height > 0
            && runtime.Height < required;
    }

    /// <summary>
    /// Undoes an approval locally rather than through the platform. Only video rows are considered,
    /// not panel rows, and only their sources that currently have AllowBelowMinimum set.
    /// </summary>
    private async Task ReopenSelectedQualityReviewAsync()
    {
        if (_session.Project is null)
        {
            return;
        }
        // FirstOrDefault yields null for unregistered ids; the null-aware filter removes those
        // before the Cast to FcSource.
        var sources = SelectedTimelineItems()
            .Where(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.SourceId))
            .Select(x => _session.Project.Sources.FirstOrDefault(s => string.Equals(s.Id, x.SourceId, StringComparison.OrdinalIgnoreCase)))
            .Where(x => x?.AllowBelowMinimum == true)
            .DistinctBy(x => x!.Id, StringComparer.OrdinalIgnoreCase)
            .Cast<FcSource>()
            .ToArray();
        if (sources.Length == 0)
        {
            _status.Text = "Select one or more Timeline rows marked Below min approved first.";
            return;
        }
        if (!await ConfirmAsync(
                "Reopen Quality Review",
                $"Remove the below-minimum approval from {sources.Length} selected source(s) in this project and put them back into Review pending? This does not change any other .ftproject."))
        {
            return;
        }

        // Each source goes back to pending. The note phrase is rewritten so its text no longer
        // claims an explicit approval; null notes become empty strings first.
        foreach (var source in sources)
        {
            source.AllowBelowMinimum = false;
            source.QualityReviewPending = true;
            source.Notes = (source.Notes ?? "").Replace(
                " Explicitly approved after Timeline review",
                " Previously approved after Timeline review",
                StringComparison.OrdinalIgnoreCase);
        }
        _session.MarkDirty();
        await PersistAndRefreshAsync($"Reopened quality review for {sources.Length} source(s). The approval change applies only to this .ftproject.");
    }

    /// <summary>
    /// Remaps selected video rows from a derived local clip back to the parent source it was cut
    /// from. Only rows whose source is pending review and records both a parent id and a range
    /// start are eligible.
    /// </summary>
    private async Task ReturnSelectedQualityReviewClipsToOriginalAsync()
    {
        if (_session.Project is null)
        {
            return;
        }
        var selected = SelectedTimelineItems();
        var changes = new List<(FcTimelineItem Row, FcSource Derived)>();
        foreach (var row in selected)
        {
            // Rows that are not video or have no source are skipped without a message; only a
            // fully empty result is reported.
            if (!row.Type.Equals("video", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(row.SourceId))
            {
                continue;
            }
            var derived = _session.Project.Sources.FirstOrDefault(x => string.Equals(x.Id, row.SourceId, StringComparison.OrdinalIgnoreCase));
            if (derived?.QualityReviewPending != true || string.IsNullOrWhiteSpace(derived.DerivedFromSourceId) || derived.DerivedRangeStart is null)
            {
                continue;
            }
            changes.Add((row, derived));
        }
        if (changes.Count == 0)
        {
            _status.Text = "Select one or more Timeline rows marked Review pending first.";
            return;
        }
        if (!await ConfirmAsync("Return to Original Source Range", $"Return {changes.Count} selected Timeline row(s) to their original remote source/timestamps? Use this when you want to replace the original source and run Download Required Footage again."))
        {
            return;
        }
        foreach (var change in changes)
        {
            change.Row.SourceId = change.Derived.DerivedFromSourceId;
            // The row's start within the derived clip is offset by the clip's start in the parent.
            // For example, a range starting at 120.0 s and a SourceStart of 3.5 give 123.5 s in
            // the parent; the result is clamped at 0.
            change.Row.SourceStart = Math.Max(0, change.Derived.DerivedRangeStart!.Value + change.Row.SourceStart);
        }
        // Runs after all rows are remapped, so a derived source loses its pending flag only when
        // no Timeline item, including unselected ones, still points at it. The derived source
        // itself stays registered.
        foreach (var derived in changes.Select(x => x.Derived).DistinctBy(x => x.Id, StringComparer.OrdinalIgnoreCase))
        {
            if (!_session.Project.Timeline.Any(x => string.Equals(x.SourceId, derived.Id, StringComparison.OrdinalIgnoreCase)))
            {
                derived.QualityReviewPending = false;
            }
        }
        _session.MarkDirty();
        // The status names the parent sources, which are the ones to replace before downloading
        // again.
        var affectedIds = changes.Select(x => x.Derived.DerivedFromSourceId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        await PersistAndRefreshAsync($"Returned {changes.Count} row(s) to original source range(s). Edit/replace {string.Join(", ", affectedIds)}, then run Download Required Footage again.");
    }

    /// <summary>
    /// Reads the selection directly from the Timeline grid rows. It deletes the matching items and,
    /// when Ripple is checked, shifts later items earlier by the deleted time.
    /// </summary>
    private async Task RemoveSelectedTimelineAsync()
    {
        if (_session.Project is null) return;
        var rows = _timeline.SelectedItems?.OfType<TimelineRow>().ToList() ?? new List<TimelineRow>();
        if (rows.Count == 0) return;
        var ripple = _ripple.IsChecked == true;
        var message = ripple
            ? $"Remove {rows.Count} selected timeline item(s)?\n\nRipple is ON: later clips will move earlier to close the deleted time."
            : $"Remove {rows.Count} selected timeline item(s)?\n\nRipple is OFF: the deleted space will remain as a gap.";
        if (!await ConfirmAsync("Remove Timeline Clips", message))
        {
            return;
        }

        var ids = rows.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Sorting by start lets the loop below merge overlapping ranges in a single pass.
        var removedItems = _session.Project.Timeline
            .Where(x => ids.Contains(x.Id))
            .OrderBy(x => x.TimelineStart)
            .ToList();
        // The removed items are merged into disjoint spans. For example, items covering 0–5, 4–8
        // and 10–12 give the spans (0,8) and (10,12), so overlapping deletions are not counted
        // twice. Negative starts are clamped to 0 and negative durations count as zero.
        var removedRanges = new List<(double Start, double End)>();
        foreach (var item in removedItems)
        {
            var start = Math.Max(0, item.TimelineStart);
            var end = Math.Max(start, item.TimelineStart + Math.Max(0, item.Duration));
            // Items of 0.5 ms or less add no span.
            if (end - start <= 0.0005)
            {
                continue;
            }
            // A start within 0.5 ms of the previous end extends that span instead of opening a new
            // one.
            if (removedRanges.Count == 0 || start > removedRanges[^1].End + 0.0005)
            {
                removedRanges.Add((start, end));
            }
            else
            {
                removedRanges[^1] = (removedRanges[^1].Start, Math.Max(removedRanges[^1].End, end));
            }
        }

        // Ranges are computed before removal because they come from the removed items.
        _session.Project.Timeline.RemoveAll(x => ids.Contains(x.Id));
        if (ripple && removedRanges.Count > 0)
        {
            // Each remaining item moves back by the total length of the spans that end at or
            // before its start. With spans (0,8) and (10,12), an item at 15 moves back 10 to 5,
            // and an item at 9 moves back 8 to 1. A span the item starts inside does not count.
            foreach (var item in _session.Project.Timeline.OrderBy(x => x.TimelineStart))
            {
                var removedBefore = removedRanges
                    .Where(span => span.End <= item.TimelineStart + 0.0005)
                    .Sum(span => span.End - span.Start);
                if (removedBefore > 0.0005)
                {
                    // Rounding to 6 decimals limits floating-point drift; the result is clamped at
                    // 0.
                    item.TimelineStart = Math.Max(0, Math.Round(item.TimelineStart - removedBefore, 6));
                }
            }
        }
        _session.MarkDirty();
        await PersistAndRefreshAsync(ripple ? "Timeline item(s) removed; later clips rippled to close the deleted space." : "Timeline item(s) removed; gap retained because Ripple is off.");
    }

    /// <summary>
    /// Applies one horizontal focus, clamped to 0–1, to every selected item. The status shows the
    /// value passed in, formatted as a whole percent.
    /// </summary>
    private async Task SetPortraitFocusAsync(double value)
    {
        var selected = SelectedTimelineItems();
        if (selected.Count == 0)
        {
            return;
        }
        foreach (var item in selected)
        {
            item.PortraitFocusX = Math.Clamp(value, 0, 1);
        }
        _session.MarkDirty();
        await PersistAndRefreshAsync($"Portrait focus set to {value:P0}.");
    }

    /// <summary>
    /// The prompt works in percent, prefilled from the first selected item, for example 0.375 shown
    /// as "37.5". A cancelled or non-numeric reply fails TryParse and changes nothing. Entries
    /// outside 0–100 are clamped, so 150 becomes 1.
    /// </summary>
    private async Task SetCustomPortraitFocusAsync()
    {
        var item = SelectedTimelineItem();
        if (item is null)
        {
            return;
        }
        var prompt = new TextPromptWindow(
            "Portrait Focus",
            "Focus X from 0 (left) to 100 (right):",
            (item.PortraitFocusX * 100).ToString("0.#"),
            false);
        // Parsing uses the current culture's number format.
        var text = await prompt.ShowDialog<string?>(this);
        if (!double.TryParse(text, out var percent))
        {
            return;
        }
        await SetPortraitFocusAsync(Math.Clamp(percent / 100, 0, 1));
    }

    /// <summary>
    /// Writes the given mode string to every selected item as-is; no check is made on the value
    /// here.
    /// </summary>
    private async Task SetTimelineAudioModeAsync(string mode)
    {
        var selected = SelectedTimelineItems();
        if (selected.Count == 0)
        {
            return;
        }
        foreach (var item in selected)
        {
            item.SourceAudioMode = mode;
        }
        _session.MarkDirty();
        await PersistAndRefreshAsync("Source-audio override updated.");
    }

    /// <summary>
    /// Same pattern as the source-audio override, applied to MusicMode.
    /// </summary>
    private async Task SetTimelineMusicModeAsync(string mode)
    {
        var selected = SelectedTimelineItems();
        if (selected.Count == 0)
        {
            return;
        }
        foreach (var item in selected)
        {
            item.MusicMode = mode;
        }
        _session.MarkDirty();
        await PersistAndRefreshAsync("BGM override updated.");
    }

    /// <summary>
    /// Adds one music section spanning the whole selection, from the earliest start to the latest
    /// end, including any gaps. For example, rows covering 10–14 and 20–23 give start 10 and
    /// duration 13.
    /// </summary>
    private async Task AddBgmSectionAsync()
    {
        if (_session.Project is null)
        {
            return;
        }
        var selected = SelectedTimelineItems();
        if (selected.Count == 0)
        {
            return;
        }
        // The span is taken from the selection before the picker opens.
        var start = selected.Min(x => x.TimelineStart);
        var end = selected.Max(x => x.TimelineStart + x.Duration);
        var picker = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose BGM audio",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Audio") { Patterns = ["*.wav", "*.mp3", "*.m4a", "*.aac", "*.flac", "*.ogg"] }]
        });
        // Cancelling the picker yields no file and leaves the project untouched.
        var file = picker.FirstOrDefault();
        if (file is null)
        {
            return;
        }
        // The id is "bgm_" plus the first 8 hex characters of a new GUID. The asset is stored as
        // an absolute local path, and the duration has a floor of 0.1 s.
        _session.Project.MusicSections.Add(new FcMusicSection
        {
            Id = "bgm_" + Guid.NewGuid().ToString("N")[..8],
            Label = Path.GetFileNameWithoutExtension(file.Path.LocalPath),
            Asset = file.Path.LocalPath,
            TimelineStart = start,
            Duration = Math.Max(0.1, end - start),
            Volume = 1.0,
            Loop = true,
            FadeIn = 0.35,
            FadeOut = 0.55
        });
        _session.MarkDirty();
        await PersistAndRefreshAsync("BGM section added.");
    }

    /// <summary>
    /// Flips the project's StrictVisualQa flag after a confirmation whose text depends on the
    /// direction of the change.
    /// </summary>
    private async Task ToggleStrictVisualQaAsync()
    {
        if (_session.Project is null)
        {
            await ShowReportAsync("Strict Visual QA", "Open or create an WELTETEC project first.");
            return;
        }
        // The new value is the inverse of the current one, so the same command both enables and
        // disables.
        var enable = !_session.Project.StrictVisualQa;
        var message = enable
            ? "Enable Strict Visual QA for this project?\n\n" +
              "Build Preview will use Visual Contracts for demonstrable mechanics/actions, inspect candidate pixels locally, run denser rendered-output checks, and reject obvious facecams/real-person footage or unrelated visuals. Final-quality builds will stay blocked while strict visual proof is incomplete.\n\n" +
              "This can take substantially longer than the normal workflow. Simple videos should usually leave it off."
            : "Disable Strict Visual QA for this project?\n\n" +
              "Existing Visual Contracts and proof records are kept, but they will no longer trigger the expensive strict candidate/rendered checks or block final-quality builds.";
        if (!await ConfirmAsync("Strict Visual QA", message))
        {
            return;
        }
        _session.Project.StrictVisualQa = enable;
        _session.MarkDirty();
        await PersistAndRefreshAsync(enable
            ? "Strict Visual QA enabled for this project. Build Preview will run the high-assurance visual workflow."
            : "Strict Visual QA disabled. This project is back on the normal fast visual workflow.");
    }

    /// <summary>
    /// The dialog returns an edited project, or null when cancelled. The whole project object is
    /// swapped in rather than merged. MarkDirty is not called here, unlike the in-place edits.
    /// </summary>
    private async Task OpenProjectAudioAsync()
    {
        if (_session.Project is null)
        {
            await ShowReportAsync("Project Audio & Subtitles", "Open a project first.");
            return;
        }
        var dialog = new ProjectAudioWindow(_session.Project);
        var project = await dialog.ShowDialog<FcProject?>(this);
        if (project is null)
        {
            return;
        }
        _session.ReplaceProject(project);
        await PersistAndRefreshAsync("Project audio settings applied.");
    }

    /// <summary>
    /// The source-transfer gate runs before the project check, so its refusal takes precedence over
    /// the "open a project" report.
    /// </summary>
    private async Task OpenJsonEditorAsync()
    {
        if (!SourceTransferAllowsSourceDefinitionChange("edit raw project JSON"))
        {
            return;
        }
        if (_session.Project is null)
        {
            await ShowReportAsync("Project JSON", "Open a project first.");
            return;
        }
        var editor = new JsonEditorWindow(_session.Project);
        var project = await editor.ShowDialog<FcProject?>(this);
        if (project is null)
        {
            return;
        }
        _session.ReplaceProject(project);
        await PersistAndRefreshAsync("Project JSON applied.");
    }

    /// <summary>
    /// Needs at least one video item on the Timeline, then starts the platform download with no
    /// arguments; the whole Timeline defines what is fetched.
    /// </summary>
    private async Task DownloadRequiredFootageAsync()
    {
        if (_session.Project is null)
        {
            return;
        }
        var videoCount = _session.Project.Timeline.Count(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase));
        if (videoCount == 0)
        {
            _status.Text = "The Timeline has no video items yet. Resolve footage timestamps before downloading required production clips.";
            return;
        }
        if (!await ConfirmAsync("Download Required Footage", "WELTETEC will download only the remote source ranges currently used by the Timeline, add small edit handles, create local derived clip sources, and remap the Timeline to those clips. A timestamped project backup is created before the project is rewritten.\n\nContinue?"))
        {
            return;
        }
        await RunPlatformAsync("sources.download_required", requiresProject: true);
    }

    private async Task DownloadRequiredFootageForSelectedAsync()
    {
        if (_session.Project is null)
        {
            return;
        }
        // Takes ids from the Sources grid selection, dropping blanks and case-insensitive
        // duplicates.
        var selectedIds = _sources.SelectedItems?.OfType<SourceRow>()
            .Select(x => x.Id)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? [];
        if (selectedIds.Length == 0)
        {
            _status.Text = "Select one or more sources first, then choose Download Required Footage for Selected Source(s).";
            return;
        }

        // Keeps only selected sources referenced by a Timeline video item. For example, with 3
        // selected and 2 used, the dialog names "the 2 selected Timeline source(s)" and notes that
        // 1 will be ignored.
        var usedIds = selectedIds
            .Where(id => _session.Project.Timeline.Any(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase)
                                                           && string.Equals(x.SourceId, id, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        if (usedIds.Length == 0)
        {
            _status.Text = selectedIds.Length == 1
                ? $"Source '{selectedIds[0]}' is not currently used by any video item on the Timeline."
                : "None of the selected sources are currently used by video items on the Timeline.";
            return;
        }

        var ignored = selectedIds.Length - usedIds.Length;
        var label = usedIds.Length == 1 ? $"'{usedIds[0]}'" : $"the {usedIds.Length} selected Timeline source(s)";
        var ignoredText = ignored > 0
            ? $"\n\n{ignored} selected source(s) are not currently used by Timeline video items and will be ignored."
            : string.Empty;
        if (!await ConfirmAsync(
                "Download Required Footage for Selected Source(s)",
                $"WELTETEC will download only the Timeline ranges currently required from {label}, add small edit handles, create local derived clip sources, and remap matching Timeline items. A timestamped project backup is created if the Timeline is rewritten.{ignoredText}\n\nContinue?"))
        {
            return;
        }

        // Only the used ids are sent, newline-separated, to the selected-source variant of the
        // download.
        await RunPlatformAsync(
            "sources.download_required_selected",
            requiresProject: true,
            arguments: new Dictionary<string, string> { ["sourceIds"] = string.Join('\n', usedIds) });
    }

    /// <summary>
    /// The plain Scene Analysis command uses the Timeline scope.
    /// </summary>
    private Task CreateSceneAnalysisAsync()
        => CreateSceneAnalysisForTimelineAsync();

    /// <summary>
    /// Passing null ids means no source_ids argument is sent.
    /// </summary>
    private Task CreateSceneAnalysisForAllRegisteredAsync()
        => CreateSceneAnalysisCoreAsync(null, SceneAnalysisScope.AllRegistered);

    private async Task CreateSceneAnalysisForTimelineAsync()
    {
        if (_session.Project is null)
        {
            return;
        }

        // Timeline ids are matched against registered sources, so rows pointing at unregistered
        // ids are left out.
        var registered = new HashSet<string>(
            _session.Project.Sources.Select(x => x.Id),
            StringComparer.OrdinalIgnoreCase);
        var timelineIds = _session.Project.Timeline
            .Where(x => string.Equals(x.Type, "video", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.SourceId)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Where(registered.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (timelineIds.Length == 0)
        {
            _status.Text = "The Timeline does not currently reference any registered video sources to analyse.";
            return;
        }

        await CreateSceneAnalysisCoreAsync(timelineIds, SceneAnalysisScope.Timeline);
    }

    /// <summary>
    /// Unlike the Timeline scope, selected ids are not checked against the Timeline or the registry
    /// here.
    /// </summary>
    private async Task CreateSceneAnalysisForSelectedAsync()
    {
        var selectedIds = _sources.SelectedItems?.OfType<SourceRow>()
            .Select(x => x.Id)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? [];
        if (selectedIds.Length == 0)
        {
            _status.Text = "Select one or more Sources rows first, then run Scene Analysis for Selected Source(s).";
            return;
        }

        await CreateSceneAnalysisCoreAsync(selectedIds, SceneAnalysisScope.Selected);
    }

    /// <summary>
    /// Shared by all three scopes. It refuses while a source transfer is busy, requires the project
    /// to be saved, asks for an output ZIP path, and then runs the platform workflow.
    /// </summary>
    private async Task CreateSceneAnalysisCoreAsync(
        IReadOnlyCollection<string>? sourceIds,
        SceneAnalysisScope scope)
    {
        if (_sourceTransferBusy)
        {
            _status.Text = "Scene Analysis reads source media/runtime state, so it waits until the active source operation finishes.";
            return;
        }

        if (!await EnsureProjectSavedAsync())
        {
            return;
        }

        // The suffix is appended to the project file name. For example, "demo.ftproject" with the
        // Timeline scope suggests "demo_SCENE_ANALYSIS_TIMELINE.zip".
        var suffix = scope switch
        {
            SceneAnalysisScope.Timeline => "_SCENE_ANALYSIS_TIMELINE.zip",
            SceneAnalysisScope.Selected => "_SCENE_ANALYSIS_SELECTED.zip",
            _ => "_SCENE_ANALYSIS.zip"
        };
        var suggestedName = Path.GetFileNameWithoutExtension(_session.FilePath) + suffix;
        var title = scope switch
        {
            SceneAnalysisScope.Timeline => "Create Scene Analysis for Timeline Sources",
            SceneAnalysisScope.Selected => "Create Scene Analysis for Selected Sources",
            _ => "Create Scene Analysis for All Registered Sources"
        };

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = "zip",
            FileTypeChoices = [new FilePickerFileType("ZIP archive") { Patterns = ["*.zip"] }]
        });
        // Cancelling the save dialog stops before anything runs.
        if (file is null)
        {
            return;
        }
        var extraParameters = new Dictionary<string, string>
        {
            ["output"] = file.Path.LocalPath
        };
        // An empty or null list omits source_ids, the same as the all-registered scope. Here ids
        // are joined with '|', not the newline used by the other platform calls in this class.
        if (sourceIds is not null && sourceIds.Count > 0)
        {
            extraParameters["source_ids"] = string.Join('|', sourceIds);
        }
        await RunPlatformAsync("workflow.scene_analysis", requiresProject: true, arguments: extraParameters);
    }
}
