namespace WelleTro;

/// <summary>
/// Renders the playable candidate clips of a Review Session: a source range in the project's own
/// preview frame (9:16 for a Shorts project), with the source's audio, through the renderer.
/// </summary>
public static class ReviewClipRenderService
{
    public static async Task<string> RenderCandidateClipAsync(Workspace ws, FcProject project, string sourceId, double seconds,
        double clipDuration, string output, CancellationToken ct)
    {
        if (clipDuration <= 0) throw new ArgumentOutOfRangeException(nameof(clipDuration), "A candidate clip needs a duration.");
        var clip = new FcProject
        {
            ProjectName = project.ProjectName,
            Fps = project.Fps,
            OutputLayout = project.OutputLayout,
            Sources = project.Sources,
            MixSourceAudio = true,
            MixProjectMusic = false,
            AutoBuildNarration = false,
            SourceAudioVolume = project.SourceAudioVolume,
            Timeline = [new FcTimelineItem { Id = "candidate", SourceId = sourceId, SourceStart = Math.Max(0, seconds), Duration = clipDuration }]
        };
        return await new RendererService(ws, new ToolLocator(), McpBridgeRuntime.Log)
            .RenderClipAsync(clip, ws.LoadState(), output, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// What the rendered clip holds, read back with ffprobe ("1280x720 30fps 3.000s + audio"); empty
    /// when it holds no picture.
    /// </summary>
    public static string DescribeRenderProof(string clipFile)
    {
        try
        {
            var info = new MediaProbeService(new ToolLocator(), null).ProbeAsync(clipFile).GetAwaiter().GetResult();
            if (info.Width <= 0 || info.Height <= 0 || info.DurationSeconds <= 0) return "";
            return FormattableString.Invariant($"{info.Width}x{info.Height} {info.Fps:0.##}fps {info.DurationSeconds:0.000}s{(info.HasAudio ? " + audio" : "")}");
        }
        catch (Exception ex) when (ex is InvalidOperationException or FileNotFoundException or System.Text.Json.JsonException)
        {
            return "";
        }
    }
}
