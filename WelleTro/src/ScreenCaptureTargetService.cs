/*
 * Lists capturable top-level windows and takes still previews through Win32 and DWM calls.
 * GetWindows walks every top-level window with EnumWindows, keeps those that TryGetWindowTarget
 * accepts and are not from this program's process name, and sorts them by title. The foreground
 * lookup first climbs to the root window, then applies the same test. A preview comes either from
 * the window drawing itself into a bitmap or from a copy of a screen rectangle; the caller
 * receives the new Bitmap and is responsible for disposing it.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace WelleTro;

/// <summary>
/// What to record: a monitor or region by its screen bounds, or a window by its handle.
/// </summary>
public sealed record ScreenCaptureSpec(
    string SourceId,
    string Title,
    FcCaptureKind Kind,
    Rectangle Bounds,
    IntPtr WindowHandle,
    int Fps,
    bool IncludeCursor,
    FcCaptureAudioMode AudioMode);

public sealed record ScreenCaptureCompleted(string OutputFile, string SourceId, string Title, bool HasAudio);

/// <summary>
/// A visible top-level window that can be captured; its handle identifies it while its title
/// changes.
/// </summary>
public sealed record WindowCaptureTarget(IntPtr Handle, string Title, string ProcessName, Rectangle Bounds)
{
    /// <summary>
    /// Display text for a target, for example "Notes — notepad (1280×720)".
    /// </summary>
    public override string ToString() =>
        $"{Title} — {ProcessName} ({Bounds.Width}×{Bounds.Height})";
}

/// <summary>
/// Finds the windows that screen capture can record and takes still previews of windows and
/// screen areas. Windows only: it asks the Win32 window manager.
/// </summary>
public static class ScreenCaptureTargetService
{
    /// <summary>
    /// Win32 values by name: GA_ROOT for GetAncestor, PW_RENDERFULLCONTENT for PrintWindow,
    /// GWL_EXSTYLE, WS_EX_TOOLWINDOW and DWMWA_CLOAKED.
    /// </summary>
    private const uint GaRoot = 2;
    private const uint PwRenderFullContent = 2;
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x00000080;
    private const int DwmwaCloaked = 14;

    public static IReadOnlyList<WindowCaptureTarget> GetWindows()
    {
        var targets = new List<WindowCaptureTarget>();
        EnumWindows((handle, _) =>
        {
            // The comparison uses the process name, so windows of any process sharing this
            // program's executable name are left out as well.
            if (TryGetWindowTarget(handle, out var target) && target.ProcessName != Process.GetCurrentProcess().ProcessName)
                targets.Add(target);
            return true;
        }, IntPtr.Zero);
        // Sorted by title in the current culture, ignoring case, for display.
        return targets.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// True for a visible, titled, uncloaked top-level window that is not a tool window.
    /// </summary>
    public static bool TryGetWindowTarget(IntPtr handle, out WindowCaptureTarget target)
    {
        target = null!;
        if (handle == IntPtr.Zero || !IsWindow(handle) || !IsWindowVisible(handle)) return false;
        // Tool windows, such as floating palettes, are excluded through the extended style bit.
        if ((GetWindowLongPtr(handle, GwlExStyle).ToInt64() & WsExToolWindow) != 0) return false;
        // DwmGetWindowAttribute returns an HRESULT; only a successful call that reports a cloaked
        // window rejects it, and a failed call counts as not cloaked.
        if (DwmGetWindowAttribute(handle, DwmwaCloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0) return false;
        var length = GetWindowTextLength(handle);
        // Windows with empty titles are excluded.
        if (length <= 0) return false;
        // One extra character for the terminating null, so GetWindowText can copy the whole title.
        var title = new StringBuilder(length + 1);
        GetWindowText(handle, title, title.Capacity);
        // A window with zero or negative width or height is rejected.
        if (!GetWindowRect(handle, out var rect) || rect.Right - rect.Left <= 0 || rect.Bottom - rect.Top <= 0) return false;
        GetWindowThreadProcessId(handle, out var processId);
        string processName;
        // The process can end between the handle query and this lookup; GetProcessById then throws
        // ArgumentException and the id is shown instead, e.g. "process 4312".
        try { processName = Process.GetProcessById((int)processId).ProcessName; }
        catch (ArgumentException) { processName = "process " + processId; }
        target = new WindowCaptureTarget(handle, title.ToString(), processName,
            Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom));
        return true;
    }

    public static bool TryGetForegroundWindowTarget(out WindowCaptureTarget target, bool excludeOwnProcess)
    {
        target = null!;
        // GA_ROOT maps a focused child control to its top-level window; a zero foreground handle
        // fails the test below.
        var handle = GetAncestor(GetForegroundWindow(), GaRoot);
        if (!TryGetWindowTarget(handle, out var found)) return false;
        GetWindowThreadProcessId(handle, out var processId);
        // Here the own process is matched by id, not by name as in GetWindows.
        if (excludeOwnProcess && processId == (uint)Environment.ProcessId) return false;
        target = found;
        return true;
    }

    /// <summary>
    /// Renders the window itself, so a covered window still previews its own content.
    /// </summary>
    public static Bitmap CaptureWindowBitmap(IntPtr handle)
    {
        if (!GetWindowRect(handle, out var rect) || rect.Right - rect.Left <= 0 || rect.Bottom - rect.Top <= 0)
            throw new InvalidOperationException("The window is no longer available.");
        // Sized to the full window rectangle, frame included.
        var bitmap = new Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top);
        using var graphics = Graphics.FromImage(bitmap);
        var hdc = graphics.GetHdc();
        // The device context must be released before the bitmap is used again; finally releases it
        // even if PrintWindow throws.
        try { PrintWindow(handle, hdc, PwRenderFullContent); }
        finally { graphics.ReleaseHdc(hdc); }
        return bitmap;
    }

    public static Bitmap CaptureScreenRectangle(Rectangle bounds)
    {
        // Bitmap rejects a zero size, so an empty rectangle yields a 1×1 image.
        var bitmap = new Bitmap(Math.Max(1, bounds.Width), Math.Max(1, bounds.Height));
        using var graphics = Graphics.FromImage(bitmap);
        // Copies whatever is visible at those screen coordinates, including windows lying on top.
        graphics.CopyFromScreen(bounds.Location, Point.Empty, bitmap.Size);
        return bitmap;
    }

    /// <summary>
    /// Laid out like the Win32 RECT structure: four ints in left, top, right, bottom order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    private delegate bool EnumWindowsProc(IntPtr handle, IntPtr parameter);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr handle);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr handle);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(IntPtr handle);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr handle, StringBuilder text, int maxCount);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr handle, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr GetWindowLongPtr(IntPtr handle, int index);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr handle, IntPtr hdc, uint flags);
    /// <summary>
    /// Returns an HRESULT in which 0 means success.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr handle, int attribute, out int value, int size);
}
