/*
 * Wires every control event on the main window to the form's actions. Toolbar buttons mostly
 * forward straight to a method. Long-running work goes through RunTaskAsync, or
 * RunSourceDownloadTaskAsync for source checks and downloads, each with a status message. The
 * sources and timeline context menus are rebuilt on every Opening from the current selection, the
 * project file on disk and the busy flags _cts and _sourceDownloadActive. Many of their items copy
 * the Enabled state of a matching toolbar button, and their click handlers check that button again
 * before starting work.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WF = System.Windows.Forms;

namespace WelleTro;

public sealed partial class MainForm : ProfessionalForm
{
    /// <summary>
    /// Each += adds a new subscription, so calling this a second time would run every handler
    /// twice. The lambdas read fields such as _cts when the event fires, not when they are wired.
    /// </summary>
    private void WireEvents()
    {
        _browse.Click += (_, _) => BrowseProject();
        _newProject.Click += (_, _) => NewProject();
        _saveProjectAs.Click += (_, _) => SaveProjectAs();
        _watchFullTimeline.Click += (_, _) => WatchFullTimeline();
        _watchLiveTimeline.Click += (_, _) => WatchLiveTimeline();
        _projectAudio.Click += (_, _) => OpenProjectAudio();
        // An async lambda on an EventHandler is async void. The click returns at the first await,
        // and the rest runs later on the UI thread.
        _editNarration.Click += async (_, _) => await EditNarrationAsync();
        // RunTaskAsync takes a delegate that receives a CancellationToken. Method groups like
        // SetupToolsAsync are passed as is, and lambdas wrap builds that need extra arguments.
        _setupTools.Click += async (_, _) => await RunTaskAsync(SetupToolsAsync, "Setting up tools…");
        _downloadAuthentication.Click += (_, _) => OpenDownloadAuthentication();
        // Source checks and downloads use RunSourceDownloadTaskAsync rather than RunTaskAsync.
        // They are cancelled through CancelSourceDownload, not through _cts.
        _checkSourceAvailability.Click += async (_, _) => await RunSourceDownloadTaskAsync(CheckSourceAvailabilityAsync, "Checking source availability…", true);
        _download.Click += async (_, _) => await RunSourceDownloadTaskAsync(DownloadAsync, "Checking sources before download…");
        _preflight.Click += async (_, _) => await RunTaskAsync(PreflightAsync, "Running preflight…");
        _presentationReview.Click += async (_, _) => await RunTaskAsync(PresentationReviewAsync, "Reviewing presentation…");
        _sceneAnalysis.Click += async (_, _) => await RunTaskAsync(CreateSceneAnalysisAsync, "Creating scene analysis…");
        _narrationStudio.Click += (_, _) => OpenNarrationStudio();
        _subtitleJoin.Click += (_, _) => OpenSubtitleJoin();
        _audioMix.Click += async (_, _) => await OpenAudioMixerAsync();
        // Each build button differs only in the BuildQuality value and the status text passed
        // along with it.
        _preview.Click += async (_, _) => await RunTaskAsync(ct => BuildAsync(BuildQuality.Preview, ct), "Building preview…");
        _portraitPreview.Click += async (_, _) => await RunTaskAsync(ct => BuildAsync(BuildQuality.PortraitPreview, ct), "Building portrait preview…");
        _fullHd.Click += async (_, _) => await RunTaskAsync(ct => BuildAsync(BuildQuality.FullHD, ct), "Building 1080p…");
        _shortsFullHd.Click += async (_, _) => await RunTaskAsync(ct => BuildAsync(BuildQuality.ShortsFullHD, ct), "Building Short 1080×1920…");
        _createShorts.Click += (_, _) => OpenShortsCreator();
        _fourK.Click += async (_, _) => await RunTaskAsync(ct => BuildAsync(BuildQuality.UltraHD, ct), "Building 4K…");
        // The AI 4K build is started by StartAi4KBuild directly and does not pass through
        // RunTaskAsync like the plain 4K build.
        _fourKAi.Click += (_, _) => StartAi4KBuild();
        _aiUpscaleVideos.Click += (_, _) => OpenAiVideoUpscaler();
        _revision.Click += (_, _) => ApplyRevision();
        _losslessJoin.Click += (_, _) => OpenLosslessJoin();
        _youtubePublishing.Click += (_, _) => OpenYouTubePublishing();
        _thumbnailComposer.Click += (_, _) => OpenThumbnailComposer();
        _handoff.Click += (_, _) => ExportHandoff();
        _associate.Click += (_, _) => AssociateFileTypes();
        _installExplorerAi.Click += (_, _) => InstallExplorerAiUpscaleMenu();
        _removeExplorerAi.Click += (_, _) => RemoveExplorerAiUpscaleMenu();
        _installExplorerNarrationNormalize.Click += (_, _) => InstallExplorerNarrationNormalizeMenu();
        _removeExplorerNarrationNormalize.Click += (_, _) => RemoveExplorerNarrationNormalizeMenu();
        _desktopShortcut.Click += (_, _) => CreateDesktopShortcut();
        _chatIntegration.Click += (_, _) => OpenChatGptIntegration();
        _makeChatActive.Click += async (_, _) => await MakeThisWindowChatGptActiveAsync();
        _chatPane.Click += async (_, _) => await ToggleChatPaneAsync();
        _openFolder.Click += (_, _) =>
        {
            try
            {
                // RequireWorkspace can throw. The catch shows the error in a dialog so the
                // exception never leaves the click handler.
                OpenFolder(RequireWorkspace().Root);
            }
            catch (Exception exception)
            {
                ShowError(exception);
            }
        };
        // _cts is null while no general task runs, so the null-conditional makes Cancel a no-op
        // then. The guards below also read _cts == null as "idle".
        _cancel.Click += (_, _) => _cts?.Cancel();
        _cancelSourceDownload.Click += (_, _) => CancelSourceDownload();
        _cancelSourceDownloadMenuItem.Click += (_, _) => CancelSourceDownload();
        // The second argument selects replace mode. Only the replace button passes true, always
        // with the WebUrl kind.
        _addSourceUrl.Click += async (_, _) => await AddOrReplaceSourceAsync(SourceInputKind.WebUrl, false);
        _addLocalSource.Click += async (_, _) => await AddOrReplaceSourceAsync(SourceInputKind.LocalMedia, false);
        _replaceSource.Click += async (_, _) => await AddOrReplaceSourceAsync(SourceInputKind.WebUrl, true);
        _webpageMontage.Click += async (_, _) => await OpenWebpageImageMontageAsync(false);
        _captureSource.Click += async (_, _) => await OpenCaptureSourceAsync();
        _sources.SelectionChanged += (_, _) => RefreshSourceEditAvailability();
        // RowIndex >= 0 excludes the column header. Replace opens only for exactly one selected
        // source while no task or source download is running.
        _sources.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0 && GetSelectedSourceIds().Count == 1 && _cts == null && !_sourceDownloadActive) { await AddOrReplaceSourceAsync(SourceInputKind.WebUrl, true); } };
        _sources.KeyDown += async (_, e) =>
        {
            // Uses the same guards as double-click. Handled is set before the await because the
            // handler returns to the grid at that point, so setting it later would let the grid
            // act on F2 as well.
            if (e.KeyCode != WF.Keys.F2 || GetSelectedSourceIds().Count != 1 || _cts != null || _sourceDownloadActive) return;
            e.Handled = true;
            await AddOrReplaceSourceAsync(SourceInputKind.WebUrl, true);
        };
        _sources.CellMouseDown += (_, e) =>
        {
            // Only right-clicks matter here. A click on the header area clears the selection, so
            // the menu then offers no per-source actions.
            if (e.Button != WF.MouseButtons.Right) return;
            if (e.RowIndex < 0) { _sources.ClearSelection(); return; }
            // An unselected row replaces the selection, but right-clicking a row already inside a
            // selection keeps every selected row for the menu.
            if (!_sources.Rows[e.RowIndex].Selected)
            {
                _sources.ClearSelection();
                _sources.Rows[e.RowIndex].Selected = true;
            }
            // Setting CurrentCell also keeps keyboard focus and the current-row marker on the
            // clicked row; it is skipped for rows with no cells and inside a multi-row selection,
            // where moving it would collapse that selection.
            if (_sources.SelectedRows.Count <= 1 && _sources.Rows[e.RowIndex].Cells.Count > 0)
                _sources.CurrentCell = _sources.Rows[e.RowIndex].Cells[0];
        };
        // The menu items are recomputed each time the menu opens, so they reflect state at that
        // moment rather than when the selection last changed.
        _sourcesContextMenu.Opening += (_, _) =>
        {
            var selectedCount = GetSelectedSourceIds().Count;
            var hasSelection = selectedCount > 0;
            var singleSelection = selectedCount == 1;
            // The downloaded path and URL are looked up only for a single selection. With several
            // rows selected both stay null, so the per-source watch and open items are disabled.
            var selectedHasLocalMedia = !string.IsNullOrWhiteSpace(singleSelection ? GetSelectedDownloadedSourcePath() : null);
            var selectedSourceUrl = singleSelection ? GetSelectedSourceUrl() : null;
            var selectedHasWebUrl = selectedSourceUrl != null;
            // A project counts as available only when its file exists and no task or source
            // download is running.
            var projectAvailable = File.Exists(_projectFile.Text.Trim()) && _cts == null && !_sourceDownloadActive;
            var projectOpen = false;
            // The project file is read from disk on every opening. A load failure is swallowed and
            // leaves projectOpen false, and only the RenderReady kind enables the add-local,
            // montage and capture items.
            try { projectOpen = projectAvailable && ProjectDocument.Load(_projectFile.Text.Trim()).Kind == ProjectRecipeKind.RenderReady; } catch { }

            // Enabled and Visible are set from the same conditions, so these add items are hidden
            // rather than shown greyed out.
            _addSourceUrlMenuItem.Enabled = projectAvailable;
            _addLocalSourceMenuItem.Enabled = projectAvailable && projectOpen;
            _webpageMontageMenuItem.Enabled = projectAvailable && projectOpen;
            _captureSourceMenuItem.Enabled = projectAvailable && projectOpen;
            _addSourceUrlMenuItem.Visible = projectAvailable;
            _addLocalSourceMenuItem.Visible = projectAvailable && projectOpen;
            _webpageMontageMenuItem.Visible = projectAvailable && projectOpen;
            _captureSourceMenuItem.Visible = projectAvailable && projectOpen;
            _replaceSelectedSourceMenuItem.Enabled = projectAvailable && singleSelection;
            // selectedSourceUrl is null for multi-selection, and IsLikelyWebpageForImageMontage is
            // only evaluated after the other conditions pass.
            _webpageMontageSelectedMenuItem.Enabled = projectAvailable && projectOpen && singleSelection && IsLikelyWebpageForImageMontage(selectedSourceUrl);
            _viewSourceInBrowserMenuItem.Enabled = singleSelection && selectedHasWebUrl;
            // The label follows whether a downloaded file exists. The click handler checks the
            // path again rather than trusting this label.
            _watchSourceMenuItem.Text = selectedHasLocalMedia ? "Watch Downloaded Source" : "Download and Watch";
            // Watching needs either a local file, or a web URL while downloads are allowed as
            // shown by _download.Enabled.
            _watchSourceMenuItem.Enabled = singleSelection && (selectedHasLocalMedia || (selectedHasWebUrl && _download.Enabled));
            _downloadSelectedSourceMenuItem.Enabled = singleSelection && selectedHasWebUrl && !selectedHasLocalMedia && _download.Enabled;
            _openSourceLocationMenuItem.Enabled = singleSelection && selectedHasLocalMedia;
            _removeSelectedSourceKeepMenuItem.Text = selectedCount > 1 ? $"Remove {selectedCount} Selected Sources from Project (Keep Media)" : "Remove from Project (Keep Media File)";
            _removeSelectedSourceDeleteMenuItem.Text = selectedCount > 1 ? $"Remove {selectedCount} Selected Sources + Delete Project Media…" : "Remove from Project + Delete Media File…";
            _removeSelectedSourceKeepMenuItem.Enabled = hasSelection && _cts == null && !_sourceDownloadActive;
            // Deleting media also needs CanDeleteAnySelectedSourceProjectFile, so the keep variant
            // can be enabled while the delete variant is not.
            _removeSelectedSourceDeleteMenuItem.Enabled = hasSelection && _cts == null && !_sourceDownloadActive && CanDeleteAnySelectedSourceProjectFile();
            _checkSourceAvailabilityMenuItem.Enabled = _checkSourceAvailability.Enabled;
            _downloadAllSourcesMenuItem.Enabled = _download.Enabled;
            // Cancel is enabled only when a download is active and its token source exists, but
            // its visibility below needs only the active flag.
            _cancelSourceDownloadMenuItem.Enabled = _sourceDownloadActive && _sourceDownloadCts != null;
            _sourcesPreflightMenuItem.Enabled = _preflight.Enabled;
            _sourcesBuildPreviewMenuItem.Enabled = _preview.Enabled;

            // These project-level items are shown exactly when enabled, except cancel, which stays
            // visible during any active download.
            _checkSourceAvailabilityMenuItem.Visible = _checkSourceAvailabilityMenuItem.Enabled;
            _downloadAllSourcesMenuItem.Visible = _downloadAllSourcesMenuItem.Enabled;
            _cancelSourceDownloadMenuItem.Visible = _sourceDownloadActive;
            _sourcesPreflightMenuItem.Visible = _sourcesPreflightMenuItem.Enabled;
            _sourcesBuildPreviewMenuItem.Visible = _sourcesBuildPreviewMenuItem.Enabled;
            _selectedSourceActionsMenuItem.Text = selectedCount > 1 ? $"Selected Sources ({selectedCount})" : "Selected Source";
            // The submenu is emptied and refilled on each opening in three groups: replace and
            // montage, then view, watch, download and open, then the two remove items.
            _selectedSourceActionsMenuItem.DropDownItems.Clear();
            if (hasSelection)
            {
                AddEnabledMenuGroup(
                    _selectedSourceActionsMenuItem.DropDownItems,
                    _replaceSelectedSourceMenuItem,
                    _webpageMontageSelectedMenuItem);
                AddEnabledMenuGroup(
                    _selectedSourceActionsMenuItem.DropDownItems,
                    _viewSourceInBrowserMenuItem,
                    _watchSourceMenuItem,
                    _downloadSelectedSourceMenuItem,
                    _openSourceLocationMenuItem);
                AddEnabledMenuGroup(
                    _selectedSourceActionsMenuItem.DropDownItems,
                    _removeSelectedSourceKeepMenuItem,
                    _removeSelectedSourceDeleteMenuItem);
            }

            // The top-level menu is rebuilt too. Each entry is added only if it would have
            // something to offer, so with no project file, no selection and nothing enabled the
            // menu has no items.
            _sourcesContextMenu.Items.Clear();
            if (projectAvailable)
                _sourcesContextMenu.Items.Add(_addCreateSourceMenuItem);
            if (hasSelection && _selectedSourceActionsMenuItem.DropDownItems.Count > 0)
                _sourcesContextMenu.Items.Add(_selectedSourceActionsMenuItem);
            // The project-actions entry appears if any of its five items is enabled, or if the
            // cancel item is visible.
            if (_checkSourceAvailabilityMenuItem.Enabled || _downloadAllSourcesMenuItem.Enabled || _cancelSourceDownloadMenuItem.Visible || _sourcesPreflightMenuItem.Enabled || _sourcesBuildPreviewMenuItem.Enabled)
                _sourcesContextMenu.Items.Add(_projectSourceActionsMenuItem);
        };
        _addSourceUrlMenuItem.Click += async (_, _) => await AddOrReplaceSourceAsync(SourceInputKind.WebUrl, false);
        _addLocalSourceMenuItem.Click += async (_, _) => await AddOrReplaceSourceAsync(SourceInputKind.LocalMedia, false);
        _replaceSelectedSourceMenuItem.Click += async (_, _) => await AddOrReplaceSourceAsync(SourceInputKind.WebUrl, true);
        _webpageMontageMenuItem.Click += async (_, _) => await OpenWebpageImageMontageAsync(false);
        _webpageMontageSelectedMenuItem.Click += async (_, _) => await OpenWebpageImageMontageAsync(true);
        _captureSourceMenuItem.Click += async (_, _) => await OpenCaptureSourceAsync();
        _viewSourceInBrowserMenuItem.Click += (_, _) => OpenSelectedSourceInBrowser();
        _watchSourceMenuItem.Click += async (_, _) =>
        {
            // A downloaded file found at click time is watched at once. Otherwise the source is
            // downloaded with true as the second argument, and only while downloads are allowed.
            if (GetSelectedDownloadedSourcePath() is not null)
            {
                WatchSelectedSource();
                return;
            }

            if (_download.Enabled)
                await RunSourceDownloadTaskAsync(ct => DownloadSelectedSourceAsync(ct, true), "Downloading selected source…");
        };
        // Same download call as the watch item but passes false, and also checks _download.Enabled
        // at click time.
        _downloadSelectedSourceMenuItem.Click += async (_, _) => { if (_download.Enabled) await RunSourceDownloadTaskAsync(ct => DownloadSelectedSourceAsync(ct, false), "Downloading selected source…"); };
        _openSourceLocationMenuItem.Click += (_, _) => OpenSelectedSourceLocation();
        _removeSelectedSourceKeepMenuItem.Click += (_, _) => RemoveSelectedSourcesFromProject(deleteProjectFiles: false);
        _removeSelectedSourceDeleteMenuItem.Click += (_, _) => RemoveSelectedSourcesFromProject(deleteProjectFiles: true);
        // These menu items check the toolbar button again at click time and do nothing if it has
        // been disabled since the menu opened.
        _checkSourceAvailabilityMenuItem.Click += async (_, _) => { if (_checkSourceAvailability.Enabled) await RunSourceDownloadTaskAsync(CheckSourceAvailabilityAsync, "Checking source availability…", true); };
        _downloadAllSourcesMenuItem.Click += async (_, _) => { if (_download.Enabled) await RunSourceDownloadTaskAsync(DownloadAsync, "Checking sources before download…"); };
        _sourcesPreflightMenuItem.Click += async (_, _) => { if (_preflight.Enabled) await RunTaskAsync(PreflightAsync, "Running preflight…"); };
        _sourcesBuildPreviewMenuItem.Click += async (_, _) => { if (_preview.Enabled) await RunTaskAsync(ct => BuildAsync(BuildQuality.Preview, ct), "Building preview…"); };
        _timeline.CellMouseDown += (_, e) =>
        {
            if (e.Button != WF.MouseButtons.Right) return;
            // Right-clicking outside the rows clears the timeline selection, so per-clip items
            // open disabled.
            if (e.RowIndex < 0) { _timeline.ClearSelection(); return; }
            var row = _timeline.Rows[e.RowIndex];
            var alreadySelected = row.Selected;
            if (!alreadySelected)
            {
                _timeline.ClearSelection();
                row.Selected = true;
            }
            // CurrentCell moves when the row was newly selected or the selection holds at most one
            // row. A right-click inside a multi-row selection leaves it untouched so that
            // selection survives.
            if (!alreadySelected || _timeline.SelectedRows.Count <= 1)
            {
                if (row.Cells.Count > 0)
                    _timeline.CurrentCell = row.Cells[Math.Max(0, e.ColumnIndex)];
            }
        };
        _timelineContextMenu.Opening += (_, e) =>
        {
            _watchFullTimelineMenuItem.Enabled = _watchFullTimeline.Enabled;
            _watchLiveTimelineMenuItem.Enabled = _watchLiveTimeline.Enabled;
            var selectedProject = GetSelectedTimelineSegmentsInfo();
            // GetSelectedTimelineSegmentsInfo may return null, which counts as zero selected
            // clips.
            var selectedCount = selectedProject?.Segments.Count ?? 0;
            var singleSelection = selectedCount == 1;
            // Source and segment details are fetched only for a single clip, so every item that
            // depends on them is disabled for multi-selection.
            var selectedSource = singleSelection ? GetSelectedTimelineSourceInfo() : null;
            var selectedSegment = singleSelection ? GetSelectedTimelineSegmentInfo() : null;
            // Watching or opening the source location needs the source file on disk. Changing the
            // source or editing timing needs only the source info.
            _watchTimelineSourceMenuItem.Enabled = selectedSource is not null && File.Exists(selectedSource.Value.SourceFile);
            // Alternatives are offered only for a single clip of type video, compared ignoring
            // case, that has at least one entry in SourceAlternatives.
            _sourceAlternativesMenuItem.Enabled = selectedSegment is not null && selectedSegment.Value.Segment.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && selectedSegment.Value.Segment.SourceAlternatives.Count > 0;
            _changeTimelineSourceMenuItem.Enabled = selectedSource is not null;
            _openTimelineSourceLocationMenuItem.Enabled = selectedSource is not null && File.Exists(selectedSource.Value.SourceFile);
            _editTimelineTimingMenuItem.Enabled = selectedSource is not null;
            _editTimelineOverlayMenuItem.Enabled = selectedSegment is not null;
            // Portrait framing needs at least one selected video or image clip. The == true turns
            // a null selection into false.
            _timelinePortraitFramingMenuItem.Enabled = selectedCount > 0 &&
                selectedProject?.Segments.Any(segment => segment.Type.Equals("video", StringComparison.OrdinalIgnoreCase) || segment.Type.Equals("image", StringComparison.OrdinalIgnoreCase)) == true;
            _removeTimelineItemsMenuItem.Enabled = selectedCount > 0;
            _removeTimelineItemsMenuItem.Text = selectedCount > 1
                ? $"Remove {selectedCount} Selected Clips from Timeline…"
                : "Remove Selected Clip from Timeline…";
            _timelinePreflightMenuItem.Enabled = _preflight.Enabled;
            _timelineBuildPreviewMenuItem.Enabled = _preview.Enabled;
            _timelineProjectAudioMenuItem.Enabled = _projectAudio.Enabled;
            _timelineAddMusicSectionMenuItem.Enabled = selectedCount > 0 && _projectAudio.Enabled;
            _timelineManageMusicSectionsMenuItem.Enabled = _projectAudio.Enabled;
            // Each submenu parent is enabled only if one of its children is. For example, a single
            // clip with source info but no alternatives and no file on disk still enables source
            // actions through the change item.
            _timelineSourceActionsMenuItem.Enabled = singleSelection && (
                _changeTimelineSourceMenuItem.Enabled ||
                _sourceAlternativesMenuItem.Enabled ||
                _openTimelineSourceLocationMenuItem.Enabled);
            _timelineEditActionsMenuItem.Enabled = selectedCount > 0 && (
                _removeTimelineItemsMenuItem.Enabled ||
                (singleSelection && (_editTimelineTimingMenuItem.Enabled || _editTimelineOverlayMenuItem.Enabled)));

            // The audio submenu holds both per-clip and project-wide items, so it opens with
            // either a selection or project audio available.
            _timelineAudioActionsMenuItem.Enabled = selectedCount > 0 || _projectAudio.Enabled;
            _timelineAudioActionsMenuItem.Text = selectedCount > 1 ? $"Audio ({selectedCount} selected)" : "Audio";
            // Source audio modes apply only to video clips, so the item needs at least one
            // selected video.
            _timelineSourceAudioMenuItem.Enabled = selectedProject?.Segments.Any(segment => segment.Type.Equals("video", StringComparison.OrdinalIgnoreCase)) == true;
            _timelineMusicModeMenuItem.Enabled = selectedCount > 0;

            // Check marks and labels are updated only when selection info exists. Otherwise the
            // previous check states stay as they were.
            if (selectedProject is not null)
            {
                var project = selectedProject.Value.Project;
                // Only video clips contribute source audio modes, normalized and de-duplicated
                // ignoring case. A mode is checked only when all of them agree, so one clip "on"
                // and one "off" gives two modes and no check mark.
                var sourceModes = selectedProject.Value.Segments
                    .Where(segment => segment.Type.Equals("video", StringComparison.OrdinalIgnoreCase))
                    .Select(segment => TimelineAudioPolicy.NormalizeSourceMode(segment.SourceAudioMode))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                _timelineSourceAudioProjectMenuItem.Checked = sourceModes.Count == 1 && sourceModes[0] == "project";
                _timelineSourceAudioOnMenuItem.Checked = sourceModes.Count == 1 && sourceModes[0] == "on";
                _timelineSourceAudioOffMenuItem.Checked = sourceModes.Count == 1 && sourceModes[0] == "off";
                // The project-default label shows what "project" resolves to, taken from the
                // project's MixSourceAudio setting.
                _timelineSourceAudioProjectMenuItem.Text = "Use Project Default (" + (project.MixSourceAudio ? "On" : "Off") + ")";

                // Music modes come from every selected clip, not only video, and use the same
                // agree-or-no-check rule.
                var musicModes = selectedProject.Value.Segments
                    .Select(segment => TimelineAudioPolicy.NormalizeMusicMode(segment.MusicMode))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                _timelineMusicAutoMenuItem.Checked = musicModes.Count == 1 && musicModes[0] == "auto";
                _timelineMusicNormalMenuItem.Checked = musicModes.Count == 1 && musicModes[0] == "normal";
                _timelineMusicDuckMenuItem.Checked = musicModes.Count == 1 && musicModes[0] == "duck";
                _timelineMusicMuteMenuItem.Checked = musicModes.Count == 1 && musicModes[0] == "mute";
                // The Auto label reflects the project's AutoDuckMusicUnderSourceAudio flag, so it
                // names the level Auto will use.
                _timelineMusicAutoMenuItem.Text = project.AutoDuckMusicUnderSourceAudio
                    ? "Auto — duck when source audio is On"
                    : "Auto — use normal BGM level";
                // P0 formats the fraction as a whole percentage for the current culture, so a
                // MusicVolume of 0.25 shows as 25% under en-US.
                _timelineMusicNormalMenuItem.Text = $"Normal ({project.MusicVolume:P0})";
                _timelineMusicDuckMenuItem.Text = $"Ducked ({project.MusicDuckVolume:P0})";
            }
        };
        _watchFullTimelineMenuItem.Click += (_, _) => WatchFullTimeline();
        _watchLiveTimelineMenuItem.Click += (_, _) => WatchLiveTimeline();
        _watchTimelineSourceMenuItem.Click += (_, _) => WatchSelectedTimelineSourceFromTime();
        _sourceAlternativesMenuItem.Click += (_, _) => ShowSelectedTimelineSourceAlternatives();
        _changeTimelineSourceMenuItem.Click += (_, _) => ChangeSelectedTimelineSource();
        _openTimelineSourceLocationMenuItem.Click += (_, _) => OpenSelectedTimelineSourceLocation();
        _editTimelineTimingMenuItem.Click += (_, _) => EditSelectedTimelineTiming();
        _editTimelineOverlayMenuItem.Click += (_, _) => EditSelectedTimelineOverlay();
        // Left, center and right pass 0.0, 0.5 and 1.0 as the focus value. The custom item calls
        // SetSelectedPortraitFocusCustom instead.
        _timelinePortraitLeftMenuItem.Click += (_, _) => SetSelectedPortraitFocus(0.0);
        _timelinePortraitCenterMenuItem.Click += (_, _) => SetSelectedPortraitFocus(0.5);
        _timelinePortraitRightMenuItem.Click += (_, _) => SetSelectedPortraitFocus(1.0);
        _timelinePortraitCustomMenuItem.Click += (_, _) => SetSelectedPortraitFocusCustom();
        _removeTimelineItemsMenuItem.Click += (_, _) => RemoveSelectedTimelineItems();
        // Each item passes one mode and null for the other: source-audio items fill the first
        // argument and music items the second.
        _timelineSourceAudioProjectMenuItem.Click += (_, _) => SetSelectedTimelineAudioModes("project", null);
        _timelineSourceAudioOnMenuItem.Click += (_, _) => SetSelectedTimelineAudioModes("on", null);
        _timelineSourceAudioOffMenuItem.Click += (_, _) => SetSelectedTimelineAudioModes("off", null);
        _timelineMusicAutoMenuItem.Click += (_, _) => SetSelectedTimelineAudioModes(null, "auto");
        _timelineMusicNormalMenuItem.Click += (_, _) => SetSelectedTimelineAudioModes(null, "normal");
        _timelineMusicDuckMenuItem.Click += (_, _) => SetSelectedTimelineAudioModes(null, "duck");
        _timelineMusicMuteMenuItem.Click += (_, _) => SetSelectedTimelineAudioModes(null, "mute");
        _timelineAddMusicSectionMenuItem.Click += (_, _) => AddMusicSectionForSelectedTimelineRange();
        _timelineManageMusicSectionsMenuItem.Click += (_, _) => OpenMusicSections();
        _timelineProjectAudioMenuItem.Click += (_, _) => OpenProjectAudio();
        // These timeline items check the toolbar button's Enabled state at click time, like the
        // sources menu does.
        _timelinePreflightMenuItem.Click += async (_, _) => { if (_preflight.Enabled) await RunTaskAsync(PreflightAsync, "Running preflight…"); };
        _timelineBuildPreviewMenuItem.Click += async (_, _) => { if (_preview.Enabled) await RunTaskAsync(ct => BuildAsync(BuildQuality.Preview, ct), "Building preview…"); };
        _timeline.CellDoubleClick += (_, e) =>
        {
            // Double-click dispatches on the column's Name. Header clicks, where an index is
            // negative, and any other column do nothing.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _timeline.Columns[e.ColumnIndex].Name == "overlay")
                EditSelectedTimelineOverlay();
            else if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _timeline.Columns[e.ColumnIndex].Name == "source")
                ChangeSelectedTimelineSource();
            else if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _timeline.Columns[e.ColumnIndex].Name == "choices")
                ShowSelectedTimelineSourceAlternatives();
        };
        // Inline cell edits are checked in TimelineCellValidating and finished in
        // TimelineCellEndEdit.
        _timeline.CellValidating += TimelineCellValidating;
        _timeline.CellEndEdit += TimelineCellEndEdit;
        _projectFile.TextChanged += (_, _) =>
        {
            // While _projectHistoryUpdating is set, the text change skips everything below,
            // including the project load.
            if (_projectHistoryUpdating)
                return;

            // Any change to the project path closes a publishing window that is still open, even
            // before the new path is known to exist.
            if (_publishingForm is { IsDisposed: false })
                _publishingForm.Close();
            if (_projectHistoryDropDown.Visible)
                RefreshProjectHistoryPicker(_projectFile.Text, true);
            // The UI loads only when the trimmed text names an existing file, so a partly typed
            // path loads nothing.
            if (File.Exists(_projectFile.Text.Trim()))
            {
                LoadProjectUi();
                // A download running for another project file keeps going. The status line says so
                // instead of cancelling it.
                if (_sourceDownloadActive && !string.IsNullOrWhiteSpace(_sourceDownloadProjectFile) &&
                    !IsCurrentProjectFile(_sourceDownloadProjectFile))
                {
                    _status.Text = "Source download continues in background for " +
                        Path.GetFileNameWithoutExtension(_sourceDownloadProjectFile) + ".";
                }
            }
        };
        // Only file drops are accepted, and they are accepted as a copy.
        DragEnter += (_, e) => { if (e.Data?.GetDataPresent(WF.DataFormats.FileDrop) == true) e.Effect = WF.DragDropEffects.Copy; };
        DragDrop += (_, e) =>
        {
            // Only the first dropped file is used. A project path goes into _projectFile, whose
            // TextChanged handler loads it, a revision path is applied, and any other file is
            // ignored.
            if (e.Data?.GetData(WF.DataFormats.FileDrop) is not string[] files || files.Length == 0) return;
            var path = files[0];
            if (ProjectFileTypes.IsProjectPath(path)) _projectFile.Text = path;
            else if (ProjectFileTypes.IsRevisionPath(path)) { ApplyRevision(path); }
        };
    }
}
