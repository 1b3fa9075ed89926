/*
 * Records a screen, region or window with an FFmpeg gdigrab process writing a temporary MKV, while
 * optional NAudio WASAPI tracks record system loopback and microphone audio into WAV files
 * alongside it. StartAsync launches video first, probing NVENC once and retrying with libx264 if
 * the hardware encoder dies at startup, then starts audio. StopAndFinalizeAsync stops audio, asks
 * FFmpeg to quit, then remuxes video plus any non-empty audio (offset by start-time differences,
 * mixed when there are two) into an MP4 in the sources folder. AbortAsync and DisposeAsync tear
 * everything down without producing output; all paths delete the per-capture temp folder.
 */
using System.Diagnostics;
using System.Globalization;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace WelleTro;

public sealed class ScreenCaptureRecorder : IAsyncDisposable
{
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;
    private Process? _videoProcess;
    private Task? _stdoutTask;
    private Task? _stderrTask;
    private AudioTrack? _systemAudio;
    private AudioTrack? _microphone;
    private string? _tempDir;
    private string? _videoTemp;
    private DateTime _videoStartUtc;
    private ScreenCaptureSpec? _spec;
    private bool _stopping;
    /// <summary>
    /// Cached NVENC probe result: null until the first SupportsNvencAsync call, then fixed for the
    /// lifetime of this recorder, including failures.
    /// </summary>
    private bool? _nvencUsable;

    public bool IsRecording => _videoProcess is { HasExited: false };

    public ScreenCaptureRecorder(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
    }

    public async Task StartAsync(ScreenCaptureSpec spec, CancellationToken ct)
    {
        if (_tools.FfmpegPath is null) throw new InvalidOperationException("FFmpeg is required for screen capture. Use Setup / Update Tools first.");
        if (IsRecording) throw new InvalidOperationException("A capture is already running.");
        _spec = spec;
        // Each capture gets its own temp folder named by local time to the second, holding
        // video.mkv and the WAV files.
        _tempDir = Path.Combine(_workspace.WorkDir, "capture_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(_tempDir);
        _videoTemp = Path.Combine(_tempDir, "video.mkv");

        // Frame rate is clamped to 10–120, so a requested 5 fps becomes 10 and 240 becomes 120.
        var args = new List<string> { "-y", "-f", "gdigrab", "-framerate", Math.Clamp(spec.Fps, 10, 120).ToString(CultureInfo.InvariantCulture), "-draw_mouse", spec.IncludeCursor ? "1" : "0", "-rtbufsize", "512M" };
        if (spec.Kind == FcCaptureKind.Window)
        {
            if (spec.WindowHandle == IntPtr.Zero) throw new InvalidOperationException("Choose a window to capture.");
            // gdigrab selects a window by its handle in hex, e.g. handle 6699 becomes
            // "hwnd=0x1A2B".
            args.Add("-i"); args.Add("hwnd=0x" + spec.WindowHandle.ToInt64().ToString("X", CultureInfo.InvariantCulture));
        }
        else
        {
            if (spec.Bounds.Width <= 0 || spec.Bounds.Height <= 0) throw new InvalidOperationException("Choose a valid screen/region to capture.");
            args.AddRange(new[] { "-offset_x", spec.Bounds.X.ToString(CultureInfo.InvariantCulture), "-offset_y", spec.Bounds.Y.ToString(CultureInfo.InvariantCulture), "-video_size", $"{spec.Bounds.Width}x{spec.Bounds.Height}", "-i", "desktop" });
        }
        // Trims one pixel off odd dimensions (1367×769 becomes 1366×768), because yuv420p halves
        // chroma resolution and H.264 encoders reject odd sizes.
        args.AddRange(new[] { "-vf", "crop=trunc(iw/2)*2:trunc(ih/2)*2" });

        bool nvenc = await SupportsNvencAsync(ct);
        if (nvenc)
        {
            // The order of these eight arguments matters: ReplaceEncoderWithLibx264 rewrites them
            // by fixed offsets from "-c:v".
            args.AddRange(new[] { "-c:v", "h264_nvenc", "-preset", "p4", "-cq", "19", "-pix_fmt", "yuv420p" });
            _log("Capture encoder: NVIDIA NVENC (h264_nvenc).");
        }
        else
        {
            args.AddRange(new[] { "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p" });
            _log("Capture encoder: libx264 (NVENC unavailable).");
        }
        args.AddRange(new[] { "-an", _videoTemp });
        await StartVideoProcessAsync(args, ct);
        // The process is given 450 ms in StartVideoProcessAsync; if it has already exited, startup
        // is treated as failed.
        if (_videoProcess?.HasExited == true)
        {
            var status = await DrainExitedVideoProcessAsync();
            if (nvenc)
            {
                _log($"WARNING: NVENC capture startup failed (exit code {status}). Retrying automatically with libx264 CPU encoding.");
                ReplaceEncoderWithLibx264(args);
                // Removes any partial file from the failed NVENC attempt before the retry writes
                // to the same path.
                try { if (_videoTemp is not null && File.Exists(_videoTemp)) File.Delete(_videoTemp); } catch { }
                await StartVideoProcessAsync(args, ct);
                if (_videoProcess?.HasExited == true)
                {
                    status = await DrainExitedVideoProcessAsync();
                    throw new InvalidOperationException($"FFmpeg could not start screen capture even after the automatic libx264 fallback (exit code {status}). See Diagnostics for the exact capture-device error.");
                }
                _log("✓ Capture encoder fallback succeeded: libx264.");
            }
            else throw new InvalidOperationException($"FFmpeg could not start screen capture (exit code {status}). See Diagnostics for the exact capture-device error.");
        }

        // Audio starts only after video is running; each track records its own StartUtc so
        // FinalMuxAsync can delay it relative to the video start.
        if (spec.AudioMode is FcCaptureAudioMode.SystemAudio or FcCaptureAudioMode.SystemAndMicrophone)
        {
            _systemAudio = AudioTrack.CreateLoopback(Path.Combine(_tempDir, "system.wav"), _log);
            _systemAudio.Start();
        }
        if (spec.AudioMode is FcCaptureAudioMode.Microphone or FcCaptureAudioMode.SystemAndMicrophone)
        {
            _microphone = AudioTrack.CreateMicrophone(Path.Combine(_tempDir, "microphone.wav"), _log);
            _microphone.Start();
        }
        _log($"✓ Capture started: {spec.Kind}, {spec.Fps} fps, audio={spec.AudioMode}. Stop with Ctrl+Alt+F12 or the Capture Source window.");
    }

    public async Task<ScreenCaptureCompleted> StopAndFinalizeAsync(CancellationToken ct)
    {
        // Callable only after a successful StartAsync; the finally block nulls the process, so a
        // second stop also fails here.
        if (_spec is null || _videoProcess is null || _videoTemp is null || _tempDir is null) throw new InvalidOperationException("No screen capture is running.");
        if (_stopping) throw new InvalidOperationException("Capture is already stopping.");
        _stopping = true;
        try
        {
            var system = _systemAudio; var mic = _microphone;
            // Audio is stopped first so each WAV writer is disposed and its header finalized
            // before the files are read by the mux.
            if (system is not null) await system.StopAsync();
            if (mic is not null) await mic.StopAsync();
            if (!_videoProcess.HasExited)
            {
                // Sending "q" on stdin makes FFmpeg end the recording normally and close the MKV;
                // if it has not exited within 12 seconds it is killed.
                try { await _videoProcess.StandardInput.WriteLineAsync("q"); await _videoProcess.StandardInput.FlushAsync(); } catch { }
                var wait = _videoProcess.WaitForExitAsync(ct);
                var timeout = Task.Delay(TimeSpan.FromSeconds(12), ct);
                if (await Task.WhenAny(wait, timeout) != wait) { try { _videoProcess.Kill(entireProcessTree: true); } catch { } await _videoProcess.WaitForExitAsync(ct); }
            }
            // Awaiting the pump tasks ensures every remaining FFmpeg output line is logged before
            // the result is checked.
            if (_stdoutTask is not null) await _stdoutTask; if (_stderrTask is not null) await _stderrTask;
            // A missing file, or one under 1024 bytes, is treated as a failed capture.
            if (!File.Exists(_videoTemp) || new FileInfo(_videoTemp).Length < 1024) throw new InvalidOperationException("Screen capture did not produce a usable video file. See Diagnostics for FFmpeg details.");
            Directory.CreateDirectory(_workspace.SourcesDir);
            var baseName = FcHash.SafeFileName(_spec.SourceId + "_capture");
            var output = Path.Combine(_workspace.SourcesDir, baseName + ".mp4");
            // Avoids overwriting an earlier capture with the same name by appending a local
            // timestamp.
            if (File.Exists(output)) output = Path.Combine(_workspace.SourcesDir, baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4");
            var usableAudio = new List<AudioTrack>();
            // Tracks whose WAV files hold no more than 128 bytes are left out of the mux; at most
            // two tracks are ever added.
            if (system?.HasAudioData == true) usableAudio.Add(system);
            if (mic?.HasAudioData == true) usableAudio.Add(mic);
            await FinalMuxAsync(output, usableAudio, ct);
            _log("✓ Capture finalized: " + output);
            return new ScreenCaptureCompleted(output, _spec.SourceId, _spec.Title, usableAudio.Count > 0);
        }
        finally
        {
            // Runs on success and failure alike, so the temp folder with the MKV and WAV files is
            // always deleted once stopping ends.
            _systemAudio?.Dispose(); _systemAudio = null; _microphone?.Dispose(); _microphone = null; _videoProcess?.Dispose(); _videoProcess = null;
            try { if (_tempDir is not null && Directory.Exists(_tempDir)) Directory.Delete(_tempDir, true); } catch { }
            _stopping = false;
        }
    }

    /// <summary>
    /// Best-effort teardown: every step swallows its own exceptions, and all fields are reset so a
    /// new StartAsync can follow.
    /// </summary>
    public async Task AbortAsync()
    {
        try { if (_systemAudio is not null) await _systemAudio.StopAsync(); } catch { }
        try { if (_microphone is not null) await _microphone.StopAsync(); } catch { }
        try
        {
            if (_videoProcess is not null && !_videoProcess.HasExited)
            {
                try { _videoProcess.Kill(entireProcessTree: true); } catch { }
                try { await _videoProcess.WaitForExitAsync(CancellationToken.None); } catch { }
            }
            if (_stdoutTask is not null) try { await _stdoutTask; } catch { }
            if (_stderrTask is not null) try { await _stderrTask; } catch { }
        }
        finally
        {
            _systemAudio?.Dispose(); _systemAudio = null; _microphone?.Dispose(); _microphone = null; _videoProcess?.Dispose(); _videoProcess = null; _stdoutTask = null; _stderrTask = null;
            try { if (_tempDir is not null && Directory.Exists(_tempDir)) Directory.Delete(_tempDir, true); } catch { }
            _tempDir = null; _videoTemp = null; _spec = null; _stopping = false;
        }
    }

    private async Task FinalMuxAsync(string output, IReadOnlyList<AudioTrack> audioTracks, CancellationToken ct)
    {
        if (_tools.FfmpegPath is null || _videoTemp is null) throw new InvalidOperationException("FFmpeg is unavailable.");
        var args = new List<string> { "-y", "-i", _videoTemp };
        foreach (var track in audioTracks)
        {
            // Delay of the audio relative to video: video started at 10:00:00.000 and audio at
            // 10:00:00.480 gives "-itsoffset 0.480" before that audio input; earlier audio is
            // clamped to zero and offsets up to 1 ms are ignored.
            var offset = Math.Max(0.0, (track.StartUtc - _videoStartUtc).TotalSeconds);
            if (offset > 0.001) { args.Add("-itsoffset"); args.Add(offset.ToString("0.000", CultureInfo.InvariantCulture)); }
            args.Add("-i"); args.Add(track.FilePath);
        }
        // Input 0 is always the captured video, copied without re-encoding; audio inputs follow as
        // 1 and 2.
        args.AddRange(new[] { "-map", "0:v:0", "-c:v", "copy" });
        // One track is mapped directly; two tracks (system then microphone) are combined by amix
        // into a single AAC stream lasting as long as the longer one.
        if (audioTracks.Count == 0) args.Add("-an");
        else if (audioTracks.Count == 1) args.AddRange(new[] { "-map", "1:a:0", "-c:a", "aac", "-b:a", "192k" });
        else args.AddRange(new[] { "-filter_complex", "[1:a][2:a]amix=inputs=2:duration=longest:dropout_transition=0:normalize=1[aout]", "-map", "[aout]", "-c:a", "aac", "-b:a", "192k" });
        // +faststart moves the MP4 index to the front of the file so it can be read before fully
        // loaded.
        args.AddRange(new[] { "-movflags", "+faststart", output });
        var code = await new ProcessRunner(_log).RunAsync(_tools.FfmpegPath, args, ct);
        if (code != 0) throw new InvalidOperationException("FFmpeg could not finalize the captured source.");
    }

    private async Task<bool> SupportsNvencAsync(CancellationToken ct)
    {
        // Returns the cached answer, so the encoder list and probe run at most once per recorder.
        if (_nvencUsable.HasValue) return _nvencUsable.Value;
        try
        {
            var ffmpeg = _tools.FfmpegPath;
            if (string.IsNullOrWhiteSpace(ffmpeg)) { _nvencUsable = false; return false; }

            var runner = new ProcessRunner(_ => { });
            var encoders = await runner.CaptureAsync(ffmpeg, new[] { "-hide_banner", "-encoders" }, ct);
            // A case-insensitive substring match on the encoder list; absence means libx264
            // without probing.
            if (!encoders.Contains("h264_nvenc", StringComparison.OrdinalIgnoreCase)) { _nvencUsable = false; return false; }

            // Do not trust the encoder name alone. Some FFmpeg builds expose h264_nvenc but cannot
            // use it because the installed NVIDIA display driver is older than that FFmpeg build's
            // minimum NVENC API requirement. Probe an actual tiny encode.
            var probe = await runner.RunWithResultAsync(ffmpeg, new[] {
                "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "color=c=black:s=64x64:r=1:d=0.1",
                "-frames:v", "1", "-c:v", "h264_nvenc", "-f", "null", "-"
            }, ct, showCommand: true, streamOutput: true);
            // Encoding a single 64×64 black frame to the null muxer succeeds only if the GPU
            // encoder actually initializes.
            if (probe.ExitCode == 0) { _nvencUsable = true; return true; }

            var output = probe.Output;
            // These messages only choose the warning text; any non-zero probe exit caches false
            // either way.
            if (output.Contains("Driver does not support the required nvenc API version", StringComparison.OrdinalIgnoreCase) ||
                output.Contains("minimum required Nvidia driver", StringComparison.OrdinalIgnoreCase))
            {
                _log("WARNING: FFmpeg exposes NVENC, but the installed NVIDIA driver is too old for this FFmpeg build's NVENC API. Capture will use libx264 automatically. Updating the NVIDIA driver can re-enable NVENC later."); 
            }
            else
            {
                _log("WARNING: FFmpeg exposes NVENC, but a real encoder probe could not initialize it. Capture will use libx264 automatically.");
            }
            _nvencUsable = false;
            return false;
        }
        catch (Exception ex)
        {
            // Any probe exception also caches false, so NVENC is not retried until a new recorder
            // is created.
            _log("WARNING: Could not validate NVENC capture support; using libx264. " + ex.Message);
            _nvencUsable = false;
            return false;
        }
    }

    private async Task StartVideoProcessAsync(IReadOnlyList<string> args, CancellationToken ct)
    {
        var ffmpeg = _tools.FfmpegPath;
        if (string.IsNullOrWhiteSpace(ffmpeg)) throw new InvalidOperationException("FFmpeg is unavailable.");
        // Standard input is redirected so StopAndFinalizeAsync can send "q"; output and error are
        // read by the pump tasks.
        var psi = new ProcessStartInfo { FileName = ffmpeg, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The logged command quotes arguments containing whitespace; the real arguments go through
        // ArgumentList unquoted.
        _log("> ffmpeg.exe " + string.Join(" ", args.Select(a => a.Any(char.IsWhiteSpace) ? "\"" + a + "\"" : a)));
        _videoProcess = new Process { StartInfo = psi };
        if (!_videoProcess.Start()) throw new InvalidOperationException("Could not start FFmpeg screen capture.");
        // Registered with ProcessRunner; DrainExitedVideoProcessAsync and the DisposeAsync
        // fallback unregister it.
        ProcessRunner.RegisterOwnedProcess(_videoProcess);
        // Base time for audio offsets; after a libx264 retry it reflects the retried process,
        // which started before any audio.
        _videoStartUtc = DateTime.UtcNow;
        _stdoutTask = PumpAsync(_videoProcess.StandardOutput);
        _stderrTask = PumpAsync(_videoProcess.StandardError);
        // Grace period so a process that fails immediately (bad window, device or encoder) has
        // exited by the time StartAsync checks HasExited.
        await Task.Delay(450, ct);
    }

    /// <summary>
    /// Returns -1 when there is no process; otherwise waits for both pumps so all error output is
    /// logged, then returns the exit code and clears the process fields.
    /// </summary>
    private async Task<int> DrainExitedVideoProcessAsync()
    {
        if (_videoProcess is null) return -1;
        if (_stdoutTask is not null) await _stdoutTask;
        if (_stderrTask is not null) await _stderrTask;
        var status = _videoProcess.ExitCode;
        ProcessRunner.UnregisterOwnedProcess(_videoProcess);
        _videoProcess.Dispose();
        _videoProcess = null;
        _stdoutTask = null;
        _stderrTask = null;
        return status;
    }

    private static void ReplaceEncoderWithLibx264(List<string> args)
    {
        var codecIndex = args.FindIndex(a => string.Equals(a, "-c:v", StringComparison.OrdinalIgnoreCase));
        // Needs at least eight entries from "-c:v": codec at +1, preset value at +3, and the NVENC
        // "-cq 19" pair at +4/+5 replaced by "-crf 18"; "-pix_fmt yuv420p" at +6/+7 is kept.
        if (codecIndex < 0 || codecIndex + 7 >= args.Count) throw new InvalidOperationException("Could not switch capture encoder to libx264.");
        args[codecIndex + 1] = "libx264";
        args[codecIndex + 3] = "veryfast";
        args[codecIndex + 4] = "-crf";
        args[codecIndex + 5] = "18";
    }

    private async Task PumpAsync(StreamReader reader)
    {
        // Ends when the stream reaches end of file after the process closes it; blank lines are
        // not logged.
        while (true) { var line = await reader.ReadLineAsync(); if (line is null) break; if (!string.IsNullOrWhiteSpace(line)) _log(line); }
    }

    public async ValueTask DisposeAsync()
    {
        // If AbortAsync itself throws, falls back to killing and disposing whatever is still held.
        try { await AbortAsync(); }
        catch
        {
            try { _videoProcess?.Kill(entireProcessTree: true); } catch { }
            if (_videoProcess is not null) ProcessRunner.UnregisterOwnedProcess(_videoProcess);
            _systemAudio?.Dispose(); _microphone?.Dispose(); _videoProcess?.Dispose();
        }
    }

    /// <summary>
    /// One WASAPI capture streaming its buffers straight into a WAV file in the device's own
    /// format.
    /// </summary>
    private sealed class AudioTrack : IDisposable
    {
        private readonly IWaveIn _capture;
        private readonly WaveFileWriter _writer;
        private readonly Action<string> _log;
        /// <summary>
        /// Completed when recording stops; continuations run asynchronously so StopAsync's caller
        /// does not resume on the capture thread.
        /// </summary>
        private readonly TaskCompletionSource<bool> _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private bool _started;
        private bool _disposed;
        public string FilePath { get; }
        public DateTime StartUtc { get; private set; }
        /// <summary>
        /// Existence plus a 128-byte minimum separates a file with recorded samples from an empty
        /// one.
        /// </summary>
        public bool HasAudioData => File.Exists(FilePath) && new FileInfo(FilePath).Length > 128;

        private AudioTrack(IWaveIn capture, string filePath, Action<string> log)
        {
            _capture = capture; FilePath = filePath; _log = log; _writer = new WaveFileWriter(filePath, capture.WaveFormat);
            // Writes exactly BytesRecorded bytes of each buffer; write errors are dropped so
            // capture continues.
            _capture.DataAvailable += (_, e) => { try { _writer.Write(e.Buffer, 0, e.BytesRecorded); } catch { } };
            // Disposing the writer here finalizes the WAV file; the error, if any, is logged
            // before signalling stopped.
            _capture.RecordingStopped += (_, e) => { try { _writer.Dispose(); } catch { } if (e.Exception is not null) _log("WARNING: audio capture stopped with an error: " + e.Exception.Message); _stopped.TrySetResult(true); };
        }
        public static AudioTrack CreateLoopback(string file, Action<string> log) => new(new WasapiLoopbackCapture(), file, log);
        public static AudioTrack CreateMicrophone(string file, Action<string> log) => new(new WasapiCapture(), file, log);
        /// <summary>
        /// StartUtc is taken just before recording begins and is the value FinalMuxAsync offsets
        /// against.
        /// </summary>
        public void Start() { StartUtc = DateTime.UtcNow; _capture.StartRecording(); _started = true; }
        public async Task StopAsync()
        {
            if (!_started) return;
            // If StopRecording throws, no stop event may come, so the wait is released at once;
            // otherwise it waits at most 3 seconds.
            try { _capture.StopRecording(); } catch { _stopped.TrySetResult(true); }
            await Task.WhenAny(_stopped.Task, Task.Delay(3000));
            _started = false;
        }
        public void Dispose()
        {
            // Idempotent; stops recording only if still started, then releases the device and the
            // writer.
            if (_disposed) return; _disposed = true;
            try { if (_started) _capture.StopRecording(); } catch { }
            try { _capture.Dispose(); } catch { }
            try { _writer.Dispose(); } catch { }
        }
    }
}
