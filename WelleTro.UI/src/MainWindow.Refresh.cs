/*
 * Rebuilds the main window's view of the session's project: it records the current timeline
 * selection, drops the playing-item marker when the session now points at a different project
 * file, and updates the header text. It then awaits a runtime snapshot from the platform and
 * rebuilds the source rows, the timeline rows and the overview dashboard from the project and that
 * snapshot. It shares state with the rest of the window through `_session`, `_runtime`, the
 * playing-item fields and `_mcpTimelineChanges`. The selection is put back only after the rows are
 * rebuilt, and action availability is refreshed on both the empty and the loaded path.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using WelleTro.Application;
using Path = System.IO.Path;

namespace WelleTro.UI;

public sealed partial class MainWindow : Window
{
    private async Task RefreshAllAsync()
    {
        // Capture the selection before the row collections are cleared below, because clearing
        // them loses it; blank source ids are skipped and ids are matched case-insensitively.
        var selectedSourceIds = (_timeline.SelectedItems?.OfType<TimelineRow>() ?? Enumerable.Empty<TimelineRow>())
            .Select(static row => row.SourceId)
            .Where(static sourceId => !string.IsNullOrWhiteSpace(sourceId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selectedTimelineId = (_timeline.SelectedItem as TimelineRow)?.Id;
        var project = _session.Project;
        if (!string.IsNullOrWhiteSpace(_playingTimelineProjectPath)
            && !string.IsNullOrWhiteSpace(_session.FilePath))
        {
            try
            {
                // Both paths are made absolute and compared case-insensitively, so a relative and
                // an absolute form of the same file still count as the same project; a different
                // file clears the playing markers so no row in this project shows as playing.
                if (!string.Equals(
                    Path.GetFullPath(_playingTimelineProjectPath),
                    Path.GetFullPath(_session.FilePath),
                    StringComparison.OrdinalIgnoreCase))
                {
                    _playingTimelineProjectPath = null;
                    _playingTimelineItemId = null;
                }
            }
            catch
            {
                // `Path.GetFullPath` can throw on a malformed path, and any such failure also
                // clears the playing markers.
                _playingTimelineProjectPath = null;
                _playingTimelineItemId = null;
            }
        }
        SetProjectPathText(_session.FilePath ?? "");
        _projectName.Text = project is null ? "No project loaded" : project.ProjectName + (_session.IsDirty ? "  • unsaved changes" : "");
        _toolStatus.Text = _platform.ToolStatus;
        RefreshChatBindingBadge();
        // The snapshot is awaited before the rows are cleared, and every later status, resolution
        // and count reads this new `_runtime`.
        _runtime = await _platform.GetRuntimeSnapshotAsync(_session.FilePath);
        _sourceRows.Clear();
        _timelineRows.Clear();
        _overviewEmptyState.IsVisible = project is null;
        _overviewDashboard.IsVisible = project is not null;
        // With no project, the overview texts are blanked and action availability is still
        // refreshed before the early return.
        if (project is null)
        {
            _overviewProject.Text = "";
            _overviewSources.Text = "";
            _overviewTimeline.Text = "";
            _overviewDownloads.Text = "";
            _overviewNarrationStatus.Text = "";
            _overviewBgmStatus.Text = "";
            _overviewSourceAudioStatus.Text = "";
            RefreshActionAvailability();
            return;
        }

        // Ordering puts each root source (one with no `DerivedFromSourceId`) first, directly
        // followed by the sources derived from it. Sources whose parent is not a root are appended
        // at the end. For example, A, then B derived from A, then C derived from B yields A, B, C,
        // with C added by the catch-up loop.
        var displaySources = new List<FcSource>();
        var addedSourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rootSource in project.Sources
            .Where(static source => string.IsNullOrWhiteSpace(source.DerivedFromSourceId)))
        {
            displaySources.Add(rootSource);
            addedSourceIds.Add(rootSource.Id);
            foreach (var derived in project.Sources.Where(source => string.Equals(source.DerivedFromSourceId, rootSource.Id, StringComparison.OrdinalIgnoreCase)))
            {
                displaySources.Add(derived);
                addedSourceIds.Add(derived.Id);
            }
        }
        foreach (var source in project.Sources.Where(source => !addedSourceIds.Contains(source.Id)))
            displaySources.Add(source);

        foreach (var source in displaySources)
        {
            // When the runtime has no entry, `state` stays null and the status falls back to
            // project data.
            _runtime.Sources.TryGetValue(source.Id, out var state);
            var isDerivedSource = !string.IsNullOrWhiteSpace(source.DerivedFromSourceId);
            // Status precedence works as follows. A source noted as superseded that no timeline
            // item lists as an alternative shows "Superseded". Otherwise the runtime status is
            // used. Failing that, a source with no local file is remote, and one with a local file
            // is checked relative to the project's directory (an empty directory when there is no
            // file path).
            var state2 = source.Notes?.Contains("Superseded by AI-upscaled derived source", StringComparison.OrdinalIgnoreCase) == true
                && !project.Timeline.Any(item => item.SourceAlternatives.Any(alternative => string.Equals(alternative.SourceId, source.Id, StringComparison.OrdinalIgnoreCase)))
                    ? "Superseded — AI version in use"
                    : state?.Status ?? (string.IsNullOrWhiteSpace(source.LocalFile)
                        ? "Remote — not scouted"
                        : File.Exists(Path.Combine(Path.GetDirectoryName(_session.FilePath) ?? "", source.LocalFile)) ? "Local ✓" : "Local file missing");
            // Resolution is labelled "Scout" when the source is analysis-ready but not
            // production-ready with positive dimensions; a missing state or a non-positive width
            // or height shows "—". Derived sources get a "Derived clip" status prefix unless they
            // are superseded, and the runtime's local file takes priority over the project's.
            _sourceRows.Add(new SourceRow
            {
                Id = source.Id,
                DisplayId = isDerivedSource ? "↳ " + source.Id : source.Id,
                Title = source.Title,
                Url = source.Url,
                Resolution = state is { AnalysisReady: true, ProductionReady: false, Width: > 0, Height: > 0 }
                    ? $"Scout {state.Width}×{state.Height}"
                    : state is null || state.Width <= 0 || state.Height <= 0 ? "—" : $"{state.Width}×{state.Height}",
                Status = isDerivedSource && !state2.StartsWith("Superseded", StringComparison.OrdinalIgnoreCase) ? $"Derived clip • {state2}" : state2,
                Credit = source.Credit ?? "",
                LocalFile = state?.LocalFile ?? source.LocalFile
            });
        }

        // `OrderBy` is a stable sort, so items with equal start times keep their project order.
        foreach (var timelineItem in project.Timeline.OrderBy(item => item.TimelineStart))
        {
            var sourceId = timelineItem.SourceId ?? "";
            var sourceDisplay = sourceId;
            // For panel items the display lists the non-blank panel sources, for example "2
            // panels: a, b"; if no panel has a source, it falls back to the layout name plus
            // "panel".
            if (timelineItem.Type.Equals("panel", StringComparison.OrdinalIgnoreCase) && timelineItem.PanelLayout is not null)
            {
                var panelSourceIds = timelineItem.PanelLayout.Panels
                    .Select(static panel => panel.SourceId)
                    .Where(static id => !string.IsNullOrWhiteSpace(id))
                    .ToArray();
                sourceDisplay = panelSourceIds.Length != 0
                    ? $"{panelSourceIds.Length} panels: {string.Join(", ", panelSourceIds)}"
                    : $"{timelineItem.PanelLayout.Layout} panel";
            }
            else if (string.IsNullOrWhiteSpace(sourceDisplay))
            {
                // Items with no source show their asset, or else text truncated to 60 characters
                // for text items, the background for color items, or an empty string for any other
                // type.
                sourceDisplay = timelineItem.Asset ?? (timelineItem.Type.Equals("text", StringComparison.OrdinalIgnoreCase)
                    ? ShortText(timelineItem.Text, 60)
                    : timelineItem.Type.Equals("color", StringComparison.OrdinalIgnoreCase)
                        ? timelineItem.Background
                        : "");
            }
            // The source is null both for a blank id and for an id that matches no registered
            // source.
            var source = string.IsNullOrWhiteSpace(sourceId)
                ? null
                : project.Sources.FirstOrDefault(candidate => string.Equals(candidate.Id, sourceId, StringComparison.OrdinalIgnoreCase));
            var (quality, qualityBelowMinimum, qualityApproved) = TimelineQualityState(timelineItem, project, source);
            // Choices is built from the rank and the alternatives: no rank and no alternatives
            // gives "", no rank with 2 alternatives gives "2 alt", and rank 1 with 2 alternatives
            // gives "#1 + 2 alt". Portrait focus is clamped to 0..1 and shown as a percentage, so
            // 0.456 gives "46%" and 1.3 gives "100%"; non-video items show "—".
            _timelineRows.Add(new TimelineRow
            {
                Id = timelineItem.Id,
                TimelineStart = timelineItem.TimelineStart,
                Duration = timelineItem.Duration,
                Type = timelineItem.Type,
                Name = timelineItem.Name,
                IsPlaying = !string.IsNullOrWhiteSpace(_playingTimelineItemId)
                    && string.Equals(timelineItem.Id, _playingTimelineItemId, StringComparison.OrdinalIgnoreCase),
                SourceId = sourceId,
                SourceDisplay = sourceDisplay,
                McpChanges = _mcpTimelineChanges.GetValueOrDefault(timelineItem.Id, ""),
                Quality = quality,
                QualityBelowMinimum = qualityBelowMinimum,
                QualityApproved = qualityApproved,
                SourceStart = timelineItem.SourceStart,
                Speed = timelineItem.Speed,
                Choices = timelineItem.SourceChoiceRank is null && timelineItem.SourceAlternatives.Count <= 0
                    ? ""
                    : timelineItem.SourceChoiceRank is null
                        ? $"{timelineItem.SourceAlternatives.Count} alt"
                        : $"#{timelineItem.SourceChoiceRank} + {timelineItem.SourceAlternatives.Count} alt",
                PortraitFocus = timelineItem.Type.Equals("video", StringComparison.OrdinalIgnoreCase)
                    ? $"{Math.Clamp(timelineItem.PortraitFocusX, 0, 1) * 100:0}%"
                    : "—",
                SourceAudio = timelineItem.SourceAudioMode,
                MusicMode = timelineItem.MusicMode,
                Transition = timelineItem.Transition,
                Overlay = timelineItem.Overlay is null ? "" : string.IsNullOrWhiteSpace(timelineItem.Overlay.Text) ? "Overlay" : ShortText(timelineItem.Overlay.Text, 60)
            });
        }
        // Selection is restored only now, because the rows it refers to have just been recreated.
        RestoreTimelineSelectionAfterRefresh(selectedSourceIds, selectedTimelineId);
        var duration = UiProjectHelpers.Duration(project);

        // The two counts are disjoint, since the analysis-only count excludes production-ready
        // sources. The remainder is clamped at zero: 10 sources with 4 production-ready and 3
        // analysis-only leaves 3 remote/pending.
        var productionReadyRegisteredSources = project.Sources.Count(source =>
                _runtime.Sources.TryGetValue(source.Id, out var state) && state.ProductionReady);
        var analysisOnlyRegisteredSources = project.Sources.Count(source =>
                _runtime.Sources.TryGetValue(source.Id, out var state) && state.AnalysisReady && !state.ProductionReady);
        _overviewProject.Text = $"{project.ProjectName}\n{project.Fps} fps • {project.OutputLayout}\n{UiProjectHelpers.FormatDuration(duration)}";
        _overviewSources.Text = $"{project.Sources.Count} registered\n" +
                                $"{productionReadyRegisteredSources} production ready\n" +
                                $"{analysisOnlyRegisteredSources} analysis-only scout(s)\n" +
                                $"{Math.Max(0, project.Sources.Count - productionReadyRegisteredSources - analysisOnlyRegisteredSources)} remote/pending";
        _overviewTimeline.Text = $"{project.Timeline.Count} items\n{UiProjectHelpers.FormatDuration(duration)} total\n{project.Timeline.Count(item => item.Type.Equals("video", StringComparison.OrdinalIgnoreCase))} video clips";
        // Narration counts as configured when there is either a narration value or at least one
        // narration part.
        var hasNarration = !string.IsNullOrWhiteSpace(project.Narration) || project.NarrationParts.Count > 0;
        SetOverviewAudioState(
            _overviewNarrationRow,
            _overviewNarrationStatus,
            hasNarration ? "Configured" : "Not configured",
            hasNarration ? "good" : "neutral");
        var hasBackgroundMusic = !string.IsNullOrWhiteSpace(project.Music) || project.MusicSections.Count > 0;
        // When project music mixing is off, the row shows "Disabled" whatever music is set;
        // otherwise it shows "Configured" only if there is a music value or at least one section.
        SetOverviewAudioState(
            _overviewBgmRow,
            _overviewBgmStatus,
            !project.MixProjectMusic ? "Disabled" : hasBackgroundMusic ? "Configured" : "Not configured",
            !project.MixProjectMusic ? "neutral" : hasBackgroundMusic ? "good" : "neutral");
        SetOverviewAudioState(
            _overviewSourceAudioRow,
            _overviewSourceAudioStatus,
            project.MixSourceAudio ? "On" : "Off",
            project.MixSourceAudio ? "good" : "neutral");
        // The tool status shown here comes from the runtime snapshot, while the header's
        // `_toolStatus` reads the platform directly.
        _overviewDownloads.Text = $"{productionReadyRegisteredSources}/{project.Sources.Count} production source(s) ready\n" +
                                  $"{analysisOnlyRegisteredSources} analysis-only scout(s)\n" +
                                  $"{_runtime.ToolStatus}";
        // Action availability is recomputed last, after the rows, the selection and `_runtime` are
        // all current.
        RefreshActionAvailability();
    }
}
