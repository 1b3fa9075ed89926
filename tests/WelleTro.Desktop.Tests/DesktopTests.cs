/*
 * End-to-end tests of the desktop program. Each one runs through Desk.Run and writes a project
 * folder with a real ffmpeg clip, then either opens windows through DesktopApp or calls
 * WindowsPlatformServices.ExecuteAsync with a command name and a project path. Results are judged
 * by Success, Message, Data and OutputPath, and written media is probed again. Windows fill their
 * grids and status text after showing, so tests wait on them with Desk.Until.
 */
using System.Collections;
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using WelleTro.Application;
using WelleTro.UI;

namespace WelleTro.Desktop.Tests;

/// <summary>
/// The jobs of the desktop program behind its licence check: the windows that DesktopApp opens,
/// with the real WindowsPlatformServices running the engine.
/// </summary>
public class DesktopTests
{
    /// <summary>
    /// A render-ready project with a local 4 s clip "a" and two 2 s timeline rows on it; a narration
    /// SRT of the given cue texts (one per half second) when any are given.
    /// </summary>
    private static string WriteProject(params string[] cues)
    {
        var dir = Desk.NewFolder();
        Directory.CreateDirectory(Path.Combine(dir, "Sources"));
        Desk.MakeClip(Path.Combine(dir, "Sources", "a.mp4"), 4);
        // The two 2 s rows make a 4 s timeline: s1 reads the clip from 1 s, and s2 sits at 2 s.
        var project = new FcProject
        {
            ProjectName = "Film",
            Fps = 25,
            Sources = { new FcSource { Id = "a", Title = "Alpha", LocalFile = "Sources/a.mp4", MinHeight = 0 } },
            Timeline =
            {
                new FcTimelineItem { Id = "s1", Name = "Opening", SourceId = "a", SourceStart = 1, Duration = 2 },
                new FcTimelineItem { Id = "s2", Name = "Second", SourceId = "a", TimelineStart = 2, Duration = 2 },
            }
        };
        if (cues.Length > 0)
        {
            // Each cue is an index, a time line, its text and a blank line, and cue i spans i·0.5
            // to (i+1)·0.5 s. For i = 3 that is 00:00:01,500 --> 00:00:02,000.
            File.WriteAllLines(Path.Combine(dir, "narration.srt"), cues.SelectMany((text, i) => new[]
            {
                (i + 1).ToString(), $"00:00:{i / 2:00},{i % 2 * 500:000} --> 00:00:{(i + 1) / 2:00},{(i + 1) % 2 * 500:000}", text, ""
            }));
            project.Subtitles = "narration.srt";
        }
        var file = Path.Combine(dir, "Film.ftproject");
        FcJson.Save(file, project);
        return file;
    }

    private static Window Start(params string[] args)
    {
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        // Initialization is called directly with a classic lifetime, so the main window DesktopApp
        // picks for these args is read back from the lifetime.
        new DesktopApp(args) { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        var window = lifetime.MainWindow!;
        window.Show();
        return window;
    }

    /// <summary>
    /// A grid is matched by the type name of its first row, and empty grids are skipped. The result
    /// stays empty until rows arrive, which lets Until poll it.
    /// </summary>
    private static object[] Rows(Window window, string type) => window.GetLogicalDescendants().OfType<DataGrid>()
        .Select(g => ((IEnumerable?)g.ItemsSource)?.Cast<object>().ToArray() ?? [])
        .FirstOrDefault(rows => rows.Length > 0 && rows[0].GetType().Name == type) ?? [];

    [Fact]
    public void Opening_a_project_shows_its_sources_with_their_runtime_state_and_its_timeline() => Desk.Run(async () =>
    {
        var path = WriteProject();
        var ws = new Workspace(path);
        var project = FcJson.Load<FcProject>(path);
        project.Sources.Add(new FcSource { Id = "b", Title = "Beta", Url = "http://127.0.0.1:9/b.mp4", MinHeight = 0 });
        // No runtime state: its project-relative file is looked up beside the project, not in the working folder.
        project.Sources.Add(new FcSource { Id = "c", Title = "Gamma", LocalFile = "Sources/a.mp4", MinHeight = 0 });
        FcJson.Save(path, project);
        var state = new FcProjectState();
        state.Sources["a"] = new FcSourceState { LocalFile = "Sources/a.mp4", Width = 320, Height = 240, DurationSeconds = 4 };
        // b's state names a file that was never written.
        state.Sources["b"] = new FcSourceState { LocalFile = "Sources/b.mp4", Width = 320, Height = 240 };
        ws.SaveState(state);

        var window = Assert.IsType<MainWindow>(Start(path));
        await Desk.Until(() => Rows(window, "SourceRow").Length == 3);
        // a is known from its state, b's file is missing, and c is found from its local file.
        Assert.Equal(["a: Downloaded ✓", "b: Downloaded file missing", "c: Local ✓"], Rows(window, "SourceRow").Select(r => Desk.Prop(r, "Id") + ": " + Desk.Prop(r, "Status")));
        Assert.Equal(["s1", "s2"], Rows(window, "TimelineRow").Select(r => Desk.Prop(r, "Id")));
        window.Close();

        // A fresh platform reports the same, and expects null for b's local file even though its
        // state names one.
        var snapshot = await new WindowsPlatformServices().GetRuntimeSnapshotAsync(path);
        Assert.Equal((true, "Downloaded ✓"), (snapshot.Sources["a"].ProductionReady, snapshot.Sources["a"].Status));
        Assert.Equal((false, "Downloaded file missing", null), (snapshot.Sources["b"].ProductionReady, snapshot.Sources["b"].Status, snapshot.Sources["b"].LocalFile));
    });

    [Fact]
    public void A_new_project_saved_from_the_window_session_reopens_in_a_new_window() => Desk.Run(async () =>
    {
        var session = new ProjectSession();
        var first = new MainWindow(session, new WindowsPlatformServices());
        first.Show();
        // The project is created and saved through the session the window holds, not through a
        // command.
        session.NewProject("Trailer");
        var path = Path.Combine(Desk.NewFolder(), "Trailer.ftproject");
        session.Save(path);
        first.Close();

        // The first window's platform still reports the project as open in this process, so the
        // next window is made as DesktopApp makes it rather than through DesktopApp itself.
        var window = new MainWindow(new ProjectSession(), new WindowsPlatformServices(), path);
        window.Show();
        var reopened = ProjectDocument.Load(path);
        Assert.Equal(("Trailer", 2), (reopened.RenderProject!.ProjectName, reopened.RenderProject.FormatVersion));
        // The name appears only after the window loads, so the test waits for a TextBlock showing
        // it.
        await Desk.Until(() => window.GetLogicalDescendants().OfType<TextBlock>().Any(x => x.Text == "Trailer"));
        window.Close();
    });

    [Fact]
    public void Download_all_fetches_a_served_source_and_records_it_in_the_project_state() => Desk.Run(async () =>
    {
        var served = Desk.NewFolder();
        Desk.MakeClip(Path.Combine(served, "clip.mp4"), 3);
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free loopback port, and the real address is read from the
        // server's address feature.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapGet("/{name}", (string name) => Results.File(Path.Combine(served, name), "video/mp4", enableRangeProcessing: true));
        await server.StartAsync();
        var url = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/clip.mp4";
        var path = Path.Combine(Desk.NewFolder(), "Remote.ftproject");
        FcJson.Save(path, new FcProject { ProjectName = "Remote", Sources = { new FcSource { Id = "r", Title = "Remote", Url = url, MinHeight = 0 } } });

        // The command runs on a fresh platform with no window open.
        var result = await new WindowsPlatformServices().ExecuteAsync(new PlatformCommandRequest("sources.download_all", path));

        Assert.True(result.Success, result.Message);
        Assert.True(result.ProjectMayHaveChanged);
        var ws = new Workspace(path);
        var source = ws.LoadState().Sources["r"];
        // The recorded file is relative to the project folder, and the clip's size and URL are
        // recorded with it.
        Assert.True(File.Exists(ws.Resolve(source.LocalFile!)));
        Assert.Equal((320, 240, url), (source.Width, source.Height, source.SourceUrl));
    });

    [Fact]
    public void Preflight_and_preview_build_run_as_the_window_runs_them() => Desk.Run(async () =>
    {
        var path = WriteProject();
        var platform = new WindowsPlatformServices();
        var lines = new List<string>();
        // Log lines are prefixed with their operation id, so the final check finds the preflight's
        // lines tagged op1.
        platform.OperationLogEmitted += (_, e) => { lock (lines) lines.Add(e.OperationId + " " + e.Message); };

        var preflight = await platform.ExecuteAsync(new PlatformCommandRequest("workflow.preflight", path, OperationId: "op1"));
        Assert.True(preflight.Success, preflight.Message);
        Assert.StartsWith("Technical preflight passed", preflight.Message);

        var build = await platform.ExecuteAsync(new PlatformCommandRequest("build.preview", path));
        Assert.True(build.Success, build.Message);
        Assert.Equal(Path.Combine(new Workspace(path).OutputDir, Path.GetFileName(build.OutputPath!)), build.OutputPath);
        var probe = await new MediaProbeService(new ToolLocator(), _ => { }).ProbeAsync(build.OutputPath!, CancellationToken.None);
        // Two 2 s rows give about 4 s, and the tone supplies the audio.
        Assert.InRange(probe.DurationSeconds, 3.8, 4.3);
        Assert.True(probe.HasAudio);
        lock (lines) Assert.Contains(lines, x => x.StartsWith("op1 ", StringComparison.Ordinal));
    });

    /// <summary>The 240p clip of <see cref="WriteProject"/> is below the default 1080p minimum, which a preview builds with (above).</summary>
    [Fact]
    public void A_final_build_refuses_a_source_below_the_minimum_until_the_window_approves_it() => Desk.Run(async () =>
    {
        var path = WriteProject();
        var ws = new Workspace(path);
        var state = new FcProjectState();
        state.Sources["a"] = new FcSourceState { LocalFile = "Sources/a.mp4", Width = 320, Height = 240, DurationSeconds = 4 };
        ws.SaveState(state);
        var platform = new WindowsPlatformServices();

        var refused = await platform.ExecuteAsync(new PlatformCommandRequest("build.1080p", path));
        Assert.False(refused.Success);
        // The window's private static parser reads the refused ids from the failure message,
        // called by reflection.
        var extract = typeof(MainWindow).GetMethod("ExtractBelowMinimumPreflightSourceIds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var ids = (string[])extract.Invoke(null, [refused.Message])!;
        Assert.Equal(["a"], ids);
        // The refusal comes before any output, so the output folder doesn't exist yet.
        Assert.False(Directory.Exists(ws.OutputDir));

        // Approval takes the ids as a sourceIds argument. After it, the same build succeeds and
        // scales the 240p clip to 1920×1080.
        var approve = await platform.ExecuteAsync(new PlatformCommandRequest("timeline.quality_approve_below_minimum", path, Arguments: new Dictionary<string, string> { ["sourceIds"] = ids[0] }));
        Assert.True(approve.Success, approve.Message);
        var build = await platform.ExecuteAsync(new PlatformCommandRequest("build.1080p", path));
        Assert.True(build.Success, build.Message);
        var probe = await new MediaProbeService(new ToolLocator(), _ => { }).ProbeAsync(build.OutputPath!, CancellationToken.None);
        Assert.Equal((1920, 1080), (probe.Width, probe.Height));
    });

    [Fact]
    public void Scene_analysis_and_browser_review_publish_their_package_and_local_page() => Desk.Run(async () =>
    {
        var path = WriteProject();
        var platform = new WindowsPlatformServices();

        var analysis = await platform.ExecuteAsync(new PlatformCommandRequest("workflow.scene_analysis", path));
        Assert.True(analysis.Success, analysis.Message);
        // The analysis package is a zip that must hold at least one PNG or JPEG.
        using (var zip = ZipFile.OpenRead(analysis.OutputPath!))
            Assert.Contains(zip.Entries, x => x.FullName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || x.FullName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase));

        var review = await platform.ExecuteAsync(new PlatformCommandRequest("timeline.browser_review", path));
        Assert.True(review.Success, review.Message);
        // The review page is served on loopback, and its text includes the project name Film.
        Assert.StartsWith("http://127.0.0.1:", review.Data!["localUrl"]);
        Assert.Equal("timeline", review.Data["reviewMode"]);
        using var http = new HttpClient();
        Assert.Contains("Film", await http.GetStringAsync(review.Data["localUrl"]));
    });

    [Fact]
    public void Alignment_review_window_pages_through_the_rendered_sheets() => Desk.Run(async () =>
    {
        // Nine cues of 0.5 s end at 4.5 s, inside the 5 s Film_preview.mp4 written next.
        var path = WriteProject(Enumerable.Range(1, 9).Select(i => $"Cue number {i}.").ToArray());
        var ws = new Workspace(path);
        Directory.CreateDirectory(ws.OutputDir);
        Desk.MakeClip(Path.Combine(ws.OutputDir, "Film_preview.mp4"), 5);

        // With --alignment-review, DesktopApp opens the alignment review window instead of the
        // main window.
        var window = Start("--alignment-review", path);
        Assert.Equal("AlignmentReviewWindow", window.GetType().Name);
        var status = Desk.Find<TextBlock>(window, x => Avalonia.Automation.AutomationProperties.GetAutomationId(x) == "AlignmentReviewStatus");
        // Cue counts appear only once a page is ready, so the wait allows 60 s. Pages hold 8 cues
        // here, so 9 cues make pages 1–8 and 9–9.
        await Desk.Until(() => status.Text!.StartsWith("Cues", StringComparison.Ordinal), 60);
        Assert.StartsWith("Cues 1–8 of 9", status.Text);
        var next = Desk.Find<Button>(window, x => Equals(x.Content, "Next page"));
        next.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Desk.Until(() => status.Text!.StartsWith("Cues 9", StringComparison.Ordinal), 60);
        Assert.StartsWith("Cues 9–9 of 9", status.Text);
        // On the last page Next is disabled and Previous enabled.
        Assert.False(next.IsEnabled);
        Assert.True(Desk.Find<Button>(window, x => Equals(x.Content, "Previous page")).IsEnabled);
        window.Close();
    });

    [Fact]
    public void Exit_all_closes_every_live_window() => Desk.Run(async () =>
    {
        var platform = new WindowsPlatformServices();
        // Only the first window shares the platform that runs the command; the second has its own,
        // yet both must close.
        var windows = new[] { new MainWindow(new ProjectSession(), platform), new MainWindow(new ProjectSession(), new WindowsPlatformServices()) };
        var closed = 0;
        foreach (var window in windows) { window.Closed += (_, _) => closed++; window.Show(); }

        var result = await platform.ExecuteAsync(new PlatformCommandRequest("app.exit_all_instances"));

        Assert.True(result.Success, result.Message);
        Assert.True(int.Parse(result.Data!["live_instance_count"]) >= 1);
        await Desk.Until(() => closed == 2, 20);
    });

    [Fact]
    public void Commands_that_cannot_run_answer_fail_instead_of_throwing() => Desk.Run(async () =>
    {
        var platform = new WindowsPlatformServices();
        // The folder exists but the file doesn't. Every project command must fail with the same
        // message rather than throw.
        var missing = Path.Combine(Desk.NewFolder(), "Gone.ftproject");
        foreach (var command in new[] { "workflow.preflight", "build.preview", "sources.download_all", "workflow.scene_analysis", "timeline.browser_review" })
        {
            var result = await platform.ExecuteAsync(new PlatformCommandRequest(command, missing));
            Assert.False(result.Success, command);
            Assert.Equal("Open or save an WELTETEC project first.", result.Message);
        }
        var shortcut = await platform.ExecuteAsync(new PlatformCommandRequest("settings.desktop_shortcut"));
        // On Windows the shortcut result isn't checked.
        if (!OperatingSystem.IsWindows()) Assert.Equal((false, "Desktop shortcut creation is available on Windows only."), (shortcut.Success, shortcut.Message));
    });
}
