/*
 * End-to-end tests of the engine's source handling, run against a real HTTP server on a loopback
 * port that serves files from a temporary folder. Each test starts its own LocalFileServer and
 * places clips, pages or archives in its folder. It builds a project whose sources point at the
 * server's URLs, drives one service (availability check, download, selective download, scouting,
 * tool install or webpage montage), and then checks both the returned result and what was
 * persisted. A file that is not on the server answers 404, and the tests use that to produce
 * failing sources.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace WelleTro.Engine.Tests;

/// <summary>
/// Serves the files of one folder on 127.0.0.1 with byte-range support, as a media site does.
/// </summary>
internal sealed class LocalFileServer : IAsyncDisposable
{
    /// <summary>
    /// The running host; disposing it in DisposeAsync stops the listener and frees the port.
    /// </summary>
    private readonly WebApplication _app;
    /// <summary>
    /// Each server gets a fresh empty folder. Tests write files here before requesting their URLs.
    /// </summary>
    public string Folder { get; } = TestEnvironment.NewFolder();
    public string BaseUrl { get; }

    /// <summary>
    /// Private because BaseUrl is only known once the host has bound its port, so StartAsync is the
    /// only way to build an instance.
    /// </summary>
    private LocalFileServer(WebApplication app, string baseUrl) { _app = app; BaseUrl = baseUrl; }

    /// <summary>
    /// Builds a slim host with one GET route, starts it, and only then reads the bound address.
    /// Binding to port 0 lets the OS choose a free port, so servers from different tests never
    /// collide.
    /// </summary>
    public static async Task<LocalFileServer> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        // The route lambda captures this variable and reads it when a request arrives. It is
        // assigned after startup, before StartAsync returns the server to the test.
        LocalFileServer? server = null;
        app.MapGet("/{name}", (string name) =>
        {
            // The name is the single path segment matched by "/{name}", joined directly onto the
            // server folder.
            var file = Path.Combine(server!.Folder, name);
            if (!File.Exists(file)) return Results.NotFound();
            // The content type comes from the extension. For example, "watch.html" is sent as
            // text/html and "deno.zip" falls through to application/octet-stream.
            var type = Path.GetExtension(name) switch { ".mp4" => "video/mp4", ".html" => "text/html", ".png" => "image/png", _ => "application/octet-stream" };
            // Range processing lets clients ask for byte ranges and get partial responses, which a
            // media site also allows.
            return Results.File(file, type, enableRangeProcessing: true);
        });
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The trailing slash is trimmed so that Url adds exactly one separator.
        server = new LocalFileServer(app, address.TrimEnd('/'));
        return server;
    }

    public string Url(string name) => BaseUrl + "/" + name;

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

public class SourcesTests
{
    /// <summary>
    /// One locator shared by every test in the class, rooted at a fresh folder.
    /// </summary>
    private static readonly ToolLocator Tools = new(TestEnvironment.NewFolder());

    /// <summary>
    /// Saves the project as Film.ftproject in a fresh folder before the Workspace is created over
    /// that file. It also returns the in-memory project, which tests go on to change (for example
    /// by adding timeline rows) without saving again.
    /// </summary>
    private static (Workspace Ws, FcProject Project) NewProject(params FcSource[] sources)
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "Film.ftproject");
        var project = new FcProject { ProjectName = "Film", Sources = sources.ToList() };
        // 240 matches the 320x240 default size of TestEnvironment.MakeClip, so default clips pass
        // the project minimum.
        project.QualityRules.MinimumSourceHeight = 240;
        FcJson.Save(file, project);
        return (new Workspace(file), project);
    }

    /// <summary>
    /// The id doubles as the title. Minimum and preferred heights of 240 let default test clips
    /// meet them.
    /// </summary>
    private static FcSource Remote(string id, string url) => new() { Id = id, Title = id, Url = url, MinHeight = 240, PreferredHeight = 240 };

    /// <summary>
    /// One source points at a served file and one at a name that is absent, so the second gets a
    /// 404. The test expects that status code in its raw error text.
    /// </summary>
    [Fact]
    public async Task Availability_tells_a_reachable_source_from_an_unreachable_one()
    {
        await using var server = await LocalFileServer.StartAsync();
        TestEnvironment.MakeClip(Path.Combine(server.Folder, "clip.mp4"), 2);
        var (ws, project) = NewProject(Remote("good", server.Url("clip.mp4")), Remote("gone", server.Url("missing.mp4")));

        var results = await new DownloadService(ws, Tools, _ => { }).CheckAvailabilityAsync(project, CancellationToken.None);

        var good = results.Single(x => x.SourceId == "good");
        Assert.True(good.Available);
        var gone = results.Single(x => x.SourceId == "gone");
        Assert.False(gone.Available);
        Assert.Contains("404", gone.RawError);
    }

    /// <summary>
    /// Downloading a single source records only that one in the state. A source derived from a
    /// parent that no longer exists is downloaded on its own. DownloadAll then records probed
    /// width, height and duration for each file.
    /// </summary>
    [Fact]
    public async Task Download_one_then_all_records_each_local_file_with_its_probed_size()
    {
        await using var server = await LocalFileServer.StartAsync();
        TestEnvironment.MakeClip(Path.Combine(server.Folder, "a.mp4"), 2);
        TestEnvironment.MakeClip(Path.Combine(server.Folder, "b.mp4"), 3, 426, 240);
        var orphan = Remote("clip", server.Url("b.mp4"));
        // "removed" is not the id of any source in the project, which makes this clip an orphan.
        orphan.DerivedFromSourceId = "removed";
        var (ws, project) = NewProject(Remote("a", server.Url("a.mp4")), Remote("b", server.Url("b.mp4")), orphan);
        var service = new DownloadService(ws, Tools, _ => { });

        var one = await service.DownloadOneAsync(project, "a", CancellationToken.None);
        Assert.Equal("Sources/a.mp4", one.Sources["a"].LocalFile);
        Assert.False(one.Sources.ContainsKey("b"));
        // A derived clip whose parent is no longer in the project is downloaded as itself.
        Assert.True((await service.DownloadOneAsync(project, "clip", CancellationToken.None)).Sources.ContainsKey("clip"));

        var all = await service.DownloadAllAsync(project, CancellationToken.None);
        Assert.Empty(service.FailedSources);
        // Read back from the workspace state rather than from the returned object, so the check
        // covers persistence.
        var b = ws.LoadState().Sources["b"];
        // LocalFile is stored relative to the workspace, as in "Sources/a.mp4", and Resolve turns
        // it into a full path.
        Assert.True(File.Exists(ws.Resolve(b.LocalFile!)));
        Assert.Equal((426, 240), (b.Width, b.Height));
        // The clip was made 3 s long; a 0.1 s tolerance allows for encoder rounding.
        Assert.InRange(b.DurationSeconds, 2.9, 3.1);
        Assert.Equal(server.Url("a.mp4"), all.Sources["a"].SourceUrl);
    }

    /// <summary>
    /// The row uses seconds 5 to 7 of a 12 s clip. The test expects a derived clip covering 4 to 8,
    /// one second either side, and the row remapped to start at 1.0 (5 − 4). The "gone" row fails
    /// with a transport issue and keeps its original source id.
    /// </summary>
    [Fact]
    public async Task Required_footage_downloads_only_the_used_range_and_records_a_failed_range()
    {
        await using var server = await LocalFileServer.StartAsync();
        TestEnvironment.MakeClip(Path.Combine(server.Folder, "long.mp4"), 12);
        var (ws, project) = NewProject(Remote("long", server.Url("long.mp4")), Remote("gone", server.Url("missing.mp4")));
        project.Timeline.Add(new FcTimelineItem { Id = "s1", SourceId = "long", SourceStart = 5, Duration = 2 });
        project.Timeline.Add(new FcTimelineItem { Id = "s2", SourceId = "gone", TimelineStart = 2, SourceStart = 1, Duration = 1 });
        // Progress reports are collected in order. The last one should read 2 total, 1 completed,
        // 1 failed and fraction 1.0, so a failed range counts toward the fraction.
        var reports = new List<RequiredFootageProgress>();

        var result = await new SelectiveSourceDownloadService(ws, Tools, _ => { })
            .DownloadAsync(project, CancellationToken.None, reports.Add);

        // One clip made, one range failed, and one timeline row remapped.
        Assert.Equal((1, 1, 1), (result.ClipCount, result.FailedRangeCount, result.RemappedTimelineItems));
        Assert.Equal("gone", Assert.Single(result.TransportIssues).SourceId);
        Assert.Empty(result.QualityIssues);
        Assert.True(File.Exists(result.BackupProject));
        Assert.Equal(2, reports[^1].TotalCount);
        Assert.Equal((1, 1, 1.0), (reports[^1].CompletedCount, reports[^1].FailedCount, reports[^1].Fraction));

        // The project is reloaded from disk so the check covers what was saved, not the in-memory
        // object.
        var saved = FcJson.Load<FcProject>(ws.ProjectFile);
        var row = saved.Timeline.Single(x => x.Id == "s1");
        var clip = saved.Sources.Single(x => x.Id == row.SourceId);
        Assert.Equal("long", clip.DerivedFromSourceId);
        Assert.Equal((4.0, 8.0), (clip.DerivedRangeStart, clip.DerivedRangeEnd));
        // Compared to three decimal places: 5 − 4 = 1.
        Assert.Equal(1.0, row.SourceStart, 3);
        var state = ws.LoadState();
        // A 4 s range (8 − 4) may come out slightly longer or shorter after cutting, hence the
        // band.
        Assert.InRange(state.Sources[clip.Id].DurationSeconds, 3.8, 4.3);
        // Backslashes are replaced so the comparison holds on both Windows and Unix separators.
        Assert.Equal("Sources/Required", Path.GetDirectoryName(state.Sources[clip.Id].LocalFile)!.Replace('\\', '/'));
        Assert.Equal("gone", saved.Timeline.Single(x => x.Id == "s2").SourceId);
        var failure = state.RequiredFootageFailures["gone"];
        Assert.Equal(("transport", 1), (failure.Kind, failure.FailedRangeCount));
    }

    /// <summary>
    /// The clip is 240 high but the source demands 720. A strict run records a quality failure and
    /// leaves the row alone. A ReviewLater run downloads anyway: the row moves to a derived clip
    /// flagged for review without allowing below-minimum, and the stored failure is cleared.
    /// </summary>
    [Fact]
    public async Task Required_footage_below_the_minimum_is_refused_without_a_fallback_and_marked_for_review_with_one()
    {
        await using var server = await LocalFileServer.StartAsync();
        TestEnvironment.MakeClip(Path.Combine(server.Folder, "small.mp4"), 4);
        var source = Remote("small", server.Url("small.mp4"));
        source.MinHeight = 720;
        var (ws, project) = NewProject(source);
        project.Timeline.Add(new FcTimelineItem { Id = "s1", SourceId = "small", SourceStart = 1, Duration = 1 });
        var service = new SelectiveSourceDownloadService(ws, Tools, _ => { });

        var strict = await service.DownloadAsync(project, CancellationToken.None);
        var issue = Assert.Single(strict.QualityIssues);
        Assert.Equal((720, 240, 1), (issue.RequiredHeight, issue.HighestAvailableHeight, issue.FailedRangeCount));
        Assert.Equal("quality", ws.LoadState().RequiredFootageFailures["small"].Kind);
        Assert.Equal("small", project.Timeline[0].SourceId);

        var review = await service.DownloadAsync(project, CancellationToken.None, qualityFallback: RequiredFootageQualityFallbackMode.ReviewLater);
        Assert.Equal(0, review.FailedRangeCount);
        // This is the in-memory project passed to DownloadAsync; the test expects the service to
        // have pointed row 0 at a new clip.
        var clip = project.Sources.Single(x => x.Id == project.Timeline[0].SourceId);
        Assert.True(clip.QualityReviewPending);
        Assert.False(clip.AllowBelowMinimum);
        Assert.False(ws.LoadState().RequiredFootageFailures.ContainsKey("small"));
    }

    /// <summary>
    /// The page carries JSON-LD whose contentUrl names the served clip. Scouting should yield one
    /// "proxy" manifest. TryLoad finds it only by the same source id and page URL: the same id with
    /// another URL returns null.
    /// </summary>
    [Fact]
    public async Task Scouting_writes_a_proxy_manifest_that_TryLoad_reads_back()
    {
        await using var server = await LocalFileServer.StartAsync();
        TestEnvironment.MakeClip(Path.Combine(server.Folder, "clip.mp4"), 3);
        // A page whose JSON-LD names the video and its duration, as video sites publish it.
        File.WriteAllText(Path.Combine(server.Folder, "watch.html"),
            $$"""<html><head><title>Clip</title><script type="application/ld+json">{"@context":"https://schema.org","@type":"VideoObject","name":"Clip","contentUrl":"{{server.Url("clip.mp4")}}","duration":"PT3S","uploadDate":"2024-01-01"}</script></head><body></body></html>""");
        var (ws, project) = NewProject(Remote("clip", server.Url("watch.html")));
        var scout = new SourceScoutService(ws, Tools, _ => { });

        var manifest = Assert.Single(await scout.ScoutAsync(project, CancellationToken.None));

        Assert.Equal("proxy", manifest.Kind);
        var loaded = scout.TryLoad("clip", server.Url("watch.html"));
        Assert.NotNull(loaded);
        // 320x240 is the size MakeClip gives clip.mp4.
        Assert.Equal((320, 240), (loaded.Width, loaded.Height));
        Assert.True(File.Exists(ws.Resolve(loaded.ProxyFile!)));
        Assert.Null(scout.TryLoad("clip", server.Url("other.html")));
    }

    /// <summary>
    /// The served zip holds a shell script named "deno" that prints a marker version. After an
    /// install from that URL, ToolLocator should find it at tools/deno/deno and running it should
    /// print the marker. Pointing the URL at a missing file, the unforced call is expected to
    /// complete while the forced one throws, and the installed file stays in place.
    /// </summary>
    [Fact]
    public async Task Tools_setup_installs_a_served_archive_where_ToolLocator_finds_it()
    {
        await using var server = await LocalFileServer.StartAsync();
        // The entry sits at the archive root under the bare name "deno".
        using (var zip = ZipFile.Open(Path.Combine(server.Folder, "deno.zip"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("deno").Open()))
            writer.Write("#!/bin/sh\necho deno 9.9.9\n");
        var tools = TestEnvironment.NewFolder();
        var manager = new DependencyManager(_ => { }, tools);
        manager.DownloadUrls["deno"] = server.Url("deno.zip");

        // The selection sets only its second flag, and the test expects deno alone to be installed
        // from the overridden URL.
        await manager.InstallOrUpdateAsync(TestEnvironment.NewFolder(), new DependencyInstallSelection(false, true, false, false), CancellationToken.None);

        var deno = new ToolLocator(tools).DenoPath;
        Assert.Equal(Path.Combine(tools, "deno", "deno"), deno);
        Assert.Contains("9.9.9", await new ProcessRunner(null).CaptureAsync(deno, []));

        manager.DownloadUrls["deno"] = server.Url("missing.zip");
        await manager.InstallOrUpdateAsync("", new DependencyInstallSelection(false, true, false, false), CancellationToken.None);
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            manager.InstallOrUpdateAsync("", new DependencyInstallSelection(false, true, false, false, Force: true), CancellationToken.None));
        Assert.True(File.Exists(deno));
    }

    /// <summary>
    /// Two solid-colour 640x480 PNGs are referenced once through an img tag with alt text and once
    /// through a link, and a third img points at a file that does not exist. Scanning should return
    /// only the two existing images in page order. A montage at 1.5 s per image should come out
    /// 1920x1080 and about 3 s long.
    /// </summary>
    [Fact]
    public async Task A_webpage_with_two_images_becomes_a_montage_clip()
    {
        await using var server = await LocalFileServer.StartAsync();
        foreach (var (name, color) in new[] { ("one.png", "red"), ("two.png", "blue") })
            await new ProcessRunner(null).RunAsync("ffmpeg", ["-y", "-loglevel", "error", "-f", "lavfi", "-i", $"color=c={color}:s=640x480", "-frames:v", "1", Path.Combine(server.Folder, name)]);
        File.WriteAllText(Path.Combine(server.Folder, "page.html"),
            """<html><body><img src="one.png" alt="One"><p>text</p><a href="two.png">Two</a><img src="missing.png"></body></html>""");
        var (ws, _) = NewProject();
        var service = new WebpageImageMontageService(Tools, _ => { });

        var candidates = await service.ScanAsync(server.Url("page.html"), CancellationToken.None);
        // missing.png is left out of the candidates, while the link to two.png is included.
        Assert.Equal(new[] { server.Url("one.png"), server.Url("two.png") }, candidates.Select(x => x.Url));
        Assert.Equal((640, 480, "One"), (candidates[0].Width, candidates[0].Height, candidates[0].AltText));

        var result = await service.BuildMontageAsync(ws, "art", "Art", server.Url("page.html"), "Example page",
            candidates.Select(x => x.Url).ToList(), 1.5, CancellationToken.None);
        var info = await new MediaProbeService(Tools, null).ProbeAsync(result.OutputFile);
        // Two images × 1.5 s = 3 s, checked just below within ±0.1 s.
        Assert.Equal((1920, 1080, 2), (info.Width, info.Height, result.ImageCount));
        Assert.InRange(info.DurationSeconds, 2.9, 3.1);
    }
}
