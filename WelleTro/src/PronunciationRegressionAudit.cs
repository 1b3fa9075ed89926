namespace WelleTro;

/// <summary>
/// Outcome of the pronunciation regression gate over the final narration.
/// </summary>
public sealed class PronunciationRegressionAuditResult
{
    public bool Pass { get; set; }
    public int TermCount { get; set; }
    public int OccurrenceCount { get; set; }
    public int MissingGuideCount { get; set; }
    public List<string> MissingGuideTerms { get; set; } = new();
    public int ReviewCount { get; set; }
    public List<PronunciationRegressionRow> Rows { get; set; } = new();
    public string Guidance { get; set; } = "";
}

/// <summary>
/// One occurrence of a guided term in the final narration, compared against its guide audio.
/// </summary>
public sealed class PronunciationRegressionRow
{
    public string Term { get; set; } = "";
    public int OccurrenceNumber { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double BoundaryConfidence { get; set; }
    public double SimilarityPercent { get; set; }
    public bool NeedsReview { get; set; }
    public string Label { get; set; } = "";
    public string SentenceText { get; set; } = "";
    public string ReferenceKind { get; set; } = "";
}
