/*
 * Finds and inspects the local media file behind a source record. FindExistingMedia tries the
 * recorded LocalFile in several ways, then falls back to a file in the sources folder named after
 * the source id. The path it returns can be passed to TryReadSidecarProbe and IsLocalOrigin, which
 * both read a neighbouring .info.json sidecar and return false instead of throwing on a bad one.
 * ToProjectRelativePath turns such a path into a forward-slash path relative to the workspace
 * root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace WelleTro;

public static class SourceLocalMediaResolver
{
    /// <summary>
    /// Video and image extensions, compared case-insensitively. Only the id-name fallback filters
    /// on them, so a file recorded in LocalFile is accepted whatever its extension.
    /// </summary>
    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".webm", ".mov", ".avi", ".m4v", ".wmv", ".mpg", ".mpeg",
        ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif"
    };

    /// <summary>
    /// Locate the user's local media for a source regardless of how it was recorded. Older SourceManager saved
    /// some downloads in the sources folder with the source id as the filename.
    /// </summary>
    public static string? FindExistingMedia(Workspace workspace, FcSource source)
    {
        if (!string.IsNullOrWhiteSpace(source.LocalFile))
        {
            // The workspace's own resolution is tried first; the extra attempts below apply only
            // to relative paths.
            var resolved = workspace.Resolve(source.LocalFile);
            if (File.Exists(resolved)) return Path.GetFullPath(resolved);

            if (!Path.IsPathRooted(source.LocalFile))
            {
                // Forward slashes are converted and leading separators trimmed, so "/clip.mp4" is
                // looked up inside the sources folder rather than treated as rooted.
                var bare = Path.Combine(workspace.SourcesDir, source.LocalFile.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
                if (File.Exists(bare)) return Path.GetFullPath(bare);
                // The last attempt drops any directories from the recorded path and looks for the
                // bare file name in the sources folder.
                var fileOnly = Path.Combine(workspace.SourcesDir, Path.GetFileName(source.LocalFile));
                if (File.Exists(fileOnly)) return Path.GetFullPath(fileOnly);
            }
        }

        if (string.IsNullOrWhiteSpace(source.Id) || !Directory.Exists(workspace.SourcesDir)) return null;
        // Only the top level is scanned. When several extensions share the id, the first match in
        // enumeration order wins.
        foreach (var file in Directory.EnumerateFiles(workspace.SourcesDir, "*", SearchOption.TopDirectoryOnly))
        {
            if (!string.Equals(Path.GetFileNameWithoutExtension(file), source.Id, StringComparison.OrdinalIgnoreCase)) continue;
            if (MediaExtensions.Contains(Path.GetExtension(file))) return Path.GetFullPath(file);
        }
        return null;
    }

    public static bool TryReadSidecarProbe(string mediaPath, out ProbeInfo probe)
    {
        probe = new ProbeInfo();
        try
        {
            // Only the last extension is replaced, so "clip.mp4" maps to "clip.info.json".
            var sidecar = Path.ChangeExtension(mediaPath, ".info.json");
            if (!File.Exists(sidecar)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(sidecar));
            var root = doc.RootElement;
            // Width and height count only when stored as JSON integers; anything else leaves 0.
            int width = root.TryGetProperty("width", out var widthElement) && widthElement.TryGetInt32(out var w) ? w : 0;
            int height = root.TryGetProperty("height", out var heightElement) && heightElement.TryGetInt32(out var h) ? h : 0;
            double duration = 0;
            if (root.TryGetProperty("duration", out var durationElement))
            {
                // Duration, and fps below, may be a JSON number or a numeric string parsed with
                // the invariant culture; a failed parse leaves 0.
                if (durationElement.ValueKind == JsonValueKind.Number) durationElement.TryGetDouble(out duration);
                else if (durationElement.ValueKind == JsonValueKind.String) double.TryParse(durationElement.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out duration);
            }
            double fps = 0;
            if (root.TryGetProperty("fps", out var fpsElement))
            {
                if (fpsElement.ValueKind == JsonValueKind.Number) fpsElement.TryGetDouble(out fps);
                else if (fpsElement.ValueKind == JsonValueKind.String) double.TryParse(fpsElement.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out fps);
            }
            // A sidecar with only fps, or with nothing usable, counts as no probe, and probe stays
            // at its default.
            if (width <= 0 && height <= 0 && duration <= 0) return false;
            probe = new ProbeInfo { Width = width, Height = height, DurationSeconds = duration, Fps = fps };
            return true;
        }
        catch { return false; }
    }

    public static string ToProjectRelativePath(Workspace workspace, string fullPath)
    {
        // Backslashes become forward slashes so stored paths look the same on every OS. A path on
        // another drive comes back absolute from GetRelativePath.
        return Path.GetRelativePath(workspace.Root, Path.GetFullPath(fullPath)).Replace('\\', '/');
    }

    public static bool IsLocalOrigin(FcSource source, string? mediaPath = null)
    {
        // A recorded local file, or no URL at all, counts as local without reading anything.
        if (!string.IsNullOrWhiteSpace(source.LocalFile) || string.IsNullOrWhiteSpace(source.Url)) return true;
        if (!string.IsNullOrWhiteSpace(mediaPath))
        {
            try
            {
                var sidecar = Path.ChangeExtension(mediaPath, ".info.json");
                if (File.Exists(sidecar))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(sidecar));
                    if (doc.RootElement.TryGetProperty("extractor", out var extractor))
                    {
                        var value = extractor.GetString();
                        // The sidecar's extractor field must start with "local" in any letter
                        // case. A non-string value makes GetString throw, and the empty catch
                        // turns that into false.
                        if (!string.IsNullOrWhiteSpace(value) && value.StartsWith("local", StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch { }
        }
        return false;
    }
}
