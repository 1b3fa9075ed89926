namespace WelleTro;

/// <summary>
/// Finds the external programs that the engine drives: the program's own tools folder first
/// (where Setup / Update Tools installs them), then PATH. A missing tool is null.
/// </summary>
public sealed class ToolLocator
{
    private readonly string _toolsDirectory;

    public ToolLocator(string? toolsDirectory = null)
    {
        _toolsDirectory = string.IsNullOrWhiteSpace(toolsDirectory) ? DefaultToolsDirectory : toolsDirectory;
    }

    public static string DefaultToolsDirectory => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "tools");

    public string ToolsDirectory => _toolsDirectory;
    public string? FfmpegPath => Find("ffmpeg");
    public string? FfprobePath => Find("ffprobe");
    public string? YtDlpPath => Find("yt-dlp");
    public string? DenoPath => Find("deno");
    public string? RealEsrganPath => Find("realesrgan-ncnn-vulkan");

    private string? Find(string name)
    {
        var fileName = OperatingSystem.IsWindows() ? name + ".exe" : name;
        if (Directory.Exists(_toolsDirectory))
        {
            var own = Directory.EnumerateFiles(_toolsDirectory, fileName, SearchOption.AllDirectories).FirstOrDefault();
            if (own != null) return own;
        }
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir.Trim('"'), fileName);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { }
        }
        return null;
    }
}
