namespace WelleTro;

/// <summary>
/// What the machine and the project can do before a production run starts. Only Blockers gate
/// ReadyToStartProduction; Warnings are reported and never stop the run.
/// </summary>
public sealed class ProductionCapabilityCheckResult
{
    public bool ReadyToStartProduction { get; set; }
    public bool RenderReadyProject { get; set; }
    public bool FfmpegAvailable { get; set; }
    public bool ChatterboxInstalled { get; set; }
    public bool NarrationAttached { get; set; }
    public bool ProjectVoiceConfigured { get; set; }
    public bool ProjectVoiceReferenceExists { get; set; }
    public bool ForcedAlignmentReady { get; set; }
    public bool EncodedPixelReviewReady { get; set; }
    public bool PreviewExists { get; set; }
    public string? PreviewFile { get; set; }
    public List<string> Blockers { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> StopOnlyFor { get; set; } = new();
}

/// <summary>
/// One narration moment whose visual claim must be confirmed in the encoded preview. SegmentId is
/// the item id, or "item/panelN" (1-based) for a panel.
/// </summary>
public sealed class HighRiskReviewRow
{
    public string SegmentId { get; set; } = "";
    public string ParentSegmentId { get; set; } = "";
    public string RiskTier { get; set; } = "";
    public string RiskReason { get; set; } = "";
    public double TimelineStart { get; set; }
    public double TimelineEnd { get; set; }
    public double ReviewStart { get; set; }
    public double ReviewEnd { get; set; }
    public double ProbeTime { get; set; }
    public string Narration { get; set; } = "";
    public string? RequiredContext { get; set; }
    public List<string> MustShow { get; set; } = new();
    public List<string> Reject { get; set; } = new();
    public List<string?> SourceIds { get; set; } = new();
    public bool ForcedAlignmentAnchored { get; set; }
    public string TimingMethod { get; set; } = "";
    public bool RenderedVerifiedCurrent { get; set; }
    public string Status { get; set; } = "";
    public string SuggestedAction { get; set; } = "";
}

public sealed class HighRiskReviewQueueResult
{
    public int Total { get; set; }
    public int TierACount { get; set; }
    public int TierBCount { get; set; }
    public int PendingCount { get; set; }
    public int VerifiedCount { get; set; }
    public bool PreviewExists { get; set; }
    public string? PreviewFile { get; set; }
    public string NextStep { get; set; } = "";
    public List<HighRiskReviewRow> Rows { get; set; } = new();
}
