/*
 * Builds a small example project and revision in memory, renders a README from the format
 * constants, packs all three as UTF-8 entries into a ZIP at the given path, and returns the full
 * path. The README and both examples come from the model types and constants the program reads, so
 * the file names, extensions and version numbers in the archive follow whatever those types
 * currently hold.
 */
using System.IO.Compression;
using System.Text;

namespace WelleTro;

/// <summary>
/// Exports the ChatGPT format handoff: a small ZIP that describes the current project and revision
/// formats with an example of each, written from this version's own model types, so a new
/// conversation can write files this version reads.
/// </summary>
public sealed class HandoffExportService
{
    public string Export(string zipPath)
    {
        // The path is made absolute and its folder is created first, so a relative path resolves
        // against the current directory.
        var output = Path.GetFullPath(zipPath);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // The example covers a title row, a video row with an overlay and one music section, so
        // the serialised JSON shows each kind with its property names.
        var project = new FcProject
        {
            ProjectName = "Example",
            Narration = "Assets/Narration/final_narration.wav",
            Subtitles = "Assets/Narration/final_narration.srt",
            Sources = { new FcSource { Id = "src_01", Title = "Official trailer", Url = "https://example.com/trailer", LocalFile = "Sources/src_01.mp4", Credit = "Studio" } },
            Timeline =
            {
                new FcTimelineItem { Id = "seg_001", Name = "Opening", Type = "title", Duration = 3, Text = "The story so far" },
                new FcTimelineItem
                {
                    Id = "seg_002", Name = "Trailer shot", SourceId = "src_01", TimelineStart = 3, SourceStart = 42.5, Duration = 6,
                    Overlay = new FcOverlay { Text = "Announced today", Style = "bold-overhang", Position = "center_left", DurationSeconds = 4 }
                },
            },
            MusicSections = { new FcMusicSection { Id = "bgm_01", Asset = "Assets/music.mp3", TimelineStart = 0, Duration = 9, FadeIn = 1, FadeOut = 2 } }
        };
        // The revision shows one update, one insert and one remove against the example ids, plus
        // one narration pause edit.
        var revision = new FcRevision
        {
            ProjectName = project.ProjectName,
            FormatVersion = WeltetecFormat.RevisionFormatVersion,
            Operations =
            {
                new FcRevisionOperation { SegmentId = "seg_002", Action = "update", Patch = new FcTimelinePatch { SourceStart = 44, Duration = 5 } },
                new FcRevisionOperation { SegmentId = "seg_002", Action = "insert", Item = new FcTimelineItem { Id = "seg_003", Type = "black", TimelineStart = 8, Duration = 1 } },
                new FcRevisionOperation { SegmentId = "seg_001", Action = "remove" },
            },
            NarrationOperations = { new FcNarrationRevisionOperation { Edit = new FcNarrationEdit { Type = "insert_pause", StartSeconds = 3, Duration = 1 } } }
        };
        // The raw string drops indentation up to its closing quotes, and the interpolations pull
        // extensions, versions and text treatment styles from code.
        var readme = $"""
            # {WeltetecFormat.ProductName} {WeltetecFormat.Version} — AI handoff (project format {WeltetecFormat.ProjectFormatVersion}, revision format {WeltetecFormat.RevisionFormatVersion})

            Projects are JSON files with the extension {ProjectFileTypes.ProjectExtension} (legacy {ProjectFileTypes.LegacyProjectExtension}); see example_project{ProjectFileTypes.ProjectExtension}.
            Paths are relative to the project folder. Timeline items are video | image | title | black; a video item plays
            duration x speed seconds of its source from source_start, placed at timeline_start. Fit is contain | cover | crop,
            source_audio_mode project | on | off, music_mode auto | normal | duck | mute. Overlay style "legacy" is the classic
            text box; the text treatments are {string.Join(", ", TextTreatmentRenderer.Styles.Select(x => x.Key))}.

            Revisions ({ProjectFileTypes.RevisionExtension}) change a project in place with a safety backup; see example_revision{ProjectFileTypes.RevisionExtension}.
            operations: update (patch), insert (item, after segment_id), replace (item) and remove.
            narration_operations: add (edit: insert_pause | remove_range | speed_range | replace_range), remove_last, clear;
            with ripple (the default) later segments move by the time the edit adds or removes.
            """;
        // The archive is written under a .partial name and moved over the target only after it is
        // closed, so the target never holds a half-written ZIP.
        var temp = output + ".partial";
        using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
        {
            Add(zip, "README.md", readme);
            Add(zip, "example_project" + ProjectFileTypes.ProjectExtension, System.Text.Json.JsonSerializer.Serialize(project, FcJson.Options));
            Add(zip, "example_revision" + ProjectFileTypes.RevisionExtension, System.Text.Json.JsonSerializer.Serialize(revision, FcJson.Options));
        }
        File.Move(temp, output, overwrite: true);
        return output;
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        // Each entry is written as UTF-8 without a byte order mark, and disposing the writer
        // closes the entry stream.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }
}
