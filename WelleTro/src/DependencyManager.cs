/*
 * Installs the chosen external tools into one subfolder per tool under a tools directory, handling
 * one tool at a time. For each selected tool the work is skipped when every expected program is
 * already found under its folder, unless Force is set. Otherwise the release file is copied from
 * the app's bundled "tools" folder when present, or downloaded, into a fresh staging folder. There
 * it is unpacked and checked for every expected program, and only then does it replace the tool's
 * folder. The staging folder is deleted afterwards in every case, so a failure before the swap
 * leaves the existing install as it was.
 */
using System.IO.Compression;

namespace WelleTro;

/// <summary>
/// Which tools Setup / Update Tools installs; Force reinstalls tools that are already present.
/// </summary>
public sealed record DependencyInstallSelection(bool YtDlp, bool Deno, bool FFmpeg, bool AITools, bool Force = false);

/// <summary>
/// Installs or updates the external tools in the program's own tools folder, where ToolLocator
/// looks before PATH. Each tool is fetched from its release address in DownloadUrls (an archive
/// or the program itself); a copy of that file in the program's own "tools" folder is used
/// instead of downloading.
/// </summary>
public sealed class DependencyManager
{
    private readonly Action<string> _log;
    private readonly string _toolsDirectory;

    public DependencyManager(Action<string> log, string? toolsDirectory = null)
    {
        _log = log;
        // A null, empty or whitespace toolsDirectory falls back to
        // ToolLocator.DefaultToolsDirectory.
        _toolsDirectory = string.IsNullOrWhiteSpace(toolsDirectory) ? ToolLocator.DefaultToolsDirectory : toolsDirectory;
    }

    /// <summary>
    /// Keys match ignoring case and must cover every key InstallOrUpdateAsync can add, or the
    /// lookup throws. Each address is chosen once per instance from the running OS. The file name
    /// at the end of its path decides how it is unpacked: ".zip" is extracted, a name containing
    /// ".tar" goes to tar, and anything else is treated as the bare program.
    /// </summary>
    public Dictionary<string, string> DownloadUrls { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["yt-dlp"] = OperatingSystem.IsWindows()
            ? "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe"
            : "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp_linux",
        ["deno"] = OperatingSystem.IsWindows()
            ? "https://github.com/denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip"
            : "https://github.com/denoland/deno/releases/latest/download/deno-x86_64-unknown-linux-gnu.zip",
        ["ffmpeg"] = OperatingSystem.IsWindows()
            ? "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip"
            : "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-linux64-gpl.tar.xz",
        ["realesrgan"] = OperatingSystem.IsWindows()
            ? "https://github.com/xinntao/Real-ESRGAN/releases/download/v0.2.5.0/realesrgan-ncnn-vulkan-20220424-windows.zip"
            : "https://github.com/xinntao/Real-ESRGAN/releases/download/v0.2.5.0/realesrgan-ncnn-vulkan-20220424-ubuntu.zip"
    };

    /// <summary>
    /// appDirectory is only used to look for a bundled copy in its "tools" subfolder. Exceptions
    /// from a download, from unpacking or from a missing program propagate and stop the remaining
    /// tools.
    /// </summary>
    public async Task InstallOrUpdateAsync(string appDirectory, DependencyInstallSelection selection, CancellationToken ct)
    {
        Directory.CreateDirectory(_toolsDirectory);
        // Each entry pairs a DownloadUrls key, which is also the tool's subfolder name, with the
        // programs that must all be present; ffmpeg requires both ffmpeg and ffprobe.
        var tools = new List<(string Key, string[] Programs)>();
        if (selection.YtDlp) tools.Add(("yt-dlp", ["yt-dlp"]));
        if (selection.Deno) tools.Add(("deno", ["deno"]));
        if (selection.FFmpeg) tools.Add(("ffmpeg", ["ffmpeg", "ffprobe"]));
        if (selection.AITools) tools.Add(("realesrgan", ["realesrgan-ncnn-vulkan"]));

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("WelleTro/1.0");
        foreach (var (key, programs) in tools)
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(_toolsDirectory, key);
            // The presence check searches the tool's folder recursively, so a program nested
            // inside an unpacked archive's subfolder counts as installed.
            if (!selection.Force && programs.All(p => FindProgram(target, p) is not null))
            {
                _log($"✓ {key} is already installed in {target}.");
                continue;
            }

            var url = DownloadUrls[key];
            // For example, a path ending in "/tool.tar.xz" gives "tool.tar.xz", which later takes
            // the tar branch.
            var fileName = Path.GetFileName(new Uri(url).AbsolutePath);
            // The staging folder starts with a dot and carries the key plus 8 hex characters of a
            // new GUID, so runs do not collide. It lies in the tools directory, beside the target,
            // so the final move stays on one volume.
            var staging = Path.Combine(_toolsDirectory, "." + key + "_" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(staging);
            try
            {
                var download = Path.Combine(staging, fileName);
                // A bundled copy is only recognised when it has exactly the file name from the
                // download address.
                var bundled = Path.Combine(appDirectory, "tools", fileName);
                if (File.Exists(bundled))
                {
                    _log($"Installing {key} from the bundled {bundled}…");
                    File.Copy(bundled, download);
                }
                else
                {
                    _log($"Downloading {key} from {url}…");
                    // ResponseHeadersRead streams the body to disk instead of buffering it, and
                    // EnsureSuccessStatusCode throws on a non-success reply.
                    using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    await using (var file = File.Create(download))
                        await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
                }

                var unpacked = Path.Combine(staging, "unpacked");
                Directory.CreateDirectory(unpacked);
                if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    ZipFile.ExtractToDirectory(download, unpacked, overwriteFiles: true);
                }
                else if (fileName.Contains(".tar", StringComparison.OrdinalIgnoreCase))
                {
                    // A non-zero exit code from tar becomes an exception, which leaves the current
                    // install untouched.
                    var code = await new ProcessRunner(_log).RunAsync("tar", ["-xf", download, "-C", unpacked], ct).ConfigureAwait(false);
                    if (code != 0) throw new InvalidOperationException($"The {key} archive could not be unpacked.");
                }
                else
                {
                    // A bare program download is stored under the program's own name.
                    File.Move(download, Path.Combine(unpacked, ExecutableName(programs[0])));
                }

                // Every program must exist somewhere in the unpacked tree. Off Windows, the
                // execute bits for user, group and others are added while the existing mode bits
                // are kept.
                foreach (var program in programs)
                {
                    var found = FindProgram(unpacked, program)
                                ?? throw new InvalidOperationException($"The downloaded {key} package does not contain {ExecutableName(program)}.");
                    if (!OperatingSystem.IsWindows())
                        File.SetUnixFileMode(found, File.GetUnixFileMode(found) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                }

                // The old folder is only deleted after the new tree passed the check above.
                if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
                Directory.Move(unpacked, target);
                _log($"✓ {key} installed: {FindProgram(target, programs[0])}");
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the install's own exception.
                try { Directory.Delete(staging, recursive: true); } catch { }
            }
        }
    }

    private static string ExecutableName(string program) => OperatingSystem.IsWindows() ? program + ".exe" : program;

    /// <summary>
    /// Returns the first recursive match, or null when the folder is missing; for example, ffprobe
    /// is found even inside a nested bin folder.
    /// </summary>
    private static string? FindProgram(string directory, string program) =>
        Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, ExecutableName(program), SearchOption.AllDirectories).FirstOrDefault()
            : null;
}
