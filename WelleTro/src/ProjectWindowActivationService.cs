using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WelleTro;

/// <summary>
/// Finds the live WELTETEC window that already has a project open (its requested project counts
/// as open) and brings it to the front. Bringing another process's window forward is possible on
/// Windows only; elsewhere the window is found and left where it is.
/// </summary>
public static class ProjectWindowActivationService
{
    private const int SwRestore = 9;

    public static bool TryActivateExistingProject(string? projectPath, int excludedProcessId = 0)
    {
        if (string.IsNullOrWhiteSpace(projectPath))
            return false;
        var target = Path.GetFullPath(projectPath);
        var window = BridgeSharedState.ListLiveUiInstances().FirstOrDefault(x =>
            x.ProcessId != excludedProcessId &&
            string.Equals(string.IsNullOrWhiteSpace(x.RequestedProjectFile) ? x.ProjectFile : x.RequestedProjectFile, target, StringComparison.OrdinalIgnoreCase));
        if (window is null)
            return false;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var process = Process.GetProcessById(window.ProcessId);
                var handle = process.MainWindowHandle;
                if (handle != IntPtr.Zero)
                {
                    if (IsIconic(handle))
                        ShowWindow(handle, SwRestore);
                    SetForegroundWindow(handle);
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
        return true;
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);
}
