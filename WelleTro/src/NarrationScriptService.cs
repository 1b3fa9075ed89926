/*
 * Finds, reads and writes a narration markdown script under a workspace's assets folder, and
 * creates the narration subfolders on demand. Load asks FindExistingPath for a readable file: the
 * canonical Narration/Chapters path first, then fixed candidate paths, then a scored search of the
 * Narration folder, then a recursive search of the assets folder. The result record tells whether
 * a file was found and whether it came from somewhere other than the canonical path.
 * EnsureCanonical uses that to copy a fallback script to the canonical path through SaveCanonical.
 * HasContent drops empty or whitespace-only files at each search step.
 */
using System.Text;

namespace WelleTro;

public sealed record NarrationScriptLoadResult(
    string CanonicalPath,
    string? LoadedFromPath,
    string Text)
{
    public bool Exists => !string.IsNullOrWhiteSpace(LoadedFromPath);
    /// <summary>
    /// Paths are compared case-insensitively, so a loaded path that differs from the canonical one
    /// only in letter case does not count as a fallback.
    /// </summary>
    public bool UsedFallback => Exists && !string.Equals(CanonicalPath, LoadedFromPath, StringComparison.OrdinalIgnoreCase);
}

public static class NarrationScriptService
{
    public static string CanonicalPath(Workspace ws) =>
        Path.Combine(ws.AssetsDir, "Narration", "Chapters", "narration_script.md");

    public static NarrationScriptLoadResult Load(Workspace ws)
    {
        var canonical = CanonicalPath(ws);
        var loaded = FindExistingPath(ws, canonical);
        // When no file is found, LoadedFromPath is null and the text is empty, so Exists is false.
        if (loaded == null)
            return new NarrationScriptLoadResult(canonical, null, "");

        return new NarrationScriptLoadResult(canonical, loaded, File.ReadAllText(loaded));
    }

    public static string SaveCanonical(Workspace ws, string text)
    {
        var canonical = CanonicalPath(ws);
        Directory.CreateDirectory(Path.GetDirectoryName(canonical)!);
        // The text goes to a temporary file named with the process id, which is then moved over
        // the canonical file with overwrite, so the script is replaced in one move rather than
        // written in place.
        var tmp = canonical + "." + Environment.ProcessId + ".tmp";
        // Null text is saved as an empty file, encoded as UTF-8 without a byte order mark.
        File.WriteAllText(tmp, text ?? "", new UTF8Encoding(false));
        File.Move(tmp, canonical, true);
        return canonical;
    }

    public static string EnsureCanonical(Workspace ws, Action<string>? log = null)
    {
        var load = Load(ws);
        if (!load.Exists)
            return load.CanonicalPath;
        // A script already loaded from the canonical path needs no copy. In the fallback case the
        // source file is copied and left where it was.
        if (!load.UsedFallback)
            return load.CanonicalPath;

        SaveCanonical(ws, load.Text);
        log?.Invoke("Narration Studio migrated script to canonical path: " + load.CanonicalPath);
        return load.CanonicalPath;
    }

    /// <summary>
    /// Each folder helper creates its directory before returning the path, so callers can write
    /// into it straight away.
    /// </summary>
    public static string NarrationFolder(Workspace ws)
    {
        var folder = Path.Combine(ws.AssetsDir, "Narration");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string ChaptersFolder(Workspace ws)
    {
        var folder = Path.Combine(NarrationFolder(ws), "Chapters");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string TakesFolder(Workspace ws)
    {
        var folder = Path.Combine(NarrationFolder(ws), "Takes");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string ChunkCacheFolder(Workspace ws)
    {
        var folder = Path.Combine(NarrationFolder(ws), "Cache", "ChatterboxChunks");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string PreviewFolder(Workspace ws)
    {
        var folder = Path.Combine(NarrationFolder(ws), "Preview");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string PreviewChaptersFolder(Workspace ws)
    {
        var folder = Path.Combine(PreviewFolder(ws), "Chapters");
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static string? FindExistingPath(Workspace ws, string canonical)
    {
        // A canonical file that exists but has no content is passed over, and is returned only if
        // every later search finds nothing.
        bool canonicalUnusable = File.Exists(canonical) && !HasContent(canonical);
        if (File.Exists(canonical) && !canonicalUnusable)
            return canonical;

        var candidates = new[]
        {
            Path.Combine(ws.AssetsDir, "Narration", "narration_script.md"),
            Path.Combine(ws.AssetsDir, "narration_script.md"),
            Path.Combine(ws.Root, "narration_script.md")
        };
        foreach (var candidate in candidates)
            if (File.Exists(candidate) && HasContent(candidate))
                return candidate;

        var narrationDir = Path.Combine(ws.AssetsDir, "Narration");
        if (Directory.Exists(narrationDir))
        {
            try
            {
                // Only top-level .md and .txt files that have content are considered. Errors while
                // listing files are swallowed, and the search moves on.
                var exact = Directory.EnumerateFiles(narrationDir, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(path =>
                        Path.GetExtension(path).Equals(".md", StringComparison.OrdinalIgnoreCase) ||
                        Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase))
                    .Where(HasContent)
                    .ToArray();
                if (exact.Length == 1)
                    return exact[0];
                if (exact.Length > 1)
                {
                    var projectStem = NormalizeName(Path.GetFileNameWithoutExtension(ws.ProjectFile));
                    var scored = exact
                        .Select(path => new { Path = path, Score = CandidateScore(path, projectStem) })
                        .OrderByDescending(x => x.Score)
                        .ThenByDescending(x => File.GetLastWriteTimeUtc(x.Path))
                        .ToArray();
                    // A file wins only if its score is above zero and strictly beats the next one.
                    // For example, with project file "My Book", "My_Book-script" scores 100 + 20 =
                    // 120 against 30 for "narration_notes". Ties fall through to the recursive
                    // search.
                    if (scored.Length > 0 && scored[0].Score > 0 &&
                        (scored.Length == 1 || scored[0].Score > scored[1].Score))
                        return scored[0].Path;
                }
            }
            catch { }
        }

        if (!Directory.Exists(ws.AssetsDir))
            return null;

        try
        {
            // The recursive search stops after eight matching files with content. When more than
            // one is found, the most recently written file is used.
            var matches = Directory.EnumerateFiles(ws.AssetsDir, "narration_script.md", SearchOption.AllDirectories)
                .Where(path => HasContent(path))
                .Take(8)
                .ToArray();
            if (matches.Length == 1) return matches[0];
            if (matches.Length > 1)
                return matches.OrderByDescending(File.GetLastWriteTimeUtc).First();
        }
        catch { }

        // If nothing else is found, an empty canonical file is still returned so that Load reports
        // it as existing.
        return canonicalUnusable ? canonical : null;
    }

    private static bool HasContent(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Checking the length first avoids reading empty files. Any read error counts as no
            // content.
            return info.Length > 0 && !string.IsNullOrWhiteSpace(File.ReadAllText(path));
        }
        catch
        {
            return false;
        }
    }

    private static int CandidateScore(string path, string projectStem)
    {
        var name = NormalizeName(Path.GetFileNameWithoutExtension(path));
        var score = 0;
        if (!string.IsNullOrWhiteSpace(projectStem) &&
            name.Contains(projectStem, StringComparison.OrdinalIgnoreCase))
            score += 100;
        // A name containing "narrationstudio" also contains "narration", so it gets both 40 and
        // 30.
        if (name.Contains("narrationstudio", StringComparison.OrdinalIgnoreCase))
            score += 40;
        if (name.Contains("narration", StringComparison.OrdinalIgnoreCase))
            score += 30;
        if (name.Contains("script", StringComparison.OrdinalIgnoreCase))
            score += 20;
        return score;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "My Book" becomes "mybook". Null becomes
    /// empty.
    /// </summary>
    private static string NormalizeName(string value) =>
        new string((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
