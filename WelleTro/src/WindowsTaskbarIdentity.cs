using System.Runtime.InteropServices;

namespace WelleTro;

/// <summary>
/// Gives the process its own Windows taskbar identity (AppUserModelID), so its windows group under
/// WelleTro rather than under the host that started it. Elsewhere the process is left as it is.
/// </summary>
public static class WindowsTaskbarIdentity
{
    private const string AppUserModelId = "WELTETEC.WelleTro";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    public static void Apply()
    {
        if (!OperatingSystem.IsWindows()) return;
        // The identity is cosmetic: a refused or missing shell call never stops the start.
        try { SetCurrentProcessExplicitAppUserModelID(AppUserModelId); }
        catch { }
    }
}
