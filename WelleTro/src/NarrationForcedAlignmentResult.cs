namespace WelleTro;

/// <summary>
/// Outcome of one forced-alignment pass: word counts by method, cue counts and the inputs aligned.
/// </summary>
public sealed record NarrationForcedAlignmentResult(
    int TotalWords,
    int ForcedAlignedWords,
    int FallbackWords,
    int CueCount,
    int FailedCues,
    string Method,
    string Fingerprint,
    string AudioPath,
    string SubtitlePath);
