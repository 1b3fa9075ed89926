/*
 * Turns each source of a project into a cached scout asset under the workspace's internal
 * directory. Sources with existing local media count as ready with no work, and sources with a
 * valid cached manifest are reused. Every other source is queried with yt-dlp for JSON metadata.
 * If that metadata offers a storyboard format, its image sheets are downloaded concurrently and
 * described in a manifest; if there is no usable storyboard or its download throws, a
 * low-resolution proxy is downloaded with yt-dlp and probed for its dimensions. Metadata queries
 * and proxy downloads first run without cookies, then retry with browser cookies from the saved
 * authentication settings. Manifests are stored as scout.json per source and validated by TryLoad
 * before reuse, while progress goes out through a callback carrying running ready and failed
 * counts.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// Builds a compact search/scout asset for a cloud source. The preferred route is
/// yt-dlp's native storyboard format (low-resolution image sheets). If a source
/// does not expose storyboards, Scout Context falls back to a low-resolution proxy.
/// </summary>
public sealed class SourceScoutService
{
    /// <summary>
    /// Written into every manifest; TryLoad rejects a manifest with any other value, so raising
    /// this number makes every cached scout rebuild on the next run.
    /// </summary>
    private const int ScoutFormatVersion = 1;
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;
    private readonly Action<string> _log;

    public SourceScoutService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        // The runner shares the same log callback, so process output and this service's messages
        // go to one sink.
        _runner = new ProcessRunner(log);
        _log = log;
    }

    /// <summary>
    /// Maps each project source to a request, preferring media that SourceLocalMediaResolver finds
    /// in the workspace over the source's recorded LocalFile. The list is built with ToList before
    /// scouting starts, so all local lookups happen up front.
    /// </summary>
    public async Task<IReadOnlyList<SourceScoutManifest>> ScoutAsync(
        FcProject project,
        CancellationToken ct,
        Action<SourceScoutProgress>? progress = null)
        => await ScoutCoreAsync(
                project.Sources
                    .Select(x => new ScoutRequest(
                        x.Id,
                        x.Title,
                        x.Url,
                        SourceLocalMediaResolver.FindExistingMedia(_workspace, x) ?? x.LocalFile))
                    .ToList(),
                ct,
                progress)
            .ConfigureAwait(false);

    /// <summary>
    /// Takes the local file from the workspace state, loaded once for all sources. It is used only
    /// when the resolved absolute path exists; otherwise it stays null and the source goes down the
    /// remote route in ScoutCoreAsync.
    /// </summary>
    public async Task<IReadOnlyList<SourceScoutManifest>> ScoutAsync(
        SemanticFcProject project,
        CancellationToken ct,
        Action<SourceScoutProgress>? progress = null)
    {
        var state = _workspace.LoadState();
        return await ScoutCoreAsync(
                project.Sources
                    .Select(x =>
                    {
                        string? localFile = null;
                        if (state.Sources.TryGetValue(x.Id, out var source)
                            && !string.IsNullOrWhiteSpace(source.LocalFile))
                        {
                            var absolute = _workspace.Resolve(source.LocalFile);
                            if (File.Exists(absolute))
                                localFile = absolute;
                        }

                        return new ScoutRequest(x.Id, x.Label, x.Url, localFile);
                    })
                    .ToList(),
                ct,
                progress)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the cached manifest only when every check passes. A failed check or any exception
    /// yields null, which ScoutCoreAsync treats as a cache miss and rebuilds.
    /// </summary>
    public SourceScoutManifest? TryLoad(string sourceId, string? sourceUrl = null)
    {
        var manifestFile = GetManifestPath(sourceId);
        if (!File.Exists(manifestFile))
            return null;

        try
        {
            var manifest = FcJson.Load<SourceScoutManifest>(manifestFile);
            if (manifest.FormatVersion != ScoutFormatVersion)
                return null;
            // The stored ID must match the requested one ignoring case. The URL is compared only
            // when the caller passes a non-blank one, so a source whose URL changed is rebuilt.
            if (!string.Equals(manifest.SourceId, sourceId, StringComparison.OrdinalIgnoreCase))
                return null;
            if (!string.IsNullOrWhiteSpace(sourceUrl)
                && !string.Equals(manifest.SourceUrl, sourceUrl, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A manifest with no measurable duration (0.01 s or less) is never reused, matching
            // the duration check applied to fresh metadata.
            if (manifest.DurationSeconds <= 0.01)
                return null;

            if (manifest.Kind.Equals("storyboard", StringComparison.OrdinalIgnoreCase))
            {
                // A storyboard manifest needs positive geometry and frame rate, at least one
                // fragment, and every sheet file still on disk. One missing sheet invalidates the
                // whole manifest.
                if (manifest.Width <= 0 || manifest.Height <= 0 || manifest.Rows <= 0
                    || manifest.Columns <= 0 || manifest.Fps <= 0.0 || manifest.Fragments.Count == 0)
                    return null;

                var allPresent = manifest.Fragments.All(x =>
                    !string.IsNullOrWhiteSpace(x.LocalFile)
                    && File.Exists(_workspace.Resolve(x.LocalFile!)));
                return allPresent ? manifest : null;
            }

            if (manifest.Kind.Equals("proxy", StringComparison.OrdinalIgnoreCase))
            {
                // A proxy manifest is valid only while its recorded proxy file still exists at the
                // path resolved through the workspace.
                if (string.IsNullOrWhiteSpace(manifest.ProxyFile)
                    || !File.Exists(_workspace.Resolve(manifest.ProxyFile)))
                {
                    return null;
                }

                return manifest;
            }
        }
        catch
        {
            // A damaged scout cache is non-authoritative. It can be rebuilt.
        }

        // Kinds other than storyboard and proxy also end here and count as a miss.
        return null;
    }

    /// <summary>
    /// Returns true both after deleting the folder and when it never existed; false only when the
    /// delete throws, for example on a locked file.
    /// </summary>
    public bool Remove(string sourceId)
    {
        var dir = GetScoutDirectory(sourceId);
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Handles requests one at a time, checking in order: missing ID, existing local media, missing
    /// URL, valid cache, then remote scouting. Local-media sources raise readyCount but add no
    /// manifest, so the returned list can be shorter than the ready count reported. Cancellation
    /// always propagates, while any other exception only marks that one source as failed.
    /// </summary>
    private async Task<IReadOnlyList<SourceScoutManifest>> ScoutCoreAsync(
        IReadOnlyList<ScoutRequest> requests,
        CancellationToken ct,
        Action<SourceScoutProgress>? progress)
    {
        // ready holds only manifests; readyCount and failed are running totals that every Report
        // call passes on.
        var ready = new List<SourceScoutManifest>();
        var readyCount = 0;
        var failed = 0;

        for (var i = 0; i < requests.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var request = requests[i];
            if (string.IsNullOrWhiteSpace(request.Id))
            {
                failed++;
                Report("Skipped — missing source ID", 1.0);
                continue;
            }

            // Local media short-circuits all network work, even when a URL is also present.
            if (!string.IsNullOrWhiteSpace(request.LocalFile)
                && File.Exists(_workspace.Resolve(request.LocalFile)))
            {
                readyCount++;
                Report("Production ready — local media ✓", 1.0);
                continue;
            }

            if (string.IsNullOrWhiteSpace(request.Url))
            {
                failed++;
                Report("Skipped — no remote URL", 1.0);
                continue;
            }

            // Passing the URL makes TryLoad reject a manifest that was built for a different URL.
            var existing = TryLoad(request.Id, request.Url);
            if (existing is not null)
            {
                ready.Add(existing);
                readyCount++;
                Report(
                    existing.Kind.Equals("storyboard", StringComparison.OrdinalIgnoreCase)
                        ? "Analysis ready — storyboard ✓"
                        : "Analysis ready — proxy ✓",
                    1.0,
                    width: existing.Width,
                    height: existing.Height);
                continue;
            }

            Report("Reading remote metadata…", 0.01);
            try
            {
                // These checks sit inside the try, so a missing tool marks this source failed and
                // the loop moves to the next source, which will fail the same way.
                if (_tools.YtDlpPath is null)
                    throw new InvalidOperationException("yt-dlp was not found. Click Setup / Update Tools first.");
                if (_tools.DenoPath is null)
                    throw new InvalidOperationException("Deno was not found. Click Setup / Update Tools first; current YouTube extraction requires a JavaScript runtime.");

                // Remove a possibly interrupted standard/storyboard scout before
                // deciding between the two routes for this metadata pass.
                Remove(request.Id);
                // The directory is recreated empty so both routes start from a clean folder.
                Directory.CreateDirectory(GetScoutDirectory(request.Id));

                // Polls the metadata task against a one-second delay and reports elapsed time
                // whenever the delay wins. For example, after 65 seconds the status reads "1:05
                // elapsed". Because the delay takes the token, cancelling ends the wait, and the
                // check below throws.
                var metadataStarted = Stopwatch.StartNew();
                var metadataTask = QueryMetadataAsync(request.Url, ct);
                while (!metadataTask.IsCompleted)
                {
                    var delayTask = Task.Delay(TimeSpan.FromSeconds(1), ct);
                    var completedTask = await Task.WhenAny(metadataTask, delayTask).ConfigureAwait(false);
                    if (ReferenceEquals(completedTask, metadataTask))
                        break;

                    ct.ThrowIfCancellationRequested();
                    Report(
                        "Reading remote metadata… " + FormatElapsed(metadataStarted.Elapsed) + " elapsed • ETA pending",
                        0.02);
                }

                // Awaiting the finished task rethrows any exception from QueryMetadataAsync into
                // the catch blocks below.
                var json = await metadataTask.ConfigureAwait(false);

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // The duration may arrive as a number or a numeric string; a missing value reads
                // as 0 and stops this source here.
                var duration = ReadDouble(root, "duration");
                if (duration <= 0.01)
                    throw new InvalidOperationException("The remote source did not expose a measurable duration.");

                if (TryPickStoryboard(root, out var storyboard))
                {
                    // Cancellation passes straight through; any other storyboard failure is
                    // logged, the partial folder is wiped and recreated, and execution falls
                    // through to the proxy route.
                    try
                    {
                        Report(
                            $"Preparing storyboard scout ({storyboard.Fragments.Count} sheet(s))…",
                            0.05);
                        var manifest = await DownloadStoryboardAsync(
                                request,
                                duration,
                                storyboard,
                                ct,
                                fragmentProgress: (done, total, eta) =>
                                {
                                    // For 3 of 12 sheets done, this shows 25% and passes a source
                                    // fraction of 0.25; with zero sheets it shows 0% at 0.05.
                                    var percent = total > 0 ? done * 100.0 / total : 0.0;
                                    Report(
                                        $"Downloading storyboard {done}/{total} • {percent:0}%",
                                        sourceFraction: total > 0 ? done / (double)total : 0.05,
                                        eta: eta,
                                        width: storyboard.Width,
                                        height: storyboard.Height);
                                })
                            .ConfigureAwait(false);
                        SaveManifest(manifest);
                        ready.Add(manifest);
                        readyCount++;
                        Report("Analysis ready — storyboard ✓", 1.0, width: manifest.Width, height: manifest.Height);
                        // Duration is logged in hours, so a 5400-second source prints 1.5h.
                        _log($"✓ Scout {request.Id}: storyboard ready ({manifest.Fragments.Count} sheet(s), {manifest.Width}×{manifest.Height} cells, {duration / 3600.0:0.##}h source).");
                        continue;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception storyboardEx)
                    {
                        _log($"INFO: Storyboard scout for '{request.Id}' was unavailable ({storyboardEx.Message}). Falling back to a low-resolution proxy.");
                        Remove(request.Id);
                        Directory.CreateDirectory(GetScoutDirectory(request.Id));
                    }
                }

                Report("No usable storyboard — downloading low-resolution proxy…", 0.05);
                var proxy = await DownloadProxyAsync(request, duration, ct).ConfigureAwait(false);
                SaveManifest(proxy);
                ready.Add(proxy);
                readyCount++;
                Report("Analysis ready — low-resolution proxy ✓", 1.0, width: proxy.Width, height: proxy.Height);
                _log($"✓ Scout {request.Id}: low-resolution proxy ready ({proxy.Width}×{proxy.Height}, {duration / 3600.0:0.##}h source).");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any non-cancellation failure in metadata, storyboard fallback or proxy ends
                // here, so one bad source never stops the batch.
                failed++;
                Report("Scout failed", 1.0);
                _log($"WARNING: Scout failed for '{request.Id}': {ex.Message}");
            }

            // This local function captures i, request, readyCount and failed, so each report
            // carries the counts as updated just before the call. The fraction is clamped to [0,
            // 1], and the position is reported 1-based.
            void Report(
                string status,
                double sourceFraction = 0.0,
                TimeSpan? eta = null,
                int width = 0,
                int height = 0)
            {
                progress?.Invoke(new SourceScoutProgress(
                    request.Id,
                    status,
                    i + 1,
                    requests.Count,
                    readyCount,
                    failed,
                    Math.Clamp(sourceFraction, 0.0, 1.0),
                    eta,
                    width,
                    height));
            }
        }

        return ready;
    }

    /// <summary>
    /// The URL is kept as the last argument because the cookie retry inserts its option just before
    /// the final element.
    /// </summary>
    private async Task<string> QueryMetadataAsync(string url, CancellationToken ct)
    {
        var args = new List<string>
        {
            "--no-playlist",
            "--dump-single-json",
            "--skip-download",
            "--no-warnings",
            "--js-runtimes", "deno:" + _tools.DenoPath!,
            url
        };

        // Extraction failures must be exposed instead of disappearing behind a
        // throwing helper. The result therefore distinguishes between "yt-dlp
        // answered successfully" and "yt-dlp reported why it could not answer".
        var result = await _runner.RunWithResultAsync(_tools.YtDlpPath!, args, ct).ConfigureAwait(false);
        // Success needs both exit code 0 and a line that parses as JSON; anything else moves on to
        // the cookie retries.
        if (result.ExitCode == 0 && TryExtractJsonLine(result.Output, out var json))
            return json;

        // Each browser spec is tried in turn, and the first success is recorded in the settings.
        // If the configured browser is anything other than "auto", only the first spec is tried.
        // If every attempt fails, one generic error is thrown.
        var auth = DownloadAuthenticationSettings.Load();
        foreach (var browserSpec in auth.ResolveBrowserSpecs())
        {
            var authenticatedArgs = new List<string>(args);
            var urlIndex = authenticatedArgs.Count - 1;
            authenticatedArgs.Insert(urlIndex, "--cookies-from-browser");
            authenticatedArgs.Insert(urlIndex + 1, browserSpec);

            result = await _runner.RunWithResultAsync(_tools.YtDlpPath!, authenticatedArgs, ct).ConfigureAwait(false);
            if (result.ExitCode == 0 && TryExtractJsonLine(result.Output, out json))
            {
                auth.RecordSuccessfulBrowserSpec(browserSpec);
                return json;
            }

            if (DownloadAuthenticationSettings.NormalizeBrowser(auth.Browser) != "auto")
                break;
        }

        throw new InvalidOperationException(
            "yt-dlp could not retrieve scout metadata for this source. Run Check Availability for the detailed site/authentication result.");
    }

    /// <summary>
    /// Builds a storyboard manifest by downloading every sheet concurrently and recording where
    /// each sheet starts in the source timeline.
    /// </summary>
    private async Task<SourceScoutManifest> DownloadStoryboardAsync(
        ScoutRequest request,
        double duration,
        StoryboardFormat storyboard,
        CancellationToken ct,
        Action<int, int, TimeSpan?>? fragmentProgress = null)
    {
        var scoutDir = GetScoutDirectory(request.Id);
        var fragmentsDir = Path.Combine(scoutDir, "storyboard");
        Directory.CreateDirectory(fragmentsDir);
        // One client with a 60-second timeout is shared by all workers and disposed only after
        // every download task finishes.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        var manifest = new SourceScoutManifest
        {
            FormatVersion = ScoutFormatVersion,
            SourceId = request.Id,
            SourceUrl = request.Url,
            Kind = "storyboard",
            DurationSeconds = duration,
            Width = storyboard.Width,
            Height = storyboard.Height,
            Rows = storyboard.Rows,
            Columns = storyboard.Columns,
            Fps = storyboard.Fps,
            CreatedUtc = DateTime.UtcNow
        };

        var total = storyboard.Fragments.Count;
        var sourceStarts = new double[total];
        var sourceOffset = 0.0;
        // Start times are running sums of fragment durations. Durations 100, 100 and 50 give
        // starts of 0, 100 and 200.
        for (var i = 0; i < total; i++)
        {
            sourceStarts[i] = sourceOffset;
            sourceOffset += storyboard.Fragments[i].Duration;
        }

        var results = new SourceScoutFragment[total];
        var completed = 0;
        var reported = 0;
        var progressGate = new object();
        var started = Stopwatch.StartNew();
        var lastProgressReport = TimeSpan.Zero;

        // Network latency is per-connection, not per-byte. Concurrency is
        // therefore the decisive speed optimization. Six requests mirrors the
        // common browser/download-manager connection budget while avoiding a
        // sudden burst from a very long source.
        var concurrency = Math.Min(6, Math.Max(1, total));
        using var gate = new SemaphoreSlim(concurrency);

        await Task.WhenAll(Enumerable.Range(0, total).Select(async i =>
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                ct.ThrowIfCancellationRequested();
                var fragment = storyboard.Fragments[i];
                // Sheets are numbered from 1 with four digits, so index 0 is written as
                // sheet_0001.jpg.
                var fragmentFile = Path.Combine(fragmentsDir, $"sheet_{i + 1:0000}.jpg");
                var bytes = await DownloadStoryboardBytesAsync(
                        http,
                        fragment.Url,
                        storyboard.HttpHeaders,
                        sheetNumber: i + 1,
                        ct)
                    .ConfigureAwait(false);
                await File.WriteAllBytesAsync(fragmentFile, bytes, ct).ConfigureAwait(false);

                // Results are stored by index, so the manifest keeps timeline order even though
                // workers finish out of order.
                results[i] = new SourceScoutFragment
                {
                    LocalFile = ToProjectRelative(fragmentFile),
                    SourceStartSeconds = sourceStarts[i],
                    DurationSeconds = fragment.Duration
                };

                // The ETA appears from the third finished sheet until the last one, using the
                // average time per sheet. With 4 of 20 done after 8 s, that is 2 s per sheet times
                // 16 sheets, or 32 s.
                var doneNow = Interlocked.Increment(ref completed);
                TimeSpan? eta = null;
                if (doneNow >= 3 && doneNow < total)
                {
                    var secondsPerSheet = started.Elapsed.TotalSeconds / doneNow;
                    eta = TimeSpan.FromSeconds(Math.Max(0, secondsPerSheet * (total - doneNow)));
                }

                // Under the lock, a worker whose count was already overtaken drops its report.
                // After the first three sheets, reports are limited to one per 200 ms. The worker
                // that finishes last bypasses this limit, so the final count is always reported.
                lock (progressGate)
                {
                    var elapsed = started.Elapsed;
                    if (doneNow <= reported)
                        return;
                    if (doneNow > 3 && doneNow < total && elapsed - lastProgressReport < TimeSpan.FromMilliseconds(200))
                        return;

                    reported = doneNow;
                    lastProgressReport = elapsed;
                    fragmentProgress?.Invoke(doneNow, total, eta);
                }
            }
            finally
            {
                // Releasing in finally keeps a failed sheet from starving the other workers.
                // WhenAll still rethrows the failure once every task has finished.
                gate.Release();
            }
        })).ConfigureAwait(false);

        // Preserve timeline order regardless of completion order.
        manifest.Fragments.AddRange(results);
        return manifest;
    }

    /// <summary>
    /// Fetches one sheet with up to three attempts, adding the headers yt-dlp supplied and a
    /// default User-Agent only when none was given. Responses under 256 bytes count as failures.
    /// Backoff is 300 ms after the first failure and 600 ms after the second.
    /// </summary>
    private static async Task<byte[]> DownloadStoryboardBytesAsync(
        HttpClient http,
        string url,
        IReadOnlyDictionary<string, string> headers,
        int sheetNumber,
        CancellationToken ct)
    {
        // Three attempts absorb transient throttling/connection resets without
        // turning one bad fragment into an unbounded retry storm across many
        // concurrent workers.
        Exception? last = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                foreach (var header in headers)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                if (!headers.ContainsKey("User-Agent"))
                    request.Headers.TryAddWithoutValidation("User-Agent", "WelleTro/1.0.14");

                // Reading headers first lets a bad status throw before the body is read.
                using var response = await http.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        ct)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                if (bytes.Length < 256)
                    throw new InvalidOperationException($"Storyboard sheet {sheetNumber} was empty.");
                return bytes;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
                if (attempt < 3)
                    await Task.Delay(TimeSpan.FromMilliseconds(300 * attempt), ct).ConfigureAwait(false);
            }
        }

        throw new InvalidOperationException($"Could not download storyboard sheet {sheetNumber} after 3 attempts.", last);
    }

    /// <summary>
    /// Drops the hours part below one hour: 65 seconds gives "1:05", and 3725 seconds gives
    /// "1:02:05".
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed)
        => elapsed.TotalHours >= 1
            ? elapsed.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : elapsed.ToString(@"m\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Downloads a low-resolution proxy into the scout folder, picks the resulting media file, and
    /// probes it. The probed duration wins when it exceeds 0.01 s; otherwise the metadata duration
    /// is kept.
    /// </summary>
    private async Task<SourceScoutManifest> DownloadProxyAsync(
        ScoutRequest request,
        double metadataDuration,
        CancellationToken ct)
    {
        if (_tools.FfmpegPath is null)
            throw new InvalidOperationException("FFmpeg was not found. Click Setup / Update Tools first.");

        var dir = GetScoutDirectory(request.Id);
        Directory.CreateDirectory(dir);

        // Clear an interrupted attempt before starting a fresh proxy pass.
        foreach (var partial in Directory.EnumerateFiles(dir, "proxy.*"))
        {
            // Deletion errors are ignored here; a file left behind may still be picked by the
            // size-based selection below.
            try { File.Delete(partial); } catch { }
        }

        var outputTemplate = Path.Combine(dir, "proxy.%(ext)s");
        var args = new List<string>
        {
            "--no-playlist",
            "--windows-filenames",
            "--ffmpeg-location", _tools.FfmpegPath,
            "--js-runtimes", "deno:" + _tools.DenoPath!,
            // Prefer a true low-resolution video stream. If the site has audio
            // only, still acquire its limited/low-bitrate audio so Scout can return
            // transcript-bearing evidence instead of a useless zero-byte proxy.
            "-f", "bestvideo[height<=240]/bestvideo[height<=360]/best[height<=240]/best[height<=360]/worstvideo/worst",
            "-o", outputTemplate,
            "--no-overwrites",
            request.Url
        };

        // This runs without cookies first and then with browser cookies; a non-zero exit after
        // every attempt aborts the proxy route.
        var download = await RunDownloadWithAuthenticationAsync(args, ct).ConfigureAwait(false);
        if (download.ExitCode != 0)
            throw new InvalidOperationException("yt-dlp could not create the low-resolution analysis proxy.");

        // Leftover .part, .ytdl and .json files are excluded. When several media files remain, the
        // largest one is taken.
        var proxy = Directory.EnumerateFiles(dir, "proxy.*")
            .Where(x => !x.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
                        && !x.EndsWith(".ytdl", StringComparison.OrdinalIgnoreCase)
                        && !x.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => new FileInfo(x).Length)
            .FirstOrDefault();
        if (proxy is null)
            throw new InvalidOperationException("Proxy download completed but no proxy media file was found.");

        // yt-dlp knows the requested source duration, but a low-resolution audio/
        // video proxy should also be probed with FFprobe for actual dimensions.
        var probeService = new MediaProbeService(_tools, _log);
        var proxyProbe = await probeService.ProbeAsync(proxy, ct).ConfigureAwait(false);

        return new SourceScoutManifest
        {
            FormatVersion = ScoutFormatVersion,
            SourceId = request.Id,
            SourceUrl = request.Url,
            Kind = "proxy",
            DurationSeconds = proxyProbe.DurationSeconds > 0.01 ? proxyProbe.DurationSeconds : metadataDuration,
            Width = proxyProbe.Width,
            Height = proxyProbe.Height,
            Fps = proxyProbe.Fps,
            ProxyFile = ToProjectRelative(proxy),
            CreatedUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Follows the same cookie retry order as QueryMetadataAsync but judges success by exit code
    /// alone. It returns the last result instead of throwing, leaving the decision to the caller.
    /// </summary>
    private async Task<ProcessRunResult> RunDownloadWithAuthenticationAsync(
        List<string> args,
        CancellationToken ct)
    {
        var result = await _runner.RunWithResultAsync(_tools.YtDlpPath!, args, ct).ConfigureAwait(false);
        if (result.ExitCode == 0)
            return result;

        var auth = DownloadAuthenticationSettings.Load();
        foreach (var browserSpec in auth.ResolveBrowserSpecs())
        {
            var authenticatedArgs = new List<string>(args);
            var urlIndex = authenticatedArgs.Count - 1;
            authenticatedArgs.Insert(urlIndex, "--cookies-from-browser");
            authenticatedArgs.Insert(urlIndex + 1, browserSpec);

            result = await _runner.RunWithResultAsync(_tools.YtDlpPath!, authenticatedArgs, ct).ConfigureAwait(false);
            if (result.ExitCode == 0)
            {
                auth.RecordSuccessfulBrowserSpec(browserSpec);
                return result;
            }

            if (DownloadAuthenticationSettings.NormalizeBrowser(auth.Browser) != "auto")
                break;
        }

        return result;
    }

    /// <summary>
    /// Creates the folder first, because the caller may have cleared it after the download
    /// finished.
    /// </summary>
    private void SaveManifest(SourceScoutManifest manifest)
    {
        var file = GetManifestPath(manifest.SourceId);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        FcJson.Save(file, manifest);
    }

    /// <summary>
    /// Each source ID maps to its own folder under source_scout, which Remove deletes as a whole.
    /// </summary>
    private string GetScoutDirectory(string sourceId)
        => Path.Combine(_workspace.InternalDir, "source_scout", FcHash.SafeFileName(sourceId));

    private string GetManifestPath(string sourceId)
        => Path.Combine(GetScoutDirectory(sourceId), "scout.json");

    /// <summary>
    /// Paths are stored relative to the workspace root with forward slashes, and TryLoad resolves
    /// them back through the workspace.
    /// </summary>
    private string ToProjectRelative(string file)
        => Path.GetRelativePath(_workspace.Root, file).Replace('\\', '/');

    /// <summary>
    /// Scans the output lines from last to first and returns the first brace-delimited line that
    /// parses as JSON. If none does, the result is an empty string with false.
    /// </summary>
    private static bool TryExtractJsonLine(string output, out string json)
    {
        foreach (var raw in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Reverse())
        {
            var line = raw.Trim();
            if (!(line.StartsWith('{') && line.EndsWith('}')))
                continue;
            try
            {
                using var _ = JsonDocument.Parse(line);
                json = line;
                return true;
            }
            catch
            {
                // yt-dlp verbose progress lines may look brace-delimited. Keep
                // scanning until a genuine top-level JSON document is found.
            }
        }

        json = "";
        return false;
    }

    /// <summary>
    /// A format qualifies when its protocol is mhtml or its note mentions storyboard, its geometry
    /// and frame rate are positive, and at least one fragment has a URL and a positive duration.
    /// The largest cell area wins, with frame rate breaking ties; 160×90 (14400) beats 80×45
    /// (3600).
    /// </summary>
    private static bool TryPickStoryboard(JsonElement root, out StoryboardFormat? storyboard)
    {
        storyboard = null;
        if (!root.TryGetProperty("formats", out var formats) || formats.ValueKind != JsonValueKind.Array)
            return false;

        var candidates = new List<StoryboardFormat>();
        foreach (var format in formats.EnumerateArray())
        {
            var protocol = ReadString(format, "protocol");
            var note = ReadString(format, "format_note");
            if (!protocol.Equals("mhtml", StringComparison.OrdinalIgnoreCase)
                && !note.Contains("storyboard", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var width = ReadInt(format, "width");
            var height = ReadInt(format, "height");
            var rows = ReadInt(format, "rows");
            var columns = ReadInt(format, "columns");
            var fps = ReadDouble(format, "fps");
            if (width <= 0 || height <= 0 || rows <= 0 || columns <= 0 || fps <= 0.0)
                continue;

            if (!format.TryGetProperty("fragments", out var fragments) || fragments.ValueKind != JsonValueKind.Array)
                continue;

            var parsedFragments = new List<StoryboardFragment>();
            foreach (var fragment in fragments.EnumerateArray())
            {
                var url = ReadString(fragment, "url");
                var duration = ReadDouble(fragment, "duration");
                if (string.IsNullOrWhiteSpace(url) || duration <= 0.0)
                    continue;
                parsedFragments.Add(new StoryboardFragment(url, duration));
            }

            if (parsedFragments.Count == 0)
                continue;

            candidates.Add(new StoryboardFormat(
                width,
                height,
                rows,
                columns,
                fps,
                parsedFragments,
                ReadHttpHeaders(format)));
        }

        storyboard = candidates
            .OrderByDescending(x => x.Width * x.Height)
            .ThenByDescending(x => x.Fps)
            .FirstOrDefault();
        return storyboard is not null;
    }

    /// <summary>
    /// Returns "" for a missing or non-string property, so callers can use string methods without
    /// null checks.
    /// </summary>
    private static string ReadString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    /// <summary>
    /// Header names are matched ignoring case, which lets the User-Agent check find a header under
    /// any casing; blank and non-string values are skipped.
    /// </summary>
    private static Dictionary<string, string> ReadHttpHeaders(JsonElement format)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!format.TryGetProperty("http_headers", out var element) || element.ValueKind != JsonValueKind.Object)
            return headers;

        foreach (var property in element.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.String)
                continue;
            var value = property.Value.GetString();
            if (!string.IsNullOrWhiteSpace(value))
                headers[property.Name] = value;
        }

        return headers;
    }

    /// <summary>
    /// Fractional or out-of-range numbers read as 0, which callers treat as invalid geometry.
    /// </summary>
    private static int ReadInt(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
            return 0;
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture; anything else
    /// reads as 0.
    /// </summary>
    private static double ReadDouble(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
            return 0.0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var parsed))
            return parsed;
        return value.ValueKind == JsonValueKind.String
               && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
            ? parsed
            : 0.0;
    }

    /// <summary>
    /// LocalFile may be null or blank, which sends the request down the remote route.
    /// </summary>
    private sealed record ScoutRequest(string Id, string Title, string Url, string? LocalFile);

    /// <summary>
    /// Holds a chosen storyboard format; its headers are sent with every sheet request.
    /// </summary>
    private sealed record StoryboardFormat(
        int Width,
        int Height,
        int Rows,
        int Columns,
        double Fps,
        List<StoryboardFragment> Fragments,
        Dictionary<string, string> HttpHeaders);

    /// <summary>
    /// Each fragment's duration feeds the running start times in DownloadStoryboardAsync.
    /// </summary>
    private sealed record StoryboardFragment(string Url, double Duration);
}
