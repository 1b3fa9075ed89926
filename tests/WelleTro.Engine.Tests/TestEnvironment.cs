using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace WelleTro.Engine.Tests;

/// <summary>
/// Shared test helpers: the per-user settings folder of the engine points at a temporary folder
/// for the whole test run, and media is made with ffmpeg's test sources.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var home = Path.Combine(Path.GetTempPath(), "welletro-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("WELTETEC_LAN_PROBE_ADDRESS", "127.0.0.1");
    }

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "welletro-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Makes a clip from ffmpeg's lavfi test sources: a moving picture and, if asked, a tone.</summary>
    public static string MakeClip(string path, double seconds, int width = 320, int height = 240, int fps = 25, bool audio = true)
    {
        var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", $"testsrc2=size={width}x{height}:rate={fps}:duration={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}" };
        if (audio) args.AddRange(["-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}"]);
        args.AddRange(["-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p"]);
        if (audio) args.AddRange(["-c:a", "aac", "-shortest"]);
        args.Add(path);
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + err);
        return path;
    }
}
