namespace WelleTro;

/// <summary>
/// A narration word chosen from the project's word timings, in narration time.
/// </summary>
public sealed record EditorialWordMatch(
    int Index,
    string Word,
    double StartSeconds,
    double EndSeconds,
    string AlignmentMethod,
    double Confidence,
    string? CueText);
