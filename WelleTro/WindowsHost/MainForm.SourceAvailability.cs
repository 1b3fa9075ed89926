/*
 * Loads the current project file into the sources and timeline grids and enables commands
 * according to the recipe kind. It also runs source availability checks and full-source downloads.
 * Render-ready projects get editable rows with audio and BGM labels, while semantic recipes get
 * read-only rows and most render commands disabled. Availability results are cached in form fields
 * keyed by full project path, a fingerprint of the sources and a ten-minute window, so a download
 * soon after a check can reuse them. Progress and results for a project that is no longer open
 * only touch the status bar, not the grids.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WelleTro;

public sealed partial class MainForm : ProfessionalForm
{
    private void LoadProjectUi()
    {
        // Signals any earlier metadata hydration to stop before a new one starts. The fresh token
        // is handed to HydrateMissingSourceMetadataAsync at the end of a successful load.
        _sourceMetadataCts?.Cancel();
        _sourceMetadataCts?.Dispose();
        _sourceMetadataCts = new CancellationTokenSource();
        var token = _sourceMetadataCts.Token;
        try
        {
            var ws = RequireWorkspace();
            var document = ProjectDocument.Load(ws.ProjectFile);
            // The name comes from whichever model matches the document kind and may be null if
            // that model is absent; it is recorded in history as is.
            var loadedName = document.Kind == ProjectRecipeKind.RenderReady
                ? document.RenderProject?.ProjectName
                : document.SemanticProject?.Name;
            RecordProjectHistory(ws.ProjectFile, loadedName);
            _timelineSaveHint.Text = "Manual edits auto-save to " + Path.GetFileName(ws.ProjectFile);
            // Availability check and download stay disabled while a source download is running;
            // the other project commands are enabled for any project that loads.
            _checkSourceAvailability.Enabled = !_sourceDownloadActive;
            _download.Enabled = !_sourceDownloadActive;
            _preflight.Enabled = _openFolder.Enabled = _saveProjectAs.Enabled = true;
            _youtubePublishing.Enabled = _thumbnailComposer.Enabled = true;
            McpBridgeRuntime.SetCurrentProject(ws.ProjectFile);
            // One state object is shared by every source row; EnsureExistingSourceState may change
            // it, so it is saved once after the loop and only if some source reported a change.
            var state = ws.LoadState();
            // Both grids are cleared first so a reload replaces rows instead of appending
            // duplicates.
            _sources.Rows.Clear(); _timeline.Rows.Clear();
            if (document.Kind == ProjectRecipeKind.RenderReady)
            {
                var project = document.RenderProject!;
                var stateChanged = false;
                foreach (var source in project.Sources)
                {
                    // A null state means no existing media record, so the media lookup is skipped
                    // and the status depends only on whether a LocalFile was declared.
                    var s = EnsureExistingSourceState(ws, source, state, out var sourceChanged);
                    stateChanged |= sourceChanged;
                    var exists = s is not null;
                    // Resolution is shown only when both dimensions are positive, e.g. 1920 and
                    // 1080 gives "1920×1080"; a zero or missing size shows a dash.
                    var res = s is { Width: > 0 } && s.Height > 0 ? $"{s.Width}×{s.Height}" : "—";
                    var mediaFile = exists ? SourceLocalMediaResolver.FindExistingMedia(ws, source) : null;
                    var local = SourceLocalMediaResolver.IsLocalOrigin(source, mediaFile);
                    var sourceStatus = exists
                        ? local ? "Local media ✓" : "Downloaded ✓"
                        : (!string.IsNullOrWhiteSpace(source.LocalFile) ? "Local file missing" : "Not downloaded");
                    _sources.Rows.Add(source.Id, source.Title, res, sourceStatus, source.Credit ?? "");
                }
                if (stateChanged) ws.SaveState(state);
                // Rows appear in ascending TimelineStart order, whatever order the segments are
                // stored in.
                foreach (var seg in project.Timeline.OrderBy(x => x.TimelineStart))
                {
                    // Video rows show SourceId; other types fall back from Asset to Text to
                    // Background.
                    var src = seg.Type.Equals("video", StringComparison.OrdinalIgnoreCase) ? seg.SourceId ?? "" : seg.Asset ?? seg.Text ?? seg.Background;
                    var srcIn = seg.Type.Equals("video", StringComparison.OrdinalIgnoreCase) ? FormatTime(seg.SourceStart) : "—";
                    // Line breaks in the overlay text are turned into spaces so the cell stays on
                    // one line.
                    var overlay = seg.Overlay is not null && !string.IsNullOrWhiteSpace(seg.Overlay.Text) ? seg.Overlay.Text.Replace("\r", " ").Replace("\n", " ") : "—";
                    // Text longer than 42 characters keeps its first 39 plus an ellipsis, so a
                    // 50-character overlay shows as 40 characters.
                    if (overlay.Length > 42) overlay = overlay[..39] + "…";
                    // Only video rows with alternatives show a choice, e.g. rank 2 with 3
                    // alternatives gives "#2 + 3 alt"; a missing rank shows "?".
                    var ordered = seg.Type.Equals("video", StringComparison.OrdinalIgnoreCase)
                        ? (seg.SourceAlternatives.Count == 0 ? "—" : $"#{seg.SourceChoiceRank?.ToString() ?? "?"} + {seg.SourceAlternatives.Count} alt")
                        : "—";
                    // An explicit mode wins; any other normalized value is auto, labelled
                    // "Auto→Duck" when the project auto-ducks and source audio is enabled for this
                    // segment.
                    var music = TimelineAudioPolicy.NormalizeMusicMode(seg.MusicMode) switch
                    {
                        "normal" => "BGM Normal",
                        "duck" => "BGM Duck",
                        "mute" => "BGM Muted",
                        _ => project.AutoDuckMusicUnderSourceAudio && TimelineAudioPolicy.SourceAudioEnabled(project, seg) ? "BGM Auto→Duck" : "BGM Auto"
                    };
                    var sourceMode = seg.Type.Equals("video", StringComparison.OrdinalIgnoreCase)
                        ? TimelineAudioPolicy.NormalizeSourceMode(seg.SourceAudioMode) switch
                        {
                            "on" => "Src On",
                            "off" => "Src Off",
                            _ => project.MixSourceAudio ? "Src Default On" : "Src Default Off"
                        }
                        : "No source";
                    var audio = sourceMode;
                    // A music section is listed when it overlaps the segment by more than 0.0005
                    // s, with negative durations treated as zero. A segment at 10–15 s and a
                    // section at 15–20 s only touch, so the section is not counted.
                    var sections = project.MusicSections.Where(x => x.TimelineStart < seg.TimelineStart + Math.Max(0, seg.Duration) - 0.0005 && x.TimelineStart + Math.Max(0, x.Duration) > seg.TimelineStart + 0.0005).ToList();
                    // No suffix for zero sections; one section shows its label, or its asset file
                    // name when the label is blank; more than one shows only a count.
                    var bgmSuffix = sections.Count switch { 0 => "", 1 => " · BGM file: " + (string.IsNullOrWhiteSpace(sections[0].Label) ? Path.GetFileName(sections[0].Asset) : sections[0].Label), _ => $" · {sections.Count} BGM sections" };
                    audio += " · " + music + bgmSuffix;
                    var portraitFocus = Math.Clamp(seg.PortraitFocusX, 0, 1);
                    // Focus is clamped to 0–1; within 0.005 of 0.5 reads Center, at most 0.005
                    // reads Left, at least 0.995 reads Right, and anything else shows as a
                    // whole-number percentage.
                    var portraitLabel = Math.Abs(portraitFocus - .5) < .005 ? "Center" : portraitFocus <= .005 ? "Left" : portraitFocus >= .995 ? "Right" : $"{portraitFocus:P0}";
                    var row = _timeline.Rows.Add(FormatTime(seg.TimelineStart), seg.Id, seg.Name, seg.Type, src, ordered, srcIn, $"{seg.Duration:0.###}s", $"{seg.Speed:0.###}x", overlay, portraitLabel, audio);
                    // Only video rows allow editing source time and speed, while duration is
                    // editable on every render-ready row; the cell names must match the grid's
                    // column names.
                    _timeline.Rows[row].Cells["sourceTime"].ReadOnly = !seg.Type.Equals("video", StringComparison.OrdinalIgnoreCase);
                    _timeline.Rows[row].Cells["duration"].ReadOnly = false;
                    _timeline.Rows[row].Cells["speed"].ReadOnly = !seg.Type.Equals("video", StringComparison.OrdinalIgnoreCase);
                }
                var hasTimeline = project.Timeline.Count > 0;
                _status.Text = hasTimeline
                    ? $"Loaded render-ready '{project.ProjectName}' — {project.Sources.Count} source(s), {project.Timeline.Count} timeline item(s){(project.MusicSections.Count > 0 ? $", {project.MusicSections.Count} BGM section(s)" : "")}."
                    : $"Loaded blank project '{project.ProjectName}'. Add sources manually if useful, then let ChatGPT populate the timeline (or edit a populated timeline manually) before building.";
                _sceneAnalysis.Enabled = project.Sources.Count > 0;
                _revision.Enabled = true;
                // Shorts layout disables the 4K outputs; every render and preview command also
                // needs at least one timeline item.
                var isShorts = string.Equals(project.OutputLayout, "shorts", StringComparison.OrdinalIgnoreCase);
                _preview.Enabled = _portraitPreview.Enabled = _fullHd.Enabled = _shortsFullHd.Enabled = hasTimeline;
                _fourK.Enabled = _fourKAi.Enabled = hasTimeline && !isShorts;
                _createShorts.Enabled = hasTimeline;
                _watchFullTimeline.Enabled = _watchLiveTimeline.Enabled = hasTimeline;
                _projectAudio.Enabled = true;
                // Narration editing is enabled when either the full narration text or any
                // narration part exists.
                _editNarration.Enabled = !string.IsNullOrWhiteSpace(project.Narration) || project.NarrationParts.Count > 0;
            }
            else
            {
                var semantic = document.SemanticProject!;
                // The semantic recipe is converted to a download project so its sources can still
                // be listed and downloaded, even though shot timing is unresolved.
                var downloadable = document.ToDownloadProject();
                var stateChanged = false;
                foreach (var source in downloadable.Sources)
                {
                    var s = EnsureExistingSourceState(ws, source, state, out var changed);
                    stateChanged |= changed;
                    var exists = s is not null;
                    var res = s is { Width: > 0 } && s.Height > 0 ? $"{s.Width}×{s.Height}" : "—";
                    var mediaFile = exists ? SourceLocalMediaResolver.FindExistingMedia(ws, source) : null;
                    var local = SourceLocalMediaResolver.IsLocalOrigin(source, mediaFile);
                    // The credit column stays empty here, and a declared but missing local file
                    // shows as "Not downloaded".
                    _sources.Rows.Add(source.Id, source.Title, res, exists ? (local ? "Local media ✓" : "Downloaded ✓") : "Not downloaded", "");
                }
                if (stateChanged) ws.SaveState(state);
                // Shots are ordered by their resolved in-time; duration is out minus in clamped at
                // zero, so a reversed range shows as 0s.
                foreach (var seg in semantic.Timeline.OrderBy(x => SemanticSeconds(x.TimelineIn)))
                {
                    var duration = Math.Max(0, SemanticSeconds(seg.TimelineOut) - SemanticSeconds(seg.TimelineIn));
                    // The source-time column holds an event label instead of a time, with the
                    // search window id appended when one is present.
                    var eventLabel = seg.Selector?.SearchWindowId is { Length: > 0 } eventId ? "semantic: " + eventId : "semantic";
                    var row = _timeline.Rows.Add(FormatTime(SemanticSeconds(seg.TimelineIn)), seg.Id, seg.Selector?.Description ?? "Semantic shot", $"video (semantic)", seg.Source, "—", eventLabel, $"{duration:0.###}s", "—", "—", "—", "—");
                    // All three editable cells are locked because these shots have no exact
                    // timestamps to edit.
                    _timeline.Rows[row].Cells["sourceTime"].ReadOnly = true;
                    _timeline.Rows[row].Cells["duration"].ReadOnly = true;
                    _timeline.Rows[row].Cells["speed"].ReadOnly = true;
                }
                _status.Text = "Loaded semantic director recipe '" + semantic.Name + "'. Sources can be downloaded, but exact shot timestamps are unresolved. Use Create Scene Analysis.";
                _sceneAnalysis.Enabled = true;
                _revision.Enabled = false;
                // Every render, preview, audio and narration command is disabled for semantic
                // recipes until scene analysis resolves them.
                _preview.Enabled = _portraitPreview.Enabled = _fullHd.Enabled = _shortsFullHd.Enabled = _fourK.Enabled = _fourKAi.Enabled = _createShorts.Enabled = _watchFullTimeline.Enabled = _watchLiveTimeline.Enabled = _projectAudio.Enabled = _editNarration.Enabled = false;
                Log("INFO: Semantic/director recipe detected. This is not render-ready format 2. The app will not silently treat missing exact timestamps as zero.");
            }
            RefreshSourceEditAvailability();
            Log("Loaded " + Path.GetFileName(ws.ProjectFile));
            // Not awaited; hydration starts after the grids are filled and runs under the token
            // created at the top of this method.
            HydrateMissingSourceMetadataAsync(ws.ProjectFile, token);
        }
        catch (Exception ex) { _status.Text = "Project could not be loaded."; Log("ERROR: " + ex.Message); }
    }

    private async Task SetupToolsAsync(CancellationToken ct)
    {
        var deps = new DependencyManager(Log);
        // Installs or updates yt-dlp, Deno and FFmpeg into the application directory; AI tools are
        // not part of this selection.
        await deps.InstallOrUpdateAsync(AppContext.BaseDirectory, new DependencyInstallSelection(YtDlp: true, Deno: true, FFmpeg: true, AITools: false), ct);
        RefreshToolStatus();
        _status.Text = "Tools are ready.";
    }

    private async Task CheckSourceAvailabilityAsync(CancellationToken ct)
    {
        var ws = RequireWorkspace();
        var document = ProjectDocument.Load(ws.ProjectFile);
        var project = document.ToDownloadProject();
        var downloader = new DownloadService(ws, _tools, Log);
        // The project file is captured before the await so progress and results stay tied to the
        // project that started the check, even if another one is opened meanwhile.
        var checkProjectFile = ws.ProjectFile;
        var results = await downloader.CheckAvailabilityAsync(project, ct, progress => UpdateSourceAvailabilityProgress(checkProjectFile, progress));
        // Results are cached before they are applied so a download within the next ten minutes can
        // reuse them without a second scan.
        CacheSourceAvailability(checkProjectFile, project, results);
        ApplySourceAvailabilityResults(checkProjectFile, results);
        ShowSourceAvailabilitySummary(results, false);
    }

    private async Task DownloadAsync(CancellationToken ct)
    {
        var ws = RequireWorkspace();
        var document = ProjectDocument.Load(ws.ProjectFile);
        var loaded = document.ToDownloadProject();
        // Only root or original sources are kept; derived clips are excluded, and an empty result
        // ends the method with a status message.
        var project = DownloadService.CreateFullSourceDownloadProject(loaded);
        if (project.Sources.Count == 0)
        {
            _status.Text = "No root/original sources need a full-source download. Derived Required-Footage clips are not independent full sources.";
            return;
        }

        var downloader = new DownloadService(ws, _tools, Log);
        var downloadProjectFile = ws.ProjectFile;
        IReadOnlyList<SourceAvailabilityResult> availability;
        // Cached results are reused only for the same project path, an unchanged source
        // fingerprint and a scan younger than ten minutes; otherwise a fresh scan runs and
        // replaces the cache.
        if (TryGetRecentSourceAvailability(downloadProjectFile, project, out var cachedAvailability))
        {
            availability = cachedAvailability;
            Log("✓ Reusing recent source availability pre-scan (project sources have not changed).");
            ApplySourceAvailabilityResults(downloadProjectFile, availability);
        }
        else
        {
            _status.Text = "Pre-scanning source availability before download…";
            availability = await downloader.CheckAvailabilityAsync(project, ct, progress => UpdateSourceAvailabilityProgress(downloadProjectFile, progress));
            CacheSourceAvailability(downloadProjectFile, project, availability);
            ApplySourceAvailabilityResults(downloadProjectFile, availability);
        }
        // Results fall into three groups: available, confirmed unavailable, and inconclusive (not
        // available yet not confirmed). A confirmation dialog appears only if either problem group
        // is non-empty, with a warning icon only when something is confirmed unavailable.
        var confirmedUnavailable = availability.Where(x => x.ConfirmedUnavailable).ToList();
        var inconclusive = availability.Where(x => !x.Available && !x.ConfirmedUnavailable).ToList();
        if (confirmedUnavailable.Count > 0 || inconclusive.Count > 0)
        {
            var warning = BuildSourceAvailabilitySummary(availability, true);
            var answer = MessageBox.Show(this, warning + "\n\nContinue? WELTETEC will skip confirmed unavailable sources, still try inconclusive/warning sources, and continue past any individual download failures.",
                "Source availability pre-scan", MessageBoxButtons.YesNo,
                confirmedUnavailable.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            if (answer != DialogResult.Yes)
            {
                _status.Text = "Download cancelled after availability pre-scan. No new media was downloaded.";
                return;
            }
        }
        // Every result with a source id is keyed case-insensitively, with the last entry winning
        // for duplicate ids, and handed to the download as its skip map.
        var skip = availability
            .Where(x => !string.IsNullOrWhiteSpace(x.SourceId))
            .GroupBy(x => x.SourceId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
        _status.Text = "Downloading available sources… individual failures will not stop the batch.";
        await downloader.DownloadAllAsync(project, ct, progress => UpdateSourceDownloadProgress(downloadProjectFile, progress), skip);

        // The reload rebuilds the source rows, so the failure and webpage statuses below are
        // written after it; otherwise the reload would wipe them. Other projects are not reloaded.
        if (IsCurrentProjectFile(downloadProjectFile)) LoadProjectUi();
        var failed = downloader.FailedSources.Count;
        var unsupported = downloader.UnsupportedWebpages.Count;
        if (failed > 0)
        {
            foreach (var f in downloader.FailedSources)
                UpdateSourceDownloadProgress(downloadProjectFile, new SourceDownloadProgress(
                    f.SourceId, "Failed — " + f.Kind, 0, project.Sources.Count, 0, 0, 0, 0, 0));
        }
        if (unsupported > 0)
        {
            foreach (var x in downloader.UnsupportedWebpages)
                UpdateSourceDownloadProgress(downloadProjectFile, new SourceDownloadProgress(
                    x.SourceId, "Webpage — create Art Montage", 0, project.Sources.Count, 0, 0, 0, 0, 0));
        }
        if (failed > 0 || unsupported > 0)
        {
            _status.Text = IsCurrentProjectFile(downloadProjectFile)
                ? $"Source batch finished: {failed} failed/unavailable, {unsupported} webpage source(s), remaining downloadable sources continued."
                : $"Background source batch finished for {Path.GetFileNameWithoutExtension(downloadProjectFile)} with {failed + unsupported} issue(s).";
            var lines = new List<string>
            {
                "The source batch finished and WELTETEC continued past individual failures.",
                ""
            };
            // Failures fill the list first; webpage entries take the remaining slots out of ten,
            // where lines.Count - 2 discounts the header and blank line. With 7 failures and 5
            // webpages, 7 plus 3 are listed and "…and 2 more" follows.
            lines.AddRange(downloader.FailedSources.Take(10).Select(f => $"• {f.SourceId}: {f.Kind}"));
            lines.AddRange(downloader.UnsupportedWebpages.Take(Math.Max(0, 10 - (lines.Count - 2))).Select(x => $"• {x.SourceId}: webpage / unsupported video URL"));
            if (failed + unsupported > 10) lines.Add($"• …and {failed + unsupported - 10} more. See Sources and Diagnostics.");
            lines.Add("");
            lines.Add("Successfully downloadable sources were not blocked by these failures.");
            MessageBox.Show(this, string.Join(Environment.NewLine, lines), "Source download finished with issues",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else
        {
            _status.Text = IsCurrentProjectFile(downloadProjectFile)
                ? "All available sources downloaded."
                : "Background download complete for " + Path.GetFileNameWithoutExtension(downloadProjectFile) + ".";
        }

        if (!IsCurrentProjectFile(downloadProjectFile))
            Log("✓ Background source download finished for " + downloadProjectFile + ". Media stayed in that project's workspace.");
    }

    /// <summary>
    /// One line per source of id, URL, local file and preferred height, in source order; any change
    /// there, including reordering, makes the cached scan stale.
    /// </summary>
    private static string SourceAvailabilityFingerprint(FcProject project)
        => string.Join("\n", project.Sources.Select(source =>
            $"{source.Id}|{source.Url}|{source.LocalFile}|{source.PreferredHeight}"));

    private void CacheSourceAvailability(string projectFile, FcProject project, IReadOnlyList<SourceAvailabilityResult> results)
    {
        // Stored as a full path so TryGetRecentSourceAvailability can compare path forms that
        // point to the same file.
        _sourceAvailabilityCacheProjectFile = Path.GetFullPath(projectFile);
        _sourceAvailabilityCacheFingerprint = SourceAvailabilityFingerprint(project);
        _sourceAvailabilityCacheUtc = DateTime.UtcNow;
        // ToList keeps a separate list, so later changes to the passed sequence do not alter the
        // cache.
        _sourceAvailabilityCache = results.ToList();
    }

    /// <summary>
    /// Returns false with an empty array when the cache is missing or empty, older than ten
    /// minutes, for another path (case-insensitive), or for a different fingerprint (ordinal).
    /// </summary>
    private bool TryGetRecentSourceAvailability(string projectFile, FcProject project, out IReadOnlyList<SourceAvailabilityResult> results)
    {
        results = Array.Empty<SourceAvailabilityResult>();
        if (_sourceAvailabilityCache is null || _sourceAvailabilityCache.Count == 0)
            return false;
        if (DateTime.UtcNow - _sourceAvailabilityCacheUtc > TimeSpan.FromMinutes(10))
            return false;
        if (!string.Equals(_sourceAvailabilityCacheProjectFile, Path.GetFullPath(projectFile), StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(_sourceAvailabilityCacheFingerprint, SourceAvailabilityFingerprint(project), StringComparison.Ordinal))
            return false;
        results = _sourceAvailabilityCache;
        return true;
    }

    private void UpdateSourceAvailabilityProgress(string projectFile, SourceAvailabilityProgress progress)
    {
        // Progress can arrive off the UI thread; the call is re-posted to the form's thread before
        // any control is touched.
        if (InvokeRequired)
        {
            BeginInvoke(() => UpdateSourceAvailabilityProgress(projectFile, progress));
            return;
        }
        // For a project that is not open, only the status bar shows background progress, because
        // the grid rows belong to the current project.
        if (!IsCurrentProjectFile(projectFile))
        {
            _status.Text = "Checking source availability for " + Path.GetFileNameWithoutExtension(projectFile) + " in background…";
            return;
        }
        // Only the first row whose id matches case-insensitively is updated.
        foreach (DataGridViewRow row in _sources.Rows)
        {
            if (!string.Equals(row.Cells["id"].Value?.ToString(), progress.SourceId, StringComparison.OrdinalIgnoreCase)) continue;
            row.Cells["status"].Value = progress.Status;
            break;
        }
        _status.Text = $"Source availability: {progress.CheckedCount}/{progress.TotalCount} checked" + (progress.ProblemCount > 0 ? $" • {progress.ProblemCount} issue(s)" : "") + ".";
    }

    private void ApplySourceAvailabilityResults(string projectFile, IReadOnlyList<SourceAvailabilityResult> results)
    {
        // Results for a project that is not open are not shown, though the cache still holds them.
        if (!IsCurrentProjectFile(projectFile)) return;
        var bySource = results
            .Where(x => !string.IsNullOrWhiteSpace(x.SourceId))
            .GroupBy(x => x.SourceId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewRow row in _sources.Rows)
        {
            var id = row.Cells["id"].Value?.ToString() ?? "";
            if (!bySource.TryGetValue(id, out var result)) continue;
            // Available sources are labelled local, signed-in or plain; unavailable ones are
            // labelled confirmed or warning, followed by the result kind.
            row.Cells["status"].Value = result.Available
                ? (result.AlreadyLocal ? "Available locally ✓" : (result.Authenticated ? "Available with sign-in ✓" : "Available ✓"))
                : (result.ConfirmedUnavailable ? "Unavailable — " + result.Kind : "Check warning — " + result.Kind);
        }
        // Problems count both confirmed-unavailable and inconclusive results.
        var problems = results.Count(x => !x.Available);
        _status.Text = problems == 0
            ? $"Source availability check complete: all {results.Count} source(s) are available/local."
            : $"Source availability check complete: {problems} source(s) need attention. Download can still continue with the rest.";
    }

    private void ShowSourceAvailabilitySummary(IReadOnlyList<SourceAvailabilityResult> results, bool allowProceedMessage)
    {
        // A warning icon is used as soon as any result is not available.
        var summaryIcon = results.Count(x => !x.Available) == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning;
        // The explicit check passes false for allowProceedMessage, while the download pre-scan
        // builds its summary with true.
        var summary = BuildSourceAvailabilitySummary(results, allowProceedMessage);
        MessageBox.Show(this, summary, "Source availability", MessageBoxButtons.OK, summaryIcon);
    }
}
