using System.Text.Json;

namespace WelleTro;

/// <summary>
/// The candidate sweep's pre-roll and the provisional prediction id that a review candidate card
/// carries until a cut prediction is recorded for it.
/// </summary>
public static class QwenCandidateSweepService
{
    /// <summary>
    /// Seconds of source that a swept candidate clip starts before its anchor.
    /// </summary>
    public const double PreRollSeconds = 1.0;

    /// <summary>
    /// Stable for the same session, marker and prediction input, so re-listing a card does not mint
    /// a new id.
    /// </summary>
    public static string ProvisionalPredictionId(string token, string markerId, ReviewCutPredictionInput input) =>
        "provisional_" + FcHash.Short(token + "\n" + markerId + "\n" + JsonSerializer.Serialize(input, FcJson.Options), 24);
}
