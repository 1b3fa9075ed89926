using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

namespace WelleTro;

/// <summary>
/// Immutable outcome of one narration step; TakeId stays null unless a take is supplied.
/// </summary>
public sealed record NarrationAutomationResult(
    string Mode,
    string AudioPath,
    string SubtitlePath,
    int ChapterCount,
    string Message,
    string? TakeId = null);
