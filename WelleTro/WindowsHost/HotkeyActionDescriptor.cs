namespace WelleTro;

/// <summary>
/// Describes an action that can carry a keyboard accelerator.
/// </summary>
public sealed record HotkeyActionDescriptor(
    string Id,
    string Category,
    string DisplayName,
    int? DefaultKeys = null)
{
    /// <summary>The menu path ("Build &gt; Final 4K") and the menu item that runs the action.</summary>
    public string Path { get; init; } = "";
    public ToolStripMenuItem? Item { get; init; }
}
