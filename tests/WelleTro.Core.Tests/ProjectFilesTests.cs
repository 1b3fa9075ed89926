/*
 * Exercises saving, opening and loading project documents against real files in throwaway temp
 * folders. TempFolder gives each test a unique directory and removes it on dispose. Recipe is a
 * semantic director recipe: ProjectSession must refuse it, while ProjectDocument loads and
 * converts it. The other tests pin format detection, error messages and the defaults filled in on
 * conversion.
 */
using WelleTro.Application;

namespace WelleTro.Core.Tests;

public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps parallel tests apart, and the directory exists as soon as the
    /// object does.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "welletro-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// An IOException during cleanup, such as a file still held open, is swallowed so it cannot
    /// replace the test's own result.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, recursive: true); } catch (IOException) { } }
}

public class ProjectFilesTests
{
    /// <summary>
    /// The camelCase keys schemaVersion, masterClock and timelineIn belong to the semantic recipe
    /// shape. s1 has explicit quality heights and s2 has none, which the conversion test relies on.
    /// </summary>
    private const string Recipe = """
        {
          "schemaVersion": "1.0",
          "name": "Recipe",
          "output": { "fps": 25 },
          "masterClock": { "asset": "voice" },
          "assets": [ { "id": "music", "role": "bed", "path": "music.mp3" }, { "id": "VOICE", "path": "narration.wav" } ],
          "sources": [
            { "id": "s1", "url": "https://example.invalid/a", "quality": { "minimumHeight": 720, "preferredHeight": 2160 } },
            { "id": "s2", "url": "https://example.invalid/b", "label": "Second" }
          ],
          "timeline": [ { "id": "t1", "source": "s1", "timelineIn": "00:00:00.000", "timelineOut": "00:00:02.000" } ]
        }
        """;

    [Fact]
    public void NewProjectSavedWithoutExtensionReopensWithSourcesAndTimeline()
    {
        using var dir = new TempFolder();
        var session = new ProjectSession();
        session.NewProject("Intro");
        // A new project has no file path yet, so Save without a path throws.
        Assert.Throws<InvalidOperationException>(() => session.Save());

        // The reopened project reports 2, so the 7 set here does not survive the round trip.
        session.Project!.FormatVersion = 7;
        session.Project.Sources.Add(new FcSource { Id = "clip", Url = "https://example.invalid/clip", DerivedFromSourceId = "root", DerivedRangeStart = 4 });
        session.Project.Timeline.Add(new FcTimelineItem { Id = "v1", SourceId = "clip", TimelineStart = 1, Duration = 3, SourceStart = 2, Speed = 1.5, MusicMode = "duck" });
        session.Project.Timeline.Add(new FcTimelineItem { Id = "t1", Type = "title", Duration = 2, Text = "Hello" });
        // The path has no extension and its folder does not exist yet. Save appends .ftproject,
        // creates the nested folder, records the path and clears IsDirty.
        session.Save(System.IO.Path.Combine(dir.Path, "nested", "cut"));

        var expected = dir.File(System.IO.Path.Combine("nested", "cut.ftproject"));
        Assert.Equal(expected, session.FilePath);
        Assert.False(session.IsDirty);
        Assert.True(File.Exists(expected));

        var reopened = new ProjectSession();
        reopened.Open(expected);
        var project = reopened.Project!;
        Assert.Equal(2, project.FormatVersion);
        Assert.Equal("Intro", project.ProjectName);
        var source = Assert.Single(project.Sources);
        Assert.Equal(("clip", "root", 4.0), (source.Id, source.DerivedFromSourceId, source.DerivedRangeStart!.Value));
        Assert.Collection(project.Timeline,
            v => Assert.Equal(("v1", "clip", 1.0, 3.0, 2.0, 1.5, "duck"), (v.Id, v.SourceId, v.TimelineStart, v.Duration, v.SourceStart, v.Speed, v.MusicMode)),
            t => Assert.Equal(("title", "Hello"), (t.Type, t.Text)));
        Assert.False(reopened.IsDirty);
    }

    [Fact]
    public void OpenRefusesNonProjectFilesAndRecipesAndKeepsTheCurrentProject()
    {
        using var dir = new TempFolder();
        var session = new ProjectSession();
        session.NewProject();
        session.Save(dir.File("kept.ftproject"));

        File.WriteAllText(dir.File("recipe.json"), Recipe);
        File.WriteAllText(dir.File("recipe.ftproject"), Recipe);
        File.WriteAllText(dir.File("other.ftproject"), """{ "hello": 1 }""");
        // A .json file is refused outright, and a recipe under the project extension is refused
        // with a message naming semantic director recipes. Unknown JSON is reported as
        // unrecognised. After all three, the session still points at kept.ftproject and is not
        // dirty.
        Assert.Throws<InvalidOperationException>(() => session.Open(dir.File("recipe.json")));
        Assert.Contains("Semantic director recipes", Assert.Throws<InvalidOperationException>(() => session.Open(dir.File("recipe.ftproject"))).Message);
        Assert.Contains("Unrecognised", Assert.Throws<InvalidOperationException>(() => session.Open(dir.File("other.ftproject"))).Message);

        Assert.Equal(dir.File("kept.ftproject"), session.FilePath);
        Assert.False(session.IsDirty);
    }

    [Fact]
    public void SemanticRecipeLoadsAndConvertsToADownloadProject()
    {
        using var dir = new TempFolder();
        File.WriteAllText(dir.File("recipe.json"), Recipe);
        // Unlike ProjectSession, ProjectDocument accepts the recipe, reports it as
        // SemanticDirector and exposes no RenderProject.
        var document = ProjectDocument.Load(dir.File("recipe.json"));
        Assert.Equal(ProjectRecipeKind.SemanticDirector, document.Kind);
        Assert.Null(document.RenderProject);
        Assert.Equal("s1", document.SemanticProject.Timeline[0].Source);

        // Conversion takes fps from output and narration from the path of the asset that
        // masterClock names. "voice" finds id "VOICE", so the match ignores case. The title comes
        // from the label, else the id, and both heights fall back to 1080 when no quality is
        // given. The timeline is not carried over.
        var project = document.ToDownloadProject();
        Assert.Equal((2, "Recipe", 25, "narration.wav"), (project.FormatVersion, project.ProjectName, project.Fps, project.Narration));
        Assert.Collection(project.Sources,
            s => Assert.Equal(("s1", "s1", 2160, 720), (s.Id, s.Title, s.PreferredHeight, s.MinHeight)),
            s => Assert.Equal(("s2", "Second", "https://example.invalid/b", 1080, 1080), (s.Id, s.Title, s.Url, s.PreferredHeight, s.MinHeight)));
        Assert.Empty(project.Timeline);
    }

    /// <summary>
    /// A recipe with no timeline items is rejected. Render-ready items report their missing fields,
    /// with "#1" standing for an item without an id. format_version makes a document render-ready
    /// even when schemaVersion is also present, and plain JSON is unrecognised.
    /// </summary>
    [Theory]
    [InlineData("""{ "masterClock": { "asset": "v" }, "timeline": [] }""", "no timeline items")]
    [InlineData("""{ "format_version": 2, "timeline": [ { "timeline_start": 0, "duration": 1 } ] }""", "'#1' is not in render-ready format 2. Missing: source_id, source_start")]
    [InlineData("""{ "format_version": 2, "schemaVersion": "1", "timeline": [ { "id": "a", "type": "title", "duration": 1 } ] }""", "'a' is not in render-ready format 2. Missing: timeline_start.")]
    [InlineData("""{ "name": "plain json" }""", "Unrecognised")]
    public void LoadRejectsMalformedDocuments(string json, string message)
    {
        using var dir = new TempFolder();
        File.WriteAllText(dir.File("p.ftproject"), json);
        Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => ProjectDocument.Load(dir.File("p.ftproject"))).Message);
    }

    /// <summary>
    /// Fields absent from the file take defaults on conversion. A candidate's decision becomes
    /// rejected, an auto-match is unresolved and not human-approved, and a trail entry's outcome is
    /// empty. Times the file leaves out stay null.
    /// </summary>
    [Fact]
    public void RenderReadyDocumentReadsEditorialDiagnosticsWithTheirDefaults()
    {
        using var dir = new TempFolder();
        File.WriteAllText(dir.File("p.fcproject"), """
            { "format_version": 1, "timeline": [ { "id": "a", "timeline_start": 0, "duration": 2, "source_id": "s", "source_start": 5,
                "editorial_candidate_history": [ { "source_id": "s", "source_start": 5, "source_end": 7, "score": 0.4 } ],
                "editorial_auto_match": { "scene_inspected": true, "candidate_source_time": 5.5 } } ],
              "editorial_reasoning_trail": [ { "created_utc": "2024-01-02T03:04:05Z", "stage": "match", "local_time": 1.5 } ] }
            """);
        var document = ProjectDocument.Load(dir.File("p.fcproject"));
        Assert.Equal(ProjectRecipeKind.RenderReady, document.Kind);
        var project = document.ToDownloadProject();
        var item = Assert.Single(project.Timeline);
        var candidate = Assert.Single(item.EditorialCandidateHistory);
        Assert.Equal(("rejected", 7.0, 0.4), (candidate.Decision, candidate.SourceEnd, candidate.Score!.Value));
        var match = item.EditorialAutoMatch!;
        Assert.Equal(("unresolved", true, false, 5.5), (match.Status, match.SceneInspected, match.HumanApproved, match.CandidateSourceTime!.Value));
        Assert.Null(match.OriginalSourceTime);
        var trail = Assert.Single(project.EditorialReasoningTrail);
        Assert.Equal(("2024-01-02T03:04:05Z", "match", "", 1.5), (trail.CreatedUtc, trail.Stage, trail.Outcome, trail.LocalTime!.Value));
        Assert.Null(trail.TimelineTime);
    }
}
