namespace WelleTro;

/// <summary>
/// One narration delivery take.
/// </summary>
public sealed record NarrationDeliveryVariant(
    string Provider, string Model, string Tone, int Intensity, string Direction, string Emphasis, string Label);
