/*
 * Adds, edits, renames and retargets the sources of the open project, then handles the related
 * grid selection and opening actions. The entry points follow one pattern. They load the workspace
 * and `ProjectDocument`, show a dialog, turn its result into a `SourceEditResult`, and pass it to
 * `CommitSourceEditAsync` (new or same-ID sources) or `CommitExistingSourceEditAsync` (edits of
 * the selected source). Each commit first copies the project file to a backup. It then updates the
 * per-source state dictionary, writes the project file, and saves state. Grid helpers read the
 * selected IDs and turn them into URLs or downloaded file paths for the browser and player
 * actions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleTro;

public sealed partial class MainForm : ProfessionalForm
{
    /// <summary>
    /// Entry point for both "add" and "edit selected". The dialog result is sent to the
    /// rename-aware commit when editing, and to the plain commit when adding. Any exception,
    /// including the "select a source" and "not found" errors thrown here, ends in `ShowError`
    /// rather than escaping the async handler.
    /// </summary>
    private async Task AddOrReplaceSourceAsync(SourceInputKind initialKind, bool replaceSelected)
    {
        try
        {
            var ws = RequireWorkspace();
            var document = ProjectDocument.Load(ws.ProjectFile);
            bool render = document.Kind == ProjectRecipeKind.RenderReady;
            // Local files can only be attached to render-ready recipes, so this is refused before
            // any dialog opens.
            if (initialKind == SourceInputKind.LocalMedia && !render)
            {
                MessageBox.Show(this, "Local video/image attachment is available for render-ready projects. This semantic/director recipe still uses URL-defined sources until it is resolved into render-ready format.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var project = document.ToDownloadProject();
            FcSource? seed = null;
            FcSource? existingStored = null;
            if (replaceSelected)
            {
                string selectedId = GetSelectedSourceId()
                    ?? throw new InvalidOperationException("Select a source to edit first.");
                // The ID match ignores case, so a selected "Intro" finds a stored "intro".
                existingStored = project.Sources.FirstOrDefault(x => string.Equals(x.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"Source '{selectedId}' was not found in the project.");

                seed = existingStored;
                // For a render-ready source with a stored local file, the dialog is seeded with a
                // copy whose `LocalFile` has gone through `ws.Resolve`. The stored path may be
                // relative to the workspace, and the stored object is left untouched.
                if (document.Kind == ProjectRecipeKind.RenderReady && !string.IsNullOrWhiteSpace(existingStored.LocalFile))
                {
                    seed = new FcSource
                    {
                        Id = existingStored.Id,
                        Title = existingStored.Title,
                        Url = existingStored.Url,
                        LocalFile = ws.Resolve(existingStored.LocalFile!),
                        Credit = existingStored.Credit,
                        CreditUrl = existingStored.CreditUrl,
                        PreferredHeight = existingStored.PreferredHeight,
                        MinHeight = existingStored.MinHeight,
                        Notes = existingStored.Notes,
                    };
                    // The input kind is chosen from what the source already holds: a local file
                    // opens the dialog in local-media mode, otherwise a URL opens it in web mode,
                    // and otherwise the caller's kind stays.
                    initialKind = SourceInputKind.LocalMedia;
                }
                else if (!string.IsNullOrWhiteSpace(existingStored.Url))
                {
                    initialKind = SourceInputKind.WebUrl;
                }
            }

            // The existing IDs are passed to the dialog together with the seed.
            using var dialog = new SourceEditForm(initialKind, project.Sources.Select(x => x.Id).ToList(), seed, render);
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is null)
                return;

            SourceEditResult edit = dialog.Result;
            // Replacements go through `RunTaskAsync` with a cancellation token, because they may
            // copy and probe media.
            if (replaceSelected && existingStored is not null)
            {
                await RunTaskAsync(ct => CommitExistingSourceEditAsync(ws, document, existingStored, edit, ct), "Saving source changes…");
                return;
            }

            // Local-media adds also run as a cancellable task, because of the file copy and probe.
            // URL adds only rewrite JSON, so they run inline, and this method reloads the grid
            // itself; `CommitSourceEditAsync` reloads only for local media.
            if (edit.Kind == SourceInputKind.LocalMedia)
            {
                await RunTaskAsync(ct => CommitSourceEditAsync(ws, document, edit, replacing: false, ct), "Adding local media source…");
            }
            else
            {
                await CommitSourceEditAsync(ws, document, edit, replacing: false, CancellationToken.None);
                LoadProjectUi();
                SelectSourceRow(edit.Id);
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Writes a source under the edit's ID. A source with the same ID (ignoring case) is replaced
    /// in place, otherwise the source is appended, so `replacing` only changes the backup name, log
    /// and status wording. The backup is made before anything else. All validation throws happen
    /// before the project file and state are saved, so a thrown error leaves both files unchanged.
    /// </summary>
    private async Task CommitSourceEditAsync(Workspace ws, ProjectDocument document, SourceEditResult edit, bool replacing, CancellationToken ct)
    {
        string backup = CreateSourceManagementBackup(ws, replacing ? "replace_source" : "add_source");
        var state = ws.LoadState();
        // URL is cleared for local media and `LocalFile` starts null. That way a retargeted source
        // never keeps both a web URL and a file.
        var source = new FcSource
        {
            Id = edit.Id,
            Title = edit.Title,
            Url = edit.Kind == SourceInputKind.WebUrl ? edit.Url : "",
            LocalFile = null,
            Credit = edit.Credit,
            CreditUrl = edit.CreditUrl,
            PreferredHeight = edit.PreferredHeight,
            MinHeight = edit.MinHeight,
            Notes = edit.Notes,
        };

        if (edit.Kind == SourceInputKind.LocalMedia)
        {
            if (document.Kind != ProjectRecipeKind.RenderReady)
                throw new InvalidOperationException("Local media sources require a render-ready project.");

            // A file is copied only when asked and only when it lies outside the workspace root.
            // Files already inside the project are referenced where they are.
            string selectedPath = Path.GetFullPath(edit.LocalFile);
            string finalPath = selectedPath;
            if (edit.CopyIntoProject && !IsPathInside(selectedPath, ws.Root))
            {
                Directory.CreateDirectory(ws.SourcesDir);
                string extension = Path.GetExtension(selectedPath);
                // The copy is named from the source ID plus the original base name. For example,
                // ID "intro" and "C:\clips\take.mp4" give `SafeFileName("intro_take")` + ".mp4" in
                // the sources folder.
                string safeBase = FcHash.SafeFileName(edit.Id + "_" + Path.GetFileNameWithoutExtension(selectedPath));
                finalPath = Path.Combine(ws.SourcesDir, safeBase + extension);
                // When the name is taken by another file, a local-time stamp is added, such as
                // "_20240101_120000". `CopyFileAsync` opens its destination with `CreateNew`, so
                // it would throw on an existing file.
                if (File.Exists(finalPath) && !string.Equals(Path.GetFullPath(finalPath), selectedPath, StringComparison.OrdinalIgnoreCase))
                    finalPath = Path.Combine(ws.SourcesDir, safeBase + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + extension);
                await CopyFileAsync(selectedPath, finalPath, ct);
                Log("Copied local source into project: " + Path.GetFileName(finalPath));
            }

            // Paths inside the workspace are stored relative with forward slashes, for example
            // root "C:\ws" and "C:\ws\sources\a.mp4" give "sources/a.mp4". Paths outside the
            // workspace are stored absolute.
            source.LocalFile = IsPathInside(finalPath, ws.Root)
                ? Path.GetRelativePath(ws.Root, finalPath).Replace('\\', '/')
                : Path.GetFullPath(finalPath);

            // The probe is optional. Without `ffprobe`, or when probing throws, the source is
            // still attached and its state holds the default `ProbeInfo` values.
            ProbeInfo probe = new();
            try
            {
                if (_tools.FfprobePath is not null)
                    probe = await new MediaProbeService(_tools, Log).ProbeAsync(finalPath, ct);
            }
            catch (Exception ex)
            {
                Log("WARNING: local source was attached but media metadata could not be probed: " + ex.Message);
            }

            // The state entry for this ID is overwritten, so any earlier download or probe data
            // for the ID is replaced by the new file's.
            state.Sources[source.Id] = new FcSourceState
            {
                LocalFile = source.LocalFile,
                DownloadedUtc = DateTime.UtcNow,
                DurationSeconds = probe.DurationSeconds,
                Width = probe.Width,
                Height = probe.Height,
                Fps = probe.Fps,
                SourceUrl = "",
            };
        }
        else
        {
            // For a URL source, the state entry is dropped, so download or probe data from an
            // earlier target is not reused for the new URL.
            state.Sources.Remove(source.Id);
        }

        if (document.Kind == ProjectRecipeKind.RenderReady)
        {
            var renderProject = document.RenderProject;
            // Replacing at the found index keeps the source's position in the list. Only a new ID
            // is appended at the end.
            int existing = renderProject.Sources.FindIndex(x => string.Equals(x.Id, source.Id, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
                renderProject.Sources[existing] = source;
            else
                renderProject.Sources.Add(source);
            FcJson.Save(ws.ProjectFile, renderProject);
        }
        else
        {
            // Semantic recipes can only hold URL sources. This throw happens before either file is
            // saved.
            if (edit.Kind != SourceInputKind.WebUrl)
                throw new InvalidOperationException("Semantic/director sources currently require a URL.");
            var semanticProject = document.SemanticProject;
            // Semantic sources are always written with type "youtube". Height settings go into a
            // `SemanticQuality` object, and on a replace, fields of the old entry not set here are
            // not carried over.
            var semanticSource = new SemanticSource
            {
                Id = source.Id,
                Type = "youtube",
                Url = source.Url,
                Label = source.Title,
                Quality = new SemanticQuality { PreferredHeight = source.PreferredHeight, MinimumHeight = source.MinHeight },
            };

            int existing = semanticProject.Sources.FindIndex(x => string.Equals(x.Id, semanticSource.Id, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
                semanticProject.Sources[existing] = semanticSource;
            else
                semanticProject.Sources.Add(semanticSource);
            FcJson.Save(ws.ProjectFile, semanticProject);
        }

        // State is saved only after the project file, and `McpBridgeRuntime` is then pointed at
        // the project file.
        ws.SaveState(state);
        McpBridgeRuntime.SetCurrentProject(ws.ProjectFile);
        Log($"{(replacing ? "Replaced/retargeted" : "Added")} source '{source.Id}'. Backup: {backup}");
        _status.Text = edit.Kind == SourceInputKind.LocalMedia
            ? $"{(replacing ? "Replaced" : "Added")} '{source.Id}' with local media."
            : $"{(replacing ? "Retargeted" : "Added")} '{source.Id}' to a web URL.";

        // Only local-media commits reload the grid here. The URL add path and the montage and
        // capture callers reload on their own.
        if (edit.Kind == SourceInputKind.LocalMedia)
        {
            LoadProjectUi();
            SelectSourceRow(source.Id);
        }
    }

    /// <summary>
    /// Saves an edit of an existing source and allows its ID to change. The old entry is always
    /// replaced at its original index. On a rename, every timeline reference to the old ID is
    /// repointed, and state metadata is kept when the media target is unchanged.
    /// </summary>
    private async Task CommitExistingSourceEditAsync(
        Workspace ws,
        ProjectDocument document,
        FcSource original,
        SourceEditResult edit,
        CancellationToken ct)
    {
        string oldId = original.Id;
        string newId = edit.Id;
        // ID change is tested case-sensitively, while the lookups below ignore case. So "intro" to
        // "Intro" counts as a rename, and its timeline references are rewritten to the new
        // spelling.
        bool idChanged = !string.Equals(oldId, newId, StringComparison.Ordinal);
        // On a rename, the backup label includes the sanitized old ID, so the backup shows which
        // source was renamed.
        string backup = CreateSourceManagementBackup(ws, idChanged ? "rename_source_" + FcHash.SafeFileName(oldId) : "edit_source");
        var state = ws.LoadState();

        var source = new FcSource
        {
            Id = newId,
            Title = edit.Title,
            Url = edit.Kind == SourceInputKind.WebUrl ? edit.Url : "",
            LocalFile = null,
            Credit = edit.Credit,
            CreditUrl = edit.CreditUrl,
            PreferredHeight = edit.PreferredHeight,
            MinHeight = edit.MinHeight,
            Notes = edit.Notes,
        };

        bool originalWasLocal = !string.IsNullOrWhiteSpace(original.LocalFile);
        string? originalLocalFull = null;
        if (originalWasLocal)
        {
            // If the stored path cannot be resolved, the error is swallowed and
            // `originalLocalFull` stays null. The local branch then treats the file as new and
            // probes it again.
            try { originalLocalFull = Path.GetFullPath(ws.Resolve(original.LocalFile!)); }
            catch { }
        }

        if (edit.Kind == SourceInputKind.LocalMedia)
        {
            if (document.Kind != ProjectRecipeKind.RenderReady)
                throw new InvalidOperationException("Local media sources require a render-ready project.");

            string selectedPath = Path.GetFullPath(edit.LocalFile);
            string finalPath = selectedPath;
            if (edit.CopyIntoProject && !IsPathInside(selectedPath, ws.Root))
            {
                Directory.CreateDirectory(ws.SourcesDir);
                string extension = Path.GetExtension(selectedPath);
                string safeBase = FcHash.SafeFileName(newId + "_" + Path.GetFileNameWithoutExtension(selectedPath));
                finalPath = Path.Combine(ws.SourcesDir, safeBase + extension);
                if (File.Exists(finalPath) && !string.Equals(Path.GetFullPath(finalPath), selectedPath, StringComparison.OrdinalIgnoreCase))
                    finalPath = Path.Combine(ws.SourcesDir, safeBase + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + extension);
                await CopyFileAsync(selectedPath, finalPath, ct);
                Log("Copied edited local source into project: " + Path.GetFileName(finalPath));
            }

            source.LocalFile = IsPathInside(finalPath, ws.Root)
                ? Path.GetRelativePath(ws.Root, finalPath).Replace('\\', '/')
                : Path.GetFullPath(finalPath);

            // When the edit points at the same file as before (full paths compared ignoring case)
            // and a state entry exists, that entry is moved to the new ID and keeps its probe
            // data. Only the stored path, which may now be relative instead of absolute, is
            // updated.
            if (originalWasLocal && originalLocalFull is not null && string.Equals(originalLocalFull, Path.GetFullPath(finalPath), StringComparison.OrdinalIgnoreCase)
                && state.Sources.TryGetValue(oldId, out var existingState))
            {
                state.Sources.Remove(oldId);
                existingState.LocalFile = source.LocalFile ?? "";
                existingState.SourceUrl = "";
                state.Sources[newId] = existingState;
            }
            else
            {
                // Otherwise the old entry is dropped, along with any entry already under the new
                // ID. The file is then probed fresh, and a probe failure only logs a warning.
                state.Sources.Remove(oldId);
                if (idChanged) state.Sources.Remove(newId);
                ProbeInfo probe = new();
                try { if (_tools.FfprobePath is not null) probe = await new MediaProbeService(_tools, Log).ProbeAsync(finalPath, ct); }
                catch (Exception ex) { Log("WARNING: edited local source was saved but media metadata could not be probed: " + ex.Message); }
                state.Sources[newId] = new FcSourceState
                {
                    LocalFile = source.LocalFile,
                    DownloadedUtc = DateTime.UtcNow,
                    DurationSeconds = probe.DurationSeconds,
                    Width = probe.Width,
                    Height = probe.Height,
                    Fps = probe.Fps,
                    SourceUrl = "",
                };
            }
        }
        else
        {
            // A URL edit keeps the state entry only when the source was not local and the trimmed
            // URL is unchanged apart from case. The entry then moves to the new ID and gets the
            // edited URL spelling.
            if (!originalWasLocal
                && string.Equals(original.Url?.Trim(), edit.Url.Trim(), StringComparison.OrdinalIgnoreCase)
                && state.Sources.TryGetValue(oldId, out var existingState))
            {
                // Preserve discovery/probe metadata for ordinary renames and compatible SourceID changes.
                state.Sources.Remove(oldId);
                existingState.SourceUrl = edit.Url;
                state.Sources[newId] = existingState;
            }
            else
            {
                // A changed URL, or a switch from local file to URL, drops the old entry and any
                // entry under the new ID.
                state.Sources.Remove(oldId);
                if (idChanged) state.Sources.Remove(newId);
            }
        }

        int renamedPrimary = 0;
        int renamedAlternative = 0;
        if (document.Kind == ProjectRecipeKind.RenderReady)
        {
            var renderProject = document.RenderProject;
            // The source is looked up by the old ID, because the edit may have renamed it. If it
            // is missing, the method throws before anything is written.
            int existing = renderProject.Sources.FindIndex(x => string.Equals(x.Id, oldId, StringComparison.OrdinalIgnoreCase));
            if (existing < 0)
                throw new InvalidOperationException($"Source '{oldId}' was not found while saving changes.");
            renderProject.Sources[existing] = source;

            // A rename updates each timeline item's primary `SourceId` and each of its
            // `SourceAlternatives`, counting both kinds for the log. Without this, timeline items
            // would still name the old ID.
            if (idChanged)
            {
                foreach (var item in renderProject.Timeline)
                {
                    if (string.Equals(item.SourceId, oldId, StringComparison.OrdinalIgnoreCase))
                    {
                        item.SourceId = newId;
                        renamedPrimary++;
                    }
                    foreach (var alternative in item.SourceAlternatives)
                    {
                        if (string.Equals(alternative.SourceId, oldId, StringComparison.OrdinalIgnoreCase))
                        {
                            alternative.SourceId = newId;
                            renamedAlternative++;
                        }
                    }
                }
            }
            FcJson.Save(ws.ProjectFile, renderProject);
        }
        else
        {
            if (edit.Kind != SourceInputKind.WebUrl)
                throw new InvalidOperationException("Semantic/director sources currently require a URL.");
            var semanticProject = document.SemanticProject;
            int existing = semanticProject.Sources.FindIndex(x => string.Equals(x.Id, oldId, StringComparison.OrdinalIgnoreCase));
            if (existing < 0)
                throw new InvalidOperationException($"Source '{oldId}' was not found while saving changes.");
            // A new `SemanticSource` is built, but `Type` and `DownloadWindows` are copied from
            // the old entry. Editing in the dialog therefore does not lose those fields.
            var originalSemantic = semanticProject.Sources[existing];
            semanticProject.Sources[existing] = new SemanticSource
            {
                Id = newId,
                Type = originalSemantic.Type,
                Url = edit.Url,
                Label = edit.Title,
                Quality = new SemanticQuality { PreferredHeight = edit.PreferredHeight, MinimumHeight = edit.MinHeight },
                DownloadWindows = originalSemantic.DownloadWindows,
            };
            if (idChanged)
            {
                // Semantic timelines have only a primary `Source` per item, so on this path
                // `renamedAlternative` stays 0.
                foreach (var item in semanticProject.Timeline)
                {
                    if (string.Equals(item.Source, oldId, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Source = newId;
                        renamedPrimary++;
                    }
                }
            }
            FcJson.Save(ws.ProjectFile, semanticProject);
        }

        ws.SaveState(state);
        McpBridgeRuntime.SetCurrentProject(ws.ProjectFile);
        // Besides pointing the bridge at the project, this edit also sends a content-changed
        // notice for the project file.
        BridgeSharedState.NotifyProjectContentChanged(ws.ProjectFile);
        Log(idChanged
            ? $"Renamed source '{oldId}' -> '{newId}' and updated {renamedPrimary} primary + {renamedAlternative} alternative timeline reference(s). Backup: {backup}"
            : $"Edited source '{newId}'. Backup: {backup}");
        _status.Text = idChanged
            ? $"Renamed source '{oldId}' to '{newId}' and updated its timeline references."
            : $"Saved changes to source '{newId}'.";
        // Unlike `CommitSourceEditAsync`, this method always reloads the grid and reselects the
        // source under its new ID.
        LoadProjectUi();
        SelectSourceRow(newId);
    }

    /// <summary>
    /// Builds an image montage from a webpage and stores the montage file as a local-media source.
    /// That only fits render-ready projects.
    /// </summary>
    private async Task OpenWebpageImageMontageAsync(bool replaceSelected)
    {
        try
        {
            var ws = RequireWorkspace();
            var document = ProjectDocument.Load(ws.ProjectFile);
            if (document.Kind != ProjectRecipeKind.RenderReady)
                throw new InvalidOperationException("Webpage image montages can be added to render-ready projects.");

            string? selectedId = null;
            FcSource? selectedSource = null;
            if (replaceSelected)
            {
                selectedId = GetSelectedSourceId()
                    ?? throw new InvalidOperationException("Select the webpage source you want to replace with an image montage.");
                selectedSource = document.RenderProject.Sources.FirstOrDefault(x => string.Equals(x.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"Source '{selectedId}' was not found.");
                // To replace a source, it must have a URL, because that URL, along with the
                // source's ID, title and credit, prefills the montage dialog.
                if (string.IsNullOrWhiteSpace(selectedSource.Url))
                    throw new InvalidOperationException("The selected source does not have a webpage URL.");
            }

            using var dialog = new WebpageImageMontageForm(
                ws,
                _tools,
                Log,
                selectedSource?.Url,
                selectedSource?.Id,
                selectedSource?.Title,
                selectedSource?.Credit,
                replaceSelected);
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is null)
                return;

            var result = dialog.Result;
            // The montage file is committed where the dialog wrote it (`CopyIntoProject` is
            // false). An empty credit becomes "Webpage image montage", and the page URL is passed
            // as the credit URL.
            var edit = new SourceEditResult(
                result.Id,
                result.Title,
                SourceInputKind.LocalMedia,
                "",
                result.OutputFile,
                CopyIntoProject: false,
                string.IsNullOrWhiteSpace(result.Credit) ? "Webpage image montage" : result.Credit,
                result.PageUrl,
                1080,
                720,
                null);
            // The commit matches by ID, not by `replaceSelected`. If the dialog result carries an
            // ID other than the selected source's, a new source is appended and the selected one
            // stays.
            await CommitSourceEditAsync(ws, document, edit, replacing: replaceSelected, CancellationToken.None);
            LoadProjectUi();
            SelectSourceRow(result.Id);
            _status.Text = $"{(replaceSelected ? "Replaced" : "Added")} '{result.Id}' with a {result.ImageCount}-image webpage montage.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Records a screen or window capture and adds the recording as a local-media source of a
    /// render-ready project.
    /// </summary>
    private async Task OpenCaptureSourceAsync()
    {
        try
        {
            var ws = RequireWorkspace();
            var document = ProjectDocument.Load(ws.ProjectFile);
            if (document.Kind != ProjectRecipeKind.RenderReady)
                throw new InvalidOperationException("Screen/window capture can be added to render-ready projects.");

            using var dialog = new ScreenCaptureForm(ws, _tools, Log);
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is null)
                return;

            var completed = dialog.Result;
            // Whether this counts as a replacement depends only on whether the capture's ID
            // already exists, ignoring case.
            bool replacing = document.RenderProject.Sources.Any(x => string.Equals(x.Id, completed.SourceId, StringComparison.OrdinalIgnoreCase));
            if (replacing && MessageBox.Show(
                    this,
                    $"A project source named '{completed.SourceId}' already exists. Replace/retarget that source to this new capture?\r\n\r\nThe previous media file will not be deleted.",
                    "WelleTro",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                // If the user declines, the recording file stays on disk. The project is not
                // changed, and the user is told where the file is.
                MessageBox.Show(
                    this,
                    $"The recording was kept at:\r\n{completed.OutputFile}\r\n\r\nIt was not added to the project because the Source ID already exists.",
                    "WelleTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The capture is referenced in place with a fixed credit text and no credit URL. It
            // uses the same 1080/720 pair as the montage path.
            var edit = new SourceEditResult(
                completed.SourceId,
                completed.Title,
                SourceInputKind.LocalMedia,
                "",
                completed.OutputFile,
                CopyIntoProject: false,
                "Local WELTETEC capture",
                null,
                1080,
                720,
                null);
            await CommitSourceEditAsync(ws, document, edit, replacing, CancellationToken.None);
            LoadProjectUi();
            SelectSourceRow(completed.SourceId);
            _status.Text = $"Added captured source '{completed.SourceId}'{(completed.HasAudio ? " with audio" : "")}.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// The backup file is named "&lt;project name&gt;.before_&lt;operation&gt;_&lt;local
    /// timestamp&gt;&lt;backup extension&gt;" in the backups folder. Because `File.Copy` is called
    /// with overwrite false, a second backup for the same operation within the same second throws.
    /// The commit then stops before any file is written.
    /// </summary>
    private string CreateSourceManagementBackup(Workspace ws, string operation)
    {
        string backupDir = ws.BackupsDir;
        Directory.CreateDirectory(backupDir);
        string backup = Path.Combine(
            backupDir,
            $"{Path.GetFileNameWithoutExtension(ws.ProjectFile)}.before_{operation}_{DateTime.Now:yyyyMMdd_HHmmss}{ProjectFileTypes.BackupProjectExtension(ws.ProjectFile)}");
        File.Copy(ws.ProjectFile, backup, false);
        return backup;
    }

    /// <summary>
    /// Both paths get one trailing separator before the prefix test. So "C:\ws2\a.mp4" is not
    /// inside "C:\ws" (since "C:\ws\" is not a prefix), while the root itself counts as inside. The
    /// comparison ignores case.
    /// </summary>
    private static bool IsPathInside(string path, string parent)
    {
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string root = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies with 1 MiB buffers and asynchronous sequential I/O, and stops on `ct`. `CreateNew`
    /// makes the copy throw rather than overwrite an existing file.
    /// </summary>
    private static async Task CopyFileAsync(string source, string destination, CancellationToken ct)
    {
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await input.CopyToAsync(output, 1024 * 1024, ct);
    }

    /// <summary>
    /// Selects the first row whose "id" cell matches ignoring case. Setting `CurrentCell` moves
    /// focus and scrolling to that row. The button states are refreshed even when no row matches.
    /// </summary>
    private void SelectSourceRow(string sourceId)
    {
        foreach (DataGridViewRow row in _sources.Rows)
        {
            if (string.Equals(Convert.ToString(row.Cells["id"].Value), sourceId, StringComparison.OrdinalIgnoreCase))
            {
                _sources.ClearSelection();
                row.Selected = true;
                _sources.CurrentCell = row.Cells[0];
                break;
            }
        }
        RefreshSourceEditAvailability();
    }

    /// <summary>
    /// The project file is read again on each call to learn its kind. A parse error counts as not
    /// render-ready. Nothing is enabled while a task or source download is running.
    /// </summary>
    private void RefreshSourceEditAvailability()
    {
        bool hasProject = File.Exists(_projectFile.Text.Trim());
        bool render = false;
        try { render = hasProject && ProjectDocument.Load(_projectFile.Text.Trim()).Kind == ProjectRecipeKind.RenderReady; }
        catch { }
        bool idle = _cts is null && !_sourceDownloadActive;
        _addSourceUrl.Enabled = hasProject && idle;
        _addLocalSource.Enabled = hasProject && render && idle;
        // Replace needs exactly one distinct selected ID, so selecting two rows with the same ID
        // still counts as one.
        _replaceSource.Enabled = hasProject && GetSelectedSourceIds().Count == 1 && idle;
        _webpageMontage.Enabled = hasProject && render && idle;
        _captureSource.Enabled = hasProject && render && idle;
    }

    /// <summary>
    /// Selected IDs are returned in grid order, trimmed, with blanks dropped and duplicates removed
    /// ignoring case. The first spelling is kept, so rows "A", "a" and "" give ["A"].
    /// </summary>
    private List<string> GetSelectedSourceIds()
    {
        return _sources.SelectedRows
            .Cast<DataGridViewRow>()
            .OrderBy(row => row.Index)
            .Select(row => Convert.ToString(row.Cells["id"].Value)?.Trim() ?? "")
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private string? GetSelectedSourceId()
    {
        var selected = GetSelectedSourceIds();
        // With several rows selected, the topmost one wins.
        return selected.Count == 0 ? null : selected[0];
    }

    private string? GetSelectedSourceUrl()
    {
        string? sourceId = GetSelectedSourceId();
        if (string.IsNullOrWhiteSpace(sourceId))
            return null;
        try
        {
            var ws = RequireWorkspace();
            var document = ProjectDocument.Load(ws.ProjectFile);
            var source = document.ToDownloadProject().Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
            if (source is null || string.IsNullOrWhiteSpace(source.Url))
                return null;
            return Uri.TryCreate(source.Url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? source.Url
                : null;
        }
        catch
        {
            return null;
        }
    }

    private void OpenSelectedSourceInBrowser()
    {
        try
        {
            string? url = GetSelectedSourceUrl();
            if (string.IsNullOrWhiteSpace(url))
            {
                MessageBox.Show(this, "The selected source does not have a valid web URL.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // `UseShellExecute` passes the URL to the shell, which opens the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            Log("Opened source in browser: " + url);
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    /// <summary>
    /// Looks for a downloaded file first in the state entry, where the resolved file must exist.
    /// Otherwise it asks `SourceLocalMediaResolver` using the project's source definition. Any
    /// error, such as no workspace or an unreadable file, gives null.
    /// </summary>
    private string? GetSourceDownloadedPath(string? sourceId)
    {
        if (string.IsNullOrWhiteSpace(sourceId))
            return null;
        try
        {
            var ws = RequireWorkspace();
            var state = ws.LoadState();
            if (state.Sources.TryGetValue(sourceId, out var sourceState)
                && !string.IsNullOrWhiteSpace(sourceState.LocalFile))
            {
                string resolved = ws.Resolve(sourceState.LocalFile);
                if (File.Exists(resolved))
                    return resolved;
            }

            var source = ProjectDocument.Load(ws.ProjectFile).ToDownloadProject().Sources
                .FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
            return source is null ? null : SourceLocalMediaResolver.FindExistingMedia(ws, source);
        }
        catch
        {
            return null;
        }
    }

    private string? GetSelectedDownloadedSourcePath()
    {
        string? sourceId = GetSelectedSourceId();
        return sourceId is null ? null : GetSourceDownloadedPath(sourceId);
    }

    private void WatchSelectedSource()
    {
        try
        {
            string? path = GetSelectedDownloadedSourcePath();
            if (string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show(this, "This source has not been downloaded yet.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The downloaded file is opened through the shell with its default application.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Log("Watching downloaded source: " + Path.GetFileName(path));
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }
}
