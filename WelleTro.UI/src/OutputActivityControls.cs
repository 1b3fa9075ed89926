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

/// <summary>
/// One line of the Diagnostics list, tagged with the operation that produced it.
/// </summary>
internal sealed class DiagnosticLine
{
    public string Text { get; set; } = "";
    public DiagnosticSeverity Severity { get; set; }
    public string OperationId { get; set; } = "";
    public string OperationName { get; set; } = "";
    public string Command { get; set; } = "";
    public string ProjectPath { get; set; } = "";

    public IBrush Foreground => Severity switch
    {
        DiagnosticSeverity.Error => new SolidColorBrush(Color.FromRgb(190, 30, 30)),
        DiagnosticSeverity.Warning => new SolidColorBrush(Color.FromRgb(164, 104, 0)),
        _ => new SolidColorBrush(Color.FromRgb(40, 44, 52))
    };
}

/// <summary>
/// One run of a command in the Diagnostics operation bar. Runs that share a display name share
/// one button, ordered by StartedUtc.
/// </summary>
internal sealed class DiagnosticOperation
{
    public string Id { get; set; } = "";
    public string Command { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ProjectPath { get; set; } = "";
    public DateTime StartedUtc { get; } = DateTime.UtcNow;
    public bool IsComplete { get; set; }
    public bool Succeeded { get; set; }
    public bool WasCancelled { get; set; }
}
