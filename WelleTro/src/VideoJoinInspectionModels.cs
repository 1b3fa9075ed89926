/*
 * Describes media files inspected before a join: per-file probe data with its streams, a
 * compatibility verdict, a normalization target and a normalization result. The media info type
 * picks its first video and audio stream by codec type, ignoring case, and builds short summaries
 * through the shared formatting helpers. Those helpers turn rate ratios, sample rates and channel
 * counts into readable text.
 */
namespace WelleTro;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public sealed class LosslessJoinMediaInfo
{
    public string FileName => System.IO.Path.GetFileName(FilePath);
    public string FilePath { get; init; } = "";
    public double DurationSeconds { get; init; }
    public long FileSizeBytes { get; init; }
    public IReadOnlyList<LosslessJoinStreamInfo> Streams { get; init; } = System.Array.Empty<LosslessJoinStreamInfo>();
    public LosslessJoinStreamInfo? Video => Streams.FirstOrDefault(x => x.CodecType.Equals("video", System.StringComparison.OrdinalIgnoreCase));
    public LosslessJoinStreamInfo? Audio => Streams.FirstOrDefault(x => x.CodecType.Equals("audio", System.StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Counts streams that are neither video nor audio. A second video or audio stream is not
    /// counted here, and Video and Audio skip it as well.
    /// </summary>
    public int ExtraStreamCount => Streams.Count(x => !x.CodecType.Equals("video", System.StringComparison.OrdinalIgnoreCase) && !x.CodecType.Equals("audio", System.StringComparison.OrdinalIgnoreCase));

    public string VideoSummary => Video is null
        ? "No video"
        : $"{Video.CodecName} {Video.Width}×{Video.Height} {FriendlyRate(Video.AvgFrameRate ?? Video.RFrameRate)} {Video.PixelFormat}".Trim();

    public string AudioSummary => Audio is null
        ? "No audio"
        : $"{Audio.CodecName} {VideoJoinFormat.SampleRate(Audio.SampleRate)} {VideoJoinFormat.ChannelsText(Audio.Channels, Audio.ChannelLayout)}".Trim();

    private static string FriendlyRate(string? ratio)
    {
        if (string.IsNullOrWhiteSpace(ratio)) return "";
        var value = VideoJoinFormat.ParseRate(ratio);
        // A rate that is non-positive or does not parse is shown raw with "fps" appended, so "0/0"
        // becomes "0/0fps". "30000/1001" becomes "29.97fps".
        return value is > 0 ? $"{value.Value:0.###}fps" : ratio + "fps";
    }
}

internal static class VideoJoinFormat
{
    /// <summary>
    /// "48000" gives "48kHz" and "44100" gives "44.1kHz". Text that is not a positive integer is
    /// returned unchanged, and null becomes empty.
    /// </summary>
    public static string SampleRate(string? rate)
        => int.TryParse(rate, out var value) && value > 0 ? $"{value / 1000.0:0.#}kHz" : rate ?? "";

    public static string ChannelsText(int? channels, string? layout)
    {
        var channelText = channels is > 0 ? $"{channels}ch" : "";
        if (string.IsNullOrWhiteSpace(layout)) return channelText;
        // Two channels with "stereo" give "2ch stereo". With no positive count only the layout is
        // returned, and with no layout only the count.
        return string.IsNullOrWhiteSpace(channelText) ? layout : channelText + " " + layout;
    }

    public static double? ParseRate(string? ratio)
    {
        if (string.IsNullOrWhiteSpace(ratio))
            return null;
        var parts = ratio.Split('/');
        // The ratio is parsed with invariant culture, so "." is the decimal separator on any
        // locale. A near-zero denominator skips division.
        if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator)
            && System.Math.Abs(denominator) > double.Epsilon)
        {
            return numerator / denominator;
        }

        // A zero-denominator ratio falls through to here and fails, because the text still
        // contains "/", giving null. A plain "25" parses directly to 25.
        return double.TryParse(ratio, NumberStyles.Float, CultureInfo.InvariantCulture, out var direct) ? direct : null;
    }
}

public sealed class LosslessJoinStreamInfo
{
    public int Index { get; init; }
    public string CodecType { get; init; } = "";
    public string CodecName { get; init; } = "";
    public string? Profile { get; init; }
    public int? Level { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public string? PixelFormat { get; init; }
    public string? RFrameRate { get; init; }
    public string? AvgFrameRate { get; init; }
    public string? TimeBase { get; init; }
    public string? SampleAspectRatio { get; init; }
    public string? ColorRange { get; init; }
    public string? ColorSpace { get; init; }
    public string? ColorTransfer { get; init; }
    public string? ColorPrimaries { get; init; }
    public string? SampleFormat { get; init; }
    public string? SampleRate { get; init; }
    public int? Channels { get; init; }
    public string? ChannelLayout { get; init; }
    public string? ExtraDataHash { get; init; }
}

public sealed class LosslessJoinCompatibilityResult
{
    public bool IsCompatible { get; init; }
    public string? BaselineFilePath { get; init; }
    public IReadOnlyList<string> Issues { get; init; } = System.Array.Empty<string>();
    public IReadOnlyDictionary<string, IReadOnlyList<string>> FileIssues { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>(System.StringComparer.OrdinalIgnoreCase);
}

public sealed class JoinNormalizeTarget
{
    public int Width { get; init; }
    public int Height { get; init; }
    public double FramesPerSecond { get; init; }
    public string PixelFormat { get; init; } = "yuv420p";
    public int AudioSampleRate { get; init; }
    public int AudioChannels { get; init; }

    public string FpsText => FramesPerSecond.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// One channel is "mono" and two are "stereo". Any other count, for example 6, becomes "6
    /// channels".
    /// </summary>
    public string AudioLayout => AudioChannels switch { 1 => "mono", 2 => "stereo", _ => $"{AudioChannels} channels" };
    /// <summary>
    /// A typical result is "1920×1080 30fps H.264 yuv420p + AAC 48kHz stereo".
    /// </summary>
    public string Summary => $"{Width}×{Height} {FramesPerSecond:0.###}fps H.264 {PixelFormat} + AAC {AudioSampleRate / 1000.0:0.#}kHz {AudioLayout}";
}

public sealed class NormalizeJoinResult
{
    public string OutputPath { get; init; } = "";
    public IReadOnlyList<double> SegmentDurations { get; init; } = System.Array.Empty<double>();
}
