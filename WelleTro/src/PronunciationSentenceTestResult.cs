/*
 * Sealed immutable record pairing an audio path with a subtitle path, compared by value.
 */
namespace WelleTro;
public sealed record PronunciationSentenceTestResult(
    string AudioPath,
    string SubtitlePath);
