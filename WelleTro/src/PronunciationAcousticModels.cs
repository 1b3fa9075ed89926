/*
 * Hold per-word timing windows, frame-based acoustic signatures and similarity results; Duration
 * returns zero when End does not come after Start.
 */
namespace WelleTro;

public sealed record PronunciationWordWindow(
    TimeSpan Start,
    TimeSpan End,
    double BoundaryConfidence)
{
    public TimeSpan Duration => End > Start ? End - Start : TimeSpan.Zero;
}

public sealed record PronunciationAcousticSignature(
    double[][] Frames,
    double DurationSeconds);

public sealed record PronunciationAcousticComparison(
    double SimilarityPercent,
    string Label,
    bool ShouldReview);
