/*
 * Exposes MCP tools that let a connected client inspect and switch the current Video Studio
 * project. The tools list narration and asset files, read text assets, cut short WAV clips from
 * project or source audio, list project history and sibling project files, load a project, and run
 * technical preflight checks. Most tools start from McpBridgeRuntime.RequireWorkspace and
 * ProjectDocument.Load, then branch on whether the recipe is render-ready or semantic-director.
 * The two audio tools share one pipeline: FFmpeg writes a temporary mono WAV into the workspace
 * work folder, the bytes are read back into an audio content block, and the temp file is deleted
 * in a finally block. ListRecentProjects reads only the per-user history files and does not ask
 * for a workspace.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using NAudio.Wave;
using AngleSharpHtml = AngleSharp.Html.Parser;

namespace WelleTro;

public static partial class VideoStudioMcpTools
{
    /// <summary>
    /// Builds two lists: Configured holds assets named by the narration script and the render-ready
    /// project, and Discovered holds other readable files under Assets/Narration. Configured must
    /// be filled first, because the discovery step uses its relative paths to skip files that are
    /// already listed.
    /// </summary>
    [McpServerTool(Name = "get_project_narration_assets", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Lists the narration script, configured narration WAV/audio and SRT/subtitle assets for the CURRENT project, plus narration files discovered under Assets/Narration. Use this before asking the user for any narration/SRT/WAV file: project-local files and explicitly linked external narration/subtitle files can be read directly with read_project_text_asset or listened to in bounded ranges with get_project_audio_clip.")]
    public static NarrationAssetIndexResult GetProjectNarrationAssets()
    {
        Workspace workspace = McpBridgeRuntime.RequireWorkspace();
        var result = new NarrationAssetIndexResult { WorkspaceRoot = workspace.Root };
        ProjectDocument document = ProjectDocument.Load(workspace.ProjectFile);

        // The narration script is listed only when it exists, and its entry uses the path it was
        // actually loaded from.
        NarrationScriptLoadResult script = NarrationScriptService.Load(workspace);
        if (script.Exists)
        {
            AddNarrationAsset(result.Configured, workspace, "narration-script", script.LoadedFromPath);
        }

        // Only a render-ready project with a non-null RenderProject adds narration, subtitles,
        // parts and edits, so a semantic-director project gets only the script plus discovered
        // files.
        if (document.Kind == ProjectRecipeKind.RenderReady && document.RenderProject is { } p)
        {
            AddNarrationAsset(result.Configured, workspace, "project-narration", p.Narration);
            AddNarrationAsset(result.Configured, workspace, "project-subtitles", p.Subtitles);
            // Parts are listed in Order sequence. A blank label falls back to the Order number, so
            // a part with Order 3 and no label gives the roles "narration-part:3" and
            // "subtitle-part:3". Two parts with the same label produce the same role strings and
            // are not merged.
            foreach (FcNarrationPart part in p.NarrationParts.OrderBy(x => x.Order))
            {
                string label = string.IsNullOrWhiteSpace(part.Label) ? part.Order.ToString() : part.Label;
                AddNarrationAsset(result.Configured, workspace, "narration-part:" + label, part.Asset);
                AddNarrationAsset(result.Configured, workspace, "subtitle-part:" + label, part.SubtitleAsset);
            }
            // Edits keep their stored order, and their roles are keyed by edit Id instead of a
            // label.
            foreach (FcNarrationEdit edit in p.NarrationEdits)
            {
                AddNarrationAsset(result.Configured, workspace, "narration-edit:" + edit.Id, edit.Asset);
                AddNarrationAsset(result.Configured, workspace, "subtitle-edit:" + edit.Id, edit.SubtitleAsset);
            }
        }

        string narrationDir = Path.Combine(workspace.AssetsDir, "Narration");
        if (Directory.Exists(narrationDir))
        {
            // The set is case-insensitive and holds configured relative paths. A discovered file
            // is skipped only when ProjectRelative yields the same relative form that was stored
            // for the configured entry.
            var known = new HashSet<string>(result.Configured.Select(x => x.RelativePath), StringComparer.OrdinalIgnoreCase);
            // Files are filtered to readable text or audio extensions and sorted
            // case-insensitively before the 1000-file cap. The cap applies before the known and
            // sensitive checks below, so files skipped there still use up part of the 1000.
            foreach (string file in Directory.EnumerateFiles(narrationDir, "*", SearchOption.AllDirectories)
                .Where(path => McpReadableTextExtensions.Contains(Path.GetExtension(path)) || McpReadableAudioExtensions.Contains(Path.GetExtension(path)))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Take(1000))
            {
                string relative = ProjectRelative(workspace, file);
                if (known.Contains(relative) || IsSensitiveProjectAsset(file)) continue;
                var info = new FileInfo(file);
                // The audio extension set is checked first. Any other file that passed the filter
                // must have a text extension, so it is labelled discovered-text.
                result.Discovered.Add(new NarrationAssetEntry
                {
                    Role = McpReadableAudioExtensions.Contains(info.Extension) ? "discovered-audio" : "discovered-text",
                    RelativePath = relative,
                    Extension = info.Extension,
                    Exists = true,
                    SizeBytes = info.Length
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Returns metadata rows only and never returns file contents. Filtering happens inside the
    /// loop so that the row limit counts matching files only.
    /// </summary>
    [McpServerTool(Name = "list_project_assets", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Lists files inside the CURRENT .ftproject workspace (Assets, Sources, Output and project-local bridge/scene-analysis data) without uploading file bytes. folder is project-relative; leave blank for the workspace. Heavy .weltetec/cache and .weltetec/work folders are skipped from the root listing but can be explicitly requested. Use this to discover project-local inputs/outputs instead of asking the user to browse and upload them.")]
    public static ProjectAssetListResult ListProjectAssets(
        [Description("Optional project-relative folder such as Assets/Narration, Sources/Required, Output or .weltetec/bridge/scene_analysis. Leave blank for the workspace.")] string folder = "",
        [Description("Optional extension filter such as .srt or .wav. Leave blank for all files.")] string extension = "",
        [Description("Maximum file rows to return (1-2000).")] int max_results = 500)
    {
        Workspace workspace = McpBridgeRuntime.RequireWorkspace();
        // Out-of-range limits are pulled in rather than rejected, so 0 becomes 1 and 5000 becomes
        // 2000.
        max_results = Math.Clamp(max_results, 1, 2000);
        string target = string.IsNullOrWhiteSpace(folder) ? Path.GetFullPath(workspace.Root) : ResolveProjectLocalAsset(workspace, folder);
        if (!Directory.Exists(target)) throw new DirectoryNotFoundException("Project-local folder was not found: " + folder);
        // The extension filter is normalised to carry a leading dot, so "srt" becomes ".srt" and
        // ".wav" is kept as is. An empty value means no filter.
        string ext = string.IsNullOrWhiteSpace(extension) ? "" : extension.StartsWith('.') ? extension : "." + extension;
        var result = new List<ProjectAssetEntry>();
        bool truncated = false;
        // The whole tree is enumerated and sorted before any filtering, so a small max_results
        // still pays for a full directory walk. The sort makes truncation stable across calls.
        foreach (string path in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            // Default folders are skipped only for a blank folder, so an explicit request such as
            // .weltetec/cache still lists its files.
            if (string.IsNullOrWhiteSpace(folder) && SkipDefaultAssetDirectory(path, workspace)) continue;
            if (IsSensitiveProjectAsset(path)) continue;
            if (!string.IsNullOrWhiteSpace(ext) && !Path.GetExtension(path).Equals(ext, StringComparison.OrdinalIgnoreCase)) continue;
            // This check comes after every filter, so Truncated is true only when at least one
            // more matching file existed beyond the limit.
            if (result.Count >= max_results) { truncated = true; break; }
            var info = new FileInfo(path);
            string relative = ProjectRelative(workspace, path);
            result.Add(new ProjectAssetEntry { RelativePath = relative, Category = AssetCategory(relative), Extension = info.Extension, SizeBytes = info.Length, LastWriteUtc = info.LastWriteTimeUtc });
        }
        // Folder echoes the request with backslashes turned into forward slashes, or "." for the
        // workspace root.
        return new ProjectAssetListResult { WorkspaceRoot = workspace.Root, Folder = string.IsNullOrWhiteSpace(folder) ? "." : folder.Replace('\\', '/'), Truncated = truncated, Assets = result };
    }

    [McpServerTool(Name = "read_project_text_asset", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Reads a CURRENT-project text asset such as .srt, .vtt, .md, .txt, .json or .csv directly from the WELTETEC workspace. Explicitly linked external narration/subtitle text files are also allowed. Use this for real narration/subtitle timing instead of asking the user to upload files already referenced by the active .ftproject. Arbitrary external filesystem access remains blocked and responses are bounded.")]
    public static ProjectTextAssetResult ReadProjectTextAsset(
        [Description("Path returned by get_project_narration_assets or list_project_assets, e.g. Assets/Narration/Chapters/01_Hook.srt. An absolute path is accepted only when the current .ftproject explicitly links that exact narration/subtitle file.")] string relative_path,
        [Description("Maximum characters to return (1,000-1,000,000). Larger files are truncated and can be narrowed via a more specific project asset/tool.")] int max_chars = 500000)
    {
        Workspace workspace = McpBridgeRuntime.RequireWorkspace();
        // Path checks are left to ResolveNarrationAsset. The existence check comes before the
        // extension check, so a missing file reports FileNotFound before any type error.
        string file = ResolveNarrationAsset(workspace, relative_path);
        if (!File.Exists(file)) throw new FileNotFoundException("Project narration/text asset was not found.", file);
        string ext = Path.GetExtension(file);
        if (!McpReadableTextExtensions.Contains(ext)) throw new InvalidOperationException("'" + ext + "' is not exposed as a text asset. Audio should be read with get_project_audio_clip.");
        // A max_chars below 1000 is raised to 1000, and one above 1,000,000 is lowered to
        // 1,000,000.
        max_chars = Math.Clamp(max_chars, 1000, 1000000);
        // The whole file is read into memory; max_chars bounds only the response. For example, a
        // 600,000-character SRT with the default 500,000 returns the first 500,000 UTF-16
        // characters and sets Truncated. SizeBytes is still the byte length on disk.
        string text = File.ReadAllText(file);
        bool truncated = text.Length > max_chars;
        if (truncated) text = text[..max_chars];
        var info = new FileInfo(file);
        return new ProjectTextAssetResult { File = file, RelativePath = ProjectRelative(workspace, file), Extension = ext, SizeBytes = info.Length, Truncated = truncated, Text = text };
    }


    /// <summary>
    /// Returns a bounded range of a project audio asset, re-encoded by FFmpeg, instead of the raw
    /// file. The asset path is resolved and the extension checked before any process is started.
    /// </summary>
    [McpServerTool(Name = "get_project_audio_clip", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns ACTUAL audio from a CURRENT-project WAV/audio asset as an MCP audio content block. Project-local audio and explicitly linked external narration audio are supported. Use this instead of asking the user to upload WAV files already referenced by the active .ftproject. To keep MCP fast, request only the bounded section needed for editorial/pronunciation verification (maximum 60 seconds); use SRT timing from read_project_text_asset to choose the range.")]
    public static ModelContextProtocol.Protocol.AudioContentBlock GetProjectAudioClip(
        [Description("Audio path returned by get_project_narration_assets or list_project_assets. An absolute path is accepted only when the current .ftproject explicitly links that exact narration audio file.")] string relative_path,
        [Description("Start time in seconds within the audio file.")] double start_seconds = 0,
        [Description("Clip duration in seconds; 0.1-60 seconds.")] double duration_seconds = 30)
    {
        Workspace workspace = McpBridgeRuntime.RequireWorkspace();
        string file = ResolveNarrationAsset(workspace, relative_path);
        if (!File.Exists(file)) throw new FileNotFoundException("Project narration audio asset was not found.", file);
        if (!McpReadableAudioExtensions.Contains(Path.GetExtension(file))) throw new InvalidOperationException("get_project_audio_clip accepts project-local audio files only.");
        // A negative start is moved to 0, and the duration is clamped to 0.1 to 60 seconds, so a
        // request for 120 seconds returns at most 60.
        start_seconds = Math.Max(0, start_seconds);
        duration_seconds = Math.Clamp(duration_seconds, 0.1, 60);
        ToolLocator tools = new(null);
        if (tools.FfmpegPath is null) throw new InvalidOperationException("FFmpeg is required to return a bounded MCP audio clip. Run Settings → Setup / Update Tools first.");
        // The work folder is created before the temp path is used. The GUID in "N" format gives
        // each call its own file name, so calls that overlap do not overwrite each other's output.
        Directory.CreateDirectory(workspace.WorkDir);
        string temp = Path.Combine(workspace.WorkDir, $"mcp_audio_{Guid.NewGuid():N}.wav");
        // The finally block below deletes the temp WAV on both success and failure. Any error
        // during deletion is swallowed so it cannot replace the result or the original exception.
        try
        {
            var runner = new ProcessRunner(_ => { });
            // The arguments give -ss before -i, so FFmpeg seeks the input, and -t limits the
            // length. -vn drops video, and the output is mono 16 kHz 16-bit PCM. Times are
            // formatted with the invariant culture and "0.###", so 12.34567 becomes "12.346" with
            // a dot separator. The call blocks synchronously, and the log callback discards FFmpeg
            // output.
            int exit = runner.RunAsync(tools.FfmpegPath, new[] { "-y", "-ss", start_seconds.ToString("0.###", CultureInfo.InvariantCulture), "-t", duration_seconds.ToString("0.###", CultureInfo.InvariantCulture), "-i", file, "-vn", "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le", temp }, CancellationToken.None).GetAwaiter().GetResult();
            if (exit != 0 || !File.Exists(temp)) throw new InvalidOperationException("FFmpeg could not extract the requested project audio range.");
            byte[] bytes = File.ReadAllBytes(temp);
            // The 8 MiB cap sits well above normal output: 60 s × 16,000 samples × 2 bytes is
            // 1,920,000 bytes plus the WAV header.
            if (bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException("The extracted MCP audio clip is unexpectedly large. Request a shorter duration.");
            return ModelContextProtocol.Protocol.AudioContentBlock.FromBytes(bytes, "audio/wav");
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }
    /// <summary>
    /// Uses the same FFmpeg extraction as GetProjectAudioClip. Here the input is the local media of
    /// a registered source rather than a workspace path, and the default duration is 10 seconds
    /// instead of 30.
    /// </summary>
    [McpServerTool(Name = "get_source_audio_clip", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns ACTUAL audio from one registered render-ready source video/audio file as an MCP audio block. Use this for pronunciation research or editorial source-audio verification without asking the user to play the file. The source must already have local production media. Request only the bounded range needed (maximum 60 seconds).")]
    public static ModelContextProtocol.Protocol.AudioContentBlock GetSourceAudioClip(
        [Description("Exact project source ID.")] string source_id,
        [Description("Start time in seconds within the source media.")] double start_seconds = 0,
        [Description("Clip duration in seconds; 0.1-60 seconds.")] double duration_seconds = 10)
    {
        // The source id is validated before any workspace or project access.
        if (string.IsNullOrWhiteSpace(source_id)) throw new ArgumentException("source_id is required.");
        Workspace workspace = McpBridgeRuntime.RequireWorkspace();
        ProjectDocument document = ProjectDocument.Load(workspace.ProjectFile);
        // Sources are looked up in the format-2 render project only, so a semantic-director
        // project is rejected here.
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
            throw new InvalidOperationException("Source audio audition requires a render-ready format-2 project.");
        // The id is trimmed and matched case-insensitively, so " SRC1 " finds "src1". The error
        // message shows the id exactly as it was passed.
        FcSource source = document.RenderProject.Sources.FirstOrDefault(x => string.Equals(x.Id, source_id.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException("Source '" + source_id + "' is not registered in the current project.");
        // A null result from FindExistingMedia means no local media is available, and it turns
        // into FileNotFoundException.
        string media = SourceLocalMediaResolver.FindExistingMedia(workspace, source)
            ?? throw new FileNotFoundException("Local production media for source '" + source.Id + "' is not available. Download the source first.");
        start_seconds = Math.Max(0, start_seconds);
        // The same clamping as GetProjectAudioClip applies: a negative start becomes 0 and the
        // duration stays within 0.1 to 60 seconds.
        duration_seconds = Math.Clamp(duration_seconds, 0.1, 60);
        ToolLocator tools = new(null);
        if (tools.FfmpegPath is null)
            throw new InvalidOperationException("FFmpeg is required to return a bounded MCP source-audio clip. Run Settings → Setup / Update Tools first.");
        Directory.CreateDirectory(workspace.WorkDir);
        string temp = Path.Combine(workspace.WorkDir, $"mcp_source_audio_{Guid.NewGuid():N}.wav");
        try
        {
            var runner = new ProcessRunner(_ => { });
            int exit = runner.RunAsync(tools.FfmpegPath, new[] { "-y", "-ss", start_seconds.ToString("0.###", CultureInfo.InvariantCulture), "-t", duration_seconds.ToString("0.###", CultureInfo.InvariantCulture), "-i", media, "-vn", "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le", temp }, CancellationToken.None).GetAwaiter().GetResult();
            if (exit != 0 || !File.Exists(temp)) throw new InvalidOperationException("FFmpeg could not extract the requested source-audio range.");
            byte[] bytes = File.ReadAllBytes(temp);
            if (bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException("The extracted MCP source-audio clip is unexpectedly large. Request a shorter duration.");
            return ModelContextProtocol.Protocol.AudioContentBlock.FromBytes(bytes, "audio/wav");
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    /// <summary>
    /// Merges the current history file with the older plain list, removes duplicate paths, and
    /// returns them newest first. It reads only per-user files under LocalApplicationData, so no
    /// workspace is needed.
    /// </summary>
    [McpServerTool(Name = "list_recent_projects", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Lists WELTETEC project history in most-recently-opened order. Works even when no project is currently loaded. By default missing/deleted project files are omitted.")]
    public static RecentProjectListResult ListRecentProjects(
        [Description("Maximum number of projects to return (1-100). Defaults to 20.")] int limit = 20,
        [Description("Include history entries whose project file no longer exists. Defaults to false.")] bool include_missing = false)
    {
        // The limit is clamped to the range 1 to 100.
        limit = Math.Clamp(limit, 1, 100);
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoTro", "VideoStudio");
        string historyPath = Path.Combine(folder, "project-history.json");
        string legacyPath = Path.Combine(folder, "recent-projects.json");
        var candidates = new List<RecentProjectListEntry>();

        // Each history row needs a "path" with a project-file extension. A missing name becomes
        // empty and is filled in later. A missing or unparseable last_opened_utc becomes
        // DateTime.MinValue, which sorts that row last.
        if (File.Exists(historyPath))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(historyPath));
                if (document.RootElement.TryGetProperty("projects", out JsonElement projects) && projects.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement row in projects.EnumerateArray())
                    {
                        if (!row.TryGetProperty("path", out JsonElement pathElement)) continue;
                        string? path = pathElement.GetString();
                        if (string.IsNullOrWhiteSpace(path) || !ProjectFileTypes.IsProjectPath(path)) continue;
                        string name = row.TryGetProperty("project_name", out JsonElement nameElement) ? nameElement.GetString() ?? "" : "";
                        DateTime opened = row.TryGetProperty("last_opened_utc", out JsonElement openedElement) && openedElement.TryGetDateTime(out DateTime parsed)
                            ? parsed.ToUniversalTime()
                            : DateTime.MinValue;
                        candidates.Add(new RecentProjectListEntry { Path = path, ProjectName = name, LastOpenedUtc = opened });
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                throw new InvalidOperationException("WELTETEC project history could not be read.", ex);
            }
        }

        // The legacy file is a bare JSON array of paths with no timestamps.
        if (File.Exists(legacyPath))
        {
            try
            {
                var legacy = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(legacyPath)) ?? new List<string>();
                // Each legacy entry gets the file's last-write time minus its index in
                // milliseconds, which keeps the list order. With write time T, entry 0 gets T and
                // entry 1 gets T minus 1 ms.
                DateTime fallbackTime = File.GetLastWriteTimeUtc(legacyPath);
                for (int i = 0; i < legacy.Count; i++)
                {
                    string path = legacy[i];
                    if (string.IsNullOrWhiteSpace(path) || !ProjectFileTypes.IsProjectPath(path)) continue;
                    candidates.Add(new RecentProjectListEntry { Path = path, ProjectName = Path.GetFileNameWithoutExtension(path), LastOpenedUtc = fallbackTime.AddMilliseconds(-i) });
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Legacy read failures are reported the same way as history failures, so either
                // file can fail the whole call.
                throw new InvalidOperationException("WELTETEC legacy project history could not be read.", ex);
            }
        }

        // Paths are made absolute so that the grouping below matches the same file written two
        // ways. If GetFullPath throws, the path is kept unchanged. Empty names fall back to the
        // file name without its extension.
        foreach (RecentProjectListEntry entry in candidates)
        {
            try { entry.Path = Path.GetFullPath(entry.Path); } catch { }
            entry.FileName = Path.GetFileName(entry.Path);
            if (string.IsNullOrWhiteSpace(entry.ProjectName)) entry.ProjectName = Path.GetFileNameWithoutExtension(entry.Path);
            entry.Exists = File.Exists(entry.Path);
        }

        // Rows are sorted newest first before grouping. GroupBy keeps first-seen order and
        // group.First() is the newest row, so a project found in both files keeps its later
        // timestamp. The missing-file filter runs after duplicates are removed.
        List<RecentProjectListEntry> distinct = candidates
            .OrderByDescending(entry => entry.LastOpenedUtc)
            .GroupBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Where(entry => include_missing || entry.Exists)
            .ToList();
        // TotalCount counts every distinct row that passed the filter before the limit, so it can
        // be larger than ReturnedCount.
        List<RecentProjectListEntry> returned = distinct.Take(limit).ToList();
        return new RecentProjectListResult
        {
            TotalCount = distinct.Count,
            ReturnedCount = returned.Count,
            IncludeMissing = include_missing,
            Projects = returned
        };
    }

    [McpServerTool(Name = "list_project_files", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Lists .ftproject and legacy .fcproject files in the current Video Studio project folder. Use this when a revision or render-ready replacement was created beside the current project.")]
    public static ProjectFileListResult ListProjectFiles()
    {
        // Only the top level of the workspace root is searched. File names are returned without
        // folders and sorted case-insensitively.
        var ws = McpBridgeRuntime.RequireWorkspace();
        return new ProjectFileListResult { WorkspaceRoot = ws.Root, Files = ProjectFileTypes.EnumerateProjects(ws.Root, SearchOption.TopDirectoryOnly).Select(Path.GetFileName).Where(x => x is not null).Cast<string>().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList() };
    }

    /// <summary>
    /// Switches the bridge's current project to the chosen file, after checking that no other live
    /// editor already shows it.
    /// </summary>
    [McpServerTool(Name = "load_project", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Loads an existing .ftproject or legacy .fcproject into the explicitly selected Video Studio window. Pass either a simple file name from the current project folder or an absolute project path. If the target project is already open in another WELTETEC editor, this refuses to duplicate it; use open_existing_project or bind that existing instance instead.")]
    public static ProjectWriteResult LoadProject([Description("Simple project file name from the current workspace, or an absolute .ftproject/.fcproject path.")] string file_name)
    {
        if (string.IsNullOrWhiteSpace(file_name)) throw new ArgumentException("A project file name or absolute path is required.", nameof(file_name));
        string input = file_name.Trim();
        string target;
        // A rooted path is made absolute and must have a project extension. A simple name is
        // normalised by ProjectFileTypes and joined to the current workspace root, which is the
        // only case that needs a workspace.
        if (Path.IsPathRooted(input))
        {
            target = Path.GetFullPath(input);
            if (!ProjectFileTypes.IsProjectPath(target)) throw new InvalidOperationException("Project path must end in .ftproject or legacy .fcproject.");
        }
        else
        {
            Workspace ws = McpBridgeRuntime.RequireWorkspace();
            string normalized = ProjectFileTypes.NormalizeProjectFileName(input);
            target = Path.Combine(ws.Root, normalized);
        }
        if (!File.Exists(target)) throw new FileNotFoundException("Project was not found.", target);
        // The document is loaded before the switch, so its Kind can be reported in the result.
        ProjectDocument doc = ProjectDocument.Load(target);
        // The duplicate check runs only when a target instance id is routed. It compares the
        // target against other live instances, leaving out ones in background startup and the
        // routed instance itself.
        string routedInstance = McpBridgeRuntime.CurrentTargetInstanceId;
        if (!string.IsNullOrWhiteSpace(routedInstance))
        {
            BridgeUiInstanceDocument? occupant = BridgeSharedState.ListLiveUiInstances()
                .Where(x => !x.BackgroundStartup && !string.Equals(x.InstanceId, routedInstance, StringComparison.Ordinal))
                .FirstOrDefault(x => ProjectPathEquals(EffectiveProjectPath(x), target));
            if (occupant is not null)
                throw new InvalidOperationException($"That project is already open in WELTETEC instance {occupant.InstanceId} (PID {occupant.ProcessId}). Bind/reuse that window instead of loading a duplicate copy.");
        }
        // The switch happens only after the existence and duplicate checks have passed.
        McpBridgeRuntime.SetCurrentProject(target);
        // Any kind other than RenderReady is reported as semantic-director.
        return new ProjectWriteResult { File = target, Kind = doc.Kind == ProjectRecipeKind.RenderReady ? "render-ready-format-2" : "semantic-director", Loaded = true };
    }

    /// <summary>
    /// Returns issues as strings prefixed with ERROR:, WARNING: or INFO:, and derives pass/fail and
    /// the counts from those prefixes.
    /// </summary>
    [McpServerTool(Name = "preflight", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Runs WELTETEC technical/render-readiness checks. For a semantic recipe it verifies sources are analysis-ready from either local production media or a scout and that bounded analysis windows exist. For render-ready format 2 it validates files/timeline/render constraints. Editorial/watchability advice is intentionally separate in presentation_review.")]
    public static PreflightResult Preflight()
    {
        Workspace ws = McpBridgeRuntime.RequireWorkspace();
        ProjectDocument doc = ProjectDocument.Load(ws.ProjectFile);
        FcProjectState state = ws.LoadState();
        ToolLocator tools = new(null);
        List<string> issues = new();
        // For a semantic recipe, a source counts as ready when its state has a LocalFile that
        // exists on disk. Otherwise a scout manifest is tried, and a source with neither is an
        // error.
        if (doc.Kind == ProjectRecipeKind.SemanticDirector)
        {
            SemanticFcProject project = doc.SemanticProject!;
            var scout = new SourceScoutService(ws, tools, McpBridgeRuntime.Log);
            foreach (SemanticSource source in project.Sources)
            {
                bool localReady = state.Sources.TryGetValue(source.Id, out FcSourceState? st) && !string.IsNullOrWhiteSpace(st.LocalFile) && File.Exists(ws.Resolve(st.LocalFile));
                SourceScoutManifest? manifest = localReady ? null : scout.TryLoad(source.Id, source.Url);
                if (!localReady && manifest is null) issues.Add($"ERROR: source '{source.Id}' is not analysis-ready. Run start_scout_sources or start_download_sources.");
                else if (localReady) issues.Add($"INFO: source '{source.Id}' is analysis-ready from local production media.");
                else issues.Add($"INFO: source '{source.Id}' is analysis-ready from {(manifest!.Kind.Equals("storyboard", StringComparison.OrdinalIgnoreCase) ? "remote storyboard" : "low-resolution proxy")}.");
                // The download-window check is separate from the readiness check, so one source
                // can add both an INFO line and an ERROR line.
                if (source.DownloadWindows.Count == 0) issues.Add($"ERROR: source '{source.Id}' has no bounded downloadWindows/search windows for scene analysis.");
            }
            // This branch never adds WARNING lines, so it reports zero warnings.
            int errorCount = issues.Count(x => x.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase));
            McpActivityRelay.Publish($"[ChatGPT] Technical Preflight {(errorCount == 0 ? "passed" : "failed")}: {errorCount} error(s), 0 warning(s).", "mcp.activity", ws.ProjectFile, null);
            return new PreflightResult { Passed = errorCount == 0, ErrorCount = errorCount, WarningCount = 0, Issues = issues, NextStep = errorCount == 0 ? "start_scene_analysis" : "Run start_scout_sources for remote sources, then fix any remaining listed errors." };
        }
        // Any kind other than SemanticDirector reaches this point, and the check is handed to
        // RendererService.Preflight with the project and saved state.
        var renderer = new RendererService(ws, tools, McpBridgeRuntime.Log);
        issues.AddRange(renderer.Preflight(doc.RenderProject!, state, false));
        // Issues are counted by prefix without regard to case. Only errors affect Passed and
        // NextStep; warnings are reported but do not fail the check.
        int errors = issues.Count(x => x.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase));
        int warnings = issues.Count(x => x.StartsWith("WARNING:", StringComparison.OrdinalIgnoreCase));
        McpActivityRelay.Publish($"[ChatGPT] Technical Preflight {(errors == 0 ? "passed" : "failed")}: {errors} error(s), {warnings} warning(s).", "mcp.activity", ws.ProjectFile, null);
        return new PreflightResult { Passed = errors == 0, ErrorCount = errors, WarningCount = warnings, Issues = issues, NextStep = errors == 0 ? "start_build_preview" : "Fix the listed errors first." };
    }

}
