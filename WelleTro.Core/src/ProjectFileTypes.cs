/*
 * Sets the rules for project and revision file names, where each kind has a current extension and
 * a legacy one, and both are matched without regard to case. The path checks, the folder
 * enumeration and the file dialog filter strings all draw on these arrays. The normalizers turn a
 * name the user typed into a bare file name. They reject any directory part, add the current
 * extension when none is given, keep a legacy extension the user typed, and pass the stem through
 * SafeFileName. New files get the current extension through the Preferred helpers, while backups
 * keep whichever extension the project already uses.
 */
using System.Text.Json;

namespace WelleTro;

public static class ProjectFileTypes
{
    public const string ProjectExtension = ".ftproject";
    public const string LegacyProjectExtension = ".fcproject";
    public const string RevisionExtension = ".ftrevision";
    public const string LegacyRevisionExtension = ".fcrevision";

    public static readonly string[] ProjectExtensions = [ProjectExtension, LegacyProjectExtension];
    public static readonly string[] RevisionExtensions = [RevisionExtension, LegacyRevisionExtension];
    public static readonly string[] ManagedExtensions = [ProjectExtension, LegacyProjectExtension, RevisionExtension, LegacyRevisionExtension];

    public const string ProjectOpenFilter = "IxvoTro projects (*.ftproject;*.fcproject)|*.ftproject;*.fcproject|WELTETEC projects (*.ftproject)|*.ftproject|Legacy projects (*.fcproject)|*.fcproject|JSON files (*.json)|*.json|All files (*.*)|*.*";
    public const string ProjectSaveFilter = "IxvoTro projects (*.ftproject)|*.ftproject|Legacy projects (*.fcproject)|*.fcproject|All files (*.*)|*.*";
    public const string RevisionOpenFilter = "IxvoTro revisions (*.ftrevision;*.fcrevision)|*.ftrevision;*.fcrevision|WELTETEC revisions (*.ftrevision)|*.ftrevision|Legacy revisions (*.fcrevision)|*.fcrevision|JSON files (*.json)|*.json|All files (*.*)|*.*";

    public static bool IsProjectPath(string path) => HasExtension(path, ProjectExtensions);
    public static bool IsRevisionPath(string path) => HasExtension(path, RevisionExtensions);

    public static IEnumerable<string> EnumerateProjects(string folder, SearchOption option = SearchOption.TopDirectoryOnly)
    {
        // Enumerates once per extension and merges the results, and Distinct drops any path that
        // was matched twice. A missing folder gives an empty sequence instead of throwing.
        return Directory.Exists(folder)
            ? ProjectExtensions.SelectMany(ext => Directory.EnumerateFiles(folder, "*" + ext, option)).Distinct(StringComparer.OrdinalIgnoreCase)
            : [];
    }

    public static string PreferredProjectFileName(string stem) => stem + ProjectExtension;
    public static string PreferredRevisionFileName(string stem) => stem + RevisionExtension;

    /// <summary>
    /// Validates a project name supplied by user input. It intentionally rejects paths and accepts only
    /// the two supported project extensions.
    /// </summary>
    public static string NormalizeProjectFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A project file name is required.");
        var fileName = Path.GetFileName(value);
        // Path.GetFileName strips any directory part, so a result that differs from the input
        // means a path was given; for example, "sub/a.ftproject" becomes "a.ftproject" and is
        // rejected.
        if (!string.Equals(fileName, value, StringComparison.Ordinal) || value.Contains(Path.DirectorySeparatorChar) || value.Contains(Path.AltDirectorySeparatorChar))
            throw new InvalidOperationException("Only a simple project file name is allowed; paths are not accepted.");
        var ext = Path.GetExtension(fileName);
        // Example: "Demo" gets ".ftproject", and "Demo.FCPROJECT" maps to the array entry
        // ".fcproject", so the returned extension comes out lower-case; "Demo.txt" throws.
        var normalizedExt = string.IsNullOrWhiteSpace(ext)
            ? ProjectExtension
            : ProjectExtensions.FirstOrDefault(x => ext.Equals(x, StringComparison.OrdinalIgnoreCase))
              ?? throw new InvalidOperationException("Project file name must end in .ftproject or legacy .fcproject.");
        // With no extension the whole name is the stem. A name such as "v1.2" has the extension
        // ".2", so it is rejected rather than given an extension.
        var stem = string.IsNullOrWhiteSpace(ext) ? fileName : Path.GetFileNameWithoutExtension(fileName);
        return SafeFileName(stem) + normalizedExt;
    }

    /// <summary>
    /// Applies the same rules as NormalizeProjectFileName, using the revision extensions and
    /// messages.
    /// </summary>
    public static string NormalizeRevisionFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A revision file name is required.");
        var fileName = Path.GetFileName(value);
        if (!string.Equals(fileName, value, StringComparison.Ordinal) || value.Contains(Path.DirectorySeparatorChar) || value.Contains(Path.AltDirectorySeparatorChar))
            throw new InvalidOperationException("Only a simple revision file name is allowed; paths are not accepted.");
        var ext = Path.GetExtension(fileName);
        var normalizedExt = string.IsNullOrWhiteSpace(ext)
            ? RevisionExtension
            : RevisionExtensions.FirstOrDefault(x => ext.Equals(x, StringComparison.OrdinalIgnoreCase))
              ?? throw new InvalidOperationException("Revision file name must end in .ftrevision or legacy .fcrevision.");
        var stem = string.IsNullOrWhiteSpace(ext) ? fileName : Path.GetFileNameWithoutExtension(fileName);
        return SafeFileName(stem) + normalizedExt;
    }

    /// <summary>Preserves an existing project's modern/legacy extension when writing project-private backups.</summary>
    public static string BackupProjectExtension(string projectFile) => IsProjectPath(projectFile) ? Path.GetExtension(projectFile) : ProjectExtension;

    private static string SafeFileName(string text)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        // Each character that is invalid on the current platform becomes an underscore, and the
        // result is trimmed. A blank result becomes "file", and anything longer than 90 characters
        // is cut to its first 90.
        var safe = new string(text.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "file" : (safe.Length <= 90 ? safe : safe[..90]);
    }

    private static bool HasExtension(string path, IEnumerable<string> extensions)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // A blank path is never a match, and the comparison ignores case, so "X.FTPROJECT" counts
        // as a project.
        var ext = Path.GetExtension(path);
        return extensions.Any(x => ext.Equals(x, StringComparison.OrdinalIgnoreCase));
    }
}
