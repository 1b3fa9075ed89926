/*
 * Defines the data shapes that bridge tools return or use internally: a project summary, one row
 * per timeline item, a production-run checkpoint, and the set of files a read request may touch.
 * They are plain property bags, and the defaults set here are what a caller sees for anything the
 * filling code leaves unset.
 */
using System;
using System.Collections.Generic;

namespace WelleTro;

/// <summary>
/// Flat summary of one project; it carries a content version and a last write time that a caller
/// can compare between reads.
/// </summary>
public sealed class McpProjectSummaryResult
{
    public string File { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public int Fps { get; set; }
    public double DurationSeconds { get; set; }
    public int TimelineCount { get; set; }
    public int SourceCount { get; set; }
    public string OutputLayout { get; set; } = "landscape";
    public string? Narration { get; set; }
    public string? Subtitles { get; set; }
    public string? Music { get; set; }
    public double MusicAssetStart { get; set; }
    public double MusicVolume { get; set; }
    public double MusicDuckVolume { get; set; }
    public bool MixProjectMusic { get; set; }
    public int MusicSectionCount { get; set; }
    public bool AutoDuckMusicUnderSourceAudio { get; set; }
    public bool MixSourceAudio { get; set; }
    public double SourceAudioVolume { get; set; }
    public int NarrationOverrideCount { get; set; }
    public int NarrationPartCount { get; set; }
    public int NarrationEditCount { get; set; }
    public DateTime ProjectLastWriteUtc { get; set; }
    public long ProjectContentVersion { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// One timeline item. Defaults: editorial state unresolved, source audio mode project, music mode
/// auto, and portrait focus X of 0.5.
/// </summary>
public sealed class McpTimelineRow
{
    public int Index { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public double TimelineStart { get; set; }
    public double Duration { get; set; }
    public string? SourceId { get; set; }
    public double SourceStart { get; set; }
    public string SourceTimeDisplay { get; set; } = "";
    public double LocalSourceEnd { get; set; }
    public string? OriginalSourceId { get; set; }
    public double? OriginalSourceStart { get; set; }
    public double? OriginalSourceEnd { get; set; }
    public double Speed { get; set; }
    public string EditorialState { get; set; } = "unresolved";
    public string SourceAudioMode { get; set; } = "project";
    public string MusicMode { get; set; } = "auto";
    public double PortraitFocusX { get; set; } = .5;
    public bool HasEvidenceLock { get; set; }
    public bool HasActionLock { get; set; }
    public bool HasSyncLock { get; set; }
    public bool RenderedVerified { get; set; }
    public bool HasOverlay { get; set; }
    public int AlternativeCount { get; set; }
    public int? SourceChoiceRank { get; set; }
    public bool DoNotChange { get; set; }
}

/// <summary>
/// One checkpoint of the production state machine (get_production_run_state). Every phase but an
/// unusable project continues automatically.
/// </summary>
public sealed class ProductionRunStateResult
{
    public string Phase { get; set; } = "";
    public int ApproximateProgressPercent { get; set; }
    public bool RequiresUserInput { get; set; }
    /// <summary>
    /// Defaults to true, in line with the rule that only an unusable project stops the run.
    /// </summary>
    public bool ShouldContinueAutomatically { get; set; } = true;
    public string NextAction { get; set; } = "";
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add to it or enumerate it without a
    /// null check.
    /// </summary>
    public List<string> Blockers { get; set; } = new();
    public bool ReadyForUserPreview { get; set; }
    public bool ReadyForUpload { get; set; }
}

/// <summary>The project-linked files that MCP may read, as full paths.</summary>
internal sealed class McpReadArtifactSet
{
    public McpReadArtifactSet(Workspace workspace) => Workspace = workspace;

    public Workspace Workspace { get; }
    /// <summary>
    /// Compares without regard to case, so paths that differ only in letter case count as one
    /// entry.
    /// </summary>
    public HashSet<string> Allowed { get; } = new(StringComparer.OrdinalIgnoreCase);
}
