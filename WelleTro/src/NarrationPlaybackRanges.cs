namespace WelleTro;

/// <summary>
/// The stretch of a narration file that belongs to one script chapter, for the studio's playback
/// follow.
/// </summary>
public sealed record PlaybackChapterRange(int ChapterIndex, double StartSeconds, double EndSeconds);

/// <summary>
/// The audio time of one script sentence with its place in the full script and in its chapter.
/// </summary>
public sealed record PlaybackSentenceRange(
    int ChapterIndex,
    double StartSeconds,
    double EndSeconds,
    int FullScriptStart,
    int FullScriptLength,
    int ChapterLocalStart,
    int ChapterLocalLength,
    string Text);

/// <summary>
/// One sentence of a chapter's text: its offset and length, the text and its normalised search form.
/// </summary>
public sealed record ScriptSentenceSpan(int Start, int Length, string Text, string Normalized);
