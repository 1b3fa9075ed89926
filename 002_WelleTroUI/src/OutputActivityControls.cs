using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelleTro.UI;

/// <summary>
/// Severity of an output message, lowest first.
/// </summary>
internal enum DiagnosticSeverity
{
    Message,
    Warning,
    Error
}

internal enum DiagnosticFilter
{
    All,
    Errors,
    Warnings,
    Messages,
    FilePaths
}
