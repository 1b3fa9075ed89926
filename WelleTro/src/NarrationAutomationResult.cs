/*
 * Immutable record holding a mode, audio and subtitle paths, chapter count and message.
 */
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// TakeId is optional and is null when omitted.
/// </summary>
public sealed record NarrationAutomationResult(
    string Mode,
    string AudioPath,
    string SubtitlePath,
    int ChapterCount,
    string Message,
    string? TakeId = null);
