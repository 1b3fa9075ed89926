/*
 * Runs the upscale as a pipeline of external tools. UpscaleAsync probes the input and picks an
 * output size and Real-ESRGAN model. For each chunk not yet on disk, it calls FFmpeg to extract
 * PNG frames, Real-ESRGAN to enlarge them and FFmpeg again to fit and encode them; a final FFmpeg
 * concat then adds the audio. AiUpscaleJobStore gets the part count up front and an update after
 * each newly encoded chunk, while the optional IProgress callback hears about every stage.
 * AiUpscaleOutputRecipeStore is called around the final move: the marker is deleted before the
 * output is replaced and written afterwards, so it records the finished file's length and write
 * time.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// Upscales a video with Real-ESRGAN (realesrgan-ncnn-vulkan): the input is cut into chunks, each
/// chunk's frames are extracted, upscaled by the model and encoded to the target size, and the
/// chunks are joined with the input's audio. Finished chunks stay in the job's work folder, so a
/// paused job resumes where it stopped; a finished output gets a recipe marker.
/// </summary>
public sealed class AiVideoUpscaleService
{
    /// <summary>
    /// Chunk length in seconds; with the frame rate it sets the frames per chunk, e.g. 29.97 fps
    /// gives round(299.7) = 300 frames.
    /// </summary>
    private const double ChunkSeconds = 10;
    /// <summary>
    /// Matched case-insensitively, so .MP4 and .mp4 both count.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".webm", ".mov", ".avi", ".m4v", ".wmv", ".mpg", ".mpeg", ".ts", ".flv"
    };

    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;
    private readonly Action<string> _log;

    public AiVideoUpscaleService(ToolLocator tools, Action<string> log)
    {
        _tools = tools;
        // A null log becomes a no-op, so later _log calls need no null check; the runner writes to
        // the same sink.
        _log = log ?? (_ => { });
        _runner = new ProcessRunner(_log);
    }

    /// <summary>
    /// Judged by extension only; a path without one yields an empty extension and returns false.
    /// </summary>
    public static bool IsSupportedVideo(string path) => VideoExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// DoubleSize doubles the picture; UltraHd2160 fits it into 3840x2160. A
    /// <paramref name="requiredHeight"/> above the target raises it, keeping the aspect.
    /// </summary>
    public async Task UpscaleAsync(
        string input,
        string output,
        AiUpscaleProfile profile,
        AiVideoUpscaleTarget target,
        CancellationToken ct,
        IProgress<AiVideoUpscaleProgress>? progress = null,
        AiUpscaleResumeMode resumeMode = AiUpscaleResumeMode.Resume,
        int requiredHeight = 0)
    {
        if (_tools.FfmpegPath is null || _tools.FfprobePath is null)
            throw new InvalidOperationException("FFmpeg/FFprobe are required for AI upscaling. Run Setup / Update Tools.");
        var esrgan = _tools.RealEsrganPath ?? throw new InvalidOperationException("Real-ESRGAN is required for AI upscaling. Run Setup / Update Tools.");
        if (!File.Exists(input)) throw new FileNotFoundException("Video to upscale was not found.", input);
        var info = await new MediaProbeService(_tools, _log).ProbeAsync(input, ct).ConfigureAwait(false);
        if (info.Width <= 0 || info.Height <= 0) throw new InvalidOperationException("The video to upscale has no picture: " + input);
        // A probe reporting 0.1 fps or less falls back to 30 fps, so frame counts and seek times
        // stay finite.
        var fps = info.Fps > 0.1 ? info.Fps : 30;
        var (width, height, padWidth, padHeight) = TargetSize(info.Width, info.Height, target, requiredHeight);
        // The larger of the two axis ratios, used only to choose the model scale; e.g. 1280x720 to
        // 3840x2160 gives 3.
        var factor = Math.Max(width / (double)info.Width, height / (double)info.Height);
        var (model, scale) = Model(profile, factor);

        // The job supplies the work folder that holds the chunks and frame folders, and it is
        // closed with Complete once the output is in place.
        var job = AiUpscaleJobStore.OpenStandalone(input, output, profile, target, resumeMode);
        var work = job.WorkDirectory;
        Directory.CreateDirectory(work);
        // Example: 65 s at 29.97 fps gives 1948 frames, 300 per chunk and ceil(6.49) = 7 chunks,
        // the last holding 148 frames; Math.Max keeps a zero-length probe at one frame and one
        // chunk.
        var totalFrames = Math.Max(1, (int)Math.Round(info.DurationSeconds * fps));
        var framesPerChunk = Math.Max(1, (int)Math.Round(ChunkSeconds * fps));
        var chunkCount = (int)Math.Ceiling(totalFrames / (double)framesPerChunk);
        AiUpscaleJobStore.Update(job, "Upscaling", partCount: chunkCount);
        _log($"AI upscale {Path.GetFileName(input)}: {info.Width}x{info.Height} → {padWidth}x{padHeight} with {model} x{scale}, {chunkCount} chunk(s).");

        var clock = Stopwatch.StartNew();
        var aiFramesDone = 0;
        var chunks = new List<string>();
        for (var c = 0; c < chunkCount; c++)
        {
            ct.ThrowIfCancellationRequested();
            var chunk = Path.Combine(work, $"chunk_{c:00000}.mp4");
            chunks.Add(chunk);
            var first = c * framesPerChunk;
            var frames = Math.Min(framesPerChunk, totalFrames - first);
            // A chunk file exists only once fully encoded, because it is renamed from its .partial
            // file, so a chunk from an earlier run is reused without running any tool.
            if (File.Exists(chunk))
            {
                progress?.Report(new AiVideoUpscaleProgress(100.0 * (c + 1) / chunkCount, "Reusing finished chunk", c + 1, chunkCount));
                continue;
            }
            var framesIn = Path.Combine(work, "frames_in");
            var framesOut = Path.Combine(work, "frames_out");
            // Emptied before each chunk so leftover PNGs from an interrupted run cannot join this
            // chunk's numbered sequence.
            ResetFolder(framesIn);
            ResetFolder(framesOut);
            progress?.Report(new AiVideoUpscaleProgress(100.0 * c / chunkCount, "Extracting frames", c + 1, chunkCount));
            // -ss before -i seeks the input to the chunk's first frame time, the fps filter makes
            // the rate constant and -frames:v stops after exactly this chunk's frames.
            await RunAsync(_tools.FfmpegPath, ["-y", "-hide_banner", "-loglevel", "error", "-nostdin", "-ss", Num(first / fps), "-i", input,
                "-map", "0:v:0", "-vf", $"fps={Num(fps)}", "-frames:v", frames.ToString(CultureInfo.InvariantCulture), Path.Combine(framesIn, "%08d.png")],
                "extracting frames", ct).ConfigureAwait(false);

            // The estimates divide wall-clock time since the start, including extraction and
            // encoding, by the AI frames done so far.
            progress?.Report(new AiVideoUpscaleProgress(100.0 * c / chunkCount, "AI upscaling frames", c + 1, chunkCount, true,
                EstimateRemaining(clock, aiFramesDone, totalFrames), aiFramesDone, totalFrames, SecondsPerFrame(clock, aiFramesDone)));
            await RunAsync(esrgan, ["-i", framesIn, "-o", framesOut, "-n", model, "-s", scale.ToString(CultureInfo.InvariantCulture), "-f", "png"],
                "upscaling frames", ct).ConfigureAwait(false);
            // Counts only frames extracted in this run; reused chunks add nothing.
            aiFramesDone += Directory.EnumerateFiles(framesIn, "*.png").Count();

            var partial = chunk + ".partial.mp4";
            // Lanczos scales the model's x2 or x4 frames to the exact even target size. It then
            // pads centred in black (a no-op when the pad equals the size) and forces square
            // pixels and yuv420p.
            var fit = $"scale={width}:{height}:flags=lanczos,pad={padWidth}:{padHeight}:(ow-iw)/2:(oh-ih)/2:color=black,setsar=1,format=yuv420p";
            await RunAsync(_tools.FfmpegPath, ["-y", "-hide_banner", "-loglevel", "error", "-nostdin", "-framerate", Num(fps), "-i", Path.Combine(framesOut, "%08d.png"),
                "-vf", fit, "-c:v", "libx264", "-preset", "medium", "-crf", "16", "-pix_fmt", "yuv420p", "-r", Num(fps), partial],
                "encoding the upscaled chunk", ct).ConfigureAwait(false);
            // Renaming only after a successful encode is what lets the existence check above trust
            // a chunk file.
            File.Move(partial, chunk, overwrite: true);
            ResetFolder(framesIn);
            ResetFolder(framesOut);
            // Recorded after the rename, so the stored count never includes a chunk that is not on
            // disk.
            AiUpscaleJobStore.Update(job, "Upscaling", completedParts: c + 1);
            progress?.Report(new AiVideoUpscaleProgress(100.0 * (c + 1) / chunkCount, "Chunk upscaled", c + 1, chunkCount, true,
                EstimateRemaining(clock, aiFramesDone, totalFrames), aiFramesDone, totalFrames, SecondsPerFrame(clock, aiFramesDone)));
        }

        var list = Path.Combine(work, "chunks.txt");
        // One concat line per chunk: backslashes become forward slashes and each single quote
        // becomes '\'' to survive FFmpeg's quoting. UTF-8 without a byte-order mark keeps the
        // first line clean.
        File.WriteAllLines(list, chunks.Select(x => "file '" + x.Replace('\\', '/').Replace("'", "'\\''") + "'"), new UTF8Encoding(false));
        var joined = Path.Combine(work, "joined.mp4");
        // -safe 0 lets the concat list use absolute paths.
        var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-nostdin", "-f", "concat", "-safe", "0", "-i", list };
        // With audio, the video is copied and the input's first audio track is re-encoded to 192k
        // AAC; -shortest ends the file with the shorter stream.
        if (info.HasAudio) args.AddRange(["-i", input, "-map", "0:v:0", "-map", "1:a:0", "-c:v", "copy", "-c:a", "aac", "-b:a", "192k", "-shortest"]);
        else args.AddRange(["-map", "0:v:0", "-c", "copy"]);
        // +faststart moves the MP4 index to the front of the file.
        args.AddRange(["-movflags", "+faststart", joined]);
        await RunAsync(_tools.FfmpegPath, args, "joining the upscaled chunks", ct).ConfigureAwait(false);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        // Deleted before the move so a stale marker never sits beside the new file; Write
        // afterwards reads the final length and write time.
        AiUpscaleOutputRecipeStore.DeleteMarker(output);
        File.Move(joined, output, overwrite: true);
        AiUpscaleOutputRecipeStore.Write(output, profile, target, model, scale);
        AiUpscaleJobStore.Complete(job);
        progress?.Report(new AiVideoUpscaleProgress(100, "Complete", chunkCount, chunkCount, true, 0, aiFramesDone, totalFrames, SecondsPerFrame(clock, aiFramesDone)));
        _log("✓ AI upscale complete: " + output);
    }

    /// <summary>
    /// Examples: 1440x1080 to UltraHd2160 fits by min(2.667, 2) = 2, giving 2880x2160 padded to
    /// 3840x2160. 1920x1080 with DoubleSize gives 3840x2160 unpadded. 1920x1080 to UltraHd2160 with
    /// requiredHeight 4320 grows to 7680x4320, which exceeds the frame and so is not padded.
    /// </summary>
    private static (int Width, int Height, int PadWidth, int PadHeight) TargetSize(int width, int height, AiVideoUpscaleTarget target, int requiredHeight)
    {
        double w, h;
        if (target == AiVideoUpscaleTarget.UltraHd2160)
        {
            var fit = Math.Min(3840.0 / width, 2160.0 / height);
            (w, h) = (width * fit, height * fit);
        }
        else (w, h) = (width * 2.0, height * 2.0);
        // Grows both sides by the same ratio, so the aspect ratio survives a required height.
        if (requiredHeight > h) (w, h) = (w * requiredHeight / h, requiredHeight);
        var outW = Even(w);
        var outH = Even(h);
        return target == AiVideoUpscaleTarget.UltraHd2160 && outW <= 3840 && outH <= 2160
            ? (outW, outH, 3840, 2160)
            : (outW, outH, outW, outH);
    }

    /// <summary>
    /// General footage uses the photographic x4plus model; animation, sprites and game footage use
    /// the lighter animevideov3 model, at x2 when that is enough.
    /// </summary>
    private static (string Model, int Scale) Model(AiUpscaleProfile profile, double factor)
        => profile == AiUpscaleProfile.General
            ? ("realesrgan-x4plus", 4)
            : ("realesr-animevideov3", factor <= 2.0001 ? 2 : 4);

    /// <summary>
    /// Any nonzero exit becomes an exception carrying the last six non-empty, trimmed output lines,
    /// which ends UpscaleAsync before the current chunk is renamed.
    /// </summary>
    private async Task RunAsync(string program, List<string> args, string what, CancellationToken ct)
    {
        var result = await _runner.RunWithResultAsync(program, args, ct, streamOutput: false).ConfigureAwait(false);
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"AI upscale failed while {what} (exit code {result.ExitCode}): " +
                string.Join(" ", result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(6)));
    }

    /// <summary>
    /// Null until a frame is done, so no rate is shown before the first chunk finishes.
    /// </summary>
    private static double? SecondsPerFrame(Stopwatch clock, int done) => done > 0 ? clock.Elapsed.TotalSeconds / done : null;

    /// <summary>
    /// Extrapolates the average rate: 300 frames in 600 s is 2 s per frame, so 1648 frames left
    /// give 3296 s.
    /// </summary>
    private static double? EstimateRemaining(Stopwatch clock, int done, int total)
        => done > 0 ? clock.Elapsed.TotalSeconds / done * Math.Max(0, total - done) : null;

    private static void ResetFolder(string folder)
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        Directory.CreateDirectory(folder);
    }

    private static int Even(double value)
    {
        var rounded = (int)Math.Round(value);
        // Rounds, bumps odd values up by one and never returns less than 2, e.g. 1081 becomes
        // 1082; libx264 with yuv420p needs even dimensions.
        return Math.Max(2, rounded + rounded % 2);
    }

    /// <summary>
    /// Invariant culture with at most six decimals and no trailing zeros, e.g. 30 gives "30" and
    /// 29.97 gives "29.97", so FFmpeg arguments never carry a comma.
    /// </summary>
    private static string Num(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}

/// <summary>
/// The marker beside an AI-upscaled file that records the recipe that made it. Only a file whose
/// marker has the current recipe version and still matches the file's size and time counts as
/// verified; older outputs are regenerated, not reused.
/// </summary>
public static class AiUpscaleOutputRecipeStore
{
    /// <summary>
    /// A marker with any other version fails IsVerifiedCurrent.
    /// </summary>
    private const int CurrentRecipeVersion = 2;

    private sealed class Marker
    {
        [JsonPropertyName("recipe_version")] public int RecipeVersion { get; set; }
        [JsonPropertyName("profile")] public string Profile { get; set; } = "";
        [JsonPropertyName("target")] public string Target { get; set; } = "";
        [JsonPropertyName("model")] public string Model { get; set; } = "";
        [JsonPropertyName("scale")] public int Scale { get; set; }
        [JsonPropertyName("output_length")] public long OutputLength { get; set; }
        [JsonPropertyName("output_write_utc_ticks")] public long OutputWriteUtcTicks { get; set; }
        [JsonPropertyName("created_utc")] public DateTime CreatedUtc { get; set; }
    }

    /// <summary>
    /// The marker sits next to the output, named after its full path plus .ai-recipe.json.
    /// </summary>
    private static string MarkerPath(string output) => Path.GetFullPath(output) + ".ai-recipe.json";

    public static void Write(string output, AiUpscaleProfile profile, AiVideoUpscaleTarget target, string model, int scale)
    {
        // Must run after the output is in place, because the length and write time read here are
        // what IsVerifiedCurrent compares later.
        var file = new FileInfo(output);
        FcJson.Save(MarkerPath(output), new Marker
        {
            RecipeVersion = CurrentRecipeVersion, Profile = profile.ToString(), Target = target.ToString(), Model = model, Scale = scale,
            OutputLength = file.Length, OutputWriteUtcTicks = file.LastWriteTimeUtc.Ticks, CreatedUtc = DateTime.UtcNow
        });
    }

    public static bool IsVerifiedCurrent(string output)
    {
        // A malformed or unreadable marker throws into the catch and counts as not verified.
        try
        {
            var file = new FileInfo(output);
            if (!file.Exists || !File.Exists(MarkerPath(output))) return false;
            var marker = FcJson.Load<Marker>(MarkerPath(output));
            // Any rewrite that changes the length or last-write time invalidates the marker;
            // profile, target and model are stored but not compared here.
            return marker.RecipeVersion == CurrentRecipeVersion && marker.OutputLength == file.Length && marker.OutputWriteUtcTicks == file.LastWriteTimeUtc.Ticks;
        }
        catch { return false; }
    }

    public static void DeleteMarker(string output)
    {
        // Delete failures are swallowed, so a locked marker does not stop the caller.
        try { if (File.Exists(MarkerPath(output))) File.Delete(MarkerPath(output)); } catch { }
    }
}
