/*
 * Tests for engine foundations on a Linux host: workspace paths and state files, tool lookup,
 * running processes with output capture and cancellation, probing clips made by TestEnvironment,
 * and hotkey settings. Several tests run sh, read /proc or expect ffmpeg in /usr/bin.
 */
namespace WelleTro.Engine.Tests;

public class FoundationTests
{
    [Fact]
    public void Workspace_resolves_paths_from_the_project_folder_and_round_trips_state()
    {
        var dir = TestEnvironment.NewFolder();
        var ws = new Workspace(Path.Combine(dir, "film.ftproject"));

        // Relative paths join the project folder with backslashes taken as separators; absolute
        // paths come back unchanged.
        Assert.Equal(Path.Combine(dir, "Sources", "a.mp4"), ws.Resolve("Sources/a.mp4"));
        Assert.Equal(Path.Combine(dir, "Sources", "b.mp4"), ws.Resolve("Sources\\b.mp4"));
        var absolute = Path.Combine(Path.GetTempPath(), "elsewhere.mp4");
        Assert.Equal(absolute, ws.Resolve(absolute));
        Assert.Equal(Path.Combine(dir, ProjectWorkspaceStorage.FolderName), ws.InternalDir);
        Assert.StartsWith(ws.InternalDir, ws.WorkDir);

        var state = ws.LoadState();
        Assert.Empty(state.Sources);
        // Saved as "Clip1", the entry reloads through a new workspace as "clip1" and "CLIP1", so
        // state keys ignore case.
        state.Sources["Clip1"] = new FcSourceState { LocalFile = "Sources/clip1.mp4", Width = 1920, Height = 1080 };
        ws.SaveState(state);

        var reloaded = new Workspace(Path.Combine(dir, "film.ftproject")).LoadState();
        Assert.Equal(1080, reloaded.Sources["clip1"].Height);
        Assert.Equal("Sources/clip1.mp4", reloaded.Sources["CLIP1"].LocalFile);
    }

    [Fact]
    public void ToolLocator_prefers_its_own_tools_folder_then_path_and_reports_a_missing_tool_as_null()
    {
        // With nothing in its own folder, ffmpeg and ffprobe come from PATH, and an absent
        // RealEsrgan is null.
        var empty = new ToolLocator(TestEnvironment.NewFolder());
        Assert.Equal("/usr/bin/ffmpeg", empty.FfmpegPath);
        Assert.NotNull(empty.FfprobePath);
        Assert.Null(empty.RealEsrganPath);

        var own = TestEnvironment.NewFolder();
        Directory.CreateDirectory(Path.Combine(own, "ffmpeg", "bin"));
        var installed = Path.Combine(own, "ffmpeg", "bin", "ffmpeg");
        // An empty file at ffmpeg/bin/ffmpeg in its own folder is enough to win over PATH.
        File.WriteAllText(installed, "");
        Assert.Equal(installed, new ToolLocator(own).FfmpegPath);
    }

    [Fact]
    public async Task ProcessRunner_returns_exit_code_and_output_and_reports_failures()
    {
        var logged = new List<string>();
        var runner = new ProcessRunner(logged.Add);

        // Without streaming, stdout and stderr both land in Output and nothing is logged; exit
        // code 3 comes back as is.
        var result = await runner.RunWithResultAsync("sh", ["-c", "echo out; echo err 1>&2; exit 3"], streamOutput: false);
        Assert.Equal(3, result.ExitCode);
        Assert.Contains("out", result.Output);
        Assert.Contains("err", result.Output);
        Assert.Empty(logged);

        // Streamed lines go to the log callback, while CaptureAsync returns stdout only.
        Assert.Equal(0, await runner.RunAsync("sh", ["-c", "echo streamed"]));
        Assert.Contains("streamed", logged);
        Assert.Equal("only stdout", (await runner.CaptureAsync("sh", ["-c", "echo only stdout; echo noise 1>&2"])).Trim());

        // quietConsole still logs a non-zero exit, and a null tool path throws.
        Assert.Equal(5, await runner.RunAsync("sh", ["-c", "exit 5"], quietConsole: true));
        Assert.Contains(logged, l => l.Contains("exited with code 5"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => runner.RunAsync(null, ["x"]));
    }

    [Fact]
    public async Task A_cancelled_run_kills_its_process_tree()
    {
        var marker = Path.Combine(TestEnvironment.NewFolder(), "child.pid");
        using var cts = new CancellationTokenSource();
        // sh writes its background sleep's pid and waits on it. The marker can exist empty before
        // echo finishes, so the loop waits for content. Cancelling must also kill sleep, sh's
        // child, and the 200 ms pause lets the kill land.
        var run = new ProcessRunner(null).RunAsync("sh", ["-c", $"sleep 60 & echo $! > '{marker}'; wait"], cts.Token);
        while (!File.Exists(marker) || new FileInfo(marker).Length == 0) await Task.Delay(20);
        var child = int.Parse(File.ReadAllText(marker).Trim());

        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        await Task.Delay(200);
        Assert.False(IsAlive(child));
    }

    [Fact]
    public async Task MediaProbeService_reads_size_duration_rate_and_audio()
    {
        var dir = TestEnvironment.NewFolder();
        // One clip is 2 s at 320×240 and 25 fps with audio; the other is 1 s at 160×90 and 30 fps
        // with no audio.
        var withAudio = TestEnvironment.MakeClip(Path.Combine(dir, "a.mp4"), 2, 320, 240, 25);
        var silent = TestEnvironment.MakeClip(Path.Combine(dir, "b.mp4"), 1, 160, 90, 30, audio: false);
        var probe = new MediaProbeService(new ToolLocator(), null);

        var a = await probe.ProbeAsync(withAudio);
        Assert.Equal((320, 240), (a.Width, a.Height));
        Assert.InRange(a.DurationSeconds, 1.9, 2.2);
        Assert.Equal(25, a.Fps, 1);
        Assert.True(a.HasAudio);

        var b = await probe.ProbeAsync(silent);
        Assert.Equal((160, 90, false), (b.Width, b.Height, b.HasAudio));
        Assert.Equal(30, b.Fps, 1);
        await Assert.ThrowsAsync<FileNotFoundException>(() => probe.ProbeAsync(Path.Combine(dir, "missing.mp4")));
    }

    [Fact]
    public void HotkeySettings_saves_a_changed_binding_that_loads_back_as_text()
    {
        // Bindings store key flags as an int and load back as text. A disabled default drops out,
        // an untouched default like Ctrl+O stays, and a bare letter can't be assigned while F5
        // can.
        var settings = HotkeySettings.Load();
        settings.Bindings["project.save"] = (int)(HotkeyKeys.Control | HotkeyKeys.Shift | HotkeyKeys.K);
        settings.DisabledDefaults.Add("sources.download.full");
        settings.Save();

        var (overrideShortcuts, bindings) = HotkeySettings.LoadFormattedBindings();
        Assert.True(overrideShortcuts);
        Assert.Equal("Ctrl+Shift+K", bindings["project.save"]);
        Assert.Equal("Ctrl+O", bindings["project.open.project"]);
        Assert.False(bindings.ContainsKey("sources.download.full"));
        Assert.False(HotkeySettings.IsAssignable(HotkeyKeys.A));
        Assert.True(HotkeySettings.IsAssignable(HotkeyKeys.F5));
    }

    // A killed process can linger as a zombie until it is reaped; that counts as gone.
    private static bool IsAlive(int pid)
    {
        // The third field of /proc/<pid>/stat is the state letter, and a reaped process has no
        // entry at all.
        var stat = $"/proc/{pid}/stat";
        return File.Exists(stat) && File.ReadAllText(stat).Split(' ')[2] != "Z";
    }
}
