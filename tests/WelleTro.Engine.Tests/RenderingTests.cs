/*
 * Tests the rendering services on real media files: NewProject writes a project folder with two
 * generated clips and returns its Workspace together with the in-memory FcProject, which each test
 * changes before calling a service. Outputs are checked with MediaProbeService and with ffmpeg
 * started by name: MeanVolume reads volumedetect's mean level, and Pixel saves one frame as a PNG
 * and samples a colour at fractional coordinates. Changes to the project stay in memory unless a
 * test saves them, and the services receive the project object directly. Coverage spans preflight,
 * builds at each quality, overlays, narration, music ducking, cached timeline reviews, AI
 * upscaling, revisions, shorts, new projects, handoff export, publishing packs, joins and review
 * clips.
 */
using System.Diagnostics;
using System.Drawing;

namespace WelleTro.Engine.Tests;

public class RenderingTests
{
    /// <summary>
    /// A single locator shared by every test, rooted at a fresh empty folder; the upscale test
    /// builds its own locator over the stubs folder.
    /// </summary>
    private static readonly ToolLocator Tools = new(TestEnvironment.NewFolder());

    /// <summary>A project folder with two 2 s clips (the second silent) and a 1 s + 1.5 s timeline.</summary>
    private static (Workspace Ws, FcProject Project) NewProject(string name = "Film")
    {
        // s1 plays a from 0.5 s for 1 s at timeline 0; s2 plays the silent clip b at 1 s for 1.5 s
        // with fit "contain", so the timeline ends at 2.5 s.
        var dir = TestEnvironment.NewFolder();
        Directory.CreateDirectory(Path.Combine(dir, "Sources"));
        TestEnvironment.MakeClip(Path.Combine(dir, "Sources", "a.mp4"), 2);
        TestEnvironment.MakeClip(Path.Combine(dir, "Sources", "b.mp4"), 2, audio: false);
        var project = new FcProject
        {
            ProjectName = name,
            Fps = 25,
            Sources =
            {
                new FcSource { Id = "a", LocalFile = "Sources/a.mp4", MinHeight = 0 },
                new FcSource { Id = "b", LocalFile = "Sources/b.mp4", MinHeight = 0 },
            },
            Timeline =
            {
                new FcTimelineItem { Id = "s1", SourceId = "a", SourceStart = 0.5, Duration = 1 },
                new FcTimelineItem { Id = "s2", SourceId = "b", TimelineStart = 1, Duration = 1.5, Fit = "contain" },
            }
        };
        var file = Path.Combine(dir, name + ".ftproject");
        FcJson.Save(file, project);
        return (new Workspace(file), project);
    }

    /// <summary>
    /// The log callback discards every message.
    /// </summary>
    private static RendererService Renderer(Workspace ws) => new(ws, Tools, _ => { });

    private static Task<ProbeInfo> Probe(string file) => new MediaProbeService(Tools, null).ProbeAsync(file);

    /// <summary>
    /// Placing -ss and -t before -i seeks within the input; only the first input's audio is
    /// analysed, and the null muxer writes nothing. The stderr line is cut after the 12 characters
    /// of "mean_volume:" and the "dB" is removed, so "mean_volume: -23.5 dB" gives -23.5. If no
    /// such line exists, First throws.
    /// </summary>
    private static double MeanVolume(string file, double start = 0, double seconds = 1000)
    {
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-hide_banner", "-ss", start.ToString(System.Globalization.CultureInfo.InvariantCulture), "-t", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                     "-i", file, "-map", "0:a", "-af", "volumedetect", "-f", "null", "-" }) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        var line = err.Split('\n').First(l => l.Contains("mean_volume:"));
        return double.Parse(line[(line.IndexOf("mean_volume:", StringComparison.Ordinal) + 12)..].Replace("dB", "").Trim(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The frame is saved in its own fresh folder, and the fractions are scaled to pixels: on
    /// 1280×720, x 0.05 and y 0.5 sample pixel (64, 360).
    /// </summary>
    private static Color Pixel(string video, double seconds, double x, double y)
    {
        var png = Path.Combine(TestEnvironment.NewFolder(), "frame.png");
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-ss", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", video, "-frames:v", "1", png }) info.ArgumentList.Add(a);
        using (var p = Process.Start(info)!) { p.StandardError.ReadToEnd(); p.WaitForExit(); }
        using var bitmap = new Bitmap(png);
        return bitmap.GetPixel((int)(bitmap.Width * x), (int)(bitmap.Height * y));
    }

    [Fact]
    public void Preflight_reports_a_missing_source_file_as_an_error_and_passes_a_complete_project()
    {
        var (ws, project) = NewProject();
        var renderer = Renderer(ws);
        Assert.DoesNotContain(renderer.Preflight(project, ws.LoadState(), exactQualityRequested: false), x => x.StartsWith("ERROR:"));

        // With b.mp4 deleted, s2 reports a missing file; s1 lengthened to 1.8 s from source start
        // 0.5 needs the source through 0.5 + 1.8 = 2.3 s, past the 2 s clip.
        File.Delete(Path.Combine(ws.Root, "Sources", "b.mp4"));
        project.Timeline[0].Duration = 1.8;
        var issues = renderer.Preflight(project, ws.LoadState(), exactQualityRequested: false);
        Assert.Contains(issues, x => x.StartsWith("ERROR:") && x.Contains("'s2'") && x.Contains("missing"));
        Assert.Contains(issues, x => x.StartsWith("ERROR:") && x.Contains("'s1'") && x.Contains("through 2.3s"));
    }

    /// <summary>
    /// Each quality has to produce its own frame size, including portrait 1080×1920 for the Shorts
    /// quality.
    /// </summary>
    [Theory]
    [InlineData(BuildQuality.Preview, 1280, 720)]
    [InlineData(BuildQuality.FullHD, 1920, 1080)]
    [InlineData(BuildQuality.ShortsFullHD, 1080, 1920)]
    public async Task Build_gives_the_quality_frame_with_the_timeline_duration_and_an_audio_track(BuildQuality quality, int width, int height)
    {
        var (ws, project) = NewProject();
        // Shortening s1 to 0.8 s leaves a gap from 0.8 to 1.0 before s2, while the end stays at 1
        // + 1.5 = 2.5 s, hence the 2.45–2.6 range.
        project.Timeline[0].Duration = 0.8;
        project.QualityRules.MinimumSourceHeight = 0; // the 240p test clips pass a final build's preflight
        var stages = new List<string>();
        var output = await Renderer(ws).BuildAsync(project, ws.LoadState(), quality, CancellationToken.None,
            progress: new SynchronousProgress<RenderBuildProgress>(p => stages.Add(p.Stage)));

        // Builds are written to the project's Output folder.
        Assert.Equal(ws.OutputDir, Path.GetDirectoryName(output));
        var info = await Probe(output);
        Assert.Equal((width, height), (info.Width, info.Height));
        Assert.InRange(info.DurationSeconds, 2.45, 2.6);
        // An audio track is expected even though s2's clip is silent, since s1's clip has audio.
        Assert.True(info.HasAudio);
        Assert.Contains("Complete", stages);
        // The 0.2 s gap between the items is black.
        var gap = Pixel(output, 0.9, 0.5, 0.5);
        Assert.True(gap.R < 20 && gap.G < 20 && gap.B < 20);
    }

    [Fact]
    public async Task Overlays_text_treatments_and_narration_change_the_rendered_picture_and_sound()
    {
        var (ws, project) = NewProject();
        // With both items set to "black", the baseline has a dark centre at 0.5 s and a mean
        // volume below −80 dB.
        project.Timeline[0].Type = project.Timeline[1].Type = "black";
        var renderer = Renderer(ws);
        var plain = await renderer.BuildAsync(project, ws.LoadState(), BuildQuality.Preview, CancellationToken.None);
        Assert.True(Pixel(plain, 0.5, 0.5, 0.5).R < 20);
        Assert.True(MeanVolume(plain) < -80);

        // s1's large centred overlay text without a box brightens the centre pixel at 0.5 s to R >
        // 200.
        project.Timeline[0].Overlay = new FcOverlay { Text = "█████", Position = "center", FontSize = 200, Box = false };
        // s2's overlay starts 0.5 s into the item, that is at timeline 1.5, so at 1.2 s the left
        // edge is still black and at 2.0 s it shows the gold panel.
        project.Timeline[1].Overlay = new FcOverlay { Text = "BIG NEWS", Style = "bold-overhang", Position = "center_left", Palette = "gold", StartSeconds = 0.5 };
        Directory.CreateDirectory(ws.AssetsDir);
        // The 1 s narration clip, resolved relative to the project, lifts the mean volume above
        // −40 dB.
        TestEnvironment.MakeClip(Path.Combine(ws.AssetsDir, "voice.mp4"), 1);
        project.Narration = "Assets/voice.mp4";
        var dressed = await renderer.BuildAsync(project, ws.LoadState(), BuildQuality.Preview, CancellationToken.None);
        Assert.True(Pixel(dressed, 0.5, 0.5, 0.5).R > 200);
        Assert.True(Pixel(dressed, 1.2, 0.05, 0.5).R < 20);
        var panel = Pixel(dressed, 2.0, 0.05, 0.5);
        Assert.True(panel.R > 200 && panel.G > 150 && panel.B < 80, panel.ToString());
        Assert.True(MeanVolume(dressed) > -40);
    }

    [Fact]
    public async Task Music_is_ducked_under_items_whose_source_audio_is_on_and_plays_normally_elsewhere()
    {
        var (ws, project) = NewProject();
        Directory.CreateDirectory(ws.AssetsDir);
        TestEnvironment.MakeClip(Path.Combine(ws.AssetsDir, "music.mp4"), 3);
        (project.Music, project.MusicVolume, project.MusicDuckVolume) = ("Assets/music.mp4", 0.5, 0.05);
        // s1 now plays the silent clip b with its source audio on, so from 0 to 1 s only ducked
        // music is heard; the windows measured are 0.2–0.8 s and 1.3–2.3 s.
        project.Timeline[0].SourceId = "b";
        project.Timeline[0].SourceAudioMode = "on";

        var output = await Renderer(ws).BuildAsync(project, ws.LoadState(), BuildQuality.Preview, CancellationToken.None);
        var ducked = MeanVolume(output, 0.2, 0.6);
        var normal = MeanVolume(output, 1.3, 1);
        Assert.InRange(normal - ducked, 17, 23);
    }

    [Fact]
    public async Task Timeline_review_reuses_an_unchanged_render_and_rerenders_a_changed_timeline()
    {
        var (ws, project) = NewProject();
        var renderer = Renderer(ws);
        // The first review renders both items and writes its output under the internal folder.
        var first = await renderer.BuildTimelineReviewAsync(project, ws.LoadState(), CancellationToken.None);
        Assert.False(first.ReusedAssembledReview);
        Assert.Equal(2, first.SegmentCount);
        Assert.StartsWith(ws.InternalDir, first.OutputFile);

        // The same project and state give back the same assembled file without rendering again.
        var again = await renderer.BuildTimelineReviewAsync(project, ws.LoadState(), CancellationToken.None);
        Assert.True(again.ReusedAssembledReview);
        Assert.Equal(first.OutputFile, again.OutputFile);

        // With s2 at 1 s the timeline is 1 + 1 = 2 s, and the review is rendered anew.
        project.Timeline[1].Duration = 1;
        var changed = await renderer.BuildTimelineReviewAsync(project, ws.LoadState(), CancellationToken.None);
        Assert.False(changed.ReusedAssembledReview);
        Assert.InRange((await Probe(changed.OutputFile)).DurationSeconds, 1.95, 2.1);

        // A segment that only moves keeps its cached render; the new gap is rendered.
        project.Timeline[1].TimelineStart = 1.5;
        // Moving s2 to 1.5 opens a 0.5 s gap after s1 ends at 1, giving three segments: s1 and s2
        // are each reported once as reused, and only the gap is new.
        var stages = new List<string>();
        var moved = await renderer.BuildTimelineReviewAsync(project, ws.LoadState(), CancellationToken.None, new SynchronousProgress<RenderBuildProgress>(p => stages.Add(p.Stage)));
        Assert.Equal(3, moved.SegmentCount);
        Assert.Equal(2, stages.Count(x => x == "Reusing cached segment"));
    }

    [Fact]
    public async Task Ai_upscale_through_the_stand_in_doubles_the_frame_and_records_its_recipe()
    {
        // Walks up the folders from the test output until one contains "stubs", the same search
        // RepoFile makes.
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs)!;
        var tools = new ToolLocator(Path.Combine(stubs, "stubs"));
        var dir = TestEnvironment.NewFolder();
        var input = TestEnvironment.MakeClip(Path.Combine(dir, "clip.mp4"), 1);
        var output = Path.Combine(dir, "clip.quality_ai.mp4");

        // DoubleSize doubles the 320×240 test clip to 640×480; Restart makes the run start over
        // instead of resuming.
        await new AiVideoUpscaleService(tools, _ => { }).UpscaleAsync(input, output, AiUpscaleProfile.AnimeSprite,
            AiVideoUpscaleTarget.DoubleSize, CancellationToken.None, null, AiUpscaleResumeMode.Restart, 0);

        var info = await Probe(output);
        Assert.Equal((640, 480), (info.Width, info.Height));
        Assert.True(info.HasAudio);
        Assert.InRange(info.DurationSeconds, 0.9, 1.1);
        // The recipe marker confirms this output, but once a few bytes are appended the same check
        // fails; DeleteMarker removes the *.ai-recipe.json file beside it.
        Assert.True(AiUpscaleOutputRecipeStore.IsVerifiedCurrent(output));
        File.AppendAllText(output, "changed");
        Assert.False(AiUpscaleOutputRecipeStore.IsVerifiedCurrent(output));
        AiUpscaleOutputRecipeStore.DeleteMarker(output);
        Assert.Empty(Directory.GetFiles(dir, "*.ai-recipe.json"));
    }

    [Fact]
    public void Revision_changes_the_project_in_place_and_leaves_a_backup()
    {
        var (ws, project) = NewProject();
        var original = File.ReadAllText(ws.ProjectFile);
        var revision = Path.Combine(ws.Root, "r.ftrevision");
        // s1 is patched to 0.5 s with an overlay, s3 (black, at 0.5 for 0.5 s) is inserted after
        // s1, s2 is removed, and a 2 s pause is inserted at 0.5.
        File.WriteAllText(revision, """
            { "format_version": 1, "operations": [
                { "segment_id": "s1", "patch": { "duration": 0.5, "overlay": { "text": "Hi" } } },
                { "segment_id": "s1", "action": "insert", "item": { "id": "s3", "type": "black", "timeline_start": 0.5, "duration": 0.5 } },
                { "segment_id": "s2", "action": "remove" } ],
              "narration_operations": [ { "action": "add", "edit": { "type": "insert_pause", "start_seconds": 0.5, "duration": 2 } } ] }
            """);

        Assert.Equal(ws.ProjectFile, new RevisionService().Apply(ws.ProjectFile, revision));

        var revised = ProjectDocument.Load(ws.ProjectFile).RenderProject;
        // The pause pushes s3 from 0.5 to 2.5 and is stored as the single narration edit, with a
        // timeline delta of 2.
        Assert.Equal(["s1", "s3"], revised.Timeline.Select(x => x.Id));
        Assert.Equal((0.5, "Hi"), (revised.Timeline[0].Duration, revised.Timeline[0].Overlay!.Text));
        Assert.Equal(2.5, revised.Timeline[1].TimelineStart);
        Assert.Equal(2, Assert.Single(revised.NarrationEdits).TimelineDeltaSeconds);
        // Exactly one backup named after the project exists, and it holds the file as it was
        // before the revision.
        var backup = Assert.Single(Directory.GetFiles(ws.BackupsDir, "Film_BEFORE_REVISION_*.ftproject"));
        Assert.Equal(original, File.ReadAllText(backup));

        // A patch for an unknown segment throws KeyNotFoundException, and the project file stays
        // identical to its state beforehand.
        File.WriteAllText(revision, """{ "operations": [ { "segment_id": "nope", "patch": { "duration": 1 } } ] }""");
        var before = File.ReadAllText(ws.ProjectFile);
        Assert.Throws<KeyNotFoundException>(() => new RevisionService().Apply(ws.ProjectFile, revision));
        Assert.Equal(before, File.ReadAllText(ws.ProjectFile));

        // Clearing a rippled removal moves back the segment it pulled before the edit point.
        File.WriteAllText(revision, """{ "narration_operations": [ { "action": "add", "edit": { "type": "remove_range", "start_seconds": 2.4, "duration": 0.5 } } ] }""");
        new RevisionService().Apply(ws.ProjectFile, revision);
        Assert.Equal(2.0, ProjectDocument.Load(ws.ProjectFile).RenderProject.Timeline[1].TimelineStart);
        // Clearing removes both narration edits: s3 goes from 2.0 to 2.0 + 0.5 (removal undone) −
        // 2 (pause undone) = 0.5.
        File.WriteAllText(revision, """{ "narration_operations": [ { "action": "clear" } ] }""");
        new RevisionService().Apply(ws.ProjectFile, revision);
        Assert.Equal(0.5, ProjectDocument.Load(ws.ProjectFile).RenderProject.Timeline[1].TimelineStart);
    }

    [Fact]
    public async Task Shorts_ranges_give_portrait_child_projects_with_their_range_of_timeline_narration_and_subtitles()
    {
        var (ws, project) = NewProject();
        Directory.CreateDirectory(ws.AssetsDir);
        // The narration is 2.5 s long, and the subtitles have cues at 0.2–0.9 and 1.3–2.0.
        TestEnvironment.MakeClip(Path.Combine(ws.AssetsDir, "voice.mp4"), 2.5);
        File.WriteAllText(Path.Combine(ws.AssetsDir, "voice.srt"), "1\n00:00:00,200 --> 00:00:00,900\nOne\n\n2\n00:00:01,300 --> 00:00:02,000\nTwo\n");
        project.Narration = "Assets/voice.mp4";
        project.Subtitles = "Assets/voice.srt";

        // The second range asks for 1.2 to 9 and is clamped to the timeline's end, 2.5.
        var shorts = await new ShortsProjectService(ws, Tools, _ => { }).CreateAsync(project,
            [new ShortProjectRange("First", 0.5, 1.5), new ShortProjectRange("Second", 1.2, 9)], CancellationToken.None);

        Assert.Equal([(0.5, 1.5), (1.2, 2.5)], shorts.Select(x => (x.StartSeconds, x.EndSeconds)));
        var first = ProjectDocument.Load(shorts[0].ProjectFile).RenderProject;
        Assert.Equal("shorts", first.OutputLayout);
        // At the 0.5 cut, s1 keeps 0.5 s from source 0.5 + 0.5 = 1.0, and s2 follows at 0.5 for
        // 0.5 s from source 0.
        Assert.Equal([(0.0, 0.5, 1.0, "s1"), (0.5, 0.5, 0.0, "s2")], first.Timeline.Select(x => (x.TimelineStart, x.Duration, x.SourceStart, x.Id)));
        var second = ProjectDocument.Load(shorts[1].ProjectFile).RenderProject;
        // The second short runs from 1.2 to 2.5, so its items add up to 1.3 s.
        Assert.Equal(1.3, second.Timeline.Sum(x => x.Duration), 3);
        var childWs = new Workspace(shorts[1].ProjectFile);
        // The cue at 1.3–2.0 shifts back by 1.2 to 0.1–0.8, and the narration is cut to about 1.3
        // s.
        Assert.Contains("00:00:00,100 --> 00:00:00,800", File.ReadAllText(childWs.Resolve(second.Subtitles!)));
        Assert.InRange((await Probe(childWs.Resolve(second.Narration!))).DurationSeconds, 1.25, 1.35);

        // The child project uses the "shorts" layout, so a preview build is portrait 720×1280.
        var output = await Renderer(childWs).BuildAsync(second, childWs.LoadState(), BuildQuality.Preview, CancellationToken.None);
        var info = await Probe(output);
        Assert.Equal((720, 1280), (info.Width, info.Height));
        Assert.InRange(info.DurationSeconds, 1.25, 1.35);
    }

    [Fact]
    public void New_project_and_the_handoff_examples_are_files_this_version_reads_and_revises()
    {
        var parent = TestEnvironment.NewFolder();
        // Create makes a folder named after the project with the .ftproject file and an
        // Assets/Narration folder, and a second Create with the same name throws.
        var file = NewProjectService.Create(parent, "My Film");
        Assert.Equal(Path.Combine(parent, "My Film", "My Film.ftproject"), file);
        Assert.Equal("My Film", ProjectDocument.Load(file).RenderProject.ProjectName);
        Assert.True(Directory.Exists(Path.Combine(parent, "My Film", "Assets", "Narration")));
        Assert.Throws<InvalidOperationException>(() => NewProjectService.Create(parent, "My Film"));

        // The exported zip holds a README that mentions revision format 1, an example project and
        // an example revision, which must apply cleanly and leave seg_002 and seg_003.
        var zip = new HandoffExportService().Export(Path.Combine(parent, "handoff.zip"));
        var unpacked = TestEnvironment.NewFolder();
        System.IO.Compression.ZipFile.ExtractToDirectory(zip, unpacked);
        Assert.Contains("revision format 1", File.ReadAllText(Path.Combine(unpacked, "README.md")));
        var project = Path.Combine(unpacked, "example_project.ftproject");
        new RevisionService().Apply(project, Path.Combine(unpacked, "example_revision.ftrevision"));
        Assert.Equal(["seg_002", "seg_003"], ProjectDocument.Load(project).RenderProject.Timeline.Select(x => x.Id));
    }

    [Fact]
    public async Task Publishing_pack_round_trips_and_renders_thumbnails_from_the_latest_render()
    {
        var (ws, project) = NewProject();
        // The source URL and title are saved to disk so that the publishing context can read them.
        project.Sources[0].Url = "https://example.com/a";
        project.Sources[0].Title = "Clip A";
        FcJson.Save(ws.ProjectFile, project);
        var service = new YouTubePublishingService(ws, Tools, _ => { });
        // A package with an empty titles list is rejected.
        Assert.Throws<InvalidOperationException>(() => YouTubePublishingService.ParsePackageJson("""{ "format_version": 1, "titles": [] }"""));
        var package = YouTubePublishingService.ParsePackageJson("""
            { "format_version": 1, "titles": [ { "label": "A", "text": "Title" } ], "descriptions": [ { "text": "Desc" } ],
              "thumbnails": [ { "label": "A", "frame_timestamps_seconds": [0.5, 1.5], "headline": "WOW", "layout": "text-right" } ] }
            """);
        Assert.Equal(service.PackagePath, service.Save(package));
        // Before any build there is no latest output video, so rendering thumbnails throws
        // FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.RenderThumbnailsAsync(package, CancellationToken.None));

        var video = await Renderer(ws).BuildAsync(project, ws.LoadState(), BuildQuality.Preview, CancellationToken.None);
        var context = service.GetContext();
        Assert.Equal((video, service.PackagePath), (context.LatestOutputVideo, context.ExistingPublishPackage));
        Assert.Equal("Sources:\n• Clip A — https://example.com/a", context.SourceBlock.Replace("\r", ""));
        // Each frame timestamp of a thumbnail gives one 1280×720 PNG, named from the project, the
        // label and a 1-based index.
        var thumbnails = await service.RenderThumbnailsAsync(package, CancellationToken.None);
        Assert.Equal(["Film_thumbnail_A_1.png", "Film_thumbnail_A_2.png"], thumbnails.Select(Path.GetFileName));
        using var image = new Bitmap(thumbnails[0]);
        Assert.Equal((1280, 720), (image.Width, image.Height));
    }

    [Fact]
    public async Task Join_copies_matching_videos_with_their_subtitles_and_normalizes_mismatched_ones()
    {
        var dir = TestEnvironment.NewFolder();
        // The test clips are 320×240 unless a size is given, as the issue text below shows; the
        // small clip is 160×120.
        var a = TestEnvironment.MakeClip(Path.Combine(dir, "a.mp4"), 1);
        var b = TestEnvironment.MakeClip(Path.Combine(dir, "b.mp4"), 1.5);
        var small = TestEnvironment.MakeClip(Path.Combine(dir, "small.mp4"), 1, 160, 120);
        File.WriteAllText(Path.Combine(dir, "b.srt"), "1\n00:00:00,500 --> 00:00:01,000\nHello\n");
        var join = new LosslessJoinService(Tools, _ => { });
        var files = new[] { await join.InspectAsync(a, default), await join.InspectAsync(b, default) };

        // Joining the 1 s and 1.5 s clips gives about 2.5 s, and b.srt's cue at 0.5–1.0 is shifted
        // by a's 1 s into joined.srt, which is named after the output.
        var output = await join.JoinAsync(files, Path.Combine(dir, "joined.mp4"), default);
        Assert.InRange((await Probe(output)).DurationSeconds, 2.4, 2.6);
        Assert.Contains("00:00:01,500 --> 00:00:02,000", File.ReadAllText(Path.Combine(dir, "joined.srt")));

        // Clips of different sizes fail the check with a width issue, JoinAsync refuses them, and
        // NormalizeAndJoinAsync scales both to 320×240 for about 2 s in total.
        var mixed = new[] { files[0], await join.InspectAsync(small, default) };
        var check = LosslessJoinService.CheckCompatibility(mixed);
        Assert.False(check.IsCompatible);
        Assert.Contains(check.Issues, x => x.Contains("video width 160 differs from 320"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => join.JoinAsync(mixed, Path.Combine(dir, "bad.mp4"), default));
        var normalized = await join.NormalizeAndJoinAsync(mixed, new JoinNormalizeTarget { Width = 320, Height = 240, FramesPerSecond = 25, AudioSampleRate = 48000, AudioChannels = 2 },
            Path.Combine(dir, "normalized.mp4"), default);
        var info = await Probe(normalized.OutputPath);
        Assert.Equal((320, 240), (info.Width, info.Height));
        Assert.InRange(info.DurationSeconds, 1.9, 2.1);
    }

    [Fact]
    public async Task Review_candidate_clip_renders_the_source_range_in_the_project_frame_with_a_proof()
    {
        var (ws, project) = NewProject();
        // Renders 1 s of source a from 0.5 in the project frame; the proof text starts with size,
        // fps and duration, ends with "+ audio", and is empty for a missing file.
        var clip = await ReviewClipRenderService.RenderCandidateClipAsync(ws, project, "a", 0.5, 1, Path.Combine(ws.Root, "cand.mp4"), default);
        Assert.StartsWith("1280x720 25fps 1.0", ReviewClipRenderService.DescribeRenderProof(clip));
        Assert.EndsWith("+ audio", ReviewClipRenderService.DescribeRenderProof(clip));
        Assert.Equal("", ReviewClipRenderService.DescribeRenderProof(Path.Combine(ws.Root, "missing.mp4")));
    }

    /// <summary>
    /// Calls the callback at once on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// through the captured context, so the stage list is complete when the awaited build returns.
    /// </summary>
    private sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
