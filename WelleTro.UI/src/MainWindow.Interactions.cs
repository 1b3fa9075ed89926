/*
 * Connects the main window's controls to their handlers, builds the context menus for the
 * diagnostics log, the sources list and the timeline grid, and handles creating, opening and
 * externally rebinding projects. Most buttons and menu items pass a dotted action id to
 * RunPlatformAsync or RunSelectedPlatformAsync, so this code mostly dispatches commands. Two
 * separate cancellation sources are used: _foregroundCts for ordinary operations and
 * _sourceTransferCts for source transfers. Project switches are gated by
 * SourceTransferAllowsProjectSwitch and ConfirmDiscardDirtyAsync. The chat-driven reload shares
 * _session, _recent, _status and _mcpTimelineChanges with the rest of the window, and uses
 * _chatProjectSyncInFlight to drop overlapping sync requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace WelleTro.UI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Every handler is attached with +=, so calling this more than once would attach each handler
    /// again and fire each action twice. The async lambdas are not awaited by the events that raise
    /// them, so a second click can start a second operation while the first is still running.
    /// </summary>
    private void WireEvents()
    {
        // The button only signals the token; the operation holding _foregroundCts has to observe
        // it. Disabling the button first prevents repeat clicks while cancellation is pending.
        _cancel.Click += (_, _) =>
        {
            // A null source means no foreground operation is running, so the click leaves the
            // button and status text unchanged.
            if (_foregroundCts is null)
            {
                return;
            }

            _cancel.IsEnabled = false;
            _status.Text = "Cancelling current operation…";
            // The empty catch swallows any exception from Cancel, such as ObjectDisposedException
            // if the running operation disposed the source after the null check.
            try
            {
                _foregroundCts.Cancel();
            }
            catch
            {
            }
        };
        // Source transfers have their own token, so cancelling a transfer leaves a foreground
        // operation running, and the other way round.
        _sourceCancel.Click += (_, _) =>
        {
            if (_sourceTransferCts is null)
            {
                return;
            }

            _sourceCancel.IsEnabled = false;
            _sourceCancel.Content = "Cancelling…";
            _status.Text = "Cancelling source operation…";
            try
            {
                // Same swallowing as the foreground cancel, for a source that may already be
                // disposed.
                _sourceTransferCts.Cancel();
            }
            catch
            {
            }
        };
        // Double-tapping the path box selects all of its text, so the next typed path replaces it.
        _projectPath.DoubleTapped += (_, _) => _projectPath.SelectAll();
        _projectPath.TextChanged += async (_, _) => await ProjectPathTextChangedAsync();
        _projectPath.KeyDown += async (_, e) => await ProjectPathKeyDownAsync(e);
        _log.DoubleTapped += async (_, _) => await OpenReferencedDiagnosticPathAsync();
        // A drag is only continued on pointer moves; releasing the pointer resets the drag state
        // so the next move does not resume an old drag.
        _log.PointerMoved += async (_, e) => await ContinueDiagnosticPathDragAsync(e);
        _log.PointerReleased += (_, _) => ResetDiagnosticPathDrag();
        // Marking Ctrl+C as handled stops it from bubbling to the window-level hotkey handler. The
        // log's own copy behaviour is replaced by CopySelectedOrVisibleDiagnosticsAsync.
        _log.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.C && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                e.Handled = true;
                await CopySelectedOrVisibleDiagnosticsAsync();
            }
        };
        _sourceAddUrl.Click += async (_, _) => await AddSourceAsync(false);
        _sourceAddLocal.Click += async (_, _) => await AddSourceAsync(true);
        _sourceEdit.Click += async (_, _) => await EditSelectedSourceAsync();
        // These toolbar ids are the same strings used in the context menus below, so renaming an
        // action means changing every place that passes it.
        _sourceWeb.Click += async (_, _) => await RunPlatformAsync("sources.webpage_montage", requiresProject: true);
        _sourceCapture.Click += async (_, _) => await RunPlatformAsync("sources.capture", requiresProject: true);
        _sourceCheck.Click += async (_, _) => await RunPlatformAsync("sources.check_availability", requiresProject: true);
        _sourceScout.Click += async (_, _) => await RunPlatformAsync("sources.scout_analysis", requiresProject: true, showResult: true);
        _sourceRequired.Click += async (_, _) => await DownloadRequiredFootageAsync();
        _sourceDownload.Click += async (_, _) => await RunPlatformAsync("sources.download_all", requiresProject: true);
        _timelineWatch.Click += async (_, _) => await RunPlatformAsync("timeline.watch_full", requiresProject: true);
        _timelineLive.Click += async (_, _) => await RunLiveTimelinePreviewAsync();
        _timelineBrowserReview.Click += async (_, _) => await RunPlatformAsync("timeline.browser_review", requiresProject: true, showResult: true);
        _timelineAudio.Click += async (_, _) => await OpenProjectAudioAsync();
        _timelineNarration.Click += async (_, _) => await RunPlatformAsync("workflow.edit_narration", requiresProject: true);
        // Many actions depend on the current selection, so any selection change in either grid
        // recomputes which actions are enabled.
        _sources.SelectionChanged += (_, _) => RefreshActionAvailability();
        _timeline.SelectionChanged += (_, _) => RefreshActionAvailability();
        // Each row's Background is bound to the RowBackground property of its data item, so the
        // item decides the row colour. Binding in LoadingRow applies this again whenever a row is
        // loaded or reused.
        _timeline.LoadingRow += (_, e) => e.Row.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new Avalonia.Data.Binding("RowBackground"));
        _sources.DoubleTapped += async (_, _) => await EditSelectedSourceAsync();
        _timeline.DoubleTapped += TimelineDoubleTapped;
        // Delete removes the selected sources but keeps their media files (false). F2 opens the
        // editor. The two checks are independent, but a key event matches at most one of them.
        _sources.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                await RemoveSelectedSourcesAsync(false);
            }

            if (e.Key == Key.F2)
            {
                e.Handled = true;
                await EditSelectedSourceAsync();
            }
        };
        // Delete in the timeline goes through RemoveSelectedTimelineAsync, the same method the
        // timeline menu's remove item uses.
        _timeline.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                await RemoveSelectedTimelineAsync();
            }
        };

        // KeyDown bubbles up to the window, and this handler ignores events that are already
        // handled. Keys that the log, sources or timeline handlers mark as handled therefore never
        // reach the hotkey lookup.
        KeyDown += async (_, e) => await TryInvokeAssignedHotkeyAsync(e);
    }

    /// <summary>
    /// Each entry pairs a label with a Task-returning callback. The copy items pass a label string
    /// that describes what was copied.
    /// </summary>
    private ContextMenu BuildDiagnosticsContextMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(Item("Copy Selected Diagnostics", CopySelectedDiagnosticsAsync));
        menu.Items.Add(Item("Copy Visible Diagnostics", () => CopyDiagnosticsAsync(_diagnosticRows, "visible diagnostics")));
        menu.Items.Add(Item("Copy All Diagnostics", () => CopyDiagnosticsAsync(_visibleDiagnostics, "all diagnostics")));
        menu.Items.Add(Sep());
        // The flag picks the scope of the export: true exports the visible rows and false exports
        // all rows, matching the labels.
        menu.Items.Add(Item("Export Visible Diagnostics…", () => ExportDiagnosticsAsync(true)));
        menu.Items.Add(Item("Export All Diagnostics…", () => ExportDiagnosticsAsync(false)));
        menu.Items.Add(Sep());
        menu.Items.Add(Item("Open Referenced File Location", OpenReferencedDiagnosticPathAsync));
        return menu;
    }

    /// <summary>
    /// In this menu, items that act on the selection pass true as the second argument to
    /// RunSelectedPlatformAsync. Timeline-menu items pass false, so the flag follows the grid the
    /// menu belongs to.
    /// </summary>
    private ContextMenu BuildSourcesContextMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(Menu("Add / Create Source",
            Item("Add Source from URL…", () => AddSourceAsync(false)),
            Item("Add Local Video / Image…", () => AddSourceAsync(true)),
            Item("Webpage Images / Art Montage…", () => RunPlatformAsync("sources.webpage_montage", requiresProject: true)),
            Item("Capture Screen / Window / Region…", () => RunPlatformAsync("sources.capture", requiresProject: true))));
        menu.Items.Add(Menu("Selected Source",
            Item("Edit / Replace Source…", EditSelectedSourceAsync),
            Item("Build Montage from Selected Webpage URL…", () => RunSelectedPlatformAsync("sources.webpage_montage_selected", true)),
            Item("Create Scene Analysis for Selected Source(s)…", CreateSceneAnalysisForSelectedAsync),
            Sep(),
            Item("View Selected Source in Browser", () => RunSelectedPlatformAsync("sources.open_browser", true)),
            Item("Watch Downloaded Source", () => RunSelectedPlatformAsync("sources.watch", true)),
            Item("Download Required Footage for Selected Source(s)…", DownloadRequiredFootageForSelectedAsync),
            Item("Download Selected Full Source", () => RunSelectedPlatformAsync("sources.download_selected", true)),
            Item("Open Media File Location", () => RunSelectedPlatformAsync("sources.open_location", true)),
            Sep(),
            Item("Remove from Project (Keep Media File)", () => RemoveSelectedSourcesAsync(false)),
            Item("Remove from Project + Delete Media File…", () => RemoveSelectedSourcesAsync(true))));
        // Project-level items reuse the toolbar action ids, so the toolbar and the menu run the
        // same commands.
        menu.Items.Add(Menu("Project Actions",
            Item("Scout Sources for Analysis", () => RunPlatformAsync("sources.scout_analysis", requiresProject: true, showResult: true)),
            Item("Create Scene Analysis for Timeline Sources…", CreateSceneAnalysisForTimelineAsync),
            Item("Create Scene Analysis for All Registered Sources…", CreateSceneAnalysisForAllRegisteredAsync),
            Item("Download Required Footage…", DownloadRequiredFootageAsync),
            Item("Download Full Sources", () => RunPlatformAsync("sources.download_all", requiresProject: true)),
            Item("Check Source Availability…", () => RunPlatformAsync("sources.check_availability", requiresProject: true)),
            Item("Preflight (Technical)", () => RunPlatformAsync("workflow.preflight", requiresProject: true, showResult: true)),
            Item("Build Preview", () => RunPlatformAsync("build.preview", requiresProject: true))));
        return menu;
    }

    /// <summary>
    /// The timeline menu is grouped into nested submenus. Items that act on the selected rows call
    /// RunSelectedPlatformAsync with false.
    /// </summary>
    private ContextMenu BuildTimelineContextMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(Menu("Preview / Watch",
            Item("Watch Full Video / Follow Timeline", () => RunPlatformAsync("timeline.watch_full", requiresProject: true)),
            Item("Live Cut Preview (No Render)", RunLiveTimelinePreviewAsync),
            Item("Open Browser Review", () => RunPlatformAsync("timeline.browser_review", requiresProject: true, showResult: true)),
            Item("Watch Source from This Time", () => RunSelectedPlatformAsync("timeline.watch_source", false))));
        menu.Items.Add(Menu("Source / Asset",
            Item("Edit Source / Asset…", EditSelectedTimelineSourceOrAssetAsync),
            Item("Replace Selected with First Selected Source (continuous)…", ReplaceSelectedWithFirstSourceAsync),
            Item("Edit Source Choices…", EditSelectedTimelineChoicesAsync),
            Item("Preview / Choose Ranked Alternative…", () => RunSelectedPlatformAsync("timeline.source_alternatives", false)),
            Item("Open Source File Location", () => RunSelectedPlatformAsync("timeline.open_source_location", false))));
        menu.Items.Add(Menu("Edit",
            Item("Change Type…", EditSelectedTimelineTypeAsync),
            Item("Edit Source Time / Duration / Speed…", EditSelectedTimelineTimingAsync),
            Item("Edit Text Overlay…", EditSelectedOverlayAsync),
            Item("Batch Edit Overlay Appearance…", BatchEditSelectedOverlaysAsync),
            Item("Edit Transition…", EditSelectedTransitionAsync),
            Menu("Portrait Framing",
                Item("Center (50%)", () => SetPortraitFocusAsync(0.5)),
                Item("Left (0%)", () => SetPortraitFocusAsync(0.0)),
                Item("Right (100%)", () => SetPortraitFocusAsync(1.0)),
                Item("Custom Focus X…", SetCustomPortraitFocusAsync)),
            Sep(),
            Item("Remove Selected Clip(s) from Timeline…", RemoveSelectedTimelineAsync)));
        menu.Items.Add(Menu("Quality",
            Item("AI Upscale Selected Clip(s)…", AiUpscaleSelectedTimelineClipsAsync),
            Item("AI Rescue Selected Below-Minimum / Review Clip(s)…", () => AiUpscaleSelectedQualityReviewClipsAsync()),
            Item("Regenerate Selected AI-Upgraded Clip(s)…", () => AiUpscaleSelectedQualityReviewClipsAsync(regenerateAi: true)),
            Item("Use Existing AI-Upgraded Version(s)…", UseExistingQualityAiForSelectedAsync),
            Item("Use Existing AI-Upgraded Versions for All Review Clips…", UseExistingQualityAiForAllAsync),
            Sep(),
            Item("Approve Selected Below Minimum…", ApproveSelectedQualityReviewClipsAsync),
            Item("Reopen Selected Quality Review…", ReopenSelectedQualityReviewAsync),
            Item("Return Selected to Original Source Range…", ReturnSelectedQualityReviewClipsToOriginalAsync)));
        menu.Items.Add(Menu("Audio",
            Menu("Source Audio",
                Item("Use Project Default", () => SetTimelineAudioModeAsync("project")),
                Item("On", () => SetTimelineAudioModeAsync("on")),
                Item("Off", () => SetTimelineAudioModeAsync("off"))),
            Menu("Background Music (BGM)",
                Item("Auto — duck when source audio is On", () => SetTimelineMusicModeAsync("auto")),
                Item("Normal", () => SetTimelineMusicModeAsync("normal")),
                Item("Ducked", () => SetTimelineMusicModeAsync("duck")),
                Item("Muted", () => SetTimelineMusicModeAsync("mute"))),
            Item("Add BGM Section for Selected Range…", AddBgmSectionAsync),
            Item("Manage BGM Sections…", () => RunPlatformAsync("timeline.music_sections", requiresProject: true)),
            Item("Project Audio & Subtitles…", OpenProjectAudioAsync)));
        menu.Items.Add(Menu("Project",
            Item("Preflight (Technical)", () => RunPlatformAsync("workflow.preflight", requiresProject: true, showResult: true)),
            Item("Strict Visual QA / Visual Contracts…", ToggleStrictVisualQaAsync),
            Item("Build Preview", () => RunPlatformAsync("build.preview", requiresProject: true))));
        return menu;
    }

    /// <summary>
    /// The gates run in order: transfer check, unsaved-changes check, name prompt, folder picker.
    /// Cancelling any of them returns before anything is written to disk.
    /// </summary>
    private async Task NewProjectAsync()
    {
        if (!SourceTransferAllowsProjectSwitch("create a new project"))
        {
            return;
        }

        if (!await ConfirmDiscardDirtyAsync())
        {
            return;
        }

        var name = await new TextPromptWindow("New WELTETEC Project", "Project name:", "Untitled Video").ShowDialog<string?>(this);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var parents = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose parent folder for the new project", AllowMultiple = false });
        var parent = parents.FirstOrDefault();
        if (parent is null)
        {
            return;
        }

        // The folder name and the file name both come from SafeId on the same name, each with its
        // own second argument.
        var folderName = UiProjectHelpers.SafeId(name, "video_project");
        var root = System.IO.Path.Combine(parent.Path.LocalPath, folderName);
        // CreateDirectory does nothing for folders that already exist, so choosing an existing
        // folder name reuses it instead of failing.
        System.IO.Directory.CreateDirectory(root);
        foreach (var expected in new[] { "Sources", "Assets", System.IO.Path.Combine("Assets", "Narration"), "Output" })
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, expected));
        }

        ProjectWorkspaceStorage.Ensure(root);
        var path = System.IO.Path.Combine(root, UiProjectHelpers.SafeId(name, "project") + ".ftproject");
        // An existing project file is never overwritten. The folders created above stay in place,
        // and the user is asked to pick another name or folder.
        if (File.Exists(path))
        {
            _status.Text = "A project with that name already exists in the chosen folder.";
            await ShowReportAsync("New WELTETEC Project", "A project file already exists at " + path + ". Choose another name or folder.");
            return;
        }
        // The session stores the trimmed name, while SafeId above was given the untrimmed name.
        _session.NewProject(name.Trim());
        // Saving before Touch means the recent list records a file that already exists on disk.
        _session.Save(path);
        _recent.Touch(path, _session.Project?.ProjectName);
        _status.Text = "New project created.";
        await RefreshAsync();
    }

    private async Task OpenProjectAsync()
    {
        if (!SourceTransferAllowsProjectSwitch("open another project"))
        {
            return;
        }

        // Both .ftproject and .fcproject files can be picked.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open WELTETEC project",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("WELTETEC projects") { Patterns = new[] { "*.ftproject", "*.fcproject" } } }
        });
        var file = files.FirstOrDefault();
        if (file is null)
        {
            return;
        }

        // An already-open project is handled by its own window; only a project
        // that is not open elsewhere reaches the unsaved-changes gate below.
        if (await TryActivateExistingProjectAsync(file.Path.LocalPath))
        {
            return;
        }

        if (!await ConfirmDiscardDirtyAsync())
        {
            return;
        }

        await OpenProjectPathAsync(file.Path.LocalPath);
    }

    /// <summary>
    /// Handles a binding raised by the external chat side. The request is ignored if a sync is
    /// already running, the path is blank or the file is missing. The in-flight flag is cleared in
    /// finally, including after errors.
    /// </summary>
    private async Task ApplyChatProjectBindingAsync(WelleTro.Application.PlatformProjectBindingEventArgs binding)
    {
        if (_chatProjectSyncInFlight || string.IsNullOrWhiteSpace(binding.ProjectPath) || !File.Exists(binding.ProjectPath))
        {
            return;
        }

        _chatProjectSyncInFlight = true;
        try
        {
            // Paths are compared after GetFullPath and without case, so a relative and an absolute
            // path to the same file, or the same path in different case, count as the same
            // project. With no current file path this is false.
            var sameProject = !string.IsNullOrWhiteSpace(_session.FilePath) && string.Equals(Path.GetFullPath(_session.FilePath!), Path.GetFullPath(binding.ProjectPath), StringComparison.OrdinalIgnoreCase);
            // While a transfer runs, only a reload of the same project is allowed, because
            // switching projects would detach the running transfer.
            if (_sourceTransferBusy && !sameProject)
            {
                AppendLog("WARNING: ChatGPT selected another project while source transfer is active; visible project switch was deferred to avoid detaching the running transfer.");
                return;
            }

            // Unsaved edits block the reload entirely. Nothing here retries it later, so the
            // change waits for a later binding.
            if (_session.IsDirty)
            {
                AppendLog("WARNING: ChatGPT/MCP changed project state while this window has unsaved local edits; automatic reload was deferred to protect those edits.");
                return;
            }

            // Highlights from an earlier sync are cleared first, so they never carry over even
            // when no new diff is computed.
            _mcpTimelineChanges.Clear();
            // The changes are computed from a separate load of the disk file, made before
            // _session.Open replaces the old in-memory project. Only render-ready recipes are
            // compared.
            if (sameProject && binding.ContentChanged && _session.Project is { } oldProjectForChanges)
            {
                var disk = ProjectDocument.Load(binding.ProjectPath);
                if (disk.Kind == ProjectRecipeKind.RenderReady && disk.RenderProject is { } newProjectForChanges)
                {
                    foreach (var change in DescribeMcpTimelineChanges(oldProjectForChanges, newProjectForChanges))
                    {
                        // The indexer is used instead of Add, so a repeated key overwrites the
                        // earlier value instead of throwing.
                        _mcpTimelineChanges[change.Key] = change.Value;
                    }
                }
            }
            _session.Open(binding.ProjectPath);
            _recent.Touch(binding.ProjectPath, _session.Project?.ProjectName);
            // A changed path gets the "loaded" message; otherwise the message says whether any
            // timeline rows were highlighted.
            _status.Text = binding.ProjectPathChanged
                ? "ChatGPT project loaded in this window."
                : _mcpTimelineChanges.Count > 0
                    ? $"Project refreshed after ChatGPT changes — {_mcpTimelineChanges.Count} Timeline row(s) highlighted."
                    : "Project refreshed after ChatGPT changes.";
            AppendLog((binding.ProjectPathChanged ? "ChatGPT project loaded: " : "ChatGPT project refreshed: ") + binding.ProjectPath);
            if (_mcpTimelineChanges.Count > 0)
            {
                // At most 12 changes are listed. For example, 15 changes log 12 entries followed
                // by "…and 3 more."
                AppendLog("[ChatGPT] Timeline fields changed: " + string.Join("; ", _mcpTimelineChanges.Take(12).Select(x => x.Key + " [" + x.Value + "]")) +
                          (_mcpTimelineChanges.Count > 12 ? $"; …and {_mcpTimelineChanges.Count - 12} more." : string.Empty));
            }
        }
        catch (Exception ex)
        {
            // Errors are both logged and shown. The finally block still clears the flag, so later
            // bindings are processed.
            AppendLog($"ERROR: Could not synchronize the visible WELTETEC project with ChatGPT: {ex.Message}");
            await ShowReportAsync("ChatGPT Project Sync", ex.Message);
        }
        finally
        {
            _chatProjectSyncInFlight = false;
        }
    }
}
