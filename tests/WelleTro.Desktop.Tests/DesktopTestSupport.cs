/*
 * Shared harness for the desktop tests: one headless Avalonia session runs the program's own
 * DesktopApp, with parallel tests off so they take turns on it. Before any test runs, a module
 * initializer points per-user data at a temp folder and marks the first run as done. Run, Until,
 * Find and Prop then drive and read windows, and MakeClip generates media with ffmpeg.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Threading;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelleTro.Desktop.Tests;

/// <summary>The desktop program's own application on Avalonia's headless platform.</summary>
public static class TestEntry
{
    /// <summary>
    /// HeadlessUnitTestSession.StartNew finds the app through this static BuildAvaloniaApp method
    /// on the type it is given.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure(() => new DesktopApp([])).UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

internal static class Desk
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestEntry));

    /// <summary>The per-user settings folder is temporary for the whole run, and the welcome window counts as shown.</summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var home = NewFolder();
        // On Linux, .NET takes the local application data folder from XDG_DATA_HOME, so settings
        // land in the temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("WELTETEC_LAN_PROBE_ADDRESS", "127.0.0.1");
        Directory.CreateDirectory(Path.Combine(home, "IxvoTro", "VideoStudio"));
        File.WriteAllText(Path.Combine(home, "IxvoTro", "VideoStudio", "first-run-complete.json"), "{}");
    }

    /// <summary>
    /// The test runs on the session's UI thread, and GetResult blocks the synchronous xUnit test
    /// until it ends, rethrowing its exception unwrapped.
    /// </summary>
    public static void Run(Func<Task> test) => Session.Dispatch(async () => { await test(); return true; }, CancellationToken.None).GetAwaiter().GetResult();

    public static string NewFolder() => Directory.CreateTempSubdirectory("welletro-desktop-").FullName;

    /// <summary>Lets the dispatcher run until the condition holds (a window loading, a timer poll).</summary>
    public static async Task Until(Func<bool> done, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        // An already true condition returns at once; otherwise dispatcher jobs run every 50 ms
        // until the limit, about 600 polls at the default 30 s.
        while (!done())
        {
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException();
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    public static T Find<T>(ILogical root, Func<T, bool> match) => root.GetLogicalDescendants().OfType<T>().First(match);

    /// <summary>
    /// Rows are read by property name; a missing property throws.
    /// </summary>
    public static object? Prop(object row, string name) => row.GetType().GetProperty(name)!.GetValue(row);

    /// <summary>A clip from ffmpeg's test sources: a moving picture and a tone.</summary>
    public static string MakeClip(string path, double seconds)
    {
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-y", "-loglevel", "error", "-f", "lavfi", "-i", $"testsrc2=size=320x240:rate=25:duration={seconds}",
                     "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path })
            info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        // Stderr is read to the end before waiting, so a full pipe can't stall ffmpeg.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + err);
        return path;
    }
}
