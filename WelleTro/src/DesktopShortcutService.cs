/*
 * Creates or replaces a desktop .lnk that points at the resolved main executable, using late-bound
 * Windows Script Host COM calls, and then prompts the shell to redraw it. CreateOrReplace resolves
 * and checks the target and deletes any existing shortcut. It then caches an icon file, sets the
 * shortcut's properties by reflection through Set, saves, and releases the COM objects. Last, it
 * calls RefreshExplorerShortcutIcon, whose failures are swallowed. On any platform other than
 * Windows it throws before touching a file.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WelleTro;

/// <summary>
/// Puts a WelleTro.lnk on the current user's desktop that points at the main executable, and makes
/// the shell show it with the right icon.
/// </summary>
public static class DesktopShortcutService
{
    /// <summary>
    /// Event and flag values for SHChangeNotify; the path flag is used with the string overload,
    /// and the ID-list flag with the pointer overload, where both items are passed as null
    /// pointers.
    /// </summary>
    private const uint ShcneUpdateItem = 0x00002000;
    private const uint ShcneAssocChanged = 0x08000000;
    private const uint ShcnfIdList = 0x00000000;
    private const uint ShcnfPathW = 0x00000005;

    /// <summary>
    /// Unicode marshalling hands the path over as a wide string, which is what ShcnfPathW declares
    /// the item to be.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(
        uint wEventId,
        uint uFlags,
        string dwItem1,
        string? dwItem2);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(
        uint wEventId,
        uint uFlags,
        nint dwItem1,
        nint dwItem2);

    /// <summary>
    /// Returns the full path of the saved shortcut. An existing shortcut is deleted before the
    /// Script Host checks, so a later failure can leave no shortcut at all.
    /// </summary>
    public static string CreateOrReplace(string? primaryExecutable = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Desktop shortcut creation is available on Windows only.");
        }

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(desktop))
        {
            throw new InvalidOperationException(
                "Windows desktop folder could not be located.");
        }

        // The known-folder path can resolve even when the folder itself is absent; creating it
        // lets the later Save succeed.
        Directory.CreateDirectory(desktop);

        var targetExe = ResolvePrimaryExecutable(primaryExecutable);
        // Required because the last fallback in ResolvePrimaryExecutable returns the process path
        // without checking that it exists.
        if (!File.Exists(targetExe))
        {
            throw new FileNotFoundException(
                "The primary WelleTro executable could not be found.",
                targetExe);
        }

        var shortcutPath = Path.Combine(
            desktop,
            "WelleTro.lnk");

        // Removing the old file first means the shortcut is built from scratch and doesn't start
        // from the previous shortcut's settings.
        if (File.Exists(shortcutPath))
        {
            File.Delete(shortcutPath);
        }

        // Use the WELTETEC icon as an independent shortcut resource; the cached .ico
        // is refreshed whenever the shortcut is replaced.
        var iconPath = CacheVersionedShortcutIcon(targetExe);

        // Late binding through the ProgID avoids any compile-time interop reference, so every
        // member below is reached by name.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException(
                "Windows Script Host is unavailable, so the shortcut could not be created automatically.");

        object? shell = null;
        object? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(shellType)
                ?? throw new InvalidOperationException("Could not start Windows Script Host.");

            // CreateShortcut only builds an in-memory object; nothing is written to disk until
            // Save is invoked.
            var shortcutObject = shellType.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                binder: null,
                shell,
                [shortcutPath]) ?? throw new InvalidOperationException(
                    "Windows could not create the shortcut object.");

            var objectType = shortcutObject.GetType();
            shortcut = shortcutObject;

            Set(objectType, shortcutObject, "TargetPath", targetExe);
            // If the target has no directory part, the base directory is used without its trailing
            // separator, e.g. C:\App\ becomes C:\App.
            Set(
                objectType,
                shortcutObject,
                "WorkingDirectory",
                Path.GetDirectoryName(targetExe) ?? AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            Set(
                objectType,
                shortcutObject,
                "Description",
                "WelleTro");
            // ",0" selects the first icon in the file, which is the executable's first icon
            // resource when the icon cache falls back to the executable itself.
            Set(
                objectType,
                shortcutObject,
                "IconLocation",
                iconPath + ",0");

            objectType.InvokeMember(
                "Save",
                BindingFlags.InvokeMethod,
                binder: null,
                shortcutObject,
                []);
        }
        finally
        {
            // Either reference may still be null if creation threw part way through, so each is
            // checked before the reference count is released.
            if (shortcut is not null && Marshal.IsComObject(shortcut))
            {
                Marshal.FinalReleaseComObject(shortcut);
            }

            if (shell is not null && Marshal.IsComObject(shell))
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }

        // This runs outside the try and after the COM release, so a refresh problem cannot affect
        // the shortcut that was already saved.
        RefreshExplorerShortcutIcon(shortcutPath);

        return shortcutPath;
    }

    /// <summary>
    /// Returns an icon path for the shortcut: a packaged .ico copied to a fixed per-user file,
    /// otherwise the executable's associated icon saved there, otherwise the executable path
    /// itself.
    /// </summary>
    private static string CacheVersionedShortcutIcon(string targetExe)
    {
        var iconDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxvoTro",
            "VideoStudio",
            "Icons");
        Directory.CreateDirectory(iconDirectory);

        var iconPath = Path.Combine(
            iconDirectory,
            "WelleTro-1.0.14.ico");

        // Each candidate is made absolute and the first one that exists wins; with base directory
        // C:\App\bin\ the third candidate is C:\App\WelleTro.ico.
        var packaged = new[]
        {
            Path.Combine(Path.GetDirectoryName(targetExe) ?? AppContext.BaseDirectory, "WelleTro.ico"),
            Path.Combine(AppContext.BaseDirectory, "WelleTro.ico"),
            Path.Combine(AppContext.BaseDirectory, "..", "WelleTro.ico")
        }.Select(Path.GetFullPath).FirstOrDefault(File.Exists);

        if (packaged is not null)
        {
            // Overwriting means every replacement picks up the currently packaged icon.
            File.Copy(packaged, iconPath, overwrite: true);
            return iconPath;
        }

        using var icon = System.Drawing.Icon.ExtractAssociatedIcon(targetExe);
        if (icon is not null)
        {
            using var stream = File.Create(iconPath);
            icon.Save(stream);
            return iconPath;
        }

        // No .ico was written, so the caller points IconLocation at the executable instead.
        return targetExe;
    }

    /// <summary>
    /// Precedence is the explicit argument, then WELTETEC_PRIMARY_EXE, then the running executable.
    /// A candidate is used only if the file exists, otherwise the next one is tried.
    /// </summary>
    private static string ResolvePrimaryExecutable(string? primaryExecutable)
    {
        if (!string.IsNullOrWhiteSpace(primaryExecutable) && File.Exists(primaryExecutable))
        {
            return Path.GetFullPath(primaryExecutable);
        }

        var installerPrimary = Environment.GetEnvironmentVariable("WELTETEC_PRIMARY_EXE");
        if (!string.IsNullOrWhiteSpace(installerPrimary) && File.Exists(installerPrimary))
        {
            return Path.GetFullPath(installerPrimary);
        }

        // This last fallback isn't checked for existence; CreateOrReplace does that check.
        return Environment.ProcessPath!;
    }

    /// <summary>
    /// Best effort: it tells the shell that the item and file associations changed, then runs the
    /// system icon-cache helper if present.
    /// </summary>
    private static void RefreshExplorerShortcutIcon(string shortcutPath)
    {
        try
        {
            SHChangeNotify(ShcneUpdateItem, ShcnfPathW, shortcutPath, null);
            SHChangeNotify(
                ShcneAssocChanged,
                ShcnfIdList,
                nint.Zero,
                nint.Zero);

            var ie4uinit = Path.Combine(
                Environment.SystemDirectory,
                "ie4uinit.exe");
            if (File.Exists(ie4uinit))
            {
                var info = new ProcessStartInfo
                {
                    FileName = ie4uinit,
                    Arguments = "-show",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // Waits at most 1.5 seconds; if the helper is still running after that, it is left
                // running.
                using var process = Process.Start(info);
                process?.WaitForExit(1500);
            }
        }
        catch
        {
            // The .lnk was already created successfully. Shell's icon cache may
            // require a sign out/reboot, but this should not fail installation.
        }
    }

    /// <summary>
    /// Sets a named property on a COM object through late binding; a name the object lacks throws
    /// from InvokeMember.
    /// </summary>
    private static void Set(
        Type type,
        object target,
        string name,
        string value)
    {
        type.InvokeMember(
            name,
            BindingFlags.SetProperty,
            binder: null,
            target,
            [value]);
    }
}
