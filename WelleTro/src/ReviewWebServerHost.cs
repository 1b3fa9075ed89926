/*
 * Runs one in-process ASP.NET Core server that gives each review session a browser page, media
 * streams and JSON actions, all keyed by the session token in the URL. `EnsureStartedAsync` builds
 * the app once behind a semaphore, picks a free port, finds a private IPv4 address for LAN links,
 * maps the routes and only then publishes the shared static instance. Most session routes resolve
 * the token through `ReviewSessionService`, check the request, and then either serve a file after
 * a path containment check or hand the work to the session service or to the search and narration
 * coordinators. `BuildHtml` renders the page whose script calls these routes and polls `/state`.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WelleTro;

/// <summary>
/// Process-wide host for the review web server. At most one instance is ever created, and every
/// review session shares its port and routes.
/// </summary>
internal sealed class ReviewWebServerHost
{
    /// <summary>
    /// Serializes the first start so that concurrent callers cannot build two web applications.
    /// Once `_instance` is set, later callers skip the gate entirely.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Stays null until a start has fully succeeded. The fast path reads it without the gate, and
    /// it is written only while the gate is held. Nothing in this class resets it, so the first
    /// server that starts successfully is the one every later caller receives.
    /// </summary>
    private static ReviewWebServerHost? _instance;
    /// <summary>
    /// Holds the started application together with the port and address it was started with.
    /// </summary>
    private readonly WebApplication _app;

    /// <summary>
    /// The port picked by `ReserveLoopbackPort` before the app was built. The same number is used
    /// in the listener URL and in both logged links.
    /// </summary>
    public int Port { get; }

    /// <summary>
    /// The private IPv4 address found at start, or an empty string when detection found none. It is
    /// read once, so a network change after start does not update it.
    /// </summary>
    public string LanAddress { get; }

    /// <summary>
    /// Private, so `EnsureStartedAsync` is the only place an instance is created, which is what
    /// keeps a single server per process.
    /// </summary>
    private ReviewWebServerHost(WebApplication app, int port, string lanAddress)
    {
        _app = app;
        Port = port;
        LanAddress = lanAddress;
    }

    /// <summary>
    /// Returns the running server, starting it on first use. If `ct` is cancelled while waiting on
    /// the gate, it throws before anything is built. A failed start leaves `_instance` null, so the
    /// next call tries again with a new port.
    /// </summary>
    public static async Task<ReviewWebServerHost> EnsureStartedAsync(CancellationToken ct)
    {
        // Fast path with no lock. `_instance` is only assigned after the app has started, so a
        // non-null value always refers to a listening server.
        if (_instance != null)
            return _instance;
        // The wait sits before the `try` so that `Release` in the `finally` runs only once this
        // caller actually holds the gate. Releasing a semaphore with a maximum count of 1 that was
        // never acquired would throw `SemaphoreFullException`.
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate because another caller may have finished starting the
            // server while this one was waiting.
            if (_instance != null)
                return _instance;
            // The port is chosen before the builder exists so the same number can go into
            // `UseUrls` and both log lines. The probe socket is already closed when this returns,
            // and Kestrel binds the port later, in `StartAsync`.
            var port = ReserveLoopbackPort();
            // An empty string means no private IPv4 address was found. In that case the LAN log
            // line is skipped.
            var lanAddress = DetectLanIpv4Address();
            // The content root is the application directory and the arguments are empty. This
            // keeps the host from reading the desktop process's command line or working directory.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(ReviewWebServerHost).Assembly.FullName,
                Args = Array.Empty<string>(),
                ContentRootPath = AppContext.BaseDirectory
            });
            // Removing the providers keeps ASP.NET Core request logging out of the host process
            // output. Only the two `McpBridgeRuntime.Log` lines report the server.
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
            // Any Host header is accepted, because LAN browsers arrive using the machine's IP
            // address rather than a configured host name.
            builder.Configuration["AllowedHosts"] = "*";
            // With Ignore, a faulting background service does not stop the host, so the review
            // server stays up.
            builder.Services.Configure<HostOptions>(o => o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);
            // `Build` fixes the configuration, logging and service registrations set above.
            // Changes made to the builder after this point would not affect the app.
            var app = builder.Build();
            // Routes are registered on the built app before it starts, so the server never accepts
            // a request without its endpoints in place.
            MapRoutes(app);
            // Binds Kestrel to the chosen port. If binding fails or `ct` is cancelled, this
            // throws, the `finally` releases the gate, and the assignment below never runs.
            await app.StartAsync(ct).ConfigureAwait(false);
            // Assigned only after `StartAsync` succeeds. This is what the unlocked fast path above
            // relies on.
            _instance = new ReviewWebServerHost(app, port, lanAddress);
            // `<token>` is printed literally. Each session's real token is never written to this
            // log.
            McpBridgeRuntime.Log($"Review Session server listening at http://127.0.0.1:{port}/review/<token>");
            if (!string.IsNullOrWhiteSpace(lanAddress))
                McpBridgeRuntime.Log($"Review Session LAN Fast Mode available at http://{lanAddress}:{port}/review/<token>");
            // Returns the instance that was just stored. A caller that was queued on the gate
            // meanwhile will find it in the second null check and return it without building
            // anything.
            return _instance;
        }
        finally
        {
            // Runs on every exit after a successful wait: the early return, the normal return, and
            // any exception from `Build` or `StartAsync`. A failed start therefore never leaves
            // the gate held for the next caller.
            Gate.Release();
        }
    }

    /// <summary>
    /// Every route below except /healthz begins by resolving `{token}` to a session document. An
    /// unknown or expired token always returns 404 before any body is read or any file is touched.
    /// </summary>
    private static void MapRoutes(WebApplication app)
    {
        // This route needs no token and exposes no session data, so it can be used to check that
        // the port is alive.
        app.MapGet("/healthz", () => Results.Json(new { name = "WelleTro", service = "review-sessions", status = "ok" }));

        // Every page load reads the session again by token. The HTML builds all further request
        // URLs relative to this path. For example, a page at `/review/abc` resolves `./abc/state`
        // to `/review/abc/state`, because a relative URL replaces the last path segment.
        app.MapGet("/review/{token}", (string token) =>
        {
            // The page is built fresh on every request, so flags baked into the HTML, such as HLS
            // readiness and the subtitle track, reflect the files on disk at load time.
            var doc = ReviewSessionService.LoadByToken(token);
            // A missing session gets 404 with the message as its body. A known session gets the
            // page as UTF-8 HTML built from the document just loaded.
            return doc == null
                ? Results.NotFound("Review Session is missing or expired.")
                : Results.Content(BuildHtml(doc), "text/html; charset=utf-8");
        });

        // The page reads `timeline`, `markers`, `editorialRequests`, `narrationDeliveryRequests`,
        // `narrationBreak` and `pendingCount` from this JSON. Renaming any of these in
        // `ToBrowserState` changes what the page can show.
        app.MapGet("/review/{token}/state", (string token) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            // An unknown token returns a 404 with no body. The page's `loadState` returns early on
            // any response that is not OK and keeps the last state it had.
            return doc == null ? Results.NotFound() : Results.Json(ReviewSessionService.ToBrowserState(doc));
        });

        // Serves the rendered MP4 with range support so the browser can seek without downloading
        // the whole file.
        app.MapGet("/review/{token}/video", (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            // A missing session and a missing video file both produce the same 404, so the page
            // cannot tell the two apart.
            if (doc == null || !File.Exists(doc.VideoFile))
                return Results.NotFound();
            // The session's video file can be rebuilt in place after an approval under the same
            // path. No-store forces the browser to fetch it again rather than replay a stale copy.
            // The page also appends `?v=` with a timestamp.
            context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            context.Response.Headers.Pragma = "no-cache";
            // With range processing on, a request carrying `Range: bytes=0-1023` gets a 206
            // response with the first 1024 bytes, which is what lets the player seek. A request
            // without a `Range` header gets the whole file.
            return Results.File(doc.VideoFile, "video/mp4", enableRangeProcessing: true);
        });

        // The trial file is a temporary full-timeline preview. It returns 404 until a trial has
        // been built for the session.
        app.MapGet("/review/{token}/trial-video", (string token) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            // Three conditions short-circuit in order: no session, no trial path recorded, and
            // trial file not on disk. The page loads this URL with `?v=` set to the current time
            // after each successful POST to `/trial`, so a rebuilt trial is always fetched again.
            return doc == null || string.IsNullOrWhiteSpace(doc.TrialVideoFile) || !File.Exists(doc.TrialVideoFile)
                ? Results.NotFound()
                : Results.File(doc.TrialVideoFile, "video/mp4", enableRangeProcessing: true);
        });

        // The page loads this only after `/narration-break/resume` succeeds. It pairs it with the
        // narration-break subtitle route below instead of the main subtitle track.
        app.MapGet("/review/{token}/narration-break/trial-video", (string token) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            return doc == null || string.IsNullOrWhiteSpace(doc.NarrationBreakTrialVideoFile) || !File.Exists(doc.NarrationBreakTrialVideoFile)
                ? Results.NotFound()
                : Results.File(doc.NarrationBreakTrialVideoFile, "video/mp4", enableRangeProcessing: true);
        });

        // Narration-break trials carry their own subtitles, because pausing the narration shifts
        // later cues. They are converted from SRT to WebVTT on each request.
        app.MapGet("/review/{token}/narration-break/subtitles.vtt", (string token) =>
        {
            // The page's `setSubtitleSource` points the video's track at this URL while a
            // narration-break preview plays. It switches back to `/subtitles.vtt` when the full
            // video is restored.
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null || string.IsNullOrWhiteSpace(doc.NarrationBreakTrialSubtitleFile) || !File.Exists(doc.NarrationBreakTrialSubtitleFile))
                return Results.NotFound();
            // A read or conversion failure is reported as 404 rather than 500. The page treats a
            // missing subtitle track as "no subtitles".
            try { return Results.Content(ReviewSessionService.ConvertSrtToWebVtt(File.ReadAllText(doc.NarrationBreakTrialSubtitleFile)), "text/vtt; charset=utf-8", Encoding.UTF8); }
            catch { return Results.NotFound(); }
        });

        // Only `.m3u8` and `.ts` names directly inside the session's HLS folder are served.
        // Anything with a directory part, or with any other extension, gets 403.
        app.MapGet("/review/{token}/hls/{fileName}", (string token, string fileName, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            // The HLS folder must exist before the file name is even examined. A session without
            // HLS output returns 404 for every name, including the playlist.
            if (doc == null || string.IsNullOrWhiteSpace(doc.HlsDirectory) || !Directory.Exists(doc.HlsDirectory))
                return Results.NotFound();

            // The browser supplies only a file name. Reconstruct and
            // containment-check the path so this can never expose anything
            // outside the Review Session's HLS cache folder.
            if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName)
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            // `Path.GetExtension` includes the dot, so `playlist.m3u8` yields `.m3u8`. A name
            // without a dot yields an empty string and falls through to 403.
            var extension = Path.GetExtension(fileName);
            // Example: `seg001.TS` passes because the comparison ignores case, while `seg001.mp4`
            // or `notes.txt` gets 403 before the file system is touched.
            if (!extension.Equals(".m3u8", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".ts", StringComparison.OrdinalIgnoreCase))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // The root always ends with exactly one separator. Without it, a sibling folder such
            // as `…\hls2` would pass a prefix test against `…\hls`.
            var root = Path.GetFullPath(doc.HlsDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The path is normalized after combining, so that the prefix check compares the real
            // target path. The comparison is case-insensitive, matching Windows file names.
            var target = Path.GetFullPath(Path.Combine(doc.HlsDirectory, fileName));
            // Example: with an HLS folder of `C:\cache\hls`, the root becomes `C:\cache\hls\`, and
            // a file that resolves to `C:\cache\hls2\a.ts` fails the prefix test and returns 404.
            // A name that passes every check but does not exist also returns 404.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(target))
                return Results.NotFound();

            // HLS segments are immutable for this Review Session. Let the
            // browser keep them privately so narration/source-audio editing
            // does not re-download every part of the already-known timeline.
            context.Response.Headers.CacheControl = extension.Equals(".ts", StringComparison.OrdinalIgnoreCase)
                ? "private, max-age=86400, immutable"
                : "private, max-age=3600";

            // The page plays the playlist natively when the browser reports support for
            // `application/vnd.apple.mpegurl`, and otherwise loads hls.js. It falls back to the
            // MP4 route on a fatal HLS error, or when the script fails to load or is not
            // supported.
            return extension.Equals(".m3u8", StringComparison.OrdinalIgnoreCase)
                ? Results.File(target, "application/vnd.apple.mpegurl")
                : Results.File(target, "video/mp2t");
        });

        // Prepares a preview of the footage currently under the playhead. `TimelineSeconds` must
        // be finite, because NaN or Infinity from JSON would reach the timeline mapping.
        app.MapPost("/review/{token}/current-source/browse", async (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            // The body is read with the request's abort token, so a client that disconnects during
            // the upload cancels the read. Deserialization sits outside the `try`, so only
            // failures from the service call below become 409.
            var body = await JsonSerializer.DeserializeAsync<ReviewCurrentSourceBrowseRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            // Example: a page request with `timelineSeconds` of 12.5 and a segment ID passes. A
            // blank `segmentId`, or a body that is the JSON literal `null`, returns 400 before any
            // work is done.
            if (body == null || string.IsNullOrWhiteSpace(body.SegmentId) || !double.IsFinite(body.TimelineSeconds))
                return Results.BadRequest();
            try
            {
                // The service receives the segment, the optional panel and the playhead. The page
                // reads `previewId`, `previewVersion`, `sourceTimeSeconds`, `seekSeconds`,
                // `browseStartSeconds` and `browseDurationSeconds` from the result, then loads the
                // file through the current-source video route below.
                var result = await ReviewSessionService.CurrentSourcePreviewAsync(
                    body.SegmentId, doc, body.PanelIndex, body.TimelineSeconds, context.RequestAborted).ConfigureAwait(false);
                return Results.Json(result);
            }
            catch (Exception ex)
            {
                // Failures inside the service are returned as 409 ProblemDetails. The page shows
                // `detail`, which holds the exception message, directly to the reviewer.
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
            }
        });

        // Current-source previews live in a `current_source` folder next to the session file.
        // `previewId` must be a bare file name, and the containment check below repeats the HLS
        // route's rule.
        app.MapGet("/review/{token}/current-source/{previewId}/video", (string token, string previewId) =>
        {
            // Here the session is only checked for existence, and the folder comes from
            // `SessionFileForToken` rather than from the document. Example: `abc.mp4` passes the
            // file-name check, while `../abc.mp4` does not, because `GetFileName` strips the
            // directory part and the result no longer equals the input.
            if (ReviewSessionService.LoadByToken(token) == null || string.IsNullOrWhiteSpace(previewId) || Path.GetFileName(previewId) != previewId)
                return Results.NotFound();
            var sessionFile = ReviewSessionService.SessionFileForToken(token);
            // A blank session file path leaves nothing to anchor the preview folder to, so the
            // route answers 404.
            if (string.IsNullOrWhiteSpace(sessionFile))
                return Results.NotFound();
            // The folder is `current_source` beside the session file. It is normalized and given
            // exactly one trailing separator before use, so the prefix test below matches only
            // files inside it.
            var root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sessionFile)!, "current_source"))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Combining with the already normalized root and then normalizing again means the
            // prefix test compares the final resolved path.
            var target = Path.GetFullPath(Path.Combine(root, previewId));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(target))
                return Results.NotFound();
            // Previews are always sent as MP4 with range support, so the page can seek to
            // `seekSeconds` once the video's metadata has loaded.
            return Results.File(target, "video/mp4", enableRangeProcessing: true);
        });

        // Streams a project source's local media by ID. This only works for Faceless projects.
        // Other project kinds, an unknown ID, or missing media all return 404.
        app.MapGet("/review/{token}/source/{sourceId}/video", (string token, string sourceId) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            // A blank source ID returns 404 before any project file is opened.
            if (doc == null || string.IsNullOrWhiteSpace(sourceId))
                return Results.NotFound();
            try
            {
                // Any failure while loading the project or resolving media is turned into 404 by
                // the catch below.
                var workspace = new Workspace(Path.GetFullPath(doc.ProjectFile));
                var project = ProjectDocument.Load(doc.ProjectFile);
                // Only projects whose `Kind` is `RenderReady` are searched. For any other kind
                // `source` stays null and the route answers 404. Source IDs match
                // case-insensitively, and the first match wins.
                var source = project.Kind == ProjectRecipeKind.RenderReady ? project.RenderProject.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase)) : null;
                if (source == null)
                    return Results.NotFound();
                var media = SourceLocalMediaResolver.FindExistingMedia(workspace, source);
                // The resolver's result is checked on disk again, so a path it returns for a file
                // that no longer exists still gives 404.
                if (string.IsNullOrWhiteSpace(media) || !File.Exists(media))
                    return Results.NotFound();
                var extension = Path.GetExtension(media).ToLowerInvariant();
                // The content type comes only from the extension. Example: `.MOV` becomes `.mov`
                // after lowercasing and maps to video/quicktime. Unknown extensions are sent as
                // video/mp4.
                var contentType = extension switch { ".webm" => "video/webm", ".mov" => "video/quicktime", ".m4v" => "video/x-m4v", _ => "video/mp4" };
                return Results.File(media, contentType, enableRangeProcessing: true);
            }
            catch { return Results.NotFound(); }
        });

        app.MapGet("/review/{token}/subtitles.vtt", (string token) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            // A missing session, a blank subtitle path or an absent file all give 404. The page's
            // transcript then reports that the narration subtitles could not be loaded.
            if (doc == null || string.IsNullOrWhiteSpace(doc.SubtitleFile) || !File.Exists(doc.SubtitleFile))
                return Results.NotFound();
            try
            {
                // The main track and the page's transcript both come from here. `loadTranscript`
                // fetches this with no-store, splits the result into blank-line separated cues and
                // builds the clickable rows. Because conversion runs on every request, edits to
                // the SRT file appear on the next fetch.
                return Results.Content(
                    ReviewSessionService.ConvertSrtToWebVtt(File.ReadAllText(doc.SubtitleFile)),
                    "text/vtt; charset=utf-8",
                    Encoding.UTF8);
            }
            catch
            {
                // A read or conversion exception gets the same 404 as a missing file.
                return Results.NotFound();
            }
        });

        // The candidate is looked up across all markers by ID, case-insensitively. The first match
        // wins if two markers hold the same ID.
        app.MapGet("/review/{token}/candidate/{candidateId}/video", (string token, string candidateId) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var candidate = doc.Markers.SelectMany(x => x.Candidates).FirstOrDefault(x => string.Equals(x.CandidateId, candidateId, StringComparison.OrdinalIgnoreCase));
            // `File.Exists` runs before the containment check. A missing preview therefore answers
            // 404, while an existing one outside the folder answers 403.
            if (candidate == null || !File.Exists(candidate.PreviewFile))
                return Results.NotFound();
            var sessionFile = ReviewSessionService.SessionFileForToken(token);
            // The containment root comes from where the session file actually lives, not from any
            // path stored in the document.
            if (string.IsNullOrWhiteSpace(sessionFile))
                return Results.NotFound();
            // Preview files must sit under the session file's directory. A path outside it gets
            // 403 even if the file exists.
            var sessionDir = Path.GetFullPath(Path.GetDirectoryName(sessionFile)!);
            // Example: with the session file in `D:\reviews\s1`, a preview at
            // `D:\reviews\s1\cand\a.mp4` passes, while `D:\reviews\s10\a.mp4` fails because the
            // test uses `D:\reviews\s1\` with the separator.
            var preview = Path.GetFullPath(candidate.PreviewFile);
            // The separator is appended to prevent a sibling directory with the same name prefix
            // from matching.
            if (!preview.StartsWith(sessionDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            // The page adds `?v=` built from the candidate's source start to three decimals. After
            // a set-start or an earlier/later move the URL changes, so the browser fetches the
            // rebuilt preview.
            return Results.File(preview, "video/mp4", enableRangeProcessing: true);
        });

        // Uses the same candidate lookup and containment rules as the video route, applied to the
        // browse preview that the POST `/browse` route builds. The page loads it with
        // `previewVersion` as its cache buster.
        app.MapGet("/review/{token}/candidate/{candidateId}/browse-video", (string token, string candidateId) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var candidate = doc.Markers.SelectMany(x => x.Candidates).FirstOrDefault(x => string.Equals(x.CandidateId, candidateId, StringComparison.OrdinalIgnoreCase));
            // A candidate that has never been browsed has a blank `BrowsePreviewFile` and gets
            // 404.
            if (candidate == null || string.IsNullOrWhiteSpace(candidate.BrowsePreviewFile) || !File.Exists(candidate.BrowsePreviewFile))
                return Results.NotFound();
            var sessionFile = ReviewSessionService.SessionFileForToken(token);
            if (string.IsNullOrWhiteSpace(sessionFile))
                return Results.NotFound();
            var sessionDir = Path.GetFullPath(Path.GetDirectoryName(sessionFile)!);
            var preview = Path.GetFullPath(candidate.BrowsePreviewFile);
            if (!preview.StartsWith(sessionDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            return Results.File(preview, "video/mp4", enableRangeProcessing: true);
        });

        // Builds a low-resolution browsing window around a candidate's source. A null
        // `BrowseStartSeconds` lets the service pick the window, and the page passes a value only
        // for the previous/next 3-minute moves.
        app.MapPost("/review/{token}/candidate/{candidateId}/browse", async (string token, string candidateId, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            // Only the marker ID is required. A body without `browseStartSeconds` leaves that
            // property null, which leaves the choice of window to the service.
            var body = await JsonSerializer.DeserializeAsync<ReviewCandidateBrowseRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            if (body == null || string.IsNullOrWhiteSpace(body.MarkerId))
                return Results.BadRequest();
            try
            {
                // The page reads `browseStartSeconds`, `browseDurationSeconds`,
                // `candidateStartSeconds` and `previewVersion`. It seeks the browse video to the
                // candidate start minus the window start, and offers moves of 180 seconds back and
                // forward from the returned start.
                var result = await ReviewSessionService.BuildSourceBrowseAsync(
                    doc, body.MarkerId, candidateId, body.BrowseStartSeconds, context.RequestAborted).ConfigureAwait(false);
                return Results.Json(result);
            }
            catch (Exception ex)
            {
                // The exception message goes into `detail`. The page shows it, and puts the browse
                // button's text and enabled state back.
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
            }
        });

        // Moves a candidate to an exact source start while keeping its replacement duration. This
        // reuses the service's refine path with the action "set".
        app.MapPost("/review/{token}/candidate/{candidateId}/set-start", async (string token, string candidateId, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var body = await JsonSerializer.DeserializeAsync<ReviewCandidateSetStartRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            // Example: a start typed as `1:48.5` on the page arrives here as 108.5. An empty
            // marker ID or a non-finite start returns 400 before the service is called.
            if (body == null || string.IsNullOrWhiteSpace(body.MarkerId) || !double.IsFinite(body.StartSeconds))
                return Results.BadRequest();
            try
            {
                // The action string "set" together with the extra start argument selects the
                // exact-start path of `RefineCandidateAsync`. The earlier and later actions of
                // `/decision` call the same method without a start.
                var result = await ReviewSessionService.RefineCandidateAsync(
                    doc, body.MarkerId, candidateId, "set", context.RequestAborted, body.StartSeconds).ConfigureAwait(false);
                // The page shows `message` from this result, reloads state and restarts the
                // candidate's preview video. When the request came from the source browser, it
                // reopens the browser at the same window start.
                return Results.Json(result);
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
            }
        });

        // Queues a free-form editorial note. `Priority` defaults to "later" when the body omits
        // it.
        app.MapPost("/review/{token}/editorial-request", async (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var body = await JsonSerializer.DeserializeAsync<ReviewEditorialRequestRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            // Only a body that is JSON `null` is rejected here. A blank instruction is passed on,
            // and any rejection by `QueueEditorialRequest` comes back as 409. The page itself
            // refuses to send an empty note.
            if (body == null)
                return Results.BadRequest();
            try
            {
                // `Time` is the playhead in seconds, and `PanelIndex` is null for the whole
                // segment. The page does not read the serialized result; it only reloads state.
                return Results.Json(ReviewSessionService.QueueEditorialRequest(doc, body.Time, body.PanelIndex, body.Instruction, body.Priority));
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
            }
        });

        // Adds a marker and saves it before any follow-up work. A later failure in the editorial
        // queue cannot lose the marker.
        app.MapPost("/review/{token}/mark", async (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            // Only a body that is JSON `null` is rejected. Properties missing from the body take
            // the defaults of `ReviewMarkRequest`.
            var body = await JsonSerializer.DeserializeAsync<ReviewMarkRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            if (body == null)
                return Results.BadRequest();
            // `Time` is not checked for being finite here, unlike the browse routes. The value
            // goes to `AddMarker` as it arrives.
            var marker = ReviewSessionService.AddMarker(doc, body.Time, body.PanelIndex, body.Note, body.ReviewNow);
            ReviewSessionService.PersistByToken(doc);

            // Both stay empty unless the queue step runs. The page treats a non-empty
            // `editorialRequestId` as the cue to add its "note also saved" text, and shows
            // `editorialWarning` whenever it is non-empty.
            var editorialRequestId = "";
            var editorialWarning = "";
            // Only a "later" mark with a note also goes into the editorial queue. "Review now"
            // starts a footage search instead.
            if (!body.ReviewNow && !string.IsNullOrWhiteSpace(body.Note))
            {
                try
                {
                    // The note goes in unchanged as the instruction, at the marker's time and
                    // panel, with a fixed priority of "later". Only `.Id` is read from the queued
                    // request.
                    editorialRequestId = ReviewSessionService.QueueEditorialRequest(
                        doc,
                        body.Time,
                        body.PanelIndex,
                        body.Note,
                        "later").Id;
                }
                catch (Exception ex)
                {
                    // A queue failure is reported alongside the successful mark as a warning,
                    // rather than failing the whole request.
                    editorialWarning = ex.Message;
                }
            }
            // The search starts after `PersistByToken` has been called for the new marker. The
            // coordinator's return value is not used by this route.
            if (body.ReviewNow)
                ReviewCandidateSearchCoordinator.Start(token, marker.MarkerId, 6);
            // The page uses `segmentName`, `panelLabel` and `replacementDurationSeconds` for its
            // confirmation text. When searching right away, it uses `markerId` to scroll to the
            // new review card.
            return Results.Json(new
            {
                markerId = marker.MarkerId,
                status = marker.Status,
                segmentId = marker.SegmentId,
                segmentName = marker.SegmentName,
                panelIndex = marker.PanelIndex,
                panelLabel = marker.PanelLabel,
                timelineSeconds = marker.TimelineSeconds,
                parentSegmentDurationSeconds = marker.ParentSegmentDurationSeconds,
                replacementDurationSeconds = marker.ReplacementDurationSeconds,
                playbackSpeed = marker.PlaybackSpeed,
                requiredSourceDurationSeconds = marker.RequiredSourceDurationSeconds,
                currentSourceId = marker.CurrentSourceId,
                currentSourceStartSeconds = marker.CurrentSourceStartSeconds,
                editorialRequestId,
                editorialWarning
            });
        });

        // Toggles a segment's "don't change" flag. The service's return value is sent to the page
        // as `editorialRequestId`, and the user-facing message is composed here.
        app.MapPost("/review/{token}/segment-protection", async (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var body = await JsonSerializer.DeserializeAsync<ReviewSegmentProtectionRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            if (body == null || string.IsNullOrWhiteSpace(body.SegmentId))
                return Results.BadRequest();
            try
            {
                // The page sends the opposite of the segment's current flag. Example: a locked
                // segment posts `doNotChange: false` and receives the 🔓 message. A throw from the
                // service becomes 409, and the page shows its `detail`.
                var message = ReviewSessionService.SetSegmentDoNotChange(doc, body.SegmentId, body.DoNotChange);
                return Results.Json(new
                {
                    segmentId = body.SegmentId,
                    doNotChange = body.DoNotChange,
                    message = body.DoNotChange
                        ? $"🔒 {body.SegmentId} marked Don't change. ChatGPT/alternative edits will skip it."
                        : $"🔓 {body.SegmentId} can be changed again.",
                    editorialRequestId = message
                });
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
            }
        });

        app.MapPost("/review/{token}/request-alternatives", async (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            // This request type is shared with stop and delete. Here a blank `MarkerId` is not
            // rejected up front; it reaches `RequestAlternatives`, whose false result gives 400.
            var request = await JsonSerializer.DeserializeAsync<ReviewMarkerRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            if (request == null)
                return Results.BadRequest();
            // A null `Note` leaves the marker's note unchanged. An empty string clears it. A note
            // for an unknown marker gets 400 before any search starts.
            if (request.Note != null)
            {
                // Case-insensitive lookup, and the first match wins. The page always sends `note`
                // as a string, even an empty one, so from the page the marker's note is always
                // replaced. Example: `  mine only ` becomes `mine only`.
                var marker = doc.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, request.MarkerId, StringComparison.OrdinalIgnoreCase));
                if (marker == null)
                    return Results.BadRequest();
                // The trimmed note exists only in memory until `PersistByToken` below. If
                // `RequestAlternatives` returns false, the route answers 400 without reaching that
                // call.
                marker.Note = request.Note.Trim();
            }
            // The marker state is changed and saved before the search starts, so the page sees the
            // new status on its next poll.
            if (!ReviewSessionService.RequestAlternatives(doc, request.MarkerId))
                return Results.BadRequest();
            ReviewSessionService.PersistByToken(doc);
            // `started` is false when the coordinator declines to start. The page uses it to
            // report that a search is already active.
            var started = ReviewCandidateSearchCoordinator.Start(token, request.MarkerId, 6);
            // The page's `requestAlternatives` checks only the status code, then reloads state and
            // scrolls to the marker's card.
            return Results.Json(new { started, markerId = request.MarkerId });
        });

        app.MapPost("/review/{token}/request-alternatives-from-source", async (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var request = await JsonSerializer.DeserializeAsync<ReviewSourceSearchRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            if (request == null || string.IsNullOrWhiteSpace(request.SourceUrl))
                return Results.BadRequest();
            // Note handling matches request-alternatives: a null note leaves the marker's note
            // alone, a string replaces it after trimming, and an unknown marker ID gives 400.
            if (request.Note != null)
            {
                var marker = doc.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, request.MarkerId, StringComparison.OrdinalIgnoreCase));
                if (marker == null)
                    return Results.BadRequest();
                marker.Note = request.Note.Trim();
            }
            if (!ReviewSessionService.RequestAlternatives(doc, request.MarkerId))
                return Results.BadRequest();
            // Saved before the search starts, in the same order as request-alternatives, so the
            // page's next poll shows the new marker status.
            ReviewSessionService.PersistByToken(doc);
            // Example: 0 or a negative value becomes 6, 20 becomes 12, and 3 stays 3. The page
            // only offers 3, 6, 9 or 12.
            var maxResults = Math.Clamp(request.MaxResults <= 0 ? 6 : request.MaxResults, 1, 12);
            try
            {
                // Unlike the plain search route, this call is wrapped in a `try`, so an exception
                // from `StartFromSource` comes back as 409 with its message.
                var started = ReviewCandidateSearchCoordinator.StartFromSource(token, request.MarkerId, request.SourceUrl, maxResults);
                // `Results.Json` uses the host's web JSON defaults, so `MarkerId` and `SourceUrl`
                // are written as `markerId` and `sourceUrl`. The page reads `started` to tell a
                // new search apart from one that is already active.
                return Results.Json(new { started, request.MarkerId, request.SourceUrl, sourceOnly = true, maxResults });
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
            }
        });

        // Stops a running search. Candidates already found stay on the marker.
        app.MapPost("/review/{token}/stop-alternatives", async (string token, HttpContext context) =>
        {
            if (ReviewSessionService.LoadByToken(token) == null)
                return Results.NotFound();
            var request = await JsonSerializer.DeserializeAsync<ReviewMarkerRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            // A blank marker ID is rejected here, unlike in request-alternatives.
            if (request == null || string.IsNullOrWhiteSpace(request.MarkerId))
                return Results.BadRequest();
            // The document is not kept or saved. Stopping depends entirely on the coordinator,
            // keyed by token and marker ID.
            var stopped = ReviewCandidateSearchCoordinator.Stop(token, request.MarkerId);
            // `stopped` is passed through unchanged. The page looks only at the status code and
            // then reloads state.
            return Results.Json(new { stopped, request.MarkerId });
        });

        app.MapPost("/review/{token}/delete-marker", async (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var request = await JsonSerializer.DeserializeAsync<ReviewMarkerRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            if (request == null || string.IsNullOrWhiteSpace(request.MarkerId))
                return Results.BadRequest();
            // The search is stopped before the marker is deleted, so a running search cannot write
            // results into a marker that has been removed.
            ReviewCandidateSearchCoordinator.Stop(token, request.MarkerId);
            // A false result from `DeleteMarker` answers 404, even though the search stop above
            // has already been requested.
            if (!ReviewSessionService.DeleteMarker(doc, request.MarkerId))
                return Results.NotFound();
            // The deletion is saved only after it succeeds. The page asks for confirmation first
            // and warns that project changes already applied are not undone.
            ReviewSessionService.PersistByToken(doc);
            return Results.Json(new { deleted = true, request.MarkerId });
        });

        // Builds a temporary full-timeline preview with the candidate in place. The project itself
        // is not changed. `CancellationToken.None` is used, so the build continues even if the
        // browser disconnects.
        app.MapPost("/review/{token}/trial", async (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var body = await JsonSerializer.DeserializeAsync<ReviewDecisionRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            // Both IDs are required. The `action` field that the page sends is not read by this
            // route.
            if (body == null || string.IsNullOrWhiteSpace(body.MarkerId) || string.IsNullOrWhiteSpace(body.CandidateId))
                return Results.BadRequest();
            try
            {
                // The page reads `segmentStartSeconds` and `label`, switches into trial mode,
                // loads `/trial-video` with a fresh `?v=` and seeks to that start. The back button
                // later restores the full video at the same start.
                return Results.Json(await ReviewSessionService.BuildCandidateTrialAsync(doc, body.MarkerId, body.CandidateId, CancellationToken.None).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
            }
        });

        app.MapGet("/review/{token}/narration-take/{takeId}/audio", (string token, string takeId) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            // Narration-take audio must resolve inside the workspace's takes folder. A take whose
            // file lies elsewhere or is missing returns 404.
            var workspace = new Workspace(doc.ProjectFile);
            // Takes are loaded from the workspace and matched by ID case-insensitively, and the
            // first match wins. An unknown take ID returns 404.
            var take = NarrationTakeService.Load(workspace).FirstOrDefault(x => string.Equals(x.Id, takeId, StringComparison.OrdinalIgnoreCase));
            if (take == null)
                return Results.NotFound();
            // Both paths are normalized before the prefix test. Example: with takes in
            // `C:\w\takes`, an audio path of `C:\w\takes\t1.wav` is served, and
            // `C:\w\takes_old\t1.wav` is not.
            var audio = Path.GetFullPath(NarrationTakeService.ResolveAudio(workspace, take));
            // This uses the same trailing-separator rule as the other containment checks, so a
            // sibling folder with a matching prefix does not pass.
            var root = Path.GetFullPath(NarrationScriptService.TakesFolder(workspace))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Every take is sent as audio/wav with range support. The page adds `?v=` from the
            // take's creation time, so a regenerated take is fetched again.
            return audio.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(audio)
                ? Results.File(audio, "audio/wav", enableRangeProcessing: true)
                : Results.NotFound();
        });

        // Starts a context-aware comparison of narration deliveries for the selected words.
        // Neighbouring cue text and `NearEnd` come from the page's transcript.
        app.MapPost("/review/{token}/narration-delivery/compare", async (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var body = await JsonSerializer.DeserializeAsync<ReviewNarrationDeliveryCompareRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            // Only the selected text is required. Times, context and feedback are passed on as
            // sent, and default to 0, empty strings or false when absent.
            if (body == null || string.IsNullOrWhiteSpace(body.Text))
                return Results.BadRequest();
            try
            {
                // `Create` returns a request object without waiting for any takes. The takes
                // themselves show up in later `/state` polls under `narrationDeliveryRequests`.
                var request = ReviewNarrationDeliveryCoordinator.Create(
                    doc,
                    body.Text,
                    body.StartSeconds,
                    body.EndSeconds,
                    body.PreviousText,
                    body.NextText,
                    body.NearEnd,
                    body.Feedback);
                // The page shows `message` and then forces a redraw of the delivery cards.
                return Results.Json(new { requestId = request.RequestId, selectionText = request.SelectionText, request.Status, request.Message });
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
            }
        });

        // Generates a single take synchronously with the given tone settings. The newest
        // candidate's take ID is returned so the page can find it.
        app.MapPost("/review/{token}/narration-delivery/manual", async (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var body = await JsonSerializer.DeserializeAsync<ReviewNarrationDeliveryManualRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            if (body == null || string.IsNullOrWhiteSpace(body.Text))
                return Results.BadRequest();
            try
            {
                // Awaited inside the request with its abort token, so the response arrives only
                // after the take has been generated, or fails when the client disconnects.
                var request = await ReviewNarrationDeliveryCoordinator.GenerateManualAsync(
                    doc,
                    body.Text,
                    body.StartSeconds,
                    body.EndSeconds,
                    body.Tone,
                    body.Intensity,
                    body.Direction,
                    body.Emphasis,
                    context.RequestAborted).ConfigureAwait(false);
                // `takeId` is the `TakeId` of the last candidate in the request, or null when the
                // request holds none.
                return Results.Json(new { requestId = request.RequestId, selectionText = request.SelectionText, request.Status, request.Message, takeId = request.Candidates.LastOrDefault()?.TakeId });
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
            }
        });

        // A missing or empty body is allowed here: `Feedback` then becomes null.
        app.MapPost("/review/{token}/narration-delivery/{requestId}/more", async (string token, string requestId, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            // A body that is JSON `null` deserializes to null, and `body?.Feedback` then passes
            // null. The page always sends an object with a `feedback` string.
            var body = await JsonSerializer.DeserializeAsync<ReviewNarrationDeliveryMoreRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            // A false result from `GenerateMore` answers 404, so an unknown request ID looks the
            // same as an unknown session.
            return ReviewNarrationDeliveryCoordinator.GenerateMore(doc, requestId, body?.Feedback)
                ? Results.Json(new { started = true, requestId })
                : Results.NotFound();
        });

        app.MapPost("/review/{token}/narration-delivery/{requestId}/decision", async (string token, string requestId, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var body = await JsonSerializer.DeserializeAsync<ReviewNarrationDeliveryDecisionRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            // Both a take ID and an action are required. The page sends `approve`, `reject` or
            // `delete`, and asks for confirmation before a delete.
            if (body == null || string.IsNullOrWhiteSpace(body.TakeId) || string.IsNullOrWhiteSpace(body.Action))
                return Results.BadRequest();
            // "approve" and "use" both apply the take to the live project. Every other action,
            // such as reject or delete, is passed to the coordinator. An action the coordinator
            // does not recognise returns 400.
            var action = body.Action.Trim().ToLowerInvariant();
            // Example: `  Approve ` is trimmed and lowercased to `approve` and takes the apply
            // path.
            if (action == "approve" || action == "use")
            {
                try
                {
                    // Unlike candidate approval, this passes the request's abort token. On success
                    // the page stores the playhead in session storage and reloads, and the
                    // reloaded page seeks back to it once metadata loads.
                    return Results.Json(await ReviewSessionService.ApplyNarrationDeliveryTakeAsync(doc, requestId, body.TakeId, context.RequestAborted).ConfigureAwait(false));
                }
                catch (Exception ex)
                {
                    return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
                }
            }
            // The coordinator receives the normalized action, and the same value is echoed back in
            // the response.
            if (!ReviewNarrationDeliveryCoordinator.Decide(doc, requestId, body.TakeId, action))
                return Results.BadRequest();
            return Results.Json(new { ok = true, requestId, takeId = body.TakeId, action });
        });

        // No session lookup is done here, so an unknown token or request ID returns `stopped` with
        // whatever the coordinator reports rather than 404.
        app.MapPost("/review/{token}/narration-delivery/{requestId}/stop", (string token, string requestId) => Results.Json(new
        {
            stopped = ReviewNarrationDeliveryCoordinator.Stop(token, requestId),
            requestId
        }));

        // Step one of a narration break: it records where narration should pause. Resume, then
        // apply or cancel, follow in that order.
        app.MapPost("/review/{token}/narration-break/pause", async (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var body = await JsonSerializer.DeserializeAsync<ReviewTimeRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            // Only a body that is JSON `null` is rejected. A missing `time` property defaults to
            // 0.
            if (body == null)
                return Results.BadRequest();
            try
            {
                // The page reads `pauseSeconds` from the result. After that, the session's
                // `narrationBreak` status decides which break buttons the page enables.
                return Results.Json(ReviewSessionService.SetNarrationBreakPause(doc, body.Time));
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
            }
        });

        app.MapPost("/review/{token}/narration-break/resume", async (string token, HttpContext context) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            var body = await JsonSerializer.DeserializeAsync<ReviewTimeRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            // Same body rule as the pause route: only JSON `null` is rejected, and an absent time
            // is 0.
            if (body == null)
                return Results.BadRequest();
            try
            {
                // Builds the trial with narration paused between the recorded pause and this
                // resume time. The build runs to completion even if the request is aborted.
                return Results.Json(await ReviewSessionService.BuildNarrationBreakTrialAsync(doc, body.Time, CancellationToken.None).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                // The page reads `segmentStartSeconds` and `breakDurationSeconds`, then plays the
                // break trial, with its own subtitle track, from that start.
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
            }
        });

        // Takes no body, and applies whatever pause and resume the session recorded. On success
        // the page stores `segmentStartSeconds` in session storage and reloads, then seeks there.
        app.MapPost("/review/{token}/narration-break/apply", async (string token) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            try
            {
                // Writes the previewed narration break into the project. The page reloads
                // afterwards and resumes at `segmentStartSeconds`.
                return Results.Json(await ReviewSessionService.ApplyNarrationBreakAsync(doc, CancellationToken.None).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                // On failure the page puts the button text back and reloads state, so the break
                // buttons match the session again.
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
            }
        });

        // Cancel always returns 200 for a known session, whatever state the narration break is in.
        app.MapPost("/review/{token}/narration-break/cancel", (string token) =>
        {
            var doc = ReviewSessionService.LoadByToken(token);
            if (doc == null)
                return Results.NotFound();
            // No return value is read. The page afterwards leaves a break preview if one is
            // playing and reloads state.
            ReviewSessionService.CancelNarrationBreak(doc);
            return Results.Ok();
        });

        app.MapPost("/review/{token}/decision", async (string token, HttpContext context) =>
        {
            // The route value is used unchanged both to load the session and to stop searches.
            var decodedToken = token;
            var doc = ReviewSessionService.LoadByToken(decodedToken);
            if (doc == null)
                return Results.NotFound();
            var body = await JsonSerializer.DeserializeAsync<ReviewDecisionRequest>(context.Request.Body, FcJson.Options, context.RequestAborted).ConfigureAwait(false);
            // Only a body that is JSON `null` is rejected up front. Blank IDs or actions fall
            // through to the branch that handles them.
            if (body == null)
                return Results.BadRequest();
            // Approve stops any running search for the marker first, so late results do not arrive
            // after the choice has been applied. The `Action` matches are case-insensitive.
            if (string.Equals(body.Action, "approve", StringComparison.OrdinalIgnoreCase))
            {
                // `Stop` is called before the apply whether or not a search is running, and its
                // result is not checked.
                ReviewCandidateSearchCoordinator.Stop(decodedToken, body.MarkerId);
                try
                {
                    // The apply runs with `CancellationToken.None`, so it completes even if the
                    // page goes away. Afterwards the page reloads state and restores the full
                    // video at the previous playhead, without autoplay.
                    return Results.Json(await ReviewSessionService.ApplyCandidateAsync(doc, body.MarkerId, body.CandidateId, CancellationToken.None).ConfigureAwait(false));
                }
                catch (Exception ex)
                {
                    return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
                }
            }
            // "earlier" and "later" shift the candidate within its own source. Unlike approve,
            // these stop when the request is aborted.
            if (string.Equals(body.Action, "earlier", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(body.Action, "later", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The action is passed with the casing the page sent. The page sends lowercase
                    // `earlier` or `later`.
                    var result = await ReviewSessionService.RefineCandidateAsync(
                        doc, body.MarkerId, body.CandidateId, body.Action, context.RequestAborted).ConfigureAwait(false);
                    return Results.Json(result);
                }
                catch (Exception ex)
                {
                    return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
                }
            }
            // Any other action, such as reject, only updates session state. An unknown action or
            // ID returns 400 and nothing is saved.
            if (!ReviewSessionService.Decide(doc, body.MarkerId, body.CandidateId, body.Action))
                return Results.BadRequest();
            // Saved only after `Decide` accepts the action. For a successful reject, the page
            // reports the option as hidden from its review item.
            ReviewSessionService.PersistByToken(doc);
            return Results.Ok();
        });
    }

    /// <summary>
    /// Returns the machine's private IPv4 address for the LAN link, or an empty string when none is
    /// found.
    /// </summary>
    private static string DetectLanIpv4Address()
    {
        // Connecting sockets does not transmit a packet, but lets .NET select
        // the outbound Wi-Fi/Ethernet interface. This is more reliable than
        // enumerating interfaces on multi-VPN machines.
        try
        {
            // `using var` disposes the socket when the `try` block is left, including through the
            // early return below.
            using var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            // Connecting a UDP socket only sets the route. The remote address is never contacted,
            // and it is used only to make the OS choose an outbound local address.
            // WELTETEC_LAN_PROBE_ADDRESS points the route lookup elsewhere, e.g. at this machine.
            socket.Connect(Environment.GetEnvironmentVariable("WELTETEC_LAN_PROBE_ADDRESS") is { Length: > 0 } probe ? probe : "8.8.8.8", 65530);
            // A public or VPN-assigned address that is not in a private range is ignored here, and
            // the search falls through to the DNS lookup.
            if (socket.LocalEndPoint is System.Net.IPEndPoint endpoint && IsPrivateIpv4(endpoint.Address))
                return endpoint.Address.ToString();
        }
        catch
        {
        }

        // Reached when the socket probe threw or produced an address outside the private ranges.
        try
        {
            // Fallback: the first private IPv4 address among the host's own addresses, in the
            // order DNS returns them.
            return System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList
                .FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && IsPrivateIpv4(x))?.ToString() ?? "";
        }
        catch
        {
            // A name-resolution failure also ends in an empty string, so the LAN log line is
            // skipped.
            return "";
        }
    }

    private static bool IsPrivateIpv4(System.Net.IPAddress address)
    {
        // `GetAddressBytes` returns 4 bytes for IPv4 and 16 for IPv6, so the length test rejects
        // every IPv6 address.
        var b = address.GetAddressBytes();
        return b.Length == 4 && (b[0] == 10 || b[0] == 172 && b[1] >= 16 && b[1] <= 31 || b[0] == 192 && b[1] == 168 || b[0] == 169 && b[1] == 254);
    }

    /// <summary>
    /// Asks the OS for a free port by binding port 0 on loopback, reads the number it assigned, and
    /// releases it for Kestrel to bind.
    /// </summary>
    private static int ReserveLoopbackPort()
    {
        // Port 0 asks the OS for any free port on the loopback interface.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // `LocalEndpoint` is an `IPEndPoint` because the listener was created from an
            // `IPAddress`. The port is read before the `finally` block runs.
            return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            // Stopping releases the port, so Kestrel can bind the same number on all interfaces
            // during `StartAsync`.
            listener.Stop();
        }
    }

    /// <summary>
    /// JSON request bodies are deserialized with `FcJson.Options`. A property missing from the body
    /// keeps the default set here.
    /// </summary>
    private sealed class ReviewMarkRequest
    {
        /// <summary>
        /// Playhead seconds from the page, or 0 when absent.
        /// </summary>
        public double Time { get; set; }
        /// <summary>
        /// Null means the whole segment. The page sends null when "Whole segment" is selected and
        /// the panel number otherwise.
        /// </summary>
        public int? PanelIndex { get; set; }
        /// <summary>
        /// Nullable. The mark route queues an editorial request only when this is non-blank and
        /// `ReviewNow` is false.
        /// </summary>
        public string? Note { get; set; }
        /// <summary>
        /// True for "Show alternatives now" and false for "Review this later". It chooses between
        /// starting a search and queuing the note.
        /// </summary>
        public bool ReviewNow { get; set; }
    }

    /// <summary>
    /// Shared by request-alternatives, stop-alternatives and delete-marker. Only
    /// request-alternatives reads `Note`.
    /// </summary>
    private sealed class ReviewMarkerRequest
    {
        /// <summary>
        /// Defaults to empty, which the stop and delete routes reject with 400.
        /// </summary>
        public string MarkerId { get; set; } = "";
        /// <summary>
        /// Null leaves the marker's note untouched, but the page always sends a string.
        /// </summary>
        public string? Note { get; set; }
    }

    private sealed class ReviewSegmentProtectionRequest
    {
        public string SegmentId { get; set; } = "";
        /// <summary>
        /// The new state to set, not a toggle command. The page sends the opposite of the segment's
        /// current flag.
        /// </summary>
        public bool DoNotChange { get; set; }
    }

    private sealed class ReviewSourceSearchRequest
    {
        public string MarkerId { get; set; } = "";
        /// <summary>
        /// Must be non-blank. The page also requires an http or https scheme before posting.
        /// </summary>
        public string SourceUrl { get; set; } = "";
        /// <summary>
        /// Follows the same null-versus-string rule as `ReviewMarkerRequest.Note`.
        /// </summary>
        public string? Note { get; set; }
        /// <summary>
        /// This default applies only when the field is absent. An explicit 0 is mapped to 6 by the
        /// route.
        /// </summary>
        public int MaxResults { get; set; } = 6;
    }

    /// <summary>
    /// The editorial box and the narration "later" button both send this shape.
    /// </summary>
    private sealed class ReviewEditorialRequestRequest
    {
        /// <summary>
        /// Playhead seconds. The narration "later" path sends the start of the transcript selection
        /// instead.
        /// </summary>
        public double Time { get; set; }
        public int? PanelIndex { get; set; }
        /// <summary>
        /// Free text. The narration "later" path builds it from the selected words, tone, intensity
        /// and any direction or emphasis.
        /// </summary>
        public string Instruction { get; set; } = "";
        /// <summary>
        /// The page sends either "now" or "later", and the route passes the value to the queue as
        /// given.
        /// </summary>
        public string Priority { get; set; } = "later";
    }

    private sealed class ReviewNarrationDeliveryCompareRequest
    {
        /// <summary>
        /// The start of the earliest cue the transcript selection touches. `EndSeconds` is the end
        /// of the latest such cue.
        /// </summary>
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public string Text { get; set; } = "";
        /// <summary>
        /// Text of up to two cues before the first selected cue, joined with spaces. Example: with
        /// cues 0–9 and a selection across cues 4–5, this holds cues 2 and 3, and `NextText` holds
        /// cues 6 and 7.
        /// </summary>
        public string PreviousText { get; set; } = "";
        public string NextText { get; set; } = "";
        /// <summary>
        /// True when the selection reaches the last cue of the transcript.
        /// </summary>
        public bool NearEnd { get; set; }
        /// <summary>
        /// The page sends an empty string when it starts a comparison.
        /// </summary>
        public string Feedback { get; set; } = "";
    }

    private sealed class ReviewNarrationDeliveryManualRequest
    {
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public string Text { get; set; } = "";
        /// <summary>
        /// Matches the page's first tone option. The page sends the selected tone, or Neutral when
        /// none is chosen.
        /// </summary>
        public string Tone { get; set; } = "Neutral";
        /// <summary>
        /// Default intensity is 40 on a 0–100 scale. The page clamps the value to that range before
        /// sending it.
        /// </summary>
        public int Intensity { get; set; } = 40;
        /// <summary>
        /// Trimmed by the page, and empty when the field was not filled in. The same applies to
        /// `Emphasis`.
        /// </summary>
        public string Direction { get; set; } = "";
        public string Emphasis { get; set; } = "";
    }

    private sealed class ReviewNarrationDeliveryMoreRequest
    {
        /// <summary>
        /// The reviewer's text from a delivery card's feedback box. It stays empty when absent.
        /// </summary>
        public string Feedback { get; set; } = "";
    }

    private sealed class ReviewNarrationDeliveryDecisionRequest
    {
        public string TakeId { get; set; } = "";
        /// <summary>
        /// The route trims and lowercases this before matching.
        /// </summary>
        public string Action { get; set; } = "";
    }

    private sealed class ReviewTimeRequest
    {
        /// <summary>
        /// Playhead seconds sent by the narration-break pause and resume buttons, or 0 when absent.
        /// </summary>
        public double Time { get; set; }
    }

    /// <summary>
    /// Shared by `/decision` and `/trial`.
    /// </summary>
    private sealed class ReviewDecisionRequest
    {
        public string MarkerId { get; set; } = "";
        public string CandidateId { get; set; } = "";
        /// <summary>
        /// `/decision` uses this to choose between approve, earlier/later and the remaining
        /// actions. `/trial` does not read it.
        /// </summary>
        public string Action { get; set; } = "";
    }

    /// <summary>
    /// Example from the page: with a returned window start of 100 s, "Previous 3 min" sends 0
    /// because it is clamped by `Math.max`, and "Next 3 min" sends 280.
    /// </summary>
    private sealed class ReviewCandidateBrowseRequest
    {
        public string MarkerId { get; set; } = "";
        /// <summary>
        /// Null means the service chooses the browsing window. A value gives the window start in
        /// source seconds.
        /// </summary>
        public double? BrowseStartSeconds { get; set; }
    }

    private sealed class ReviewCurrentSourceBrowseRequest
    {
        public string SegmentId { get; set; } = "";
        /// <summary>
        /// Null for the whole segment, otherwise the selected panel number.
        /// </summary>
        public int? PanelIndex { get; set; }
        /// <summary>
        /// The main video's `currentTime` at the moment the button was pressed.
        /// </summary>
        public double TimelineSeconds { get; set; }
    }

    private sealed class ReviewCandidateSetStartRequest
    {
        public string MarkerId { get; set; } = "";
        /// <summary>
        /// Source seconds parsed on the page. Examples: `35` gives 35, `1:48.5` gives 108.5, and
        /// `5:42:14` gives 20534, while `1:75` is refused because minutes and seconds must be under
        /// 60. From the source browser, the value is the window start plus the browse video's
        /// position.
        /// </summary>
        public double StartSeconds { get; set; }
    }

    /// <summary>
    /// Renders the single-page review UI for one session. Values from the session are inserted
    /// through placeholder replacement rather than string formatting, so braces in the CSS and
    /// script need no escaping.
    /// </summary>
    private static string BuildHtml(ReviewSessionDocument doc)
    {
        // The project name is HTML-encoded because it is placed inside the title and header
        // markup.
        var title = System.Net.WebUtility.HtmlEncode(doc.ProjectName);
        // Serializing to JSON produces a quoted, escaped JavaScript string literal for `const
        // token=`.
        var tokenJson = JsonSerializer.Serialize(doc.Token);
        // HLS is offered only if the playlist file exists when the page is built. Even then, the
        // page uses MP4 on loopback and private-LAN hosts, using HLS only for remote access.
        var hlsReady = !string.IsNullOrWhiteSpace(doc.HlsDirectory) && File.Exists(Path.Combine(doc.HlsDirectory, "playlist.m3u8")) ? "true" : "false";
        // A base URL ending in `/` has it trimmed, so exactly one slash separates the base from
        // `/review/` and the token. When no LAN base is stored, both the URL and the banner stay
        // empty.
        var lanUrl = string.IsNullOrWhiteSpace(doc.LanBaseUrl) ? "" : $"{doc.LanBaseUrl.TrimEnd('/')}/review/{doc.Token}";
        // The link is HTML-encoded because it sits inside an `href` attribute. Whether the page
        // plays MP4 or HLS is decided separately, by the page's own `isLanHost` test on the host
        // it was opened from.
        var lanBanner = string.IsNullOrWhiteSpace(lanUrl)
            ? ""
            : $"<div class=\"lan\">On the same Wi-Fi as the WELTETEC PC? <a href=\"{System.Net.WebUtility.HtmlEncode(lanUrl)}\">Use LAN Fast Mode</a> for direct playback.</div>";
        // The track is added only when the subtitle file exists. The page adds or replaces the
        // track itself when it switches between the full video and a trial.
        var subtitleTrack = !string.IsNullOrWhiteSpace(doc.SubtitleFile) && File.Exists(doc.SubtitleFile)
            ? $"<track kind=\"subtitles\" src=\"./{doc.Token}/subtitles.vtt\" srclang=\"en\" label=\"Subtitles\" default>"
            : "";
        // The page polls /state every 0.8 s while a search or narration generation is running, and
        // every 3 s otherwise. It re-renders a section only when that section's signature changes,
        // so videos that are already playing are not reset.
        return """
<!doctype html>
<html lang="en">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1,viewport-fit=cover">
<title>WELTETEC Review — __WELTETEC_TITLE__</title>
<style>
:root{color-scheme:dark;font-family:system-ui,-apple-system,Segoe UI,sans-serif}
*{box-sizing:border-box} body{margin:0;background:#101114;color:#f5f5f5}
header{position:sticky;top:0;z-index:4;background:#17191f;padding:12px 14px;border-bottom:1px solid #30333d}
h1{font-size:18px;margin:0 0 4px}.muted{color:#a9adb8;font-size:13px}
main{max-width:1280px;margin:auto;padding:12px}.player{background:#000;border-radius:12px;overflow:hidden}
video{width:100%;display:block;background:#000}.controls{display:grid;gap:10px;margin:12px 0}
.status{padding:10px 12px;background:#1c1f27;border-radius:10px;font-size:14px}.feedback{margin-top:2px;font-weight:650}.feedback:empty{display:none}
.row{display:flex;gap:8px;flex-wrap:wrap}.row>*{flex:1 1 160px}
button,input,select,textarea{font:inherit;border:1px solid #414653;background:#242833;color:#fff;border-radius:9px;padding:11px}textarea{width:100%;min-height:84px;resize:vertical;line-height:1.35}
button{cursor:pointer;font-weight:650}.primary{background:#f0c34b;color:#111;border-color:#f0c34b}.danger{background:#43252b}
.queue{display:grid;gap:12px}.marker{background:#191c23;border:1px solid #303540;border-radius:12px;padding:12px}
.marker h3{font-size:15px;margin:0 0 6px}.pill{display:inline-block;font-size:12px;padding:3px 7px;border-radius:999px;background:#2b303c;margin-right:5px}
.trialbar{display:none;align-items:center;gap:8px;padding:10px 12px;margin:8px 0 0;background:#242833;border:1px solid #414653;border-radius:10px}.trialbar.active{display:flex}.trialbar span{flex:1}
.candidates{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:14px;margin-top:12px}.candidate{border:1px solid #3b414e;border-radius:12px;padding:10px;background:#12151b}
.candidate video{border-radius:9px;aspect-ratio:16/9;object-fit:contain}.candidate strong{display:block;margin:8px 0 4px;font-size:15px}.candidate .try{width:100%;margin-top:8px}.candidate .actions{display:grid;grid-template-columns:1fr 1fr;gap:7px;margin-top:7px}.candidate button{padding:9px;font-size:13px}.source-tools{display:grid;grid-template-columns:1fr 1fr;gap:7px;margin-top:7px}.source-tools input{min-width:0;padding:9px;border-radius:7px;border:1px solid #49505f;background:#0e1116;color:#eee;font:inherit}.source-browser{margin-top:9px;padding:9px;border:1px solid #39404d;border-radius:9px;background:#0d1015}.source-browser video{width:100%;aspect-ratio:16/9}.source-browser .actions{margin-top:7px}.source-browser .status{margin:6px 0}.source-link{display:flex;align-items:center;justify-content:center;text-decoration:none;color:#dfe7ff;border:1px solid #49505f;border-radius:7px;padding:9px;font-size:13px}.source-search{display:grid;grid-template-columns:minmax(0,1fr) auto auto;gap:7px;margin-top:9px}.source-search input{min-width:0}.source-search select{min-width:82px}.lan{margin:0 0 10px;padding:10px 12px;border:1px solid #3b6248;background:#17251c;border-radius:10px;font-size:14px}.lan a{color:#8fe2a5;font-weight:700}.narration-editor{display:grid;gap:9px}.transcript{max-height:270px;overflow:auto;border:1px solid #3b414e;border-radius:10px;background:#12151b;padding:9px;line-height:1.55;user-select:text}.cue{display:block;padding:5px 7px;border-radius:7px;cursor:text}.cue:hover{background:#1b2029}.cue.active{background:#2b303c}.cue-time{display:inline-block;min-width:58px;color:#8f96a6;font-size:12px;user-select:none;margin-right:7px}.cue-text{user-select:text}.delivery-comparisons{display:grid;gap:12px}.delivery-card{border:1px solid #3b414e;border-radius:10px;padding:10px;background:#12151b}.delivery-card audio{width:100%;margin:8px 0}.delivery-card .actions{display:grid;grid-template-columns:repeat(3,minmax(0,1fr));gap:7px}.delivery-card.approved{border-color:#6aa878}.delivery-card.rejected{opacity:.65}.delivery-meta{font-size:13px;color:#b9bfca;margin:4px 0}.delivery-feedback{display:grid;grid-template-columns:minmax(0,1fr) auto;gap:8px}
@media(max-width:800px){main{padding:8px}header{padding:10px}.controls{gap:8px}.candidates{grid-template-columns:1fr;gap:16px}.candidate{padding:10px}.candidate strong{font-size:16px}.candidate button{font-size:14px;padding:11px}.marker{padding:10px}.delivery-card .actions{grid-template-columns:1fr}.delivery-feedback{grid-template-columns:1fr}}
</style>
</head>
<body>
<header><h1>WELTETEC Review</h1><div class="muted">__WELTETEC_TITLE__</div></header>
<main>
__WELTETEC_LAN_BANNER__
<div class="player"><video id="mainVideo" controls playsinline preload="auto">__WELTETEC_SUBTITLE_TRACK__</video></div>
<div id="trialBar" class="trialbar"><span id="trialLabel">Trying alternative</span><button id="backToFull">↩ Back to full video</button></div>
<div class="controls">
<div id="current" class="status">Loading timeline…</div>
<div class="row"><button id="prevSegment">⏮ Previous segment</button><button id="nextSegment">Next segment ⏭</button><button id="protectSegment">🔒 Don't change this segment</button></div>
<div class="row"><button id="browseCurrentSource">▶ Source from here</button><button id="openCurrentSource">↗ Open source URL</button></div>
<div id="currentSourceBrowser" class="source-browser" style="display:none"><div id="currentSourceStatus" class="status"></div><video id="currentSourceVideo" controls playsinline preload="metadata"></video><div class="actions"><button id="closeCurrentSource">Close source browser</button></div></div>
<div class="row"><button id="back30">−30s</button><button id="back10">−10s</button><button id="forward10">+10s</button><button id="forward30">+30s</button><select id="rate"><option value="0.5">0.5×</option><option value="0.75">0.75×</option><option value="1" selected>1×</option><option value="1.25">1.25×</option><option value="1.5">1.5×</option><option value="1.75">1.75×</option><option value="2">2×</option><option value="2.25">2.25×</option><option value="2.5">2.5×</option><option value="3">3×</option><option value="4">4×</option></select></div>
<div class="muted">Keyboard: Space play/pause • + / − changes speed by 0.25× • * resets to 1×</div>
<div class="row"><select id="panel"><option value="">Whole segment</option></select><input id="note" placeholder="Segment note / instruction — Review later also sends it to ChatGPT"></div>
<div class="row"><button id="mark" class="primary">★ Review this later</button><button id="reviewNow">⚡ Show alternatives now</button></div>
<div class="row"><button id="pauseNarration">⏸ Pause narration here</button><button id="resumeNarration" disabled>▶ Resume narration here</button></div>
<div class="row"><button id="useNarrationBreak" class="primary" disabled>✓ Use audio change</button><button id="cancelNarrationBreak" disabled>Cancel audio change</button></div>
<div id="narrationBreakStatus" class="muted"></div>
<div id="saved" class="status feedback"></div>
<hr style="width:100%;border:0;border-top:1px solid #30333d;margin:4px 0">
<div class="narration-editor">
<div><strong>Narration transcript</strong><div class="muted">Select exact subtitle words to change them. Clicking a line plays only that narration cue, then pauses automatically; the normal subtitles remain on the video too.</div></div>
<div class="row"><select id="narrationTone"><option>Neutral</option><option>Excited</option><option>Somber</option><option>Dramatic</option><option>Playful</option><option>Urgent</option><option>Conversational</option><option>Matter-of-fact</option><option>Annoyed</option><option>Closing</option><option>Custom</option></select><input id="narrationIntensity" type="number" min="0" max="100" step="5" value="40" placeholder="Intensity %"></div>
<div class="row"><input id="narrationDirection" placeholder="Optional direction — e.g. urgent but don't shout"><input id="narrationEmphasis" placeholder="Optional emphasis word / phrase"></div>
<div id="transcript" class="transcript"><div class="muted">Loading subtitles…</div></div>
<div class="row"><button id="narrationCompare" class="primary">🎧 Compare delivery from context</button></div>
<div class="muted">WELTETEC will use the selected subtitle plus nearby narration to audition Qwen and Chatterbox deliveries. Nothing changes until you choose Use.</div>
<div id="narrationCompareStatus" class="status feedback"></div>
<div id="narrationComparisons" class="delivery-comparisons"></div>
<div class="row"><button id="narrationNow">⚡ Generate narration now</button><button id="narrationLater">📝 Send to ChatGPT later</button></div>
<div class="muted">Now generates the requested take locally in WELTETEC and shows it here immediately. Later keeps it in the ChatGPT editorial queue.</div>
<div id="narrationRequestStatus" class="status feedback"></div>
</div>
<hr style="width:100%;border:0;border-top:1px solid #30333d;margin:4px 0">
<div class="muted">Free-form edit note at the current playback point. The selected panel above is included when relevant.</div>
<textarea id="editorialNote" placeholder="e.g. Extend this segment by 2s and remove those 2s from the next segment"></textarea>
<div class="row"><button id="editorialNow" class="primary">⚡ Do now</button><button id="editorialLater">📝 Save for later</button></div>
<div id="editorialStatus" class="status feedback"></div>
</div>
<h2>Editorial notes <span id="editorialCount" class="pill">0</span></h2>
<div id="editorialQueue" class="queue"></div>
<h2>Review queue <span id="count" class="pill">0</span></h2>
<div id="queue" class="queue"></div>
</main>
<script>
const token=__WELTETEC_TOKEN_JSON__, hlsReady=__WELTETEC_HLS_READY__;
const video=document.getElementById('mainVideo'), current=document.getElementById('current'), panel=document.getElementById('panel'), note=document.getElementById('note'), queue=document.getElementById('queue'), count=document.getElementById('count'), saved=document.getElementById('saved'), rate=document.getElementById('rate'), reviewNow=document.getElementById('reviewNow'), trialBar=document.getElementById('trialBar'), trialLabel=document.getElementById('trialLabel'), backToFull=document.getElementById('backToFull'), protectSegment=document.getElementById('protectSegment'), browseCurrentSource=document.getElementById('browseCurrentSource'), openCurrentSource=document.getElementById('openCurrentSource'), currentSourceBrowser=document.getElementById('currentSourceBrowser'), currentSourceStatus=document.getElementById('currentSourceStatus'), currentSourceVideo=document.getElementById('currentSourceVideo'), closeCurrentSource=document.getElementById('closeCurrentSource'), pauseNarration=document.getElementById('pauseNarration'), resumeNarration=document.getElementById('resumeNarration'), useNarrationBreak=document.getElementById('useNarrationBreak'), cancelNarrationBreak=document.getElementById('cancelNarrationBreak'), narrationBreakStatus=document.getElementById('narrationBreakStatus'), editorialNote=document.getElementById('editorialNote'), editorialNow=document.getElementById('editorialNow'), editorialLater=document.getElementById('editorialLater'), editorialStatus=document.getElementById('editorialStatus'), editorialQueue=document.getElementById('editorialQueue'), editorialCount=document.getElementById('editorialCount');
const transcript=document.getElementById('transcript'), narrationTone=document.getElementById('narrationTone'), narrationIntensity=document.getElementById('narrationIntensity'), narrationDirection=document.getElementById('narrationDirection'), narrationEmphasis=document.getElementById('narrationEmphasis'), narrationCompare=document.getElementById('narrationCompare'), narrationCompareStatus=document.getElementById('narrationCompareStatus'), narrationComparisons=document.getElementById('narrationComparisons'), narrationNow=document.getElementById('narrationNow'), narrationLater=document.getElementById('narrationLater'), narrationRequestStatus=document.getElementById('narrationRequestStatus');
let transcriptCues=[], lastTranscriptSelection={text:'',start:0,end:0};
let state={timeline:[],markers:[],editorialRequests:[],narrationDeliveryRequests:[]}, resumeAfterSeek=false, lastPlayingAt=0, hls=null, queueStateSignature='', editorialStateSignature='', narrationDeliveryStateSignature='', trialMode=false, trialDescription='', fullResumeTime=0, trialKind='', cueAuditionEnd=null, pendingPanelSelection=null;

function fmt(s){s=Math.max(0,Number(s)||0);const h=Math.floor(s/3600),m=Math.floor((s%3600)/60),sec=Math.floor(s%60);return h>0?h+':'+String(m).padStart(2,'0')+':'+String(sec).padStart(2,'0'):m+':'+String(sec).padStart(2,'0');}
function secs(s){return (Number(s)||0).toFixed(3).replace(/\.000$/,'')+'s';}
function eta(s){s=Math.max(0,Math.round(Number(s)||0));if(s<60)return s+'s';const m=Math.floor(s/60),r=s%60;return m+'m '+String(r).padStart(2,'0')+'s';}
function isLanHost(host){if(host==='localhost'||host==='127.0.0.1'||host==='::1')return true;if(/^10\./.test(host)||/^192\.168\./.test(host)||/^169\.254\./.test(host))return true;const m=/^172\.(\d+)\./.exec(host);return !!m&&Number(m[1])>=16&&Number(m[1])<=31;}
function destroyHls(){if(hls){try{hls.destroy();}catch{}hls=null;}}
function useMp4(){destroyHls();video.src='./'+token+'/video?v='+Date.now();video.load();}
function useRemoteHls(){
 const src='./'+token+'/hls/playlist.m3u8?v='+Date.now();
 if(video.canPlayType('application/vnd.apple.mpegurl')){video.src=src;video.load();return;}
 const script=document.createElement('script');script.src='https://cdn.jsdelivr.net/npm/hls.js@1.7.1/dist/hls.min.js';script.async=true;
 script.onload=()=>{if(window.Hls&&Hls.isSupported()){hls=new Hls({maxBufferLength:90,maxMaxBufferLength:180,backBufferLength:30,startFragPrefetch:true,enableWorker:true});hls.loadSource(src);hls.attachMedia(video);hls.on(Hls.Events.ERROR,(_,d)=>{if(d&&d.fatal){try{hls.destroy();}catch{}hls=null;useMp4();}});}else useMp4();};
 script.onerror=useMp4;document.head.appendChild(script);
}
function initPlayback(){if(hlsReady&&!isLanHost(location.hostname))useRemoteHls();else useMp4();}
function setSubtitleSource(path){let tr=video.querySelector('track');if(!path){if(tr)tr.remove();return;}if(!tr){tr=document.createElement('track');tr.kind='subtitles';tr.srclang='en';tr.label='Subtitles';tr.default=true;video.appendChild(tr);}tr.src=path+(path.includes('?')?'&':'?')+'v='+Date.now();setTimeout(()=>{try{if(video.textTracks&&video.textTracks.length)video.textTracks[0].mode='showing';}catch{}},0);}
function parseVttTime(value){const p=String(value||'').trim().split(':').map(Number);if(p.some(x=>!Number.isFinite(x)))return 0;if(p.length===3)return p[0]*3600+p[1]*60+p[2];if(p.length===2)return p[0]*60+p[1];return Number(value)||0;}
function cueFromNode(node){let el=node&&node.nodeType===1?node:node?.parentElement;while(el&&el!==transcript){if(el.classList&&el.classList.contains('cue'))return el;el=el.parentElement;}return null;}
function captureTranscriptSelection(){const sel=window.getSelection();if(!sel||sel.rangeCount===0)return;const textValue=sel.toString().trim();if(!textValue)return;const range=sel.getRangeAt(0);const a=cueFromNode(range.startContainer),b=cueFromNode(range.endContainer);if(!a||!b)return;lastTranscriptSelection={text:textValue,start:Math.min(Number(a.dataset.start)||0,Number(b.dataset.start)||0),end:Math.max(Number(a.dataset.end)||0,Number(b.dataset.end)||0)};}
function playNarrationCue(start,end){start=Math.max(0,Number(start)||0);end=Math.max(start+.05,Number(end)||start+.05);cueAuditionEnd=end;resumeAfterSeek=false;lastPlayingAt=0;video.pause();video.currentTime=start;video.play().catch(()=>{});}
async function loadTranscript(){transcript.innerHTML='';transcriptCues=[];try{const r=await fetch('./'+token+'/subtitles.vtt',{cache:'no-store'});if(!r.ok)throw new Error();const raw=await r.text();const blocks=raw.replace(/^\uFEFF/,'').split(/\r?\n\r?\n+/);for(const block of blocks){const lines=block.split(/\r?\n/).map(x=>x.trimEnd()).filter(Boolean);const ti=lines.findIndex(x=>x.includes('-->'));if(ti<0)continue;const parts=lines[ti].split('-->');const start=parseVttTime(parts[0]),end=parseVttTime((parts[1]||'').trim().split(/\s+/)[0]);const textValue=lines.slice(ti+1).join(' ').replace(/<[^>]+>/g,'').trim();if(!textValue)continue;const row=document.createElement('div');row.className='cue';row.dataset.start=start;row.dataset.end=end;const ts=document.createElement('span');ts.className='cue-time';ts.textContent=fmt(start);const body=document.createElement('span');body.className='cue-text';body.textContent=textValue;row.appendChild(ts);row.appendChild(body);row.onclick=()=>{const sel=window.getSelection();if(sel&&sel.toString().trim())return;playNarrationCue(start,end);};transcript.appendChild(row);transcriptCues.push({start,end,row,text:textValue});}if(!transcriptCues.length){transcript.innerHTML='<div class="muted">No narration subtitles are attached to this review.</div>';}}catch{transcript.innerHTML='<div class="muted">Could not load narration subtitles.</div>';}}
function highlightTranscript(){const t=video.currentTime||0;for(const c of transcriptCues)c.row.classList.toggle('active',t+0.001>=c.start&&t<c.end+0.001);}
function selectedTranscriptContext(){const s=lastTranscriptSelection;let first=-1,last=-1;for(let i=0;i<transcriptCues.length;i++){const c=transcriptCues[i];if(s.end+0.001>=c.start&&s.start<=c.end+0.001){if(first<0)first=i;last=i;}}if(first<0)return{previousText:'',nextText:'',nearEnd:false};const previousText=transcriptCues.slice(Math.max(0,first-2),first).map(x=>x.text).join(' ');const nextText=transcriptCues.slice(last+1,Math.min(transcriptCues.length,last+3)).map(x=>x.text).join(' ');return{previousText,nextText,nearEnd:last>=transcriptCues.length-1};}
async function startNarrationDeliveryComparison(){captureTranscriptSelection();const s=lastTranscriptSelection;if(!s.text){narrationCompareStatus.textContent='Select the exact words in the transcript first.';return;}const ctx=selectedTranscriptContext();narrationCompare.disabled=true;narrationCompareStatus.textContent='Choosing context-aware Qwen / Chatterbox deliveries…';try{const r=await fetch('./'+token+'/narration-delivery/compare',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({text:s.text,startSeconds:s.start,endSeconds:s.end,previousText:ctx.previousText,nextText:ctx.nextText,nearEnd:ctx.nearEnd,feedback:''})});if(!r.ok){let msg='Could not start delivery comparison.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}narrationCompareStatus.textContent='⚠ '+msg;return;}const x=await r.json();narrationCompareStatus.textContent='🎧 '+(x.message||'Delivery comparison started. Takes will appear as they are generated.');await loadState(true);}finally{narrationCompare.disabled=false;}}
function narrationDeliverySignature(s){return JSON.stringify((s.narrationDeliveryRequests||[]).map(r=>({id:r.requestId,status:r.status,message:r.message,round:r.round,updated:r.updatedUtc,candidates:(r.candidates||[]).map(c=>({id:c.takeId,decision:c.decision,label:c.label,tone:c.tone,intensity:c.intensity,created:c.createdUtc}))})));}
function renderNarrationDeliveryRequests(){const playing=[...narrationComparisons.querySelectorAll('audio')].find(a=>!a.paused);const playingId=playing?.dataset.takeId||'',playingAt=playing?.currentTime||0;narrationComparisons.innerHTML='';const rows=state.narrationDeliveryRequests||[];if(!rows.length){return;}rows.forEach(req=>{const card=document.createElement('div');card.className='marker';const h=document.createElement('h3');h.textContent='🎧 '+fmt(req.startSeconds)+' — “'+req.selectionText+'”';card.appendChild(h);const status=document.createElement('div');status.className='status';status.textContent=(req.status||'pending')+(req.message?' • '+req.message:'');card.appendChild(status);const grid=document.createElement('div');grid.className='delivery-comparisons';(req.candidates||[]).forEach(c=>{const box=document.createElement('div');box.className='delivery-card'+(c.decision==='approved'?' approved':c.decision==='rejected'?' rejected':'');const title=document.createElement('strong');title.textContent=(c.decision==='approved'?'✓ ':'')+(c.label||c.provider+' '+c.tone);box.appendChild(title);const meta=document.createElement('div');meta.className='delivery-meta';meta.textContent=(c.provider||'')+' • '+(c.model||'')+' • '+(c.tone||'Neutral')+' • '+(Number(c.intensity)||0)+'%';box.appendChild(meta);if(c.direction){const d=document.createElement('div');d.className='muted';d.textContent=c.direction;box.appendChild(d);}const a=document.createElement('audio');a.controls=true;a.preload='metadata';a.dataset.takeId=c.takeId;a.src='./'+token+'/narration-take/'+c.takeId+'/audio?v='+encodeURIComponent(c.createdUtc||Date.now());box.appendChild(a);const actions=document.createElement('div');actions.className='actions';[['approve','✓ Use this'],['reject','Reject'],['delete','🗑 Delete']].forEach(([action,label])=>{const b=document.createElement('button');b.textContent=label;if(action==='approve')b.className='primary';b.onclick=()=>narrationDeliveryDecision(req.requestId,c.takeId,action);actions.appendChild(b)});box.appendChild(actions);grid.appendChild(box);});card.appendChild(grid);const feedback=document.createElement('div');feedback.className='delivery-feedback';const input=document.createElement('input');input.placeholder='What was wrong? e.g. too excited, more final, more conversational';input.value=req.feedback||'';const more=document.createElement('button');more.textContent='Generate more variations';more.onclick=()=>generateMoreNarrationDelivery(req.requestId,input.value,more);feedback.appendChild(input);feedback.appendChild(more);card.appendChild(feedback);if(req.status==='generating'||req.status==='queued'){const stop=document.createElement('button');stop.textContent='■ Stop generating';stop.onclick=()=>stopNarrationDelivery(req.requestId);card.appendChild(stop);}narrationComparisons.appendChild(card);});if(playingId){const again=narrationComparisons.querySelector('audio[data-take-id="'+playingId+'"]');if(again){again.addEventListener('loadedmetadata',()=>{again.currentTime=Math.min(playingAt,Number.isFinite(again.duration)?Math.max(0,again.duration-.01):playingAt);again.play().catch(()=>{});},{once:true});}}}
async function narrationDeliveryDecision(requestId,takeId,action){if(action==='delete'&&!confirm('Delete this narration take permanently?'))return;const resume=video.currentTime||0;narrationCompareStatus.textContent=action==='approve'?'Applying this take to the live project and refreshing the review…':action==='reject'?'Rejecting take…':'Deleting take…';const r=await fetch('./'+token+'/narration-delivery/'+requestId+'/decision',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({takeId,action})});if(action==='approve'){if(r.ok){let x=null;try{x=await r.json();}catch{}narrationCompareStatus.textContent='✓ '+(x?.message||'Narration applied and review refreshed.')+' Reloading…';sessionStorage.setItem('weltetecReviewResume',String(resume));setTimeout(()=>location.reload(),700);return;}let msg='Could not apply this narration take.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}narrationCompareStatus.textContent='⚠ '+msg;return;}narrationCompareStatus.textContent=r.ok?(action==='reject'?'Take rejected.':'Take deleted.'):'⚠ Could not update this take.';await loadState(true);}
async function generateMoreNarrationDelivery(requestId,feedback,button){const original=button.textContent;button.disabled=true;button.textContent='Starting…';narrationCompareStatus.textContent='Generating another context-aware variation set…';try{const r=await fetch('./'+token+'/narration-delivery/'+requestId+'/more',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({feedback:feedback||''})});narrationCompareStatus.textContent=r.ok?'More variations are being generated. Existing takes are kept.':'⚠ Could not start more variations.';await loadState(true);}finally{button.disabled=false;button.textContent=original;}}
async function stopNarrationDelivery(requestId){const r=await fetch('./'+token+'/narration-delivery/'+requestId+'/stop',{method:'POST'});narrationCompareStatus.textContent=r.ok?'Stopping narration generation; completed takes are kept.':'Could not stop narration generation.';await loadState(true);}
async function submitNarrationChange(priority){captureTranscriptSelection();const s=lastTranscriptSelection;if(!s.text){narrationRequestStatus.textContent='Select the exact words in the transcript first.';return;}const tone=narrationTone.value||'Neutral';const intensity=Math.max(0,Math.min(100,Number(narrationIntensity.value)||40));const direction=(narrationDirection.value||'').trim(),emphasis=(narrationEmphasis.value||'').trim();narrationNow.disabled=true;narrationLater.disabled=true;try{if(priority==='now'){narrationRequestStatus.textContent='Generating the requested narration locally in WELTETEC…';const r=await fetch('./'+token+'/narration-delivery/manual',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({text:s.text,startSeconds:s.start,endSeconds:s.end,tone,intensity,direction,emphasis})});if(!r.ok){let msg='Could not generate narration.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}narrationRequestStatus.textContent='⚠ '+msg;return;}const x=await r.json();narrationRequestStatus.textContent='✓ '+(x.message||'Narration take ready.');await loadState(true);narrationComparisons.scrollIntoView({behavior:'smooth',block:'nearest'});return;}const instruction='[NARRATION] Change selected subtitle text “'+s.text+'” ('+fmt(s.start)+'–'+fmt(s.end)+'). Tone: '+tone+'. Intensity: '+intensity+'%.'+(direction?' Direction: '+direction+'.':'')+(emphasis?' Emphasize: '+emphasis+'.':'')+' Keep the same narrator/voice identity.';narrationRequestStatus.textContent='Saving narration change for ChatGPT later…';const r=await fetch('./'+token+'/editorial-request',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({time:s.start,panelIndex:null,instruction,priority:'later'})});if(!r.ok){let msg='Could not save narration request.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}narrationRequestStatus.textContent='⚠ '+msg;return;}narrationRequestStatus.textContent='📝 Narration change saved for ChatGPT later.';await loadState(true);}finally{narrationNow.disabled=false;narrationLater.disabled=false;}}
document.addEventListener('selectionchange',()=>{const sel=window.getSelection();if(sel&&sel.anchorNode&&transcript.contains(sel.anchorNode))captureTranscriptSelection();});
function activeSegment(){const t=video.currentTime||0; return state.timeline.find(x=>t+0.0005>=x.start&&t<x.end+0.0005)||null;}
function targetInfo(seg,panelIndex){const parent=Math.max(0,(seg.end||0)-(seg.start||0));if(!panelIndex)return{parent,target:parent,speed:Number(seg.speed)||1,sourceId:seg.sourceId||'',sourceStart:Number(seg.sourceStart)||0};const p=(seg.panels||[]).find(x=>Number(x.index)===Number(panelIndex));if(!p)return{parent,target:parent,speed:1,sourceId:'',sourceStart:0};const speed=Number(p.speed)||1;let target=parent;if(Number.isFinite(Number(p.highlightStart)))target=Math.max(.001,parent-Math.max(0,Math.min(parent,Number(p.highlightStart))));else if(Number(p.sourceDuration)>0)target=Math.min(parent,Number(p.sourceDuration)/speed);return{parent,target,speed,sourceId:p.sourceId||'',sourceStart:Number(p.sourceStart)||0};}
function currentSourceTarget(){if(trialMode)return null;const seg=activeSegment();if(!seg)return null;const panelIndex=panel.value?Number(panel.value):null;let row=seg;if(panelIndex){row=(seg.panels||[]).find(x=>Number(x.index)===panelIndex);if(!row)return null;}else if((seg.panels||[]).length&&!seg.sourceId&&!seg.sourceUrl&&!seg.browseAvailable){return null;}const speed=Number(row.speed)||1;const elapsed=Math.max(0,(video.currentTime||0)-Number(seg.start||0));let sourceOffset=elapsed*speed;if(panelIndex&&Number(row.sourceDuration)>0)sourceOffset=Math.min(sourceOffset,Number(row.sourceDuration));const canonicalStart=row.originalSourceId?Math.max(0,Number(row.originalSourceStart)||0):Math.max(0,Number(row.sourceStart)||0);const browseStart=row.browseSourceId?Math.max(0,Number(row.browseSourceStart)||0):Math.max(0,Number(row.sourceStart)||0);return{segmentId:seg.segmentId,panelIndex,sourceId:row.sourceId||'',sourceUrl:row.sourceUrl||'',sourceTime:canonicalStart+sourceOffset,browseSourceId:row.browseSourceId||'',browseTime:browseStart+sourceOffset,browseAvailable:!!row.browseAvailable,label:panelIndex?('Panel '+panelIndex+' — '+(row.label||'')):(seg.name||seg.segmentId)};}
function refreshSourceControls(){const target=currentSourceTarget();const needsPanel=!trialMode&&activeSegment()&&(activeSegment().panels||[]).length&&!panel.value&&!activeSegment().sourceId&&!activeSegment().sourceUrl&&!activeSegment().browseAvailable;openCurrentSource.disabled=!target||!target.sourceUrl;browseCurrentSource.disabled=!target||(!target.sourceId&&!target.sourceUrl&&!target.browseAvailable);if(needsPanel){openCurrentSource.textContent='↗ Select panel for source';browseCurrentSource.textContent='▶ Select panel for source';}else{openCurrentSource.textContent='↗ Open source URL';browseCurrentSource.textContent='▶ Source from here';}}
function refreshCurrent(){if(trialMode){protectSegment.disabled=true;reviewNow.disabled=true;current.textContent=trialDescription+' • temporary preview only — project not changed';refreshSourceControls();return;}const seg=activeSegment(); if(!seg){protectSegment.disabled=true;reviewNow.disabled=false;current.textContent='No segment at '+fmt(video.currentTime);refreshSourceControls();return;}protectSegment.disabled=false;protectSegment.textContent=seg.doNotChange?'🔓 Allow changes to this segment':'🔒 Don\'t change this segment';reviewNow.disabled=!!seg.doNotChange;let prior=panel.dataset.segmentId===seg.segmentId?panel.value:'';if(pendingPanelSelection&&pendingPanelSelection.segmentId===seg.segmentId)prior=pendingPanelSelection.panelIndex?String(pendingPanelSelection.panelIndex):'';panel.innerHTML='<option value="">Whole segment</option>'; (seg.panels||[]).forEach(p=>{const o=document.createElement('option');o.value=p.index;o.textContent='Panel '+p.index+' — '+p.label;panel.appendChild(o)});panel.dataset.segmentId=seg.segmentId;if([...panel.options].some(o=>o.value===prior))panel.value=prior;else panel.value='';if(pendingPanelSelection&&pendingPanelSelection.segmentId===seg.segmentId)pendingPanelSelection=null;const info=targetInfo(seg,panel.value?Number(panel.value):null);current.textContent=fmt(video.currentTime)+' — '+seg.segmentId+' — '+seg.name+' • replacing '+secs(info.target)+(panel.value?' • parent '+secs(info.parent):'')+(seg.doNotChange?' • 🔒 DON\'T CHANGE':'');refreshSourceControls();}
function openPlayingSource(){const target=currentSourceTarget();if(!target?.sourceUrl){saved.textContent='No source URL is available for the current segment'+(((activeSegment()?.panels||[]).length&&!panel.value)?' — select a panel first.':'.');return;}window.open(sourceUrlAtTime(target.sourceUrl,target.sourceTime),'_blank','noopener');}
async function browsePlayingSource(){const target=currentSourceTarget();if(!target){saved.textContent='No source is available for the current segment'+(((activeSegment()?.panels||[]).length&&!panel.value)?' — select a panel first.':'.');return;}video.pause();currentSourceVideo.pause();browseCurrentSource.disabled=true;const originalText=browseCurrentSource.textContent;browseCurrentSource.textContent='Preparing current source…';saved.textContent='Preparing the current source at this exact playhead position…';try{const r=await fetch('./'+token+'/current-source/browse',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({segmentId:target.segmentId,panelIndex:target.panelIndex,timelineSeconds:video.currentTime||0})});if(!r.ok){let msg='Could not prepare the current source.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}saved.textContent='⚠ '+msg;return;}const x=await r.json();currentSourceStatus.textContent='Current source — '+target.label+' • source '+fmt(x.sourceTimeSeconds)+' • showing '+fmt(x.browseStartSeconds)+'–'+fmt(Number(x.browseStartSeconds)+Number(x.browseDurationSeconds));currentSourceBrowser.style.display='block';currentSourceBrowser.scrollIntoView({behavior:'smooth',block:'start'});currentSourceVideo.src='./'+token+'/current-source/'+encodeURIComponent(x.previewId)+'/video?v='+encodeURIComponent(x.previewVersion||Date.now());currentSourceVideo.load();currentSourceVideo.addEventListener('loadedmetadata',()=>{const seek=Math.max(0,Number(x.seekSeconds)||0);currentSourceVideo.currentTime=Math.min(seek,Number.isFinite(currentSourceVideo.duration)?Math.max(0,currentSourceVideo.duration-.05):seek);currentSourceVideo.play().catch(()=>{});},{once:true});saved.textContent='✓ Showing the one current source at the matching source time.';}catch{saved.textContent='⚠ Could not prepare the current source.';}finally{browseCurrentSource.disabled=false;browseCurrentSource.textContent=originalText;}}
function closePlayingSource(){try{currentSourceVideo.pause();currentSourceVideo.removeAttribute('src');currentSourceVideo.load();}catch{}currentSourceBrowser.style.display='none';}
function escText(el,text){el.textContent=text??'';}
function queueSignature(s){return JSON.stringify({pendingCount:s.pendingCount??0,locks:(s.timeline||[]).map(x=>({id:x.segmentId,locked:!!x.doNotChange})),markers:(s.markers||[]).map(m=>({id:m.markerId,note:m.note,status:m.status,approved:m.approvedCandidateId,panel:m.panelIndex,duration:m.replacementDurationSeconds,searchState:m.searchState,searchReady:m.searchReadyCount,searchTarget:m.searchTargetCount,searchEta:m.searchEtaSeconds,searchMessage:m.searchMessage,searchStarted:m.searchStartedUtc,searchUpdated:m.searchUpdatedUtc,candidates:(m.candidates||[]).map(c=>({id:c.candidateId,decision:c.decision,duration:c.durationSeconds,label:c.label,sourceStart:c.sourceStartSeconds,sourceTime:c.sourceTimeSeconds,note:c.note,browseStart:c.browseSourceStartSeconds,browseDuration:c.browseSourceDurationSeconds,browseGenerated:c.browseGeneratedUtc,remote:c.remoteSourceUrl,sourceUrl:c.sourceUrl,sourceUrlStart:c.sourceUrlStartSeconds}))}))});}
function editorialSignature(s){return JSON.stringify((s.editorialRequests||[]).map(x=>({id:x.id,priority:x.priority,status:x.status,phase:x.phase,message:x.message,updatedUtc:x.updatedUtc})));}
async function loadState(forceRender=false){try{const r=await fetch('./'+token+'/state',{cache:'no-store'});if(!r.ok)return;const next=await r.json();const sig=queueSignature(next),esig=editorialSignature(next),nsig=narrationDeliverySignature(next);state=next;if(forceRender||sig!==queueStateSignature){queueStateSignature=sig;renderQueue();}if(forceRender||esig!==editorialStateSignature){editorialStateSignature=esig;renderEditorialRequests();}if(forceRender||nsig!==narrationDeliveryStateSignature){narrationDeliveryStateSignature=nsig;renderNarrationDeliveryRequests();}refreshNarrationBreakControls();refreshCurrent();}catch{}}
function renderEditorialRequests(){editorialQueue.innerHTML='';const rows=state.editorialRequests||[];const active=rows.filter(x=>x.status==='pending'||x.status==='in_progress');editorialCount.textContent=active.length;if(!rows.length){const empty=document.createElement('div');empty.className='muted';empty.textContent='No editorial notes yet.';editorialQueue.appendChild(empty);return;}rows.forEach(x=>{const card=document.createElement('div');card.className='marker';const h=document.createElement('h3');const priority=(x.priority||'later').toUpperCase();escText(h,(priority==='NOW'?'⚡ ':'📝 ')+priority+' • '+fmt(x.timelineSeconds)+' — '+x.segmentId+(x.panelLabel?' / '+x.panelLabel:''));card.appendChild(h);const instruction=document.createElement('div');instruction.className='status';escText(instruction,x.instruction);card.appendChild(instruction);const context=document.createElement('div');context.className='muted';let c=x.segmentName||'';if(x.previousSegmentId)c+=' • prev '+x.previousSegmentId;if(x.nextSegmentId)c+=' • next '+x.nextSegmentId;if(x.narrationContext)c+=' • narration nearby: “'+x.narrationContext+'”';escText(context,c);card.appendChild(context);const progress=document.createElement('div');progress.className='status';escText(progress,(x.status||'pending')+(x.message?' • '+x.message:''));card.appendChild(progress);const jump=document.createElement('button');jump.textContent='▶ Go to segment';jump.onclick=()=>goToSegment(x.segmentId);card.appendChild(jump);editorialQueue.appendChild(card);});}
function renderQueue(){queue.innerHTML=''; count.textContent=state.pendingCount??0; const visibleMarkers=(state.markers||[]).filter(m=>m.status!=='resolved'&&m.status!=='approved'&&m.status!=='applied'); visibleMarkers.forEach(m=>{const timelineRow=(state.timeline||[]).find(x=>x.segmentId===m.segmentId);const locked=!!timelineRow?.doNotChange;const card=document.createElement('div');card.className='marker';card.dataset.markerId=m.markerId;const h=document.createElement('h3');escText(h,fmt(m.timelineSeconds)+' — '+m.segmentId+' — '+m.segmentName+(m.panelLabel?' / '+m.panelLabel:'')+(locked?' • 🔒 DON\'T CHANGE':''));card.appendChild(h);const target=document.createElement('div');target.className='status';const sourceEnd=(Number(m.currentSourceStartSeconds)||0)+(Number(m.requiredSourceDurationSeconds)||0);escText(target,'Replacing '+secs(m.replacementDurationSeconds)+' on screen'+(m.targetKind==='panel'?' • parent segment '+secs(m.parentSegmentDurationSeconds):'')+' • source needed '+secs(m.requiredSourceDurationSeconds)+' @ '+(Number(m.playbackSpeed)||1).toFixed(2).replace(/\.00$/,'')+'×'+(m.currentSourceId?' • current '+m.currentSourceId+' '+(Number(m.currentSourceStartSeconds)||0).toFixed(3)+'–'+sourceEnd.toFixed(3):''));card.appendChild(target);const meta=document.createElement('div');meta.className='muted';let progress=m.searchMessage||m.status||'';if(m.searchState==='searching'){if(Number.isFinite(Number(m.searchEtaSeconds))&&Number(m.searchEtaSeconds)>0)progress+=' • ~'+eta(m.searchEtaSeconds)+' remaining';const started=Date.parse(m.searchStartedUtc||'');if(Number.isFinite(started))progress+=' • elapsed '+eta((Date.now()-started)/1000);const updated=Date.parse(m.searchUpdatedUtc||'');if(Number.isFinite(updated)){const age=Math.max(0,(Date.now()-updated)/1000);if(age>=6)progress+=' • last progress '+eta(age)+' ago';}}escText(meta,(m.note?m.note+' • ':'')+progress);card.appendChild(meta);const jump=document.createElement('button');jump.textContent='▶ Go to segment';jump.onclick=()=>goToSegment(m.segmentId,m.panelIndex||null);card.appendChild(jump);const del=document.createElement('button');del.textContent='🗑 Delete review item';del.onclick=()=>deleteMarker(m);card.appendChild(del);const instruction=document.createElement('input');instruction.type='text';instruction.placeholder='Search instruction — e.g. Aguel Mine only; no towns, battles or cutscenes; show Brad placing a bomb';instruction.value=m.note||'';card.appendChild(instruction);const supplied=document.createElement('div');supplied.className='source-search';const suppliedUrl=document.createElement('input');suppliedUrl.type='url';suppliedUrl.placeholder='Paste video or playlist URL';suppliedUrl.autocomplete='off';const suppliedCount=document.createElement('select');[3,6,9,12].forEach(n=>{const o=document.createElement('option');o.value=String(n);o.textContent=n+' new';if(n===6)o.selected=true;suppliedCount.appendChild(o);});const suppliedBtn=document.createElement('button');suppliedBtn.className='primary';suppliedBtn.textContent='Find from URL';suppliedBtn.disabled=m.searchState==='searching'||locked;suppliedUrl.disabled=m.searchState==='searching'||locked;suppliedCount.disabled=m.searchState==='searching'||locked;suppliedBtn.onclick=()=>requestAlternativesFromSource(m.markerId,suppliedUrl.value,Number(suppliedCount.value)||6,suppliedBtn,instruction.value);suppliedUrl.addEventListener('keydown',e=>{if(e.key==='Enter'){e.preventDefault();suppliedBtn.click();}});supplied.appendChild(suppliedUrl);supplied.appendChild(suppliedCount);supplied.appendChild(suppliedBtn);card.appendChild(supplied);if(m.searchState==='searching'){const stop=document.createElement('button');stop.textContent='■ Stop search & review '+((m.candidates||[]).length||'current')+' found';stop.onclick=()=>stopAlternatives(m.markerId);card.appendChild(stop);}else if(m.status!=='resolved'&&m.status!=='approved'&&m.status!=='applied'){const request=document.createElement('button');const hasCandidates=(m.candidates||[]).some(c=>c.decision!=='rejected');request.textContent=hasCandidates?'Search again with this note':(m.searchState==='failed'?'Search again':'Show alternatives');request.disabled=locked;request.onclick=()=>requestAlternatives(m.markerId,instruction.value);instruction.addEventListener('keydown',e=>{if(e.key==='Enter'){e.preventDefault();request.click();}});card.appendChild(request);}
 const visibleCandidates=(m.candidates||[]).filter(c=>c.decision!=='rejected'); if(visibleCandidates.length){const grid=document.createElement('div');grid.className='candidates';visibleCandidates.forEach(c=>{const box=document.createElement('div');box.className='candidate';const v=document.createElement('video');v.controls=true;v.playsInline=true;v.preload='metadata';v.dataset.candidateId=c.candidateId;v.src='./'+token+'/candidate/'+c.candidateId+'/video?v='+(Number(c.sourceStartSeconds)||0).toFixed(3);box.appendChild(v);const st=document.createElement('strong');escText(st,'Option '+c.optionNumber+' — '+c.label);box.appendChild(st);const d=document.createElement('div');d.className='muted';const fit='Exact fit '+secs(c.durationSeconds)+' • source '+secs(c.sourceDurationSeconds)+' @ '+(Number(c.playbackSpeed)||1).toFixed(2).replace(/\.00$/,'')+'× • source time '+fmt(Number(c.sourceStartSeconds)||0)+'–'+fmt((Number(c.sourceStartSeconds)||0)+(Number(c.sourceDurationSeconds)||0));escText(d,fit+(c.note?' • '+c.note:'')+(c.decision?' • '+c.decision:''));box.appendChild(d);const tryBtn=document.createElement('button');tryBtn.className='try';tryBtn.textContent='▶ Try in main preview';tryBtn.onclick=()=>tryCandidate(m,c,tryBtn);box.appendChild(tryBtn);box.dataset.candidateId=c.candidateId;const sourceTools=document.createElement('div');sourceTools.className='source-tools';const browse=document.createElement('button');browse.textContent='🔎 Browse source';browse.onclick=()=>browseCandidateSource(m,c,box,browse,null);sourceTools.appendChild(browse);const sourceUrl=c.sourceUrl||c.remoteSourceUrl||'';if(sourceUrl){const full=document.createElement('a');full.className='source-link';full.target='_blank';full.rel='noopener';full.href=sourceUrlAtTime(sourceUrl,Number(c.sourceUrlStartSeconds??c.sourceStartSeconds)||0);full.textContent='↗ Open source @ '+fmt(Number(c.sourceUrlStartSeconds??c.sourceStartSeconds)||0);sourceTools.appendChild(full);}else{const spacer=document.createElement('div');sourceTools.appendChild(spacer);}const startInput=document.createElement('input');startInput.type='text';startInput.placeholder='Start e.g. 35, 1:48.5 or 5:42:14';startInput.value=fmt(Number(c.sourceStartSeconds)||0);sourceTools.appendChild(startInput);const setStart=document.createElement('button');setStart.textContent='Set exact start';setStart.disabled=locked;setStart.onclick=()=>{const s=parseSourceTime(startInput.value);if(!Number.isFinite(s)){saved.textContent='⚠ Enter seconds or mm:ss / hh:mm:ss.';return;}setCandidateStart(m.markerId,c.candidateId,s,setStart,null);};sourceTools.appendChild(setStart);box.appendChild(sourceTools);const actions=document.createElement('div');actions.className='actions';const step=Math.max(2,Math.min(12,(Number(c.sourceDurationSeconds)||4)*.5));[['approve','Use this'],['reject','Reject'],['earlier','← Earlier '+step.toFixed(1)+'s'],['later','Later '+step.toFixed(1)+'s →']].forEach(([a,l])=>{const b=document.createElement('button');b.textContent=l;if(a==='approve')b.className='primary';if(locked&&(a==='approve'||a==='earlier'||a==='later'))b.disabled=true;b.onclick=()=>decide(m.markerId,c.candidateId,a,b);actions.appendChild(b)});box.appendChild(actions);grid.appendChild(box)});card.appendChild(grid);} queue.appendChild(card);});}
function restoreFullVideo(targetTime=fullResumeTime,autoPlay=true){trialMode=false;trialDescription='';trialKind='';trialBar.classList.remove('active');destroyHls();setSubtitleSource('./'+token+'/subtitles.vtt');const seek=Math.max(0,Number(targetTime)||0);const onReady=()=>{if(video.textTracks&&video.textTracks.length)video.textTracks[0].mode='showing';video.currentTime=Math.min(seek,Number.isFinite(video.duration)?Math.max(0,video.duration-0.05):seek);if(autoPlay)video.play().catch(()=>{});};video.addEventListener('loadedmetadata',onReady,{once:true});initPlayback();}
async function tryCandidate(marker,candidate,button){const originalText=button?.textContent||'▶ Try in main preview';if(button){button.disabled=true;button.textContent='Building full preview…';}saved.textContent='Building temporary full Timeline Review with this option, narration and audio…';try{const r=await fetch('./'+token+'/trial',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({markerId:marker.markerId,candidateId:candidate.candidateId,action:'trial'})});if(!r.ok){let msg='Could not build temporary preview.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}saved.textContent='⚠ '+msg;if(button){button.disabled=false;button.textContent=originalText;}return;}const x=await r.json();fullResumeTime=Math.max(0,Number(x.segmentStartSeconds)||0);trialMode=true;trialKind='candidate';trialDescription='Trying '+(x.label||('Option '+candidate.optionNumber+' — '+candidate.label));destroyHls();setSubtitleSource('./'+token+'/subtitles.vtt');[...queue.querySelectorAll('video')].forEach(v=>{try{v.pause();}catch{}});video.src='./'+token+'/trial-video?v='+Date.now();video.load();trialLabel.textContent=trialDescription+' • full timeline with narration/audio • not applied';trialBar.classList.add('active');video.scrollIntoView({behavior:'smooth',block:'center'});video.addEventListener('loadedmetadata',()=>{if(video.textTracks&&video.textTracks.length)video.textTracks[0].mode='showing';video.currentTime=Math.min(fullResumeTime,Number.isFinite(video.duration)?Math.max(0,video.duration-0.05):fullResumeTime);video.play().catch(()=>{});},{once:true});saved.textContent='✓ Main preview updated with '+(x.label||('Option '+candidate.optionNumber))+'. Project is unchanged.';if(button){button.textContent='✓ Loaded in main preview';setTimeout(()=>{button.disabled=false;button.textContent=originalText;},1400);}refreshCurrent();}catch{saved.textContent='⚠ Could not build temporary preview.';if(button){button.disabled=false;button.textContent=originalText;}}}
function refreshNarrationBreakControls(){const b=state.narrationBreak||{},status=b.status||'';pauseNarration.disabled=trialMode||status==='pause_set'||status==='preview_ready';resumeNarration.disabled=trialMode||status!=='pause_set';useNarrationBreak.disabled=status!=='preview_ready';cancelNarrationBreak.disabled=status!=='pause_set'&&status!=='preview_ready';if(status==='pause_set')narrationBreakStatus.textContent='Narration pause marked at '+fmt(b.pauseSeconds)+' — keep playing, then press Resume narration here.';else if(status==='preview_ready')narrationBreakStatus.textContent='Audio-change preview ready • '+secs(b.breakDurationSeconds)+' narration pause/source-audio window • project not changed.';else if(status==='applied')narrationBreakStatus.textContent='✓ Last narration/source-audio change applied.';else narrationBreakStatus.textContent='Want the footage to breathe? Mark where narration should pause, keep playing, then mark where it should resume.';}
async function pauseNarrationHere(){if(trialMode){saved.textContent='Return to the full saved video before marking a narration pause.';return;}const t=video.currentTime||0;pauseNarration.disabled=true;saved.textContent='Marking narration pause…';const r=await fetch('./'+token+'/narration-break/pause',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({time:t})});if(!r.ok){let msg='Could not mark narration pause.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}saved.textContent='⚠ '+msg;await loadState();return;}const x=await r.json();saved.textContent='⏸ Narration pause marked at '+fmt(x.pauseSeconds)+'. Keep watching, then press Resume narration here.';await loadState();}
async function resumeNarrationHere(){if(trialMode)return;const t=video.currentTime||0;video.pause();resumeNarration.disabled=true;resumeNarration.textContent='Building audio preview…';saved.textContent='Building full Timeline Review with narration paused and original source audio exposed…';const r=await fetch('./'+token+'/narration-break/resume',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({time:t})});resumeNarration.textContent='▶ Resume narration here';if(!r.ok){let msg='Could not build narration-break preview.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}saved.textContent='⚠ '+msg;await loadState();return;}const x=await r.json();fullResumeTime=Math.max(0,Number(x.segmentStartSeconds)||0);trialMode=true;trialKind='narration-break';trialDescription='Narration break preview — '+secs(x.breakDurationSeconds)+' source-audio window';destroyHls();setSubtitleSource('./'+token+'/narration-break/subtitles.vtt');video.src='./'+token+'/narration-break/trial-video?v='+Date.now();video.load();trialLabel.textContent=trialDescription+' • full timeline • not applied';trialBar.classList.add('active');video.scrollIntoView({behavior:'smooth',block:'center'});video.addEventListener('loadedmetadata',()=>{video.currentTime=Math.min(fullResumeTime,Number.isFinite(video.duration)?Math.max(0,video.duration-0.05):fullResumeTime);video.play().catch(()=>{});},{once:true});saved.textContent='✓ Audio-change preview ready. Watch it in context; use the change only if you like it.';await loadState();}
async function applyNarrationBreak(){useNarrationBreak.disabled=true;useNarrationBreak.textContent='Applying…';saved.textContent='Applying narration/source-audio change, backing up the project and rebuilding the Timeline Review…';const r=await fetch('./'+token+'/narration-break/apply',{method:'POST'});if(!r.ok){let msg='Could not apply audio change.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}saved.textContent='⚠ '+msg;useNarrationBreak.textContent='✓ Use audio change';await loadState();return;}const x=await r.json();useNarrationBreak.textContent='✓ Applied';saved.textContent='✓ Audio change applied — backup created and preview rebuilt. Reloading…';sessionStorage.setItem('weltetecReviewResume',String(Number(x.segmentStartSeconds)||0));setTimeout(()=>location.reload(),900);}
async function cancelNarrationBreakChange(){await fetch('./'+token+'/narration-break/cancel',{method:'POST'});if(trialMode&&trialKind==='narration-break')restoreFullVideo(fullResumeTime,true);saved.textContent='Audio change cancelled; project unchanged.';await loadState();}
function goToSegment(segmentId,panelIndex=null){const seg=(state.timeline||[]).find(x=>x.segmentId===segmentId);if(!seg)return;pendingPanelSelection={segmentId,panelIndex:panelIndex?Number(panelIndex):null};const target=Math.max(0,Number(seg.start)||0);if(trialMode){restoreFullVideo(target,true);return;}cueAuditionEnd=null;resumeAfterSeek=false;video.currentTime=target;refreshCurrent();video.scrollIntoView({behavior:'smooth',block:'center'});video.play().catch(()=>{});}
function adjacentSegment(delta){const rows=state.timeline||[];if(!rows.length)return;const currentSeg=activeSegment();let i=currentSeg?rows.findIndex(x=>x.segmentId===currentSeg.segmentId):-1;if(i<0){const t=video.currentTime||0;i=Math.max(0,rows.findIndex(x=>Number(x.start)>t)-1);}const j=Math.max(0,Math.min(rows.length-1,i+delta));goToSegment(rows[j].segmentId);}
async function toggleSegmentProtection(){const seg=activeSegment();if(!seg||trialMode)return;const next=!seg.doNotChange;video.pause();protectSegment.disabled=true;saved.textContent=next?('Protecting '+seg.segmentId+' from footage changes…'):('Allowing changes to '+seg.segmentId+'…');try{const r=await fetch('./'+token+'/segment-protection',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({segmentId:seg.segmentId,doNotChange:next})});let x=null;try{x=await r.json();}catch{}if(!r.ok){saved.textContent='⚠ '+(x?.detail||x?.title||'Could not update segment protection.');return;}saved.textContent=x?.message||'Segment protection updated.';await loadState(true);}catch{saved.textContent='⚠ Could not update segment protection.';}finally{protectSegment.disabled=false;refreshCurrent();}}
prevSegment.onclick=()=>adjacentSegment(-1);nextSegment.onclick=()=>adjacentSegment(1);protectSegment.onclick=toggleSegmentProtection;
backToFull.onclick=()=>restoreFullVideo(fullResumeTime,true);
function scrollToReviewMarker(markerId){const card=[...queue.querySelectorAll('.marker')].find(x=>x.dataset.markerId===markerId);if(card)card.scrollIntoView({behavior:'smooth',block:'start'});}
async function requestAlternatives(markerId,searchNote){saved.textContent='Starting alternative search…';const r=await fetch('./'+token+'/request-alternatives',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({markerId,note:String(searchNote??'')})});if(!r.ok){saved.textContent='⚠ Could not start alternative search.';return;}await loadState(true);requestAnimationFrame(()=>scrollToReviewMarker(markerId));}
async function requestAlternativesFromSource(markerId,sourceUrl,maxResults,button,searchNote){sourceUrl=String(sourceUrl||'').trim();if(!/^https?:\/\//i.test(sourceUrl)){saved.textContent='⚠ Paste a full http/https video or playlist URL first.';return;}const original=button?.textContent||'Find from URL';if(button){button.disabled=true;button.textContent='Starting…';}saved.textContent='Using only your supplied video / playlist and keeping existing alternatives…';try{const r=await fetch('./'+token+'/request-alternatives-from-source',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({markerId,sourceUrl,maxResults,note:String(searchNote??'')})});if(!r.ok){let msg='Could not start source-constrained search.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}saved.textContent='⚠ '+msg;if(button){button.disabled=false;button.textContent=original;}return;}const x=await r.json();saved.textContent=x.started?'✓ Searching only the supplied source / playlist. Existing alternatives are kept.':'A search is already active for this review item.';await loadState(true);}catch{saved.textContent='⚠ Could not start source-constrained search.';if(button){button.disabled=false;button.textContent=original;}}}
async function stopAlternatives(markerId,announce=true){const r=await fetch('./'+token+'/stop-alternatives',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({markerId})});if(announce)saved.textContent=r.ok?'Stopping search — keeping alternatives already found…':'Could not stop search.';await loadState(true);}
async function deleteMarker(marker){const active=marker?.searchState==='searching';const name=marker?.segmentName||marker?.segmentId||'this review item';if(!confirm('Delete '+name+' from the review queue?'+(active?' Its active search will also be stopped.':'')+' This does not undo any project changes already applied.'))return;saved.textContent='Deleting review item…';const r=await fetch('./'+token+'/delete-marker',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({markerId:marker.markerId})});saved.textContent=r.ok?'✓ Review item deleted.':'⚠ Could not delete review item.';await loadState(true);}

function sourceUrlAtTime(value,seconds){const raw=String(value||'').trim();if(!raw)return raw;const t=Math.max(0,Math.floor(Number(seconds)||0));try{const u=new URL(raw);const host=u.hostname.toLowerCase().replace(/^www\./,'');let videoId='';if(host==='youtu.be'){videoId=u.pathname.split('/').filter(Boolean)[0]||'';}else if(host==='youtube.com'||host.endsWith('.youtube.com')){if(u.pathname==='/watch')videoId=u.searchParams.get('v')||'';else{const m=u.pathname.match(/^\/(?:shorts|embed|live)\/([^/?#]+)/);if(m)videoId=m[1];}}if(videoId){const out=new URL('https://www.youtube.com/watch');out.searchParams.set('v',videoId);out.searchParams.set('t',String(t)+'s');return out.toString();}u.searchParams.delete('start');u.searchParams.delete('time_continue');u.searchParams.delete('t');u.hash='';return u.toString();}catch{return raw;}}
function parseSourceTime(value){let t=String(value??'').trim().toLowerCase().replace(/s$/,'');if(!t)return NaN;if(/^\d+(?:\.\d+)?$/.test(t))return Number(t);const p=t.split(':').map(Number);if(p.some(x=>!Number.isFinite(x)||x<0))return NaN;if(p.length===2){if(p[1]>=60)return NaN;return p[0]*60+p[1];}if(p.length===3){if(p[1]>=60||p[2]>=60)return NaN;return p[0]*3600+p[1]*60+p[2];}return NaN;}
async function setCandidateStart(markerId,candidateId,startSeconds,button,reopenBrowseStart){const original=button?.textContent||'';if(button){button.disabled=true;button.textContent='Rebuilding…';}saved.textContent='Setting source start to '+fmt(startSeconds)+' and keeping the replacement duration unchanged…';const r=await fetch('./'+token+'/candidate/'+candidateId+'/set-start',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({markerId,startSeconds})});if(!r.ok){let msg='Could not set source start.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}saved.textContent='⚠ '+msg;if(button){button.disabled=false;button.textContent=original;}return;}const x=await r.json();saved.textContent='✓ '+(x.message||('Start set to '+fmt(startSeconds)+'.'));await loadState(true);const freshMarker=(state.markers||[]).find(m=>m.markerId===markerId);const freshCandidate=(freshMarker?.candidates||[]).find(c=>c.candidateId===candidateId);const newBox=queue.querySelector('.candidate[data-candidate-id="'+candidateId+'"]');const cv=newBox?.querySelector('video[data-candidate-id="'+candidateId+'"]');if(cv){cv.load();cv.play().catch(()=>{});cv.scrollIntoView({behavior:'smooth',block:'nearest'});}if(reopenBrowseStart!=null&&newBox&&freshMarker&&freshCandidate)browseCandidateSource(freshMarker,freshCandidate,newBox,null,reopenBrowseStart);}
async function browseCandidateSource(marker,candidate,box,button,startOverride){const original=button?.textContent||'🔎 Browse source';if(button){button.disabled=true;button.textContent='Preparing 3-minute source…';}saved.textContent='Preparing a 3-minute low-res browsing window from the same source…';const body={markerId:marker.markerId};if(startOverride!=null)body.browseStartSeconds=Math.max(0,Number(startOverride)||0);const r=await fetch('./'+token+'/candidate/'+candidate.candidateId+'/browse',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify(body)});if(!r.ok){let msg='Could not prepare source browser.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}saved.textContent='⚠ '+msg;if(button){button.disabled=false;button.textContent=original;}return;}const x=await r.json();if(button){button.disabled=false;button.textContent=original;}saved.textContent='✓ Source browser ready — scrub freely, then use the exact point you want.';box.querySelector('.source-browser')?.remove();const wrap=document.createElement('div');wrap.className='source-browser';const status=document.createElement('div');status.className='status';status.textContent='Source window '+fmt(x.browseStartSeconds)+'–'+fmt(Number(x.browseStartSeconds)+Number(x.browseDurationSeconds))+' • candidate currently starts '+fmt(x.candidateStartSeconds);wrap.appendChild(status);const sv=document.createElement('video');sv.controls=true;sv.playsInline=true;sv.preload='metadata';sv.src='./'+token+'/candidate/'+candidate.candidateId+'/browse-video?v='+encodeURIComponent(x.previewVersion||Date.now());wrap.appendChild(sv);const controls=document.createElement('div');controls.className='actions';const prev=document.createElement('button');prev.textContent='◀ Previous 3 min';prev.onclick=()=>browseCandidateSource(marker,candidate,box,prev,Math.max(0,Number(x.browseStartSeconds)-180));controls.appendChild(prev);const next=document.createElement('button');next.textContent='Next 3 min ▶';next.onclick=()=>browseCandidateSource(marker,candidate,box,next,Number(x.browseStartSeconds)+180);controls.appendChild(next);const use=document.createElement('button');use.className='primary';use.textContent='✓ Start candidate from here';use.onclick=()=>setCandidateStart(marker.markerId,candidate.candidateId,Number(x.browseStartSeconds)+(sv.currentTime||0),use,Number(x.browseStartSeconds));controls.appendChild(use);const close=document.createElement('button');close.textContent='Close source browser';close.onclick=()=>wrap.remove();controls.appendChild(close);wrap.appendChild(controls);box.appendChild(wrap);sv.addEventListener('loadedmetadata',()=>{const relative=Math.max(0,Number(x.candidateStartSeconds)-Number(x.browseStartSeconds));sv.currentTime=Math.min(relative,Number.isFinite(sv.duration)?Math.max(0,sv.duration-.05):relative);sv.play().catch(()=>{});},{once:true});sv.scrollIntoView({behavior:'smooth',block:'center'});}
async function decide(markerId,candidateId,action,button){const originalText=button?.textContent||'';const marker=(state.markers||[]).find(x=>x.markerId===markerId);const refining=action==='earlier'||action==='later';if(action==='approve'&&marker?.searchState==='searching'){const ready=Number(marker.searchReadyCount)||((marker.candidates||[]).length);if(!confirm('Use this alternative now and stop the remaining search? '+ready+' alternative'+(ready===1?' is':'s are')+' ready so far.'))return;await stopAlternatives(markerId,false);}if(action==='approve'){if(button){button.disabled=true;button.textContent='Applying…';}saved.textContent='Applying selection, creating backup and rebuilding the Timeline Review…';}else if(refining){if(button){button.disabled=true;button.textContent=action==='earlier'?'Moving earlier…':'Moving later…';}saved.textContent='Moving this option '+action+' within the same source and rebuilding its preview…';}const resume=video.currentTime||0;const r=await fetch('./'+token+'/decision',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify({markerId,candidateId,action})});if(action==='approve'){if(r.ok){let x=null;try{x=await r.json();}catch{}if(button)button.textContent='✓ Applied';saved.textContent='✓ Applied'+(x?.message?' — '+x.message:' — preview rebuilt.')+' Refreshing the saved video…';await loadState(true);restoreFullVideo(resume,false);return;}let msg='Could not apply selection.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}saved.textContent='⚠ '+msg;if(button){button.disabled=false;button.textContent=originalText||'Use this';}return;}if(refining){if(!r.ok){let msg='Could not move this candidate '+action+'.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}saved.textContent='⚠ '+msg;if(button){button.disabled=false;button.textContent=originalText;}return;}let x=null;try{x=await r.json();}catch{}saved.textContent=x?.message?'✓ '+x.message:'✓ Candidate moved '+action+' and preview rebuilt.';await loadState(true);const shifted=queue.querySelector('video[data-candidate-id="'+candidateId+'"]');if(shifted){shifted.load();shifted.play().catch(()=>{});shifted.scrollIntoView({behavior:'smooth',block:'nearest'});}return;}if(action==='reject'&&r.ok)saved.textContent='✓ Rejected — option hidden from this review item.';await loadState(true);}
async function submitEditorial(priority){const instruction=(editorialNote.value||'').trim();if(!instruction){editorialStatus.textContent='Enter an editorial note first.';editorialNote.focus();return;}if(trialMode&&trialKind==='narration-break'){editorialStatus.textContent='Return to the saved full video before attaching a note to a narration-break trial.';return;}const isNow=priority==='now';editorialNow.disabled=true;editorialLater.disabled=true;editorialStatus.textContent=isNow?'Sending to MCP editorial queue…':'Saving editorial note…';const body={time:video.currentTime||0,panelIndex:panel.value?Number(panel.value):null,instruction,priority};try{const r=await fetch('./'+token+'/editorial-request',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify(body)});if(!r.ok){let msg='Could not save editorial note.';try{const x=await r.json();msg=x.detail||x.title||msg;}catch{}editorialStatus.textContent='⚠ '+msg;return;}const x=await r.json();editorialNote.value='';editorialStatus.textContent=isNow?'⚡ Sent — waiting for connected ChatGPT to pick it up.':'📝 Saved for later.';await loadState(true);}finally{editorialNow.disabled=false;editorialLater.disabled=false;}}
async function markSelection(now){const seg=activeSegment();if(!seg)return;if(now&&seg.doNotChange){saved.textContent='🔒 '+seg.segmentId+' is marked Don\'t change. Unmark it before requesting alternatives.';return;}const body={time:video.currentTime||0,panelIndex:panel.value?Number(panel.value):null,note:note.value,reviewNow:!!now};const r=await fetch('./'+token+'/mark',{method:'POST',headers:{'content-type':'application/json'},body:JSON.stringify(body)});if(!r.ok){saved.textContent='⚠ Could not save this review note.';return;}const x=await r.json();let msg=(now?'Searching alternatives for ':'Queued ')+x.segmentName+(x.panelLabel?' / '+x.panelLabel:'')+' — replacing '+secs(x.replacementDurationSeconds)+' on screen';if(!now&&x.editorialRequestId)msg+=' • note also saved for ChatGPT review';if(x.editorialWarning)msg+=' • ⚠ ChatGPT queue: '+x.editorialWarning;saved.textContent=msg;note.value='';await loadState(true);if(now)requestAnimationFrame(()=>scrollToReviewMarker(x.markerId));}
document.getElementById('mark').onclick=()=>markSelection(false);reviewNow.onclick=()=>markSelection(true);editorialNow.onclick=()=>submitEditorial('now');editorialLater.onclick=()=>submitEditorial('later');narrationCompare.onclick=startNarrationDeliveryComparison;narrationNow.onclick=()=>submitNarrationChange('now');narrationLater.onclick=()=>submitNarrationChange('later');panel.onchange=refreshCurrent;browseCurrentSource.onclick=browsePlayingSource;openCurrentSource.onclick=openPlayingSource;closeCurrentSource.onclick=closePlayingSource;pauseNarration.onclick=pauseNarrationHere;resumeNarration.onclick=resumeNarrationHere;useNarrationBreak.onclick=applyNarrationBreak;cancelNarrationBreak.onclick=cancelNarrationBreakChange;
note.addEventListener('focus',()=>video.pause());note.addEventListener('keydown',e=>{if(e.key==='Enter'){e.preventDefault();reviewNow.click();}});editorialNote.addEventListener('focus',()=>video.pause());
function jumpBy(seconds){cueAuditionEnd=null;const wasPlaying=!video.paused;video.currentTime=Math.max(0,Math.min(Number.isFinite(video.duration)?video.duration:1e12,(video.currentTime||0)+seconds));if(wasPlaying)video.play().catch(()=>{});}
function setPlaybackRate(value){const next=Math.max(.25,Math.min(4,Math.round((Number(value)||1)*4)/4));video.playbackRate=next;let opt=[...rate.options].find(o=>Math.abs(Number(o.value)-next)<.001);if(!opt){opt=document.createElement('option');opt.value=String(next);opt.textContent=String(next).replace(/\.0+$/,'')+'×';rate.appendChild(opt);}rate.value=String(next);}
document.getElementById('back30').onclick=()=>jumpBy(-30);document.getElementById('back10').onclick=()=>jumpBy(-10);document.getElementById('forward10').onclick=()=>jumpBy(10);document.getElementById('forward30').onclick=()=>jumpBy(30);
rate.onchange=()=>setPlaybackRate(rate.value);
function textEntryActive(target){return !!target&&(target.tagName==='INPUT'||target.tagName==='TEXTAREA'||target.isContentEditable);}
function handleGlobalTransportKey(e){if(e.ctrlKey||e.metaKey||e.altKey||textEntryActive(e.target))return;const key=e.key,code=e.code;let handled=true,desiredRate=null;if(code==='Space'||key===' '){if(video.paused)video.play().catch(()=>{});else video.pause();}else if(key==='+'||code==='NumpadAdd'){desiredRate=(Number(rate.value)||1)+.25;}else if(key==='-'||code==='NumpadSubtract'){desiredRate=(Number(rate.value)||1)-.25;}else if(key==='*'||code==='NumpadMultiply'){desiredRate=1;}else handled=false;if(!handled)return;e.preventDefault();e.stopPropagation();e.stopImmediatePropagation();if(desiredRate!=null){setPlaybackRate(desiredRate);const expected=Number(rate.value)||1;setTimeout(()=>setPlaybackRate(expected),0);setTimeout(()=>setPlaybackRate(expected),80);}}
window.addEventListener('keydown',handleGlobalTransportKey,true);
video.addEventListener('loadedmetadata',()=>{if(video.textTracks&&video.textTracks.length)video.textTracks[0].mode='showing';if(trialMode)return;const resume=Number(sessionStorage.getItem('weltetecReviewResume'));if(Number.isFinite(resume)&&resume>0){video.currentTime=Math.min(resume,Number.isFinite(video.duration)?Math.max(0,video.duration-0.05):resume);sessionStorage.removeItem('weltetecReviewResume');}});
video.addEventListener('play',()=>{lastPlayingAt=performance.now();});
video.addEventListener('timeupdate',()=>{if(!video.paused)lastPlayingAt=performance.now();const t=video.currentTime||0;if(cueAuditionEnd!=null&&t>=cueAuditionEnd-.035){const stop=cueAuditionEnd;cueAuditionEnd=null;video.pause();resumeAfterSeek=false;lastPlayingAt=0;if(Math.abs(t-stop)>.08)video.currentTime=stop;}refreshCurrent();highlightTranscript();});
video.addEventListener('seeking',()=>{resumeAfterSeek=!video.paused||(performance.now()-lastPlayingAt<1200);});
video.addEventListener('seeked',()=>{refreshCurrent();if(resumeAfterSeek){resumeAfterSeek=false;video.play().catch(()=>{});}});
video.addEventListener('ended',()=>{cueAuditionEnd=null;});
async function pollState(){await loadState();const busy=(state.markers||[]).some(m=>m.searchState==='searching')||(state.narrationDeliveryRequests||[]).some(r=>r.status==='queued'||r.status==='generating');setTimeout(pollState,busy?800:3000);}initPlayback();loadTranscript();pollState();
</script>
</body></html>
"""
            .Replace("__WELTETEC_TITLE__", title, StringComparison.Ordinal)
            .Replace("__WELTETEC_TOKEN__", doc.Token, StringComparison.Ordinal)
            .Replace("__WELTETEC_TOKEN_JSON__", tokenJson, StringComparison.Ordinal)
            .Replace("__WELTETEC_HLS_READY__", hlsReady, StringComparison.Ordinal)
            .Replace("__WELTETEC_LAN_BANNER__", lanBanner, StringComparison.Ordinal)
            .Replace("__WELTETEC_SUBTITLE_TRACK__", subtitleTrack, StringComparison.Ordinal);
    }
}
