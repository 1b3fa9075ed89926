/*
 * Result types with settable properties and no methods, so no call order or shared state applies.
 * Every non-nullable string starts as an empty string and every list as a new empty list, so a new
 * instance has no null strings or lists. Only the BackupFile properties are nullable, and they
 * default to null. Numbers start at zero, bools at false and the DateTime at its default value.
 * Nothing here checks ranges or keeps counts in step with list lengths.
 */
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text.Json;
using WelleTro;
using SearchOption = System.IO.SearchOption;

namespace WelleTro;

public sealed class EditorialCandidateResult
{
    public string SegmentId { get; set; } = "";
    public string Query { get; set; } = "";
    /// <summary>
    /// Candidates starts empty rather than null, so it can be iterated without a null check even
    /// when nothing was assigned.
    /// </summary>
    public List<EditorialCandidate> Candidates { get; set; } = new();
}

public sealed class EditorialFineScanJobResult
{
    public string SegmentId { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class ProjectOpenResult
{
    public string Kind { get; set; } = "";
    public string Path { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class ProjectCreateResult
{
    /// <summary>
    /// ProcessId stays zero unless set, and nothing here ties the folder paths to ProjectFile or
    /// WorkspaceRoot.
    /// </summary>
    public int ProcessId { get; set; }
    public string ProjectFile { get; set; } = "";
    public string WorkspaceRoot { get; set; } = "";
    public string SourcesFolder { get; set; } = "";
    public string NarrationFolder { get; set; } = "";
    public string OutputFolder { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public string LeaseId { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class ProjectWindowOpenResult
{
    public int ProcessId { get; set; }
    public string ProjectFile { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public string LeaseId { get; set; } = "";
    /// <summary>
    /// The reuse and launch flags are separate bools, and nothing here makes them exclusive, so all
    /// can be false or more than one true.
    /// </summary>
    public bool ReusedExistingProjectWindow { get; set; }
    public bool ReusedIdleWindow { get; set; }
    public bool LaunchedNewWindow { get; set; }
    public string Message { get; set; } = "";
}

public sealed class WeltetecWindowListResult
{
    /// <summary>
    /// Count and the two per-kind counts are assigned separately from Windows and not derived from
    /// it, so they can differ from Windows.Count if set inconsistently.
    /// </summary>
    public int Count { get; set; }
    public int ProjectWindowCount { get; set; }
    public int BackgroundBridgeHostCount { get; set; }
    public List<WeltetecWindowEntry> Windows { get; set; } = new();
}

public sealed class WeltetecWindowEntry
{
    public int ProcessId { get; set; }
    public string InstanceId { get; set; } = "";
    public string ProjectFile { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public bool IsChatGptActive { get; set; }
    public bool IsBrokerHost { get; set; }
    public bool IsBackgroundStartup { get; set; }
    public bool IsMcpRoutable { get; set; }
    public long ProjectContentVersion { get; set; }
    /// <summary>
    /// Left unset, LastSeenUtc holds DateTime.MinValue, and the property does not force its Kind to
    /// UTC.
    /// </summary>
    public DateTime LastSeenUtc { get; set; }
}

public sealed class ChatGptWindowActivationResult
{
    public bool AlreadyActive { get; set; }
    public int TargetProcessId { get; set; }
    public string TargetInstanceId { get; set; } = "";
    public string ProjectFile { get; set; } = "";
    public string LeaseId { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class EditorialQaClipResult
{
    public double StartSeconds { get; set; }
    public double DurationSeconds { get; set; }
    public string PreviewFile { get; set; } = "";
    public string RelativePath { get; set; } = "";
}

public sealed class NarrationTakeListResult
{
    /// <summary>
    /// Count is not computed from Takes, so a result holding three takes still reports zero unless
    /// Count is assigned.
    /// </summary>
    public int Count { get; set; }
    public List<NarrationTakeEntry> Takes { get; set; } = new();
}

public sealed class NarrationTakeMutationResult
{
    public string TakeId { get; set; } = "";
    public bool Approved { get; set; }
    public int DeletedCount { get; set; }
    public string Message { get; set; } = "";
}

public sealed class McpSourceEditResult
{
    public int SourceCount { get; set; }
    public List<string> ChangedSourceIds { get; set; } = new();
    /// <summary>
    /// The null default here means a result can carry no backup path, whereas the non-nullable
    /// strings start empty.
    /// </summary>
    public string? BackupFile { get; set; }
}

public sealed class McpQualityDecisionResult
{
    public string? BackupFile { get; set; }
    public string ProjectFile { get; set; } = "";
    public string Decision { get; set; } = "";
    public List<string> SourceIds { get; set; } = new();
}

public sealed class McpAlignmentContractResult
{
    public int ChangedCount { get; set; }
    public string? BackupFile { get; set; }
    public string ProjectFile { get; set; } = "";
    public List<string> ChangedSegmentIds { get; set; } = new();
    public string Message { get; set; } = "";
}

public sealed class McpAlignmentCandidateApplyResult
{
    public double SourceTimeSeconds { get; set; }
    public string? BackupFile { get; set; }
    public string ProjectFile { get; set; } = "";
    public string SegmentId { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class McpAlignmentVerificationBatchResult
{
    public int VerifiedCount { get; set; }
    public string? BackupFile { get; set; }
    public string ProjectFile { get; set; } = "";
    public List<string> SegmentIds { get; set; } = new();
    public string Message { get; set; } = "";
}

public sealed class McpAlignmentReadinessResult
{
    /// <summary>
    /// The readiness flags are stored values, not computed from the counters below, so
    /// ReadyForUpload can be true while TechnicalErrorCount is nonzero if assigned that way.
    /// </summary>
    public bool ReadyForUserPreview { get; set; }
    public bool ReadyForUpload { get; set; }
    public bool TechnicalPreflightPassed { get; set; }
    public int TechnicalErrorCount { get; set; }
    public int EditorialErrorCount { get; set; }
    public int EditorialWarningCount { get; set; }
    public int NarrationCueCount { get; set; }
    public int MissingContractCueCount { get; set; }
    public int PendingRenderedSemanticReviewCount { get; set; }
    public int PendingHardEvidenceCount { get; set; }
    public int PendingLiteralActionCount { get; set; }
    public int PendingAudioSyncCount { get; set; }
    public int VisualDuplicateWarningCount { get; set; }
    /// <summary>
    /// Issues and NextStep start empty, so an unfilled result reads as having no issues and no next
    /// step.
    /// </summary>
    public List<string> Issues { get; set; } = new();
    public string NextStep { get; set; } = "";
}
