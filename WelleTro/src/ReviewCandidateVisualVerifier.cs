using System.Globalization;

namespace WelleTro;

/// <summary>
/// Verdict on one clip. Available is false when the question could not be answered locally, which
/// callers count as "unavailable" rather than as a failure. Confidences are null when no vision
/// model scored them.
/// </summary>
public sealed record ReviewVisualVerification(bool Available, bool Accepted, string Reason, double? RequestedVisualConfidence, double? BattleConfidence);

/// <summary>
/// Pixel check of a rendered or candidate clip. It samples frames with FFmpeg and judges what the
/// pixels alone can prove: the clip decodes, the picture is not blank and (unless low action is
/// acceptable) not frozen. Whether the frames show a requested or rejected subject needs a local
/// vision model; none ships with the program, so such a question is answered as unavailable.
/// </summary>
public sealed class ReviewCandidateVisualVerifier
{
    private const int SampleCount = 8;
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;

    public ReviewCandidateVisualVerifier(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
    }

    public async Task<ReviewVisualVerification> VerifyAsync(
        string videoFile,
        double durationSeconds,
        string requestedVisual,
        bool ignoreLowAction,
        bool requireVisualMatch,
        CancellationToken ct,
        IReadOnlyList<string>? rejectedVisuals = null,
        bool requireNormalized = true,
        bool useGenericReject = true)
    {
        if (_tools.FfmpegPath is null) return new(false, false, "FFmpeg is unavailable, so no frames could be sampled.", null, null);
        if (!File.Exists(videoFile)) return new(false, false, "The clip to verify does not exist.", null, null);
        var dir = Path.Combine(_workspace.InternalDir, "visual_verifier", FcHash.Short(Path.GetFullPath(videoFile) + "|" + File.GetLastWriteTimeUtc(videoFile).Ticks, 16));
        Directory.CreateDirectory(dir);
        // Normalized frames are letterboxed onto one 16:9 canvas, so clips of different shapes
        // compare alike; otherwise they are stretched to it.
        var filter = requireNormalized
            ? "scale=160:90:force_original_aspect_ratio=decrease,pad=160:90:(ow-iw)/2:(oh-ih)/2:black"
            : "scale=160:90";
        var runner = new ProcessRunner(_log);
        var frames = new List<byte[]>();
        var span = Math.Max(0.2, durationSeconds);
        for (var i = 0; i < SampleCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            var time = span * (i + 0.5) / SampleCount;
            var frame = Path.Combine(dir, $"f{i:00}_{(requireNormalized ? "n" : "s")}.jpg");
            if (!File.Exists(frame))
            {
                var code = await runner.RunAsync(_tools.FfmpegPath, ["-hide_banner", "-loglevel", "error", "-ss", time.ToString("0.###", CultureInfo.InvariantCulture), "-i", videoFile, "-frames:v", "1", "-vf", filter, "-y", frame], ct).ConfigureAwait(false);
                if (code != 0 || !File.Exists(frame)) continue;
            }
            try { frames.Add(FrameLuma.Read(frame)); } catch { }
        }
        if (frames.Count < 2) return new(false, false, $"Only {frames.Count} of {SampleCount} frames could be decoded.", null, null);

        var brightness = frames.Average(FrameLuma.Mean);
        var motion = Enumerable.Range(1, frames.Count - 1).Average(i => FrameLuma.Difference(frames[i - 1], frames[i]));
        var measured = $"{frames.Count} frames, brightness {brightness:0.00}, motion {motion:0.000}";
        if (useGenericReject && brightness < 0.04)
            return new(true, false, $"The picture is black or blank ({measured}).", null, null);
        if (useGenericReject && !ignoreLowAction && motion < 0.002)
            return new(true, false, $"The picture is frozen or static ({measured}).", null, null);

        var rejects = (rejectedVisuals ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        if (requireVisualMatch || rejects.Count > 0)
        {
            var question = requireVisualMatch ? $"shows “{requestedVisual}”" : "avoids " + string.Join("; ", rejects);
            return new(false, false, $"Pixels decode with a live picture ({measured}), but no local vision model is installed to confirm that it {question}.", null, null);
        }
        return new(true, true, $"Live picture confirmed ({measured}).", null, null);
    }
}
