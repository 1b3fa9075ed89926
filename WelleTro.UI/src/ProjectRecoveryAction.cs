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

internal sealed record ProjectRecoveryChoice(ProjectRecoveryAction Action, string BackupPath);

/// <summary>
/// Finds and applies the project backups that saves and MCP edits keep in the workspace's
/// backups folder. No recovery action overwrites a project file without keeping a copy first.
/// </summary>
internal static class ProjectRecovery
{
    public static string BackupFolder(string projectPath)
        => Path.Combine(ProjectWorkspaceStorage.Ensure(Path.GetDirectoryName(Path.GetFullPath(projectPath))!), "backups");

    /// <summary>
    /// Project files in the backups folder whose names start with this project's file name, newest
    /// first.
    /// </summary>
    public static IReadOnlyList<FileInfo> FindBackups(string projectPath)
    {
        var folder = BackupFolder(projectPath);
        if (!Directory.Exists(folder)) return [];
        var stem = Path.GetFileNameWithoutExtension(projectPath);
        return ProjectFileTypes.EnumerateProjects(folder)
            .Where(x => Path.GetFileName(x).StartsWith(stem + "_", StringComparison.OrdinalIgnoreCase))
            .Select(x => new FileInfo(x))
            .OrderByDescending(x => x.LastWriteTimeUtc)
            .ToArray();
    }

    /// <summary>
    /// Copies the backup beside the project under a new name and returns that copy, so it can be
    /// opened while the project file itself stays untouched.
    /// </summary>
    public static string OpenSafely(string backupPath, string projectPath)
    {
        var full = Path.GetFullPath(projectPath);
        var copy = Path.Combine(Path.GetDirectoryName(full)!,
            $"{Path.GetFileNameWithoutExtension(full)}_RECOVERED_{DateTime.Now:yyyyMMdd_HHmmssfff}{ProjectFileTypes.BackupProjectExtension(full)}");
        File.Copy(backupPath, copy, overwrite: false);
        return copy;
    }

    /// <summary>
    /// Keeps the current project file as a backup of its own, then replaces it with the chosen
    /// backup. Returns the kept copy.
    /// </summary>
    public static string Restore(string backupPath, string projectPath)
    {
        var full = Path.GetFullPath(projectPath);
        var kept = Path.Combine(BackupFolder(full),
            $"{Path.GetFileNameWithoutExtension(full)}_BEFORE_RESTORE_{DateTime.Now:yyyyMMdd_HHmmssfff}{ProjectFileTypes.BackupProjectExtension(full)}");
        Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
        if (File.Exists(full)) File.Copy(full, kept, overwrite: false);
        File.Copy(backupPath, full, overwrite: true);
        return kept;
    }
}
