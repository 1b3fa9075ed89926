/*
 * Finds or creates the hidden workspace folder under a project root, moving a legacy-named
 * workspace into it on the way. Ensure resolves the root, migrates the legacy folder if one
 * exists, then creates the current folder, hides it on Windows and returns its full path.
 * Migration first tries a single directory rename. When the target already exists or the rename
 * fails, it merges file by file: new files are moved, byte-identical duplicates are discarded, and
 * differing files are set aside under a timestamped conflicts folder inside the workspace.
 */
namespace WelleTro;

public static class ProjectWorkspaceStorage
{
    public const string FolderName = ".weltetec";
    public const string LegacyFolderName = ".fcvs";

    public static string Ensure(string projectRoot)
    {
        if (string.IsNullOrWhiteSpace(projectRoot)) throw new ArgumentException("A project root is required.", nameof(projectRoot));
        var root = Path.GetFullPath(projectRoot);
        var current = Path.Combine(root, FolderName);
        var legacy = Path.Combine(root, LegacyFolderName);
        // Migration has to run before CreateDirectory, because once the current folder exists the
        // cheap rename is skipped in favour of the file-by-file merge.
        if (Directory.Exists(legacy)) MigrateLegacyWorkspace(legacy, current);
        Directory.CreateDirectory(current);
        TryHideOnWindows(current);
        return current;
    }

    private static void MigrateLegacyWorkspace(string legacy, string current)
    {
        if (!Directory.Exists(current))
        {
            try
            {
                Directory.Move(legacy, current);
                TryHideOnWindows(current);
                return;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        Directory.CreateDirectory(current);
        string? conflictsRoot = null;
        // ToArray takes a snapshot of the listing before files start moving out of the tree.
        foreach (var file in Directory.EnumerateFiles(legacy, "*", SearchOption.AllDirectories).ToArray())
        {
            var relative = Path.GetRelativePath(legacy, file);
            var destination = Path.Combine(current, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            if (!File.Exists(destination))
            {
                MoveOrCopy(file, destination);
                continue;
            }
            if (FilesEquivalent(file, destination)) { TryDeleteFile(file); continue; }
            // The conflicts folder is named once per run from local time in yyyyMMdd_HHmmss form,
            // so every conflict found in one migration lands in the same folder.
            conflictsRoot ??= Path.Combine(current, "migration-conflicts-" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            var conflict = Path.Combine(conflictsRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(conflict)!);
            MoveOrCopy(file, MakeUniquePath(conflict));
        }
        // This is best effort: if the delete fails, the legacy folder stays behind and the failure
        // is not reported.
        try { Directory.Delete(legacy, recursive: true); } catch { }
        TryHideOnWindows(current);
    }

    private static bool FilesEquivalent(string left, string right)
    {
        try
        {
            var a = new FileInfo(left);
            var b = new FileInfo(right);
            // Sizes are compared first, so files of different length are never read, and two empty
            // files count as equal without being opened.
            if (a.Length != b.Length) return false;
            if (a.Length == 0) return true;
            using var ls = File.OpenRead(left); using var rs = File.OpenRead(right);
            var lb = new byte[64 * 1024]; var rb = new byte[64 * 1024];
            while (true)
            {
                var ln = ls.Read(lb, 0, lb.Length); var rn = rs.Read(rb, 0, rb.Length);
                if (ln != rn) return false;
                if (ln == 0) return true;
                if (!lb.AsSpan(0, ln).SequenceEqual(rb.AsSpan(0, rn))) return false;
            }
        }
        catch { return false; }
    }

    private static void MoveOrCopy(string source, string destination)
    {
        // If the move throws an IOException, the file is copied without overwriting and the source
        // is then deleted on a best-effort basis.
        try { File.Move(source, destination); }
        catch (IOException) { File.Copy(source, destination, overwrite: false); TryDeleteFile(source); }
    }

    private static string MakeUniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!; var stem = Path.GetFileNameWithoutExtension(path); var ext = Path.GetExtension(path);
        // Example: if "notes.txt" is taken, the next tries are "notes_2.txt", then "notes_3.txt",
        // and the loop has no upper bound.
        for (int i = 2; ; i++) { var candidate = Path.Combine(dir, $"{stem}_{i}{ext}"); if (!File.Exists(candidate)) return candidate; }
    }

    private static void TryDeleteFile(string path) { try { File.Delete(path); } catch { } }

    private static void TryHideOnWindows(string directory)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var attrs = File.GetAttributes(directory);
            if ((attrs & FileAttributes.Hidden) == 0) File.SetAttributes(directory, attrs | FileAttributes.Hidden);
        }
        catch { }
    }
}
