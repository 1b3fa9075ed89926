using System;

namespace WelleTro;

/// <summary>
/// Product identity and format versions written with projects, revisions and publishing output.
/// </summary>
public static class WeltetecFormat
{
    public const string ProductName = "WelleTro";
    public const string Version = "1.0.14";
    public const int ProjectFormatVersion = 2;
    public const int RevisionFormatVersion = 1;
    public const int PublishingFormatVersion = 1;
}

public enum ProjectRecipeKind
{
    /// <summary>The project contains approved text/picture/B-roll instructions and can feed the render manager.</summary>
    RenderReady,
    /// <summary>The project contains source/transcript context, but semantic timeline decisions are still required.</summary>
    SemanticDirector
}

/// <summary>
/// Order and names may be persisted or shown, so treat renaming as a format change.
/// </summary>
public enum BuildQuality { Preview, FullHD, PortraitPreview, ShortsFullHD, UltraHD, UltraHDAI }

public enum AiUpscaleProfile
{
    General,
    AnimeSprite,
    GameFidelity
}
