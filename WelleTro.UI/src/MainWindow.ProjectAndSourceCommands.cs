/*
 * Runs the main window's project and source commands. These cover opening a project (first trying
 * to hand it to a process that already owns it), saving with timestamped backups, save-as with
 * folder setup, applying revision files, maintaining the source list, and bulk edits to timeline
 * rows and overlays. Most commands first pass a source-transfer guard, then change the shared
 * _session.Project in place, call _session.MarkDirty, and finish through PersistAndRefreshAsync or
 * RefreshAsync. Failures are shown through ShowReportAsync or the status text rather than thrown.
 * A static helper compares two project snapshots and labels what changed on each timeline item,
 * keyed by item Id.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using WelleTro.Application;
using WelleTro.UI;

namespace WelleTro.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds a map from item Id to a comma-separated list of change labels, such as "Duration,
    /// Speed". An item whose Id is absent from the before snapshot is labelled "Added". Unchanged
    /// items get no entry, and items present only in before are not reported. Ids in before must be
    /// unique under case-insensitive comparison, or ToDictionary throws.
    /// </summary>
    private static Dictionary<string, string> DescribeMcpTimelineChanges(FcProject before, FcProject after)
    {
        var changes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var oldById = before.Timeline.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var item in after.Timeline)
        {
            if (!oldById.TryGetValue(item.Id, out var old))
            {
                changes[item.Id] = "Added";
                continue;
            }
            var parts = new List<string>();
            // Numeric fields use a 0.0005 tolerance, so 1.0 against 1.0004 counts as equal, while
            // 1.0 against 1.001 adds the label.
            if (Math.Abs(old.TimelineStart - item.TimelineStart) > 0.0005) parts.Add("Timeline start");
            if (Math.Abs(old.Duration - item.Duration) > 0.0005) parts.Add("Duration");
            // A change to type, source, asset or panel layout collapses into one label. The
            // wording depends on whether the new item is a panel.
            if (!string.Equals(old.Type, item.Type, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(old.SourceId, item.SourceId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(old.Asset, item.Asset, StringComparison.OrdinalIgnoreCase)
                || StableMcpJson(old.PanelLayout) != StableMcpJson(item.PanelLayout))
                parts.Add(item.Type.Equals("panel", StringComparison.OrdinalIgnoreCase) ? "Panel videos / source ranges" : "Video / source");
            if (Math.Abs(old.SourceStart - item.SourceStart) > 0.0005) parts.Add("Source start");
            if (Math.Abs(old.Speed - item.Speed) > 0.0005) parts.Add("Speed");
            // Fit mode and horizontal portrait focus share the single "Framing" label.
            if (!string.Equals(old.Fit, item.Fit, StringComparison.OrdinalIgnoreCase) || Math.Abs(old.PortraitFocusX - item.PortraitFocusX) > 0.0005) parts.Add("Framing");
            if (StableMcpJson(old.Overlay) != StableMcpJson(item.Overlay)) parts.Add("Overlay");
            if (!string.Equals(old.SourceAudioMode, item.SourceAudioMode, StringComparison.OrdinalIgnoreCase) || !string.Equals(old.MusicMode, item.MusicMode, StringComparison.OrdinalIgnoreCase)) parts.Add("Audio");
            if (!string.Equals(old.Transition, item.Transition, StringComparison.OrdinalIgnoreCase) || Math.Abs(old.TransitionDuration - item.TransitionDuration) > 0.0005) parts.Add("Transition");
            // Name and Text compare case-sensitively, so a capitalisation edit counts as a change,
            // while Background ignores case.
            if (!string.Equals(old.Name, item.Name, StringComparison.Ordinal) || !string.Equals(old.Text, item.Text, StringComparison.Ordinal) || !string.Equals(old.Background, item.Background, StringComparison.OrdinalIgnoreCase)) parts.Add("Visual / text");
            if (parts.Count > 0) changes[item.Id] = string.Join(", ", parts.Distinct());
        }
        return changes;
    }

    /// <summary>
    /// Serializing with the shared project options lets nested objects such as overlays and panel
    /// layouts be compared by value as JSON strings. Two nulls both produce the same text.
    /// </summary>
    private static string StableMcpJson<T>(T value) => System.Text.Json.JsonSerializer.Serialize(value, FcJson.Options);

    /// <summary>
    /// Returns true when the caller should stop: either this window already has the file open, or
    /// the platform reports another process activated it. Any exception is swallowed and yields
    /// false, so the caller opens the file here.
    /// </summary>
    private async Task<bool> TryActivateExistingProjectAsync(string path)
    {
        try
        {
            // Both sides go through GetFullPath and compare case-insensitively, so a relative path
            // and an absolute path to the same file match.
            var full = Path.GetFullPath(path);
            if (!string.IsNullOrWhiteSpace(_session.FilePath)
                && string.Equals(Path.GetFullPath(_session.FilePath), full, StringComparison.OrdinalIgnoreCase))
            {
                _status.Text = "This project is already open in this WELTETEC window.";
                Activate();
                return true;
            }

            // Same-device routing principle: a local .ftproject path may already be
            // owned by another WELTETEC process. Opening it again here would create two
            // writers for the same project file and can clobber newer editor state.
            var result = await _platform.ExecuteAsync(new PlatformCommandRequest(
                "project.activate_existing", full), CancellationToken.None);
            // Only an explicit "activated" = "true" in the result data counts. A successful
            // command without that flag still returns false and the file opens locally.
            if (result.Success
                && result.Data is not null
                && result.Data.TryGetValue("activated", out var activated)
                && string.Equals(activated, "true", StringComparison.OrdinalIgnoreCase))
            {
                _status.Text = result.Message;
                return true;
            }
        }
        catch
        {
            // Existing-window discovery is a convenience. If it is unavailable or
            // stale, fall through to opening the file normally.
        }
        return false;
    }

    /// <summary>
    /// Passing checkExistingWindow as false skips the routing check and always loads the file into
    /// this window.
    /// </summary>
    private async Task OpenProjectPathAsync(string path, bool checkExistingWindow = true)
    {
        if (!SourceTransferAllowsProjectSwitch("open another project")) return;
        if (checkExistingWindow && await TryActivateExistingProjectAsync(path)) return;
        try
        {
            // Change labels from the previous project are cleared first, so they cannot attach to
            // items in the new project that reuse the same Ids.
            _mcpTimelineChanges.Clear();
            _session.Open(path);
            // The recent list is updated only after Open succeeds; if Open throws, the catch
            // reports the error and the list is left alone.
            _recent.Touch(path, _session.Project?.ProjectName);
            _status.Text = "Project opened.";
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            await ShowReportAsync("Could not open project", ex.ToString());
        }
    }

    /// <summary>
    /// With no project loaded this does nothing. An unsaved project with no path is routed to Save
    /// As, and a clean project only gets a status message.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_session.Project is null)
            return;

        if (_session.FilePath is null)
        {
            await SaveAsAsync();
            return;
        }

        if (!_session.IsDirty)
        {
            _status.Text = "No unsaved project changes.";
            return;
        }

        try
        {
            // The backup copies the file still on disk, so it holds the previous saved state. If
            // the backup throws, the save itself is skipped and the error is reported.
            CreateManualSaveBackup(_session.FilePath);
            _session.Save();
            _recent.Touch(_session.FilePath, _session.Project?.ProjectName);
            _status.Text = "Project saved.";
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            await ShowReportAsync("Save failed", ex.ToString());
        }
    }

    /// <summary>
    /// Copies the current project file into a "backups" folder under the workspace directory
    /// returned by ProjectWorkspaceStorage.Ensure, then prunes older copies. It does nothing when
    /// the path is blank, the file does not exist yet, or no directory can be derived.
    /// </summary>
    private static void CreateManualSaveBackup(string? projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || !File.Exists(projectPath))
            return;
        var projectFull = Path.GetFullPath(projectPath);
        var projectDir = Path.GetDirectoryName(projectFull);
        if (string.IsNullOrWhiteSpace(projectDir))
            return;
        var backupDir = Path.Combine(ProjectWorkspaceStorage.Ensure(projectDir), "backups");
        Directory.CreateDirectory(backupDir);
        var ext = Path.GetExtension(projectPath);
        var baseName = Path.GetFileNameWithoutExtension(projectPath);
        // The name carries a local timestamp down to milliseconds. With overwrite false, a second
        // backup in the same millisecond would throw instead of replacing the first.
        var destination = Path.Combine(backupDir, $"{baseName}_BEFORE_MANUAL_SAVE_{DateTime.Now:yyyyMMdd_HHmmssfff}{ext}");
        File.Copy(projectPath, destination, overwrite: false);
        // The pattern matches only this project's manual-save backups. They are sorted newest
        // first by write time and all but 30 are deleted; for example, 32 files means the 2 oldest
        // go.
        foreach (var old in Directory.EnumerateFiles(backupDir, baseName + "_BEFORE_MANUAL_SAVE_*" + ext)
                                     .Select(x => new FileInfo(x))
                                     .OrderByDescending(x => x.LastWriteTimeUtc)
                                     .Skip(30))
        {
            // A failed delete is ignored. The file still matches the pattern and is tried again on
            // the next save.
            try { old.Delete(); } catch { }
        }
    }

    private async Task SaveAsAsync()
    {
        if (!SourceTransferAllowsProjectSwitch("save the active project under a different path")) return;
        if (_session.Project is null)
            return;

        // The picker offers the current .ftproject type and the legacy .fcproject type, defaulting
        // to ftproject.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save WELTETEC project",
            SuggestedFileName = ProjectFileTypes.PreferredProjectFileName(_session.Project.ProjectName),
            DefaultExtension = "ftproject",
            FileTypeChoices =
            [
                new FilePickerFileType("WELTETEC project")
                {
                    Patterns = ["*.ftproject"]
                },
                new FilePickerFileType("Legacy WELTETEC project")
                {
                    Patterns = ["*.fcproject"]
                }
            ]
        });
        // A cancelled picker returns null and leaves the session untouched.
        if (file is null)
            return;

        try
        {
            _session.Save(file.Path.LocalPath);
            // The folder is taken from _session.FilePath as read after the save, not from the
            // picker result.
            var dir = Path.GetDirectoryName(_session.FilePath)!;
            // The standard subfolders are created beside the saved file; CreateDirectory does
            // nothing for folders that already exist.
            foreach (var folder in new[] { "Sources", "Assets", Path.Combine("Assets", "Narration"), "Output" })
                Directory.CreateDirectory(Path.Combine(dir, folder));
            ProjectWorkspaceStorage.Ensure(dir);
            _recent.Touch(_session.FilePath, _session.Project?.ProjectName);
            _status.Text = "Project saved.";
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            await ShowReportAsync("Save failed", ex.ToString());
        }
    }

    /// <summary>
    /// A revision needs a base project that has been saved to disk. The file chosen is passed by
    /// path to the platform command, which performs the merge.
    /// </summary>
    private async Task ApplyRevisionAsync()
    {
        if (!SourceTransferAllowsSourceDefinitionChange("apply a revision")) return;
        if (_session.Project is null || string.IsNullOrWhiteSpace(_session.FilePath))
        {
            await ShowReportAsync("Apply Revision", "Open the base project first.");
            return;
        }
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Apply WELTETEC revision",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("WELTETEC revisions") { Patterns = ["*.ftrevision", "*.fcrevision"] }]
        });
        var file = files.FirstOrDefault();
        if (file is null) return;
        await RunPlatformAsync("project.apply_revision", requiresProject: true, arguments: new Dictionary<string, string> { ["revision"] = file.Path.LocalPath });
    }

    /// <summary>
    /// Applies a revision file supplied at startup at most once. The field is cleared before any
    /// await, so a repeat call finds it empty.
    /// </summary>
    private async Task HandleStartupRevisionAsync()
    {
        if (string.IsNullOrWhiteSpace(_startupRevision) || !File.Exists(_startupRevision)) return;
        var revision = _startupRevision;
        _startupRevision = null;
        // With no project open, only the revision's own folder is searched, not subfolders.
        // Exactly one project file opens automatically; zero or several leave the choice to the
        // user.
        if (_session.Project is null)
        {
            var owners = ProjectFileTypes.EnumerateProjects(Path.GetDirectoryName(revision)!, SearchOption.TopDirectoryOnly).ToArray();
            if (owners.Length == 1)
                await OpenProjectPathAsync(owners[0]);
            else
            {
                await ShowReportAsync("WELTETEC Revision", "Open the base .ftproject (or legacy .fcproject), then choose Project → Apply Revision.");
                return;
            }
        }
        await RunPlatformAsync("project.apply_revision", requiresProject: true, arguments: new Dictionary<string, string> { ["revision"] = revision });
    }


    /// <summary>
    /// When localOnly is set, the user picks a file first and the dialog opens prefilled from it:
    /// the Id and title come from the file name, and both height fields are set to 1080. Otherwise
    /// the dialog opens with no draft.
    /// </summary>
    private async Task AddSourceAsync(bool localOnly)
    {
        if (!SourceTransferAllowsSourceDefinitionChange("add a source")) return;
        if (_session.Project is null)
        {
            await ShowReportAsync("Add Source", "Open or create a project first.");
            return;
        }
        FcSource? draft = null;
        if (localOnly)
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Add local media",
                AllowMultiple = false
            });
            var file0 = files.FirstOrDefault();
            if (file0 is null)
                return;

            var title = Path.GetFileNameWithoutExtension(file0.Path.LocalPath);
            draft = new FcSource
            {
                Id = UniqueSourceId(UiProjectHelpers.SafeId(title, "source")),
                Title = title,
                LocalFile = file0.Path.LocalPath,
                PreferredHeight = 1080,
                MinHeight = 1080
            };
        }

        var edit = await new SourceEditWindow(draft).ShowDialog<SourceEditResult?>(this);
        // A null dialog result means the user cancelled, and nothing is added.
        if (edit is null) return;
        // The Id goes through UniqueSourceId again because the user may have typed an Id in the
        // dialog that is already taken.
        var newId = UniqueSourceId(edit.Id);
        _session.Project.Sources.Add(new FcSource
        {
            Id = newId,
            Title = edit.Title,
            Url = edit.Url,
            LocalFile = edit.LocalFile,
            Credit = edit.Credit,
            CreditUrl = edit.CreditUrl,
            PreferredHeight = edit.PreferredHeight,
            MinHeight = edit.MinHeight,
            Notes = edit.Notes
        });
        _session.MarkDirty();
        await PersistAndRefreshAsync("Source added.");
    }

    private async Task EditSelectedSourceAsync()
    {
        if (!SourceTransferAllowsSourceDefinitionChange("edit a source")) return;
        var row = SelectedSource();
        if (row is null || _session.Project is null) return;
        // The selected grid row is matched back to the project source by Id, ignoring case. A row
        // with no matching source is ignored.
        var source = _session.Project.Sources.FirstOrDefault(x => string.Equals(x.Id, row.Id, StringComparison.OrdinalIgnoreCase));
        if (source is null) return;
        await EditSourceAsync(source);
    }

    /// <summary>
    /// Returns true only when an edit was applied and persisted; a cancel or an Id clash returns
    /// false.
    /// </summary>
    private async Task<bool> EditSourceAsync(FcSource source)
    {
        if (_session.Project is null) return false;
        var edit = await new SourceEditWindow(source).ShowDialog<SourceEditResult?>(this);
        if (edit is null) return false;
        var oldId = source.Id;
        var newId = edit.Id.Trim();
        // A new Id is rejected if another source already uses it. A change that only alters case
        // passes, because the comparison ignores case.
        if (!string.Equals(oldId, newId, StringComparison.OrdinalIgnoreCase) && _session.Project.Sources.Any(x => string.Equals(x.Id, newId, StringComparison.OrdinalIgnoreCase)))
        {
            await ShowReportAsync("Source ID already exists", $"A source with ID '{newId}' already exists.");
            return false;
        }
        source.Id = newId;
        source.Title = edit.Title;
        source.Url = edit.Url;
        source.LocalFile = edit.LocalFile;
        source.Credit = edit.Credit;
        source.CreditUrl = edit.CreditUrl;
        source.PreferredHeight = edit.PreferredHeight;
        source.MinHeight = edit.MinHeight;
        source.Notes = edit.Notes;
        // After a real rename, every timeline row that pointed at the old Id is repointed at the
        // new one, so the rows keep their footage. A case-only rename skips this step, and the
        // rows still match case-insensitively.
        if (!string.Equals(oldId, newId, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var item in _session.Project.Timeline.Where(x => string.Equals(x.SourceId, oldId, StringComparison.OrdinalIgnoreCase)))
                item.SourceId = newId;
        }
        _session.MarkDirty();
        await PersistAndRefreshAsync("Source updated.");
        return true;
    }

    private async Task RemoveSelectedSourcesAsync(bool deleteFiles)
    {
        if (!SourceTransferAllowsSourceDefinitionChange("remove a source")) return;
        if (_session.Project is null) return;
        var rows = _sources.SelectedItems?.OfType<SourceRow>().ToList() ?? [];
        if (rows.Count == 0) return;
        var ids = rows.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Referencing timeline rows are only counted for the warning text; their SourceId values
        // are not changed by the removal.
        var timelineRefs = _session.Project.Timeline.Where(x => x.SourceId is not null && ids.Contains(x.SourceId)).Select(x => x.Id).ToList();
        var confirmMessage = $"Remove {rows.Count} source(s) from the project?"
            + (timelineRefs.Count > 0 ? $"\n\nWarning: {timelineRefs.Count} timeline item(s) currently reference these sources." : "")
            + (deleteFiles ? "\n\nDownloaded/local media files will also be deleted where possible." : "");
        if (!await ConfirmAsync("Remove Sources", confirmMessage)) return;
        if (deleteFiles)
        {
            foreach (var row in rows)
            {
                // Files are deleted one by one using the path shown on each grid row. A failure is
                // logged and the loop continues with the remaining rows.
                try { if (!string.IsNullOrWhiteSpace(row.LocalFile) && File.Exists(row.LocalFile)) File.Delete(row.LocalFile); }
                catch (Exception ex) { AppendLog("Could not delete media: " + ex.Message); }
            }
        }
        _session.Project.Sources.RemoveAll(x => ids.Contains(x.Id));
        _session.MarkDirty();
        await PersistAndRefreshAsync("Source(s) removed.");
    }

    private async Task ReplaceSelectedWithFirstSourceAsync()
    {
        if (_session.Project is null) return;
        // Rows are sorted by timeline start, then by Id, so the first row and the chaining order
        // do not depend on the selection order.
        var selected = SelectedTimelineItems().OrderBy(x => x.TimelineStart).ThenBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToList();
        if (selected.Count < 2)
        {
            _status.Text = "Select at least two Timeline video rows first.";
            return;
        }
        if (selected.Any(x => !x.Type.Equals("video", StringComparison.OrdinalIgnoreCase)))
        {
            await ShowReportAsync("Replace Selected Source", "All selected Timeline rows must be video clips.");
            return;
        }
        // The earliest row supplies both the source and the starting source time for every
        // selected row.
        var first = selected[0];
        if (string.IsNullOrWhiteSpace(first.SourceId))
        {
            await ShowReportAsync("Replace Selected Source", "The first selected Timeline row does not have a video source.");
            return;
        }
        var sourceTitle = _session.Project.Sources.FirstOrDefault(x => string.Equals(x.Id, first.SourceId, StringComparison.OrdinalIgnoreCase))?.Title ?? first.SourceId;

        // The first row's SourceStart is the exact continuity point. Later rows keep
        // their own durations and playback speeds, while SourceStart advances by the
        // actual footage consumed by the previous row.
        var continuousSourceStart = first.SourceStart;
        // This first pass only computes how far into the source the chain will reach, for the
        // warning; nothing is changed before the user confirms. For example, a start of 10 with
        // rows of duration 4 at speed 1 and duration 2 at speed 2 consumes 4 + 4, reaching 18.
        var usedSourceEnd = continuousSourceStart;
        foreach (var item in selected)
        {
            // A speed of zero or less counts as 1, and a negative duration counts as 0, so a bad
            // row cannot move the chain backwards.
            var speed = item.Speed <= 0 ? 1.0 : item.Speed;
            usedSourceEnd += Math.Max(0, item.Duration) * speed;
        }
        var sourceLengthWarning = "";
        // The warning appears only when the source's runtime length is known (greater than 0) and
        // the chain overruns it by more than 0.01.
        if (_runtime.Sources.TryGetValue(first.SourceId, out var sourceRuntime)
            && sourceRuntime.DurationSeconds > 0
            && usedSourceEnd > sourceRuntime.DurationSeconds + 0.01)
        {
            sourceLengthWarning = $"\n\nThe selected source is currently only {sourceRuntime.DurationSeconds:0.###}s long, but the continuous selection would need source time through {usedSourceEnd:0.###}s. " +
                "You can still apply this, but Technical Preflight will require you to extend/download more of that source.";
        }

        if (!await ConfirmAsync("Replace Selected with First Source",
                $"Use '{sourceTitle}' for all {selected.Count} selected rows?\n\n" +
                "The first selected row keeps its current source start. Later selected rows continue consecutively from it while keeping their own Timeline duration and playback speed." +
                sourceLengthWarning))
            return;

        continuousSourceStart = first.SourceStart;
        // Each row starts where the previous row's footage ended. In the example above, the second
        // row gets SourceStart 14.
        foreach (var item in selected)
        {
            item.SourceId = first.SourceId;
            item.SourceStart = continuousSourceStart;
            item.SourceChoiceRank = null;
            var speed = item.Speed <= 0 ? 1.0 : item.Speed;
            continuousSourceStart += Math.Max(0, item.Duration) * speed;
        }
        _session.MarkDirty();
        await PersistAndRefreshAsync($"Replaced {selected.Count} selected Timeline rows with continuous footage from '{sourceTitle}'.");
    }

    private async Task EditSelectedTimelineTimingAsync()
    {
        var item = SelectedTimelineItem();
        if (item is null || _session.Project is null) return;
        var window = new TimelineTimingWindow(item);
        var result = await window.ShowDialog<TimelineTimingResult?>(this);
        if (result is null) return;
        var oldStart = item.TimelineStart;
        // The ripple shift is measured from the item's old end, so moving or resizing it moves
        // everything after it by the same amount.
        var oldEnd = item.TimelineStart + item.Duration;
        item.TimelineStart = result.TimelineStart;
        item.SourceStart = result.SourceStart;
        item.Duration = result.Duration;
        item.Speed = result.Speed;
        // For example, an item at 10 with duration 5 (ending at 15) changed to duration 7 gives a
        // delta of 2, and every later row moves 2 later.
        var delta = item.TimelineStart + item.Duration - oldEnd;
        // The ripple applies only when the ripple box is checked and the end actually moved by
        // more than 0.0005.
        if (_ripple.IsChecked == true && Math.Abs(delta) > 0.0005)
        {
            // Only rows starting after the item's old start are shifted. Each result is clamped at
            // 0 so a negative delta cannot push a row before the timeline start.
            foreach (var later in _session.Project.Timeline.Where(x => !ReferenceEquals(x, item) && x.TimelineStart > oldStart).OrderBy(x => x.TimelineStart))
                later.TimelineStart = Math.Max(0, later.TimelineStart + delta);
        }
        _session.MarkDirty();
        await PersistAndRefreshAsync(_ripple.IsChecked == true ? "Timeline timing updated with ripple." : "Timeline timing updated.");
    }



    private async Task EditSelectedOverlayAsync()
    {
        var item = SelectedTimelineItem();
        if (item is null) return;
        // The dialog receives a callback that opens the text-overlay help through the platform
        // command.
        var result = await new OverlayEditWindow(item, () => RunPlatformAsync("help.timeline_text_overlay")).ShowDialog<OverlayEditResult?>(this);
        if (result is null || result.Action == OverlayEditAction.Cancel) return;
        // The Remove action clears the overlay to null. Any other non-cancel action stores the
        // overlay returned by the dialog.
        item.Overlay = result.Action == OverlayEditAction.Remove ? null : result.Overlay;
        _session.MarkDirty();
        await PersistAndRefreshAsync(item.Overlay is null ? "Overlay removed." : "Overlay updated.");
    }

    private async Task BatchEditSelectedOverlaysAsync()
    {
        var selected = SelectedTimelineItems();
        if (selected.Count < 2)
        {
            await ShowReportAsync("Batch Edit Overlay Appearance", "Select at least two Timeline rows first. Only rows that already have text overlays are changed.");
            return;
        }
        // Only rows whose overlay has non-blank text are batch targets; other selected rows are
        // skipped.
        var targets = selected.Where(item => item.Overlay is not null && !string.IsNullOrWhiteSpace(item.Overlay.Text)).ToList();
        if (targets.Count < 2)
        {
            await ShowReportAsync("Batch Edit Overlay Appearance", $"Only {targets.Count} of the {selected.Count} selected Timeline rows currently has an overlay. Select at least two rows with overlays.");
            return;
        }
        // The editor is seeded from the focused row's overlay when that row has one, otherwise
        // from the first target.
        var existingForEditor = SelectedTimelineItem()?.Overlay ?? targets[0].Overlay;
        var editor = new OverlayBatchEditWindow(targets.Count, existingForEditor);
        var edit = await editor.ShowDialog<OverlayBatchEditResult?>(this);
        if (edit is null) return;
        // If no apply flag is set, nothing changes and the project is not marked dirty.
        if (!(edit.ApplyPosition || edit.ApplyStyle || edit.ApplyPalette || edit.ApplyFontSize || edit.ApplyTextSizePercent || edit.ApplyPanelWidth || edit.ApplyPanelHeight || edit.ApplyPanelAngle || edit.ApplyPanelOpacity || edit.ApplyTextX || edit.ApplyTextY))
        {
            _status.Text = "No overlay appearance properties were selected to apply.";
            return;
        }

        // Only flagged properties are copied; every other overlay property keeps its per-row
        // value. The filter above guarantees each target has an overlay.
        foreach (var item in targets)
        {
            var overlay = item.Overlay!;
            if (edit.ApplyPosition) overlay.Position = edit.Position;
            if (edit.ApplyStyle) overlay.Style = edit.Style;
            if (edit.ApplyPalette) overlay.Palette = edit.Palette;
            if (edit.ApplyFontSize) overlay.FontSize = edit.FontSize;
            if (edit.ApplyTextSizePercent) overlay.TextSizePercent = edit.TextSizePercent;
            if (edit.ApplyPanelWidth) overlay.PanelWidthPercent = edit.PanelWidthPercent;
            if (edit.ApplyPanelHeight) overlay.PanelHeightPercent = edit.PanelHeightPercent;
            if (edit.ApplyPanelAngle) overlay.PanelAngleDegrees = edit.PanelAngleDegrees;
            if (edit.ApplyPanelOpacity) overlay.PanelOpacityPercent = edit.PanelOpacityPercent;
            if (edit.ApplyTextX) overlay.TextOffsetXPercent = edit.TextOffsetXPercent;
            if (edit.ApplyTextY) overlay.TextOffsetYPercent = edit.TextOffsetYPercent;
        }

        // Selected rows left out of the batch are counted so the status message can report them.
        var skipped = selected.Count - targets.Count;
        _session.MarkDirty();
        await PersistAndRefreshAsync($"Overlay appearance updated on {targets.Count} selected row(s)" + (skipped > 0 ? $"; {skipped} selected row(s) without overlays were left unchanged" : "") + ".");
    }
}
