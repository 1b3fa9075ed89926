/*
 * Defines the request, result and event types exchanged with a platform service layer, plus a
 * session object that owns the currently open project. A caller puts a command name from
 * PlatformCommands into a PlatformCommandRequest and passes it to IPlatformServices.ExecuteAsync,
 * which returns a PlatformCommandResult. Progress, log lines, project binding and playback changes
 * come back through the interface's events. ProjectSession keeps FilePath, Project and IsDirty
 * consistent with each other and raises Changed after each method that alters them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelleTro.Application;

/// <summary>
/// Immutable request for a platform command.
/// </summary>
public sealed record PlatformCommandRequest(
    string Command,
    string? ProjectPath = null,
    string? ItemId = null,
    IReadOnlyDictionary<string, string>? Arguments = null,
    string? OperationId = null);

/// <summary>
/// Besides the success flag, a result can carry a produced file path, a flag saying the project may
/// have changed, and a free-form string map for any extra values.
/// </summary>
public sealed record PlatformCommandResult(
    bool Success,
    string Message = "",
    string? OutputPath = null,
    bool ProjectMayHaveChanged = false,
    IReadOnlyDictionary<string, string>? Data = null)
{
    /// <summary>
    /// Passes every argument straight through with Success set to true, so a bare Ok() has an empty
    /// message, no output path, a false change flag and null Data.
    /// </summary>
    public static PlatformCommandResult Ok(
        string message = "",
        string? outputPath = null,
        bool projectMayHaveChanged = false,
        IReadOnlyDictionary<string, string>? data = null)
        => new(true, message, outputPath, projectMayHaveChanged, data);

    /// <summary>
    /// Only the message is set here, so a failure always has a null OutputPath, a false
    /// ProjectMayHaveChanged and null Data.
    /// </summary>
    public static PlatformCommandResult Fail(string message) => new(false, message);
}

/// <summary>
/// Every property defaults to an empty string rather than null, so handlers can read the fields
/// without null checks.
/// </summary>
public sealed class PlatformLogEventArgs : EventArgs
{
    public string OperationId { get; init; } = "";
    public string Command { get; init; } = "";
    public string ProjectPath { get; init; } = "";
    public string Message { get; init; } = "";
}

public sealed class PlatformProjectBindingEventArgs : EventArgs
{
    public string ProjectPath { get; init; } = "";
    /// <summary>
    /// When a publisher leaves Reason unset, this fixed label is used.
    /// </summary>
    public string Reason { get; init; } = "ChatGPT / MCP";
    public long ContentVersion { get; init; }
    public bool ProjectPathChanged { get; init; }
    public bool ContentChanged { get; init; }
}

public sealed class TimelinePlaybackEventArgs : EventArgs
{
    public string ProjectPath { get; init; } = "";
    public string TimelineItemId { get; init; } = "";
    public double TimeSeconds { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>
/// Fraction, Elapsed and Eta are nullable, so a stage can leave its progress or timing unknown. The
/// Source fields stay 0 or empty unless a publisher sets them.
/// </summary>
public sealed class PlatformProgressEventArgs : EventArgs
{
    public string Stage { get; init; } = "";
    public string Detail { get; init; } = "";
    public double? Fraction { get; init; }
    public TimeSpan? Elapsed { get; init; }
    public TimeSpan? Eta { get; init; }
    public string SourceId { get; init; } = "";
    public string SourceStatus { get; init; } = "";
    public int SourceCurrentIndex { get; init; }
    public int SourceTotalCount { get; init; }
    public int SourceDownloadedCount { get; init; }
    public int SourceRemainingCount { get; init; }
    public int SourceFailedCount { get; init; }
    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }
}

public sealed class PlatformHotkeyProfile
{
    public bool OverrideApplicationShortcutsWhenAssigned { get; init; } = true;
    /// <summary>
    /// Keys are matched case-insensitively, so two bindings whose keys differ only in case share
    /// one entry.
    /// </summary>
    public Dictionary<string, string> Bindings { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ProjectRuntimeSnapshot
{
    /// <summary>
    /// Sources are keyed by source id with case-insensitive lookup.
    /// </summary>
    public Dictionary<string, SourceRuntimeInfo> Sources { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public string ToolStatus { get; init; } = "";
}

public sealed class SourceRuntimeInfo
{
    public string SourceId { get; init; } = "";
    /// <summary>
    /// A newly constructed info reads as a source that is not downloaded, has no local file, has
    /// zero size and duration, and is not ready.
    /// </summary>
    public string Status { get; init; } = "Not downloaded";
    public string? LocalFile { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double DurationSeconds { get; init; }
    public string AnalysisKind { get; init; } = "";
    public bool ProductionReady { get; init; }
    public bool AnalysisReady { get; init; }
}

/// <summary>
/// Small UI-independent owner of the session's currently active .ftproject.
/// </summary>
public sealed class ProjectSession
{
    /// <summary>
    /// FilePath is null until the project is opened or saved. Once set, it always holds a full
    /// path, so later path-less saves don't depend on the current directory.
    /// </summary>
    public string? FilePath { get; private set; }
    public FcProject? Project { get; private set; }
    public bool IsDirty { get; private set; }

    public event EventHandler? Changed;

    /// <summary>
    /// Clearing FilePath means the next Save must be given a path. The new project is marked dirty
    /// because nothing has been written yet, and its format version is 2, the same value Save
    /// writes.
    /// </summary>
    public void NewProject(string projectName = "Untitled")
    {
        FilePath = null;
        Project = new FcProject { ProjectName = projectName, FormatVersion = 2 };
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Checks the file type, loads the document, and requires a render-ready document with a
    /// project inside it. State is assigned only after every check passes, so a rejected or failing
    /// open leaves the previous project, path and dirty flag unchanged.
    /// </summary>
    public void Open(string path)
    {
        if (!ProjectFileTypes.IsProjectPath(path))
        {
            throw new InvalidOperationException("The selected file is not an WELTETEC project.");
        }
        var document = ProjectDocument.Load(path);
        // Recipe files are not ready to run; they must first be resolved to a
        // render-ready project.
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
        {
            throw new InvalidOperationException("Semantic director recipes must first be resolved to a render-ready project.");
        }
        FilePath = Path.GetFullPath(path);
        Project = document.RenderProject;
        IsDirty = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Save(string? path = null)
    {
        if (Project is null)
        {
            throw new InvalidOperationException("No project is open.");
        }
        // The destination is chosen in this order: the explicit path, then the session's own path,
        // otherwise an exception. A new project therefore cannot be saved without a path.
        var destination = path
            ?? FilePath
            ?? throw new InvalidOperationException("A file path is required for a new project.");
        // If the path is not recognised as a project file, its extension is replaced. For example,
        // "out/clip.json" becomes "out/clip.ftproject", and a name with no extension gets
        // ".ftproject" appended.
        if (!ProjectFileTypes.IsProjectPath(destination))
        {
            destination = Path.ChangeExtension(destination, ".ftproject");
        }
        // The version is stamped as 2 before writing, even for a project that was loaded with
        // another value.
        Project.FormatVersion = 2;
        FcJson.Save(destination, Project);
        // These assignments run only after FcJson.Save returns, so a failed write keeps the old
        // path and dirty flag. A successful save to a new path rebinds the session to that file.
        FilePath = Path.GetFullPath(destination);
        IsDirty = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// FilePath is left untouched, so a later Save without a path overwrites the current file with
    /// the replacement project.
    /// </summary>
    public void ReplaceProject(FcProject project)
    {
        Project = project ?? throw new ArgumentNullException(nameof(project));
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// With no project open this does nothing and raises no Changed event.
    /// </summary>
    public void MarkDirty()
    {
        if (Project is null)
        {
            return;
        }
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Platform-wide services.
/// </summary>
public interface IPlatformServices
{
    bool IsWindows { get; }
    string PlatformName { get; }
    string ToolStatus { get; }
    string ChatGptProjectBindingStatus { get; }

    event EventHandler<PlatformProgressEventArgs>? ProgressChanged;
    /// <summary>
    /// LogEmitted carries only a text line. OperationLogEmitted also carries the operation id, the
    /// command and the project path.
    /// </summary>
    event EventHandler<string>? LogEmitted;
    event EventHandler<PlatformLogEventArgs>? OperationLogEmitted;
    event EventHandler<PlatformProjectBindingEventArgs>? ProjectBindingChanged;
    event EventHandler<TimelinePlaybackEventArgs>? TimelinePlaybackChanged;
    event EventHandler? ExitAllRequested;

    /// <summary>
    /// The request's Command holds a name string such as those in PlatformCommands. The optional
    /// OperationId, ItemId and Arguments travel with it unchanged.
    /// </summary>
    Task<PlatformCommandResult> ExecuteAsync(
        PlatformCommandRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// projectPath is nullable, so a snapshot can be requested when no project path is known.
    /// </summary>
    Task<ProjectRuntimeSnapshot> GetRuntimeSnapshotAsync(
        string? projectPath,
        CancellationToken cancellationToken = default);

    Task<PlatformHotkeyProfile> GetHotkeyProfileAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This takes no token and returns nothing. It is separate from the tokens passed to the
    /// individual asynchronous calls.
    /// </summary>
    void CancelCurrentOperation();
}

/// <summary>
/// Each value is a dotted "area.action" string. The prefix groups commands by area: project,
/// sources, timeline, workflow, build, utility, publish, chat, settings, app and help.
/// </summary>
public static class PlatformCommands
{
    public const string CreateShorts = "project.create_shorts";
    public const string ApplyRevision = "project.apply_revision";
    public const string OpenProjectFolder = "project.open_folder";
    public const string ActivateExistingProject = "project.activate_existing";
    public const string OpenPathLocation = "shell.open_path_location";

    /// <summary>
    /// The sources commands are split into all-items and "selected" variants, such as
    /// DownloadSources and DownloadSelectedSource, for whole-set versus single-item actions.
    /// </summary>
    public const string CheckSourceAvailability = "sources.check_availability";
    public const string DownloadSources = "sources.download_all";
    public const string DownloadSelectedSource = "sources.download_selected";
    public const string ScoutSources = "sources.scout_analysis";
    public const string DownloadRequiredFootage = "sources.download_required";
    public const string DownloadSelectedRequiredFootage = "sources.download_required_selected";
    public const string CancelDownload = "sources.cancel_download";
    public const string ViewSourceInBrowser = "sources.open_browser";
    public const string WatchSource = "sources.watch";
    public const string OpenSourceLocation = "sources.open_location";
    public const string WebpageMontage = "sources.webpage_montage";
    public const string WebpageMontageSelected = "sources.webpage_montage_selected";
    public const string CaptureSource = "sources.capture";

    public const string WatchFullTimeline = "timeline.watch_full";
    public const string LiveTimelinePreview = "timeline.live_preview";
    public const string OpenBrowserReview = "timeline.browser_review";
    public const string WatchTimelineSource = "timeline.watch_source";
    public const string SourceAlternatives = "timeline.source_alternatives";
    public const string ChangeTimelineSource = "timeline.change_source";
    public const string OpenTimelineSourceLocation = "timeline.open_source_location";
    public const string EditTimelineTiming = "timeline.edit_timing";
    public const string EditTimelineOverlay = "timeline.edit_overlay";
    public const string ManageMusicSections = "timeline.music_sections";
    /// <summary>
    /// The three quality commands share the "timeline.quality_" prefix; their values differ from
    /// the constant names, for example "quality_approve_below_minimum".
    /// </summary>
    public const string AiUpscaleQualityReviewClips = "timeline.quality_ai_upscale";
    public const string UseExistingQualityAiClips = "timeline.quality_use_existing_ai";
    public const string ApproveQualityReviewClips = "timeline.quality_approve_below_minimum";

    public const string Preflight = "workflow.preflight";
    public const string PresentationReview = "workflow.presentation_review";
    public const string EditorialAutoMatch = "workflow.editorial_auto_match";
    public const string EditorialVerification = "workflow.editorial_verification";
    public const string SceneAnalysis = "workflow.scene_analysis";
    public const string NarrationStudio = "workflow.narration_studio";
    public const string ProjectAudio = "workflow.project_audio";
    public const string EditNarration = "workflow.edit_narration";
    public const string AudioMixer = "utility.audio_mixer";
    public const string SubtitleJoin = "utility.subtitle_join";
    /// <summary>
    /// There is one build command per output variant, including a separate portrait preview and a
    /// shorts output alongside the landscape ones.
    /// </summary>
    public const string BuildPreview = "build.preview";
    public const string BuildPortraitPreview = "build.portrait_preview";
    public const string Build1080p = "build.1080p";
    public const string BuildShorts1080p = "build.shorts_1080p";
    public const string Build4K = "build.4k";
    public const string BuildAi4K = "build.ai4k";
    public const string WatchLatestBuild = "build.watch_latest";
    public const string AiUpscaleVideos = "utility.ai_upscale_videos";
    public const string LosslessJoin = "utility.lossless_join";
    public const string YouTubePublishing = "publish.youtube";
    public const string ThumbnailComposer = "publish.thumbnail_composer";

    public const string ChatIntegration = "chat.integration";
    public const string MakeChatActive = "chat.make_active";
    public const string ShowChat = "chat.show";
    public const string ExportHandoff = "chat.export_handoff";
    public const string SetupTools = "settings.setup_tools";
    public const string DownloadAuthentication = "settings.download_auth";
    public const string AssociateFileTypes = "settings.file_associations";
    public const string InstallExplorerThumbnail = "settings.explorer_thumbnail_install";
    public const string RemoveExplorerThumbnail = "settings.explorer_thumbnail_remove";
    public const string InstallExplorerAi = "settings.explorer_ai_install";
    public const string RemoveExplorerAi = "settings.explorer_ai_remove";
    public const string InstallExplorerNarrationNormalize = "settings.explorer_narration_install";
    public const string RemoveExplorerNarrationNormalize = "settings.explorer_narration_remove";
    public const string DesktopShortcut = "settings.desktop_shortcut";
    public const string SetWindowsStartup = "settings.windows_startup";
    /// <summary>
    /// This is the only constant under the "app" prefix.
    /// </summary>
    public const string ExitAllInstances = "app.exit_all_instances";
    public const string Hotkeys = "settings.hotkeys";
    public const string Help = "help.main";
    public const string OverlayHelp = "help.timeline_text_overlay";
    public const string ThirdPartyNotices = "help.third_party";
    public const string Eula = "help.eula";
}
