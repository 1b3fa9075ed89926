/*
 * Handles the main window's source-list commands, its tools menu and its housekeeping actions. A
 * download resolves a derived clip to its parent source and runs against the workspace captured at
 * the start, so a project switch during the await is reported as a background result. Removing
 * sources writes a backup, saves the project file, deletes only media under the workspace root,
 * then clears per-source state and reloads the UI. Tool windows either open as modal dialogs or
 * pass through ShowModelessTool. Their ProjectChanged events use BeginInvoke to queue
 * LoadProjectUi and a preview refresh on this form's thread.
 */
using System.Diagnostics;
using System.Text.Json;
using WelleTro;

namespace WelleTro;

public sealed partial class MainForm : ProfessionalForm
{
    /// <summary>
    /// Downloads the full parent source behind the selected row. When watchAfter is set and a
    /// downloaded file exists afterwards, the file opens in the shell's default application.
    /// </summary>
    private async Task DownloadSelectedSourceAsync(CancellationToken ct, bool watchAfter)
    {
        string? sourceId = GetSelectedSourceId() ?? throw new InvalidOperationException("Select a source first.");
        Workspace ws = RequireWorkspace();
        FcProject project = ProjectDocument.Load(ws.ProjectFile).ToDownloadProject();
        // When the resolved id differs from the selected one, ignoring case, the selection was a
        // derived clip, and the log line names the parent that will actually be fetched.
        string fullSourceId = DownloadService.ResolveFullSourceId(project, sourceId);
        if (!string.Equals(fullSourceId, sourceId, StringComparison.OrdinalIgnoreCase))
        {
            Log($"Download Selected Full Source: derived clip '{sourceId}' maps to parent source '{fullSourceId}'.");
        }

        DownloadService? downloader = new(ws, _tools, Log);
        // The project path is captured before the await, so the progress callback and the
        // completion check below both refer to the project that started the download rather than
        // to whatever the project box holds by then.
        string downloadProjectFile = ws.ProjectFile;
        try
        {
            await downloader.DownloadOneAsync(
                project,
                fullSourceId,
                ct,
                progress => UpdateSourceDownloadProgress(downloadProjectFile, progress));
        }
        catch (UnsupportedWebpageSourceException ex)
        {
            // A webpage source can't be downloaded as media. The user is offered the image montage
            // tool instead, which replaces the selected source while keeping its existing id.
            _status.Text = $"'{sourceId}' is a webpage source — Art Montage can turn its images into local video.";
            if (MessageBox.Show(
                    this,
                    $"{ex.Message}\r\n\r\nOpen Webpage Images / Art Montage now and replace this source while keeping its existing source ID?",
                    "WelleTro",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information) == DialogResult.Yes && IsHandleCreated && !IsDisposed)
            {
                // BeginInvoke defers opening the montage until this handler has returned. The
                // handle and disposal checks guard it, because BeginInvoke needs a live window
                // handle.
                BeginInvoke(new Action(async () => await OpenWebpageImageMontageAsync(replaceSelected: true)));
            }
            // The download was abandoned, so nothing is reloaded and no file is opened.
            return;
        }
        // A blank or missing result here only means the watch step at the end is skipped.
        string? downloaded = downloader.FindDownloadedSource(fullSourceId);
        // The UI is reloaded only if the user is still on the project that started the download.
        // Otherwise the media stays in the other project's workspace and only the status line and
        // log report it.
        if (IsCurrentProjectFile(downloadProjectFile))
        {
            LoadProjectUi();
            _status.Text = $"Downloaded full source '{fullSourceId}'.";
        }
        else
        {
            _status.Text = $"Background download complete for {Path.GetFileNameWithoutExtension(downloadProjectFile)}.";
            Log($"✓ Background source download finished for {downloadProjectFile}. Media stayed in that project's workspace.");
        }
        if (watchAfter && !string.IsNullOrWhiteSpace(downloaded) && File.Exists(downloaded))
        {
            Process.Start(new ProcessStartInfo(downloaded) { UseShellExecute = true });
            Log("Downloaded and opened source: " + Path.GetFileName(downloaded));
        }
    }

    /// <summary>
    /// Appends only the enabled candidates, as one group, with a separator in front when the
    /// collection already holds items. For example, candidates A (enabled) and B (disabled) added
    /// to an empty menu produce just A. A later group with one enabled item then gets a separator
    /// first. A group with no enabled items adds nothing, not even a separator.
    /// </summary>
    private static void AddEnabledMenuGroup(ToolStripItemCollection target, params ToolStripMenuItem[] candidates)
    {
        ToolStripItem[] items = candidates
            .Where(x => x.Enabled)
            .Cast<ToolStripItem>()
            .ToArray();
        if (items.Length == 0)
        {
            return;
        }

        if (target.Count > 0)
        {
            target.Add(new ToolStripSeparator());
        }
        target.AddRange(items);
    }

    private static bool IsLikelyWebpageForImageMontage(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }
        string host = u.Host.ToLowerInvariant();
        if (host.Contains("youtube.com") || host == "youtu.be" || host.Contains("vimeo.com") || host.Contains("twitch.tv"))
        {
            return false;
        }
        // AbsolutePath excludes the query string, so a parameter such as ?format=mp4 does not
        // count as a media extension; only the path's own ending is tested.
        string ext = Path.GetExtension(u.AbsolutePath).ToLowerInvariant();
        if (ext is ".mp4" or ".mkv" or ".mov" or ".webm" or ".avi" or ".m4v" or ".jpg" or ".jpeg" or ".png" or ".webp" or ".gif")
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// True when at least one selected source has a downloaded file that exists and lies under the
    /// workspace root. Any exception, including having no open workspace, yields false instead of
    /// surfacing an error.
    /// </summary>
    private bool CanDeleteAnySelectedSourceProjectFile()
    {
        try
        {
            Workspace ws = RequireWorkspace();
            return GetSelectedSourceIds()
                .Select(GetSourceDownloadedPath)
                .Any(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path) && IsPathInside(path, ws.Root));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The keyboard path asks one three-way question up front: Yes removes the sources and deletes
    /// project-owned media, No removes them only, and Cancel does nothing. It then passes
    /// confirmationAlreadyGiven so the removal method skips its own yes/no dialog. An empty
    /// selection returns silently, whereas the removal method throws in that case.
    /// </summary>
    private void PromptRemoveSelectedSourcesFromKeyboard()
    {
        try
        {
            List<string> selectedIds = GetSelectedSourceIds();
            if (selectedIds.Count == 0)
            {
                return;
            }

            Workspace ws = RequireWorkspace();
            // Only existing files under the workspace root count. For example, three selected
            // sources, one downloaded into the workspace, one linked to a file elsewhere and one
            // not downloaded, give a count of 1.
            int ownedMediaCount = selectedIds
                .Select(GetSourceDownloadedPath)
                .Count(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path) && IsPathInside(path, ws.Root));

            string plural = selectedIds.Count == 1 ? "" : "s";
            string message =
                $"Remove {selectedIds.Count} selected source{plural} from this project?\r\n\r\n" +
                "YES  — Remove from project AND delete project-owned media files.\r\n" +
                "NO   — Remove from project only; keep all media files.\r\n" +
                "CANCEL — Do nothing.\r\n\r\n" +
                $"Project-owned media files eligible for deletion: {ownedMediaCount}.\r\n" +
                "Externally linked files are never deleted by WELTETEC.";

            // Button2 (No) is the default, so pressing Enter removes the sources but never deletes
            // media.
            DialogResult answer = MessageBox.Show(
                this,
                message,
                "Remove selected sources",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2);
            if (answer == DialogResult.Cancel)
            {
                return;
            }
            RemoveSelectedSourcesFromProject(answer == DialogResult.Yes, confirmationAlreadyGiven: true);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Steps run in a fixed order: confirm, back up, save the project, delete files, clear state,
    /// reload. The project is saved before any deletion, so a failed delete leaves only stray files
    /// on disk and never a project that still lists removed sources.
    /// </summary>
    private void RemoveSelectedSourcesFromProject(bool deleteProjectFiles, bool confirmationAlreadyGiven = false)
    {
        try
        {
            List<string> selectedIds = GetSelectedSourceIds();
            if (selectedIds.Count == 0)
            {
                throw new InvalidOperationException("Select one or more sources first.");
            }

            // This set is case-insensitive and drives every membership test below, so ids that
            // differ only in letter case are treated as the same source.
            HashSet<string> selected = new(selectedIds, StringComparer.OrdinalIgnoreCase);
            Workspace ws = RequireWorkspace();
            ProjectDocument document = ProjectDocument.Load(ws.ProjectFile);
            FcProject currentProject = document.ToDownloadProject();
            // Selected ids that aren't in the project file are ignored here. The method fails only
            // when none of them match.
            List<FcSource> sources = currentProject.Sources.Where(x => selected.Contains(x.Id)).ToList();
            if (sources.Count == 0)
            {
                throw new InvalidOperationException("None of the selected rows are present in the current project.");
            }

            int timelineReferences = 0;
            int alternativeReferences = 0;
            // A render-ready project references sources both as a timeline item's main source and
            // in per-item alternative lists. The semantic branch counts only the item's Source
            // string, so its alternative count stays zero.
            if (document.Kind == ProjectRecipeKind.RenderReady)
            {
                timelineReferences = document.RenderProject.Timeline.Count(x =>
                    !string.IsNullOrWhiteSpace(x.SourceId) && selected.Contains(x.SourceId));
                alternativeReferences = document.RenderProject.Timeline
                    .Sum(x => x.SourceAlternatives.Count(a => selected.Contains(a.SourceId)));
            }
            else
            {
                timelineReferences = document.SemanticProject.Timeline.Count(x =>
                    !string.IsNullOrWhiteSpace(x.Source) && selected.Contains(x.Source));
            }

            // Maps each matched source id to its downloaded path, which may be blank when the
            // source was never downloaded.
            Dictionary<string, string?> localPaths = sources.ToDictionary(
                source => source.Id,
                source => GetSourceDownloadedPath(source.Id),
                StringComparer.OrdinalIgnoreCase);
            // Existing files are split by location. Files under the workspace root are owned and
            // may be deleted; files outside it are external and are only counted for the warning.
            // Blank or missing paths fall into neither list.
            List<KeyValuePair<string, string>> ownedMedia = localPaths
                .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value) && File.Exists(kvp.Value!) && IsPathInside(kvp.Value!, ws.Root))
                .Select(kvp => new KeyValuePair<string, string>(kvp.Key, kvp.Value!))
                .ToList();
            List<KeyValuePair<string, string>> externalMedia = localPaths
                .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value) && File.Exists(kvp.Value!) && !IsPathInside(kvp.Value!, ws.Root))
                .Select(kvp => new KeyValuePair<string, string>(kvp.Key, kvp.Value!))
                .ToList();

            // The full confirmation is built only when the caller hasn't already asked. Its icon
            // becomes a warning when timeline items still depend on the sources.
            if (!confirmationAlreadyGiven)
            {
                List<string> lines = new()
                {
                    sources.Count == 1
                        ? $"Remove source '{sources[0].Title}' ({sources[0].Id}) from this project?"
                        : $"Remove {sources.Count} selected sources from this project?",
                    "",
                    deleteProjectFiles
                        ? $"WELTETEC will also delete {ownedMedia.Count} project-owned media file(s). Externally linked media will be kept."
                        : "All media files will be kept on disk."
                };
                if (timelineReferences > 0)
                {
                    lines.Add("");
                    lines.Add($"WARNING: {timelineReferences} timeline item(s) still use the selected source(s). Those items will fail Preflight until you choose replacements.");
                }
                if (alternativeReferences > 0)
                {
                    lines.Add($"{alternativeReferences} source-alternative reference(s) will be removed automatically.");
                }
                if (deleteProjectFiles && externalMedia.Count > 0)
                {
                    lines.Add($"{externalMedia.Count} externally linked media file(s) are protected and will NOT be deleted.");
                }
                DialogResult confirm = MessageBox.Show(
                    this,
                    string.Join(Environment.NewLine, lines),
                    sources.Count == 1 ? "Remove source from project" : "Remove selected sources",
                    MessageBoxButtons.YesNo,
                    timelineReferences > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                if (confirm != DialogResult.Yes)
                {
                    return;
                }
            }
            else if (timelineReferences > 0)
            {
                // Even after the keyboard prompt, a second confirmation appears when timeline
                // items still use the sources, because the three-way prompt didn't mention them.
                DialogResult orphanConfirm = MessageBox.Show(
                    this,
                    $"{timelineReferences} timeline item(s) still use the selected source(s).\r\n\r\nRemove them anyway? The affected timeline items will fail Preflight until you choose replacement sources.",
                    "Sources still used by timeline",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (orphanConfirm != DialogResult.Yes)
                {
                    return;
                }
            }

            // The backup is taken before the project file is rewritten. For one source it is named
            // "remove_" plus the file-safe form of its id; for several it is named, for example,
            // "remove_3_sources".
            string backup = CreateSourceManagementBackup(ws, sources.Count == 1 ? "remove_" + FcHash.SafeFileName(sources[0].Id) : $"remove_{sources.Count}_sources");

            if (document.Kind == ProjectRecipeKind.RenderReady)
            {
                FcProject p = document.RenderProject;
                // Sources and any alternatives pointing at them are removed. Timeline items whose
                // main source is removed stay in place and are left to fail Preflight, as the
                // dialogs warn.
                p.Sources.RemoveAll(x => selected.Contains(x.Id));
                foreach (FcTimelineItem job in p.Timeline)
                {
                    job.SourceAlternatives.RemoveAll(x => selected.Contains(x.SourceId));
                }
                FcJson.Save(ws.ProjectFile, p);
            }
            else
            {
                SemanticFcProject p = document.SemanticProject;
                // For semantic projects only the source list changes; timeline items keep their
                // Source references.
                p.Sources.RemoveAll(x => selected.Contains(x.Id));
                FcJson.Save(ws.ProjectFile, p);
            }

            // Failures are collected per source. A failed delete neither stops the remaining
            // deletions nor undoes the removal already saved.
            List<string> deleteErrors = new();
            if (deleteProjectFiles)
            {
                foreach ((string sourceId, string path) in ownedMedia)
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                        {
                            File.Delete(path);
                        }
                        // Remove the .info.json sidecar stored alongside the media.
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            // The sidecar is named after the source id and sits in the media's
                            // folder. It is deleted even if the media file had already gone.
                            string sidecar = Path.Combine(Path.GetDirectoryName(path)!, sourceId + ".info.json");
                            if (File.Exists(sidecar))
                            {
                                File.Delete(sidecar);
                            }
                        }
                        Log($"Deleted project-owned source media for '{sourceId}': {path}");
                    }
                    catch (Exception ex)
                    {
                        deleteErrors.Add($"{sourceId}: {ex.Message}");
                        Log($"WARNING: Source '{sourceId}' was removed from the project, but its media file could not be deleted: {ex.Message}");
                    }
                }
            }

            // Per-source state is cleared for every selected id, not only for those found in the
            // project file.
            FcProjectState state = ws.LoadState();
            foreach (string sourceId in selectedIds)
            {
                state.Sources.Remove(sourceId);
            }
            ws.SaveState(state);
            McpBridgeRuntime.SetCurrentProject(ws.ProjectFile);
            LoadProjectUi();

            if (deleteErrors.Count > 0)
            {
                MessageBox.Show(
                    this,
                    "The selected sources were removed from the project, but some media files could not be deleted and were left on disk:\r\n\r\n" +
                    string.Join("\r\n", deleteErrors),
                    "WelleTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            // The reported count is owned files minus failures. For example, 4 owned files with 1
            // failure report 3 deleted.
            Log(deleteProjectFiles
                ? $"Removed {sources.Count} source(s) from project; deleted {ownedMedia.Count - deleteErrors.Count} project-owned media file(s). Backup: {backup}"
                : $"Removed {sources.Count} source(s) from project; media kept on disk. Backup: {backup}");
            _status.Text = timelineReferences > 0
                ? $"Removed {sources.Count} source(s). {timelineReferences} timeline item(s) still need replacement sources."
                : $"Removed {sources.Count} source(s) from project.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void OpenSelectedSourceLocation()
    {
        try
        {
            string? path = GetSelectedDownloadedSourcePath();
            if (string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show(this, "This source has not been downloaded yet.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Explorer's /select, switch opens the folder with the file highlighted. The path is
            // quoted so spaces in it don't split the argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// A project path only fills the project box. A revision file is applied automatically only
    /// when its folder holds exactly one project; with none or several, the user is told to open
    /// the base project first. Any other existing file is ignored.
    /// </summary>
    private void HandleStartupFile()
    {
        if (string.IsNullOrWhiteSpace(_startupFile) || !File.Exists(_startupFile))
        {
            return;
        }
        if (ProjectFileTypes.IsProjectPath(_startupFile))
        {
            _projectFile.Text = Path.GetFullPath(_startupFile);
            return;
        }
        if (ProjectFileTypes.IsRevisionPath(_startupFile))
        {
            string? dir = Path.GetDirectoryName(_startupFile);
            // Only the revision's own folder is searched, not its subfolders.
            string[] projects = ProjectFileTypes
                .EnumerateProjects(dir, SearchOption.TopDirectoryOnly)
                .ToArray();
            if (projects.Length == 1)
            {
                _projectFile.Text = projects[0];
                ApplyRevision(_startupFile);
                return;
            }
            MessageBox.Show(
                this,
                "This is an WELTETEC revision file. Open the base .ftproject (or legacy .fcproject) first, then apply the revision.\n\nTip: if the revision and exactly one project are in the same folder, double-clicking the revision will apply it automatically.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Registers the file associations for the running executable and reports how many stale
    /// entries were removed. The plural ending uses "entry" only for a count of exactly 1, so 0
    /// reads "entries".
    /// </summary>
    private void AssociateFileTypes()
    {
        try
        {
            // This repairs old installer entries and stale portable half-registrations. It is
            // safe to run repeatedly: Windows may still preserve an existing UserChoice by design.
            FileAssociationRepairResult cleanup = FileAssociationService.RegisterCurrentExecutable();
            _status.Text = "WELTETEC project/revision file associations repaired for this executable.";
            Log($"Repaired per-user WELTETEC file associations. Removed {cleanup.OpenWithEntriesRemoved} stale Open With entries and {cleanup.MuiCacheEntriesRemoved} stale shell-name cache entries.");
            MessageBox.Show(
                this,
                "Done. Windows now has one stable 'WelleTro' registration for .ftproject/.ftrevision and the legacy .fcproject/.fcrevision formats.\n\n" +
                $"Cleaned {cleanup.OpenWithEntriesRemoved} stale Open With entr{(cleanup.OpenWithEntriesRemoved == 1 ? "y" : "ies")} and {cleanup.MuiCacheEntriesRemoved} stale shell cache entr{(cleanup.MuiCacheEntriesRemoved == 1 ? "y" : "ies")} from older portable builds.\n\n" +
                "If Windows still asks which app to use, choose WelleTro once. Windows may preserve an existing UserChoice by design, but the duplicate WELTETEC entries should no longer accumulate.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void ShowModelessTool(Form form)
    {
        // In external tool host mode the tool gets its own taskbar button and an unowned window,
        // with its title tagged with the parent project's name. Otherwise Show(this) makes it an
        // owned window that stays above this form and minimizes with it.
        if (_externalToolHostMode)
        {
            string parentProjectName = "";
            try
            {
                // The parent project name is best effort: a missing file or any load failure
                // leaves it blank, and the tag then omits it.
                string parentProjectFile = _projectFile.Text.Trim();
                if (File.Exists(parentProjectFile))
                {
                    ProjectDocument doc = ProjectDocument.Load(parentProjectFile);
                    parentProjectName = doc.Kind == ProjectRecipeKind.RenderReady
                        ? doc.RenderProject.ProjectName
                        : doc.SemanticProject.Name;
                }
            }
            catch
            {
                // The tool can still operate on its own workspace. Keep the
                // fallback title deliberately generic if the parent project is busy.
            }

            // A form with a blank caption falls back to "WELTETEC Tool", so the tag still has a base
            // title to attach to.
            string baseTitle = string.IsNullOrWhiteSpace(form.Text)
                ? "WELTETEC Tool"
                : form.Text;
            // For example, a form titled Narration with the parent project Trip becomes "Narration
            // — Trip" followed by the tool tag.
            form.Text = string.IsNullOrWhiteSpace(parentProjectName)
                ? baseTitle + " [WELTETEC Tool]"
                : baseTitle + " — " + parentProjectName + " [WELTETEC Tool]";
            form.ShowInTaskbar = true;
            form.Show();
            form.Activate();
            return;
        }

        form.Show(this);
    }

    private void OpenNarrationStudio()
    {
        try
        {
            // The workspace is optional here, so the studio can open without a project. The
            // ProjectChanged handler then does nothing when no workspace was available.
            Workspace? ws = File.Exists(_projectFile.Text.Trim()) ? RequireWorkspace() : null;
            NarrationStudioForm form = new(ws, Log);
            form.ProjectChanged += () =>
            {
                if (IsDisposed || ws is null)
                {
                    return;
                }
                // BeginInvoke queues the reload on this form's UI thread, whichever thread raised
                // ProjectChanged.
                BeginInvoke(new Action(() =>
                {
                    LoadProjectUi();
                    RefreshLiveTimelinePreviewAfterEdit();
                }));
            };
            ShowModelessTool(form);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void OpenSubtitleJoin()
    {
        try
        {
            // Tool status is refreshed before the dialog receives _tools. The using block disposes
            // the modal form after ShowDialog returns, since closing a modal dialog doesn't
            // dispose it.
            RefreshToolStatus();
            using StandaloneSubtitleJoinForm form = new(_tools);
            form.ShowDialog(this);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void OpenLosslessJoin()
    {
        try
        {
            RefreshToolStatus();
            using LosslessJoinForm form = new(_tools);
            form.ShowDialog(this);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// For a render-ready project the mixer receives the narration, music and music volume.
    /// Narration is first assembled with saveProject set, so the project file may be rewritten, and
    /// then materialized to a file path. A semantic project, or no project, opens the mixer with
    /// nulls.
    /// </summary>
    private async Task OpenAudioMixerAsync()
    {
        try
        {
            string? narration = null;
            string? music = null;
            double? musicVolume = null;
            string projectFilePath = _projectFile.Text.Trim();
            if (File.Exists(projectFilePath))
            {
                Workspace ws = RequireWorkspace();
                ProjectDocument document = ProjectDocument.Load(ws.ProjectFile);
                if (document.Kind == ProjectRecipeKind.RenderReady)
                {
                    FcProject project = document.RenderProject;
                    await new NarrationAssemblyService(ws, _tools, Log)
                        .EnsureBuiltAsync(project, saveProject: true, CancellationToken.None);
                    if (!string.IsNullOrWhiteSpace(project.Narration))
                    {
                        narration = await new NarrationEditService(ws, _tools, Log)
                            .MaterializeAsync(project, CancellationToken.None);
                    }
                    if (!string.IsNullOrWhiteSpace(project.Music))
                    {
                        music = ws.Resolve(project.Music);
                    }
                    musicVolume = project.MusicVolume;
                }
            }

            // Without a project file there is no state path, so the mixer has no workspace
            // location for its saved settings.
            string? audioMixerStatePath = File.Exists(projectFilePath)
                ? Path.Combine(RequireWorkspace().InternalDir, "audio-mixer-state.json")
                : null;
            using AudioMixForm form = new(narration, music, musicVolume, audioMixerStatePath);
            form.ShowDialog(this);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void OpenMusicSections()
    {
        try
        {
            // RequireWorkspace throws when no project is open, and the catch shows that as an
            // error instead of opening the form.
            MusicSectionsForm form = new(RequireWorkspace(), Log);
            form.ProjectChanged += () =>
            {
                if (IsDisposed)
                {
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    LoadProjectUi();
                    RefreshLiveTimelinePreviewAfterEdit();
                }));
            };
            ShowModelessTool(form);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Adds a music section spanning the selected clips. The span runs from the earliest start to
    /// the latest end, with negative durations clamped to zero and the length clamped to at least
    /// 0.1 s. For example, clips at 2 s (duration 3) and 10 s (duration 4) give start 2, end 14 and
    /// length 12. A single zero-length clip at 5 s gives length 0.1.
    /// </summary>
    private void AddMusicSectionForSelectedTimelineRange()
    {
        try
        {
            (Workspace ws, _, List<FcTimelineItem> selectedItems) = GetSelectedTimelineSegmentsInfo()
                ?? throw new InvalidOperationException("Select one or more Timeline clips first.");
            double start = selectedItems.Min(x => x.TimelineStart);
            double end = selectedItems.Max(x => x.TimelineStart + Math.Max(0.0, x.Duration));
            // The UI is reloaded only when AddForRange reports that a section was actually added.
            if (MusicSectionsForm.AddForRange(this, ws, Log, start, Math.Max(0.1, end - start)))
            {
                _status.Text = $"Added a BGM section for {start:0.###}-{end:0.###}s.";
                LoadProjectUi();
                RefreshLiveTimelinePreviewAfterEdit();
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void OpenProjectAudio()
    {
        try
        {
            ProjectAudioForm form = new(RequireWorkspace(), _tools, Log);
            form.ProjectChanged += () =>
            {
                if (IsDisposed)
                {
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    LoadProjectUi();
                    RefreshLiveTimelinePreviewAfterEdit();
                }));
            };
            ShowModelessTool(form);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void CreateDesktopShortcut()
    {
        try
        {
            // The returned value is the shortcut's path, which is shown in the log and in the
            // dialog.
            string shortcut = DesktopShortcutService.CreateOrReplace(null);
            _status.Text = "Desktop shortcut created.";
            Log($"Desktop shortcut created: {shortcut}");
            MessageBox.Show(
                this,
                "Desktop shortcut created or replaced.\n\n" + shortcut + "\n\nThe shortcut explicitly uses the WelleTro icon shipped beside the EXE.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void OpenLicenseForm()
    {
        try
        {
            LicenseForm form = new();
            ShowModelessTool(form);
        }
        catch (Exception ex)
        {
            // Failures are also written to the crash log before the usual error dialog.
            CrashLogService.Write("Open licence form", ex);
            ShowError(ex);
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            UseWaitCursor = true;
            // The wait cursor stays on for the whole check and is cleared in finally, even on
            // failure. The default token means the check can't be cancelled from here.
            WeltetecUpdateCheckResult result = await WeltetecUpdateManager.CheckAsync(default);
            if (result.UpdateAvailable)
            {
                DialogResult choice = MessageBox.Show(
                    this,
                    result.Message + "\n\nOpen the installer download now?",
                    "WelleTro",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                if (choice == DialogResult.Yes)
                {
                    WeltetecUpdateManager.OpenExternalLink(result.DownloadUrl);
                }
                return;
            }
            MessageBox.Show(
                this,
                result.Message,
                "WelleTro",
                MessageBoxButtons.OK,
                result.Configured ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // Failures go to the crash log and show a generic notice instead of ShowError, since
            // the project is unaffected.
            CrashLogService.Write("Check for updates", ex);
            MessageBox.Show(this, "WELTETEC could not check for updates. Your project is unchanged; please try again later.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void CreateSupportReport()
    {
        try
        {
            string path = SupportReportService.Create();
            MessageBox.Show(
                this,
                "A privacy-safe support report was created. It contains app/Windows/tool availability and aggregate diagnostics only — never projects, media, file paths, credentials, licence data, browser data or log contents.\n\n" + path,
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            CrashLogService.Write("Create support report", ex);
            // The exception message is appended so a failed write can be diagnosed from the dialog
            // alone.
            MessageBox.Show(this, "WELTETEC could not create a support report. Please check that your Documents folder is writable.\n\n" + ex.Message, "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpenChatGptIntegration()
    {
        // Only one integration window is kept. An open one is raised and focused instead of
        // creating another, and the field is cleared on FormClosed so the next call builds a fresh
        // one.
        if (_chatGptIntegrationForm is not null && !_chatGptIntegrationForm.IsDisposed)
        {
            _chatGptIntegrationForm.BringToFront();
            _chatGptIntegrationForm.Activate();
            return;
        }

        ChatGptIntegrationForm form = new(_mcpBridge, _tunnelClient, _integrationSettings, Log);
        _chatGptIntegrationForm = form;
        form.FormClosed += (_, _) => _chatGptIntegrationForm = null;
        ShowModelessTool(form);
    }
}
