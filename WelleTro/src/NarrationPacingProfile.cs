namespace WelleTro;

/// <summary>
/// The rests between narration sentences, paragraphs and dramatic/quoted beats. Named presets carry
/// fixed values; only "custom" takes the millisecond values stored in the settings.
/// </summary>
public sealed record NarrationPacingProfile(
    string Preset,
    int SentencePauseMs,
    int ParagraphPauseMs,
    int DramaticPauseMs,
    bool HumanizePauses)
{
    public static NarrationPacingProfile Natural { get; } = new("natural", 260, 550, 850, true);
    public static NarrationPacingProfile Smooth { get; } = new("smooth", 180, 420, 700, true);
    public static NarrationPacingProfile Tight { get; } = new("tight", 120, 300, 520, true);
    public static NarrationPacingProfile Relaxed { get; } = new("relaxed", 360, 750, 1150, true);

    /// <summary>
    /// Unknown or blank presets read as "natural".
    /// </summary>
    public static string NormalizePreset(string? preset) => (preset ?? "").Trim().ToLowerInvariant() switch
    {
        "smooth" => "smooth",
        "tight" => "tight",
        "relaxed" => "relaxed",
        "custom" => "custom",
        _ => "natural"
    };

    public static NarrationPacingProfile FromSettings(NarrationProviderSettings settings)
    {
        var profile = NormalizePreset(settings.NarrationPacingPreset) switch
        {
            "smooth" => Smooth,
            "tight" => Tight,
            "relaxed" => Relaxed,
            "custom" => new NarrationPacingProfile("custom", Math.Max(0, settings.NarrationSentencePauseMs), Math.Max(0, settings.NarrationParagraphPauseMs), Math.Max(0, settings.NarrationDramaticPauseMs), true),
            _ => Natural
        };
        return profile with { HumanizePauses = settings.NarrationHumanizePauses };
    }
}
