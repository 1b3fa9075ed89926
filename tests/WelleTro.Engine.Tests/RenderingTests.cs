using System.Diagnostics;
using System.Drawing;

namespace WelleTro.Engine.Tests;

public class RenderingTests
{
    private static readonly ToolLocator Tools = new(TestEnvironment.NewFolder());

    /// <summary>A project folder with two 2 s clips (the second silent) and a 1 s + 1.5 s timeline.</summary>
    private static (Workspace Ws, FcProject Project) NewProject(string name = "Film")
    {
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

    private static RendererService Renderer(Workspace ws) => new(ws, Tools, _ => { });

    private static Task<ProbeInfo> Probe(string file) => new MediaProbeService(Tools, null).ProbeAsync(file);

    private static double MeanVolume(string file)
    {
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-hide_banner", "-i", file, "-map", "0:a", "-af", "volumedetect", "-f", "null", "-" }) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        var line = err.Split('\n').First(l => l.Contains("mean_volume:"));
        return double.Parse(line[(line.IndexOf("mean_volume:", StringComparison.Ordinal) + 12)..].Replace("dB", "").Trim(), System.Globalization.CultureInfo.InvariantCulture);
    }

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

        File.Delete(Path.Combine(ws.Root, "Sources", "b.mp4"));
        project.Timeline[0].Duration = 1.8;
        var issues = renderer.Preflight(project, ws.LoadState(), exactQualityRequested: false);
        Assert.Contains(issues, x => x.StartsWith("ERROR:") && x.Contains("'s2'") && x.Contains("missing"));
        Assert.Contains(issues, x => x.StartsWith("ERROR:") && x.Contains("'s1'") && x.Contains("through 2.3s"));
    }

    [Theory]
    [InlineData(BuildQuality.Preview, 1280, 720)]
    [InlineData(BuildQuality.FullHD, 1920, 1080)]
    [InlineData(BuildQuality.ShortsFullHD, 1080, 1920)]
    public async Task Build_gives_the_quality_frame_with_the_timeline_duration_and_an_audio_track(BuildQuality quality, int width, int height)
    {
        var (ws, project) = NewProject();
        project.Timeline[0].Duration = 0.8;
        var stages = new List<string>();
        var output = await Renderer(ws).BuildAsync(project, ws.LoadState(), quality, CancellationToken.None,
            progress: new SynchronousProgress<RenderBuildProgress>(p => stages.Add(p.Stage)));

        Assert.Equal(ws.OutputDir, Path.GetDirectoryName(output));
        var info = await Probe(output);
        Assert.Equal((width, height), (info.Width, info.Height));
        Assert.InRange(info.DurationSeconds, 2.45, 2.6);
        Assert.True(info.HasAudio);
        Assert.Contains("Complete", stages);
        // The 0.2 s gap between the items is black.
        var gap = Pixel(output, 0.9, 0.5, 0.5);
        Assert.True(gap.R < 20 && gap.G < 20 && gap.B < 20);
    }

    [Fact]
    public async Task Overlay_and_narration_change_the_rendered_picture_and_sound()
    {
        var (ws, project) = NewProject();
        project.Timeline.RemoveAt(1);
        project.Timeline[0].Type = "black";
        var renderer = Renderer(ws);
        var plain = await renderer.BuildAsync(project, ws.LoadState(), BuildQuality.Preview, CancellationToken.None);
        Assert.True(Pixel(plain, 0.5, 0.5, 0.5).R < 20);
        Assert.True(MeanVolume(plain) < -80);

        project.Timeline[0].Overlay = new FcOverlay { Text = "█████", Position = "center", FontSize = 200, Box = false };
        Directory.CreateDirectory(ws.AssetsDir);
        TestEnvironment.MakeClip(Path.Combine(ws.AssetsDir, "voice.mp4"), 1);
        project.Narration = "Assets/voice.mp4";
        var dressed = await renderer.BuildAsync(project, ws.LoadState(), BuildQuality.Preview, CancellationToken.None);
        Assert.True(Pixel(dressed, 0.5, 0.5, 0.5).R > 200);
        Assert.True(MeanVolume(dressed) > -40);
    }

    [Fact]
    public async Task Timeline_review_reuses_an_unchanged_render_and_rerenders_a_changed_timeline()
    {
        var (ws, project) = NewProject();
        var renderer = Renderer(ws);
        var first = await renderer.BuildTimelineReviewAsync(project, ws.LoadState(), CancellationToken.None);
        Assert.False(first.ReusedAssembledReview);
        Assert.Equal(2, first.SegmentCount);
        Assert.StartsWith(ws.InternalDir, first.OutputFile);

        var again = await renderer.BuildTimelineReviewAsync(project, ws.LoadState(), CancellationToken.None);
        Assert.True(again.ReusedAssembledReview);
        Assert.Equal(first.OutputFile, again.OutputFile);

        project.Timeline[1].Duration = 1;
        var changed = await renderer.BuildTimelineReviewAsync(project, ws.LoadState(), CancellationToken.None);
        Assert.False(changed.ReusedAssembledReview);
        Assert.InRange((await Probe(changed.OutputFile)).DurationSeconds, 1.95, 2.1);
    }

    private sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
