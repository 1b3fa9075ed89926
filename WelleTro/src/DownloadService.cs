/*
 * Fetches the media behind each project source into the workspace with yt-dlp, or adopts media
 * already on disk, and records each file's path, dimensions, duration, frame rate and URL in the
 * workspace state. CheckAvailabilityAsync runs a simulate-only pass that classifies every source;
 * its results can be handed back to DownloadAllAsync, which then skips the sources marked for
 * skipping. Both passes try anonymous access first and, when the classified failure allows it,
 * retry with browser cookies taken from the saved authentication settings; real downloads also get
 * a YouTube compatibility retry. Failures are mapped from yt-dlp output text to a short kind and a
 * user-facing message. Derived clips are collapsed onto their parent sources, and in runs of
 * several sources the failures collect in two lists that each DownloadAllAsync call clears first.
 */
namespace WelleTro;

public sealed class DownloadService
{
    /// <summary>
    /// One parsed progress line from the download template; each text field is null when yt-dlp
    /// printed blank, NA, N/A or Unknown, and Percent is clamped to 0–100.
    /// </summary>
    private sealed record YtDlpTransferProgress(
        double? Percent,
        string? DownloadedSize,
        string? TotalSize,
        string? Speed,
        string? Eta);

    /// <summary>
    /// Kind doubles as a matching key: "Unsupported webpage / URL" is compared literally in
    /// DownloadAllAsync and "Browser cookies unavailable" in BuildFriendlyDownloadFailure, so
    /// renaming a kind means updating those checks. IsDefinitelyUnavailable stops every retry, and
    /// ShouldRetryAuthentication set to false suppresses cookie retries and makes the pre-scan mark
    /// the source as skipped.
    /// </summary>
    private sealed record YtDlpFailure(
        string Kind,
        string Detail,
        bool IsDefinitelyUnavailable,
        bool LooksLikeAuthentication,
        bool ShouldRetryAuthentication = true);

    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;
    private readonly MediaProbeService _probe;
    private readonly Action<string> _log;
    /// <summary>
    /// Filled during DownloadAllAsync from pre-scan skips of unsupported URLs and, in runs of
    /// several sources, from download-time unsupported URLs; cleared at the start of each call.
    /// </summary>
    private readonly List<UnsupportedWebpageSourceException> _unsupportedWebpages = new();
    /// <summary>
    /// Failures recorded instead of thrown in runs of several sources, plus pre-scan skips; the
    /// catch block adds an entry only if none exists yet for that source id.
    /// </summary>
    private readonly List<SourceDownloadFailure> _failedSources = new();

    /// <summary>
    /// Both properties hand out the live lists, so their contents change when the next
    /// DownloadAllAsync call clears and refills them.
    /// </summary>
    public IReadOnlyList<UnsupportedWebpageSourceException> UnsupportedWebpages => _unsupportedWebpages;
    public IReadOnlyList<SourceDownloadFailure> FailedSources => _failedSources;

    /// <summary>
    /// The process runner and the probe service are created here and share the same log callback as
    /// this service.
    /// </summary>
    public DownloadService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _runner = new ProcessRunner(log);
        _probe = new MediaProbeService(tools, log);
        _log = log;
    }



    /// <summary>
    /// Follows one level of derivation: returns the parent id when the source is derived and the
    /// parent is in the project, otherwise the input id unchanged. Example: clip "c1" derived from
    /// "s1" gives "s1" if "s1" exists and "c1" if it does not; an id matching no source is also
    /// returned as is.
    /// </summary>
    public static string ResolveFullSourceId(FcProject project, string sourceId)
    {
        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
        if (source == null || string.IsNullOrWhiteSpace(source.DerivedFromSourceId))
            return sourceId;
        if (!project.Sources.Any(x => string.Equals(x.Id, source.DerivedFromSourceId, StringComparison.OrdinalIgnoreCase)))
            return sourceId;
        return source.DerivedFromSourceId!;
    }

    /// <summary>
    /// Looks up the source (throws if absent), swaps a derived clip for its parent when the parent
    /// exists, and delegates to DownloadAllAsync with a temporary one-source project. Because that
    /// project has exactly one source, errors and unsupported webpages are thrown to the caller
    /// rather than collected in the failure lists.
    /// </summary>
    public Task<FcProjectState> DownloadOneAsync(
        FcProject project,
        string sourceId,
        CancellationToken ct,
        Action<SourceDownloadProgress>? progress = null)
    {
        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase))
                     ?? throw new InvalidOperationException($"Source '{sourceId}' was not found in the current project.");

        // When the parent is not in the project, the derived clip itself is downloaded;
        // CreateFullSourceDownloadProject keeps such an orphan, so DownloadAllAsync does not drop
        // it.
        if (!string.IsNullOrWhiteSpace(source.DerivedFromSourceId))
        {
            var parent = project.Sources.FirstOrDefault(x => string.Equals(x.Id, source.DerivedFromSourceId, StringComparison.OrdinalIgnoreCase));
            if (parent != null)
            {
                _log($"Full-source request for derived clip '{source.Id}' redirected to parent source '{parent.Id}'.");
                source = parent;
            }
        }

        // Only the fields DownloadAllAsync reads are copied; the source object itself is shared
        // with the caller's project.
        var singleProject = new FcProject
        {
            ProjectName = project.ProjectName,
            Fps = project.Fps,
            QualityRules = project.QualityRules,
            Sources = new List<FcSource> { source }
        };

        return DownloadAllAsync(singleProject, ct, progress);
    }

    /// <summary>
    /// Keeps sources that are not derived or whose parent is absent, in their original order.
    /// Example: s1, c1 (from s1), c2 (from x) gives s1 and c2. The list is new, but the source
    /// objects are shared with the input project.
    /// </summary>
    public static FcProject CreateFullSourceDownloadProject(FcProject project)
    {
        var roots = project.Sources
            .Where(x => string.IsNullOrWhiteSpace(x.DerivedFromSourceId) ||
                        !project.Sources.Any(p => string.Equals(p.Id, x.DerivedFromSourceId, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        return new FcProject
        {
            FormatVersion = project.FormatVersion,
            ProjectName = project.ProjectName,
            Fps = project.Fps,
            QualityRules = project.QualityRules,
            Sources = roots
        };
    }

    /// <summary>
    /// Checks every source without downloading and returns one result per source in project order,
    /// counting missing ids, missing local files, missing URLs and failed scans as problems.
    /// Progress reports carry the running result and problem counts.
    /// </summary>
    public async Task<IReadOnlyList<SourceAvailabilityResult>> CheckAvailabilityAsync(
        FcProject project,
        CancellationToken ct,
        Action<SourceAvailabilityProgress>? progress = null)
    {
        // Tools are required only when at least one source lacks local media but has a URL, so a
        // project made entirely of local media is checked without yt-dlp or Deno. FFmpeg is not
        // needed because nothing is merged.
        if (project.Sources.Any(x =>
                SourceLocalMediaResolver.FindExistingMedia(_workspace, x) is null &&
                !string.IsNullOrWhiteSpace(x.Url)))
        {
            if (_tools.YtDlpPath is null)
                throw new InvalidOperationException("yt-dlp was not found. Click Setup / Update Tools first.");
            if (_tools.DenoPath is null)
                throw new InvalidOperationException("Deno was not found. Click Setup / Update Tools first; current YouTube extraction requires a JavaScript runtime.");
        }

        // results and problems are captured by Report, so each report shows the counts at that
        // moment; reports made before the current source's result is added exclude it.
        var results = new List<SourceAvailabilityResult>();
        var problems = 0;

        void Report(FcSource source, string status, int currentIndex) =>
            progress?.Invoke(new SourceAvailabilityProgress(
                source.Id,
                status,
                currentIndex,
                project.Sources.Count,
                results.Count,
                problems));

        // Cancellation is checked between sources; a yt-dlp run already in progress receives the
        // token through the runner.
        for (var i = 0; i < project.Sources.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var source = project.Sources[i];
            var title = string.IsNullOrWhiteSpace(source.Title) ? source.Id : source.Title!;
            var url = source.Url ?? "";

            Report(source, $"Checking {i + 1}/{project.Sources.Count}…", i + 1);

            // A source without an id is still listed, with an empty id, and counted as a problem.
            if (string.IsNullOrWhiteSpace(source.Id))
            {
                results.Add(new SourceAvailabilityResult("", title, url, "Missing source ID", "This source entry has no id.", false, true, true, false, false));
                problems++;
                continue;
            }

            // Media found on disk takes precedence over the URL, so such sources never start
            // yt-dlp.
            var localMedia = SourceLocalMediaResolver.FindExistingMedia(_workspace, source);
            if (localMedia is not null)
            {
                results.Add(new SourceAvailabilityResult(
                    source.Id,
                    title,
                    url,
                    "Available locally",
                    Path.GetFileName(localMedia),
                    true, false, false, true, false));
                Report(source, "Available locally ✓", i + 1);
                continue;
            }

            // A declared local file that cannot be found is a problem even when a URL is also
            // present; the URL is not used as a fallback.
            if (!string.IsNullOrWhiteSpace(source.LocalFile))
            {
                results.Add(new SourceAvailabilityResult(
                    source.Id,
                    title,
                    url,
                    "Local file missing",
                    "The declared local file does not exist: " + source.LocalFile,
                    false, true, true, false, false));
                problems++;
                Report(source, "Unavailable — local file missing", i + 1);
                continue;
            }

            if (string.IsNullOrWhiteSpace(source.Url))
            {
                results.Add(new SourceAvailabilityResult(
                    source.Id,
                    title,
                    url,
                    "No source URL",
                    "No URL or local media is available for this source.",
                    false, true, true, false, false));
                problems++;
                Report(source, "Unavailable — no URL", i + 1);
                continue;
            }

            // Height has a floor of 360: a PreferredHeight of 0 or 240 becomes 360, and 1080 stays
            // 1080. The format chain tries best video up to that height plus best audio, then the
            // best combined stream up to that height, then any height.
            var height = Math.Max(360, source.PreferredHeight);
            var format = $"bestvideo[height<={height}]+bestaudio/best[height<={height}]/bestvideo+bestaudio/best";
            // The URL must stay the last argument, because the cookie retry inserts its options
            // just before the final element.
            var args = new List<string>
            {
                "--no-playlist",
                "--simulate",
                "--skip-download",
                "--no-warnings",
                "--js-runtimes", "deno:" + _tools.DenoPath!,
                "-f", format,
                source.Url!
            };

            _log($"[{i + 1}/{project.Sources.Count}] Pre-scan {source.Id} — {title}");

            // Output is captured, not streamed, so that it can be classified when the exit code is
            // not zero.
            var first = await _runner.RunWithResultAsync(
                _tools.YtDlpPath!,
                args,
                ct,
                streamOutput: false,
                captureOutput: true);

            if (first.ExitCode == 0)
            {
                results.Add(new SourceAvailabilityResult(
                    source.Id,
                    title,
                    source.Url!,
                    "Available",
                    "yt-dlp found a downloadable media format.",
                    true, false, false, false, false));
                Report(source, "Available ✓", i + 1);
                continue;
            }

            var failure = ClassifyYtDlpFailure(first.Output);
            var authenticated = false;

            // Cookie retries run only when the failure is neither definitely unavailable nor
            // excluded from authentication. If the settings yield no browser specs, the loop does
            // nothing, authenticated stays false and the anonymous result is reported.
            if (!failure.IsDefinitelyUnavailable && failure.ShouldRetryAuthentication)
            {
                var auth = DownloadAuthenticationSettings.Load();
                foreach (var browserSpec in auth.ResolveBrowserSpecs())
                {
                    authenticated = true;
                    // Only the text before the first colon is logged, so a spec "name:profile"
                    // appears as "name".
                    var displayBrowser = browserSpec.Split(':', 2)[0];
                    _log($"Pre-scan for '{source.Id}' needs authentication; checking signed-in {displayBrowser} browser cookies…");
                    var authArgs = new List<string>(args);
                    // Inserting at Count - 1 places both options before the URL. Example: with 10
                    // arguments the URL sits at index 9; inserting at 9 and 10 moves it to 11.
                    var authInsertAt = authArgs.Count - 1;
                    authArgs.Insert(authInsertAt, "--cookies-from-browser");
                    authArgs.Insert(authInsertAt + 1, browserSpec);

                    // first is overwritten on each attempt, so everything after the loop sees the
                    // last attempt's exit code and output.
                    first = await _runner.RunWithResultAsync(
                        _tools.YtDlpPath!,
                        authArgs,
                        ct,
                        streamOutput: false,
                        captureOutput: true);
                    if (first.ExitCode == 0)
                    {
                        auth.RecordSuccessfulBrowserSpec(browserSpec);
                        break;
                    }
                    failure = ClassifyYtDlpFailure(first.Output);
                    // Unless the browser setting normalizes to "auto", only the first spec is
                    // tried; in auto mode the next spec is tried until one succeeds or a failure
                    // is classified as definitely unavailable.
                    if (failure.IsDefinitelyUnavailable || DownloadAuthenticationSettings.NormalizeBrowser(auth.Browser) != "auto") break;
                }

                if (first.ExitCode == 0)
                {
                    results.Add(new SourceAvailabilityResult(
                        source.Id,
                        title,
                        source.Url!,
                        "Available with authentication",
                        "The source is downloadable with the configured signed-in browser.",
                        true, false, false, false, true));
                    Report(source, "Available with sign-in ✓", i + 1);
                    continue;
                }
            }

            // The output from the last attempt, anonymous or with cookies, is logged and
            // reclassified to build the result.
            LogYtDlpDiagnosticOutput(source.Id, first.Output);
            failure = ClassifyYtDlpFailure(first.Output);
            // Sources that are definitely unavailable or excluded from authentication (unsupported
            // URLs, YouTube delivery restrictions) are marked to be skipped by DownloadAllAsync.
            // Any other failure is recorded only as a warning, and the real download is still
            // attempted.
            var shouldSkip = failure.IsDefinitelyUnavailable || !failure.ShouldRetryAuthentication;
            var canRetryLater = shouldSkip;
            var detail = BuildFriendlyDownloadFailure(source, failure, authenticated);

            // The raw yt-dlp output is passed as the final argument so the result keeps the exact
            // site message.
            results.Add(new SourceAvailabilityResult(
                source.Id,
                title,
                source.Url!,
                failure.Kind,
                detail,
                false,
                shouldSkip,
                canRetryLater,
                false,
                authenticated,
                first.Output));
            problems++;
            Report(source, shouldSkip ? $"Unavailable — {failure.Kind}" : $"Check warning — {failure.Kind}", i + 1);

            _log(shouldSkip
                ? $"✗ Pre-scan confirmed '{source.Id}' is unavailable: {failure.Kind}"
                : $"⚠ Pre-scan could not verify '{source.Id}': {failure.Kind}. The real download will still be attempted.");
        }

        return results;
    }

    /// <summary>
    /// Collapses derived clips onto their parents, checks tools, and loads the state once. Each
    /// source is then adopted from disk, skipped from the pre-scan, reused from saved state, or
    /// downloaded with a YouTube retry and cookie retries, then probed. State is saved after every
    /// success, so finished sources stay recorded if a later one fails. With several sources,
    /// ordinary failures are collected and the loop continues; with one source, they propagate.
    /// </summary>
    public async Task<FcProjectState> DownloadAllAsync(
        FcProject project,
        CancellationToken ct,
        Action<SourceDownloadProgress>? progress = null,
        IReadOnlyDictionary<string, SourceAvailabilityResult>? preScanResults = null)
    {
        // The failure lists describe only the current call; callers read them after this method
        // returns.
        _unsupportedWebpages.Clear();
        _failedSources.Clear();

        // Full-source downloads remove derived clips whose parent is present from
        // the project being processed.
        if (project.Sources.Any(x => !string.IsNullOrWhiteSpace(x.DerivedFromSourceId)))
            project = CreateFullSourceDownloadProject(project);

        // FFmpeg is needed here, unlike in the pre-scan, because yt-dlp merges the separate video
        // and audio into mp4.
        if (project.Sources.Any(x =>
                SourceLocalMediaResolver.FindExistingMedia(_workspace, x) is null &&
                !string.IsNullOrWhiteSpace(x.Url)))
        {
            if (_tools.YtDlpPath is null)
                throw new InvalidOperationException("yt-dlp was not found. Click Setup / Update Tools first.");
            if (_tools.FfmpegPath is null)
                throw new InvalidOperationException("FFmpeg was not found. Click Setup / Update Tools first.");
            if (_tools.DenoPath is null)
                throw new InvalidOperationException("Deno was not found. Click Setup / Update Tools first; current YouTube extraction requires a JavaScript runtime.");
        }

        // This one state object is updated in place for every source, saved after each success and
        // returned at the end.
        var state = _workspace.LoadState();
        // Pre-filled with the sources already present, so the first progress report starts from
        // the real done count; later Adds of the same id do nothing, and matching ignores case.
        var downloadedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in project.Sources)
        {
            if (SourceLocalMediaResolver.FindExistingMedia(_workspace, source) is not null)
            {
                downloadedIds.Add(source.Id);
                continue;
            }

            // A saved entry counts as done only if its file still exists and either matches the
            // declared local file by full path, ignoring case, or was saved for the same URL.
            // Example: a saved file for an old URL does not count once the project's URL changes.
            if (state.Sources.TryGetValue(source.Id, out var savedState) &&
                !string.IsNullOrWhiteSpace(savedState.LocalFile))
            {
                string existingFile = _workspace.Resolve(savedState.LocalFile);
                if (File.Exists(existingFile) &&
                    (!string.IsNullOrWhiteSpace(source.LocalFile)
                        ? string.Equals(Path.GetFullPath(existingFile), Path.GetFullPath(_workspace.Resolve(source.LocalFile!)), StringComparison.OrdinalIgnoreCase)
                        : string.Equals(savedState.SourceUrl, source.Url, StringComparison.OrdinalIgnoreCase)))
                {
                    downloadedIds.Add(source.Id);
                }
            }
        }

        void Report(SourceDownloadProgress report)
        {
            progress?.Invoke(report);
        }

        // Remaining is computed from the current index. Example: with 5 sources at index 3, a
        // "Downloading…" status counts 2 as done and 3 remaining, while "Downloaded ✓" counts 3 as
        // done and 2 remaining. The failure count adds failed sources and unsupported webpages.
        void ReportBatch(
            FcSource source,
            string status,
            int currentIndex,
            int width = 0,
            int height = 0,
            YtDlpTransferProgress? transfer = null)
        {
            // Transfer statuses from FormatTransferStatus also begin with "Downloading", so live
            // progress keeps the current source counted as not done.
            var activeDownload = status.StartsWith("Downloading", StringComparison.OrdinalIgnoreCase);
            var completedBeforeCurrent = Math.Max(0, Math.Min(
                project.Sources.Count,
                currentIndex - (activeDownload ? 1 : 0)));

            Report(new SourceDownloadProgress(
                source.Id,
                status,
                currentIndex,
                project.Sources.Count,
                downloadedIds.Count,
                Math.Max(0, project.Sources.Count - completedBeforeCurrent),
                width,
                height,
                _failedSources.Count + _unsupportedWebpages.Count,
                transfer?.Percent,
                transfer?.DownloadedSize,
                transfer?.TotalSize,
                transfer?.Speed,
                transfer?.Eta));
        }

        // Parses only lines that begin with the marker set in the download's progress template;
        // the fields are percent, downloaded size, total size, speed and ETA, in that order.
        // Example: "FTVSPROGRESS| 45.3%|10.00MiB|22.08MiB|1.20MiB/s|00:10" gives 45.3, "10.00MiB",
        // "22.08MiB", "1.20MiB/s" and "00:10". Any other line returns false with every field null.
        static bool TryParseYtDlpTransferProgress(string? line, out YtDlpTransferProgress progress)
        {
            progress = new(null, null, null, null, null);
            if (string.IsNullOrWhiteSpace(line)) return false;

            var value = line.Trim();
            const string marker = "FTVSPROGRESS|";
            if (!value.StartsWith(marker, StringComparison.Ordinal)) return false;

            static string? Clean(string[] parts, int index)
            {
                // An index past the end yields null, so a line with fewer fields still parses.
                if (index < 0 || index >= parts.Length) return null;
                var part = parts[index].Trim();
                return part.Length == 0 || part.Equals("NA", StringComparison.OrdinalIgnoreCase) ||
                       part.Equals("N/A", StringComparison.OrdinalIgnoreCase) ||
                       part.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : part;
            }

            var fields = value[marker.Length..].Split('|');
            double? parsedPercent = null;
            // "45.3%" is trimmed to "45.3" and parsed with the invariant culture, so the dot
            // decimal works under every system locale; a value such as 100.4 is clamped to 100.
            var percentText = Clean(fields, 0)?.TrimEnd('%').Trim();
            if (!string.IsNullOrWhiteSpace(percentText) &&
                double.TryParse(
                    percentText,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var percent))
            {
                parsedPercent = Math.Clamp(percent, 0, 100);
            }

            progress = new YtDlpTransferProgress(
                parsedPercent,
                Clean(fields, 1),
                Clean(fields, 2),
                Clean(fields, 3),
                Clean(fields, 4));
            return true;
        }

        // Joins the available parts with bullets. Example: "Downloading 45.3% • 10.00MiB /
        // 22.08MiB • 1.20MiB/s • ETA 00:10"; without a percent the first part is "Downloading…",
        // and a missing total shows only the downloaded size.
        static string FormatTransferStatus(YtDlpTransferProgress transfer)
        {
            var parts = new List<string>();
            parts.Add(transfer.Percent.HasValue
                ? $"Downloading {transfer.Percent.Value:0.0}%"
                : "Downloading…");

            if (!string.IsNullOrWhiteSpace(transfer.DownloadedSize))
            {
                parts.Add(!string.IsNullOrWhiteSpace(transfer.TotalSize)
                    ? transfer.DownloadedSize + " / " + transfer.TotalSize
                    : transfer.DownloadedSize!);
            }

            if (!string.IsNullOrWhiteSpace(transfer.Speed)) parts.Add(transfer.Speed!);
            if (!string.IsNullOrWhiteSpace(transfer.Eta)) parts.Add("ETA " + transfer.Eta);
            return string.Join(" • ", parts);
        }

        // Each source runs in its own try block, so the catch can record a failure and move on to
        // the next source.
        for (var i = 0; i < project.Sources.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var source = project.Sources[i];

            try
            {
                // A missing id is thrown into the catch below; with several sources it is recorded
                // under an empty id.
                if (string.IsNullOrWhiteSpace(source.Id))
                    throw new InvalidOperationException($"Source #{i + 1} is missing id.");

                string? existingMediaPath = SourceLocalMediaResolver.FindExistingMedia(_workspace, source);
                if (existingMediaPath is not null)
                {
                    string canonicalLocalFile = SourceLocalMediaResolver.ToProjectRelativePath(_workspace, existingMediaPath);
                    var probe = new ProbeInfo();
                    // Saved dimensions are reused only when the saved entry points to this same
                    // file, compared by full path ignoring case, and holds a positive width,
                    // height or duration. Otherwise ffprobe is used if available; without it, the
                    // probe stays a new ProbeInfo.
                    if (state.Sources.TryGetValue(source.Id, out var existingState) &&
                        !string.IsNullOrWhiteSpace(existingState.LocalFile) &&
                        File.Exists(_workspace.Resolve(existingState.LocalFile)) &&
                        string.Equals(
                            Path.GetFullPath(_workspace.Resolve(existingState.LocalFile)),
                            Path.GetFullPath(existingMediaPath),
                            StringComparison.OrdinalIgnoreCase) &&
                        (existingState.Width > 0 || existingState.Height > 0 || existingState.DurationSeconds > 0))
                    {
                        probe = new ProbeInfo
                        {
                            Width = existingState.Width,
                            Height = existingState.Height,
                            DurationSeconds = existingState.DurationSeconds,
                            Fps = existingState.Fps
                        };
                    }
                    else if (_tools.FfprobePath is not null)
                    {
                        probe = await _probe.ProbeAsync(existingMediaPath, ct);
                    }

                    // The entry is always rewritten with the canonical project-relative path and a
                    // fresh timestamp, even when the media was already recorded.
                    state.Sources[source.Id] = new FcSourceState
                    {
                        LocalFile = canonicalLocalFile,
                        DownloadedUtc = DateTime.UtcNow,
                        DurationSeconds = probe.DurationSeconds,
                        Width = probe.Width,
                        Height = probe.Height,
                        Fps = probe.Fps,
                        SourceUrl = source.Url ?? ""
                    };
                    // Clears any recorded required-footage failure for this source, since media
                    // for it now exists.
                    state.RequiredFootageFailures.Remove(source.Id);
                    _workspace.SaveState(state);
                    downloadedIds.Add(source.Id);
                    bool isLocalSource = SourceLocalMediaResolver.IsLocalOrigin(source, existingMediaPath);
                    ReportBatch(source, isLocalSource ? "Local media ✓" : "Downloaded ✓", i + 1, probe.Width, probe.Height);
                    _log($"✓ [{i + 1}/{project.Sources.Count}] {source.Id}: {(isLocalSource ? "local/bundled media" : "existing bundled/downloaded media")} {Path.GetFileName(existingMediaPath)}" +
                         (probe.Width > 0 ? $" ({probe.Width}×{probe.Height})" : ""));
                    continue;
                }

                // Only pre-scan results marked ShouldSkipDownload take effect; warnings fall
                // through to a real download. Unlike the download-time handling, these skips are
                // recorded whatever the number of sources, and nothing is thrown.
                if (preScanResults is not null &&
                    preScanResults.TryGetValue(source.Id, out var preScanResult) &&
                    preScanResult.ShouldSkipDownload)
                {
                    // This label must match the Kind produced by ClassifyYtDlpFailure for
                    // unsupported URLs.
                    if (string.Equals(preScanResult.Kind, "Unsupported webpage / URL", StringComparison.OrdinalIgnoreCase))
                    {
                        _unsupportedWebpages.Add(new UnsupportedWebpageSourceException(
                            source.Id,
                            source.Url ?? "",
                            preScanResult.Detail));
                        ReportBatch(source, "Webpage — create Art Montage", i + 1);
                    }
                    else
                    {
                        _failedSources.Add(new SourceDownloadFailure(
                            source.Id,
                            source.Title ?? source.Id,
                            source.Url ?? "",
                            preScanResult.Kind,
                            preScanResult.Detail));
                        ReportBatch(source, "Skipped — " + preScanResult.Kind, i + 1);
                    }
                    _log($"↪ [{i + 1}/{project.Sources.Count}] {source.Id}: skipped after availability pre-scan ({preScanResult.Kind}); continuing with later sources.");
                    continue;
                }

                // The status is reported before throwing so the source shows why it failed; with
                // several sources the catch then reports again with the extracted kind.
                if (!string.IsNullOrWhiteSpace(source.LocalFile))
                {
                    ReportBatch(source, "Failed — local file missing", i + 1);
                    throw new InvalidOperationException($"Local source '{source.Id}' is missing: {source.LocalFile}");
                }
                if (string.IsNullOrWhiteSpace(source.Url))
                    throw new InvalidOperationException($"Source #{i + 1} ('{source.Id}') has neither a web URL nor local_file, and no matching media file exists in Sources.");

                // A previous download is reused when its file still exists and it was made from
                // the same URL, ignoring case; a changed URL leads to a new download.
                if (state.Sources.TryGetValue(source.Id, out var sourceState))
                {
                    var maybe = _workspace.Resolve(sourceState.LocalFile);
                    if (File.Exists(maybe) &&
                        string.Equals(sourceState.SourceUrl, source.Url, StringComparison.OrdinalIgnoreCase))
                    {
                        _log($"✓ [{i + 1}/{project.Sources.Count}] {source.Id}: already downloaded; reusing {Path.GetFileName(maybe)}");
                        ReportBatch(source, "Downloaded ✓", i + 1, sourceState.Width, sourceState.Height);
                        continue;
                    }
                }

                _log($"[{i + 1}/{project.Sources.Count}] Downloading {source.Id} — {source.Title}");
                ReportBatch(source, $"Downloading {i + 1}/{project.Sources.Count}…", i + 1);

                // yt-dlp fills in the extension, so the result is "<id>.<ext>" in the Sources
                // folder; FindDownloadedSource later searches for exactly that name pattern.
                var output = Path.Combine(_workspace.SourcesDir, source.Id + ".%(ext)s");
                int height = Math.Max(360, source.PreferredHeight);
                string format = $"bestvideo[height<={height}]+bestaudio/best[height<={height}]/bestvideo+bestaudio/best";

                // --newline puts each progress update on its own line, and the progress template
                // prints the marker lines that TryParseYtDlpTransferProgress reads. The URL must
                // stay last for the two retry insertions.
                var args = new List<string>
                {
                    "--no-playlist",
                    "--windows-filenames",
                    "--merge-output-format", "mp4",
                    "--ffmpeg-location", _tools.FfmpegPath!,
                    "--js-runtimes", "deno:" + _tools.DenoPath!,
                    "-f", format,
                    "-o", output,
                    "--write-info-json",
                    "--no-overwrites",
                    "--newline",
                    "--progress-template",
                    "download:" +
                    "FTVSPROGRESS|" +
                    "%(progress._percent_str)s|" +
                    "%(progress._downloaded_bytes_str)s|" +
                    "%(progress._total_bytes_str)s|" +
                    "%(progress._speed_str)s|" +
                    "%(progress._eta_str)s",
                    source.Url!
                };

                // The throttle state is shared by the first run and every retry for this source,
                // so a retry's first update is compared against the last value reported; the lock
                // serializes updates to both values.
                var progressGate = new object();
                var lastProgressUtc = DateTime.MinValue;
                var lastPercent = -1.0;

                var result = await _runner.RunWithResultAsync(
                    _tools.YtDlpPath!,
                    args,
                    ct,
                    streamOutput: false,
                    captureOutput: true,
                    outputLineCallback: line =>
                    {
                        if (!TryParseYtDlpTransferProgress(line, out var transfer)) return;

                        string text;
                        lock (progressGate)
                        {
                            var now = DateTime.UtcNow;
                            // An update is passed on when the percent moved by at least 0.2 points
                            // or 750 ms have passed. Example: after reporting 40.0, a 40.1 at +300
                            // ms is dropped, 40.2 is reported, and 40.1 at +800 ms is reported on
                            // time alone; updates without a percent are paced only by time.
                            if (!(transfer.Percent.HasValue &&
                                  Math.Abs(transfer.Percent.Value - lastPercent) >= 0.2) &&
                                now - lastProgressUtc < TimeSpan.FromMilliseconds(750))
                            {
                                return;
                            }

                            if (transfer.Percent.HasValue) lastPercent = transfer.Percent.Value;
                            lastProgressUtc = now;
                        }

                        text = FormatTransferStatus(transfer);
                        ReportBatch(source, text, i + 1, transfer: transfer);
                    });

                // The compatibility retry runs only for YouTube sources whose output matches the
                // delivery-restriction phrases, the same phrases the classifier reports as
                // "YouTube media delivery restricted".
                if (result.ExitCode != 0 &&
                    source.IsYouTube &&
                    LooksLikeYouTubeDeliveryRestriction(result.Output))
                {
                    _log($"Normal YouTube download could not obtain a usable media URL for '{source.Id}'. Retrying with yt-dlp's web_safari HLS compatibility client…");
                    var youtubeFallbackArgs = new List<string>(args);
                    var extractorInsertAt = youtubeFallbackArgs.Count - 1;
                    youtubeFallbackArgs.Insert(extractorInsertAt, "--extractor-args");
                    youtubeFallbackArgs.Insert(extractorInsertAt + 1, "youtube:player_client=web_safari");
                    result = await _runner.RunWithResultAsync(
                        _tools.YtDlpPath!,
                        youtubeFallbackArgs,
                        ct,
                        streamOutput: false,
                        captureOutput: true,
                        outputLineCallback: line =>
                        {
                            if (!TryParseYtDlpTransferProgress(line, out var transfer)) return;

                            string text;
                            lock (progressGate)
                            {
                                var now = DateTime.UtcNow;
                                if (!(transfer.Percent.HasValue &&
                                      Math.Abs(transfer.Percent.Value - lastPercent) >= 0.2) &&
                                    now - lastProgressUtc < TimeSpan.FromMilliseconds(750))
                                {
                                    return;
                                }

                                if (transfer.Percent.HasValue) lastPercent = transfer.Percent.Value;
                                lastProgressUtc = now;
                            }

                            text = FormatTransferStatus(transfer);
                            ReportBatch(source, text, i + 1, transfer: transfer);
                        });
                    if (result.ExitCode == 0)
                        _log($"✓ {source.Id}: recovered using YouTube web_safari HLS compatibility.");
                }

                // The failure is classified from the last run, which may be the compatibility
                // retry. Definitely unavailable or non-authentication failures get no cookie
                // attempts.
                if (result.ExitCode != 0)
                {
                    var failure = ClassifyYtDlpFailure(result.Output);
                    if (failure.IsDefinitelyUnavailable || !failure.ShouldRetryAuthentication)
                    {
                        LogYtDlpDiagnosticOutput(source.Id, result.Output);
                        // With several sources, an unsupported URL is recorded and the loop
                        // continues; with a single source it is thrown, and the catch passes this
                        // exception type through unchanged.
                        if (failure.Kind == "Unsupported webpage / URL")
                        {
                            var webpageException = new UnsupportedWebpageSourceException(
                                source.Id,
                                source.Url!,
                                BuildFriendlyDownloadFailure(source, failure, false));

                            // A normal one-source download should continue to
                            // stop immediately. During scan-and-download, remaining
                            // sources are more valuable than one ordinary webpage.
                            if (project.Sources.Count > 1)
                            {
                                _unsupportedWebpages.Add(webpageException);
                                ReportBatch(source, "Webpage — create Art Montage", i + 1);
                                _log($"↪ {source.Id}: webpage is not a yt-dlp video source; leaving it for Webpage Images / Art Montage and continuing.");
                                continue;
                            }

                            ReportBatch(source, "Webpage — create Art Montage", i + 1);
                            throw webpageException;
                        }

                        // The message built here contains a "Reason:" line, which the catch block
                        // reads back as the failure kind.
                        ReportBatch(source, "Failed — " + failure.Kind, i + 1);
                        throw new InvalidOperationException(BuildFriendlyDownloadFailure(source, failure, false));
                    }

                    // Cookie retries follow the same rules as the pre-scan: the first spec only,
                    // unless the setting is auto, and an early stop when a failure is definitely
                    // unavailable. Each retry also reports throttled progress.
                    var auth = DownloadAuthenticationSettings.Load();
                    var browserSpecs = auth.ResolveBrowserSpecs();
                    var authenticatedAttempted = false;

                    foreach (var cookieBrowser in browserSpecs)
                    {
                        authenticatedAttempted = true;
                        var displayBrowser = cookieBrowser.Split(':', 2)[0];
                        _log($"Normal yt-dlp download failed for '{source.Id}'. Trying signed-in {displayBrowser} browser cookies for age-gated/sign-in-required access...");

                        var authenticatedArgs = new List<string>(args);
                        var insertAt = authenticatedArgs.Count - 1; // before the URL
                        authenticatedArgs.Insert(insertAt, "--cookies-from-browser");
                        authenticatedArgs.Insert(insertAt + 1, cookieBrowser);

                        result = await _runner.RunWithResultAsync(
                            _tools.YtDlpPath!,
                            authenticatedArgs,
                            ct,
                            streamOutput: false,
                            captureOutput: true,
                            outputLineCallback: line =>
                            {
                                if (!TryParseYtDlpTransferProgress(line, out var transfer)) return;

                                string text;
                                lock (progressGate)
                                {
                                    var now = DateTime.UtcNow;
                                    if (!(transfer.Percent.HasValue &&
                                          Math.Abs(transfer.Percent.Value - lastPercent) >= 0.2) &&
                                        now - lastProgressUtc < TimeSpan.FromMilliseconds(750))
                                    {
                                        return;
                                    }

                                    if (transfer.Percent.HasValue) lastPercent = transfer.Percent.Value;
                                    lastProgressUtc = now;
                                }

                                text = FormatTransferStatus(transfer);
                                ReportBatch(source, text, i + 1, transfer: transfer);
                            });

                        if (result.ExitCode == 0)
                        {
                            auth.RecordSuccessfulBrowserSpec(cookieBrowser);
                            break;
                        }

                        var authFailure = ClassifyYtDlpFailure(result.Output);
                        if (authFailure.IsDefinitelyUnavailable ||
                            DownloadAuthenticationSettings.NormalizeBrowser(auth.Browser) != "auto")
                        {
                            break;
                        }

                        _log($"Signed-in {displayBrowser} attempt failed ({authFailure.Kind}). Auto will try the next installed browser if available.");
                    }

                    // The final message notes whether cookies were tried, which selects different
                    // advice in BuildFriendlyDownloadFailure.
                    if (result.ExitCode != 0)
                    {
                        LogYtDlpDiagnosticOutput(source.Id, result.Output);
                        var finalFailure = ClassifyYtDlpFailure(result.Output);
                        ReportBatch(source, "Failed — " + finalFailure.Kind, i + 1);
                        throw new InvalidOperationException(BuildFriendlyDownloadFailure(source, finalFailure, authenticatedAttempted));
                    }
                }

                // A zero exit code alone is not trusted; if no media file named after the id is
                // found, the source fails.
                string? local = FindDownloadedSource(source.Id);
                if (local is null)
                    throw new InvalidOperationException($"Download finished but no media file was found for source '{source.Id}'.");

                var info = await _probe.ProbeAsync(local, ct);
                // Stored relative to the workspace root with forward slashes. Example: root C:\w
                // and file C:\w\Sources\s1.mp4 give "Sources/s1.mp4".
                var rel = Path.GetRelativePath(_workspace.Root, local).Replace('\\', '/');

                state.Sources[source.Id] = new FcSourceState
                {
                    LocalFile = rel,
                    DownloadedUtc = DateTime.UtcNow,
                    DurationSeconds = info.DurationSeconds,
                    Width = info.Width,
                    Height = info.Height,
                    Fps = info.Fps,
                    SourceUrl = source.Url
                };
                state.RequiredFootageFailures.Remove(source.Id);
                _workspace.SaveState(state);
                downloadedIds.Add(source.Id);
                ReportBatch(source, "Downloaded ✓", i + 1, info.Width, info.Height);
                _log($"✓ {source.Id}: {info.Width}×{info.Height}, {info.DurationSeconds:0.0}s");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (UnsupportedWebpageSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A single-source download should stop immediately. During
                // scan-and-download a bad source is recorded and the worker
                // continues with the next source.
                if (project.Sources.Count <= 1)
                    throw;

                // For the service's own messages this is the "Reason:" line's value, or a keyword
                // match; any other exception becomes "Download failed".
                var kind = ExtractFriendlyFailureKind(ex.Message);

                // Skips a second entry when the source was already recorded in this run.
                if (!_failedSources.Any(x => string.Equals(x.SourceId, source.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    _failedSources.Add(new SourceDownloadFailure(
                        source.Id,
                        source.Title ?? source.Id,
                        source.Url ?? "",
                        kind,
                        ex.Message));
                }

                ReportBatch(source, "Failed — " + kind, i + 1);
                _log($"✗ [{i + 1}/{project.Sources.Count}] {source.Id}: {kind}. Continuing with remaining sources.");
                _log(ex.Message);
            }
        }

        // Sources that failed keep whatever entry the loaded state already held for them.
        return state;
    }

    /// <summary>
    /// Turns carriage returns into line breaks (CRLF becomes two breaks, and the empty piece is
    /// dropped), removes progress noise, and logs at most the last 60 lines, where yt-dlp's final
    /// error usually appears.
    /// </summary>
    private void LogYtDlpDiagnosticOutput(string sourceId, string output)
    {
        var lines = (output ?? string.Empty)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !IsYtDlpProgressNoise(line))
            .TakeLast(60)
            .ToList();

        if (lines.Count > 0)
        {
            _log($"yt-dlp diagnostic for '{sourceId}':");
            foreach (var line in lines)
                _log("  " + line);
        }
    }

    /// <summary>
    /// Drops marker lines, "[download]" lines containing a percent or ETA, and any line mentioning
    /// ETA with a rate or percent. Example: "[download]  45.3% of 22MiB" is dropped, while
    /// "[download] Destination: s1.mp4" and "ERROR: …" lines are kept.
    /// </summary>
    private static bool IsYtDlpProgressNoise(string line)
    {
        var value = line.Trim();
        if (value.Length == 0) return true;
        if (value.StartsWith("FTVSPROGRESS|", StringComparison.Ordinal)) return true;

        // Progress updates repeatedly describe bytes/sec, percentage, or ETA.
        // Keep the first script-generated destination/finalization lines, and
        // keep the tail of any actual source/extraction error.
        if (value.StartsWith("[download]", StringComparison.OrdinalIgnoreCase) &&
            (value.Contains('%') || value.Contains("ETA", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (value.Contains("ETA", StringComparison.OrdinalIgnoreCase) &&
            (value.Contains("/s", StringComparison.OrdinalIgnoreCase) || value.Contains('%')))
        {
            return true;
        }

        return false;
    }


    /// <summary>
    /// Matched against lowercased output with ordinal comparison; this phrase list is the same as
    /// the classifier's delivery-restriction branch, so both must change together.
    /// </summary>
    private static bool LooksLikeYouTubeDeliveryRestriction(string? output)
    {
        var text = (output ?? string.Empty).ToLowerInvariant();
        return ContainsAny(text,
            "only sabr formats available",
            "forcing sabr streaming",
            "formats have been skipped as they are missing a url",
            "po token",
            "proof of origin",
            "only images are available for download",
            "requested format is not available",
            "requested format not available",
            "no video formats found",
            "format selection failed");
    }

    /// <summary>
    /// Checks phrase groups in order and the first match wins, so the order sets priority. Example:
    /// output containing both "http error 403" and "video unavailable" is classified as HTTP 403,
    /// because that group is checked first. Text is lowercased, so every phrase must be written in
    /// lowercase.
    /// </summary>
    private static YtDlpFailure ClassifyYtDlpFailure(string? output)
    {
        var text = (output ?? "").ToLowerInvariant();

        if (ContainsAny(text,
            "account associated with this video has been terminated",
            "youtube account associated with this video has been terminated",
            "account has been terminated"))
        {
            return new YtDlpFailure(
                "Uploader account terminated",
                "The YouTube account that uploaded this video has been terminated, so the source is no longer available from that URL.",
                true,
                false);
        }

        if (ContainsAny(text, "video has been removed", "this video has been removed", "video is no longer available", "this video is no longer available"))
        {
            return new YtDlpFailure(
                "Video removed / unavailable",
                "The remote site reports that this video has been removed or is no longer available.",
                true,
                false);
        }

        if (ContainsAny(text, "not available in your country", "not available in your region", "geo-restricted", "georestricted"))
        {
            return new YtDlpFailure(
                "Region restricted",
                "The video is not available in the current region. Browser authentication normally will not fix a region restriction.",
                true,
                false);
        }

        // Both flags are false and ShouldRetryAuthentication is explicitly false, so no cookie
        // retry runs and the pre-scan marks the source as skipped.
        if (ContainsAny(text, "unsupported url:"))
        {
            return new YtDlpFailure(
                "Unsupported webpage / URL",
                "yt-dlp could not find a downloadable video at this URL. This commonly means the source is an ordinary article/image webpage rather than a direct or embedded video source.",
                false,
                false,
                false);
        }

        // Excluded from cookie retries, so a pre-scan marks the source as skipped; the download
        // path tries the compatibility client first for YouTube sources.
        if (ContainsAny(text,
            "only sabr formats available",
            "forcing sabr streaming",
            "formats have been skipped as they are missing a url",
            "po token",
            "proof of origin",
            "only images are available for download",
            "requested format is not available",
            "requested format not available",
            "no video formats found",
            "format selection failed"))
        {
            return new YtDlpFailure(
                "YouTube media delivery restricted",
                "YouTube is not exposing a normal downloadable media URL to yt-dlp for this video (SABR / Proof-of-Origin delivery restriction). WELTETEC also tries the web_safari HLS compatibility client before reporting this failure.",
                false,
                false,
                false);
        }

        // Straight and curly apostrophes are both listed, because the site's text may use either.
        if (ContainsAny(text, "sign in to confirm you're not a bot", "sign in to confirm you’re not a bot", "confirm you're not a bot", "confirm you’re not a bot"))
        {
            return new YtDlpFailure(
                "YouTube sign-in / anti-bot check",
                "YouTube is refusing anonymous yt-dlp access and is asking for a signed-in browser session. Browser cookies are the appropriate retry; downloading the full source anonymously will normally fail for the same reason.",
                false,
                true);
        }

        if (ContainsAny(text, "http error 403: forbidden", "http error 403", "403 forbidden"))
        {
            return new YtDlpFailure(
                "HTTP 403 / access denied",
                "The site refused the anonymous media request. Signed-in browser cookies can sometimes restore access, so WELTETEC will retry authentication when configured.",
                false,
                true);
        }

        if (ContainsAny(text, "private video", "this is a private video"))
        {
            return new YtDlpFailure(
                "Private video",
                "The source is private. It can only be downloaded if the selected signed-in browser account is actually allowed to view it.",
                false,
                true);
        }

        if (ContainsAny(text, "sign in to confirm your age", "age-restricted", "age restricted", "confirm your age", "this video may be inappropriate"))
        {
            return new YtDlpFailure(
                "Age verification required",
                "The source requires YouTube sign-in / age verification.",
                false,
                true);
        }

        if (ContainsAny(text, "members-only", "members only", "join this channel", "premium content"))
        {
            return new YtDlpFailure(
                "Account entitlement required",
                "The source requires a signed-in account with access to this video.",
                false,
                true);
        }

        // Matches errors from reading browser cookies, which only appear during cookie attempts;
        // retries stay allowed so auto mode can move to another browser.
        if (ContainsAny(text, "could not copy chrome cookie database", "could not copy chromium cookie database", "failed to decrypt with dpapi", "cookies database"))
        {
            return new YtDlpFailure(
                "Browser cookies unavailable",
                "WELTETEC could not read the selected browser's cookies. The source itself may still be available. Chrome/Chromium cookie extraction has known Windows lock and newer-cookie decryption limitations in yt-dlp.",
                false,
                true);
        }

        // This generic phrase is checked after the more specific reasons, so those win when the
        // output contains several.
        if (ContainsAny(text, "video unavailable", "this video is unavailable"))
        {
            return new YtDlpFailure(
                "Video unavailable",
                "The remote site reports that the video is unavailable. Check the Diagnostics text for the site's exact reason.",
                true,
                false);
        }

        // Unknown errors are not definitely unavailable, and ShouldRetryAuthentication defaults to
        // true, so they still get cookie retries and are only a warning in the pre-scan.
        return new YtDlpFailure(
            "Download failed",
            "yt-dlp could not download this source. The Diagnostics panel contains the exact site/yt-dlp error.",
            false,
            false);
    }

    /// <summary>
    /// Builds a header, a blank line, "Reason: &lt;kind&gt;" and the detail, then one advice
    /// paragraph chosen by the first matching branch. The "Reason:" prefix must stay, because
    /// ExtractFriendlyFailureKind parses it.
    /// </summary>
    private static string BuildFriendlyDownloadFailure(FcSource source, YtDlpFailure failure, bool authenticatedAttempted)
    {
        var title = string.IsNullOrWhiteSpace(source.Title) ? source.Id : source.Title!;
        var lines = new List<string>
        {
            $"Could not download source '{title}' ({source.Id}).",
            "",
            "Reason: " + failure.Kind,
            failure.Detail
        };

        // Branch order: definitely unavailable, then not retryable through authentication, then
        // authentication-like without a cookie attempt, then with one, and otherwise a pointer to
        // the diagnostics.
        if (failure.IsDefinitelyUnavailable)
        {
            lines.Add("");
            lines.Add("Authentication or different browser cookies will not fix this source condition. Replace or remove this source URL in the project.");
        }
        else if (!failure.ShouldRetryAuthentication)
        {
            lines.Add("");
            lines.Add("Browser authentication will not make an unsupported article/webpage become a downloadable video source. If the page contains useful artwork/screenshots, use Sources → Selected Source → Build Montage from Selected Webpage URL…; WELTETEC can scan the page images and replace this source with a local montage while preserving the source ID.");
        }
        else if (failure.LooksLikeAuthentication && !authenticatedAttempted)
        {
            lines.Add("");
            lines.Add("If you are allowed to view this source in a signed-in browser, configure Settings → Download Authentication and try again.");
        }
        else if (failure.LooksLikeAuthentication && authenticatedAttempted)
        {
            lines.Add("");
            lines.Add("WELTETEC already retried with the configured signed-in browser. Confirm that the same browser/profile can actually open this exact video.");
            if (failure.Kind == "Browser cookies unavailable")
            {
                lines.Add("If Chrome/Edge cookie access keeps failing, choose Auto or Firefox. Auto now prioritizes Firefox whenever it is installed. yt-dlp also documents closing Chrome completely as a first workaround for a locked Chrome cookie database; WELTETEC does not forcibly terminate or relaunch your browser.");
            }
        }
        else
        {
            lines.Add("");
            lines.Add("See the Diagnostics panel for the exact yt-dlp/site message.");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns the first non-empty "Reason:" value from the message. Otherwise it matches wording
    /// from the exceptions thrown in DownloadAllAsync. Example: "Local source 's1' is missing:
    /// a.mp4" gives "Local file missing", and the no-URL message gives "No source URL".
    /// </summary>
    private static string ExtractFriendlyFailureKind(string? message)
    {
        foreach (var rawLine in (message ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
        {
            var line = rawLine.Trim();
            if (line.StartsWith("Reason:", StringComparison.OrdinalIgnoreCase))
            {
                var value = line["Reason:".Length..].Trim();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
        }

        if ((message ?? "").Contains("local", StringComparison.OrdinalIgnoreCase) &&
            (message ?? "").Contains("missing", StringComparison.OrdinalIgnoreCase))
        {
            return "Local file missing";
        }

        if ((message ?? "").Contains("neither a web URL nor local_file", StringComparison.OrdinalIgnoreCase))
            return "No source URL";

        if ((message ?? "").Contains("no media file was found", StringComparison.OrdinalIgnoreCase))
            return "Downloaded media not found";

        return "Download failed";
    }

    /// <summary>
    /// Comparison is ordinal and case-sensitive; every caller lowercases the text first and passes
    /// lowercase phrases.
    /// </summary>
    private static bool ContainsAny(string text, params string[] values)
    {
        return values.Any(value => text.Contains(value, StringComparison.Ordinal));
    }

    /// <summary>
    /// Searches only the top level of the Sources folder for "&lt;id&gt;.*" with a video extension
    /// and returns the largest file, or null if the folder is missing. Example: s1.mp4 at 200 MB
    /// beats s1.webm at 50 MB, and s1.info.json is ignored; a name such as s1.f137.mp4 also
    /// matches, and size decides.
    /// </summary>
    public string? FindDownloadedSource(string sourceId)
    {
        if (!Directory.Exists(_workspace.SourcesDir)) return null;

        var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mkv", ".webm", ".mov", ".m4v"
        };

        return Directory
            .EnumerateFiles(_workspace.SourcesDir, sourceId + ".*", SearchOption.TopDirectoryOnly)
            .Where(f => extensions.Contains(Path.GetExtension(f)))
            .OrderByDescending(f => new FileInfo(f).Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// For every source with media on disk, this adds a state entry only when none exists (path,
    /// URL and file time, no dimensions) and clears its required-footage failure. Existing entries
    /// are left unchanged, and the state is saved once at the end.
    /// </summary>
    public void RefreshStateFromDisk(FcProject project)
    {
        var state = _workspace.LoadState();
        foreach (var source in project.Sources)
        {
            var local = FindDownloadedSource(source.Id);
            if (local is null) continue;

            if (!state.Sources.TryGetValue(source.Id, out var s))
            {
                s = new FcSourceState
                {
                    LocalFile = Path.GetRelativePath(_workspace.Root, local).Replace('\\', '/'),
                    SourceUrl = source.Url,
                    DownloadedUtc = File.GetLastWriteTimeUtc(local)
                };
                state.Sources[source.Id] = s;
            }
            state.RequiredFootageFailures.Remove(source.Id);
        }
        _workspace.SaveState(state);
    }
}
