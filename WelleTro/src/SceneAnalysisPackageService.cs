/*
 * Builds a zip package of labelled contact sheets from video sources so footage moments can be
 * picked by exact original-source timestamp. The two public CreateAsync overloads turn a semantic
 * project or a render-ready project into a list of SceneAnalysisPlan windows, each backed by a
 * local file, a proxy or a cached storyboard scout. CreateCoreAsync then samples frames for each
 * window with FFmpeg (sequentially or by seeking) or cuts storyboard cells, tiles 25 frames per
 * JPEG sheet, and writes scene_index.json plus a readme. Completed windows and partial seek frames
 * live in a versioned cache under the settings directory, keyed by source identity, range,
 * interval and mode, so a cancelled or repeated run resumes. The package folder itself is scratch
 * space, removed after the zip is written.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace WelleTro;

public sealed class SceneAnalysisPackageService
{
    /// <summary>
    /// Supplies WorkDir, ProjectFile, Resolve for relative paths, and LoadState/SaveState for the
    /// latest-archive pointer.
    /// </summary>
    private readonly Workspace _workspace;
    /// <summary>
    /// FfmpegPath is required for every window except remote storyboard scouts; a null path
    /// triggers the setup error in CreateCoreAsync.
    /// </summary>
    private readonly ToolLocator _tools;
    /// <summary>
    /// Runs FFmpeg for sampling and storyboard normalization; built in the constructor from the
    /// same log callback.
    /// </summary>
    private readonly ProcessRunner _runner;
    private readonly Action<string> _log;
    /// <summary>
    /// Optional observer; when null, ReportProgress does nothing.
    /// </summary>
    private readonly Action<SceneAnalysisProgressInfo>? _progress;
    /// <summary>
    /// Appears both in the cache folder name ("v2") and inside each hashed window key, so changing
    /// it starts an empty cache and leaves older entries untouched.
    /// </summary>
    private const int SceneAnalysisCacheFormatVersion = 2;

    public SceneAnalysisPackageService(Workspace workspace,
        ToolLocator tools,
        Action<string> log,
        Action<SceneAnalysisProgressInfo>? progress = null)
    {
        _workspace = workspace;
        _tools = tools;
        // The runner gets its own instance here rather than through injection, and logs through
        // the same callback as the service.
        _runner = new ProcessRunner(log);
        _log = log;
        _progress = progress;
    }

    /// <summary>
    /// Semantic projects are analysed only inside their declared download windows, producing one
    /// plan per window rather than one per source. A source qualifies with either an existing local
    /// file recorded in state or a loadable scout; the local file wins, and the scout is only
    /// looked up when no file exists. Times come from each window's sourceIn/sourceOut via
    /// ParseTime, and a window whose end is not after its start fails the whole call before any
    /// work starts.
    /// </summary>
    public Task<string> CreateAsync(SemanticFcProject project, FcProjectState state, string outputZip, CancellationToken ct)
    {
        var plans = new List<SceneAnalysisPlan>();
        var scoutService = new SourceScoutService(_workspace, _tools, _log);
        foreach (var source in project.Sources)
        {
            // Without bounded windows there is nothing to sample, so this fails early instead of
            // analysing a whole unbounded source.
            if (source.DownloadWindows.Count == 0)
                throw new InvalidOperationException($"Semantic source '{source.Id}' has no downloadWindows/search windows. Add bounded windows before creating scene analysis.");

            string? sourcePath = null;
            // A recorded LocalFile that no longer exists on disk is ignored, falling back to the
            // scout path below.
            if (state.Sources.TryGetValue(source.Id, out var sourceState) && !string.IsNullOrWhiteSpace(sourceState.LocalFile))
            {
                var full = _workspace.Resolve(sourceState.LocalFile);
                if (File.Exists(full)) sourcePath = full;
            }
            // Only one of sourcePath and scout is ever set on a plan here; CreateCoreAsync relies
            // on that to pick the local, proxy or storyboard route.
            var scout = sourcePath == null ? scoutService.TryLoad(source.Id, source.Url) : null;
            if (sourcePath == null && scout == null)
                throw new InvalidOperationException($"Source '{source.Id}' is not analysis-ready. Use Scout Sources for Analysis (fast) or Download Full Sources first.");
            foreach (var win in source.DownloadWindows)
            {
                var start = ParseTime(win.SourceIn);
                var end = ParseTime(win.SourceOut);
                if (end <= start) throw new InvalidOperationException($"Window '{win.Id}' has an invalid sourceIn/sourceOut range.");
                plans.Add(new SceneAnalysisPlan
                {
                    SourceId = source.Id,
                    SourceLabel = string.IsNullOrWhiteSpace(source.Label) ? source.Id : source.Label,
                    SourceIdentity = string.IsNullOrWhiteSpace(source.Url) ? "" : source.Url.Trim(),
                    WindowId = win.Id,
                    Purpose = win.Purpose,
                    StartSeconds = start,
                    EndSeconds = end,
                    SourcePath = sourcePath,
                    Scout = scout
                });
            }
        }

        // The readme is built through a callback because the base sampling interval is only known
        // once CreateCoreAsync has looked at all plan durations.
        return CreateCoreAsync(project.Name, project.ProjectId, "semantic-director", plans, state, outputZip,
            interval => BuildSemanticReadme(project, interval), ct);
    }

    /// <summary>
    /// Render-ready projects are analysed one full source at a time, from 0 to the measured
    /// duration, optionally restricted to sourceIds. Media comes from SourceLocalMediaResolver,
    /// then from the LocalFile stored in state, then from a scout; the duration comes from state, a
    /// probe, or the scout. Any unknown requested ID, unavailable source or unmeasurable duration
    /// throws before sampling starts.
    /// </summary>
    public async Task<string> CreateAsync(FcProject project, FcProjectState state, string outputZip,
        IReadOnlyCollection<string>? sourceIds, CancellationToken ct)
    {
        // Null or empty sourceIds means every registered source; blank IDs are dropped and
        // matching ignores case.
        var wanted = sourceIds != null && sourceIds.Count > 0
            ? new HashSet<string>(sourceIds.Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase)
            : null;
        var sources = project.Sources
            .Where(s => wanted == null || wanted.Contains(s.Id))
            .ToList();
        // The message tells apart an empty project from a filter that matched nothing.
        if (sources.Count == 0)
            throw new InvalidOperationException(wanted == null
                ? "This render-ready project has no registered sources to analyse."
                : "None of the requested source IDs exist in the current render-ready project.");
        if (wanted != null)
        {
            // Requesting "a", "b" when only "a" exists still fails, listing "b", rather than
            // quietly analysing the subset.
            var unknown = wanted.Where(id => sources.All(s => !string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))).ToList();
            if (unknown.Count > 0)
                throw new InvalidOperationException("Scene-analysis source ID(s) were not found in the project: " + string.Join(", ", unknown));
        }

        var plans = new List<SceneAnalysisPlan>();
        // Created lazily, only when some source lacks a usable recorded duration.
        MediaProbeService? probe = null;
        var scoutService = new SourceScoutService(_workspace, _tools, _log);
        // In a render-ready FTProject, the original "source" is often a
        // remote source whose locally downloaded production windows are
        // separate derived sources. Sources still used by the active timeline
        // are collected so a missing original can point the user at the
        // downloaded derived clips instead.
        var activeTimelineSourceIds = new HashSet<string>(
            project.Timeline.Where(x => string.Equals(x.Type, "video", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(x.SourceId)).Select(x => x.SourceId!),
            StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            // Checked per source because probing a file can take a while.
            ct.ThrowIfCancellationRequested();
            var sourcePath = SourceLocalMediaResolver.FindExistingMedia(_workspace, source);
            FcSourceState? localState = null;
            // The recorded state entry is used as the media path only when the resolver found
            // nothing; when the resolver did find a file, the state entry is still read below for
            // its stored duration.
            if (sourcePath == null && state.Sources.TryGetValue(source.Id, out var storedState)
                && !string.IsNullOrWhiteSpace(storedState.LocalFile))
            {
                var full = _workspace.Resolve(storedState.LocalFile);
                if (File.Exists(full))
                {
                    sourcePath = full;
                    localState = storedState;
                }
            }
            else if (sourcePath != null && state.Sources.TryGetValue(source.Id, out var recordedState))
            {
                localState = recordedState;
            }
            SourceScoutManifest? scout = null;
            double duration;
            if (sourcePath != null)
            {
                // A recorded duration of 0.01 s or less counts as unknown and is replaced by a
                // probe of the file.
                duration = localState?.DurationSeconds ?? 0;
                if (duration <= 0.01)
                {
                    probe ??= new MediaProbeService(_tools, _log);
                    duration = (await probe.ProbeAsync(sourcePath, ct).ConfigureAwait(false)).DurationSeconds;
                }
            }
            else
            {
                scout = scoutService.TryLoad(source.Id, source.Url);
                if (scout == null)
                {
                    // Detects the case where this remote original is only represented on the
                    // timeline through derived clips, so the error can point at analysing those
                    // clips instead.
                    var derivedTimelineSources = project.Sources.Any(x =>
                        !string.IsNullOrWhiteSpace(x.DerivedFromSourceId)
                        && string.Equals(x.DerivedFromSourceId, source.Id, StringComparison.OrdinalIgnoreCase)
                        && activeTimelineSourceIds.Contains(x.Id));
                    if (derivedTimelineSources)
                        throw new InvalidOperationException($"Source '{source.Id}' is the original remote source and is not analysis-ready. Download Required Footage downloads only the Timeline ranges you need and remaps them to local derived clip sources; it does not download/scout the full original source. Use Create Scene Analysis (Timeline Sources) to analyse the downloaded required clips, or Scout Sources for Analysis if you need analysis of the full original source.");
                    throw new InvalidOperationException($"Source '{source.Id}' is not analysis-ready. Use Scout Sources for Analysis (fast) or Download Full Sources first.");
                }
                duration = scout.DurationSeconds;
            }
            // Guards both the probe and scout routes; a zero duration would give an empty sample
            // list.
            if (duration <= 0.01)
                throw new InvalidOperationException($"Could not determine the duration of source '{source.Id}'. Scene analysis requires a measurable source duration.");

            plans.Add(new SceneAnalysisPlan
            {
                SourceId = source.Id,
                SourceLabel = string.IsNullOrWhiteSpace(source.Title) ? source.Id : source.Title,
                SourceIdentity = BuildSourceIdentity(source),
                WindowId = "full_source",
                Purpose = scout == null
                    ? "Full registered source for footage review and exact timestamp selection."
                    : "Remote source scout for footage review and exact original-source timestamp selection.",
                StartSeconds = 0,
                EndSeconds = duration,
                SourcePath = sourcePath,
                Scout = scout
            });
        }

        var sourceList = string.Join(", ", sources.Select(s => s.Id));
        // The project ID is the project file name without its extension.
        return await CreateCoreAsync(project.ProjectName, Path.GetFileNameWithoutExtension(_workspace.ProjectFile),
            "render-ready-format-2", plans, state, outputZip,
            interval => BuildRenderReadyReadme(project, interval, sourceList), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs every plan in order and assembles the archive. Storyboard plans are cut straight into
    /// the package; other plans go through the per-window cache: a complete cached index with all
    /// its sheets is reused as is, otherwise frames are sampled, sheets are built or reused, and
    /// window_index.json is written last as the completion marker. After all windows,
    /// scene_index.json, the readme and a copy of the project file are zipped, the zip path is
    /// stored in workspace state, and the scratch folder is removed whether the run succeeds, fails
    /// or is cancelled.
    /// </summary>
    private async Task<string> CreateCoreAsync(string projectName, string projectId, string projectKind,
        IReadOnlyList<SceneAnalysisPlan> plans, FcProjectState state, string outputZip,
        Func<double, string> buildReadme, CancellationToken ct)
    {
        if (plans.Count == 0)
            throw new InvalidOperationException("There are no source ranges to analyse.");
        // FFmpeg can be skipped only when every plan is a storyboard scout; one local or proxy
        // plan is enough to require it.
        if (plans.Any(p => p.Scout?.Kind.Equals("storyboard", StringComparison.OrdinalIgnoreCase) != true)
            && _tools.FfmpegPath == null)
            throw new InvalidOperationException("FFmpeg was not found. Click Setup / Update Tools first.");

        // The package-level interval is the densest of the per-window intervals, e.g. windows of
        // 900 s and 5000 s give 2.0 and 5.0, so 2.0 is reported; each window still samples at its
        // own interval.
        var planIntervals = plans
            .Select(p => ChooseWindowSamplingInterval(Math.Max(0, p.EndSeconds - p.StartSeconds)))
            .ToList();
        var interval = planIntervals.Count > 0 ? planIntervals.Min() : 10d;
        // A GUID folder name keeps concurrent or repeated runs from sharing scratch space.
        var packageRoot = Path.Combine(_workspace.WorkDir, "scene_analysis_package_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(packageRoot);
        var packageSheetsDir = Path.Combine(packageRoot, "sheets");
        Directory.CreateDirectory(packageSheetsDir);
        var cacheRoot = GetSceneAnalysisCacheRoot();
        Directory.CreateDirectory(cacheRoot);

        try
        {
            // The project file goes into the package so the readme can refer to it next to the
            // sheets.
            File.Copy(_workspace.ProjectFile, Path.Combine(packageRoot, Path.GetFileName(_workspace.ProjectFile)), true);

            var index = new SceneAnalysisIndex
            {
                AppVersion = "1.0.14",
                ProjectName = projectName,
                ProjectId = projectId,
                ProjectKind = projectKind,
                SamplingIntervalSeconds = interval
            };

            for (var planNumber = 0; planNumber < plans.Count; planNumber++)
            {
                var plan = plans[planNumber];
                // Cancellation is only checked between windows here; the sampling helpers check it
                // again inside their loops.
                ct.ThrowIfCancellationRequested();
                var sourcePath = plan.SourcePath;
                // For a proxy scout the proxy file takes the place of the production source; a
                // storyboard scout leaves sourcePath null and is handled before it is used.
                if (sourcePath == null && plan.Scout?.Kind.Equals("proxy", StringComparison.OrdinalIgnoreCase) == true)
                    sourcePath = string.IsNullOrWhiteSpace(plan.Scout.ProxyFile)
                        ? null : _workspace.Resolve(plan.Scout.ProxyFile);
                // Plans without a scout must have a real local file; a missing one is reported
                // with its path.
                if (plan.Scout == null && (sourcePath == null || !File.Exists(sourcePath)))
                    throw new FileNotFoundException($"Production source file for '{plan.SourceId}' was not found.", sourcePath);
                if (plan.Scout?.Kind.Equals("proxy", StringComparison.OrdinalIgnoreCase) == true
                    && (sourcePath == null || !File.Exists(sourcePath)))
                    throw new FileNotFoundException($"Analysis proxy for '{plan.SourceId}' was not found. Run Scout Sources for Analysis again.", sourcePath);
                var start = plan.StartSeconds;
                var end = plan.EndSeconds;
                var duration = end - start;
                if (duration <= 0)
                    throw new InvalidOperationException($"Analysis window '{plan.WindowId}' has an invalid source range.");

                // Recomputed per window, e.g. a 5400 s window gets 5.0 s spacing and, being at
                // least 3600 s, seek sampling.
                var planInterval = ChooseWindowSamplingInterval(duration);
                var useSeekSampling = ShouldUseSeekSampling(duration);
                var sampleTimes = BuildSampleTimes(start, end, planInterval);
                var mode = useSeekSampling ? "seek-coarse" : "sequential";
                var planPosition = planNumber + 1;
                // Storyboard windows skip the per-window cache and FFmpeg decoding entirely; their
                // sheets are rebuilt from the cached scout images on every run.
                if (plan.Scout?.Kind.Equals("storyboard", StringComparison.OrdinalIgnoreCase) == true)
                {
                    _log($"Scene Analysis [{planPosition}/{plans.Count}] • {plan.SourceId}/{plan.WindowId}: using cached remote storyboard scout; no full video download/decode required.");
                    index.Windows.Add(await BuildStoryboardWindowAsync(plan, planInterval, packageRoot, packageSheetsDir,
                        planPosition, plans.Count, ct).ConfigureAwait(false));
                    continue;
                }
                // The cache folder is derived from identity, file length, exact range, interval
                // and mode, so changing any of these gives a fresh folder instead of reusing
                // mismatched frames.
                var windowCacheDir = GetWindowCacheDirectory(cacheRoot, plan, sourcePath!, planInterval, mode);
                var rawDir = Path.Combine(windowCacheDir, "frames");
                var cachedSheetsDir = Path.Combine(windowCacheDir, "sheets");
                var cachedIndexPath = Path.Combine(windowCacheDir, "window_index.json");
                Directory.CreateDirectory(windowCacheDir);
                // Metadata is rewritten on every run, before the cache check, so UpdatedUtc
                // reflects the latest use.
                WriteCacheMetadata(windowCacheDir, plan, sourcePath!, planInterval, mode, sampleTimes.Count);

                // A cached window can have been produced under another source ID, label or purpose
                // with the same identity and range, so those display fields are replaced with the
                // current plan's values before reuse.
                if (TryLoadCompletedWindow(cachedIndexPath, cachedSheetsDir, out var cachedWindow))
                {
                    cachedWindow!.SourceId = plan.SourceId;
                    cachedWindow.SourceLabel = plan.SourceLabel;
                    cachedWindow.WindowId = plan.WindowId;
                    cachedWindow.Purpose = plan.Purpose;
                    _log($"Scene Analysis [{planPosition}/{plans.Count}] • {plan.SourceId}/{plan.WindowId}: ✓ reusing completed cached analysis ({cachedWindow.PlannedSamples} sample(s)).");
                    ReportProgress(plan, planPosition, plans.Count, "Using cached analysis", 1, 1);
                    // Copies also check each cached sheet again and throw if one vanished since
                    // the load check.
                    CopyCachedSheetsToPackage(cachedWindow, cachedSheetsDir, packageSheetsDir);
                    index.Windows.Add(cachedWindow);
                    continue;
                }

                ReportProgress(plan, planPosition, plans.Count, "Starting", 0, sampleTimes.Count);
                // The resume counter is only logged for seek mode; the sequential helper does its
                // own cache check and logging.
                if (useSeekSampling)
                {
                    // A successful sequential decode remains opaque to FFmpeg and
                    // must still be resumed as a whole window. Only the seek path
                    // precisely reports contiguous frame_00001...frame_N output.
                    var cachedCount = CountUsableExpectedFrames(rawDir, sampleTimes.Count);
                    var resumeSuffix = cachedCount > 0
                        ? $"; resuming with {cachedCount}/{sampleTimes.Count} cached frame(s)"
                        : "";
                    _log($"Scene Analysis [{planPosition}/{plans.Count}] • {plan.SourceId}/{plan.WindowId}: {FormatTime(start)}–{FormatTime(end)} " +
                        $"(smart seek sampling every {planInterval:0.#}s; {sampleTimes.Count} frame(s); avoids full sequential decode{resumeSuffix})");
                }
                else
                {
                    _log($"Scene Analysis [{planPosition}/{plans.Count}] • {plan.SourceId}/{plan.WindowId}: {FormatTime(start)}–{FormatTime(end)} " +
                        $"(sequential sample every {planInterval:0.#}s)");
                }

                ReportProgress(plan, planPosition, plans.Count, "Sampling", 0, sampleTimes.Count);
                Directory.CreateDirectory(rawDir);
                var frames = useSeekSampling
                    ? await ExtractFramesBySeekingAsync(sourcePath!, rawDir, sampleTimes, plan, planPosition, plans.Count, ct).ConfigureAwait(false)
                    : await ExtractFramesSequentiallyAsync(sourcePath!, rawDir, start, duration, end, planInterval, sampleTimes, plan, planPosition, plans.Count, ct).ConfigureAwait(false);
                // Sequential FFmpeg output can be empty, e.g. when the range lies past the end of
                // the file.
                if (frames.Count == 0)
                    throw new InvalidOperationException($"No analysis frames were created for '{plan.WindowId}'.");

                var window = new SceneAnalysisWindow
                {
                    SourceId = plan.SourceId,
                    SourceLabel = plan.SourceLabel,
                    WindowId = plan.WindowId,
                    Purpose = plan.Purpose,
                    SourceInSeconds = start,
                    SourceOutSeconds = end,
                    SourceIn = FormatTime(start),
                    SourceOut = FormatTime(end),
                    SamplingIntervalSeconds = planInterval,
                    SamplingMode = mode,
                    PlannedSamples = sampleTimes.Count
                };

                Directory.CreateDirectory(cachedSheetsDir);
                // Each sheet holds 25 frames, e.g. 60 frames give 3 sheets at offsets 0, 25 and
                // 50.
                var totalSheets = Math.Max(1, (int)Math.Ceiling(frames.Count / 25.0));
                // Sheets already cached under the same key are reused; this count only feeds the
                // resume log and the first progress report.
                var cachedSheetCount = Enumerable.Range(1, totalSheets)
                    .Count(n => IsUsableImage(Path.Combine(cachedSheetsDir, $"sheet_{n:000}.jpg")));
                if (cachedSheetCount > 0)
                    _log($"  {plan.SourceId}/{plan.WindowId} • resuming contact sheets: {cachedSheetCount}/{totalSheets} already cached.");
                ReportProgress(plan, planPosition, plans.Count, "Building contact sheets", cachedSheetCount, totalSheets);
                for (var offset = 0; offset < frames.Count; offset += 25)
                {
                    ct.ThrowIfCancellationRequested();
                    // The last batch may be shorter than 25; CreateContactSheet leaves the unused
                    // tiles black.
                    var batch = frames.Skip(offset).Take(25).ToList();
                    var sheetNumber = offset / 25 + 1;
                    // The package name carries source and window so sheets from many windows can
                    // share one sheets/ folder, while the cache copy keeps the short sheet_NNN.jpg
                    // name inside its window folder.
                    var sheetName = $"{Safe(plan.SourceId)}__{Safe(plan.WindowId)}__sheet_{sheetNumber:000}.jpg";
                    var sheetPath = Path.Combine(cachedSheetsDir, $"sheet_{sheetNumber:000}.jpg");
                    // Cell metadata is always rebuilt from the frame times, even when the sheet
                    // image itself comes from the cache.
                    var cells = new List<SceneAnalysisCell>();
                    for (var i = 0; i < batch.Count; i++)
                    {
                        var t = batch[i].SourceTimeSeconds;
                        cells.Add(new SceneAnalysisCell { Cell = i + 1, SourceTimeSeconds = t, SourceTime = FormatTime(t) });
                    }

                    // An existing but unreadable sheet, e.g. left by a crash mid-save, is deleted
                    // and redrawn.
                    if (!IsUsableImage(sheetPath))
                    {
                        TryDeleteFile(sheetPath);
                        CreateContactSheet(batch.Select(x => x.File).ToList(), sheetPath, localIndex =>
                        {
                            var t = batch[localIndex].SourceTimeSeconds;
                            return $"{localIndex + 1:00}  {FormatTime(t)}";
                        });
                    }
                    window.Sheets.Add(new SceneAnalysisSheet { File = "sheets/" + sheetName, SheetNumber = sheetNumber, Cells = cells });
                    ReportProgress(plan, planPosition, plans.Count, "Building contact sheets", sheetNumber, totalSheets);
                }

                // Written only after every sheet exists, so TryLoadCompletedWindow never sees an
                // index whose sheets are missing.
                SaveWindowIndex(cachedIndexPath, window);
                CopyCachedSheetsToPackage(window, cachedSheetsDir, packageSheetsDir);

                index.Windows.Add(window);
                ReportProgress(plan, planPosition, plans.Count, "Complete", 1, 1);

                // Cleanup of the transient per-frame directory is deliberately
                // best-effort: the completed window index and sheets are
                // already cached, and cleanup races must not turn a successful
                // package into a reported analysis failure.
                try { if (Directory.Exists(rawDir)) Directory.Delete(rawDir, true); } catch { }
            }

            // Copies the shared serializer options so turning on indentation does not change
            // FcJson.Options for other callers.
            var options = new JsonSerializerOptions(FcJson.Options) { WriteIndented = true };
            File.WriteAllText(Path.Combine(packageRoot, "scene_index.json"), JsonSerializer.Serialize(index, options));
            File.WriteAllText(Path.Combine(packageRoot, "README_FOR_CHATGPT.md"), buildReadme(interval));
            // The output folder may not exist yet; GetFullPath makes a relative outputZip
            // resolvable.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputZip))!);
            // ZipFile.CreateFromDirectory refuses to overwrite an existing archive, so an older
            // zip at the same path is removed first.
            if (File.Exists(outputZip)) File.Delete(outputZip);
            // With includeBaseDirectory false, the project file, scene_index.json, the readme and
            // sheets/ sit at the archive root.
            ZipFile.CreateFromDirectory(packageRoot, outputZip, CompressionLevel.Optimal, false);

            // Persist the archive path so Editorial Candidate Discovery can use
            // the most recent contact-sheet analysis.
            try
            {
                // State is reloaded instead of reusing the state argument, so only this pointer
                // changes on top of whatever was saved meanwhile.
                var latestState = _workspace.LoadState();
                latestState.LatestSceneAnalysisZip = Path.GetFullPath(outputZip);
                _workspace.SaveState(latestState);
            }
            catch (Exception statePointerEx)
            {
                _log("WARNING: Scene Analysis was created, but WELTETEC could not remember its archive path for Editorial Candidate Discovery: " + statePointerEx.Message);
            }
            _log("✓ Scene analysis created: " + outputZip);
            return outputZip;
        }
        catch (OperationCanceledException)
        {
            _log("Scene Analysis paused. Completed source/windows and partial smart-seek samples were kept in the persistent source cache; run Create Scene Analysis again to continue.");
            throw;
        }
        finally
        {
            // The package work directory is transient scratch space. Keep the
            // workspace clean even when analysis is interrupted; the per-window
            // cache above is the resumable checkpoint.
            try { if (Directory.Exists(packageRoot)) Directory.Delete(packageRoot, true); } catch { }
        }
    }

    /// <summary>
    /// Builds a window from a storyboard scout, where each fragment image is a grid of frames
    /// spaced 1/Fps seconds apart. It lists every cell inside the plan's range in time order, thins
    /// them to at least one sampling interval apart, cuts each kept cell into a 320x180 frame, and
    /// tiles those into 25-cell sheets written straight into the package. Nothing is written to the
    /// per-window cache.
    /// </summary>
    private async Task<SceneAnalysisWindow> BuildStoryboardWindowAsync(SceneAnalysisPlan plan,
        double requestedInterval, string packageRoot, string packageSheetsDir,
        int planNumber, int planCount, CancellationToken ct)
    {
        var scout = plan.Scout ?? throw new InvalidOperationException("Storyboard scout metadata is missing.");
        // Any zero or negative grid or rate value would divide by zero or produce empty cells, so
        // the scout is rejected up front.
        if (scout.Rows <= 0 || scout.Columns <= 0 || scout.Width <= 0 || scout.Height <= 0 || scout.Fps <= 0)
            throw new InvalidOperationException($"Storyboard scout for '{plan.SourceId}' is invalid. Run Scout Sources for Analysis again.");

        // Spacing between neighbouring storyboard cells, e.g. Fps 0.5 gives 2 s; the sampling
        // interval is never finer than this.
        var changedSampleOffset = 1.0 / scout.Fps;
        var interval = Math.Max(changedSampleOffset, requestedInterval);
        var cells = new List<StoryboardCellSample>();
        var maxCells = scout.Rows * scout.Columns;
        // Walk fragments in original source-timestamp order so the collected
        // cells stay chronological.
        foreach (var fragment in scout.Fragments.OrderBy(x => x.SourceStartSeconds))
        {
            ct.ThrowIfCancellationRequested();
            // Cells used in a fragment follow its duration, e.g. 10 s at Fps 0.5 gives 5 cells,
            // capped at the grid size, e.g. 25 for 5x5, and never below 1.
            var columnsUsed = Math.Clamp((int)Math.Round(fragment.DurationSeconds * scout.Fps), 1, maxCells);
            for (var cellIndex = 0; cellIndex < columnsUsed; cellIndex++)
            {
                var time = fragment.SourceStartSeconds + cellIndex / scout.Fps;
                // The start bound has a 1 ms tolerance for rounding in fragment times; the end
                // bound is exclusive.
                if (time + 0.001 < plan.StartSeconds || time >= plan.EndSeconds)
                    continue;
                cells.Add(new StoryboardCellSample(_workspace.Resolve(fragment.LocalFile), cellIndex, time));
            }
        }
        if (cells.Count == 0)
            throw new InvalidOperationException($"Storyboard scout contains no frames in the requested window for '{plan.SourceId}/{plan.WindowId}'.");

        // Keep cells spaced at least one sampling interval apart, with a small
        // tolerance of about half a storyboard frame.
        var selected = new List<StoryboardCellSample>();
        var nextAllowed = plan.StartSeconds;
        foreach (var cell in cells.OrderBy(x => x.SourceTimeSeconds))
        {
            // With Fps 0.5 the tolerance is 1.1 s, so with a 5 s interval a cell at 4 s after the
            // last pick is accepted because 4 + 1.1 ≥ 5; the first cell is always kept.
            if (selected.Count == 0 || cell.SourceTimeSeconds + changedSampleOffset * 0.55 >= nextAllowed)
            {
                selected.Add(cell);
                nextAllowed = cell.SourceTimeSeconds + interval;
            }
        }
        if (selected.Count == 0) selected.Add(cells[0]);

        // Hashing source and window keeps temp folders of different plans apart; the folder lies
        // inside packageRoot and goes away with it.
        var tempDir = Path.Combine(packageRoot, "storyboard_frames_" + FcHash.Short(plan.SourceId + "|" + plan.WindowId, 10));
        Directory.CreateDirectory(tempDir);
        var frames = new List<SampledFrame>(selected.Count);
        var decodableSheets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ReportProgress(plan, planNumber, planCount, "Reading storyboard scout", 0, selected.Count);
        for (var i = 0; i < selected.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var originalSheet = selected[i].File;
            // Each fragment sheet is decoded, or normalized, once and reused for all its cells.
            if (!decodableSheets.TryGetValue(originalSheet, out var decodableSheet))
            {
                decodableSheet = await EnsureDecodableStoryboardSheetAsync(originalSheet, tempDir, ct).ConfigureAwait(false);
                decodableSheets[originalSheet] = decodableSheet;
            }
            // Frames are renumbered from 1 in selection order, independent of their position in
            // the fragment.
            var frame = Path.Combine(tempDir, $"frame_{i + 1:00000}.jpg");
            ExtractStoryboardCell(decodableSheet, selected[i].CellIndex, scout.Rows, scout.Columns, frame);
            frames.Add(new SampledFrame { File = frame, SourceTimeSeconds = selected[i].SourceTimeSeconds });
            // Progress is reported every 25 frames and at the end, not per frame.
            if ((i + 1) % 25 == 0 || i + 1 == selected.Count)
                ReportProgress(plan, planNumber, planCount, "Reading storyboard scout", i + 1, selected.Count);
        }

        var window = new SceneAnalysisWindow
        {
            SourceId = plan.SourceId,
            SourceLabel = plan.SourceLabel,
            WindowId = plan.WindowId,
            Purpose = plan.Purpose,
            SourceInSeconds = plan.StartSeconds,
            SourceOutSeconds = plan.EndSeconds,
            SourceIn = FormatTime(plan.StartSeconds),
            SourceOut = FormatTime(plan.EndSeconds),
            SamplingIntervalSeconds = interval,
            SamplingMode = "remote-storyboard-scout",
            PlannedSamples = frames.Count
        };
        var totalSheets = Math.Max(1, (int)Math.Ceiling(frames.Count / 25.0));
        ReportProgress(plan, planNumber, planCount, "Building contact sheets", 0, totalSheets);
        for (var offset = 0; offset < frames.Count; offset += 25)
        {
            ct.ThrowIfCancellationRequested();
            var batch = frames.Skip(offset).Take(25).ToList();
            var sheetNumber = offset / 25 + 1;
            var sheetName = $"{Safe(plan.SourceId)}__{Safe(plan.WindowId)}__sheet_{sheetNumber:000}.jpg";
            var sheetPath = Path.Combine(packageSheetsDir, sheetName);
            CreateContactSheet(batch.Select(x => x.File).ToList(), sheetPath,
                localIndex => $"{localIndex + 1:00}  {FormatTime(batch[localIndex].SourceTimeSeconds)}");
            window.Sheets.Add(new SceneAnalysisSheet
            {
                File = "sheets/" + sheetName,
                SheetNumber = sheetNumber,
                Cells = batch.Select((x, localIndex) => new SceneAnalysisCell
                {
                    Cell = localIndex + 1,
                    SourceTimeSeconds = x.SourceTimeSeconds,
                    SourceTime = FormatTime(x.SourceTimeSeconds)
                }).ToList()
            });
            ReportProgress(plan, planNumber, planCount, "Building contact sheets", sheetNumber, totalSheets);
        }
        try { Directory.Delete(tempDir, true); } catch { }
        ReportProgress(plan, planNumber, planCount, "Complete", 1, 1);
        return window;
    }

    /// <summary>
    /// Returns a path that System.Drawing can open: the original sheet if it decodes with non-zero
    /// size, otherwise a PNG made once by FFmpeg into tempDir. The PNG name comes from a hash of
    /// the sheet's full path, so repeated calls for the same sheet reuse the file. Both a failed
    /// FFmpeg run and an undecodable result throw, keeping the first decode error as inner
    /// exception.
    /// </summary>
    private async Task<string> EnsureDecodableStoryboardSheetAsync(string sheetPath, string tempDir, CancellationToken ct)
    {
        // Most storyboard sheets decode directly. Sheets that Windows cannot
        // decode are normalized once with FFmpeg into the transient package
        // directory.
        try
        {
            using var image = Image.FromFile(sheetPath);
            if (image.Width > 0 && image.Height > 0) return sheetPath;
        }
        catch (Exception directDecodeError)
        {
            if (_tools.FfmpegPath == null)
                throw new InvalidOperationException($"Storyboard sheet '{Path.GetFileName(sheetPath)}' uses an image encoding Windows cannot decode directly. Run Setup / Update Tools so WELTETEC can normalize it with FFmpeg.", directDecodeError);
            var normalized = Path.Combine(tempDir, "decoded_" + FcHash.Short(Path.GetFullPath(sheetPath), 16) + ".png");
            if (!File.Exists(normalized))
            {
                var decoded = await _runner.RunWithResultAsync(_tools.FfmpegPath, new[]
                {
                    "-hide_banner", "-loglevel", "error", "-i", sheetPath,
                    "-frames:v", "1", "-q:v", "2", "-y", normalized
                }, ct, false, true, null).ConfigureAwait(false);
                // The same 256-byte floor as IsUsableImage rejects empty or truncated FFmpeg
                // output.
                if (decoded.ExitCode != 0 || !File.Exists(normalized) || new FileInfo(normalized).Length < 256)
                    throw new InvalidOperationException($"WELTETEC could not decode storyboard sheet '{Path.GetFileName(sheetPath)}'. Run Scout Sources for Analysis again for this source; the cached sheet may be incomplete or use an unsupported payload.", directDecodeError);
            }
            try
            {
                using var normalizedImage = Image.FromFile(normalized);
                if (normalizedImage.Width <= 0 || normalizedImage.Height <= 0)
                    throw new InvalidOperationException("Decoded storyboard image has no dimensions.");
                return normalized;
            }
            catch (Exception normalizedDecodeError)
            {
                throw new InvalidOperationException($"Storyboard sheet '{Path.GetFileName(sheetPath)}' could not be normalized for Scene Analysis. Run Scout Sources for Analysis again for this source.", normalizedDecodeError);
            }
        }
        // Reached when the direct decode succeeded but reported a zero width or height.
        throw new InvalidOperationException($"Storyboard sheet '{Path.GetFileName(sheetPath)}' could not be decoded.");
    }

    /// <summary>
    /// Cuts one grid cell out of a storyboard sheet and letterboxes it into a 320x180 JPEG. Cells
    /// run row by row, e.g. with 5 columns, index 7 is column 2, row 1. Cell size is the integer
    /// share of the sheet size, and the last column or row is clipped to the image edge.
    /// </summary>
    private static void ExtractStoryboardCell(string sheetPath, int cellIndex, int rows, int columns, string output)
    {
        using var sheet = Image.FromFile(sheetPath);
        var cellWidth = Math.Max(1, sheet.Width / Math.Max(1, columns));
        var cellHeight = Math.Max(1, sheet.Height / Math.Max(1, rows));
        var col = cellIndex % columns;
        var row = cellIndex / columns;
        if (row >= rows) throw new InvalidOperationException($"Storyboard cell {cellIndex} exceeds the sheet grid.");
        var source = new Rectangle(col * cellWidth, row * cellHeight,
            Math.Min(cellWidth, sheet.Width - col * cellWidth), Math.Min(cellHeight, sheet.Height - row * cellHeight));
        using var bmp = new Bitmap(320, 180, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Black);
        // Fits the cell inside 320x180 while keeping its aspect ratio, e.g. a 160x120 cell scales
        // by min(2, 1.5) = 1.5 to 240x180 and is centred at x = 40.
        var scale = Math.Min(320.0 / source.Width, 180.0 / source.Height);
        var newW = Math.Max(1, (int)Math.Round(source.Width * scale));
        var newH = Math.Max(1, (int)Math.Round(source.Height * scale));
        var target = new Rectangle((320 - newW) / 2, (180 - newH) / 2, newW, newH);
        g.DrawImage(sheet, target, source, GraphicsUnit.Pixel);
        bmp.Save(output, ImageFormat.Jpeg);
    }

    /// <summary>
    /// Sequential sampling runs a single FFmpeg decode over [start, start + duration] with an
    /// fps=1/interval filter, scaled and padded to 320x180. If some of the expected frames are
    /// already cached from an earlier run, it does not decode again: a full set is returned as is,
    /// and a partial set is completed by ExtractFramesBySeekingAsync, which only fills the missing
    /// timestamps.
    /// </summary>
    private async Task<List<SampledFrame>> ExtractFramesSequentiallyAsync(
        string sourcePath,
        string rawDir,
        double start,
        double duration,
        double end,
        double interval,
        IReadOnlyList<double> sampleTimes,
        SceneAnalysisPlan plan,
        int planNumber,
        int planCount,
        CancellationToken ct)
    {
        var cachedCount = CountUsableExpectedFrames(rawDir, sampleTimes.Count);
        if (cachedCount > 0)
        {
            if (cachedCount >= sampleTimes.Count)
            {
                _log($"  {plan.SourceId}/{plan.WindowId} • reusing {sampleTimes.Count} cached sequential sample(s).");
                ReportProgress(plan, planNumber, planCount, "Sampling", sampleTimes.Count, sampleTimes.Count);
                return sampleTimes.Select((time, i) => new SampledFrame
                {
                    File = Path.Combine(rawDir, $"frame_{i + 1:00000}.jpg"),
                    SourceTimeSeconds = time
                }).ToList();
            }

            _log($"  {plan.SourceId}/{plan.WindowId} • resume checkpoint: {cachedCount}/{sampleTimes.Count} sequential sample(s) already cached; filling only missing timestamp(s) by seek.");
            return await ExtractFramesBySeekingAsync(sourcePath, rawDir, sampleTimes, plan, planNumber, planCount, ct).ConfigureAwait(false);
        }

        // FFmpeg numbers outputs frame_00001.jpg upward, matching the names the cache checks
        // expect.
        var outputPattern = Path.Combine(rawDir, "frame_%05d.jpg");
        var exitCode = await _runner.RunAsync(_tools.FfmpegPath!, new[]
        {
            "-hide_banner", "-loglevel", "error",
            "-ss", start.ToString("0.###", CultureInfo.InvariantCulture),
            "-t", duration.ToString("0.###", CultureInfo.InvariantCulture),
            "-i", sourcePath,
            "-vf", "fps=1/" + interval.ToString("0.###", CultureInfo.InvariantCulture)
                    + ",scale=320:180:force_original_aspect_ratio=decrease,pad=320:180:(ow-iw)/2:(oh-ih)/2",
            "-q:v", "5", "-an", "-y", outputPattern
        }, ct, null, true, true).ConfigureAwait(false);
        if (exitCode != 0)
            throw new InvalidOperationException($"FFmpeg failed while sampling '{plan.WindowId}'.");

        // Frames are paired with sampleTimes by sorted name and capped at the planned count;
        // unreadable files are skipped, so the result can be shorter than planned.
        var frames = Directory.EnumerateFiles(rawDir, "frame_*.jpg")
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .Where(IsUsableImage)
            .Select((file, i) => new SampledFrame
            {
                File = file,
                SourceTimeSeconds = i < sampleTimes.Count ? sampleTimes[i] : Math.Min(end, start + i * interval)
            })
            .Take(sampleTimes.Count)
            .ToList();
        ReportProgress(plan, planNumber, planCount, "Sampling", frames.Count, sampleTimes.Count);
        return frames;
    }

    /// <summary>
    /// Samples by seeking FFmpeg straight to each timestamp instead of decoding the whole range,
    /// which is what keeps windows of an hour or more affordable. Frames already valid on disk are
    /// kept; the rest are fetched in batches of up to 12, each sample being a separate seeked input
    /// mapped to its own one-frame output. Invalid batch outputs are retried one at a time, and a
    /// failed retry throws, so every pass either completes its batch or stops the method.
    /// </summary>
    private async Task<List<SampledFrame>> ExtractFramesBySeekingAsync(
        string sourcePath,
        string rawDir,
        IReadOnlyList<double> sampleTimes,
        SceneAnalysisPlan plan,
        int planNumber,
        int planCount,
        CancellationToken ct)
    {
        Directory.CreateDirectory(rawDir);
        const string vf = "scale=320:180:force_original_aspect_ratio=decrease,pad=320:180:(ow-iw)/2:(oh-ih)/2";
        var samples = sampleTimes.Select((time, index) => new SeekSample
        {
            Index = index,
            Time = time,
            Output = Path.Combine(rawDir, $"frame_{index + 1:00000}.jpg")
        }).ToList();

        var completedIndexes = new HashSet<int>();
        foreach (var sample in samples)
        {
            // Broken leftovers from an interrupted run are deleted so FFmpeg writes fresh files
            // and the validity checks below are not fooled by old data.
            if (IsUsableImage(sample.Output)) completedIndexes.Add(sample.Index);
            else if (File.Exists(sample.Output)) TryDeleteFile(sample.Output);
        }
        var cachedCount = completedIndexes.Count;
        if (cachedCount > 0)
        {
            _log($"  {plan.SourceId}/{plan.WindowId} • resume checkpoint: {cachedCount}/{sampleTimes.Count} smart-seek frame(s) already cached.");
            ReportProgress(plan, planNumber, planCount, "Resuming sampling", cachedCount, sampleTimes.Count);
        }
        while (cachedCount < samples.Count)
        {
            ct.ThrowIfCancellationRequested();
            // Always takes the earliest pending samples, e.g. 30 missing frames are fetched as
            // batches of 12, 12 and 6.
            var until = samples.Where(x => !completedIndexes.Contains(x.Index)).Take(12).ToList();
            if (until.Count == 0) break;

            var args = new List<string> { "-hide_banner", "-loglevel", "error" };
            foreach (var sample in until)
            {
                args.Add("-ss");
                args.Add(sample.Time.ToString("0.###", CultureInfo.InvariantCulture));
                args.Add("-i");
                args.Add(sourcePath);
            }
            for (var inputIndex = 0; inputIndex < until.Count; inputIndex++)
            {
                // Output N is tied to input N's first video stream, so each file holds exactly the
                // frame seeked for that timestamp.
                args.Add("-map"); args.Add($"{inputIndex}:v:0");
                args.Add("-frames:v"); args.Add("1");
                args.Add("-vf"); args.Add(vf);
                args.Add("-q:v"); args.Add("5");
                args.Add("-y");
                args.Add(until[inputIndex].Output);
            }

            var exitCode = await _runner.RunAsync(_tools.FfmpegPath!, args, ct, null, false, false).ConfigureAwait(false);

            // A batched input map is the fast path. Some codecs, malformed key-
            // frame indexes or stream-copy quirks can make one multi-input
            // decode attempt produce a truncated JPEG while single seeks work.
            // Name every invalid output and retry it with the proven
            // one-sample seek path instead of failing the whole source.
            var firstAttemptFailures = until.Where(x => !IsUsableImage(x.Output)).ToList();
            // A non-zero exit with every output valid still logs the retry line, with a count of 0
            // samples.
            if (exitCode != 0 || firstAttemptFailures.Count > 0)
            {
                _log($"  {plan.SourceId}/{plan.WindowId} • seek batch needed a compatibility retry; retrying {firstAttemptFailures.Count} missing sample(s) individually.");
                foreach (var sample in firstAttemptFailures)
                {
                    ct.ThrowIfCancellationRequested();
                    TryDeleteFile(sample.Output);
                    var singleExitCode = await _runner.RunAsync(_tools.FfmpegPath!, new[]
                    {
                        "-hide_banner", "-loglevel", "error",
                        "-ss", sample.Time.ToString("0.###", CultureInfo.InvariantCulture),
                        "-i", sourcePath,
                        "-frames:v", "1",
                        "-vf", vf,
                        "-q:v", "5", "-an", "-y", sample.Output
                    }, ct, null, false, false).ConfigureAwait(false);
                    if (singleExitCode != 0 || !IsUsableImage(sample.Output))
                    {
                        throw new InvalidOperationException(
                            $"FFmpeg could not seek to {FormatTime(sample.Time)} while sampling '{plan.WindowId}'.");
                    }
                }
            }

            // Completion is judged again from the files on disk, not from exit codes.
            foreach (var sample in until)
                if (IsUsableImage(sample.Output)) completedIndexes.Add(sample.Index);
            cachedCount = completedIndexes.Count;

            var complete = completedIndexes.Count;
            // Example: 36 of 120 frames gives 30%; Max(1, ...) avoids dividing by zero for an
            // empty sample list.
            var percent = complete * 100.0 / Math.Max(1, sampleTimes.Count);
            _log($"  {plan.SourceId}/{plan.WindowId} • smart seek: {complete}/{sampleTimes.Count} frame(s) ({percent:0}%)");
            ReportProgress(plan, planNumber, planCount, "Sampling", complete, sampleTimes.Count);
        }

        // A final check that every planned index has a valid file before the frames are handed on
        // for sheet building.
        if (cachedCount != samples.Count)
            throw new InvalidOperationException($"Scene Analysis expected {samples.Count} sampled frame(s) for '{plan.WindowId}' but only {cachedCount} valid frame(s) are available.");

        return samples.Select(x => new SampledFrame { File = x.Output, SourceTimeSeconds = x.Time }).ToList();
    }

    /// <summary>
    /// One planned seek: its position in sampleTimes, its source time and its fixed output file.
    /// </summary>
    private sealed class SeekSample
    {
        public int Index { get; init; }
        public double Time { get; init; }
        public string Output { get; init; } = "";
    }

    /// <summary>
    /// The cache lives beside the application settings rather than in the workspace, so it survives
    /// package cleanup and is shared across projects.
    /// </summary>
    private string GetSceneAnalysisCacheRoot()
    {
        return Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "scene-analysis-cache",
            "v" + SceneAnalysisCacheFormatVersion.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Names the cache folder of one window as a 28-character FcHash of its defining values joined
    /// by newlines. Identity is the normalized source identity when there is one, otherwise the
    /// full lowercased local path plus its last write time; the file length is always included, so
    /// a replaced file of a different size gets a new folder.
    /// </summary>
    private static string GetWindowCacheDirectory(string cacheRoot, SceneAnalysisPlan plan,
        string sourcePath, double interval, string mode)
    {
        var file = new FileInfo(sourcePath);
        var identity = !string.IsNullOrWhiteSpace(plan.SourceIdentity)
            ? "source:" + plan.SourceIdentity.Trim().TrimEnd('/').ToLowerInvariant()
            : $"local:{Path.GetFullPath(sourcePath).ToLowerInvariant()}|write:{file.LastWriteTimeUtc.Ticks}";
        var cacheKey = FcHash.Short(string.Join("\n",
            $"cache={SceneAnalysisCacheFormatVersion}",
            identity,
            $"length={file.Length}",
            // Keep the full round-trip precision of source offsets in the
            // cache identity.
            "start=" + plan.StartSeconds.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            "end=" + plan.EndSeconds.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            "interval=" + interval.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            "mode=" + mode), 28);

        return Path.Combine(cacheRoot, cacheKey);
    }

    /// <summary>
    /// Returns Safe(value) cut to at most 32 characters.
    /// </summary>
    private static string CacheNamePart(string value)
    {
        var safe = Safe(value);
        return safe.Length <= 32 ? safe : safe[..32];
    }

    private static string BuildSourceIdentity(FcSource source)
    {
        // Keep the stable registry/resource identity separate from the media
        // object currently produced for a window. Download Required Footage
        // may remap that object to a cacheable finite derived clip; a retry
        // then has a different local filename but should continue the same
        // completed per-window analysis. Derived bounds are part of the key
        // so overlapping ranges of one source still get precise cache entries.
        var identity = string.IsNullOrWhiteSpace(source.Url) ? "" : source.Url.Trim().TrimEnd('/').ToLowerInvariant();
        // A missing bound is written as 0, e.g. start 30 with no end gives "|derived:30-0".
        if (source.DerivedRangeStart.HasValue || source.DerivedRangeEnd.HasValue)
            identity += "|derived:" + source.DerivedRangeStart.GetValueOrDefault().ToString("R", CultureInfo.InvariantCulture)
                + "-" + source.DerivedRangeEnd.GetValueOrDefault().ToString("R", CultureInfo.InvariantCulture);
        return identity;
    }

    /// <summary>
    /// Writes cache_meta.json describing what a window folder holds; reuse decisions rely on
    /// window_index.json and the sheet images instead.
    /// </summary>
    private static void WriteCacheMetadata(string windowCacheDir, SceneAnalysisPlan plan, string sourcePath,
        double interval, string mode, int plannedSamples)
    {
        try
        {
            var file = new FileInfo(sourcePath);
            var metadata = new SceneAnalysisCacheMetadata
            {
                CacheFormatVersion = SceneAnalysisCacheFormatVersion,
                SourceId = plan.SourceId,
                WindowId = plan.WindowId,
                SourcePath = Path.GetFullPath(sourcePath),
                SourceLength = file.Length,
                SourceWriteUtcTicks = file.LastWriteTimeUtc.Ticks,
                SourceInSeconds = plan.StartSeconds,
                SourceOutSeconds = plan.EndSeconds,
                SamplingIntervalSeconds = interval,
                SamplingMode = mode,
                PlannedSamples = plannedSamples,
                UpdatedUtc = DateTime.UtcNow
            };
            var options = new JsonSerializerOptions(FcJson.Options) { WriteIndented = true };
            File.WriteAllText(Path.Combine(windowCacheDir, "cache_meta.json"), JsonSerializer.Serialize(metadata, options));
        }
        catch
        {
            // This metadata file is useful to inspect and prune the cache,
            // but must never abort analysis.
        }
    }

    /// <summary>
    /// Treats a window as complete only when its index parses, lists at least one sheet, and every
    /// listed sheet exists in the cache and decodes; any failure, including bad JSON, returns false
    /// so the window is rebuilt.
    /// </summary>
    private static bool TryLoadCompletedWindow(string cachedIndexPath, string cachedSheetsDir,
        out SceneAnalysisWindow? window)
    {
        window = null;
        if (!File.Exists(cachedIndexPath)) return false;
        try
        {
            var loaded = FcJson.Load<SceneAnalysisWindow>(cachedIndexPath);
            if (loaded.Sheets.Count == 0) return false;
            foreach (var sheet in loaded.Sheets)
            {
                var path = Path.Combine(cachedSheetsDir, $"sheet_{sheet.SheetNumber:000}.jpg");
                if (!IsUsableImage(path)) return false;
            }
            window = loaded;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the target, so an interrupted write never
    /// leaves a half-written window_index.json that later reads as complete.
    /// </summary>
    private static void SaveWindowIndex(string path, SceneAnalysisWindow window)
    {
        var options = new JsonSerializerOptions(FcJson.Options) { WriteIndented = true };
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(window, options));
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Copies each cached sheet_NNN.jpg into the package under the file name stored in the sheet's
    /// File entry, replacing '/' so "sheets/x.jpg" yields "x.jpg".
    /// </summary>
    private static void CopyCachedSheetsToPackage(SceneAnalysisWindow window, string cachedSheetsDir, string packageSheetsDir)
    {
        Directory.CreateDirectory(packageSheetsDir);
        foreach (var sheet in window.Sheets)
        {
            var cached = Path.Combine(cachedSheetsDir, $"sheet_{sheet.SheetNumber:000}.jpg");
            if (!IsUsableImage(cached))
                throw new InvalidOperationException($"Cached Scene Analysis sheet {sheet.SheetNumber} for '{window.SourceId}/{window.WindowId}' is missing or invalid.");
            var name = Path.GetFileName(sheet.File.Replace('/', Path.DirectorySeparatorChar));
            File.Copy(cached, Path.Combine(packageSheetsDir, name), true);
        }
    }

    /// <summary>
    /// Checks only the names frame_00001 to frame_N, e.g. expectedCount 3 checks frame_00001 to
    /// frame_00003 and ignores extra files.
    /// </summary>
    private static int CountUsableExpectedFrames(string rawDir, int expectedCount)
    {
        if (!Directory.Exists(rawDir)) return 0;
        var count = 0;
        for (var i = 1; i <= expectedCount; i++)
        {
            var file = Path.Combine(rawDir, $"frame_{i:00000}.jpg");
            if (IsUsableImage(file)) count++;
        }
        return count;
    }

    /// <summary>
    /// A file counts as usable if it is at least 256 bytes and System.Drawing can open it with
    /// non-zero size; any exception, such as a truncated JPEG, counts as unusable.
    /// </summary>
    private static bool IsUsableImage(string path)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length < 256) return false;
            using var image = Image.FromFile(path);
            return image.Width > 0 && image.Height > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletion failures are swallowed; callers check the file again afterwards or overwrite it.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Plans timestamps from start every interval, e.g. start 0, end 10, interval 3 gives
    /// ceil(10/3) = 4 times: 0, 3, 6, 9. Times are capped at 0.05 s before end so a seek never
    /// lands on the last instant, e.g. end 6.02 turns a planned 6 into 5.97, and a time within 1 ms
    /// of the previous one is dropped.
    /// </summary>
    private static List<double> BuildSampleTimes(double start, double end, double interval)
    {
        var duration = Math.Max(0, end - start);
        if (duration <= 0) return new List<double>();
        // Intervals below 0.25 s are raised to 0.25 s, which limits the sample count for tiny
        // intervals.
        interval = Math.Max(0.25, interval);
        var count = Math.Max(1, (int)Math.Ceiling(duration / interval));
        var times = new List<double>(count);
        for (var i = 0; i < count; i++)
        {
            var t = Math.Min(start + i * interval, Math.Max(start, end - 0.05));
            if (times.Count == 0 || t - times[^1] > 0.001)
                times.Add(t);
        }
        return times;
    }

    /// <summary>
    /// Windows of 3600 s or more are seeked frame by frame; shorter ones use one sequential decode.
    /// </summary>
    private static bool ShouldUseSeekSampling(double windowSeconds)
    {
        return windowSeconds >= 3600;
    }

    /// <summary>
    /// Longer windows get coarser sampling so frame and sheet counts stay bounded, e.g. 900 s gives
    /// 2 s (450 frames, 18 sheets). Past 21600 s the interval grows as duration / 1200 rounded to
    /// 0.1, e.g. 30000 s gives 25 s, keeping such windows near 1200 frames.
    /// </summary>
    private static double ChooseWindowSamplingInterval(double windowSeconds)
    {
        if (windowSeconds <= 1800) return 2.0;
        if (windowSeconds <= 3600) return 3.0;
        if (windowSeconds <= 7200) return 5.0;
        if (windowSeconds <= 14400) return 8.0;
        if (windowSeconds <= 21600) return 10.0;
        return Math.Max(10.0, Math.Round(windowSeconds / 1200.0, 1));
    }

    /// <summary>
    /// The readme text tells the reader of the package how to use it; it names scene_index.json
    /// fields such as samplingIntervalSeconds and samplingMode, so renaming those fields means
    /// editing this text too. {interval:0.#} prints 2.0 as "2" and 2.5 as "2.5".
    /// </summary>
    private static string BuildSemanticReadme(SemanticFcProject p, double interval) => $"""
        # WelleTro scene analysis

        Project: {p.Name}
        Project kind: semantic/director
        Semantic recipe schema: {p.Schema} v{p.SchemaVersion}
        Base/densest sampling interval: {interval:0.#} seconds
        Sampling strategy: adaptive per-window. Long windows may use a coarser seek-based first pass; read each window's `samplingIntervalSeconds` and `samplingMode` in `scene_index.json`.

        ## What ChatGPT should do

        This is NOT a request to upload or reconstruct full production videos. Contact sheets may come from local full media, a tiny cached remote storyboard, or a low-resolution analysis proxy. Every labelled timestamp still refers to the ORIGINAL remote/source timeline.

        1. Read the included original `.ftproject` (or legacy `.fcproject`) and its semantic `selector` instructions.
        2. Inspect the contact sheets under `sheets/`. Every cell is labelled with its exact source timestamp.
        3. Choose suitable source moments for every semantic timeline beat, respecting `mustContain`, `mustNotContain`, uniqueness/reuse rules, and the requested timeline durations.
        4. Return a NEW render-ready `.ftproject` using WelleTro format_version 2.
        5. Every video timeline item MUST contain: `timeline_start`, `duration`, `source_id`, and exact `source_start` in seconds.
        6. Do NOT return `timelineIn`, `timelineOut`, `source`, or `selector` fields in the render-ready file.
        7. Preserve the master narration timing. If a semantic beat asks for multiple subclips, split it into stable segment IDs whose durations exactly fill that beat.
        8. Keep source media local; do not ask the user to upload full videos. After exact timestamps are resolved, WELTETEC can use **Download Required Footage** to fetch only timeline-used ranges at production quality.

        `scene_index.json` maps every contact-sheet cell to an exact ORIGINAL-source timestamp, including sheets generated from remote scouts.
        """;

    /// <summary>
    /// Same layout as the semantic readme but for an already render-ready project, listing the
    /// analysed source IDs and asking for targeted edits that keep the existing timeline.
    /// </summary>
    private static string BuildRenderReadyReadme(FcProject p, double interval, string sourceList) => $"""
        # WelleTro scene analysis

        Project: {p.ProjectName}
        Project kind: render-ready format 2
        Analysed source IDs: {sourceList}
        Base/densest sampling interval: {interval:0.#} seconds
        Sampling strategy: adaptive per-window. Long windows may use a coarser seek-based first pass; read each window's `samplingIntervalSeconds` and `samplingMode` in `scene_index.json`.

        ## What ChatGPT should do

        This is source-pool inspection for an ALREADY render-ready project. The existing timeline, narration, subtitles, audio routing and other project settings remain authoritative unless the user explicitly asks to change them. Contact sheets can be generated from local production media or analysis-only remote scouts; their labels always use ORIGINAL-source timestamps.

        1. Read the included original `.ftproject` (or legacy `.fcproject`) for the existing timeline and project context.
        2. Inspect the contact sheets under `sheets/`. Every cell is labelled with its exact source timestamp.
        3. Use the analysed registered sources to identify real footage moments requested by the user (for example a particular scene, battle, character, spell, menu or artwork) instead of inventing timestamps.
        4. When changing footage, make targeted render-ready timeline edits/revisions using exact `source_id` + `source_start` values from `scene_index.json`.
        5. Do NOT convert this project into a semantic/director recipe merely to inspect sources.
        6. Preserve existing narration timing and unrelated timeline/audio/overlay settings unless the requested edit requires them to change.
        7. Keep source media local; do not ask the user to upload full videos. Once the desired exact source ranges are on the Timeline, WELTETEC can use **Download Required Footage** to retrieve only those ranges at production quality.

        `scene_index.json` maps every contact-sheet cell to an exact ORIGINAL-source timestamp, including sheets generated from remote scouts.
        """;

    /// <summary>
    /// Sends one progress snapshot; planNumber is 1-based and units are frames or sheets depending
    /// on the stage.
    /// </summary>
    private void ReportProgress(SceneAnalysisPlan plan, int planNumber, int planCount, string stage, int completedUnits, int totalUnits)
    {
        _progress?.Invoke(new SceneAnalysisProgressInfo
        {
            SourceId = plan.SourceId,
            SourceLabel = plan.SourceLabel,
            WindowId = plan.WindowId,
            PlanNumber = planNumber,
            PlanCount = planCount,
            Stage = stage,
            CompletedUnits = completedUnits,
            TotalUnits = totalUnits
        });
    }

    /// <summary>
    /// Draws up to 25 images on a 5x5 grid of 320x180 tiles, each with a 28-pixel label strip
    /// below, giving a 1600x1040 JPEG at quality 82. Images are stretched to the tile size, which
    /// only leaves the picture intact because every frame here is already 320x180. Labels come from
    /// the callback by position on the sheet, e.g. "03  1:15.500".
    /// </summary>
    private static void CreateContactSheet(IReadOnlyList<string> images, string output, Func<int, string> label)
    {
        const int tileW = 320, tileH = 180, cols = 5, rows = 5;
        using var sheet = new Bitmap(cols * tileW, rows * (tileH + 28), PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(sheet);
        g.Clear(Color.Black);
        using var font = new Font("Segoe UI", 13, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(Color.White);
        using var shade = new SolidBrush(Color.FromArgb(25, 25, 25));

        for (var i = 0; i < images.Count; i++)
        {
            var col = i % cols;
            var row = i / cols;
            int x = col * tileW, y = row * (tileH + 28);
            // Each frame is opened and disposed inside the loop, so only one source image is
            // loaded at a time.
            using var image = Image.FromFile(images[i]);
            g.DrawImage(image, new Rectangle(x, y, tileW, tileH));
            g.FillRectangle(shade, x, y + tileH, tileW, 28);
            g.DrawString(label(i), font, brush, x + 5, y + tileH + 5);
        }
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var encoderParameters = new EncoderParameters(1);
        encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 82L);
        sheet.Save(output, jpeg, encoderParameters);
    }

    /// <summary>
    /// Reads a plain seconds number first, e.g. "90.5" gives 90.5, then a TimeSpan string, e.g.
    /// "00:01:30" gives 90; note that "1:30" parses as 1 h 30 min, i.e. 5400. Anything else throws
    /// FormatException.
    /// </summary>
    public static double ParseTime(string value)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) return seconds;
        if (TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var span)) return span.TotalSeconds;
        throw new FormatException($"Invalid time value '{value}'.");
    }

    private static string FormatTime(double seconds)
    {
        // Negative input is clamped to 0; e.g. 75.5 gives "1:15.500" and 3725.25 gives
        // "1:02:05.250".
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1 ? span.ToString("h\\:mm\\:ss\\.fff") : span.ToString("m\\:ss\\.fff");
    }

    /// <summary>
    /// Blank names become "item" before FcHash.SafeFileName, so sheet names never get an empty
    /// part.
    /// </summary>
    private static string Safe(string s) => FcHash.SafeFileName(string.IsNullOrWhiteSpace(s) ? "item" : s);

    /// <summary>
    /// Shape of cache_meta.json, recording what a cache folder was built from.
    /// </summary>
    private sealed class SceneAnalysisCacheMetadata
    {
        public int CacheFormatVersion { get; set; }
        public string SourceId { get; set; } = "";
        public string WindowId { get; set; } = "";
        public string SourcePath { get; set; } = "";
        public long SourceLength { get; set; }
        public long SourceWriteUtcTicks { get; set; }
        public double SourceInSeconds { get; set; }
        public double SourceOutSeconds { get; set; }
        public double SamplingIntervalSeconds { get; set; }
        public string SamplingMode { get; set; } = "";
        public int PlannedSamples { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }

    /// <summary>
    /// One sampled frame image and the original-source time it shows.
    /// </summary>
    private sealed class SampledFrame
    {
        public string File { get; init; } = "";
        public double SourceTimeSeconds { get; init; }
    }

    /// <summary>
    /// A storyboard cell candidate: the fragment image, its position in the grid and its
    /// original-source time.
    /// </summary>
    private sealed record StoryboardCellSample(string File, int CellIndex, double SourceTimeSeconds);

    /// <summary>
    /// One unit of analysis: a source range in original-source seconds plus where its pixels come
    /// from. A non-null SourcePath means local media; otherwise Scout decides between a proxy file
    /// and a storyboard, and SourceIdentity feeds the cache key.
    /// </summary>
    private sealed class SceneAnalysisPlan
    {
        public string SourceId { get; init; } = "";
        public string SourceLabel { get; init; } = "";
        public string SourceIdentity { get; init; } = "";
        public string WindowId { get; init; } = "";
        public string? Purpose { get; init; }
        public double StartSeconds { get; init; }
        public double EndSeconds { get; init; }
        public string? SourcePath { get; init; }
        public SourceScoutManifest? Scout { get; init; }
    }
}
