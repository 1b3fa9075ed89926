using System.Windows.Forms;

namespace WelleTro;

public static class AppInfo
{
    public const string ProductName = "WelleTro";
    /// <summary>
    /// Version string shared across the app; independent of the format version numbers below.
    /// </summary>
    public const string Version = "1.0.14";

    /// <summary>
    /// Version of the .tvid project folder layout. Bump when the layout changes in a way
    /// older builds can't read.
    /// </summary>
    public const int ProjectFormatVersion = 2;

    /// <summary>Version of the revisions/ folder layout. Bump alongside ProjectFormatVersion when it changes.</summary>
    public const int RevisionFormatVersion = 1;

    /// <summary>Version of the .weltetec publishing-package layout.</summary>
    public const int PublishingFormatVersion = 1;

    /// <summary>
    /// Sets a form's icon from the host executable's associated icon (the same multi-size .ico as
    /// the taskbar / Explorer association entry), so dialogs match the main window + package icon.
    /// Safe no-op if the icon can't be extracted.
    /// </summary>
    public static void ApplyAppIcon(Form form)
    {
        // Any failure, from lookup or extraction, leaves the form's existing icon unchanged.
        try
        {
            using var exeIcon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // The extracted icon is disposed when this block exits, so the form gets its own
            // clone; assigning exeIcon directly would leave the form holding a disposed icon.
            if (exeIcon != null) form.Icon = (System.Drawing.Icon)exeIcon.Clone();
        }
        catch { /* cosmetic only */ }
    }
}
