using Avalonia;
using Avalonia.Controls;

namespace WelleTro.UI;

/// <summary>
/// Choice offered when a project needs recovery.
/// </summary>
internal enum ProjectRecoveryAction
{
    OpenSafely,
    Restore,
    Reveal
}
