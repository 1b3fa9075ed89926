using System.Diagnostics;

namespace WelleTro;

/// <summary>
/// Opens the legal documents that the installed build ships beside the executable: the
/// third-party notices and the end user licence agreement.
/// </summary>
public static class LegalDocumentService
{
    public static void OpenThirdPartyNotices(IWin32Window? owner) => Open(owner, "THIRD-PARTY-NOTICES.txt", "third-party notices");

    public static void OpenEula(IWin32Window? owner) => Open(owner, "EULA.txt", "end user licence agreement");

    private static void Open(IWin32Window? owner, string fileName, string title)
    {
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        try
        {
            if (!File.Exists(path)) throw new FileNotFoundException($"The {title} ({fileName}) is not part of this installation.", path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, $"Could not open the {title}.\n\n{ex.Message}", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
