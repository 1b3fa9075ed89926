namespace WelleTro;

/// <summary>
/// Describes an action that can carry a keyboard accelerator.
/// </summary>
public sealed record HotkeyActionDescriptor(
    string Id,
    string Category,
    string DisplayName,
    int? DefaultKeys = null);
