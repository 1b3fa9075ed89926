/*
 * Writes and checks per-user Windows registry entries that tie the project and revision
 * extensions, the Applications entry and three Explorer context-menu verbs to the resolved
 * executable path. Each Register method resolves that path first and throws if it is missing. It
 * then rewrites its keys and calls RefreshExplorerAssociations so Explorer notices the change.
 * Each Unregister method deletes only its own verb subtree. The Is...Registered probes test only
 * that a verb key exists, while the Is...Current probes also compare the stored command text with
 * the resolved path, so a moved install reads as registered but not current.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace WelleTro;

public static class FileAssociationService
{
    /// <summary>
    /// The two canonical ProgIds are what the extensions point to; the four ProgIds below them are
    /// written as aliases flagged NoOpenWith.
    /// </summary>
    private const string ProjectProgId = "IxvoTro.VideoStudio.Project";
    private const string RevisionProgId = "IxvoTro.VideoStudio.Revision";
    private const string InstallerLegacyProjectProgId = "WelleTro.Project";
    private const string InstallerLegacyRevisionProgId = "WelleTro.Revision";
    private const string LegacyProjectProgId = "WelleTro.fcproject";
    private const string LegacyRevisionProgId = "WelleTro.fcrevision";
    private const string ApplicationExeName = "WelleTro.exe";
    private const string RegisteredApplicationName = "WelleTro";
    /// <summary>
    /// This path is written as a key and also stored as the RegisteredApplications value, so the
    /// two must stay equal.
    /// </summary>
    private const string CapabilitiesPath = @"Software\Classes\WelleTro\Capabilities";
    private const string ExplorerVerbName = "IxvoTro.VideoStudio";
    private const string ExplorerThumbnailVerbName = "IxvoTro.VideoStudio.ThumbnailComposer";
    private const string ExplorerNormalizeNarrationVerbName = "IxvoTro.VideoStudio.NormalizeNarrationVolume";
    private const string WindowsHostExeName = "WelleTro.WindowsHost.exe";
    /// <summary>
    /// Passed to SHChangeNotify in RefreshExplorerAssociations, with both item pointers zero.
    /// </summary>
    private const uint SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0x00000000;
    /// <summary>
    /// Drives both the Open With history cleanup and the SupportedTypes list written by
    /// RegisterApplication.
    /// </summary>
    private static readonly string[] ManagedExtensions = ProjectFileTypes.ManagedExtensions;
    /// <summary>
    /// "video" is a perceived-type key under SystemFileAssociations rather than an extension; only
    /// the .mp4 entry is read back by the registered and current probes.
    /// </summary>
    private static readonly string[] VideoAssociationTargets =
    {
        "video", ".mp4", ".mkv", ".mov", ".m4v", ".avi", ".webm", ".wmv",
        ".mpg", ".mpeg", ".ts", ".mts", ".m2ts"
    };
    /// <summary>
    /// Only .png is read back by the thumbnail registered and current probes, so the other image
    /// types are written but never verified.
    /// </summary>
    private static readonly string[] ThumbnailImageAssociationTargets =
    {
        ".png", ".jpg", ".jpeg", ".bmp"
    };

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    /// <summary>
    /// Throws before touching the registry if no existing executable resolves; the returned counts
    /// are the values deleted by the two cleanup passes.
    /// </summary>
    public static FileAssociationRepairResult RegisterCurrentExecutable()
    {
        var exe = RequireExecutablePath();
        var removedOpenWithEntries = 0;
        // Cleanup runs before any writes, so stale WelleTro.exe history and cached display names
        // are gone before the fresh keys appear.
        foreach (var extension in ManagedExtensions)
            removedOpenWithEntries += CleanOpenWithHistory(extension);
        var removedMuiCacheEntries = CleanMuiCacheEntries();

        RegisterApplication(exe);
        // The .ft and .fc forms of each extension map to the same canonical ProgId.
        RegisterExtension(".ftproject", ProjectProgId, "WelleTro Project", exe);
        RegisterExtension(".fcproject", ProjectProgId, "WelleTro Project", exe);
        RegisterExtension(".ftrevision", RevisionProgId, "WelleTro Revision", exe);
        RegisterExtension(".fcrevision", RevisionProgId, "WelleTro Revision", exe);
        // Aliases are rewritten with the current exe so an old ProgId still opens the new install.
        RegisterLegacyAlias(InstallerLegacyProjectProgId, "WelleTro Project", exe);
        RegisterLegacyAlias(InstallerLegacyRevisionProgId, "WelleTro Revision", exe);
        RegisterLegacyAlias(LegacyProjectProgId, "WelleTro Project", exe);
        RegisterLegacyAlias(LegacyRevisionProgId, "WelleTro Revision", exe);
        // Each call drops the matching legacy ProgId from the extension's OpenWithProgids and adds
        // the canonical one.
        RegisterOpenWithProgId(".ftproject", ProjectProgId, LegacyProjectProgId);
        RegisterOpenWithProgId(".fcproject", ProjectProgId, LegacyProjectProgId);
        RegisterOpenWithProgId(".ftrevision", RevisionProgId, LegacyRevisionProgId);
        RegisterOpenWithProgId(".fcrevision", RevisionProgId, LegacyRevisionProgId);
        RefreshExplorerAssociations();
        return new FileAssociationRepairResult(removedOpenWithEntries, removedMuiCacheEntries);
    }

    /// <summary>
    /// Verifies that every WELTETEC file type and the shared Applications entry point
    /// use the same normalized executable path as the current process. Installer
    /// upgrades can preserve shell association state on Windows while replacing
    /// the executable path, so start/activation must not trust a cached verified
    /// version string. This check is bounded to the HKCU Classes command values
    /// already requested by WELTETEC; it never enumerates the user shell.
    /// </summary>
    public static bool IsCurrentExecutableRegistrationComplete()
    {
        // Uses ResolveExecutablePath rather than RequireExecutablePath, so an unresolvable or
        // missing path yields false instead of an exception.
        var exe = ResolveExecutablePath();
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            return false;

        // Stops at the first open command that is missing or lacks the path; SupportedTypes, icons
        // and OpenWithProgids are not examined.
        return IsApplicationCommandCurrent(exe) &&
               IsProgIdCommandCurrent(ProjectProgId, exe) &&
               IsProgIdCommandCurrent(RevisionProgId, exe) &&
               IsProgIdCommandCurrent(InstallerLegacyProjectProgId, exe) &&
               IsProgIdCommandCurrent(InstallerLegacyRevisionProgId, exe) &&
               IsProgIdCommandCurrent(LegacyProjectProgId, exe) &&
               IsProgIdCommandCurrent(LegacyRevisionProgId, exe);
    }

    private static bool IsApplicationCommandCurrent(string exe)
    {
        using var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Applications\WelleTro.exe\shell\open\command");
        var value = command?.GetValue(null) as string;
        // A substring match, so the quoted form "C:\App\WelleTro.exe" "%1" passes for exe
        // C:\App\WelleTro.exe. Case is ignored because Windows paths are case-insensitive.
        return value is not null && value.Contains(exe, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same case-insensitive substring rule as IsApplicationCommandCurrent.
    /// </summary>
    private static bool IsProgIdCommandCurrent(string progId, string exe)
    {
        using var command = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{progId}\shell\open\command");
        var value = command?.GetValue(null) as string;
        return value is not null && value.Contains(exe, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For every image extension, deletes and recreates the verb, so repeated calls leave one verb
    /// with fresh values. If a CreateSubKey returns null, the method throws mid-loop: earlier
    /// extensions stay registered and the Explorer refresh is skipped.
    /// </summary>
    public static void RegisterExplorerThumbnailComposerMenu()
    {
        var exe = RequireExecutablePath();
        foreach (var extensionTarget in ThumbnailImageAssociationTargets)
        {
            var shellPath = $@"Software\Classes\SystemFileAssociations\{extensionTarget}\shell";
            using var shell = Registry.CurrentUser.CreateSubKey(shellPath)
                               ?? throw new InvalidOperationException("Could not create the Explorer image shell registration key.");
            // Any delete error is swallowed; CreateSubKey below then reuses whatever remains.
            try { shell.DeleteSubKeyTree(ExplorerThumbnailVerbName, throwOnMissingSubKey: false); }
            catch { }
            using var verb = shell.CreateSubKey(ExplorerThumbnailVerbName)
                              ?? throw new InvalidOperationException("Could not create the Explorer Thumbnail Composer verb.");
            verb.SetValue("MUIVerb", "WELTETEC — Open in Thumbnail Composer");
            verb.SetValue("Icon", $"\"{exe}\",0");
            // With the Single model, Windows offers the verb only when exactly one item is
            // selected.
            verb.SetValue("MultiSelectModel", "Single");
            using var command = verb.CreateSubKey("command")
                               ?? throw new InvalidOperationException("Could not create the Explorer Thumbnail Composer command.");
            // The primary executable receives the selected file as "%1" after the
            // --thumbnail-composer-explorer flag.
            command.SetValue(null, $"\"{exe}\" --thumbnail-composer-explorer \"%1\"");
        }
        RefreshExplorerAssociations();
    }

    /// <summary>
    /// Opens existing keys only, so nothing is created for extensions never registered; a missing
    /// shell key gives null and its delete is skipped.
    /// </summary>
    public static void UnregisterExplorerThumbnailComposerMenu()
    {
        foreach (var extensionTarget in ThumbnailImageAssociationTargets)
        {
            var shellPath = $@"Software\Classes\SystemFileAssociations\{extensionTarget}\shell";
            using var shell = Registry.CurrentUser.OpenSubKey(shellPath, writable: true);
            try { shell?.DeleteSubKeyTree(ExplorerThumbnailVerbName, throwOnMissingSubKey: false); }
            catch { }
        }
        // Refresh runs even when nothing was removed.
        RefreshExplorerAssociations();
    }

    /// <summary>
    /// A partial registration missing only on the other image types still reports true here.
    /// </summary>
    public static bool IsExplorerThumbnailComposerMenuRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            $@"Software\Classes\SystemFileAssociations\.png\shell\{ExplorerThumbnailVerbName}");
        return key != null;
    }

    /// <summary>
    /// Needs the exact label, the resolved path and the flag in the command; unlike the AI Upscale
    /// probe, it does not require the exe file to exist.
    /// </summary>
    public static bool IsExplorerThumbnailComposerMenuCurrent()
    {
        var exe = ResolveExecutablePath();
        if (string.IsNullOrWhiteSpace(exe))
            return false;

        using var verb = Registry.CurrentUser.OpenSubKey(
            $@"Software\Classes\SystemFileAssociations\.png\shell\{ExplorerThumbnailVerbName}");
        if (!string.Equals(verb?.GetValue("MUIVerb") as string, "WELTETEC — Open in Thumbnail Composer", StringComparison.Ordinal))
            return false;

        using var command = verb?.OpenSubKey("command");
        var value = command?.GetValue(null) as string;
        return value is not null &&
               value.Contains(exe, StringComparison.OrdinalIgnoreCase) &&
               value.Contains("--thumbnail-composer-explorer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The label and icon use the primary exe, but the command launches the Windows host. The host
    /// path is resolved before any key is written, so a missing host throws FileNotFoundException
    /// with nothing registered.
    /// </summary>
    public static void RegisterExplorerAiUpscaleMenu()
    {
        var exe = RequireExecutablePath();
        var windowsHostExe = RequireWindowsHostExecutablePath(exe);
        foreach (var extensionTarget in VideoAssociationTargets)
        {
            var shellPath = $@"Software\Classes\SystemFileAssociations\{extensionTarget}\shell";
            using var shell = Registry.CurrentUser.CreateSubKey(shellPath)
                               ?? throw new InvalidOperationException("Could not create the Explorer shell registration key.");
            try { shell.DeleteSubKeyTree(ExplorerVerbName, throwOnMissingSubKey: false); }
            catch { /* no stale verb to remove is a normal clean-install condition */ }

            using var verb = shell.CreateSubKey(ExplorerVerbName)
                              ?? throw new InvalidOperationException("Could not create the Explorer AI Upscale verb.");
            verb.SetValue("MUIVerb", "WELTETEC — AI Upscale");
            verb.SetValue("Icon", $"\"{exe}\",0");
            verb.SetValue("MultiSelectModel", "Player");
            using var command = verb.CreateSubKey("command")
                               ?? throw new InvalidOperationException("Could not create the Explorer AI Upscale command.");
            // The quoted "%1" with no %* is exactly the shape IsExplorerAiUpscaleMenuCurrent
            // demands.
            command.SetValue(null, $"\"{windowsHostExe}\" --ai-upscale-explorer \"%1\"");
        }

        RefreshExplorerAssociations();
    }

    public static void UnregisterExplorerAiUpscaleMenu()
    {
        foreach (var extensionTarget in VideoAssociationTargets)
        {
            var shellPath = $@"Software\Classes\SystemFileAssociations\{extensionTarget}\shell";
            using var shell = Registry.CurrentUser.OpenSubKey(shellPath, writable: true);
            try { shell?.DeleteSubKeyTree(ExplorerVerbName, throwOnMissingSubKey: false); }
            catch { /* already absent */ }
        }
        RefreshExplorerAssociations();
    }

    public static bool IsExplorerAiUpscaleMenuRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            $@"Software\Classes\SystemFileAssociations\.mp4\shell\{ExplorerVerbName}");
        return key != null;
    }

    /// <summary>
    /// Verifies both the high-level verb and its exact command target. Explorer
    /// integration should repair itself at normal activation without requiring
    /// an elevated admin action. This check is bounded to the HKCU verb value and
    /// command value; it never enumerates the broader user shell.
    /// </summary>
    public static bool IsExplorerAiUpscaleMenuCurrent()
    {
        // Every failure here, including a missing host, becomes false, so a check at activation
        // never throws.
        var exe = ResolveExecutablePath();
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            return false;
        string windowsHostExe;
        try { windowsHostExe = RequireWindowsHostExecutablePath(exe); }
        catch { return false; }

        using var verb = Registry.CurrentUser.OpenSubKey(
            $@"Software\Classes\SystemFileAssociations\.mp4\shell\{ExplorerVerbName}");
        if (!string.Equals(verb?.GetValue("MUIVerb") as string, "WELTETEC — AI Upscale", StringComparison.Ordinal))
            return false;

        using var command = verb?.OpenSubKey("command");
        var value = command?.GetValue(null) as string;
        // Example: "C:\R\WindowsHost\WelleTro.WindowsHost.exe" --ai-upscale-explorer "%1" passes;
        // the same text with an added %*, or naming C:\R\WelleTro.exe instead of the host, fails.
        return value is not null &&
               value.Contains(windowsHostExe, StringComparison.OrdinalIgnoreCase) &&
               value.Contains("--ai-upscale-explorer", StringComparison.OrdinalIgnoreCase) &&
               value.Contains("\"%1\"", StringComparison.Ordinal) &&
               !value.Contains("%*", StringComparison.Ordinal);
    }

    /// <summary>
    /// Adds one explicit WAV right-click command for narration volume
    /// normalization. This writes only the current user's shell registration.
    /// </summary>
    public static void RegisterExplorerNarrationNormalizeMenu()
    {
        // Only the .wav association is touched, unlike the loops over the image and video
        // extension lists.
        var exe = RequireExecutablePath();
        using var shell = Registry.CurrentUser.CreateSubKey(
            $@"Software\Classes\SystemFileAssociations\.wav\shell")
            ?? throw new InvalidOperationException("Could not create the Explorer WAV shell registration key.");
        try { shell.DeleteSubKeyTree(ExplorerNormalizeNarrationVerbName, throwOnMissingSubKey: false); }
        catch { /* clean install */ }
        using var verb = shell.CreateSubKey(ExplorerNormalizeNarrationVerbName)
            ?? throw new InvalidOperationException("Could not create the Explorer narration-volume verb.");
        verb.SetValue("MUIVerb", "WELTETEC — Normalize Narration Volume");
        verb.SetValue("Icon", $"\"{exe}\",0");
        verb.SetValue("MultiSelectModel", "Player");
        using var command = verb.CreateSubKey("command")
            ?? throw new InvalidOperationException("Could not create the Explorer narration-volume command.");
        // This command targets the primary exe, not the Windows host, and passes "%1" followed by
        // %*.
        command.SetValue(null, $"\"{exe}\" --normalize-narration-explorer \"%1\" %*");
        RefreshExplorerAssociations();
    }

    /// <summary>
    /// Removes exactly the verb owned by WELTETEC. Other WAV shell verbs are untouched.
    /// </summary>
    public static void UnregisterExplorerNarrationNormalizeMenu()
    {
        // Opens without creating, so a missing .wav shell key leaves nothing to delete.
        using var shell = Registry.CurrentUser.OpenSubKey(
            $@"Software\Classes\SystemFileAssociations\.wav\shell", writable: true);
        try { shell?.DeleteSubKeyTree(ExplorerNormalizeNarrationVerbName, throwOnMissingSubKey: false); }
        catch { /* already absent */ }
        RefreshExplorerAssociations();
    }

    public static bool IsExplorerNarrationNormalizeMenuRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            $@"Software\Classes\SystemFileAssociations\.wav\shell\{ExplorerNormalizeNarrationVerbName}");
        return key != null;
    }

    /// <summary>
    /// Verifies the exact Explorer verb and supplied-target command.
    /// </summary>
    public static bool IsExplorerNarrationNormalizeMenuCurrent()
    {
        // Checks the label, the resolved path and the flag; the "%1" and %* layout of the command
        // is not inspected.
        var exe = ResolveExecutablePath();
        if (string.IsNullOrWhiteSpace(exe)) return false;
        using var verb = Registry.CurrentUser.OpenSubKey(
            $@"Software\Classes\SystemFileAssociations\.wav\shell\{ExplorerNormalizeNarrationVerbName}");
        if (!string.Equals(verb?.GetValue("MUIVerb") as string,
            "WELTETEC — Normalize Narration Volume", StringComparison.Ordinal)) return false;
        using var command = verb?.OpenSubKey("command");
        var value = command?.GetValue(null) as string;
        return value is not null &&
               value.Contains(exe, StringComparison.OrdinalIgnoreCase) &&
               value.Contains("--normalize-narration-explorer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads only the canonical ProgId's open command, not the extension key's default value.
    /// </summary>
    public static bool IsRegisteredToCurrentExecutable(string extension)
    {
        var exe = ResolveExecutablePath();
        if (string.IsNullOrWhiteSpace(exe)) return false;
        // Prefixing "x" turns the bare extension into a file name ProjectFileTypes.IsRevisionPath
        // can classify; any extension it does not call a revision falls to the project ProgId.
        var progId = ProjectFileTypes.IsRevisionPath("x" + extension)
            ? RevisionProgId
            : ProjectProgId;
        using var command = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{progId}\shell\open\command");
        var value = command?.GetValue(null) as string;
        return value is not null && value.Contains(exe, StringComparison.OrdinalIgnoreCase);
    }

    private static string RequireWindowsHostExecutablePath(string primaryExe)
    {
        // When the resolved primary executable already is the host and exists, it is used
        // directly.
        if (string.Equals(Path.GetFileName(primaryExe), WindowsHostExeName, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(primaryExe))
        {
            return Path.GetFullPath(primaryExe);
        }

        // Example: C:\R\WelleTro.exe gives root C:\R and host
        // C:\R\WindowsHost\WelleTro.WindowsHost.exe.
        var root = Path.GetDirectoryName(primaryExe);
        // Empty or null when primaryExe is a drive root or has no directory part.
        if (string.IsNullOrWhiteSpace(root))
            throw new InvalidOperationException("Could not determine the WELTETEC release directory for Explorer integration.");

        // Expected layout: <release dir>\WindowsHost\WelleTro.WindowsHost.exe next to the primary
        // executable.
        var windowsHostExe = Path.Combine(root, "WindowsHost", WindowsHostExeName);
        if (!File.Exists(windowsHostExe))
        {
            throw new FileNotFoundException(
                "The WELTETEC Windows media host is missing. Run BUILD_RELEASE.cmd again before installing Explorer AI Upscale integration.",
                windowsHostExe);
        }

        return Path.GetFullPath(windowsHostExe);
    }

    /// <summary>
    /// Turns ResolveExecutablePath's nullable result into an existing path or an
    /// InvalidOperationException; every Register method begins with it.
    /// </summary>
    private static string RequireExecutablePath()
    {
        var exe = ResolveExecutablePath();
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            throw new InvalidOperationException("Could not determine the current Video Studio executable path.");
        return exe;
    }

    /// <summary>
    /// Shell file-association commands open through the launcher identified
    /// by WELTETEC_PRIMARY_EXE when it exists; otherwise the current process path
    /// is used.
    /// </summary>
    private static string? ResolveExecutablePath()
    {
        // A variable naming a file that does not exist falls through to the process path.
        var primaryExe = Environment.GetEnvironmentVariable("WELTETEC_PRIMARY_EXE");
        if (!string.IsNullOrWhiteSpace(primaryExe) && File.Exists(primaryExe))
            return Path.GetFullPath(primaryExe);
        // Returned without GetFullPath and may be null; callers test for blank values.
        return Environment.ProcessPath;
    }

    /// <summary>
    /// Writes three linked places: the Applications entry that Open With lists, the Capabilities
    /// key, and the RegisteredApplications value pointing at it.
    /// </summary>
    private static void RegisterApplication(string exe)
    {
        using (var application = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\" + ApplicationExeName)!)
        {
            application.SetValue("FriendlyAppName", RegisteredApplicationName);
            application.SetValue("ApplicationCompany", "IxvoTro");
            using (var icon = application.CreateSubKey("DefaultIcon")!)
                icon.SetValue(null, $"\"{exe}\",0");
            using (var command = application.CreateSubKey(@"shell\open\command")!)
                command.SetValue(null, $"\"{exe}\" \"%1\"");

            // Only the value names matter here; each is written with empty string data.
            using var supported = application.CreateSubKey("SupportedTypes")!;
            foreach (var extension in ManagedExtensions)
                supported.SetValue(extension, string.Empty);
        }

        using (var capabilities = Registry.CurrentUser.CreateSubKey(CapabilitiesPath)!)
        {
            capabilities.SetValue("ApplicationName", RegisteredApplicationName);
            capabilities.SetValue("ApplicationDescription", "Local video production and automation studio.");
            capabilities.SetValue("ApplicationIcon", $"\"{exe}\",0");
            using var associations = capabilities.CreateSubKey("FileAssociations")!;
            // Capabilities maps each extension to its canonical ProgId, mirroring
            // RegisterExtension.
            associations.SetValue(".ftproject", ProjectProgId);
            associations.SetValue(".fcproject", ProjectProgId);
            associations.SetValue(".ftrevision", RevisionProgId);
            associations.SetValue(".fcrevision", RevisionProgId);
        }
        using var registered = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications")!;
        // Windows locates the Capabilities key through this value, so it must equal
        // CapabilitiesPath.
        registered.SetValue(RegisteredApplicationName, CapabilitiesPath);
    }

    /// <summary>
    /// Points the extension's default value at the ProgId and overwrites that ProgId's label, icon
    /// and open command.
    /// </summary>
    private static void RegisterExtension(
        string extension,
        string progId,
        string friendlyName,
        string exe)
    {
        using (var extensionKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + extension)!)
        {
            extensionKey.SetValue(null, progId);
        }

        using (var typeKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId)!)
        {
            typeKey.SetValue(null, friendlyName);
            // FriendlyTypeName is the type-level fallback Windows can use when Explorer's
            // MUI cache is stale, truncated, or being rebuilt after a failed file launch.
            typeKey.SetValue("FriendlyTypeName", friendlyName);
            // RegisterLegacyAlias sets NoOpenWith; deleting it makes a ProgId that was once an
            // alias selectable in Open With again.
            typeKey.DeleteValue("NoOpenWith", throwOnMissingValue: false);
            using (var icon = typeKey.CreateSubKey("DefaultIcon")!)
                icon.SetValue(null, $"\"{exe}\",0");
            using var command = typeKey.CreateSubKey(@"shell\open\command")!;
            command.SetValue(null, $"\"{exe}\" \"%1\"");
        }
    }

    private static void RegisterLegacyAlias(string progId, string friendlyName, string exe)
    {
        // Keep older intermediate identifiers recognizable for already-open
        // sessions, but hide them from new Open With selections.
        using var typeKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId)!;
        typeKey.SetValue(null, friendlyName);
        // The value's presence is what matters, so empty string data is enough.
        typeKey.SetValue("NoOpenWith", string.Empty);
        using (var icon = typeKey.CreateSubKey("DefaultIcon")!)
            icon.SetValue(null, $"\"{exe}\",0");
        using var command = typeKey.CreateSubKey(@"shell\open\command")!;
        command.SetValue(null, $"\"{exe}\" \"%1\"");
    }

    /// <summary>
    /// OpenWithProgids is the durable extension-level preference list. Do not
    /// delete unrelated entries, which would erase another editor's registration.
    /// Remove only our retired intermediate identifier so a stale preference
    /// cannot outrank the current branded type.
    /// </summary>
    private static void RegisterOpenWithProgId(
        string extension,
        string canonicalProgId,
        string legacyProgId)
    {
        // Creates the list if absent.
        using var key = Registry.CurrentUser.CreateSubKey(
            $@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}\OpenWithProgids");
        // Deleting the legacy name before adding the canonical one makes repeated calls leave the
        // same state.
        key!.DeleteValue(legacyProgId, throwOnMissingValue: false);
        // Only the value name carries meaning, so the value is written with no data and
        // RegistryValueKind.None.
        key.SetValue(canonicalProgId, Array.Empty<byte>(), RegistryValueKind.None);
    }

    /// <summary>
    /// Remove only the value naming this executable for one extension. An entry
    /// for another application remains intact, and MRUList is updated only when
    /// WELTETEC owned the removed entry.
    /// </summary>
    private static int CleanOpenWithHistory(string extension)
    {
        // Opened without creating, so an extension with no Open With history returns 0.
        using var key = Registry.CurrentUser.OpenSubKey(
            $@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}\OpenWithList",
            writable: true);
        if (key is null)
            return 0;

        var application = ApplicationExeName;
        // MRUList holds ordering letters rather than an application name, so it is excluded from
        // matching.
        var entryNames = key.GetValueNames()
            .Where(name => !name.Equals("MRUList", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var removedLetters = new HashSet<char>();
        var removedCount = 0;

        foreach (var entryName in entryNames)
        {
            // Only entries whose data is exactly WelleTro.exe are removed. A full path or another
            // app's entry is left in place.
            if (!string.Equals(key.GetValue(entryName) as string, application, StringComparison.OrdinalIgnoreCase))
                continue;

            key.DeleteValue(entryName, throwOnMissingValue: false);
            // Single-letter names are the letters MRUList refers to; longer names are deleted
            // without touching MRUList.
            if (entryName.Length == 1)
                removedLetters.Add(entryName[0]);
            removedCount++;
        }

        if (removedLetters.Count > 0 && key.GetValue("MRUList") is string mruList)
        {
            // Example: with entry "a" removed, an MRUList of "cab" becomes "cb".
            var repaired = new string(mruList.Where(c => !removedLetters.Contains(c)).ToArray());
            key.SetValue("MRUList", repaired);
        }
        return removedCount;
    }

    /// <summary>
    /// Explorer's display-name cache is disposable and HKCU-only. Removing only
    /// entries whose value name references this executable deletes no other
    /// app's cache.
    /// </summary>
    private static int CleanMuiCacheEntries()
    {
        // Opened without creating, so a missing cache key returns 0.
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache",
            writable: true);
        if (key is null) return 0;

        var removedCount = 0;
        // GetValueNames returns a snapshot, so deleting inside the loop does not change the list
        // being walked.
        foreach (var name in key.GetValueNames())
        {
            // Matches WelleTro.exe anywhere in the value name, ignoring case, so every cached name
            // for any install path is removed.
            if (!name.Contains(ApplicationExeName, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                key.DeleteValue(name, throwOnMissingValue: false);
                // Counted whenever DeleteValue does not throw, including a value already gone.
                removedCount++;
            }
            catch { /* an entry that cannot be removed is left in place */ }
        }
        return removedCount;
    }

    /// <summary>
    /// Both steps swallow exceptions, so a failed refresh never fails or undoes a registration.
    /// </summary>
    private static void RefreshExplorerAssociations()
    {
        try { SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, 0, 0); }
        catch { /* notification is advisory; registry repair remains recorded */ }

        try
        {
            // Started without a window and not awaited; the returned Process is discarded.
            Process.Start(new ProcessStartInfo
            {
                FileName = "ie4uinit.exe",
                Arguments = "-show",
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch { /* broadcast refresh is advisory */ }
    }
}
