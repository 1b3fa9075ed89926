/*
 * Manages a local text-to-speech runtime. It downloads uv, builds a private Python 3.11
 * environment with the Chatterbox package, and swaps in CUDA PyTorch when nvidia-smi reports a
 * GPU. Generation goes through one long-lived Python worker: GenerateAsync checks the watermark
 * dependency and the helper script, starts the worker if needed, writes one JSON request line to
 * its stdin and waits for the response line with the same id. Two background pumps read stdout and
 * stderr, route progress and response lines to the waiting call, and sort all other output into a
 * per-worker transcript and a compact log.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// Optional local narration engine. WELTETEC owns an isolated Python/uv environment and invokes
/// Chatterbox's official Python package; no private voice or generated audio is sent to a hosted service.
/// </summary>
public sealed class ChatterboxRuntimeService : IDisposable
{
    /// <summary>
    /// Points at the Windows x64 zip build of uv. EnsureUvAsync downloads it only when uv.exe is
    /// not already under RuntimeRoot, so once the file exists this address is not contacted again.
    /// </summary>
    private const string UvUrl = "https://github.com/astral-sh/uv/releases/latest/download/uv-x86_64-pc-windows-msvc.zip";

    // WELTETEC must use the upstream Chatterbox source package, not the stale PyPI 0.1.7 release.
    // Current Multilingual V3 checkpoints and related fixes are on the main branch and require
    // the matching source archive for the pinned commit. The Perth constraint is separate:
    // Chatterbox imports pkg_resources indirectly through Resemble Perth, and a clean Python
    // 3.11 uv environment can otherwise lose that runtime API during dependency resolution.
    private const string ChatterboxReleaseFallback = "chatterbox-tts==0.1.7";
    /// <summary>
    /// Installed before Chatterbox during install, and installed again by EnsurePerthRuntimeAsync
    /// when the watermarker probe fails. The exact pin means both paths end on the same setuptools
    /// release.
    /// </summary>
    private const string PerthSetuptoolsRequirement = "setuptools==80.10.2";
    /// <summary>
    /// A pip direct-reference requirement naming a source archive of one commit.
    /// InstallOrUpdateAsync tries it first and falls back to ChatterboxReleaseFallback only when uv
    /// returns a non-zero exit code for it.
    /// </summary>
    private const string ChatterboxSourcePackage = "chatterbox-tts @ https://github.com/resemble-ai/chatterbox/archive/5de7a54.zip";

    // Official PyTorch CUDA 12.6 wheels. This is a large one-time download, so WELTETEC installs it
    // only when an NVIDIA GPU is detected.
    private const string TorchCudaIndex = "https://download.pytorch.org/whl/cu126";
    /// <summary>
    /// Installed together with TorchaudioCudaRequirement in a single uv call that uses --reinstall
    /// and the CUDA index URL. That call replaces whatever torch build Chatterbox's own dependency
    /// resolution brought in, even when the package names are already present.
    /// </summary>
    private const string TorchCudaRequirement = "torch==2.6.0";
    private const string TorchaudioCudaRequirement = "torchaudio==2.6.0";
    /// <summary>
    /// Cap on distinct warning texts forwarded to the main log per worker run. Once eight keys are
    /// stored, every later warning line, whether new or repeated, is only counted and kept in the
    /// transcript.
    /// </summary>
    private const int MaxForwardedWorkerWarnings = 8;
    /// <summary>
    /// Receives every user-facing message and is also passed to ProcessRunner.
    /// </summary>
    private readonly Action<string> _log;
    private readonly ProcessRunner _runner;

    // Per-session worker files names. UUID avoids collisions between app instances without adding new dependencies.
    private readonly string _workerHelperPath;
    /// <summary>
    /// Per-instance transcript file in the workers folder. EnsureWorkerAsync truncates it and
    /// writes a header line each time a worker starts, so it holds only the most recent worker's
    /// output.
    /// </summary>
    private readonly string _workerDiagnosticPath;
    /// <summary>
    /// Per-instance memo that the Perth watermarker probe passed. InstallOrUpdateAsync clears it so
    /// a reinstall is verified again; GenerateAsync skips the probe while it is set.
    /// </summary>
    private bool _perthVerified;
    /// <summary>
    /// Static, so the py_compile check in EnsureHelperSyntaxAsync passes at most once per
    /// application process, across all instances. Every instance writes the same HelperScript text
    /// to its own file.
    /// </summary>
    private static bool _helperSyntaxVerified;
    /// <summary>
    /// The running worker and its stdin writer are read and replaced only under _workerSync.
    /// StopWorker clears both together, and EnsureWorkerAsync treats a missing writer as no usable
    /// worker.
    /// </summary>
    private Process? _worker;
    private StreamWriter? _workerInput;
    /// <summary>
    /// Request id of the call now awaiting a reply. The pump threads compare incoming progress and
    /// response ids against it under _workerSync and drop lines whose id differs, such as a late
    /// reply to an abandoned request.
    /// </summary>
    private string? _pendingWorkerRequestId;
    /// <summary>
    /// Completed by CompleteWorkerResponse on a matching reply, or failed by FailPendingWorker when
    /// the worker exits or a reply cannot be parsed. GenerateAsync creates it with
    /// RunContinuationsAsynchronously so the pump thread does not run the caller's continuation
    /// inline.
    /// </summary>
    private TaskCompletionSource<WorkerResponse>? _pendingWorkerResponse;
    /// <summary>
    /// Caller's progress sink for the in-flight request. Report is invoked from the stdout pump
    /// thread, not from the thread that called GenerateAsync.
    /// </summary>
    private IProgress<ChatterboxGenerationProgress>? _pendingWorkerProgress;
    /// <summary>
    /// Transcript path in use. It is null until the first worker starts; lines arriving before then
    /// make AppendWorkerDiagnosticDetail fall back to a shared latest-log file in RuntimeRoot.
    /// </summary>
    private string? _workerDiagnosticLogPath;
    /// <summary>
    /// Lets EnsureWorkerDiagnosticPathLogged announce the transcript path at most once per worker
    /// start. It is reset together with the suppressed-line counter and the warning set.
    /// </summary>
    private bool _workerDiagnosticPathLogged;
    /// <summary>
    /// Counts lines kept out of the main log since the current worker started. It is not reset per
    /// request, so the figure GenerateAsync reports covers that worker's whole life.
    /// </summary>
    private int _suppressedWorkerDiagnosticLines;
    /// <summary>
    /// Admits one GenerateAsync at a time past the request phase. The single set of pending fields
    /// can track only one request id, and the worker handles stdin lines one after another.
    /// </summary>
    private readonly SemaphoreSlim _workerGate = new(1, 1);
    /// <summary>
    /// Guards the worker handles and the three pending-request fields. GenerateAsync, both pump
    /// tasks and the Exited handler touch these from different threads.
    /// </summary>
    private readonly object _workerSync = new();
    /// <summary>
    /// Guards transcript writes and the warning de-duplication state. Without it, stdout and stderr
    /// pumps appending at the same moment could interleave lines or race on the set.
    /// </summary>
    private readonly object _workerDiagnosticSync = new();
    /// <summary>
    /// Holds the truncated texts of warnings already forwarded, compared case-insensitively, so an
    /// upstream warning printed once per chunk reaches the main log only once.
    /// </summary>
    private readonly HashSet<string> _forwardedWorkerWarnings = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only builds per-instance file names and does not touch the disk. The helper and transcript
    /// files are created later by WriteWorkerHelper and EnsureWorkerAsync.
    /// </summary>
    public ChatterboxRuntimeService(Action<string> log)
    {
        _log = log;
        _runner = new ProcessRunner(log);
        // Process id plus a 32-digit hex GUID, for example 4120_ followed by the hex digits. Two
        // instances in one process, or two running copies of the app, therefore get different
        // helper and transcript files.
        var nonce = $"{Environment.ProcessId}_{Guid.NewGuid():N}";
        var workerRoot = Path.Combine(RuntimeRoot, "workers");
        _workerHelperPath = Path.Combine(workerRoot, "fcvs_chatterbox_bridge_" + nonce + ".py");
        _workerDiagnosticPath = Path.Combine(workerRoot, "chatterbox_worker_" + nonce + ".log");
    }

    /// <summary>
    /// Everything the runtime writes lives in a chatterbox folder under the settings directory: uv,
    /// the virtual environment, the shared helper, temporary request text files and the
    /// per-instance worker files.
    /// </summary>
    public static string RuntimeRoot => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "chatterbox");
    public static string UvPath => Path.Combine(RuntimeRoot, "uv", "uv.exe");
    public static string VenvPath => Path.Combine(RuntimeRoot, "venv");
    /// <summary>
    /// Windows venv layout, where the interpreter sits under Scripts. Several methods also use this
    /// file's existence as the test that an environment has been created.
    /// </summary>
    public static string PythonPath => Path.Combine(VenvPath, "Scripts", "python.exe");
    public static string HelperPath => Path.Combine(RuntimeRoot, "fcvs_chatterbox_bridge.py");

    /// <summary>
    /// True only when both the interpreter and the shared helper written by InstallOrUpdateAsync
    /// exist. Generation itself runs a per-instance copy of the script, so the shared file serves
    /// as a marker that install reached that step.
    /// </summary>
    public static bool IsInstalled => File.Exists(PythonPath) && File.Exists(HelperPath);
    /// <summary>
    /// Set only by TryEnableGpuAccelerationAsync, once before and once after a CUDA install
    /// attempt. GetComputeStatusAsync returns its snapshot without storing it here.
    /// </summary>
    public ComputeStatus? LastComputeStatus { get; private set; }

    /// <summary>
    /// Snapshot of GPU detection from nvidia-smi plus what the venv's torch reports. The two halves
    /// come from separate probes, so NvidiaDetected can be true while CudaAvailable stays false.
    /// </summary>
    public sealed record ComputeStatus(
        bool NvidiaDetected,
        string? NvidiaName,
        string? NvidiaDriver,
        string? NvidiaMemoryMb,
        string? TorchVersion,
        string? TorchCudaBuild,
        bool CudaAvailable,
        string? TorchGpuName)
    {
        /// <summary>
        /// Chooses one of four messages in priority order: no interpreter, CUDA usable, GPU present
        /// but torch on CPU, then plain CPU mode. For example, an installed runtime with
        /// NvidiaDetected true and CudaAvailable false yields the CPU-only message that names the
        /// GPU.
        /// </summary>
        public string Summary
        {
            get
            {
                // Reads the disk on every call rather than a stored field, so the same record can
                // produce a different message once the environment has been created.
                if (!File.Exists(ChatterboxRuntimeService.PythonPath))
                {
                    return NvidiaDetected
                        ? $"{NvidiaName ?? "NVIDIA GPU"} detected — install Chatterbox to configure acceleration."
                        : "No Chatterbox runtime installed yet.";
                }

                if (CudaAvailable)
                {
                    // Prefers torch's own device name, then the nvidia-smi name, then a generic
                    // label.
                    return $"GPU acceleration ready — {TorchGpuName ?? NvidiaName ?? "NVIDIA GPU"} | PyTorch {TorchVersion} | CUDA {TorchCudaBuild}.";
                }

                if (NvidiaDetected)
                {
                    return $"CPU-only PyTorch detected; {NvidiaName ?? "NVIDIA GPU"} is available for acceleration.";
                }

                return $"CPU mode — PyTorch {TorchVersion ?? "installed"}. No NVIDIA GPU detected.";
            }
        }
    }

    /// <summary>
    /// Runs the install steps strictly in order. Each step throws on a non-zero uv exit, except the
    /// source-package step, which has a fallback. The Perth check and the GPU step run last because
    /// both need a populated environment.
    /// </summary>
    public async Task InstallOrUpdateAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(RuntimeRoot);
        await EnsureUvAsync(ct);
        // Forces the next EnsurePerthRuntimeAsync to probe again, since the package changes below
        // can alter what the environment provides.
        _perthVerified = false;
        // Writes the shared helper that IsInstalled looks for. GenerateAsync writes its own
        // per-instance copy later.
        WriteHelper();

        _log("Preparing managed Python 3.11 for Chatterbox...");
        // uv provides a managed 3.11 interpreter before any venv is created, so creating the venv
        // below does not depend on a Python installed on the system.
        if (await _runner.RunAsync(UvPath, new[] { "python", "install", "3.11" }, ct) != 0)
            throw new InvalidOperationException("uv could not install managed Python 3.11 for Chatterbox.");

        // An existing venv is kept and upgraded in place. Only a missing interpreter leads to
        // creating a new environment.
        if (!File.Exists(PythonPath))
        {
            _log("Creating WELTETEC Chatterbox virtual environment...");
            if (await _runner.RunAsync(UvPath, new[] { "venv", "--python", "3.11", VenvPath }, ct) != 0)
                throw new InvalidOperationException("uv could not create the Chatterbox Python environment.");
        }

        _log("Installing Chatterbox Perth watermark compatibility support...");
        // Runs before Chatterbox, so pkg_resources is already present when the large dependency
        // set below is resolved.
        if (await _runner.RunAsync(UvPath, new[] { "pip", "install", "--python", PythonPath, "--upgrade", PerthSetuptoolsRequirement }, ct) != 0)
            throw new InvalidOperationException("Could not install the setuptools/pkg_resources compatibility dependency required by Perth. See Diagnostics for details.");

        _log("Installing/updating Chatterbox TTS from the official Resemble AI source build used by WELTETEC. This is a large dependency set and can take several minutes...");
        // Tries the pinned source archive first. A failure here only logs a warning, because the
        // release package is tried next.
        var install = await _runner.RunAsync(UvPath, new[] { "pip", "install", "--python", PythonPath, "--upgrade", ChatterboxSourcePackage }, ct);
        if (install != 0)
        {
            _log("WARNING: Official Chatterbox source build could not be installed. Falling back to the packaged 0.1.7 release; advanced model availability will depend on that package build.");
            install = await _runner.RunAsync(UvPath, new[] { "pip", "install", "--python", PythonPath, "--upgrade", ChatterboxReleaseFallback }, ct);
        }

        // Reached with a non-zero code only when both the source archive and the release fallback
        // failed.
        if (install != 0)
            throw new InvalidOperationException("Chatterbox TTS installation failed. See Diagnostics for the Python/uv error.");

        // Make the installed environment self-sufficient immediately rather than discovering
        // the Perth problem only when the first narration starts.
        await EnsurePerthRuntimeAsync(ct);

        // automatic: true keeps this step quiet on machines without an NVIDIA GPU. A failed CUDA
        // install returns false instead of throwing, so the CPU runtime installed above stays
        // usable and the install as a whole succeeds.
        await TryEnableGpuAccelerationAsync(ct, automatic: true);
        _log("✓ Chatterbox local runtime is ready. Model weights download automatically the first time each model is used.");
    }

    /// <summary>Manually repairs an existing Chatterbox install with CUDA PyTorch when an NVIDIA GPU is present.</summary>
    public async Task<bool> EnableGpuAccelerationAsync(CancellationToken ct)
    {
        // The install check comes first, because the CUDA reinstall below targets the venv
        // interpreter.
        if (!IsInstalled)
            throw new InvalidOperationException("Install Chatterbox first.");
        // uv may have been deleted since install. EnsureUvAsync downloads it again, because the
        // CUDA reinstall runs through uv.
        await EnsureUvAsync(ct);
        // automatic: false makes the no-GPU case log an explanation instead of returning silently.
        return await TryEnableGpuAccelerationAsync(ct, automatic: false);
    }

    /// <summary>
    /// Combines an nvidia-smi query with a torch probe run inside the venv. If the probe throws,
    /// the GPU fields are still returned, with torch marked unavailable rather than the exception
    /// passed on.
    /// </summary>
    public async Task<ComputeStatus> GetComputeStatusAsync(CancellationToken ct)
    {
        // Runs before the interpreter check, so a GPU is reported even when nothing is installed
        // yet.
        var nvidia = await DetectNvidiaAsync(ct);
        if (!File.Exists(PythonPath))
            return new ComputeStatus(nvidia.Detected, nvidia.Name, nvidia.Driver, nvidia.Memory, null, null, false, null);

        try
        {
            // This probe runs a short inline script and reads its KEY=value lines. The WELTETEC_
            // prefixes let the parser ignore any import warnings torch prints to stdout.
            var probe = await _runner.RunWithResultAsync(
                PythonPath,
                new[] { "-c", "import torch; print('WELTETEC_TORCH=' + str(torch.__version__)); print('WELTETEC_TORCH_CUDA=' + str(torch.version.cuda or 'none')); print('WELTETEC_CUDA_AVAILABLE=' + ('1' if torch.cuda.is_available() else '0')); print('WELTETEC_TORCH_GPU=' + (torch.cuda.get_device_name(0) if torch.cuda.is_available() else ''))" },
                ct, idle: true);
            // Values come only from lines carrying the expected prefixes, and any absent line
            // yields null. Output containing WELTETEC_CUDA_AVAILABLE=1 makes CudaAvailable true. A
            // probe that printed none of its lines yields null versions and false.
            var values = probe.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return new ComputeStatus(
                nvidia.Detected, nvidia.Name, nvidia.Driver, nvidia.Memory,
                Value("WELTETEC_TORCH="), Value("WELTETEC_TORCH_CUDA="), Value("WELTETEC_CUDA_AVAILABLE=") == "1", Value("WELTETEC_TORCH_GPU="));
            // Takes the first line starting with the prefix and returns the trimmed rest of that
            // line. Later lines with the same prefix are ignored.
            string? Value(string prefix)
            {
                var line = values.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.Ordinal));
                return line is null ? null : line[prefix.Length..].Trim();
            }
        }
        catch
        {
            // 'unavailable' separates a probe that threw from an uninstalled runtime, which leaves
            // TorchVersion null.
            return new ComputeStatus(nvidia.Detected, nvidia.Name, nvidia.Driver, nvidia.Memory, "unavailable", null, false, null);
        }
    }

    /// <summary>
    /// One timed chunk of the final WAV, in seconds on the output timeline with gaps included. If
    /// the first chunk lasts 2.0 s and is followed by a 260 ms gap, the second starts at 2.26. Text
    /// is the chunk as the worker split it, pronunciation markers included. MatchLoudnessToContext
    /// is true only on replacement takes.
    /// </summary>
    public sealed record ChatterboxTimingSegment(string Text, double StartSeconds, double EndSeconds, bool IsReplacementTake = false, bool MatchLoudnessToContext = false);
    /// <summary>
    /// An approved recording for a span of text. The worker matches it against chunk text after
    /// stripping pronunciation markers, collapsing whitespace and casefolding, so 'Hello  World'
    /// and 'hello world' select the same take. Where several ranges could start at one sentence,
    /// the longest matching range of consecutive sentences wins.
    /// </summary>
    public sealed record ChatterboxReplacementTake(string Text, string AudioPath, bool MatchLoudnessToContext = false);
    /// <summary>
    /// Audio tied to a pronunciation marker id in the text. With mode 'guide', the worker
    /// regenerates the whole sentence and scores it against this audio. Any other mode is sent as
    /// 'exact', where the clip is spliced into the sentence with a short crossfade.
    /// </summary>
    public sealed record ChatterboxPronunciationTake(string Id, string AudioPath, string Mode = "exact");
    /// <summary>
    /// Defaults equal the fallbacks GenerateAsync uses when no options are given. The worker passes
    /// these values to the model only for original and multilingual_v3; turbo and nano call
    /// generate with the text alone.
    /// </summary>
    public sealed record ChatterboxSamplingOptions(
        double Temperature = 0.8,
        double RepetitionPenalty = 1.2,
        double MinP = 0.05,
        double TopP = 1.0);
    /// <summary>
    /// Returned only after the worker reported success and the destination file exists. AudioPath
    /// is the requested destination as passed in.
    /// </summary>
    public sealed record ChatterboxGenerationResult(
        string AudioPath,
        IReadOnlyList<ChatterboxTimingSegment> Segments);
    /// <summary>
    /// Worker-emitted coarse progress. <see cref="CompletedTextUnits"/> uses normalised characters
    /// of the split chunks rather than seconds so Chatterbox, Natural Guide and manual pronunciation
    /// replacements use one transparent, deterministic accounting model. A cache hit reports the
    /// same units as a fresh chunk; callers must not report impossible rates from cached work.
    /// </summary>
    public sealed record ChatterboxGenerationProgress(
        int CompletedChunks,
        int TotalChunks,
        int CompletedTextUnits,
        int TotalTextUnits,
        int CurrentChunkTextUnits,
        bool GeneratedFresh,
        string? Stage = null,
        bool IsPreparation = false);

    /// <summary>
    /// Parsed form of one response line, built by CompleteWorkerResponse and delivered through the
    /// pending completion source.
    /// </summary>
    private sealed record WorkerResponse(
        bool Ok,
        string? Error,
        string? Output,
        IReadOnlyList<ChatterboxTimingSegment> Segments);

    /// <summary>
    /// Validates input, prepares the environment and the worker, publishes the pending request,
    /// sends one JSON line and waits for the response with the same id. Work before the gate (Perth
    /// probe, helper write, syntax check, text file) can overlap between concurrent calls; from the
    /// gate on, calls queue. After the gate is taken, every exit clears the pending fields,
    /// releases the gate and deletes the text file.
    /// </summary>
    public async Task<ChatterboxGenerationResult> GenerateAsync(
        string text,
        string model,
        string language,
        string? referenceAudio,
        string destination,
        double expressiveness,
        double cfgWeight,
        NarrationPacingProfile pacing,
        CancellationToken ct,
        IReadOnlyList<ChatterboxReplacementTake>? replacementTakes = null,
        string? chunkCacheDir = null,
        string? chunkCacheNamespace = null,
        ChatterboxSamplingOptions? sampling = null,
        IReadOnlyList<ChatterboxPronunciationTake>? pronunciationTakes = null,
        IProgress<ChatterboxGenerationProgress>? progress = null,
        IReadOnlyList<string>? chunkCacheFallbackNamespaces = null)
    {
        if (!IsInstalled)
            throw new InvalidOperationException("Chatterbox is not installed yet. Click Install / Update Chatterbox first.");

        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("Enter narration text first.");

        // Runs the Python probe only until it first succeeds for this instance; later calls return
        // immediately because the flag is set.
        await EnsurePerthRuntimeAsync(ct);
        // Rewrites the per-instance helper on every call, so a newly started worker runs the
        // embedded script text. This also creates the workers folder, which the transcript written
        // by EnsureWorkerAsync needs.
        WriteWorkerHelper();
        // Must follow the write above, because it compiles that file.
        await EnsureHelperSyntaxAsync(ct);

        // GetFullPath resolves a relative destination against the current directory, so
        // GetDirectoryName returns a folder even for a bare file name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // The text travels by file rather than inside the JSON line. The worker reads it as UTF-8,
        // matching WriteAllTextAsync's default, and newlines in the text cannot break the
        // one-request-per-line protocol.
        var textFile = Path.Combine(RuntimeRoot, "request_" + Guid.NewGuid().ToString("N") + ".txt");
        await File.WriteAllTextAsync(textFile, text, ct);

        // Serialises requests. A second caller waits here until the first has cleared the pending
        // fields and released the gate.
        await _workerGate.WaitAsync(ct);
        WorkerResponse response;
        string json;
        int suppressedDiagnosticLines;
        try
        {
            // A missing reference file is rejected before the worker is involved. A blank value
            // means the model's built-in voice.
            if (!string.IsNullOrWhiteSpace(referenceAudio) && !File.Exists(referenceAudio))
                throw new FileNotFoundException("Chatterbox reference audio was not found.", referenceAudio);

            // Reuses a live worker or starts a new one. The worker keeps the loaded model between
            // requests and unloads it only when a request names a different model.
            await EnsureWorkerAsync(ct);

            // Fresh for each request. The worker echoes it in every progress and response line,
            // which is how replies to an earlier, abandoned request are told apart.
            var requestId = Guid.NewGuid().ToString("N");
            var pendingResponse = new TaskCompletionSource<WorkerResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The id, completion source and progress sink are published under the lock before the
            // request is written. A fast WELTETEC_RESPONSE line can then always find its matching
            // waiter, and PumpWorkerOutputAsync reads these fields from its own thread.
            lock (_workerSync)
            {
                _pendingWorkerRequestId = requestId;
                _pendingWorkerResponse = pendingResponse;
                _pendingWorkerProgress = progress;
            }

            // Takes with blank text or a missing audio file are dropped silently. A null input
            // list stays null and is serialised as JSON null, which the worker treats as no takes.
            var replacementList = replacementTakes?
                .Where(x => !string.IsNullOrWhiteSpace(x.Text) && File.Exists(x.AudioPath))
                .Select(x => new { text = x.Text, audio = Path.GetFullPath(x.AudioPath), match_loudness_to_context = x.MatchLoudnessToContext })
                .ToArray();
            // Ids are trimmed, mode is reduced to 'guide' or 'exact' case-insensitively, and audio
            // paths are made absolute so the worker does not rely on its current directory to find
            // them.
            var pronunciationList = pronunciationTakes?
                .Where(x => !string.IsNullOrWhiteSpace(x.Id) && File.Exists(x.AudioPath))
                .Select(x => new
                {
                    id = x.Id.Trim(),
                    audio = Path.GetFullPath(x.AudioPath),
                    mode = string.Equals(x.Mode, "guide", StringComparison.OrdinalIgnoreCase) ? "guide" : "exact"
                })
                .ToArray();
            // Absolute path, or null when blank. The worker creates the folder, but it reads or
            // writes cached chunks only when a non-empty namespace is sent as well.
            var chunkCacheFullPath = string.IsNullOrWhiteSpace(chunkCacheDir) ? null : Path.GetFullPath(chunkCacheDir);
            // Blanks and exact duplicates are removed, with order kept. The worker tries these
            // namespaces in order after the primary one and copies any hit under the primary name,
            // so later runs find it directly.
            var fallbackNamespaceList = chunkCacheFallbackNamespaces is null
                ? null
                : chunkCacheFallbackNamespaces
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
            // Property names are the snake_case keys the worker's request reader looks up. A
            // renamed property would make the worker fall back to its own default for that key.
            var request = new
            {
                id = requestId,
                model = NormalizeModel(model),
                language = string.IsNullOrWhiteSpace(language) ? "en" : language.Trim().ToLowerInvariant(),
                text_file = textFile,
                output = destination,
                reference = string.IsNullOrWhiteSpace(referenceAudio) ? null : referenceAudio,
                expressiveness = Math.Clamp(expressiveness, 0.0, 2.0),
                cfg_weight = Math.Clamp(cfgWeight, 0.0, 1.0),
                temperature = Math.Clamp(sampling?.Temperature ?? 0.8, 0.05, 5.0),
                repetition_penalty = Math.Clamp(sampling?.RepetitionPenalty ?? 1.2, 1.0, 2.0),
                min_p = Math.Clamp(sampling?.MinP ?? 0.05, 0.0, 1.0),
                top_p = Math.Clamp(sampling?.TopP ?? 1.0, 0.0, 1.0),
                pacing = NarrationPacingProfile.NormalizePreset(pacing.Preset),
                sentence_pause_ms = Math.Clamp(pacing.SentencePauseMs, 0, 2000),
                paragraph_pause_ms = Math.Clamp(pacing.ParagraphPauseMs, 0, 3000),
                dramatic_pause_ms = Math.Clamp(pacing.DramaticPauseMs, 0, 5000),
                humanize_pauses = pacing.HumanizePauses,
                replacement_takes = replacementList,
                pronunciation_takes = pronunciationList,
                chunk_cache_dir = chunkCacheFullPath,
                chunk_cache_namespace = chunkCacheNamespace,
                chunk_cache_fallback_namespaces = fallbackNamespaceList,
                ffmpeg = new ToolLocator().FfmpegPath
            };

            _log("Generating narration locally with Chatterbox. GPU acceleration speeds synthesis after the selected model is downloaded and loaded; first use of a model can still take several minutes.");
            // JsonSerializer writes compact output by default and escapes newlines inside strings,
            // so the whole request fits the single stdin line the worker reads.
            json = JsonSerializer.Serialize(request);

            try
            {
                // _workerInput was published by EnsureWorkerAsync while this call holds the gate.
                // A failed write or flush means the pipe is broken, so the worker is stopped and
                // the next call starts a fresh one.
                await _workerInput!.WriteLineAsync(json.AsMemory(), ct);
                await _workerInput.FlushAsync(ct);
            }
            catch
            {
                StopWorker();
                throw;
            }

            // Cancelling kills the worker process tree, because the worker's request loop only
            // reads stdin between requests and cannot drop one midway. The next call then starts a
            // new worker and loads the model again. WaitAsync(ct) is what raises the cancellation
            // to the caller.
            using (ct.Register(() => StopWorker()))
            {
                // Completes when a response line with this id arrives, or faults when the worker
                // exits or sends a reply that cannot be parsed.
                response = await pendingResponse.Task.WaitAsync(ct);

                // The worker puts the Python exception message in the error field and prints the
                // full traceback to stderr, where it lands in the transcript.
                if (!response.Ok)
                    throw new InvalidOperationException("Chatterbox generation failed. " + (response.Error ?? "See Diagnostics for the Python/model error."));
                if (!File.Exists(destination))
                    throw new InvalidOperationException("Chatterbox finished without creating the requested WAV file.");

                // Read with Volatile because the pump threads increment the counter. It covers
                // every line suppressed since this worker started, not just this request's lines.
                suppressedDiagnosticLines = Volatile.Read(ref _suppressedWorkerDiagnosticLines);
                if (suppressedDiagnosticLines > 0)
                {
                    // Makes sure the transcript path has been announced before the summary points
                    // the user to it.
                    EnsureWorkerDiagnosticPathLogged();
                    _log($"Chatterbox runtime detail: {suppressedDiagnosticLines} routine worker line(s) kept out of Diagnostics; full transcript retained in the detailed runtime log.");
                }
                _log("✓ Chatterbox narration created: " + destination);
                return new ChatterboxGenerationResult(destination, response.Segments);
            }
        }
        finally
        {
            // Clearing under the lock means any late progress or response line carrying this id is
            // ignored from here on.
            lock (_workerSync)
            {
                _pendingWorkerRequestId = null;
                _pendingWorkerResponse = null;
                _pendingWorkerProgress = null;
            }
            _workerGate.Release();
            // Best-effort delete; a failure leaves a stray request file in RuntimeRoot without
            // hiding the request's result or exception.
            try { File.Delete(textFile); } catch { }
        }
    }

    /// <summary>
    /// Starts the Python worker in server mode when none is usable, resets the per-worker
    /// diagnostic state, starts both pumps and waits briefly to catch an immediate crash.
    /// GenerateAsync calls it only while holding the gate.
    /// </summary>
    private async Task EnsureWorkerAsync(CancellationToken ct)
    {
        lock (_workerSync)
        {
            // A worker that exited on its own still has a non-null handle, so HasExited is checked
            // as well as the writer.
            if (_worker is { HasExited: false } && _workerInput is not null)
                return;
        }

        // Kills and disposes a dead or half-set-up previous worker before a new one is assigned.
        StopWorker();
        lock (_workerDiagnosticSync)
        {
            // Each worker start truncates the per-instance transcript and clears the counter, the
            // announcement flag and the warning set, so the eight-warning cap applies per worker.
            _workerDiagnosticLogPath = _workerDiagnosticPath;
            _workerDiagnosticPathLogged = false;
            _suppressedWorkerDiagnosticLines = 0;
            _forwardedWorkerWarnings.Clear();
            try
            {
                // Only RuntimeRoot is created here; the workers subfolder holding the transcript
                // comes from WriteWorkerHelper, which GenerateAsync runs first. A failed write is
                // swallowed, and later lines are still appended.
                Directory.CreateDirectory(RuntimeRoot);
                File.WriteAllText(_workerDiagnosticLogPath, $"WELTETEC Chatterbox worker transcript — started {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}", Encoding.UTF8);
            }
            catch { }
        }

        // All three streams are redirected: stdin carries requests, stdout carries protocol lines
        // and chatter, and stderr carries diagnostics and tracebacks.
        var startInfo = new ProcessStartInfo(PythonPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Puts Python into UTF-8 mode with UTF-8 stdio, so non-ASCII text and paths survive the
        // pipes and match the UTF-8 decoders set on the redirected streams.
        startInfo.Environment["PYTHONUTF8"] = "1";
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        // The per-instance helper, not the shared one. --server switches the script into its loop
        // that reads requests from stdin.
        startInfo.ArgumentList.Add(_workerHelperPath);
        startInfo.ArgumentList.Add("--server");

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        if (!process.Start())
            throw new InvalidOperationException("Could not start the WELTETEC Chatterbox worker.");
        // Registered with ProcessRunner while alive, and unregistered again either in the Exited
        // handler or in StopWorker.
        ProcessRunner.RegisterOwnedProcess(process);

        lock (_workerSync)
        {
            // Published under the lock so GenerateAsync, StopWorker and the pumps see the worker
            // and its writer change together.
            _worker = process;
            _workerInput = process.StandardInput;
        }

        // Each pump runs on the thread pool and is bound to this process object, so a pump left
        // over from an old worker keeps reading only that worker's streams and ends at their end
        // of stream.
        _ = Task.Run(() => PumpWorkerOutputAsync(process));
        _ = Task.Run(() => PumpWorkerErrorAsync(process));
        // Fires whether the worker crashed or was killed, and fails whatever request is pending at
        // that moment. When nothing is pending it has no effect, and the next EnsureWorkerAsync
        // sees HasExited and starts a replacement.
        process.Exited += (_, _) =>
        {
            ProcessRunner.UnregisterOwnedProcess(process);
            FailPendingWorker("The Chatterbox worker exited unexpectedly.");
        };

        // The 120 ms pause only catches a worker that crashes during interpreter start, such as an
        // import or argument error. It does not wait for WELTETEC_WORKER_READY, and model loading
        // happens later, per request.
        await Task.Delay(120, ct);
        // A process that died during interpreter start, for example on a bad import, is caught
        // here, so the request fails at once instead of waiting for a reply that will not come.
        if (process.HasExited)
            throw new InvalidOperationException("The Chatterbox worker could not start. See Diagnostics for the Python error.");
    }

    /// <summary>
    /// Reads stdout line by line until end of stream and sends each line down one of three routes:
    /// response, progress or diagnostics. An exception ends the pump with a logged warning.
    /// </summary>
    private async Task PumpWorkerOutputAsync(Process process)
    {
        try
        {
            // Only lines with the WELTETEC_RESPONSE= or WELTETEC_PROGRESS= prefix are protocol. Everything
            // else on stdout is worker chatter, so third-party prints cannot be taken for a reply
            // unless they use those exact prefixes.
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                // Ordinal, case-sensitive prefix checks. The part after the prefix is the JSON
                // payload passed on.
                if (line.StartsWith("WELTETEC_RESPONSE=", StringComparison.Ordinal))
                    CompleteWorkerResponse(line["WELTETEC_RESPONSE=".Length..]);
                else if (line.StartsWith("WELTETEC_PROGRESS=", StringComparison.Ordinal))
                    ReportWorkerProgress(line["WELTETEC_PROGRESS=".Length..]);
                else if (!string.IsNullOrWhiteSpace(line))
                    HandleWorkerDiagnosticLine(line, false);
            }
        }
        catch (Exception ex)
        {
            _log("WARNING: Chatterbox worker output stream ended: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends every non-blank stderr line to diagnostics. Tracebacks from failed requests arrive
    /// here, while the error text itself reaches the caller through the response line.
    /// </summary>
    private async Task PumpWorkerErrorAsync(Process process)
    {
        try
        {
            while (await process.StandardError.ReadLineAsync() is { } line)
            {
                if (!string.IsNullOrWhiteSpace(line))
                    HandleWorkerDiagnosticLine(line, true);
            }
        }
        catch (Exception ex)
        {
            _log("WARNING: Chatterbox worker diagnostics stream ended: " + ex.Message);
        }
    }
    /// <summary>
    /// Every line first goes to the transcript, then is sorted in this order: routine noise
    /// (counted and hidden), known status prefixes (logged as-is), warnings (forwarded once each up
    /// to the cap), failures (logged as errors), and anything else (counted and hidden). Order
    /// matters: a line with 'UserWarning' is routine before the warning test sees it, and a line
    /// with both 'warning' and 'ERROR' counts as a warning.
    /// </summary>
    private void HandleWorkerDiagnosticLine(string line, bool isErrorStream)
    {
        var text = (line ?? string.Empty).Trim();
        if (text.Length == 0)
            return;

        // Keep every worker line in a per-worker detailed transcript for troubleshooting.
        // Do not echo ordinary progress, library warnings, transcript dumps, tqdm bars or
        // traceback frames into the compact top-level Diagnostics tab.
        AppendWorkerDiagnosticDetail(text, isErrorStream);

        if (IsRoutineWorkerDiagnostic(text))
        {
            _suppressedWorkerDiagnosticLines++;
            EnsureWorkerDiagnosticPathLogged();
            return;
        }

        // Covers the worker's device, GPU, model-loading, ready and chunk-summary messages. A
        // speech-fidelity warning also starts with the fidelity prefix, so it is logged here as
        // plain text and never counts toward the warning cap.
        if (text.StartsWith("WELTETEC Chatterbox device:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("WELTETEC Chatterbox GPU:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("WELTETEC Chatterbox: loading ", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("OK: WELTETEC Chatterbox ", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("WELTETEC Chatterbox narration chunks:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("WELTETEC speech fidelity", StringComparison.OrdinalIgnoreCase))
        {
            _log(text);
            return;
        }

        // Matches 'warning' or 'deprecated' anywhere in the line, in any case. Lines already
        // caught as routine or status never reach this test.
        if (LooksLikeWorkerWarning(text))
        {
            // De-duplicate repetitive upstream warnings while still surfacing the first few meaningful ones.
            var dedupeKey = NormalizeWorkerDiagnosticForDedup(text);
            lock (_workerDiagnosticSync)
            {
                // The cap is tested before Add, so once eight keys exist even a brand-new warning
                // is suppressed. Add returning false means this text was already forwarded.
                if (_forwardedWorkerWarnings.Count >= MaxForwardedWorkerWarnings || !_forwardedWorkerWarnings.Add(dedupeKey))
                {
                    _suppressedWorkerDiagnosticLines++;
                    EnsureWorkerDiagnosticPathLogged();
                    return;
                }
            }

            _log("WARNING: Chatterbox runtime: " + text);
            return;
        }

        // Broad substring tests in any case. A traceback's first line and its closing line such as
        // 'ValueError: ...' are logged, because 'ValueError' contains 'error'. The frame lines in
        // between match nothing and fall through to the hidden count.
        if (LooksLikeWorkerFailure(text))
        {
            _log("ERROR: Chatterbox runtime: " + text);
            return;
        }

        // Unclassified lines, such as traceback frame lines and ordinary worker messages, are only
        // counted and kept in the transcript.
        _suppressedWorkerDiagnosticLines++;
        EnsureWorkerDiagnosticPathLogged();
    }

    /// <summary>
    /// Appends a timestamped line tagged stdout or stderr. Failures such as a locked file are
    /// swallowed so a logging problem cannot stop a pump.
    /// </summary>
    private void AppendWorkerDiagnosticDetail(string text, bool isErrorStream)
    {
        try
        {
            lock (_workerDiagnosticSync)
            {
                // Before any worker has started, the path is null, so lines go to a shared
                // latest-log file. That path then stays in use until EnsureWorkerAsync assigns the
                // per-instance one.
                var path = _workerDiagnosticLogPath
                    ?? (_workerDiagnosticLogPath = Path.Combine(RuntimeRoot, "chatterbox_worker_latest.log"));
                Directory.CreateDirectory(RuntimeRoot);
                File.AppendAllText(
                    path,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {(isErrorStream ? "stderr" : "stdout")} {text}{Environment.NewLine}",
                    Encoding.UTF8);
            }
        }
        catch { }
    }

    private void EnsureWorkerDiagnosticPathLogged()
    {
        string? path;
        lock (_workerDiagnosticSync)
        {
            // The flag is set under the lock, but the log callback runs after the lock is
            // released, so the callback never executes while the diagnostics lock is held.
            if (_workerDiagnosticPathLogged)
                return;
            _workerDiagnosticPathLogged = true;
            path = _workerDiagnosticLogPath;
        }

        // Nothing is written when no path is known, though the flag stays set until the next
        // worker start.
        if (!string.IsNullOrWhiteSpace(path))
            _log($"Chatterbox detailed runtime log: {path}");
    }

    /// <summary>
    /// Known noise: protocol prefixes, three of the worker's own cache and approved-take reuse
    /// notices, download and model-loading lines, progress bars recognised by 'it/s' or '%|', and
    /// common library warnings. Anything matching here is hidden, even if it would also match the
    /// warning or failure tests.
    /// </summary>
    private static bool IsRoutineWorkerDiagnostic(string text)
    {
        if (text.StartsWith("WELTETEC_PROGRESS=", StringComparison.Ordinal)
            || text.StartsWith("WELTETEC_RESPONSE=", StringComparison.Ordinal))
            return true;

        return text.Contains("reusing cached narration audio for chunk", StringComparison.OrdinalIgnoreCase)
            || text.Contains("using approved narration take for chunk", StringComparison.OrdinalIgnoreCase)
            || text.Contains("reusing cached voice-reference conditionals", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("Generating ", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("Loading checkpoint", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("Loading model", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("Downloading", StringComparison.OrdinalIgnoreCase)
            || text.Contains("it/s", StringComparison.OrdinalIgnoreCase)
            || text.Contains("%|", StringComparison.OrdinalIgnoreCase)
            || text.Contains("FutureWarning", StringComparison.OrdinalIgnoreCase)
            || text.Contains("UserWarning", StringComparison.OrdinalIgnoreCase)
            || text.Contains("The attention mask", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Setting `pad_token_id`", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Some weights of", StringComparison.OrdinalIgnoreCase)
            || text.Contains("was not used when initializing", StringComparison.OrdinalIgnoreCase)
            || text.Contains("You should probably TRAIN", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeWorkerWarning(string text)
        => text.Contains("warning", StringComparison.OrdinalIgnoreCase)
           || text.Contains("deprecated", StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikeWorkerFailure(string text)
        => text.StartsWith("Traceback", StringComparison.OrdinalIgnoreCase)
           || text.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
           || text.Contains("Exception", StringComparison.OrdinalIgnoreCase)
           || text.Contains("RuntimeError", StringComparison.OrdinalIgnoreCase)
           || text.Contains("CUDA out of memory", StringComparison.OrdinalIgnoreCase)
           || text.Contains("OutOfMemory", StringComparison.OrdinalIgnoreCase)
           || text.Contains("fatal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims the line and keeps its first 300 characters, so two long warnings that differ only
    /// after that point count as one. The set's comparer adds case-insensitivity.
    /// </summary>
    private static string NormalizeWorkerDiagnosticForDedup(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length > 300)
            trimmed = trimmed.Substring(0, 300);
        return trimmed;
    }

    /// <summary>
    /// Parses one progress object and forwards it only when its id matches the pending request.
    /// Missing or non-integer counts become 0, generated_fresh is true only for a literal JSON
    /// true, and Stage and IsPreparation keep their defaults. A parse error is logged and the line
    /// dropped; the request keeps running.
    /// </summary>
    private void ReportWorkerProgress(string json)
    {
        static int ReadInt(JsonElement root, string name)
            => root.TryGetProperty(name, out var value) && value.TryGetInt32(out var result) ? result : 0;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // GetString throws on an id that is neither a string nor null, and the catch below
            // logs that.
            var id = root.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
            IProgress<ChatterboxGenerationProgress>? progress;
            // Only the sink is read under the lock. Report runs outside the lock, so a slow
            // handler does not block the response path.
            lock (_workerSync)
                progress = string.Equals(id, _pendingWorkerRequestId, StringComparison.Ordinal) ? _pendingWorkerProgress : null;
            progress?.Report(new ChatterboxGenerationProgress(
                ReadInt(root, "completed_chunks"),
                ReadInt(root, "total_chunks"),
                ReadInt(root, "completed_text_units"),
                ReadInt(root, "total_text_units"),
                ReadInt(root, "current_chunk_text_units"),
                root.TryGetProperty("generated_fresh", out var fresh) && fresh.ValueKind == JsonValueKind.True));
        }
        catch (Exception ex)
        {
            _log("WARNING: Could not parse Chatterbox progress: " + ex.Message);
        }
    }

    /// <summary>
    /// Turns one response object into a WorkerResponse and completes the pending waiter when the
    /// ids match; a reply for any other id is dropped. If parsing throws, for example because 'ok'
    /// is not a boolean, whatever request is pending fails with the parse message, regardless of
    /// id.
    /// </summary>
    private void CompleteWorkerResponse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var id = root.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
            // A missing 'ok' counts as failure, and a non-boolean value makes GetBoolean throw
            // into the catch.
            var ok = root.TryGetProperty("ok", out var okElement) && okElement.GetBoolean();
            string? error = root.TryGetProperty("error", out var errorElement) && errorElement.ValueKind != JsonValueKind.Null
                ? errorElement.GetString()
                : null;
            string? output = root.TryGetProperty("output", out var outputElement) && outputElement.ValueKind != JsonValueKind.Null
                ? outputElement.GetString()
                : null;
            var segments = new List<ChatterboxTimingSegment>();
            if (root.TryGetProperty("segments", out var segmentsElement)
                && segmentsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in segmentsElement.EnumerateArray())
                {
                    var text = element.TryGetProperty("text", out var textElement)
                        ? textElement.GetString() ?? string.Empty
                        : string.Empty;
                    // A missing or non-numeric start becomes 0.0. A missing or non-numeric end
                    // takes the start value, which gives a zero-length segment.
                    var start = element.TryGetProperty("start_seconds", out var startElement)
                        && startElement.TryGetDouble(out var s) ? s : 0.0;
                    var end = element.TryGetProperty("end_seconds", out var endElement)
                        && endElement.TryGetDouble(out var e) ? e : start;
                    var replacementTake = element.TryGetProperty("replacement_take", out var replacementElement)
                        && replacementElement.ValueKind == JsonValueKind.True;
                    var matchLoudness = element.TryGetProperty("match_loudness_to_context", out var matchElement)
                        && matchElement.ValueKind == JsonValueKind.True;
                    segments.Add(new ChatterboxTimingSegment(text, start, end, replacementTake, matchLoudness));
                }
            }

            TaskCompletionSource<WorkerResponse>? pending;
            lock (_workerSync)
                pending = string.Equals(id, _pendingWorkerRequestId, StringComparison.Ordinal) ? _pendingWorkerResponse : null;
            // TrySetResult does nothing if the waiter already finished, for example because the
            // worker's exit had already failed it.
            pending?.TrySetResult(new WorkerResponse(ok, error, output, segments));
        }
        catch (Exception ex)
        {
            FailPendingWorker("Could not parse the Chatterbox worker response: " + ex.Message);
        }
    }

    /// <summary>
    /// Fails the current waiter whatever its request id. With no request pending it does nothing,
    /// and a waiter that already completed keeps its first outcome.
    /// </summary>
    private void FailPendingWorker(string message)
    {
        TaskCompletionSource<WorkerResponse>? pending;
        lock (_workerSync)
            pending = _pendingWorkerResponse;
        pending?.TrySetException(new InvalidOperationException(message));
    }

    /// <summary>
    /// Detaches the worker and its writer under the lock, then kills and disposes the process
    /// outside it. With no worker it returns at once, and errors from an already exited process are
    /// swallowed.
    /// </summary>
    private void StopWorker()
    {
        Process? workerToStop;
        lock (_workerSync)
        {
            workerToStop = _worker;
            _worker = null;
            // Disposing the writer closes the worker's stdin, which also ends its request loop at
            // end of input.
            try { _workerInput?.Dispose(); } catch { }
            _workerInput = null;
        }

        if (workerToStop is null)
            return;

        // entireProcessTree also ends child processes the worker started, such as an ffmpeg run
        // for a rate-adjusted fragment.
        try { if (!workerToStop.HasExited) workerToStop.Kill(entireProcessTree: true); } catch { }
        ProcessRunner.UnregisterOwnedProcess(workerToStop);
        try { workerToStop.Dispose(); } catch { }
    }

    /// <summary>
    /// Stops the worker, releases the gate's wait handle and deletes this instance's helper script.
    /// </summary>
    public void Dispose()
    {
        StopWorker();
        _workerGate.Dispose();
        try { File.Delete(_workerHelperPath); } catch { }
    }

    /// <summary>
    /// Downloads and unpacks uv only when uv.exe is absent. The archive is streamed to disk,
    /// extracted into a fresh scratch folder, searched at any depth for uv.exe, copied into place,
    /// and then the scratch files are removed on a best-effort basis.
    /// </summary>
    private async Task EnsureUvAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(RuntimeRoot);
        if (File.Exists(UvPath))
            return;

        _log("Downloading uv runtime manager for Chatterbox...");
        // A dedicated client with a ten-minute timeout serves this one download and is disposed
        // when the method returns.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("WelleTro/1.0.14");
        var zip = Path.Combine(RuntimeRoot, "uv_download.zip");
        // ResponseHeadersRead streams the body to disk instead of buffering the whole archive in
        // memory. A non-success status throws before any file is created.
        using (var response = await http.GetAsync(UvUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true);
            await input.CopyToAsync(output, ct);
        }

        var extract = Path.Combine(RuntimeRoot, "_uv_extract");
        // A leftover folder from an interrupted run is cleared first, so an old uv.exe cannot be
        // picked up by the search below.
        try { if (Directory.Exists(extract)) Directory.Delete(extract, true); } catch { }
        Directory.CreateDirectory(extract);
        ZipFile.ExtractToDirectory(zip, extract, true);

        // Takes the first uv.exe found at any depth, whatever folder layout the archive uses.
        var found = Directory.EnumerateFiles(extract, "uv.exe", SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new InvalidOperationException("The uv archive did not contain uv.exe.");
        Directory.CreateDirectory(Path.GetDirectoryName(UvPath)!);
        File.Copy(found, UvPath, true);
        try { Directory.Delete(extract, true); } catch { }
        try { File.Delete(zip); } catch { }
    }

    /// <summary>
    /// Returns true when torch can use CUDA, either already or after reinstalling the CUDA wheels.
    /// It installs only when nvidia-smi found a GPU and CUDA is not yet active, and it returns
    /// false rather than throwing when that install fails or CUDA stays unavailable, leaving the
    /// CPU environment in use. Both probe results are stored in LastComputeStatus.
    /// </summary>
    private async Task<bool> TryEnableGpuAccelerationAsync(CancellationToken ct, bool automatic)
    {
        var before = await GetComputeStatusAsync(ct);
        LastComputeStatus = before;
        if (before.CudaAvailable)
        {
            _log("✓ Chatterbox GPU acceleration already active: " + (before.TorchGpuName ?? before.NvidiaName ?? "NVIDIA GPU"));
            return true;
        }

        if (!before.NvidiaDetected)
        {
            // Silent during automatic install, so machines without a GPU see no extra message
            // there.
            if (!automatic)
                _log("No NVIDIA GPU was detected. WELTETEC will keep Chatterbox in CPU mode.");
            return false;
        }

        _log("NVIDIA GPU detected (" + (before.NvidiaName ?? "unknown model") + "). Installing the official PyTorch 2.6.0 CUDA 12.6 runtime for Chatterbox...");
        _log("This is a large one-time download. WELTETEC installs it only on PCs where nvidia-smi confirms an NVIDIA GPU.");
        // --reinstall with the CUDA index replaces the installed torch and torchaudio even when
        // those packages are already present, so a CPU build is exchanged for the CUDA one.
        var install = await _runner.RunAsync(
            UvPath,
            new[] { "pip", "install", "--python", PythonPath, "--reinstall", TorchCudaRequirement, TorchaudioCudaRequirement, "--index-url", TorchCudaIndex },
            ct);

        if (install != 0)
        {
            _log("WARNING: CUDA PyTorch installation failed. Chatterbox remains usable in CPU mode. See Diagnostics for details.");
            return false;
        }

        // Probed again, because only torch itself can confirm that the new wheels work with the
        // installed driver.
        var after = await GetComputeStatusAsync(ct);
        LastComputeStatus = after;
        if (!after.CudaAvailable)
        {
            _log("WARNING: CUDA PyTorch installed but torch.cuda.is_available() is still false. WELTETEC will safely use CPU. Check the NVIDIA driver and Diagnostics.");
            return false;
        }

        // Falls back to the first probe's nvidia-smi name when torch reports no device name.
        _log("✓ Chatterbox GPU acceleration enabled: " + (after.TorchGpuName ?? before.NvidiaName ?? "NVIDIA GPU") + " | CUDA " + after.TorchCudaBuild);
        return true;
    }

    /// <summary>
    /// Asks nvidia-smi for the first GPU's name, driver version and total memory as CSV without
    /// headers or units. A missing tool, a non-zero exit, empty output or any exception all mean
    /// not detected. A line such as 'Name, 123.45, 8192' yields those three trimmed strings, and
    /// missing columns become null.
    /// </summary>
    private async Task<(bool Detected, string? Name, string? Driver, string? Memory)> DetectNvidiaAsync(CancellationToken ct)
    {
        try
        {
            var query = await _runner.RunWithResultAsync(
                "nvidia-smi",
                new[] { "--query-gpu=name,driver_version,memory.total", "--format=csv,noheader,nounits" },
                ct, idle: true);
            if (query.ExitCode != 0 || string.IsNullOrWhiteSpace(query.Output))
                return (false, null, null, null);

            // Only the first non-empty line is read, so further GPUs are not described.
            var line = query.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(line))
                return (false, null, null, null);

            var parts = line.Split(',').Select(x => x.Trim()).ToArray();
            return (
                true,
                parts.Length > 0 ? parts[0] : null,
                parts.Length > 1 ? parts[1] : null,
                parts.Length > 2 ? parts[2] : null);
        }
        catch
        {
            return (false, null, null, null);
        }
    }

    // Chatterbox imports pkg_resources through its Perth watermarker stage. Some uv/Python 3.11
    // resolutions come without setuptools, which makes Perth's PerthImplicitWatermarker
    // collapse to None and every narration fail. Verify the watermarker API, repair the known
    // missing dependency and verify again.
    private async Task EnsurePerthRuntimeAsync(CancellationToken ct)
    {
        // Per-instance memo: once a probe succeeds, it is not repeated until InstallOrUpdateAsync
        // clears the flag.
        if (_perthVerified)
            return;

        if (!File.Exists(PythonPath))
            throw new InvalidOperationException("The WELTETEC Chatterbox Python environment is missing. Click Install / Update Chatterbox.");

        // The inline script exits 0 only when perth exposes a callable watermarker, and exits 7
        // when it is missing or not callable. A failed import also ends with a non-zero exit, so
        // any failure leads to the repair path.
        var verify = await _runner.RunWithResultAsync(
            PythonPath,
            new[] {
                "-c",
                "import perth, sys; w=getattr(perth, 'PerthImplicitWatermarker', None); print('WELTETEC_PERTH_WATERMARKER=' + ('ok' if callable(w) else 'missing')); sys.exit(0 if callable(w) else 7)"
            },
            ct,
            idle: true);

        if (verify.ExitCode == 0)
        {
            _perthVerified = true;
            return;
        }

        // The repair needs uv; without it the user is sent back to the installer instead.
        if (!File.Exists(UvPath))
            throw new InvalidOperationException("Chatterbox's Perth watermark dependency is incomplete and WELTETEC cannot repair it because uv.exe is missing. Click Install / Update Chatterbox, then try again.");

        _log("WARNING: Perth watermark support is unavailable in the managed Chatterbox environment. WELTETEC is repairing the known uv/pkg_resources dependency automatically...");
        // Installs only the pinned setuptools, which is far cheaper than reinstalling Chatterbox.
        var repair = await _runner.RunAsync(
            UvPath,
            new[] { "pip", "install", "--python", PythonPath, "--upgrade", PerthSetuptoolsRequirement },
            ct);
        if (repair != 0)
            throw new InvalidOperationException("WELTETEC could not repair the Perth watermark dependency. Click Install / Update Chatterbox and see Diagnostics for details.");

        // Same probe as above. A second failure means the missing setuptools was not the cause, so
        // the error points the user to Perth's import output.
        verify = await _runner.RunWithResultAsync(
            PythonPath,
            new[] {
                "-c",
                "import perth, sys; w=getattr(perth, 'PerthImplicitWatermarker', None); print('WELTETEC_PERTH_WATERMARKER=' + ('ok' if callable(w) else 'missing')); sys.exit(0 if callable(w) else 7)"
            },
            ct,
            idle: true);
        if (verify.ExitCode != 0)
            throw new InvalidOperationException("Perth's implicit watermarker is still unavailable after installing its setuptools/pkg_resources compatibility dependency. Click Install / Update Chatterbox and see Diagnostics for the underlying Perth import error.");

        _perthVerified = true;
        _log("✓ Repaired Chatterbox Perth watermark support. No Chatterbox reinstall was required.");
    }

    private async Task EnsureHelperSyntaxAsync(CancellationToken ct)
    {
        // The persistent worker is launched from the bridge script. Compile it before creating
        // the worker process so a corrupted helper produces an actionable WELTETEC runtime error.
        if (_helperSyntaxVerified)
            return;

        // Compiles the per-instance file that WriteWorkerHelper has just written, so GenerateAsync
        // must call that method first.
        var syntax = await _runner.RunWithResultAsync(
            PythonPath,
            new[] { "-m", "py_compile", _workerHelperPath },
            ct,
            idle: true);

        if (syntax.ExitCode != 0)
            throw new InvalidOperationException(
                "The WELTETEC Chatterbox helper script failed its startup syntax check. This is an WELTETEC installation/build problem, not a narration or source-download problem. "
                + "See Diagnostics for the Python error and update WELTETEC before generating narration.");

        // Set only on success; a failed check runs again on the next call.
        _helperSyntaxVerified = true;
    }

    /// <summary>
    /// Maps loose names to the four model keys the worker's argument parser accepts, after trimming
    /// and lower-casing. ' V3 ' becomes 'multilingual_v3' and 'tts' becomes 'original', while null,
    /// blank or any unknown name becomes 'turbo'.
    /// </summary>
    private static string NormalizeModel(string? model)
    {
        var key = (model ?? "turbo").Trim().ToLowerInvariant();
        return key switch
        {
            "original" or "tts" => "original",
            "nano" => "nano",
            "multilingual" or "multilingual_v3" or "v3" => "multilingual_v3",
            _ => "turbo"
        };
    }

    /// <summary>
    /// Writes the shared copy at HelperPath, whose presence IsInstalled checks. This overload
    /// writes UTF-8 without a byte-order mark.
    /// </summary>
    private static void WriteHelper()
    {
        Directory.CreateDirectory(RuntimeRoot);

        // Persistent worker. WELTETEC writes one JSON request per line and keeps the loaded generator
        // alive between chapters/regenerations, switching explicitly when the selected model changes.
        // Voice-reference condition preparation is cached separately so repeated generations do not
        // recompute identical conditionals.
        File.WriteAllText(HelperPath, HelperScript);
    }

    /// <summary>
    /// Writes the per-instance script the worker is launched from, creating the workers folder
    /// first. It overwrites the file on every GenerateAsync call; a running worker is unaffected
    /// because Python compiled its script when it started.
    /// </summary>
    private void WriteWorkerHelper()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_workerHelperPath)!);
        // The script contains non-ASCII quote characters in its regular expressions, so it is
        // written as UTF-8. Encoding.UTF8 adds a byte-order mark, which Python accepts at the
        // start of a source file.
        File.WriteAllText(_workerHelperPath, HelperScript, Encoding.UTF8);
    }

    /// <summary>
    /// The embedded worker script. In --server mode it reads one JSON request per stdin line, keeps
    /// the loaded model and voice conditionals between requests, and writes WELTETEC_PROGRESS and
    /// WELTETEC_RESPONSE lines to stdout. The C# pumps parse those prefixes, so they must not change.
    /// It splits text into sentence or paragraph chunks with hashed, deterministic pause variation.
    /// Chunks are cached under sha256(namespace + newline + normalised text) truncated to 40 hex
    /// digits, and the cache key keeps pronunciation markers so a changed take is never reused.
    /// Approved takes match by casefolded, whitespace-collapsed text, and the longest range wins.
    /// Fresh English chunks are checked with a small Whisper transcription and retried up to 3
    /// times.
    /// </summary>
    private const string HelperScript = """
import argparse
import gc
import hashlib
import json
import os
import pathlib
import re
import shutil
import subprocess
import sys
import tempfile
import time
import traceback

os.environ.setdefault('HF_HUB_DISABLE_SYMLINKS_WARNING', '1')

parser = argparse.ArgumentParser()
parser.add_argument('--server', action='store_true')
parser.add_argument('--model', choices=['original', 'turbo', 'nano', 'multilingual_v3'], default='turbo')
parser.add_argument('--language', default='en')
parser.add_argument('--text-file')
parser.add_argument('--reference')
parser.add_argument('--output')
parser.add_argument('--expressiveness', type=float, default=0.40)
parser.add_argument('--cfg-weight', type=float, default=0.50)
args = parser.parse_args()

import torch
import torchaudio as ta

try:
    # Windows may otherwise inherit a legacy ANSI console encoding (for example cp1252).
    # backslashreplace keeps third-party diagnostics printable even for unusual Unicode.
    sys.stdout.reconfigure(encoding='utf-8', errors='backslashreplace')
    sys.stderr.reconfigure(encoding='utf-8', errors='backslashreplace')
except Exception:
    pass

device = 'cuda' if torch.cuda.is_available() else 'cpu'
print(f'WELTETEC Chatterbox device: {device}', flush=True)
if device == 'cuda':
    print(f'WELTETEC Chatterbox GPU: {torch.cuda.get_device_name(0)}', flush=True)

_cached_model_name = None
_cached_tts = None
_cached_builtin_conds = None
_cached_conditioning_key = None
_fidelity_processor = None
_fidelity_model = None
_fidelity_model_device = None
_fidelity_disabled_reason = None
_fidelity_model_id = 'openai/whisper-tiny.en'

def _sentence_units(paragraph):
    import re
    # Keep end punctuation with the spoken sentence. Closing quotes/brackets are accepted as part
    # of the same unit so quoted standalone lines can still receive a dramatic paragraph beat.
    parts = re.findall(r'.+?(?:[.!?]+["\'”’)]*\s+|$)', paragraph.strip(), flags=re.S)
    cleaned = [re.sub(r'\s+', ' ', x).strip() for x in parts if x and x.strip()]
    return cleaned or [re.sub(r'\s+', ' ', paragraph).strip()]

def _split_long_narration_text(text, max_chars=700):
    words = str(text or '').split()
    if not words:
        return []
    pieces, piece = [], ''
    for word in words:
        nxt = (piece + ' ' + word).strip()
        if piece and len(nxt) > max_chars:
            pieces.append(piece)
            piece = word
        else:
            piece = nxt
    if piece:
        pieces.append(piece)
    return pieces

def _replacement_range_at(tokens, start_index, replacement_keys):
    if not replacement_keys or start_index < 0 or start_index >= len(tokens):
        return None
    # Longest match wins. This lets one approved paragraph/range take override smaller sentence
    # candidates without making replacement order dependent on JSON enumeration order.
    best = None
    words = []
    for end_index in range(start_index, len(tokens)):
        words.append(tokens[end_index]['text'])
        candidate = ' '.join(words).strip()
        key = normalize_take_text(candidate)
        if key in replacement_keys:
            best = (end_index - start_index + 1, candidate)
        # A take target cannot exceed the complete narration text, so continuing is cheap; chapter
        # token counts are small and this also supports approved ranges spanning paragraph breaks.
    return best


def split_for_narration(value, sentence_pause_ms=260, paragraph_pause_ms=550, dramatic_pause_ms=850, max_chars=700, model_name='turbo', replacement_keys=None, humanize_pauses=True):
    import re
    value = re.sub(r'\r\n?', '\n', value).strip()
    paragraphs = [p.strip() for p in re.split(r'\n\s*\n+', value) if p.strip()]
    chunks = []
    replacement_keys = set(replacement_keys or [])
    contextual_model = model_name in ('original', 'multilingual_v3')

    # Tokenise once for the complete script, retaining paragraph boundaries. Approved takes can now
    # represent one sentence OR any consecutive sentence range, including a whole paragraph. This is
    # what allows WELTETEC to remove the old "Compare only" dead-end for multi-sentence selections.
    tokens = []
    for para_index, para in enumerate(paragraphs):
        compact_para = re.sub(r'\s+', ' ', para).strip()
        quote_like = compact_para.startswith(('"', '“', '‘', "'")) or compact_para.endswith(('"', '”', '’', "'"))
        explicit_dramatic = compact_para.startswith('...') or compact_para.startswith('…')
        sentence_source = re.sub(r'^(?:\.{3}|…)\s*', '', para, count=1) if explicit_dramatic else para
        sentences = _sentence_units(sentence_source)
        dramatic = len(sentences) == 1 and (quote_like or explicit_dramatic)
        for sentence_index, sentence in enumerate(sentences):
            tokens.append({
                'text': sentence,
                'paragraph_index': para_index,
                'sentence_index': sentence_index,
                'paragraph_sentence_count': len(sentences),
                'paragraph_dramatic': dramatic,
            })

    def humanized_pause(base_ms, boundary, token_index):
        base_ms = int(max(0, base_ms))
        if not humanize_pauses or base_ms <= 0:
            return base_ms

        token = tokens[token_index]
        current = token['text'].strip()
        next_text = tokens[token_index + 1]['text'].strip() if token_index + 1 < len(tokens) else ''
        seed = (boundary + '|' + current + '|' + next_text).encode('utf-8', errors='ignore')
        digest = hashlib.sha256(seed).digest()
        # Stable micro-variation prevents the same fixed rest recurring dozens of times while
        # keeping regeneration deterministic for an unchanged script/settings combination.
        micro = 0.88 + (digest[0] / 255.0) * 0.24
        factor = micro

        if boundary == 'sentence':
            next_lower = next_text.lower()
            # Sentences that naturally continue the same thought should connect more tightly.
            if re.match(r'^(and|but|so|because|while|which|that|then|yet|or|instead|however|although|though)\b', next_lower):
                factor *= 0.72
            words = len(re.findall(r"\b[\w’']+\b", current, flags=re.UNICODE))
            if words <= 5:
                factor *= 0.88
            if current.endswith(('...', '…')):
                factor *= 1.35
            elif current.endswith(('?', '!')):
                factor *= 1.10
            return int(round(max(base_ms * 0.52, min(base_ms * 1.45, base_ms * factor))))

        if boundary == 'paragraph':
            if current.endswith(('...', '…')):
                factor *= 1.18
            return int(round(max(base_ms * 0.78, min(base_ms * 1.28, base_ms * factor))))

        # Dramatic/quoted beats stay recognisably longer, with only modest variation.
        dramatic_factor = 0.94 + (digest[1] / 255.0) * 0.18
        return int(round(max(base_ms * 0.88, min(base_ms * 1.22, base_ms * dramatic_factor))))

    def boundary_after(token, token_index):
        last_in_para = token['sentence_index'] + 1 >= token['paragraph_sentence_count']
        if not last_in_para:
            return humanized_pause(sentence_pause_ms, 'sentence', token_index), 'sentence'
        if token['paragraph_dramatic']:
            return humanized_pause(dramatic_pause_ms, 'dramatic', token_index), 'dramatic'
        return humanized_pause(paragraph_pause_ms, 'paragraph', token_index), 'paragraph'

    i = 0
    while i < len(tokens):
        replacement = _replacement_range_at(tokens, i, replacement_keys)
        if replacement is not None:
            count, replacement_text = replacement
            end_token = tokens[i + count - 1]
            gap_ms, boundary = boundary_after(end_token, i + count - 1)
            chunks.append({'text': replacement_text, 'gap_ms': gap_ms, 'boundary': boundary, 'replacement': True})
            i += count
            continue

        token = tokens[i]
        if contextual_model:
            # Original/V3 keep useful paragraph context. Accumulate ordinary adjacent sentences from
            # the same paragraph until a max-length boundary or the next approved replacement range.
            pending = [token['text']]
            end_index = i
            j = i + 1
            while j < len(tokens):
                if tokens[j]['paragraph_index'] != token['paragraph_index']:
                    break
                if _replacement_range_at(tokens, j, replacement_keys) is not None:
                    break
                candidate = ' '.join(pending + [tokens[j]['text']]).strip()
                if len(candidate) > max_chars:
                    break
                pending.append(tokens[j]['text'])
                end_index = j
                j += 1

            joined = ' '.join(pending).strip()
            pieces = _split_long_narration_text(joined, max_chars) or [joined]
            for piece_index, piece in enumerate(pieces):
                is_last_piece = piece_index == len(pieces) - 1
                if not is_last_piece:
                    gap_ms = min(140, max(70, int(sentence_pause_ms * 0.45)))
                    boundary = 'continuation'
                else:
                    gap_ms, boundary = boundary_after(tokens[end_index], end_index)
                chunks.append({'text': piece, 'gap_ms': int(max(0, gap_ms)), 'boundary': boundary, 'replacement': False})
            i = end_index + 1
            continue

        # Turbo/Nano remain sentence-granular, except an approved multi-sentence take is treated as
        # one replacement chunk by the branch above.
        pieces = [token['text']] if len(token['text']) <= max_chars else _split_long_narration_text(token['text'], max_chars)
        for piece_index, piece in enumerate(pieces):
            is_last_piece = piece_index == len(pieces) - 1
            if not is_last_piece:
                gap_ms = min(140, max(70, int(sentence_pause_ms * 0.45)))
                boundary = 'continuation'
            else:
                gap_ms, boundary = boundary_after(token, i)
            chunks.append({'text': piece, 'gap_ms': int(max(0, gap_ms)), 'boundary': boundary, 'replacement': False})
        i += 1

    if chunks:
        chunks[-1]['gap_ms'] = 0
        chunks[-1]['boundary'] = 'end'
    return chunks or [{'text': value, 'gap_ms': 0, 'boundary': 'end', 'replacement': False}]

def join_waves(waves, sample_rate, gap_ms_values):
    if len(waves) == 1:
        return waves[0]
    normalized = []
    for w in waves:
        if w.dim() == 1:
            w = w.unsqueeze(0)
        normalized.append(w)
    joined = []
    for i, w in enumerate(normalized):
        joined.append(w)
        if i + 1 < len(normalized):
            gap_ms = max(0, int(gap_ms_values[i] if i < len(gap_ms_values) else 0))
            if gap_ms:
                silence = torch.zeros((w.shape[0], int(sample_rate * gap_ms / 1000.0)), dtype=w.dtype, device=w.device)
                joined.append(silence)
    return torch.cat(joined, dim=-1)

def unload_model():
    global _cached_model_name, _cached_tts, _cached_builtin_conds, _cached_conditioning_key
    if _cached_tts is not None:
        del _cached_tts
    _cached_tts = None
    _cached_model_name = None
    _cached_builtin_conds = None
    _cached_conditioning_key = None
    gc.collect()
    if device == 'cuda':
        torch.cuda.empty_cache()

def load_model(model_name):
    global _cached_model_name, _cached_tts, _cached_builtin_conds, _cached_conditioning_key
    if _cached_tts is not None and _cached_model_name == model_name:
        print(f'WELTETEC Chatterbox: reusing loaded {model_name} model.', flush=True)
        return _cached_tts
    if _cached_tts is not None:
        print(f'WELTETEC Chatterbox: switching model from {_cached_model_name} to {model_name}; releasing the previous model.', flush=True)
        unload_model()

    if model_name == 'original':
        print('WELTETEC Chatterbox: loading Original model. On first use this downloads about 3.2 GB of model weights. CUDA accelerates synthesis after download/load; it does not accelerate the internet download.', flush=True)
        from chatterbox.tts import ChatterboxTTS
        _cached_tts = ChatterboxTTS.from_pretrained(device=device)
    elif model_name == 'multilingual_v3':
        print('WELTETEC Chatterbox: loading Multilingual V3 model. First use can download several GB of model weights.', flush=True)
        import inspect
        from chatterbox.mtl_tts import ChatterboxMultilingualTTS
        supported = inspect.signature(ChatterboxMultilingualTTS.from_pretrained).parameters
        if 't3_model' not in supported:
            raise RuntimeError('This installed Chatterbox build does not expose the Multilingual V3 selector. In WELTETEC click Install / Update Chatterbox, then try again.')
        _cached_tts = ChatterboxMultilingualTTS.from_pretrained(device=device, t3_model='v3')
    else:
        import inspect
        from chatterbox.tts_turbo import ChatterboxTurboTTS
        load_kwargs = {'device': device}
        if model_name == 'nano':
            print('WELTETEC Chatterbox: loading Nano model. First use can download model weights.', flush=True)
            supported = inspect.signature(ChatterboxTurboTTS.from_pretrained).parameters
            if 'nano' not in supported:
                raise RuntimeError('This installed Chatterbox build does not include Nano support. In WELTETEC click Install / Update Chatterbox, then try again.')
            load_kwargs['nano'] = True
        else:
            print('WELTETEC Chatterbox: loading Turbo model. First use can download several GB of model weights; CUDA accelerates synthesis after download/load.', flush=True)
        _cached_tts = ChatterboxTurboTTS.from_pretrained(**load_kwargs)

    _cached_model_name = model_name
    # Keep the model's built-in voice conditionals so switching from a custom reference back to
    # the default voice restores the correct state without reloading the whole model.
    _cached_builtin_conds = getattr(_cached_tts, 'conds', None)
    _cached_conditioning_key = (model_name, 'builtin')
    print(f'OK: WELTETEC Chatterbox {model_name} model ready on {device}. It will stay loaded for fast repeat generations until Narration Studio closes or you switch models.', flush=True)
    return _cached_tts

def prepare_request_conditioning(tts, model_name, reference, expressiveness):
    global _cached_conditioning_key, _cached_builtin_conds
    # Original and Multilingual V3 both expose Chatterbox's emotion/exaggeration conditional.
    # Turbo/Nano ignore this control, so keep their cached conditioning at 0.0.
    conditioning_exaggeration = float(expressiveness) if model_name in ('original', 'multilingual_v3') else 0.0
    if reference:
        ref = pathlib.Path(reference)
        stat = ref.stat()
        key = (model_name, str(ref.resolve()), int(stat.st_size), int(stat.st_mtime_ns), round(conditioning_exaggeration, 6))
        if key != _cached_conditioning_key:
            started = time.perf_counter()
            # Calling generate(..., audio_prompt_path=...) causes upstream Chatterbox to run
            # prepare_conditionals every time. WELTETEC generates sentence chunks for natural pacing,
            # so doing that per sentence is needless and expensive. Prepare once and then call
            # generate without audio_prompt_path for every chunk.
            tts.prepare_conditionals(str(ref), exaggeration=conditioning_exaggeration)
            _cached_conditioning_key = key
            print(f'WELTETEC Chatterbox: prepared voice reference once in {time.perf_counter() - started:.2f}s; reusing it for subsequent chunks/chapters.', flush=True)
        else:
            print('WELTETEC Chatterbox: reusing cached voice-reference conditionals.', flush=True)
    else:
        key = (model_name, 'builtin')
        if _cached_conditioning_key != key:
            if _cached_builtin_conds is None:
                raise RuntimeError('The selected Chatterbox model has no built-in voice conditionals; choose a reference audio file.')
            tts.conds = _cached_builtin_conds
            _cached_conditioning_key = key
            print('WELTETEC Chatterbox: restored built-in voice conditionals.', flush=True)

def normalize_take_text(value):
    import re
    return re.sub(r'\s+', ' ', strip_pronunciation_markers(str(value or ''))).strip().casefold()

def normalize_chunk_cache_text(value):
    import re
    # Preserve WELTETEC pronunciation markers in the sentence-cache identity. Changing rate or locking
    # a new exact take must not reuse an older waveform.
    return re.sub(r'\s+', ' ', str(value or '')).strip().casefold()

def load_replacement_take(path, sample_rate):
    wave, source_rate = ta.load(str(path))
    if wave.dim() == 1:
        wave = wave.unsqueeze(0)
    if wave.shape[0] > 1:
        wave = wave.mean(dim=0, keepdim=True)
    if int(source_rate) != int(sample_rate):
        wave = ta.functional.resample(wave, int(source_rate), int(sample_rate))
    return wave.cpu()

def trim_wave_edge_for_locked_splice(wave, sample_rate, trim_start=False, trim_end=False, pad_ms=12):
    if wave is None or wave.numel() == 0 or wave.shape[-1] < 8 or (not trim_start and not trim_end):
        return wave
    # A raw sample threshold is too easily fooled by low-level room/model noise. That was leaving
    # ~50-150 ms "holes" either side of an approved pronunciation (especially obvious on short acronyms and initialisms). Detect sustained speech activity in short
    # frames instead, then keep a small
    # consonant-safe pad. Only internal splice-facing edges are touched.
    envelope = wave.abs().amax(dim=0)
    peak = float(envelope.max().item()) if envelope.numel() else 0.0
    if peak <= 0.0:
        return wave
    frame = max(1, int(float(sample_rate) * 0.005))
    usable = (envelope.numel() // frame) * frame
    if usable < frame:
        return wave
    framed = envelope[:usable].reshape(-1, frame)
    frame_level = torch.sqrt(torch.mean(framed * framed, dim=1) + 1.0e-12)
    frame_peak = float(frame_level.max().item()) if frame_level.numel() else 0.0
    threshold = max(0.0025, frame_peak * 0.035)
    voiced = frame_level > threshold
    # Require two adjacent active frames so isolated noise ticks do not anchor the trim boundary.
    if voiced.numel() >= 2:
        sustained = voiced.clone()
        sustained[:-1] = sustained[:-1] & voiced[1:]
        sustained[1:] = sustained[1:] | (voiced[1:] & voiced[:-1])
    else:
        sustained = voiced
    active = torch.nonzero(sustained, as_tuple=False).flatten()
    if active.numel() == 0:
        return wave
    pad = max(1, int(float(sample_rate) * float(pad_ms) / 1000.0))
    start = 0
    end = wave.shape[-1]
    if trim_start:
        start = max(0, int(active[0].item()) * frame - pad)
    if trim_end:
        end = min(wave.shape[-1], (int(active[-1].item()) + 1) * frame + pad)
    if end <= start:
        return wave
    return wave[:, start:end]

def prepare_locked_pronunciation_take(path, sample_rate):
    wave = load_replacement_take(path, sample_rate)
    if wave.numel() == 0 or wave.shape[-1] < 8:
        return wave
    # Isolated pronunciation auditions commonly include model/room tails. Strip those robustly,
    # but do not fade the approved clip to digital zero: the boundary stitch below crossfades it
    # into the sentence instead. Fading both sides to zero was itself audible as a micro-pause.
    return trim_wave_edge_for_locked_splice(
        wave, sample_rate, trim_start=True, trim_end=True, pad_ms=12).cpu()

def _pronunciation_active_rms(wave):
    if wave is None or wave.numel() == 0:
        return 0.0
    envelope = wave.abs().amax(dim=0)
    peak = float(envelope.max().item()) if envelope.numel() else 0.0
    if peak <= 0.0:
        return 0.0
    mask = envelope > max(0.0025, peak * 0.04)
    active = wave[:, mask] if bool(mask.any()) else wave
    return float(torch.sqrt(torch.mean(active * active) + 1.0e-12).item())

def match_locked_pronunciation_level(wave, neighbours):
    # The approved word is generated in isolation, so its gain can differ noticeably from the
    # containing sentence. Preserve the pronunciation itself while applying only a conservative
    # level match; never make a large gain jump just to chase a noisy neighbour estimate.
    source_rms = _pronunciation_active_rms(wave)
    targets = [_pronunciation_active_rms(x) for x in neighbours if x is not None and x.numel() > 0]
    targets = [x for x in targets if x > 1.0e-5]
    if source_rms <= 1.0e-5 or not targets:
        return wave
    target = sum(targets) / len(targets)
    gain = max(0.82, min(1.22, target / source_rms))
    return (wave * gain).clamp(-1.0, 1.0)

def stitch_pronunciation_waves(waves, kinds, sample_rate, crossfade_ms=14):
    if not waves:
        return None
    result = waves[0]
    for index in range(1, len(waves)):
        part = waves[index]
        touches_anchor = kinds[index - 1] in ('locked', 'guide') or kinds[index] in ('locked', 'guide')
        if not touches_anchor:
            result = torch.cat([result, part], dim=-1)
            continue
        overlap = max(1, int(float(sample_rate) * float(crossfade_ms) / 1000.0))
        overlap = min(overlap, result.shape[-1] // 5, part.shape[-1] // 5)
        if overlap < 2:
            result = torch.cat([result, part], dim=-1)
            continue
        # Equal-power crossfade keeps consonants from dipping to zero while avoiding a click or
        # obvious pasted-in boundary. This is intentionally short so neighbouring phonemes do not
        # smear into one another.
        phase = torch.linspace(0.0, 1.5707963267948966, overlap, dtype=result.dtype)
        fade_out = torch.cos(phase).unsqueeze(0)
        fade_in = torch.sin(phase).unsqueeze(0)
        mixed = result[:, -overlap:] * fade_out + part[:, :overlap] * fade_in
        result = torch.cat([result[:, :-overlap], mixed, part[:, overlap:]], dim=-1)
    return result

_rate_marker_re = re.compile(r'\[\[fcvs-rate:(?P<rate>0\.\d+|1(?:\.\d+)?)\]\](?P<body>.*?)\[\[/fcvs-rate\]\]', flags=re.I | re.S)
_guide_pron_marker_re = re.compile(r'\[\[fcvs-guide:(?P<id>[A-Za-z0-9_-]{8,80})\]\](?P<body>.*?)\[\[/fcvs-guide\]\]', flags=re.I | re.S)
_locked_pron_marker_re = re.compile(r'\[\[fcvs-pron:(?P<id>[A-Za-z0-9_-]{8,80})\]\](?P<body>.*?)\[\[/fcvs-pron\]\]', flags=re.I | re.S)
_subtitle_pron_marker_re = re.compile(r'\[\[fcvs-sub:(?P<written>[A-Za-z0-9_-]{1,2048})\]\](?P<body>.*?)\[\[/fcvs-sub\]\]', flags=re.I | re.S)
_silent_punct_marker_re = re.compile(r'\[\[fcvs-punct:[A-Za-z0-9_-]{1,32}\]\]', flags=re.I)
_colon_pause_marker_re = re.compile(r'\[\[fcvs-colon-pause\]\]', flags=re.I)
_pronunciation_marker_re = re.compile(
    r'\[\[fcvs-rate:(?P<rate>0\.\d+|1(?:\.\d+)?)\]\](?P<rate_body>.*?)\[\[/fcvs-rate\]\]'
    r'|\[\[fcvs-guide:(?P<guide_id>[A-Za-z0-9_-]{8,80})\]\](?P<guide_body>.*?)\[\[/fcvs-guide\]\]'
    r'|\[\[fcvs-pron:(?P<lock_id>[A-Za-z0-9_-]{8,80})\]\](?P<lock_body>.*?)\[\[/fcvs-pron\]\]',
    flags=re.I | re.S)

def strip_pronunciation_markers(value):
    value = _colon_pause_marker_re.sub(';', str(value or ''))
    value = _silent_punct_marker_re.sub('', value)
    value = _subtitle_pron_marker_re.sub(lambda m: m.group('body'), value)
    value = _guide_pron_marker_re.sub(lambda m: m.group('body'), value)
    value = _locked_pron_marker_re.sub(lambda m: m.group('body'), value)
    return _rate_marker_re.sub(lambda m: m.group('body'), value)

def split_pronunciation_fragments(value):
    # Subtitle-occurrence and punctuation markers are transport metadata. Ordinary clause-colon
    # markers become a restrained semicolon-equivalent TTS pause; title/name punctuation remains silent.
    # Strip only those outer wrappers before splitting rate/guide/locked fragments; otherwise a
    # plain pronunciation such as [[fcvs-sub:JRPGs]]jay ar pee gees[[/fcvs-sub]] reaches TTS verbatim.
    value = _colon_pause_marker_re.sub(';', str(value or ''))
    value = _silent_punct_marker_re.sub('', value)
    value = _subtitle_pron_marker_re.sub(lambda m: m.group('body'), value)
    rows = []
    cursor = 0
    for match in _pronunciation_marker_re.finditer(value):
        if match.start() > cursor:
            before = value[cursor:match.start()]
            if before and before.strip():
                rows.append({'kind': 'text', 'text': before, 'rate': 1.0, 'id': None})
        end = match.end()
        punctuation = ''
        while end < len(value) and value[end] in '.!?,:;\"\'”’)]':
            punctuation += value[end]
            end += 1
        if match.group('lock_id'):
            rows.append({'kind': 'locked', 'text': match.group('lock_body') or '', 'rate': 1.0, 'id': match.group('lock_id')})
        elif match.group('guide_id'):
            rows.append({'kind': 'guide', 'text': match.group('guide_body') or '', 'rate': 1.0, 'id': match.group('guide_id')})
        else:
            body = (match.group('rate_body') or '') + punctuation
            rate = max(0.75, min(1.50, float(match.group('rate'))))
            rows.append({'kind': 'rate', 'text': body, 'rate': rate, 'id': None})
        cursor = end
    if cursor < len(value):
        tail = value[cursor:]
        if tail and tail.strip():
            rows.append({'kind': 'text', 'text': tail, 'rate': 1.0, 'id': None})
    return rows or [{'kind': 'text', 'text': strip_pronunciation_markers(value), 'rate': 1.0, 'id': None}]

def apply_phrase_rate(part, sample_rate, rate, ffmpeg_path):
    rate = max(0.75, min(1.50, float(rate)))
    if abs(rate - 1.0) < 0.005 or not ffmpeg_path:
        return part
    tmp_in = None
    tmp_out = None
    try:
        fd_in, tmp_in = tempfile.mkstemp(prefix='fcvs_pron_', suffix='.wav')
        os.close(fd_in)
        fd_out, tmp_out = tempfile.mkstemp(prefix='fcvs_pron_rate_', suffix='.wav')
        os.close(fd_out)
        ta.save(tmp_in, part.cpu(), int(sample_rate))
        cmd = [str(ffmpeg_path), '-hide_banner', '-loglevel', 'error', '-y', '-i', tmp_in, '-filter:a', f'atempo={rate:.6f}', tmp_out]
        proc = subprocess.run(cmd, stdout=subprocess.PIPE, stderr=subprocess.PIPE, text=True, encoding='utf-8', errors='replace')
        if proc.returncode != 0:
            print(f'WELTETEC pronunciation-rate warning: FFmpeg atempo failed ({proc.stderr.strip()})', flush=True)
            return part
        adjusted, adjusted_rate = ta.load(tmp_out)
        if adjusted.dim() == 1:
            adjusted = adjusted.unsqueeze(0)
        if int(adjusted_rate) != int(sample_rate):
            adjusted = ta.functional.resample(adjusted, int(adjusted_rate), int(sample_rate))
        return adjusted.cpu()
    except Exception as exc:
        print(f'WELTETEC pronunciation-rate warning: {exc}', flush=True)
        return part
    finally:
        for path in (tmp_in, tmp_out):
            try:
                if path and os.path.exists(path):
                    os.remove(path)
            except Exception:
                pass

def _mono_cpu(wave):
    if wave is None:
        return None
    if wave.dim() == 1:
        wave = wave.unsqueeze(0)
    if hasattr(wave, 'detach'):
        wave = wave.detach().cpu()
    if wave.shape[0] > 1:
        wave = wave.mean(dim=0, keepdim=True)
    return wave.float().cpu()

def _trim_low_energy(wave, sample_rate, pad_ms=22):
    wave = _mono_cpu(wave)
    if wave is None or wave.numel() < 16:
        return wave
    samples = wave[0]
    peak = float(samples.abs().max().item()) if samples.numel() else 0.0
    if peak <= 1e-6:
        return wave
    threshold = max(peak * 0.055, 0.0025)
    active = torch.nonzero(samples.abs() >= threshold, as_tuple=False).flatten()
    if active.numel() == 0:
        return wave
    pad = max(1, int(float(sample_rate) * float(pad_ms) / 1000.0))
    start = max(0, int(active[0].item()) - pad)
    end = min(samples.numel(), int(active[-1].item()) + pad + 1)
    return wave[:, start:end]

def _guide_text_and_targets(marked_chunk):
    plain = ''
    targets = []
    cursor = 0
    for match in _guide_pron_marker_re.finditer(marked_chunk):
        before = marked_chunk[cursor:match.start()]
        plain += before
        body = match.group('body') or ''
        start = len(plain)
        plain += body
        targets.append({'id': str(match.group('id') or ''), 'text': body, 'start': start, 'end': len(plain)})
        cursor = match.end()
    plain += marked_chunk[cursor:]
    return strip_pronunciation_markers(plain), targets

_word_window_re = re.compile(r"[A-Za-z0-9]+(?:['’\-][A-Za-z0-9]+)*", flags=re.U)

def _target_fraction_window(text, start_char, end_char):
    words = list(_word_window_re.finditer(text or ''))
    if not words:
        total = max(1, len(text or ''))
        return max(0.0, min(0.98, start_char / total)), max(0.02, min(1.0, end_char / total))
    weights = [max(1.0, float(max(1, len(w.group(0)))) ** 0.72) for w in words]
    total = max(1.0, sum(weights))
    hits = [i for i, w in enumerate(words) if w.start() < end_char and w.end() > start_char]
    if not hits:
        nearest = min(range(len(words)), key=lambda i: abs(words[i].start() - start_char))
        hits = [nearest]
    first, last = min(hits), max(hits)
    return sum(weights[:first]) / total, sum(weights[:last + 1]) / total

def _spectral_signature(wave, sample_rate):
    wave = _trim_low_energy(wave, sample_rate)
    if wave is None or wave.numel() < 160:
        return None
    target_rate = 16000
    if int(sample_rate) != target_rate:
        wave = ta.functional.resample(wave, int(sample_rate), target_rate)
    wave = _trim_low_energy(wave, target_rate)
    if wave is None or wave.shape[-1] < 240:
        return None
    frame = 400
    hop = 200
    window = torch.hann_window(frame)
    frequencies = torch.tensor([250., 400., 650., 950., 1350., 1900., 2700., 3800., 5200., 6800.])
    rows = []
    samples = wave[0]
    for start in range(0, max(1, samples.numel() - 119), hop):
        part = samples[start:start + frame]
        if part.numel() < 120:
            break
        if part.numel() < frame:
            part = torch.nn.functional.pad(part, (0, frame - part.numel()))
        spectrum = torch.fft.rfft(part * window).abs()
        bin_hz = float(target_rate) / float(frame)
        feats = []
        for freq in frequencies:
            index = int(round(float(freq.item()) / bin_hz))
            lo = max(0, index - 1)
            hi = min(spectrum.numel(), index + 2)
            feats.append(torch.log1p(spectrum[lo:hi].mean()).item())
        row = torch.tensor(feats, dtype=torch.float32)
        row = (row - row.mean()) / (row.std() + 1e-5)
        rows.append(row)
    if not rows:
        return None
    return torch.stack(rows, dim=0)

def _dtw_spectral_distance(a, b):
    if a is None or b is None or a.numel() == 0 or b.numel() == 0:
        return 99.0
    n, m = a.shape[0], b.shape[0]
    inf = 1e9
    prev = [inf] * (m + 1)
    prev[0] = 0.0
    for i in range(1, n + 1):
        cur = [inf] * (m + 1)
        for j in range(1, m + 1):
            distance = float(torch.mean(torch.abs(a[i - 1] - b[j - 1])).item())
            cur[j] = distance + min(cur[j - 1], prev[j], prev[j - 1])
        prev = cur
    return prev[m] / float(max(1, n + m))

def _guide_energy_profile(wave, sample_rate, bins=24):
    wave = _trim_low_energy(wave, sample_rate)
    if wave is None or wave.numel() < 64:
        return None
    samples = wave[0]
    rows = []
    for index in range(int(bins)):
        i0 = int(round(index * samples.numel() / float(bins)))
        i1 = int(round((index + 1) * samples.numel() / float(bins)))
        if i1 <= i0:
            rows.append(0.0)
            continue
        part = samples[i0:i1]
        rows.append(float(torch.sqrt(torch.mean(part * part) + 1e-9).item()))
    raw = torch.tensor(rows, dtype=torch.float32)
    peak = float(raw.max().item()) if raw.numel() else 0.0
    if peak <= 1e-7:
        return None
    norm = raw / peak
    shaped = (torch.log1p(raw * 80.0) - torch.log1p(raw * 80.0).mean()) / (torch.log1p(raw * 80.0).std() + 1e-5)
    return raw, norm, shaped

def _guide_energy_distance(reference_wave, candidate_wave, sample_rate):
    ref = _guide_energy_profile(reference_wave, sample_rate)
    cand = _guide_energy_profile(candidate_wave, sample_rate)
    if ref is None or cand is None:
        return 1.0
    ref_raw, ref_norm, ref_shape = ref
    cand_raw, cand_norm, cand_shape = cand
    shape_distance = float(torch.mean(torch.abs(ref_shape - cand_shape)).item())
    # Explicitly punish pauses and over-emphasised syllables that spectral DTW can otherwise hide.
    ref_pause = ref_norm < 0.16
    cand_pause = cand_norm < 0.16
    pause_mismatch = float((ref_pause != cand_pause).float().mean().item())
    ref_peak = int(torch.argmax(ref_norm).item())
    cand_peak = int(torch.argmax(cand_norm).item())
    peak_shift = abs(ref_peak - cand_peak) / float(max(1, ref_norm.numel() - 1))
    prominence_mismatch = abs(float(ref_norm.std().item()) - float(cand_norm.std().item()))
    return shape_distance * 0.52 + pause_mismatch * 0.85 + peak_shift * 0.30 + prominence_mismatch * 0.45

def _guide_similarity_percent(reference_wave, candidate_wave, sample_rate):
    reference = _trim_low_energy(reference_wave, sample_rate)
    candidate = _trim_low_energy(candidate_wave, sample_rate)
    if reference is None or candidate is None or reference.numel() < 32 or candidate.numel() < 32:
        return 0.0
    ref_duration = float(reference.shape[-1]) / float(sample_rate)
    cand_duration = float(candidate.shape[-1]) / float(sample_rate)
    distance = _dtw_spectral_distance(_spectral_signature(reference, sample_rate), _spectral_signature(candidate, sample_rate))
    energy_distance = _guide_energy_distance(reference, candidate, sample_rate)
    duration_ratio = max(0.01, cand_duration) / max(0.01, ref_duration)
    duration_penalty = min(0.85, abs(__import__('math').log(duration_ratio)) * 0.42)
    combined = distance * 0.46 + energy_distance * 0.34 + duration_penalty
    return max(0.0, min(100.0, 100.0 * __import__('math').exp(-2.20 * combined)))

def _best_target_similarity(sentence_wave, sentence_text, target, guide_wave, sample_rate):
    sentence = _mono_cpu(sentence_wave)
    guide = _trim_low_energy(guide_wave, sample_rate)
    if sentence is None or guide is None or sentence.numel() < 32 or guide.numel() < 32:
        return 0.0
    start_fraction, end_fraction = _target_fraction_window(sentence_text, int(target.get('start') or 0), int(target.get('end') or 0))
    sentence_duration = float(sentence.shape[-1]) / float(sample_rate)
    expected_start = sentence_duration * start_fraction
    expected_end = sentence_duration * end_fraction
    expected_duration = max(0.16, expected_end - expected_start)
    expected_center = (expected_start + expected_end) / 2.0
    guide_duration = max(0.12, float(guide.shape[-1]) / float(sample_rate))

    # Character/text proportions are good at locating ordinary words but badly underestimate spoken
    # initialisms such as J R P G, where four one-letter tokens can take well over a second. Use the
    # actual approved guide duration to size the candidate window; text position only supplies the
    # approximate centre. Search generously enough to tolerate normal coarticulation/timing drift.
    target_text = str(target.get('text') or '').strip()
    compact_spelled_term = target_text.count('-') >= 2 or (len(target_text) <= 12 and target_text.count(' ') >= 2)
    if compact_spelled_term:
        # Acronyms/initialisms need much tighter timing than ordinary names. Wide windows can score
        # a delayed or over-emphasised letter highly by borrowing neighbouring sentence energy.
        search = min(0.28, max(0.10, guide_duration * 0.18, expected_duration * 0.20))
        duration_scales = (0.90, 0.96, 1.0, 1.04, 1.10)
    else:
        search = min(0.60, max(0.18, guide_duration * 0.38, expected_duration * 0.42))
        duration_scales = (0.78, 0.90, 1.0, 1.12, 1.25)
    base_duration = max(expected_duration, guide_duration)
    best = 0.0
    for center_shift in (-search, -search * 0.5, 0.0, search * 0.5, search):
        center = expected_center + center_shift
        for duration_scale in duration_scales:
            duration = max(0.14, base_duration * duration_scale)
            start = max(0.0, center - duration / 2.0)
            end = min(sentence_duration, center + duration / 2.0)
            if end - start < 0.10:
                continue
            i0 = max(0, int(round(start * sample_rate)))
            i1 = min(sentence.shape[-1], int(round(end * sample_rate)))
            if i1 <= i0 + 8:
                continue
            score = _guide_similarity_percent(guide, sentence[:, i0:i1], sample_rate)
            best = max(best, score)
    return best

def generate_natural_guide_sentence(tts, model_name, marked_chunk, language, expressiveness, cfg_weight, pronunciation_map, temperature=0.8, repetition_penalty=1.2, min_p=0.05, top_p=1.0, max_attempts=4, pass_threshold=70.0):
    sentence_text, targets = _guide_text_and_targets(marked_chunk)
    usable = []
    for target in targets:
        take_row = pronunciation_map.get(str(target.get('id') or '')) or {}
        take_audio = take_row.get('audio') if isinstance(take_row, dict) else take_row
        if take_audio and pathlib.Path(take_audio).exists():
            guide = prepare_locked_pronunciation_take(take_audio, tts.sr)
            usable.append((target, guide))
    if not usable:
        print('WELTETEC Natural Guide warning: no saved guide audio was available; generating the full sentence normally.', flush=True)
        return generate_model_text(tts, model_name, sentence_text, language, expressiveness, cfg_weight, temperature, repetition_penalty, min_p, top_p)

    best_wave = None
    best_min_score = -1.0
    attempts = max(1, int(max_attempts))
    for attempt in range(attempts):
        candidate = generate_model_text(tts, model_name, sentence_text, language, expressiveness, cfg_weight, temperature, repetition_penalty, min_p, top_p)
        if candidate is None:
            continue
        candidate = _mono_cpu(candidate)
        scores = []
        for target, guide in usable:
            score = _best_target_similarity(candidate, sentence_text, target, guide, tts.sr)
            scores.append(score)
        min_score = min(scores) if scores else 0.0
        detail = ', '.join(f"{str(target.get('text') or '')}={score:.0f}%" for (target, _), score in zip(usable, scores))
        print(f'WELTETEC Natural Guide whole-sentence attempt {attempt + 1}/{attempts}: {detail}', flush=True)
        if min_score > best_min_score:
            best_min_score = min_score
            best_wave = candidate
        if min_score >= float(pass_threshold):
            print(f'WELTETEC Natural Guide accepted whole-sentence candidate at {min_score:.0f}% minimum similarity. No guide audio was spliced.', flush=True)
            return candidate

    print(f'WELTETEC Natural Guide warning: no candidate reached {pass_threshold:.0f}% similarity after {attempts} full-sentence attempts; using best natural sentence at {best_min_score:.0f}%. No guide audio was spliced.', flush=True)
    return best_wave if best_wave is not None else generate_model_text(tts, model_name, sentence_text, language, expressiveness, cfg_weight, temperature, repetition_penalty, min_p, top_p)

def sanitize_model_text(value):
    # Provider markup is transport metadata, never speech. Keep this guard at the final model
    # boundary so a future caller cannot accidentally leak [[fcvs-*]] tokens into Chatterbox.
    clean = strip_pronunciation_markers(str(value or ''))
    if '[[fcvs-' in clean.casefold():
        raise RuntimeError('WELTETEC internal narration marker reached Chatterbox model input.')
    return clean.strip()

def _fidelity_words(value):
    import unicodedata
    value = sanitize_model_text(value)
    value = unicodedata.normalize('NFKD', value).encode('ascii', 'ignore').decode('ascii').casefold()
    return re.findall(r"[a-z0-9]+(?:'[a-z0-9]+)?", value)

def _fidelity_text_similarity(expected_words, heard_words):
    import difflib
    if not expected_words or not heard_words:
        return 0.0
    return float(difflib.SequenceMatcher(None, expected_words, heard_words, autojunk=False).ratio())

def _fidelity_should_retry(expected_text, heard_text):
    import difflib
    expected = _fidelity_words(expected_text)
    heard = _fidelity_words(heard_text)
    if len(expected) < 3:
        return False, 1.0, 'too-short'
    if not heard:
        return True, 0.0, 'no-speech-recognised'

    overall = _fidelity_text_similarity(expected, heard)
    first_expected = expected[0]
    first_heard = heard[0]
    first_similarity = float(difflib.SequenceMatcher(None, first_expected, first_heard, autojunk=False).ratio())

    # The most common neural-TTS glitch we have observed is a wrong first word while the rest of
    # the sentence is fine (for example "Menus buried inside menus" becoming "Minus buried inside
    # menus"). Treat that as strong evidence only when the following words line up, so uncommon
    # proper names do not cause endless retries merely because the verifier spells them differently.
    tail_count = min(5, len(expected) - 1, len(heard) - 1)
    tail_similarity = _fidelity_text_similarity(
        expected[1:1 + tail_count],
        heard[1:1 + tail_count]) if tail_count > 0 else 0.0
    localised_first_word_error = (
        first_expected != first_heard
        and first_similarity < 0.90
        and tail_count >= 2
        and tail_similarity >= 0.75
        and overall < 0.95)

    severe_drift = len(expected) >= 5 and overall < 0.55
    severe_length_drift = (
        len(expected) >= 6
        and (len(heard) < max(2, int(len(expected) * 0.55))
             or len(heard) > int(len(expected) * 1.55) + 1))

    if localised_first_word_error:
        return True, overall, f'first-word mismatch {first_expected}->{first_heard}; tail={tail_similarity:.2f}'
    if severe_drift:
        return True, overall, f'low transcript similarity={overall:.2f}'
    if severe_length_drift:
        return True, overall, f'word-count mismatch expected={len(expected)} heard={len(heard)}'
    return False, overall, 'ok'

def _load_fidelity_asr():
    global _fidelity_processor, _fidelity_model, _fidelity_model_device, _fidelity_disabled_reason
    if _fidelity_disabled_reason:
        return None, None, None
    if _fidelity_processor is not None and _fidelity_model is not None:
        return _fidelity_processor, _fidelity_model, _fidelity_model_device
    try:
        from transformers import WhisperForConditionalGeneration, WhisperProcessor
        verify_device = 'cuda' if torch.cuda.is_available() else 'cpu'
        print(f'WELTETEC speech fidelity: loading {_fidelity_model_id} verifier on {verify_device}; first use may download the small model.', flush=True)
        processor = WhisperProcessor.from_pretrained(_fidelity_model_id)
        model = WhisperForConditionalGeneration.from_pretrained(_fidelity_model_id)
        model.to(verify_device)
        model.eval()
        _fidelity_processor = processor
        _fidelity_model = model
        _fidelity_model_device = verify_device
        print('WELTETEC speech fidelity: verifier ready.', flush=True)
        return processor, model, verify_device
    except Exception as exc:
        _fidelity_disabled_reason = str(exc)
        print(f'WELTETEC speech fidelity warning: verifier unavailable; continuing without automatic speech retry. {exc}', flush=True)
        return None, None, None

def _transcribe_for_fidelity(wave, sample_rate):
    processor, model, verify_device = _load_fidelity_asr()
    if processor is None or model is None:
        return None
    try:
        candidate = wave
        if candidate.dim() == 1:
            candidate = candidate.unsqueeze(0)
        if candidate.size(0) > 1:
            candidate = candidate.mean(dim=0, keepdim=True)
        candidate = candidate.detach().float().cpu()
        if int(sample_rate) != 16000:
            candidate = ta.functional.resample(candidate, int(sample_rate), 16000)
        audio = candidate.squeeze(0).numpy()
        inputs = processor(audio, sampling_rate=16000, return_tensors='pt')
        input_features = inputs.input_features.to(verify_device)
        with torch.inference_mode():
            predicted_ids = model.generate(input_features, max_new_tokens=128)
        heard = processor.batch_decode(predicted_ids, skip_special_tokens=True)[0].strip()
        return heard
    except Exception as exc:
        print(f'WELTETEC speech fidelity warning: verifier failed for one chunk; accepting the generated audio. {exc}', flush=True)
        return None

def generate_verified_chunk(tts, model_name, chunk, language, expressiveness, cfg_weight, ffmpeg_path, pronunciation_map=None, temperature=0.8, repetition_penalty=1.2, min_p=0.05, top_p=1.0, max_attempts=3):
    pronunciation_map = pronunciation_map or {}
    language_key = str(language or 'en').strip().casefold()
    has_advanced_pronunciation = bool(
        _guide_pron_marker_re.search(chunk)
        or _locked_pron_marker_re.search(chunk)
        or _rate_marker_re.search(chunk))

    # The compact verifier is English-only. Advanced pronunciation chunks already have their own
    # guide/exact validation path and are deliberately left alone.
    if not (language_key == 'en' or language_key.startswith('en-')) or has_advanced_pronunciation:
        return generate_chunk_with_pronunciations(
            tts, model_name, chunk, language, expressiveness, cfg_weight, ffmpeg_path,
            pronunciation_map, temperature, repetition_penalty, min_p, top_p)

    attempts = max(1, int(max_attempts))
    best_wave = None
    best_score = -1.0
    for attempt in range(attempts):
        candidate = generate_chunk_with_pronunciations(
            tts, model_name, chunk, language, expressiveness, cfg_weight, ffmpeg_path,
            pronunciation_map, temperature, repetition_penalty, min_p, top_p)
        if candidate is None:
            continue
        heard = _transcribe_for_fidelity(candidate, tts.sr)
        if heard is None:
            return candidate
        retry, score, reason = _fidelity_should_retry(chunk, heard)
        if score > best_score:
            best_score = score
            best_wave = candidate
        print(
            f'WELTETEC speech fidelity: attempt {attempt + 1}/{attempts} score={score:.2f} '
            f'expected="{sanitize_model_text(chunk)[:120]}" heard="{heard[:120]}" result={"retry" if retry else "accept"} ({reason})',
            flush=True)
        if not retry:
            return candidate

    print(
        f'WELTETEC speech fidelity warning: all {attempts} attempts looked suspicious; '
        f'using the best candidate (score={best_score:.2f}) rather than blocking narration.',
        flush=True)
    return best_wave if best_wave is not None else generate_chunk_with_pronunciations(
        tts, model_name, chunk, language, expressiveness, cfg_weight, ffmpeg_path,
        pronunciation_map, temperature, repetition_penalty, min_p, top_p)

def generate_model_text(tts, model_name, text, language, expressiveness, cfg_weight, temperature=0.8, repetition_penalty=1.2, min_p=0.05, top_p=1.0):
    clean = sanitize_model_text(text)
    if not clean:
        return None
    if model_name == 'original':
        return tts.generate(
            clean,
            exaggeration=expressiveness,
            cfg_weight=cfg_weight,
            temperature=float(temperature),
            repetition_penalty=float(repetition_penalty),
            min_p=float(min_p),
            top_p=float(top_p))
    if model_name == 'multilingual_v3':
        # Multilingual V3 exposes the same core continuous delivery controls as Original:
        # exaggeration/emotion strength, CFG/pace and the standard sampling controls. Earlier
        # WELTETEC builds accidentally called generate(language_id=...) only, silently discarding the
        # Voice Style tuning shown in the UI.
        return tts.generate(
            clean,
            language_id=language,
            exaggeration=expressiveness,
            cfg_weight=cfg_weight,
            temperature=float(temperature),
            repetition_penalty=float(repetition_penalty),
            min_p=float(min_p),
            top_p=float(top_p))
    return tts.generate(clean)

def generate_chunk_with_pronunciations(tts, model_name, chunk, language, expressiveness, cfg_weight, ffmpeg_path, pronunciation_map=None, temperature=0.8, repetition_penalty=1.2, min_p=0.05, top_p=1.0):
    pronunciation_map = pronunciation_map or {}
    # Subtitle/pronunciation and silent-punctuation markers are metadata only. Strip them before synthesis.
    chunk = _silent_punct_marker_re.sub('', chunk)
    chunk = _subtitle_pron_marker_re.sub(lambda m: m.group('body'), chunk)
    has_rate = bool(_rate_marker_re.search(chunk))
    has_guide = bool(_guide_pron_marker_re.search(chunk))
    has_locked = bool(_locked_pron_marker_re.search(chunk))
    if not has_rate and not has_guide and not has_locked:
        return generate_model_text(tts, model_name, chunk, language, expressiveness, cfg_weight, temperature, repetition_penalty, min_p, top_p)

    # Natural Guide is validation, never replacement audio. Generate the complete sentence with the
    # hidden Speak-as text in context, compare the generated target word(s) against saved guide audio,
    # and retry the WHOLE sentence when the pronunciation does not match closely enough.
    if has_guide and not has_locked and not has_rate:
        return generate_natural_guide_sentence(
            tts, model_name, chunk, language, expressiveness, cfg_weight, pronunciation_map,
            temperature, repetition_penalty, min_p, top_p)

    # Mixed advanced cases can still contain rate/exact-audio markers. Natural Guides are removed as
    # audio anchors before entering that legacy fragment path, so a Natural Guide is never stitched.
    if has_guide:
        print('WELTETEC Natural Guide: mixed rate/exact mode detected; guide audio will not be spliced. Generating its Speak-as text naturally inside the advanced fragment path.', flush=True)
        chunk = _guide_pron_marker_re.sub(lambda m: m.group('body'), chunk)
        has_guide = False

    if has_rate and not ffmpeg_path:
        print('WELTETEC pronunciation-rate warning: FFmpeg not found; rate-adjusted pronunciation fragments will use natural speed.', flush=True)

    fragments = split_pronunciation_fragments(chunk)
    waves = []
    wave_kinds = []
    for fragment_index, fragment in enumerate(fragments):
        kind = fragment.get('kind')
        fragment_text = fragment.get('text') or ''
        if kind == 'locked':
            take_id = str(fragment.get('id') or '')
            take_row = pronunciation_map.get(take_id) or {}
            take_audio = take_row.get('audio') if isinstance(take_row, dict) else take_row
            if take_audio and pathlib.Path(take_audio).exists():
                part = prepare_locked_pronunciation_take(take_audio, tts.sr)
                print(f'WELTETEC Chatterbox: using EMERGENCY exact pronunciation audio {take_id[:8]}. This path may sound edited.', flush=True)
            else:
                part = generate_model_text(tts, model_name, fragment_text, language, expressiveness, cfg_weight, temperature, repetition_penalty, min_p, top_p)
                print(f'WELTETEC pronunciation warning: emergency exact-audio take {take_id[:8]} was unavailable; generated its Speak-as text instead.', flush=True)
        else:
            part = generate_model_text(tts, model_name, fragment_text, language, expressiveness, cfg_weight, temperature, repetition_penalty, min_p, top_p)
            if part is not None and kind == 'rate':
                part = apply_phrase_rate(part, tts.sr, float(fragment.get('rate') or 1.0), ffmpeg_path)
        if part is None:
            continue
        if part.dim() == 1:
            part = part.unsqueeze(0)
        if hasattr(part, 'detach'):
            part = part.detach().cpu()

        # Only the explicit emergency Exact Audio path is allowed to splice saved audio.
        previous_kind = fragments[fragment_index - 1].get('kind') if fragment_index > 0 else None
        next_kind = fragments[fragment_index + 1].get('kind') if fragment_index + 1 < len(fragments) else None
        previous_anchor = previous_kind == 'locked'
        next_anchor = next_kind == 'locked'
        if kind != 'locked' and (previous_anchor or next_anchor):
            part = trim_wave_edge_for_locked_splice(
                part,
                tts.sr,
                trim_start=previous_anchor,
                trim_end=next_anchor,
                pad_ms=8)
        waves.append(part)
        wave_kinds.append(kind)
    if not waves:
        return generate_model_text(tts, model_name, strip_pronunciation_markers(chunk), language, expressiveness, cfg_weight, temperature, repetition_penalty, min_p, top_p)

    # Exact Audio remains an explicit emergency/manual splice and is not used by Natural Guide.
    for index, kind in enumerate(wave_kinds):
        if kind != 'locked':
            continue
        neighbours = []
        if index > 0:
            neighbours.append(waves[index - 1])
        if index + 1 < len(waves):
            neighbours.append(waves[index + 1])
        waves[index] = match_locked_pronunciation_level(waves[index], neighbours)
    return stitch_pronunciation_waves(waves, wave_kinds, tts.sr)

def generate_request(req):
    request_id = str(req.get('id') or '')
    model_name = str(req.get('model') or 'turbo')
    language = str(req.get('language') or 'en')
    text_file = pathlib.Path(req['text_file'])
    output = pathlib.Path(req['output'])
    reference = req.get('reference')
    expressiveness = float(req.get('expressiveness', 0.40))
    cfg_weight = float(req.get('cfg_weight', 0.50))
    temperature = float(req.get('temperature', 0.80))
    repetition_penalty = float(req.get('repetition_penalty', 1.20))
    min_p = float(req.get('min_p', 0.05))
    top_p = float(req.get('top_p', 1.00))
    sentence_pause_ms = int(req.get('sentence_pause_ms', 260))
    paragraph_pause_ms = int(req.get('paragraph_pause_ms', 550))
    dramatic_pause_ms = int(req.get('dramatic_pause_ms', 850))
    humanize_pauses = bool(req.get('humanize_pauses', True))
    pacing_name = str(req.get('pacing') or 'natural')
    ffmpeg_path = req.get('ffmpeg')
    text = text_file.read_text(encoding='utf-8')
    replacement_rows = req.get('replacement_takes') or []
    replacement_map = {}
    for row in replacement_rows:
        key = normalize_take_text(row.get('text'))
        audio = row.get('audio')
        if key and audio and pathlib.Path(audio).exists():
            replacement_map[key] = {
                'audio': audio,
                'match_loudness_to_context': bool(row.get('match_loudness_to_context', False)),
            }
    pronunciation_rows = req.get('pronunciation_takes') or []
    pronunciation_map = {}
    for row in pronunciation_rows:
        take_id = str(row.get('id') or '').strip()
        audio = row.get('audio')
        mode = str(row.get('mode') or 'exact').strip().lower()
        if take_id and audio and pathlib.Path(audio).exists():
            pronunciation_map[take_id] = {
                'audio': audio,
                'mode': 'guide' if mode == 'guide' else 'exact',
            }
    chunks = split_for_narration(
        text,
        sentence_pause_ms,
        paragraph_pause_ms,
        dramatic_pause_ms,
        model_name=model_name,
        replacement_keys=replacement_map.keys(),
        humanize_pauses=humanize_pauses)
    cache_dir_raw = req.get('chunk_cache_dir')
    cache_namespace = str(req.get('chunk_cache_namespace') or '')
    cache_fallback_namespaces = [str(x or '').strip() for x in (req.get('chunk_cache_fallback_namespaces') or []) if str(x or '').strip()]
    cache_dir = pathlib.Path(cache_dir_raw) if cache_dir_raw else None
    if cache_dir:
        cache_dir.mkdir(parents=True, exist_ok=True)
    def chunk_cache_path_for_namespace(chunk, namespace):
        if not cache_dir or not namespace:
            return None
        digest = hashlib.sha256((namespace + '\n' + normalize_chunk_cache_text(chunk)).encode('utf-8')).hexdigest()[:40]
        return cache_dir / (digest + '.wav')
    def chunk_cache_path(chunk):
        return chunk_cache_path_for_namespace(chunk, cache_namespace)
    def find_chunk_cache_path(chunk):
        primary = chunk_cache_path(chunk)
        if primary and primary.exists():
            return primary, False
        for fallback_namespace in cache_fallback_namespaces:
            fallback = chunk_cache_path_for_namespace(chunk, fallback_namespace)
            if fallback and fallback.exists():
                return fallback, True
        return primary, False
    narration_mode = "context" if model_name in ("original", "multilingual_v3") else "sentence"
    humanized_pause_state = "on" if humanize_pauses else "off"
    chunk_cache_state = "on" if cache_dir else "off"
    guide_count = sum(1 for row in pronunciation_map.values() if row.get('mode') == 'guide')
    exact_count = sum(1 for row in pronunciation_map.values() if row.get('mode') == 'exact')
    print(f'WELTETEC Chatterbox narration chunks: {len(chunks)} | mode={narration_mode} | pacing={pacing_name} | sentence={sentence_pause_ms}ms paragraph={paragraph_pause_ms}ms dramatic={dramatic_pause_ms}ms | humanized_pauses={humanized_pause_state} | approved_takes={len(replacement_map)} | pronunciation_guides={guide_count} | exact_pronunciations={exact_count} | chunk_cache={chunk_cache_state}', flush=True)
    progress_total_units = sum(max(1, len(normalize_chunk_cache_text(row['text']))) for row in chunks)
    progress_completed_units = 0
    tts = load_model(model_name)
    prepare_request_conditioning(tts, model_name, reference, expressiveness)

    waves = []
    gap_values = []
    timings = []
    cursor = 0.0
    for index, chunk_info in enumerate(chunks):
        chunk = chunk_info['text']
        replacement_row = replacement_map.get(normalize_take_text(chunk))
        replacement_audio = replacement_row.get('audio') if replacement_row else None
        replacement_match_context = bool(replacement_row.get('match_loudness_to_context', False)) if replacement_row else False
        cache_path = chunk_cache_path(chunk)
        reusable_cache_path, used_fallback_cache = find_chunk_cache_path(chunk)
        generated_fresh = False
        if replacement_audio:
            part = load_replacement_take(replacement_audio, tts.sr)
            print(f'WELTETEC Chatterbox: using approved narration take for chunk {index + 1}/{len(chunks)}: {pathlib.Path(replacement_audio).name}', flush=True)
        elif reusable_cache_path and reusable_cache_path.exists():
            part = load_replacement_take(reusable_cache_path, tts.sr)
            if used_fallback_cache and cache_path:
                try:
                    shutil.copy2(reusable_cache_path, cache_path)
                    print(f'WELTETEC Chatterbox: promoted legacy MCP cache for chunk {index + 1}/{len(chunks)}.', flush=True)
                except Exception as cache_exc:
                    print(f'WELTETEC Chatterbox: warning - could not promote legacy narration cache: {cache_exc}', flush=True)
            print(f'WELTETEC Chatterbox: reusing cached narration audio for chunk {index + 1}/{len(chunks)}.', flush=True)
        else:
            part = generate_verified_chunk(tts, model_name, chunk, language, expressiveness, cfg_weight, ffmpeg_path, pronunciation_map, temperature, repetition_penalty, min_p, top_p)
            generated_fresh = True
            if part is None:
                part = torch.zeros((1, 0))
                generated_fresh = False
        if part.dim() == 1:
            part = part.unsqueeze(0)
        if hasattr(part, 'detach'):
            part = part.detach().cpu()
        if generated_fresh and cache_path:
            try:
                ta.save(str(cache_path), part, tts.sr)
            except Exception as cache_exc:
                print(f'WELTETEC Chatterbox: warning - could not save narration cache: {cache_exc}', flush=True)
        duration = float(part.shape[-1]) / float(tts.sr)
        timings.append({
            'text': chunk,
            'start_seconds': cursor,
            'end_seconds': cursor + duration,
            'replacement_take': bool(replacement_audio),
            'match_loudness_to_context': bool(replacement_audio and replacement_match_context),
        })
        waves.append(part)
        gap_ms = int(chunk_info.get('gap_ms', 0)) if index + 1 < len(chunks) else 0
        gap_values.append(gap_ms)
        cursor += duration + (gap_ms / 1000.0)
        current_progress_units = max(1, len(normalize_chunk_cache_text(chunk)))
        progress_completed_units += current_progress_units
        print('WELTETEC_PROGRESS=' + json.dumps({
            'id': request_id,
            'completed_chunks': index + 1,
            'total_chunks': len(chunks),
            'completed_text_units': progress_completed_units,
            'total_text_units': progress_total_units,
            'current_chunk_text_units': current_progress_units,
            'generated_fresh': bool(generated_fresh),
        }, ensure_ascii=True), flush=True)

    wav = join_waves(waves, tts.sr, gap_values)
    output.parent.mkdir(parents=True, exist_ok=True)
    if hasattr(wav, 'detach'):
        wav = wav.detach().cpu()
    ta.save(str(output), wav, tts.sr)
    print(f'WELTETEC_OUTPUT={output}', flush=True)
    return str(output), timings

def emit_response(request_id, ok, output=None, error=None, segments=None):
    print('WELTETEC_RESPONSE=' + json.dumps({'id': request_id, 'ok': ok, 'output': output, 'error': error, 'segments': segments or []}, ensure_ascii=True), flush=True)

if args.server:
    print('WELTETEC_WORKER_READY=1', flush=True)
    for raw in sys.stdin:
        raw = raw.strip()
        if not raw:
            continue
        request_id = None
        try:
            req = json.loads(raw)
            request_id = str(req.get('id') or '')
            result, timings = generate_request(req)
            emit_response(request_id, True, output=result, segments=timings)
        except Exception as exc:
            traceback.print_exc()
            emit_response(request_id, False, error=str(exc))
else:
    if not args.text_file or not args.output:
        parser.error('--text-file and --output are required unless --server is used')
    req = {
        'id': 'cli',
        'model': args.model,
        'language': args.language,
        'text_file': args.text_file,
        'output': args.output,
        'reference': args.reference,
        'expressiveness': args.expressiveness,
        'cfg_weight': args.cfg_weight,
    }
    try:
        result, timings = generate_request(req)
        emit_response('cli', True, output=result, segments=timings)
    except Exception as exc:
        traceback.print_exc()
        emit_response('cli', False, error=str(exc))
        raise
""";
}
