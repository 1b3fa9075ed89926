using System.Globalization;
using System.Text.Json;

namespace WelleTro;

public sealed class ProbeInfo
{
    public int Width { get; set; }
    public int Height { get; set; }
    public double DurationSeconds { get; set; }
    public double Fps { get; set; }
    public bool HasAudio { get; set; }
}

/// <summary>
/// Reads a media file's picture size, length, frame rate and audio presence from ffprobe's JSON.
/// </summary>
public sealed class MediaProbeService
{
    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;

    public MediaProbeService(ToolLocator tools, Action<string>? log)
    {
        _tools = tools;
        _runner = new ProcessRunner(log);
    }

    public async Task<ProbeInfo> ProbeAsync(string path, CancellationToken ct = default)
    {
        if (_tools.FfprobePath is null) throw new InvalidOperationException("ffprobe was not found. Click Setup / Update Tools first.");
        if (!File.Exists(path)) throw new FileNotFoundException("Media file not found: " + path, path);
        var json = await _runner.CaptureAsync(_tools.FfprobePath, ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", path], ct).ConfigureAwait(false);
        // Empty output parses as an empty object and ends in the "no media streams" error instead
        // of a JSON exception.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("streams", out var streams) || streams.GetArrayLength() == 0)
            throw new InvalidOperationException("ffprobe found no media streams in " + Path.GetFileName(path) + ".");

        var info = new ProbeInfo();
        double streamDuration = 0;
        foreach (var stream in streams.EnumerateArray())
        {
            var type = stream.TryGetProperty("codec_type", out var t) ? t.GetString() : null;
            if (type == "audio")
            {
                info.HasAudio = true;
            }
            else if (type == "video" && info.Width == 0)
            {
                info.Width = stream.TryGetProperty("width", out var w) ? w.GetInt32() : 0;
                info.Height = stream.TryGetProperty("height", out var h) ? h.GetInt32() : 0;
                // avg_frame_rate comes first. When it is missing, unparsable or "0/0",
                // r_frame_rate is used.
                info.Fps = Rate(stream, "avg_frame_rate") is > 0 and var avg ? avg : Rate(stream, "r_frame_rate");
                streamDuration = Number(stream, "duration");
            }
        }
        // The container duration wins; otherwise the first video stream's duration; 0 when neither
        // is known.
        info.DurationSeconds = root.TryGetProperty("format", out var format) && Number(format, "duration") is > 0 and var d ? d : streamDuration;
        return info;
    }

    /// <summary>
    /// ToString covers a value written as a JSON string or a number. Missing or unparsable values
    /// give 0.
    /// </summary>
    private static double Number(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;

    // Frame rates come as fractions such as "30000/1001"; "0/0" means unknown.
    private static double Rate(JsonElement stream, string name)
    {
        if (!stream.TryGetProperty(name, out var value)) return 0;
        var parts = (value.GetString() ?? "").Split('/');
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)) return 0;
        if (parts.Length == 1) return num;
        // "30000/1001" gives 29.97 and "25" gives 25. A zero or negative denominator gives 0.
        return double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den) && den > 0 ? num / den : 0;
    }
}
