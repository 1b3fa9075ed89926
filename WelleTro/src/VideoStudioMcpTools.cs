/*
 * Exposes WELTETEC project operations as MCP tools and provides the path, routing and persistence
 * helpers those tools rely on. Narration runtimes are cached per routing key, which is the bound
 * UI instance id or else the project's full path. Scene analysis output goes to a fresh run folder
 * that becomes current once a pointer file is rewritten; older run folders are then pruned. Every
 * file path a caller supplies passes through checks that limit access to the project workspace or
 * to narration assets the project links explicitly. Editorial saves take a timestamped backup
 * before overwriting the project and then notify the bridge.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using AngleSharp.Html.Parser;
using AngleSharp.Dom;
using ModelContextProtocol.Server;

namespace WelleTro;

[McpServerToolType]
public static partial class VideoStudioMcpTools
{
    /// <summary>
    /// Chats bound to different UI instances get separate runtimes even for the same project. An
    /// unbound caller shares one runtime per absolute project path, so "a/../p.ftproject" and
    /// "p.ftproject" in the same folder map to the same key.
    /// </summary>
    private static string NarrationRuntimeKey(string projectPath)
    {
        var instanceId = McpBridgeRuntime.CurrentTargetInstanceId;
        if (string.IsNullOrWhiteSpace(instanceId))
            return "project:" + Path.GetFullPath(projectPath);
        return "instance:" + instanceId;
    }

    /// <summary>
    /// GetOrAdd can run its factory more than once under contention, but only one Lazy is stored,
    /// and its Value builds the service once, so concurrent callers never hold two runtimes for one
    /// key.
    /// </summary>
    private static ChatterboxRuntimeService NarrationRuntimeFor(string projectPath)
        => NarrationRuntimes.GetOrAdd(
            NarrationRuntimeKey(projectPath),
            _ => new Lazy<ChatterboxRuntimeService>(
                () => new ChatterboxRuntimeService(McpBridgeRuntime.Log))).Value;

    /// <summary>
    /// Uses the same key scheme as the other runtime cache but a separate dictionary, so one key
    /// can own one runtime of each kind.
    /// </summary>
    private static QwenRuntimeService QwenNarrationRuntimeFor(string projectPath)
        => QwenNarrationRuntimes.GetOrAdd(
            NarrationRuntimeKey(projectPath),
            _ => new Lazy<QwenRuntimeService>(
                () => new QwenRuntimeService(McpBridgeRuntime.Log))).Value;
    private static string BridgeRoot(Workspace ws) => Path.Combine(ws.InternalDir, "bridge");
    private static string AnalysisPointer(Workspace ws) =>
        Path.Combine(BridgeRoot(ws), "latest_scene_analysis_dir.txt");
    private static string LegacyAnalysisRoot(Workspace ws) =>
        Path.Combine(BridgeRoot(ws), "scene_analysis");
    private static string AnalysisRunsRoot(Workspace ws) =>
        Path.Combine(BridgeRoot(ws), "scene_analysis_runs");

    /// <summary>
    /// The pointer's text can be an absolute path or a path relative to the bridge folder. It is
    /// used only when that folder contains scene_index.json. Otherwise, or if reading throws, the
    /// legacy fixed folder is returned, even if that folder does not exist.
    /// </summary>
    private static string AnalysisRoot(Workspace ws)
    {
        try
        {
            var pointer = AnalysisPointer(ws);
            if (File.Exists(pointer))
            {
                var relative = File.ReadAllText(pointer).Trim();
                if (!string.IsNullOrWhiteSpace(relative))
                {
                    var candidate = Path.IsPathRooted(relative)
                        ? relative
                        : Path.Combine(BridgeRoot(ws), relative);
                    candidate = Path.GetFullPath(candidate);
                    if (File.Exists(Path.Combine(candidate, "scene_index.json")))
                        return candidate;
                }
            }
        }
        catch
        {
        }

        // Compatibility for analyses created before immutable publication.
        return LegacyAnalysisRoot(ws);
    }

    /// <summary>
    /// Folder names combine a millisecond local timestamp with the first 8 hex characters of a
    /// GUID, so two runs started in the same millisecond still get distinct folders.
    /// </summary>
    private static string CreateAnalysisRunRoot(Workspace ws)
    {
        var runsRoot = AnalysisRunsRoot(ws);
        Directory.CreateDirectory(runsRoot);
        var runRoot = Path.Combine(
            runsRoot,
            DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" +
                Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)[..8]);
        Directory.CreateDirectory(runRoot);
        return runRoot;
    }

    /// <summary>
    /// Call only after the run folder is complete. Readers find the current analysis through the
    /// pointer alone, so rewriting the pointer is the publication step.
    /// </summary>
    private static void PublishAnalysisRun(Workspace ws, string analysisDir)
    {
        var pointer = AnalysisPointer(ws);
        Directory.CreateDirectory(Path.GetDirectoryName(pointer)!);
        // The pointer stores a forward-slash path relative to the bridge folder, which
        // AnalysisRoot combines back with the bridge root.
        var relative = Path.GetRelativePath(BridgeRoot(ws), analysisDir).Replace('\\', '/');
        // The text is written to a sibling temp file and then moved over the pointer, so the
        // pointer is replaced whole instead of being rewritten in place.
        var temporary = pointer + ".tmp";
        File.WriteAllText(temporary, relative);
        File.Move(temporary, pointer, overwrite: true);

        // Compatibility copy of the latest completed ZIP.
        try
        {
            var status = ws.LoadState();
            if (!string.IsNullOrWhiteSpace(status.LatestSceneAnalysisZip) &&
                File.Exists(status.LatestSceneAnalysisZip))
            {
                File.Copy(
                    status.LatestSceneAnalysisZip,
                    Path.Combine(BridgeRoot(ws), "latest_scene_analysis.zip"),
                    overwrite: true);
            }
        }
        catch (Exception ex)
        {
            McpBridgeRuntime.Log("Scene Analysis compatibility-copy warning: " + ex.Message);
        }

        // Keep a small rollback window but bound long-running disk usage.
        try
        {
            // The just-published folder is excluded first. The rest are sorted newest-first by
            // last write time and the first four are kept, so at most five run folders survive:
            // the current one plus four others. Any failed deletion is ignored.
            var retained = Directory.EnumerateDirectories(AnalysisRunsRoot(ws))
                .Where(x => !string.Equals(
                    Path.GetFullPath(x), Path.GetFullPath(analysisDir),
                    StringComparison.OrdinalIgnoreCase))
                .Select(x => new DirectoryInfo(x))
                .OrderByDescending(x => x.LastWriteTimeUtc)
                .Skip(4);
            foreach (var old in retained)
            {
                try { old.Delete(recursive: true); } catch { }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rejects blank and rooted input, then normalizes the combined path and requires it to begin
    /// with the root plus a separator. For example, "../other/x.wav" resolves outside the root and
    /// throws, and so does the root folder itself. The comparison ignores case.
    /// </summary>
    private static string ResolveProjectLocalAsset(Workspace ws, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new ArgumentException("relative_path is required.");
        if (Path.IsPathRooted(relativePath))
            throw new InvalidOperationException("Use a project-relative path. Arbitrary absolute filesystem access is intentionally not exposed through MCP.");
        var root = Path.GetFullPath(ws.Root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // Forward slashes are converted before GetFullPath, so callers may send
        // "Assets/Narration/a.wav" style paths on any separator convention.
        var full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        var prefix = root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The requested asset is outside the active WELTETEC project workspace.");
        if (IsSensitiveProjectAsset(full))
            throw new InvalidOperationException("That project-local file is hidden from MCP because its name looks credential/secret-related.");
        return full;
    }

    /// <summary>
    /// Relative paths follow the project-local rules. An absolute path is accepted only if its full
    /// form exactly matches, ignoring case, one of the paths collected below from the narration
    /// script and the render-ready project's narration, subtitle, part and edit fields.
    /// </summary>
    private static string ResolveNarrationAsset(Workspace ws, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("relative_path is required.");
        if (!Path.IsPathRooted(path))
            return ResolveProjectLocalAsset(ws, path);

        // Absolute paths are intentionally limited to files explicitly recorded
        // in the current project's narration/subtitle graph.
        var full = Path.GetFullPath(path);
        if (IsSensitiveProjectAsset(full))
            throw new InvalidOperationException("That configured narration asset is hidden from MCP because its name looks credential/secret-related.");
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Entries that are blank or cannot be resolved are skipped silently, so one bad recorded
        // path does not block the others.
        void add(string? candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate)) return;
            try { allowed.Add(Path.GetFullPath(ws.Resolve(candidate))); }
            catch { }
        }

        var script = NarrationScriptService.Load(ws);
        if (script.Exists)
            add(script.LoadedFromPath);

        var document = ProjectDocument.Load(ws.ProjectFile);
        // Semantic-director projects add nothing here, so for them only the narration script's own
        // file can be opened by absolute path.
        if (document.Kind == ProjectRecipeKind.RenderReady)
        {
            var project = document.RenderProject;
            if (project is not null)
            {
                add(project.Narration);
                add(project.Subtitles);
                foreach (var part in project.NarrationParts)
                {
                    add(part.Asset);
                    add(part.SubtitleAsset);
                }
                foreach (var edit in project.NarrationEdits)
                {
                    add(edit.Asset);
                    add(edit.SubtitleAsset);
                }
            }
        }

        if (!allowed.Contains(full))
            throw new InvalidOperationException(
                "Absolute file access is limited to narration/subtitle assets explicitly linked by the current .ftproject. Use list_project_assets for files inside the project workspace.");
        return full;
    }

    /// <summary>
    /// Only the file name is checked, lowercased, for the listed substrings. "My_Secret_Notes.txt"
    /// matches, but a file inside a folder named "secrets" with a neutral name does not.
    /// </summary>
    private static bool IsSensitiveProjectAsset(string path)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        return name.Contains("api_key") ||
               name.Contains("apikey") ||
               name.Contains("access_token") ||
               name.Contains("refresh_token") ||
               name.Contains("credentials") ||
               name.Contains("secret");
    }

    /// <summary>
    /// The result always uses forward slashes. A path outside the root comes back with leading ".."
    /// segments.
    /// </summary>
    private static string ProjectRelative(Workspace ws, string path)
        => Path.GetRelativePath(ws.Root, Path.GetFullPath(path)).Replace('\\', '/');

    /// <summary>
    /// Only format-2 render-ready projects qualify. The segment id match ignores case and the first
    /// match wins. A missing id throws KeyNotFoundException.
    /// </summary>
    private static (FcProject Project, FcTimelineItem Item) RequireEditorialSegment(Workspace ws, string segmentId)
    {
        var document = ProjectDocument.Load(ws.ProjectFile);
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
            throw new InvalidOperationException("Editorial tools require a render-ready format-2 project.");
        var project = document.RenderProject;
        var item = project.Timeline.FirstOrDefault(
            x => string.Equals(x.Id, segmentId, StringComparison.OrdinalIgnoreCase)) ??
            throw new KeyNotFoundException($"Timeline segment '{segmentId}' was not found.");
        return (project, item);
    }

    /// <summary>
    /// The backup copy is made before the new project is saved, so the previous on-disk content
    /// survives even if the save fails. The backup name is
    /// "&lt;stem&gt;_before_&lt;tag&gt;_&lt;local timestamp&gt;" plus the backup extension, and
    /// that path is returned. After saving, the bridge is notified, the project becomes current,
    /// and the activity goes to the log and the relay.
    /// </summary>
    private static string SaveEditorialProject(Workspace ws, FcProject project, string tag, string activity)
    {
        Directory.CreateDirectory(ws.BackupsDir);
        var stem = Path.GetFileNameWithoutExtension(ws.ProjectFile);
        var backup = Path.Combine(
            ws.BackupsDir,
            $"{stem}_before_{tag}_{DateTime.Now:yyyyMMdd_HHmmss_fff}{ProjectFileTypes.BackupProjectExtension(ws.ProjectFile)}");
        File.Copy(ws.ProjectFile, backup, overwrite: true);
        FcJson.Save(ws.ProjectFile, project);
        BridgeSharedState.NotifyProjectContentChanged(ws.ProjectFile);
        McpBridgeRuntime.SetCurrentProject(ws.ProjectFile);
        McpBridgeRuntime.Log(activity);
        McpActivityRelay.Publish("[ChatGPT] " + activity, "mcp.activity", ws.ProjectFile);
        McpActivityRelay.Publish("[ChatGPT] Project saved: " + ws.ProjectFile, "mcp.activity", ws.ProjectFile);
        return backup;
    }

    /// <summary>
    /// Each non-blank top-level narration or subtitle path is reported as a resolved absolute path.
    /// Chapter parts are summarized as counts only. For example, 3 parts with WAVs and 2 with SRTs
    /// produce "3 WAV / 2 SRT".
    /// </summary>
    private static void PublishNarrationArtifactPaths(Workspace ws, FcProject project)
    {
        void publish(string label, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var full = ws.Resolve(value);
            McpActivityRelay.Publish($"[ChatGPT] {label}: {full}", "mcp.activity", ws.ProjectFile);
        }
        publish("Narration WAV", project.Narration);
        publish("Narration SRT", project.Subtitles);
        if (project.NarrationParts.Count > 0)
        {
            var wavs = project.NarrationParts.Count(x => !string.IsNullOrWhiteSpace(x.Asset));
            var subs = project.NarrationParts.Count(x => !string.IsNullOrWhiteSpace(x.SubtitleAsset));
            var folder = Path.Combine(ws.Root, "Assets", "Narration");
            McpActivityRelay.Publish(
                $"[ChatGPT] Narration chapter assets ready: {wavs} WAV / {subs} SRT. Folder: {folder}",
                "mcp.activity",
                ws.ProjectFile);
        }
    }

    /// <summary>
    /// The segment's source id is matched against project sources ignoring case, and then local
    /// media is looked up. Each of the three failure points throws its own distinct message.
    /// </summary>
    private static string ResolveSegmentMedia(Workspace ws, FcProject project, FcTimelineItem item)
    {
        if (string.IsNullOrWhiteSpace(item.SourceId))
            throw new InvalidOperationException($"Segment '{item.Id}' has no source_id.");
        var source = project.Sources.FirstOrDefault(
            x => string.Equals(x.Id, item.SourceId, StringComparison.OrdinalIgnoreCase)) ??
            throw new InvalidOperationException($"Segment '{item.Id}' references unknown source '{item.SourceId}'.");
        return SourceLocalMediaResolver.FindExistingMedia(ws, source) ??
            throw new FileNotFoundException($"Local production media for source '{source.Id}' is not available. Download required footage first.");
    }

    /// <summary>
    /// Extracts one JPEG frame with FFmpeg and blocks until the process exits. Each output name
    /// gets a GUID suffix so repeated calls with the same label never overwrite each other.
    /// </summary>
    private static string ExtractMcpFrame(Workspace ws, string media, double localSeconds, string label)
    {
        var locator = new ToolLocator();
        if (locator.FfmpegPath is null)
            throw new InvalidOperationException("FFmpeg is required to inspect source frames.");
        var temp = Path.Combine(ws.WorkDir, "mcp_editorial_frames");
        Directory.CreateDirectory(temp);
        var output = Path.Combine(
            temp,
            FcHash.SafeFileName(label) + "_" + Guid.NewGuid().ToString("N") + ".jpg");
        // Placing "-ss" before "-i" seeks the input. The time is clamped at 0 and formatted
        // invariantly to at most three decimals: 12.3456 becomes "12.346" and -1 becomes "0".
        var run = new ProcessRunner(_ => { }).RunAsync(
            locator.FfmpegPath,
            [
                "-hide_banner", "-loglevel", "error",
                "-ss", Math.Max(0, localSeconds).ToString("0.###", CultureInfo.InvariantCulture),
                "-i", media, "-frames:v", "1", "-q:v", "2", "-y", output
            ]).GetAwaiter().GetResult();
        // A zero exit code alone is not trusted; the output file must also exist.
        if (run != 0 || !File.Exists(output))
            throw new InvalidOperationException($"FFmpeg could not extract editorial proof frame: {label}");
        return output;
    }

    /// <summary>
    /// The order matters because prefixes overlap. "Assets/Narration/ch1.wav" must hit the
    /// narration check before the broader "Assets/" check, and "Sources/Required/" must come before
    /// "Sources/". Anything unmatched that is not a project file counts as "workspace".
    /// </summary>
    private static string AssetCategory(string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/');
        if (normalized.StartsWith("Assets/Narration/", StringComparison.OrdinalIgnoreCase)) return "narration";
        if (normalized.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase)) return "asset";
        if (normalized.StartsWith("Sources/Required/", StringComparison.OrdinalIgnoreCase)) return "required-footage";
        if (normalized.StartsWith("Sources/", StringComparison.OrdinalIgnoreCase)) return "source";
        if (normalized.StartsWith("Output/", StringComparison.OrdinalIgnoreCase)) return "output";
        if (normalized.StartsWith(".weltetec/bridge/scene_analysis/", StringComparison.OrdinalIgnoreCase)) return "scene-analysis";
        if (ProjectFileTypes.IsProjectPath(normalized)) return "project";
        return "workspace";
    }

    /// <summary>
    /// Returns true for the cache and work folders under .weltetec. The trailing slash is trimmed
    /// so ".weltetec/cache/" still matches exactly.
    /// </summary>
    private static bool SkipDefaultAssetDirectory(string path, Workspace ws)
    {
        var relative = ProjectRelative(ws, path).TrimEnd('/');
        // Both the exact folder and its subpaths are matched. A plain StartsWith on ".weltetec/cache"
        // would also catch sibling folders such as ".weltetec/cache2".
        return relative.Equals(".weltetec/cache", StringComparison.OrdinalIgnoreCase)
            || relative.StartsWith(".weltetec/cache/", StringComparison.OrdinalIgnoreCase)
            || relative.Equals(".weltetec/work", StringComparison.OrdinalIgnoreCase)
            || relative.StartsWith(".weltetec/work/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank values add nothing. Files inside the workspace are listed by their project-relative
    /// path and files outside by their absolute path. A missing file is still listed, with Exists
    /// false and size 0.
    /// </summary>
    private static void AddNarrationAsset(
        List<NarrationAssetEntry> list,
        Workspace ws,
        string role,
        string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var full = ws.Resolve(value);
        var insideProject = false;
        // If normalizing either path throws, insideProject stays false and the entry falls back to
        // showing the absolute path.
        try
        {
            var root = Path.GetFullPath(ws.Root).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            insideProject = Path.GetFullPath(full)
                .StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
        }

        var displayPath = insideProject ? ProjectRelative(ws, full) : full;
        var info = File.Exists(full) ? new FileInfo(full) : null;
        list.Add(new NarrationAssetEntry
        {
            Role = role,
            RelativePath = displayPath,
            Extension = Path.GetExtension(full),
            Exists = info is not null,
            SizeBytes = info?.Length ?? 0
        });
    }

    /// <summary>
    /// Fails fast when the routing target is ambiguous. Without a readable current project it
    /// returns only job, instance and routing data. Otherwise it adds pending request counts,
    /// project identity and kind, and content version. Render-ready projects also get timeline
    /// statistics and audio flags.
    /// </summary>
    [McpServerTool(
        Name = "get_status",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description(
        "Use this first. Compact status includes project counts/duration/audio flags, content version, recent jobs, and any pending user-clicked pronunciation Research + Auto Learn requests. If pending_pronunciation_research_count > 0, handle those requests before narration generation: research ambiguous terms, generate/listen/retry bounded audition batches, save a GLOBAL Natural Guide or mark confidently fine, then complete the request.")]
    public static BridgeStatusResult GetStatus()
    {
        if (McpBridgeRuntime.HasAmbiguousUnscopedProjectTarget)
            throw new InvalidOperationException(McpBridgeRuntime.BuildAmbiguousTargetMessage());
        var liveInstances = BridgeSharedState.ListLiveUiInstances();
        // With no bound instance the id is reported as empty and the mode as
        // single-instance-compatible.
        var targetInstance = McpBridgeRuntime.CurrentTargetInstanceId ?? "";
        var status = new BridgeStatusResult
        {
            RecentJobs = BridgeJobManager.Recent(5),
            LiveInstanceCount = liveInstances.Count,
            TargetInstanceId = targetInstance,
            RoutingMode = string.IsNullOrWhiteSpace(targetInstance)
                ? "single-instance-compatible"
                : "explicit-instance-lease"
        };
        var projectFile = McpBridgeRuntime.CurrentProjectFile;
        if (string.IsNullOrWhiteSpace(projectFile) || !File.Exists(projectFile))
            return status;

        var ws = new Workspace(projectFile);
        var document = ProjectDocument.Load(projectFile);
        var pronunciationRequests =
            ChatGptPronunciationResearchRequestService.List(projectFile, false);
        status.PendingPronunciationResearchCount = pronunciationRequests.Count;
        // Counts include every request, but the terms list is de-duplicated ignoring case, so two
        // requests for "Kyoto" and "kyoto" report count 2 with one term.
        status.PendingPronunciationResearchTerms = pronunciationRequests
            .Select(x => x.Term)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var editorialRequests = ChatGptEditorialRequestService.List(projectFile, false);
        status.PendingEditorialRequestCount = editorialRequests.Count;
        status.PendingEditorialNowCount = editorialRequests.Count(
            x => string.Equals(x.Priority, "now", StringComparison.OrdinalIgnoreCase));
        status.PendingEditorialRequestIds = editorialRequests.Select(x => x.Id).ToList();
        status.CurrentProjectFile = projectFile;
        status.WorkspaceRoot = ws.Root;
        status.ProjectKind = document.Kind == ProjectRecipeKind.RenderReady
            ? "render-ready-format-2"
            : "semantic-director";
        status.CurrentProjectName = document.Kind == ProjectRecipeKind.RenderReady
            ? document.RenderProject.ProjectName
            : document.SemanticProject.Name;
        status.ProjectLastWriteUtc = File.GetLastWriteTimeUtc(projectFile);
        status.ProjectContentVersion = McpBridgeRuntime.CurrentProjectContentVersion;
        if (document.Kind == ProjectRecipeKind.RenderReady)
        {
            var project = document.RenderProject;
            status.TimelineCount = project.Timeline.Count;
            status.SourceCount = project.Sources.Count;
            // Duration is the latest end point, not the sum. Items at 0 for 5 s and at 3 for 4 s
            // give 7, and an empty timeline gives 0.
            status.DurationSeconds = project.Timeline.Count == 0
                ? 0
                : project.Timeline.Max(x => x.TimelineStart + x.Duration);
            status.HasNarration = !string.IsNullOrWhiteSpace(project.Narration) ||
                                  project.NarrationParts.Count > 0;
            status.HasSubtitles = !string.IsNullOrWhiteSpace(project.Subtitles) ||
                                  project.NarrationParts.Any(x => !string.IsNullOrWhiteSpace(x.SubtitleAsset));
            status.HasMusic = TimelineAudioPolicy.HasConfiguredMusic(project);
        }
        // AnalysisRoot may return the legacy folder even when it holds nothing, so the directory
        // is reported only if scene_index.json is actually there.
        var analysis = AnalysisRoot(ws);
        if (Directory.Exists(analysis) &&
            File.Exists(Path.Combine(analysis, "scene_index.json")))
            status.LatestSceneAnalysisDirectory = analysis;
        return status;
    }

    /// <summary>
    /// Tries three routes in order: reuse a visible window already showing this project, bind an
    /// idle visible editor, or launch a new editor. Each route returns a new chat lease for the
    /// chosen instance.
    /// </summary>
    [McpServerTool(
        Name = "open_existing_project",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description(
        "Opens an existing .ftproject/.fcproject without creating redundant WELTETEC windows. If that exact project is already open, reuses and activates its window. Otherwise reuses one unleased idle visible editor when available, or launches exactly one new editor directly with the requested project. Returns a routing lease for subsequent run_weltetec_tool calls.")]
    public static ProjectWindowOpenResult OpenExistingProject(
        [Description("Absolute path of the existing .ftproject or legacy .fcproject to open. Use list_recent_projects when the path is not known.")]
        string project_file)
    {
        if (string.IsNullOrWhiteSpace(project_file))
            throw new ArgumentException("project_file is required.");
        var target = Path.GetFullPath(project_file.Trim());
        if (!ProjectFileTypes.IsProjectPath(target))
            throw new InvalidOperationException("Project path must end in .ftproject or legacy .fcproject.");
        if (!File.Exists(target))
            throw new FileNotFoundException("Project was not found.", target);
        var document = ProjectDocument.Load(target);
        var projectName = document.Kind == ProjectRecipeKind.RenderReady
            ? document.RenderProject.ProjectName
            : document.SemanticProject.Name;

        // Holding one lock across lookup, reservation and launch keeps concurrent opens in this
        // process from picking the same idle editor or launching two windows.
        lock (VisibleProjectWindowAllocationGate)
        {
            // Background-startup hosts are excluded, so a background bridge process is never
            // returned as a project window.
            var existing = BridgeSharedState.ListLiveUiInstances()
                .Where(x => !x.BackgroundStartup)
                .FirstOrDefault(x => ProjectPathEquals(EffectiveProjectPath(x), target));
            if (existing is not null)
            {
                ProjectWindowActivationService.TryActivateExistingProject(target);
                var lease = BridgeSharedState.CreateChatLease(existing.InstanceId);
                return new ProjectWindowOpenResult
                {
                    ProjectFile = target,
                    ProjectName = projectName,
                    InstanceId = existing.InstanceId,
                    ProcessId = existing.ProcessId,
                    LeaseId = lease.LeaseId,
                    ReusedExistingProjectWindow = true,
                    Message = "Project was already open. Reused and activated the existing WELTETEC window; no new editor was launched."
                };
            }

            // The idle instance is reserved with a lease first and then asked to bind the project.
            // If it has exited in the meantime, either step throws instead of launching a
            // replacement.
            var reservedUnbound = BridgeSharedState.TryCreateChatLeaseForIdleVisibleInstance();
            if (reservedUnbound is not null)
            {
                var unbound = BridgeSharedState.GetLiveUiInstance(reservedUnbound.InstanceId)
                    ?? throw new InvalidOperationException("The idle WELTETEC editor closed while it was being reserved.");
                if (!BridgeSharedState.RequestProjectBinding(unbound.InstanceId, target))
                    throw new InvalidOperationException("The reserved WELTETEC editor closed before the project could be assigned.");
                BridgeSharedState.UpdateChatLeaseProject(reservedUnbound.LeaseId, target);
                ProjectWindowActivationService.TryActivateExistingProject(target);
                return new ProjectWindowOpenResult
                {
                    ProjectFile = target,
                    ProjectName = projectName,
                    InstanceId = unbound.InstanceId,
                    ProcessId = unbound.ProcessId,
                    LeaseId = reservedUnbound.LeaseId,
                    ReusedIdleWindow = true,
                    Message = "Project assigned to an existing idle WELTETEC editor; no extra editor was launched."
                };
            }

            // Instance ids are captured before launching. If the launch returns an id already in
            // this set, another opener registered that window first, and the result is reported as
            // a reuse rather than a new window.
            var instancesBeforeLaunch = BridgeSharedState.ListLiveUiInstances()
                .Select(x => x.InstanceId)
                .ToHashSet(StringComparer.Ordinal);
            var opened = LaunchVisibleProjectWindow(target);
            var newLease = BridgeSharedState.CreateChatLease(opened.InstanceId);
            ProjectWindowActivationService.TryActivateExistingProject(target);
            return new ProjectWindowOpenResult
            {
                ProjectFile = target,
                ProjectName = projectName,
                InstanceId = opened.InstanceId,
                ProcessId = opened.ProcessId,
                LeaseId = newLease.LeaseId,
                ReusedExistingProjectWindow = instancesBeforeLaunch.Contains(opened.InstanceId),
                LaunchedNewWindow = !instancesBeforeLaunch.Contains(opened.InstanceId),
                Message = instancesBeforeLaunch.Contains(opened.InstanceId)
                    ? "Another opener won the race, so WELTETEC reused the project window that was already registered instead of creating a duplicate."
                    : "Opened exactly one new WELTETEC editor for the requested project."
            };
        }
    }

    /// <summary>
    /// Uses the already-bound instance when there is one. Otherwise it allocates a visible editor
    /// and returns a new lease. Routing is pointed at the allocated editor only for the length of
    /// the call.
    /// </summary>
    [McpServerTool(
        Name = "create_project",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description(
        "Creates a brand-new WELTETEC workspace/project safely for parallel ChatGPT work. If called through run_weltetec_tool it uses that explicitly bound editor. If called unbound, it reuses only an idle visible editor or launches exactly one new visible WELTETEC editor; the Windows-startup background bridge host is never repurposed as a project window. The result returns instance_id and, for an unbound call, a lease_id that MUST be used with run_weltetec_tool for subsequent project-specific calls.")]
    public static ProjectCreateResult CreateProject(
        [Description("Project display name, e.g. '7 Classic JRPGs Fans Remastered'.")]
        string project_name,
        [Description("Optional parent folder. Leave blank to use the user's Videos folder.")]
        string parent_folder = "")
    {
        if (string.IsNullOrWhiteSpace(project_name))
            throw new ArgumentException("project_name is required.");

        BridgeUiInstanceDocument target;
        BridgeChatLeaseDocument? chatLease = null;
        IDisposable? routeScope = null;
        var bound = McpBridgeRuntime.CurrentTargetInstanceId;
        if (!string.IsNullOrWhiteSpace(bound))
        {
            target = BridgeSharedState.GetLiveUiInstance(bound)
                ?? throw new InvalidOperationException("The explicitly routed WELTETEC window closed before project creation started.");
        }
        else
        {
            (target, chatLease) = AllocateVisibleProjectWindow();
            routeScope = McpBridgeRuntime.UseTargetInstance(target.InstanceId);
        }

        try
        {
            // A blank parent folder means the user's Videos folder. If the system reports no such
            // folder, the code falls back to a "Videos" folder under the user profile.
            var parent = string.IsNullOrWhiteSpace(parent_folder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
                : Path.GetFullPath(parent_folder.Trim());
            if (string.IsNullOrWhiteSpace(parent))
                parent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");

            var projectFile = NewProjectService.Create(parent, project_name.Trim());
            McpBridgeRuntime.SetCurrentProject(projectFile);
            BridgeSharedState.NotifyProjectContentChanged(projectFile);
            var ws = new Workspace(projectFile);
            var narrationDir = Path.Combine(ws.Root, "Assets", "Narration");
            var outputDir = Path.Combine(ws.Root, "Output");
            var sourcesDir = Path.Combine(ws.Root, "Sources");
            McpActivityRelay.Publish("[ChatGPT] New WELTETEC project created: " + projectFile, "mcp.activity", projectFile);
            McpActivityRelay.Publish("[ChatGPT] Workspace: " + ws.Root, "mcp.activity", projectFile);
            McpActivityRelay.Publish("[ChatGPT] Sources folder: " + sourcesDir, "mcp.activity", projectFile);
            McpActivityRelay.Publish("[ChatGPT] Narration folder: " + narrationDir, "mcp.activity", projectFile);
            McpActivityRelay.Publish("[ChatGPT] Output folder: " + outputDir, "mcp.activity", projectFile);
            return new ProjectCreateResult
            {
                ProjectFile = projectFile,
                WorkspaceRoot = ws.Root,
                SourcesFolder = sourcesDir,
                NarrationFolder = narrationDir,
                OutputFolder = outputDir,
                InstanceId = target.InstanceId,
                ProcessId = target.ProcessId,
                LeaseId = chatLease?.LeaseId ?? "",
                Message = chatLease is null
                    ? "Project created in the explicitly bound WELTETEC editor. Keep using the conversation's existing lease_id through run_weltetec_tool."
                    : "Project created in a dedicated visible WELTETEC editor. Keep this returned lease_id in the conversation and use run_weltetec_tool for every project-specific follow-up; the background broker host remains untouched."
            };
        }
        finally
        {
            // Disposing the scope in finally ends the temporary routing whether creation succeeds
            // or throws. Bound calls have no scope to dispose.
            routeScope?.Dispose();
        }
    }
}
