/*
 * Installs and drives a Python Qwen3-TTS worker that turns narration text into one WAV file with
 * per-sentence timings. InstallOrUpdateAsync reuses a CUDA-capable shared venv when one is found;
 * otherwise it downloads uv, builds a Python 3.12 venv and installs qwen-tts, adding a CUDA
 * PyTorch build only if CUDA is unavailable. WarmUpAsync and GenerateAsync each hold the
 * single-slot _workerGate while they start or reuse one long-lived process running HelperSource.
 * Each call registers a request id, writes one JSON line to stdin and awaits the matching response
 * that PumpOutputAsync parses from stdout. Cancellation, StopWorker or process exit fail the
 * pending request.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WelleTro;
namespace WelleTro;

/// <summary>Manages the isolated WELTETEC Qwen3-TTS generation runtime.</summary>
public sealed class QwenRuntimeService : IDisposable
{
    /// <summary>
    /// Fetched only by EnsureUvAsync, and only when uv.exe is not already present under
    /// RuntimeRoot.
    /// </summary>
    private const string UvUrl = "https://github.com/astral-sh/uv/releases/latest/download/uv-x86_64-pc-windows-msvc.zip";
    /// <summary>
    /// Installed with soundfile in one uv pip call, with --upgrade, so re-running the install also
    /// updates an existing venv.
    /// </summary>
    private const string QwenRequirement = "qwen-tts";
    /// <summary>
    /// Used only when the probe after the qwen-tts install reports that CUDA is unavailable. The
    /// pinned torch and torchaudio requirements below are installed from this index.
    /// </summary>
    private const string TorchCudaIndex = "https://download.pytorch.org/whl/cu128";
    private const string TorchCudaRequirement = "torch==2.7.1";
    private const string TorchaudioCudaRequirement = "torchaudio==2.7.1";
    /// <summary>
    /// Shared with the ProcessRunner, and also receives the worker's non-protocol stdout and stderr
    /// lines.
    /// </summary>
    private readonly Action<string> _log;
    private readonly ProcessRunner _runner;
    /// <summary>
    /// Per-instance copy of HelperSource that the worker process actually runs. It is separate from
    /// HelperPath, and Dispose deletes it.
    /// </summary>
    private readonly string _workerHelperPath;
    /// <summary>
    /// The worker and its stdin writer are set together under _workerSync in EnsureWorkerAsync and
    /// cleared together in StopWorker. A worker counts as usable only while it has not exited and
    /// _workerInput is non-null.
    /// </summary>
    private Process? _worker;
    private StreamWriter? _workerInput;
    /// <summary>
    /// Correlation id of the one request in flight. CompleteResponse completes _pendingResponse
    /// only when a response carries this exact id, compared ordinally.
    /// </summary>
    private string? _pendingId;
    /// <summary>
    /// At most one request is outstanding because _workerGate admits one caller. The finally blocks
    /// of WarmUpAsync and GenerateAsync reset this field together with _pendingId.
    /// </summary>
    private TaskCompletionSource<WorkerResponse>? _pendingResponse;
    /// <summary>
    /// Read on the stdout pump thread by the stage and progress handlers. Worker messages are
    /// therefore routed to whichever caller currently holds the gate, and dropped when no caller
    /// does.
    /// </summary>
    private IProgress<ChatterboxRuntimeService.ChatterboxGenerationProgress>? _activeProgress;
    /// <summary>
    /// Cached choice from installation or ResolveBestPythonPathAsync. While the file still exists,
    /// later resolutions return it without running another probe.
    /// </summary>
    private string? _selectedPythonPath;

    /// <summary>
    /// The constructor only fixes paths and the runner; no process is started and nothing is
    /// written to disk until an install or request runs.
    /// </summary>
    public QwenRuntimeService(Action<string> log)
    {
        _log = log;
        _runner = new ProcessRunner(log);
        // Process id plus a fresh GUID makes the script name unique. Two services in one
        // application, or two application instances, therefore never overwrite each other's
        // running worker script.
        var suffix = $"{Environment.ProcessId}_{Guid.NewGuid():N}";
        _workerHelperPath = Path.Combine(RuntimeRoot, "workers", "weltetec_qwen_bridge_" + suffix + ".py");
    }

    /// <summary>
    /// Every managed artifact (uv, venv and scripts) lives under this folder inside the settings
    /// directory.
    /// </summary>
    public static string RuntimeRoot => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "qwen");
    public static string UvPath => Path.Combine(RuntimeRoot, "uv", "uv.exe");
    public static string VenvPath => Path.Combine(RuntimeRoot, "venv");
    /// <summary>
    /// Scripts\python.exe is the Windows venv layout. IsInstalled and ResolveBestPythonPathAsync
    /// test this file for existence.
    /// </summary>
    public static string PythonPath => Path.Combine(VenvPath, "Scripts", "python.exe");

    /// <summary>
    /// Reuse IxvoTro's already-installed Qwen CUDA-PyTorch environment when it is
    /// present. It is the isolated Local AI venv used by the shared IxvoTro install,
    /// so adding Qwen does not create another multi-gigabyte PyTorch/CUDA environment.
    /// </summary>
    public static string SharedIxvoTroPythonPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxvoTro", "LiveLocalizer", "LocalAI", "venv-qwen", "Scripts", "python.exe");

    /// <summary>
    /// Written by WriteHelper during installation. The running worker uses the per-instance
    /// _workerHelperPath copy instead.
    /// </summary>
    public static string HelperPath => Path.Combine(RuntimeRoot, "weltetec_qwen_bridge.py");
    /// <summary>
    /// This is an existence check only. It does not confirm that torch or qwen-tts can be imported;
    /// a broken venv shows up later as a probe or worker failure.
    /// </summary>
    public static bool IsInstalled
        => File.Exists(PythonPath) || File.Exists(SharedIxvoTroPythonPath);

    /// <summary>
    /// Steps run in order: write the script, try the shared venv, ensure uv, install managed Python
    /// 3.12, create the venv if missing, install qwen-tts, then add CUDA PyTorch if needed. Each uv
    /// step throws on a non-zero exit code, except the CUDA PyTorch install.
    /// </summary>
    public async Task InstallOrUpdateAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(RuntimeRoot);
        // Creates the HelperPath copy; later requests write their own worker copy before starting
        // a process.
        WriteHelper();

        // Reuse happens only when the shared interpreter both exists and reports CudaAvailable. A
        // CPU-only shared venv falls through to the managed install.
        if (File.Exists(SharedIxvoTroPythonPath))
        {
            try
            {
                var shared = await ProbeComputeStatusAsync(SharedIxvoTroPythonPath, ct);
                if (shared.CudaAvailable)
                {
                    _selectedPythonPath = SharedIxvoTroPythonPath;
                    // Stops any running worker so the next request starts a fresh process on the
                    // newly selected interpreter.
                    StopWorker();
                    _log("✓ Reusing an existing compatible IxvoTro Qwen GPU runtime. No duplicate CUDA download is required.");
                    return;
                }
            }
            catch (Exception ex)
            {
                // A probe failure, such as no TORCH= line because torch could not be imported, is
                // logged and treated like an unusable shared venv.
                _log("Existing shared Qwen runtime was not reusable: " + ex.Message);
            }
        }

        await EnsureUvAsync(ct);
        _log("Preparing managed Python 3.12 for Qwen3-TTS...");
        if (await _runner.RunAsync(UvPath, ["python", "install", "3.12"], ct) != 0)
            throw new InvalidOperationException("uv could not install managed Python 3.12 for Qwen.");

        // The venv is created only once. Later runs reuse it and just upgrade packages into it.
        if (!File.Exists(PythonPath))
        {
            if (await _runner.RunAsync(UvPath, ["venv", "--python", "3.12", VenvPath], ct) != 0)
                throw new InvalidOperationException("uv could not create the WELTETEC Qwen environment.");
        }

        _log("Installing/updating Qwen3-TTS...");
        if (await _runner.RunAsync(UvPath, ["pip", "install", "--python", PythonPath, "--upgrade", QwenRequirement, "soundfile"], ct) != 0)
            throw new InvalidOperationException("Qwen3-TTS installation failed. See Diagnostics for details.");

        // Probing after the qwen-tts install reveals whether its dependencies already brought in a
        // CUDA-enabled torch. If so, the large CUDA download is skipped.
        var status = await ProbeComputeStatusAsync(PythonPath, ct);
        if (!status.CudaAvailable)
        {
            _log("Installing NVIDIA CUDA PyTorch for Qwen. This is a one-time multi-gigabyte download on a fresh machine...");
            if (await _runner.RunAsync(UvPath,
                    ["pip", "install", "--python", PythonPath, "--upgrade", "--index-url", TorchCudaIndex,
                     TorchCudaRequirement, TorchaudioCudaRequirement], ct) != 0)
            {
                // Failure here is a warning, not an exception. The method still selects
                // PythonPath, and the worker then picks "cpu" when torch.cuda.is_available() is
                // false.
                _log("WARNING: CUDA PyTorch could not be installed. Qwen can still run on CPU, but narration will be much slower.");
            }
        }
        // Always selects the managed venv at this point, even when a shared venv exists, and
        // restarts the worker so it uses this interpreter.
        _selectedPythonPath = PythonPath;
        StopWorker();
        _log("✓ Qwen3-TTS runtime is ready. The 0.6B Base model downloads automatically on first use.");
    }

    /// <summary>
    /// Uses the same interpreter choice a new worker would use, then runs a separate short Python
    /// probe; the running worker is not queried.
    /// </summary>
    public async Task<ComputeStatus> GetComputeStatusAsync(CancellationToken ct)
    {
        var python = await ResolveBestPythonPathAsync(ct);
        return await ProbeComputeStatusAsync(python, ct);
    }

    /// <summary>
    /// Loads the model and prepares the voice-clone prompt in the persistent worker without
    /// producing audio, so a following GenerateAsync can skip that cost while the worker stays
    /// alive.
    /// </summary>
    public async Task WarmUpAsync(
        string referenceAudio,
        string? referenceTranscript,
        bool xVectorOnly,
        CancellationToken ct,
        IProgress<ChatterboxRuntimeService.ChatterboxGenerationProgress>? progress = null)
    {
        // Validation runs before the gate is taken, so invalid input fails at once even while
        // another request is busy.
        if (!IsInstalled)
            throw new InvalidOperationException("Qwen3-TTS is not installed yet.");
        if (string.IsNullOrWhiteSpace(referenceAudio) || !File.Exists(referenceAudio))
            throw new FileNotFoundException("Qwen voice cloning requires a valid reference WAV.", referenceAudio);
        // Only closest-match cloning needs the transcript; in x-vector-only mode it is neither
        // required nor sent.
        if (!xVectorOnly && string.IsNullOrWhiteSpace(referenceTranscript))
            throw new InvalidOperationException("Closest-match Qwen cloning requires the transcript of the reference voice clip.");

        // Rewritten on every call so the script file exists if EnsureWorkerAsync has to start a
        // process. A worker that is already running keeps the code it loaded at start.
        WriteWorkerHelper();
        await AcquireWorkerGateAsync(ct, progress);
        try
        {
            // Set before EnsureWorkerAsync so stage lines emitted during process start and model
            // loading reach this caller.
            lock (_workerSync) _activeProgress = progress;
            ReportStage(progress, HasRunningWorker() ? "Reusing warm Qwen worker…" : "Starting Qwen worker…", preparation: true);
            await EnsureWorkerAsync(ct);
            // The id and completion source are registered before the request is written. A fast
            // response is therefore never parsed before there is something to complete.
            // RunContinuationsAsynchronously keeps this method's continuation off the stdout pump
            // thread that calls TrySetResult.
            var id = Guid.NewGuid().ToString("N");
            var pending = new TaskCompletionSource<WorkerResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_workerSync) { _pendingId = id; _pendingResponse = pending; }
            // Serialized as one JSON line. reference_text is null in x-vector mode, and the
            // reference path is made absolute because the worker resolves it itself.
            var request = new
            {
                id,
                action = "warmup",
                reference = Path.GetFullPath(referenceAudio),
                reference_text = xVectorOnly ? null : referenceTranscript?.Trim(),
                x_vector_only = xVectorOnly
            };
            try
            {
                // A failed write or flush kills the worker. The next request then starts a new
                // process instead of writing to a stream in an unknown state.
                await _workerInput!.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), ct);
                await _workerInput.FlushAsync(ct);
            }
            catch
            {
                StopWorker();
                throw;
            }
            // Cancelling kills the whole worker process tree, and the Exited handler then fails
            // the pending source. WaitAsync(ct) itself throws OperationCanceledException. The
            // loaded model is lost, so the next request reloads it.
            using (var registration = ct.Register(StopWorker))
            {
                var response = await pending.Task.WaitAsync(ct);
                // Error comes from the worker's Python exception text ("Type: message"). It is
                // null only for a successful response or when the key is missing.
                if (!response.Ok)
                    throw new InvalidOperationException("Qwen warm-up failed. " + (response.Error ?? "See Diagnostics for the Python/model error."));
                ReportStage(progress, "Qwen is warm and the narrator voice is ready.", preparation: true);
            }
        }
        finally
        {
            // Clears request state before releasing the gate, so the next holder never sees a
            // stale id or progress sink. Any late response for the old id is then ignored.
            lock (_workerSync) { _pendingId = null; _pendingResponse = null; _activeProgress = null; }
            _workerGate.Release();
        }
    }

    /// <summary>A warm-up and a Timeline render share our only persistent worker. Serialize them,
    /// but tell the user why a second click appears to wait instead of silently pipelining over
    /// the first command and corrupting JSON responses.</summary>
    private async Task AcquireWorkerGateAsync(
        CancellationToken ct,
        IProgress<ChatterboxRuntimeService.ChatterboxGenerationProgress>? progress)
    {
        // A zero-timeout attempt first means the waiting message is reported only when another
        // operation really holds the gate.
        if (await _workerGate.WaitAsync(0, ct)) return;
        ReportStage(progress, "Qwen is already warming/generating in this WELTETEC window — waiting for that operation…", preparation: true);
        await _workerGate.WaitAsync(ct);
    }

    /// <summary>
    /// Used only to choose the first stage message; EnsureWorkerAsync repeats the same check under
    /// the lock before deciding to start a process.
    /// </summary>
    private bool HasRunningWorker()
    {
        lock (_workerSync)
            return _worker is { HasExited: false } && _workerInput is not null;
    }

    /// <summary>
    /// Reports a stage as a placeholder snapshot of 0 of 1 chunks and 0 of 1 text units. Only Stage
    /// and IsPreparation carry real information.
    /// </summary>
    private static void ReportStage(
        IProgress<ChatterboxRuntimeService.ChatterboxGenerationProgress>? progress,
        string stage,
        bool preparation)
    {
        progress?.Report(new ChatterboxRuntimeService.ChatterboxGenerationProgress(
            CompletedChunks: 0,
            TotalChunks: 1,
            CompletedTextUnits: 0,
            TotalTextUnits: 1,
            CurrentChunkTextUnits: 0,
            GeneratedFresh: false,
            Stage: stage,
            IsPreparation: preparation));
    }

    /// <summary>
    /// Order: a cached selection whose file exists, then the shared venv if it has CUDA, then the
    /// managed venv, then the shared venv even without CUDA, otherwise throw. Example: both venvs
    /// exist and the shared one is CPU-only, so the managed venv is chosen.
    /// </summary>
    private async Task<string> ResolveBestPythonPathAsync(CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(_selectedPythonPath) && File.Exists(_selectedPythonPath))
            return _selectedPythonPath;

        // The shared venv is probed again on every call until a selection is cached. A successful
        // return below stores the choice in _selectedPythonPath.
        if (File.Exists(SharedIxvoTroPythonPath))
        {
            try
            {
                var shared = await ProbeComputeStatusAsync(SharedIxvoTroPythonPath, ct);
                if (shared.CudaAvailable)
                    return _selectedPythonPath = SharedIxvoTroPythonPath;
            }
            catch
            {
                // Opportunistic reuse only — never let an unrelated live worker block Qwen.
            }
        }

        // Reached when the shared venv is missing, CPU-only, or failed its probe; the managed venv
        // wins over a non-CUDA shared one.
        if (File.Exists(PythonPath)) return _selectedPythonPath = PythonPath;
        if (File.Exists(SharedIxvoTroPythonPath)) return _selectedPythonPath = SharedIxvoTroPythonPath;
        throw new InvalidOperationException("Qwen is not installed yet.");
    }

    /// <summary>
    /// Runs a one-line Python script that prints TORCH=, CUDA=, AVAILABLE= and GPU= lines, then
    /// parses its captured output.
    /// </summary>
    private async Task<ComputeStatus> ProbeComputeStatusAsync(string pythonPath, CancellationToken ct)
    {
        var result = await _runner.RunWithResultAsync(pythonPath,
            ["-c", "import torch; print('TORCH=' + str(torch.__version__)); print('CUDA=' + str(torch.version.cuda or 'none')); print('AVAILABLE=' + ('1' if torch.cuda.is_available() else '0')); print('GPU=' + (torch.cuda.get_device_name(0) if torch.cuda.is_available() else ''))"],
            ct, captureOutput: true);
        // Splitting on both CR and LF with empty entries removed handles Windows line endings.
        // Each line then starts directly with its key.
        var lines = result.Output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        // Returns the rest of the first line that starts with the prefix, trimmed. For example,
        // "AVAILABLE=1" gives "1"; if the key is absent, the result is null.
        string? Find(string prefix) => lines.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.Ordinal))?[prefix.Length..].Trim();
        // CudaAvailable is true only for exactly "1". GPU= is printed empty when CUDA is
        // unavailable, so GpuName becomes "".
        var status = new ComputeStatus(Find("TORCH="), Find("CUDA="), Find("AVAILABLE=") == "1", Find("GPU="));
        // No TORCH= line means the script failed before printing anything, for example because
        // torch could not be imported. That interpreter is treated as unusable.
        if (string.IsNullOrWhiteSpace(status.TorchVersion))
            throw new InvalidOperationException("The candidate Qwen Python environment could not import PyTorch for compute inspection.");
        return status;
    }

    /// <summary>
    /// Splits the text into sentences and blocks, checks which sentences are cached, sends one
    /// generate request to the worker, and maps the returned per-sentence timings back onto the
    /// original provider sentences.
    /// </summary>
    public async Task<ChatterboxRuntimeService.ChatterboxGenerationResult> GenerateAsync(
        string providerText, string synthesisText, string language,
        string? referenceAudio, string? referenceTranscript, bool xVectorOnly, string destination,
        QwenSamplingOptions sampling,
        CancellationToken ct,
        NarrationPacingProfile? pacing = null,
        IProgress<ChatterboxRuntimeService.ChatterboxGenerationProgress>? progress = null,
        string? sentenceCacheDir = null,
        string? sentenceCacheNamespace = null,
        string model = "qwen3-tts-0.6b-base",
        string? speaker = null,
        string? instruction = null,
        IReadOnlyList<string>? sentenceCacheFallbackNamespaces = null)
    {
        if (!IsInstalled)
            throw new InvalidOperationException("Qwen3-TTS is not installed yet. Choose Install / Update Qwen in Voice Style.");
        if (string.IsNullOrWhiteSpace(providerText) || string.IsNullOrWhiteSpace(synthesisText))
            throw new InvalidOperationException("Enter narration text first.");
        // Base models clone a reference voice, so they need a WAV file and, unless x-vector-only,
        // its transcript. The other model kinds need a speaker name or an instruction instead.
        if (QwenPerformanceInstruction.IsBase(model))
        {
            if (string.IsNullOrWhiteSpace(referenceAudio) || !File.Exists(referenceAudio))
                throw new FileNotFoundException("Qwen Base voice cloning requires a valid reference WAV.", referenceAudio);
            if (!xVectorOnly && string.IsNullOrWhiteSpace(referenceTranscript))
                throw new InvalidOperationException("Closest-match Qwen Base cloning requires the transcript of the reference voice clip. Enter it in Voice Style, or enable x-vector-only mode.");
        }
        else
        {
            if (QwenPerformanceInstruction.IsCustomVoice(model) && string.IsNullOrWhiteSpace(speaker))
                throw new InvalidOperationException("Qwen CustomVoice requires a named speaker.");
            if (QwenPerformanceInstruction.IsVoiceDesign(model) && string.IsNullOrWhiteSpace(instruction))
                throw new InvalidOperationException("Qwen VoiceDesign requires a voice/performance description.");
        }

        WriteWorkerHelper();
        // Creates the output folder up front; the worker also creates it before writing the WAV.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        var activePacing = pacing ?? NarrationPacingProfile.Natural;
        // Segments keep the original provider text for timing cues and the converted synthesis
        // text that is sent for speech.
        var providerSegments = BuildProviderSegments(providerText, activePacing);
        // Empty when every sentence converts to blank synthesis text. The whole input then becomes
        // one segment that uses the caller's synthesisText with no pause.
        if (providerSegments.Count == 0)
            providerSegments = [new ProviderSegment(providerText, synthesisText, 0)];
        // Blocks decide batching only. The request still sends each sentence separately, with its
        // own pause.
        var providerBlocks = BuildProviderBlocks(providerSegments);
        // Each sentence counts at least one unit, the same rule the worker uses. For example,
        // sentences of 12 and 30 characters give 42.
        var totalTextUnits = Math.Max(1, providerSegments.Sum(x => Math.Max(1, x.SynthesisText.Length)));
        await AcquireWorkerGateAsync(ct, progress);
        try
        {
            lock (_workerSync) _activeProgress = progress;
            ReportStage(progress, HasRunningWorker() ? "Qwen worker ready — preparing narrator voice…" : "Starting Qwen worker…", preparation: true);
            await EnsureWorkerAsync(ct);
            var id = Guid.NewGuid().ToString("N");
            var pending = new TaskCompletionSource<WorkerResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_workerSync) { _pendingId = id; _pendingResponse = pending; }

            // Caching is off when no directory is given. An empty namespace also disables it here
            // and in the worker, which needs both values.
            var cacheRoot = string.IsNullOrWhiteSpace(sentenceCacheDir) ? null : Path.GetFullPath(sentenceCacheDir);
            if (cacheRoot is not null) Directory.CreateDirectory(cacheRoot);
            var cacheNamespace = sentenceCacheNamespace?.Trim() ?? "";
            // Fallback namespaces are trimmed, blank entries are dropped, and duplicates are
            // removed ordinally. The worker searches them in this order after the primary
            // namespace.
            var fallbackCacheNamespaces = sentenceCacheFallbackNamespaces?
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToArray() ?? [];
            // Counts sentences that already have a cached WAV in the primary or any fallback
            // namespace. It uses the same file-name hash as the worker, so the estimate matches
            // what the worker will reuse. The count only drives messages.
            var freshCount = providerSegments.Count(segment =>
                cacheRoot is not null &&
                cacheNamespace.Length > 0 &&
                (File.Exists(QwenSentenceCachePath(cacheRoot, cacheNamespace, segment.SynthesisText)) ||
                 fallbackCacheNamespaces.Any(ns => File.Exists(QwenSentenceCachePath(cacheRoot, ns, segment.SynthesisText)))));
            // Initial preparation snapshot with the block count as the chunk total, so the UI
            // shows the right denominator before the worker sends real progress.
            progress?.Report(new ChatterboxRuntimeService.ChatterboxGenerationProgress(
                0, Math.Max(1, providerBlocks.Count), 0, totalTextUnits, 0, false,
                freshCount > 0 ? $"Checking {freshCount} cached Qwen sentence(s)…" : "Preparing Qwen synthesis…",
                IsPreparation: true));

            // Sampling values are clamped before sending. For example, a temperature of 3.0
            // becomes 2.0, MaxNewTokens 1000 becomes 512, and a TopK of 0 becomes 1.
            var request = new
            {
                id,
                action = "generate",
                blocks = providerBlocks.Select(x => new
                {
                    texts = x.Sentences.Select(s => s.SynthesisText).ToArray(),
                    pause_ms = x.Sentences.Select(s => s.PauseMs).ToArray()
                }).ToArray(),
                output = destination,
                model,
                speaker = string.IsNullOrWhiteSpace(speaker) ? null : speaker.Trim(),
                instruct = string.IsNullOrWhiteSpace(instruction) ? null : instruction.Trim(),
                reference = string.IsNullOrWhiteSpace(referenceAudio) ? null : Path.GetFullPath(referenceAudio),
                reference_text = xVectorOnly ? null : referenceTranscript?.Trim(),
                x_vector_only = xVectorOnly,
                language = NormalizeLanguage(language),
                temperature = Math.Clamp(sampling.Temperature, 0.05, 2.0),
                top_p = Math.Clamp(sampling.TopP, 0.05, 1.0),
                top_k = Math.Clamp(sampling.TopK, 1, 200),
                repetition_penalty = Math.Clamp(sampling.RepetitionPenalty, 1.0, 2.0),
                max_new_tokens = Math.Clamp(sampling.MaxNewTokens, 64, 512),
                sentence_cache_dir = cacheRoot,
                sentence_cache_namespace = cacheNamespace,
                sentence_cache_fallback_namespaces = fallbackCacheNamespaces
            };
            // The changed/new count is the segment total minus freshCount, so it is an estimate
            // made before the worker checks the cache itself.
            _log($"Generating Qwen narration: {providerSegments.Count - freshCount} changed/new sentence(s), {freshCount} cached sentence(s), up to {providerBlocks.Count} native GPU batch(es).");
            try
            {
                await _workerInput!.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), ct);
                await _workerInput.FlushAsync(ct);
            }
            catch
            {
                StopWorker();
                throw;
            }

            // From here until the response arrives, cancelling kills the worker. The registration
            // is removed when this block exits.
            using (var registration = ct.Register(StopWorker))
            {
                var response = await pending.Task.WaitAsync(ct);
                if (!response.Ok)
                    throw new InvalidOperationException("Qwen generation failed. " + (response.Error ?? "See Diagnostics for the Python/model error."));
                // An ok response is still rejected if the WAV is missing at the requested path.
                if (!File.Exists(destination))
                    throw new InvalidOperationException("Qwen finished without creating the requested WAV file.");
                // Reported only after success, with chunks and text units set to their totals. The
                // UI therefore ends at 100% regardless of the last worker progress line.
                progress?.Report(new ChatterboxRuntimeService.ChatterboxGenerationProgress(
                    Math.Max(1, providerBlocks.Count), Math.Max(1, providerBlocks.Count), totalTextUnits, totalTextUnits, 0, false,
                    "Qwen synthesis complete.", IsPreparation: false));
                _log("✓ Qwen narration created with sentence-level timing: " + destination);
                // The floor of 0.01 seconds keeps the fallback cue from having zero length when
                // the worker reports no duration.
                var duration = Math.Max(0.01, response.DurationSeconds);
                // The worker returns one timing per sentence it placed. When the count equals
                // providerSegments, index i maps to provider sentence i. Otherwise the whole text
                // becomes a single cue from 0 to the duration.
                if (response.Segments.Count == providerSegments.Count)
                {
                    var segments = providerSegments.Select((x, i) => new ChatterboxRuntimeService.ChatterboxTimingSegment(
                        x.ProviderText, response.Segments[i].StartSeconds, response.Segments[i].EndSeconds, false, false)).ToArray();
                    return new ChatterboxRuntimeService.ChatterboxGenerationResult(destination, segments);
                }
                _log("WARNING: Qwen worker did not return a complete sentence timing map; using one safe fallback cue.");
                return new ChatterboxRuntimeService.ChatterboxGenerationResult(destination,
                    [new ChatterboxRuntimeService.ChatterboxTimingSegment(providerText, 0, duration, false, false)]);
            }
        }
        finally
        {
            lock (_workerSync) { _pendingId = null; _pendingResponse = null; _activeProgress = null; }
            _workerGate.Release();
        }
    }

    /// <summary>
    /// Guards the worker, its input, the pending request fields and the active progress sink, which
    /// the caller and the pump threads share.
    /// </summary>
    private readonly object _workerSync = new();
    /// <summary>
    /// A capacity of one means only one warm-up or generation talks to the worker at a time;
    /// Dispose disposes it.
    /// </summary>
    private readonly SemaphoreSlim _workerGate = new(1, 1);
    /// <summary>
    /// Returns at once if a live worker with open input exists. Otherwise it clears leftovers,
    /// resolves the interpreter and starts the script in server mode with redirected pipes.
    /// </summary>
    private async Task EnsureWorkerAsync(CancellationToken ct)
    {
        lock (_workerSync)
            if (_worker is { HasExited: false } && _workerInput is not null) return;

        // Kills and forgets an exited or half-initialized worker before a new one replaces it.
        StopWorker();
        var python = await ResolveBestPythonPathAsync(ct);
        var start = new ProcessStartInfo(python)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Forces Python to use UTF-8 for its standard streams, matching the UTF-8 decoding set
        // above, since responses are emitted with ensure_ascii=False.
        start.Environment["PYTHONUTF8"] = "1";
        start.Environment["PYTHONIOENCODING"] = "utf-8";
        start.ArgumentList.Add(_workerHelperPath);
        // Without --server the script parses its arguments and exits immediately; with it, the
        // script reads one JSON request per stdin line until stdin closes.
        start.ArgumentList.Add("--server");

        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        if (!process.Start()) throw new InvalidOperationException("Could not start the WELTETEC Qwen worker.");
        // Registered with ProcessRunner and unregistered both in the Exited handler and in
        // StopWorker.
        ProcessRunner.RegisterOwnedProcess(process);
        lock (_workerSync)
        {
            _worker = process;
            _workerInput = process.StandardInput;
        }
        // Both pipes are drained on background tasks from the start. A full stderr or stdout
        // buffer would otherwise stall the Python process.
        _ = Task.Run(() => PumpOutputAsync(process)); _ = Task.Run(() => PumpErrorAsync(process));
        process.Exited += (_, _) =>
        {
            ProcessRunner.UnregisterOwnedProcess(process);
            // Any exit, including one caused by StopWorker or cancellation, fails the pending
            // request. TrySetException does nothing if the request already completed.
            FailPending("The Qwen worker exited unexpectedly.");
        };
        // A short wait catches workers that die at once, such as from a script or interpreter
        // error. Failures after this point surface through the Exited handler.
        await Task.Delay(120, ct);
        if (process.HasExited)
            throw new InvalidOperationException("The Qwen worker could not start. See Diagnostics for the Python error.");
    }

    /// <summary>
    /// Runs until stdout ends. Each protocol line is routed to the stage, progress or response
    /// handler. A read failure is logged, not thrown, because nothing awaits this task.
    /// </summary>
    private async Task PumpOutputAsync(Process process)
    {
        try
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                // Lines starting with the three WELTETEC_QWEN_ prefixes are protocol messages. Other
                // non-blank output is logged, except checkpoint-loading noise.
                if (line.StartsWith("WELTETEC_QWEN_STAGE=", StringComparison.Ordinal))
                    CompleteWorkerStage(line["WELTETEC_QWEN_STAGE=".Length..]);
                else if (line.StartsWith("WELTETEC_QWEN_PROGRESS=", StringComparison.Ordinal))
                    CompleteWorkerProgress(line["WELTETEC_QWEN_PROGRESS=".Length..]);
                else if (line.StartsWith("WELTETEC_QWEN_RESPONSE=", StringComparison.Ordinal))
                    CompleteResponse(line["WELTETEC_QWEN_RESPONSE=".Length..]);
                else if (!string.IsNullOrWhiteSpace(line) && !line.Contains("Loading checkpoint", StringComparison.OrdinalIgnoreCase))
                    _log("Qwen: " + line.Trim());
            }
        }
        catch (Exception ex) { _log("WARNING: Qwen worker output ended: " + ex.Message); }
    }

    /// <summary>
    /// Logs stderr, where the worker prints Python tracebacks. Lines containing "%|", as text
    /// progress bars print, are skipped, and read errors are swallowed.
    /// </summary>
    private async Task PumpErrorAsync(Process process)
    {
        try
        {
            while (await process.StandardError.ReadLineAsync() is { } line)
                if (!string.IsNullOrWhiteSpace(line) && !line.Contains("%|", StringComparison.Ordinal)) _log("Qwen: " + line.Trim());
        }
        catch { }
    }

    /// <summary>
    /// A blank or missing stage is ignored. A missing "preparation" key counts as true, the
    /// worker's own default for stage messages.
    /// </summary>
    private void CompleteWorkerStage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var stage = root.TryGetProperty("stage", out var stageValue) ? stageValue.GetString() : null;
            if (string.IsNullOrWhiteSpace(stage)) return;
            // Unlike progress messages, which default to false, stage messages default to
            // preparation.
            var preparation = !root.TryGetProperty("preparation", out var preparationValue) || preparationValue.GetBoolean();
            IProgress<ChatterboxRuntimeService.ChatterboxGenerationProgress>? active;
            lock (_workerSync) active = _activeProgress;
            ReportStage(active, stage, preparation);
        }
        catch (Exception ex)
        {
            _log("WARNING: Could not parse Qwen worker stage: " + ex.Message);
        }
    }

    /// <summary>
    /// Converts a worker progress line into a progress snapshot for the active caller. Missing
    /// integers fall back through Int, and out-of-range values are clamped.
    /// </summary>
    private void CompleteWorkerProgress(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var completedChunks = Math.Max(0, Int(root, "completed_chunks"));
            // Totals are at least 1 so consumers can divide by them safely.
            var totalChunks = Math.Max(1, Int(root, "total_chunks", 1));
            var completedTextUnits = Math.Max(0, Int(root, "completed_text_units"));
            var totalTextUnits = Math.Max(1, Int(root, "total_text_units", 1));
            var currentChunkTextUnits = Math.Max(0, Int(root, "current_chunk_text_units"));
            var generatedFresh = root.TryGetProperty("generated_fresh", out var fresh) && fresh.GetBoolean();
            var stage = root.TryGetProperty("stage", out var stageValue) ? stageValue.GetString() : null;
            var preparation = root.TryGetProperty("preparation", out var preparationValue) && preparationValue.GetBoolean();
            IProgress<ChatterboxRuntimeService.ChatterboxGenerationProgress>? active;
            lock (_workerSync) active = _activeProgress;
            // Completed units are capped at the total. For example, a completed value of 120
            // against a total of 100 reports 100.
            active?.Report(new ChatterboxRuntimeService.ChatterboxGenerationProgress(
                completedChunks, totalChunks,
                Math.Min(completedTextUnits, totalTextUnits), totalTextUnits,
                currentChunkTextUnits, generatedFresh, stage, preparation));
        }
        catch (Exception ex)
        {
            _log("WARNING: Could not parse Qwen worker progress: " + ex.Message);
        }
    }

    /// <summary>
    /// Turns a response line into a WorkerResponse and completes the matching pending request.
    /// Responses whose id differs from _pendingId, including a null id, are dropped.
    /// </summary>
    private void CompleteResponse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string? id = root.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;
            TaskCompletionSource<WorkerResponse>? pending = null;
            lock (_workerSync)
                if (string.Equals(id, _pendingId, StringComparison.Ordinal)) pending = _pendingResponse;
            // Also reached when no request is pending, because _pendingResponse is null then.
            if (pending is null) return;
            var ok = root.TryGetProperty("ok", out var okProp) && okProp.GetBoolean();
            var error = root.TryGetProperty("error", out var eProp) && eProp.ValueKind != JsonValueKind.Null ? eProp.GetString() : null;
            string? output = root.TryGetProperty("output", out var outputProp) && outputProp.ValueKind != JsonValueKind.Null ? outputProp.GetString() : null;
            // A missing or non-numeric duration becomes 0. GenerateAsync floors it when it builds
            // the fallback cue.
            var duration = root.TryGetProperty("duration_seconds", out var durProp) && durProp.TryGetDouble(out var d) ? d : 0;
            var segments = new List<WorkerSegment>();
            if (root.TryGetProperty("segments", out var segmentsProp) && segmentsProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in segmentsProp.EnumerateArray())
                {
                    var start = s.TryGetProperty("start_seconds", out var sp) && sp.TryGetDouble(out var sv) ? sv : 0;
                    // A missing end defaults to the start, and an end earlier than the start is
                    // raised to it, so every segment has a non-negative length. For example, start
                    // 2.0 and end 1.5 become 2.0 to 2.0.
                    var end = s.TryGetProperty("end_seconds", out var ep) && ep.TryGetDouble(out var ev) ? ev : start;
                    segments.Add(new WorkerSegment(start, Math.Max(start, end)));
                }
            }
            // TrySetResult ignores a second completion, so a response that arrives after a failure
            // or exit cannot throw here.
            pending.TrySetResult(new WorkerResponse(ok, error, output, duration, segments));
        }
        catch (Exception ex) { FailPending("Could not parse Qwen worker response: " + ex.Message); }
    }

    /// <summary>
    /// Only completes the source with an exception. The id and source fields are cleared by the
    /// request's finally block, not here.
    /// </summary>
    private void FailPending(string message)
    {
        TaskCompletionSource<WorkerResponse>? pending;
        lock (_workerSync) pending = _pendingResponse;
        pending?.TrySetException(new InvalidOperationException(message));
    }

    /// <summary>
    /// Detaches the worker and input under the lock, then kills and disposes the process outside
    /// it. Kill errors, for example when the process has already exited, are swallowed, so the
    /// method can be called repeatedly and from a cancellation callback.
    /// </summary>
    private void StopWorker()
    {
        Process? process;
        lock (_workerSync)
        {
            process = _worker;
            _worker = null;
            try { _workerInput?.Dispose(); } catch { }
            _workerInput = null;
        }
        if (process is null) return;
        // Kills the whole tree so any child processes started by Python also end.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        try { process.Dispose(); } catch { }
        ProcessRunner.UnregisterOwnedProcess(process);
    }

    /// <summary>
    /// Does nothing when uv.exe exists. Otherwise it downloads the archive, replaces any previous
    /// extraction folder and expects uv.exe directly inside it.
    /// </summary>
    private async Task EnsureUvAsync(CancellationToken ct)
    {
        if (File.Exists(UvPath)) return;
        Directory.CreateDirectory(RuntimeRoot);
        var zip = Path.Combine(RuntimeRoot, "uv.zip");
        var extract = Path.Combine(RuntimeRoot, "uv");
        // The five-minute timeout limits the HTTP request; the caller's token can also cancel the
        // download and copy.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        await using (var source = await http.GetStreamAsync(UvUrl, ct))
        await using (var target = File.Create(zip)) await source.CopyToAsync(target, ct);
        // Removing an old folder first keeps files from a partial earlier extraction from mixing
        // with the new ones.
        if (Directory.Exists(extract)) Directory.Delete(extract, true);
        Directory.CreateDirectory(extract);
        ZipFile.ExtractToDirectory(zip, extract, true);
        try { File.Delete(zip); } catch { }
        // Extraction can succeed with a different archive layout, so the expected path is checked
        // explicitly.
        if (!File.Exists(UvPath)) throw new InvalidOperationException("uv download completed, but uv.exe was not found.");
    }

    /// <summary>
    /// Normalizes line endings and splits paragraphs on blank lines. Single line breaks are joined
    /// with spaces, and each paragraph is cut into sentences that end in . ! ? or … followed by
    /// whitespace or the end of text.
    /// </summary>
    private static IReadOnlyList<ProviderSegment> BuildProviderSegments(string providerText, NarrationPacingProfile pacing)
    {
        var normalized = (providerText ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (normalized.Length == 0) return [];
        var list = new List<ProviderSegment>();
        var paragraphs = Regex.Split(normalized, @"\n\s*\n+").Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        for (var p = 0; p < paragraphs.Length; p++)
        {
            var paragraph = Regex.Replace(paragraphs[p], @"\s*\n\s*", " ").Trim();
            // The lazy match stops at the first terminator run followed by whitespace or end, so
            // "3.5" stays whole. For example, "Hi there. OK?" gives "Hi there." and "OK?".
            var sentences = Regex.Matches(paragraph, @".+?(?:[.!?…]+(?=\s|$)|$)")
                .Cast<Match>().Select(x => x.Value.Trim()).Where(x => x.Length > 0).ToArray();
            if (sentences.Length == 0) sentences = [paragraph];
            for (var s = 0; s < sentences.Length; s++)
            {
                var source = sentences[s];
                var synthesis = NarrationTextProcessor.ProviderTextToSynthesisText(source);
                // Sentences whose synthesis text is blank are skipped entirely, so they get
                // neither audio nor a timing cue.
                if (string.IsNullOrWhiteSpace(synthesis)) continue;
                var isParagraphEnd = s == sentences.Length - 1;
                // Pause after each sentence: 0 after the text's last sentence, ParagraphPauseMs
                // after a paragraph's last sentence, SentencePauseMs otherwise. For example, "A.
                // B.\n\nC." gives the sentence pause, the paragraph pause, then 0.
                var pause = (p == paragraphs.Length - 1 && isParagraphEnd) ? 0 : isParagraphEnd ? pacing.ParagraphPauseMs : pacing.SentencePauseMs;
                list.Add(new ProviderSegment(source, synthesis, Math.Max(0, pause)));
            }
        }
        return list;
    }

    /// <summary>
    /// Greedily packs consecutive segments into blocks. A new block starts when the current one has
    /// 6 segments or adding the next, plus a joining space, would exceed 480 characters.
    /// </summary>
    private static IReadOnlyList<ProviderBlock> BuildProviderBlocks(IReadOnlyList<ProviderSegment> segments)
    {
        if (segments.Count == 0) return [];

        var blocks = new List<ProviderBlock>();
        var current = new List<ProviderSegment>();
        var currentChars = 0;

        void Flush()
        {
            if (current.Count == 0) return;
            // A block's pause is its last sentence's pause; the request sends per-sentence pauses
            // rather than this value.
            var pause = current[^1].PauseMs;
            blocks.Add(new ProviderBlock(
                string.Join(" ", current.Select(x => x.SynthesisText)),
                current.ToArray(),
                pause));
            current.Clear();
            currentChars = 0;
        }

        foreach (var segment in segments)
        {
            // Example: lengths 200, 200 and 100. 200+1+200=401 fits, but 401+1+100=502 exceeds
            // 480, so the blocks are {200,200} and {100}.
            var nextChars = currentChars + (current.Count > 0 ? 1 : 0) + segment.SynthesisText.Length;
            // The Count check means a single sentence longer than 480 characters still forms its
            // own block instead of producing an empty one.
            if (current.Count > 0 &&
                (current.Count >= 6 ||
                 nextChars > 480))
            {
                Flush();
            }
            current.Add(segment);
            currentChars += (current.Count > 1 ? 1 : 0) + segment.SynthesisText.Length;
        }
        Flush();
        return blocks;
    }

    /// <summary>Best-effort progress estimate for modes without persistent sentence callbacks.</summary>
    public static int EstimateFastBlockCount(string providerText)
    {
        var segments = BuildProviderSegments(providerText, NarrationPacingProfile.Natural);
        return Math.Max(1, BuildProviderBlocks(segments).Count);
    }

    /// <summary>
    /// Trims and lowercases the code before matching, so " DE " gives German. Null gives English,
    /// and anything unlisted, such as "en-US", gives "Auto".
    /// </summary>
    private static string NormalizeLanguage(string language) => (language ?? "en").Trim().ToLowerInvariant() switch
    {
        "en" => "English", "zh" => "Chinese", "ja" => "Japanese", "ko" => "Korean", "de" => "German",
        "fr" => "French", "ru" => "Russian", "pt" => "Portuguese", "es" => "Spanish", "it" => "Italian", _ => "Auto"
    };

    /// <summary>
    /// Writes the shared HelperPath copy, which the worker does not run.
    /// </summary>
    private static void WriteHelper()
    {
        Directory.CreateDirectory(RuntimeRoot);
        File.WriteAllText(HelperPath, HelperSource, Encoding.UTF8);
    }

    /// <summary>
    /// Overwrites the per-instance script before every request; the directory is created because
    /// the workers folder may not exist yet.
    /// </summary>
    private void WriteWorkerHelper()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_workerHelperPath)!);
        File.WriteAllText(_workerHelperPath, HelperSource, Encoding.UTF8);
    }

    /// <summary>
    /// Protocol: one JSON request per stdin line and exactly one WELTETEC_QWEN_RESPONSE line per
    /// request. The loaded model and one prepared voice prompt stay in memory between requests.
    /// </summary>
    private const string HelperSource = """
import argparse
import hashlib
import json
import os
import re
import shutil
import sys
import traceback
from pathlib import Path

_MODEL_IDS = {
    "qwen3-tts-0.6b-base": "Qwen/Qwen3-TTS-12Hz-0.6B-Base",
    "qwen3-tts-1.7b-custom-voice": "Qwen/Qwen3-TTS-12Hz-1.7B-CustomVoice",
    "qwen3-tts-1.7b-voice-design": "Qwen/Qwen3-TTS-12Hz-1.7B-VoiceDesign",
}
_model = None
_loaded_model_id = None
_prompt_cache = {}

def _emit_stage(stage, preparation=True):
    print("WELTETEC_QWEN_STAGE=" + json.dumps({"stage": stage, "preparation": bool(preparation)}, ensure_ascii=False), flush=True)

def _emit_progress(completed_chunks, total_chunks, completed_text_units, total_text_units, current_chunk_text_units, generated_fresh, stage):
    print("WELTETEC_QWEN_PROGRESS=" + json.dumps({
        "completed_chunks": int(completed_chunks),
        "total_chunks": int(total_chunks),
        "completed_text_units": int(completed_text_units),
        "total_text_units": int(total_text_units),
        "current_chunk_text_units": int(current_chunk_text_units),
        "generated_fresh": bool(generated_fresh),
        "stage": stage,
        "preparation": False,
    }, ensure_ascii=False), flush=True)

def _resolve_model_id(model_key):
    key = str(model_key or "qwen3-tts-0.6b-base").strip().lower()
    return key, _MODEL_IDS.get(key, _MODEL_IDS["qwen3-tts-0.6b-base"])

def _load_model(model_key):
    global _model, _loaded_model_id
    key, model_id = _resolve_model_id(model_key)
    if _model is not None and _loaded_model_id == model_id:
        return _model
    _emit_stage("Loading Qwen libraries and model onto the GPU…", True)
    import gc
    import torch
    from qwen_tts import Qwen3TTSModel
    if _model is not None:
        _emit_stage("Switching Qwen narration model…", True)
        _model = None
        _loaded_model_id = None
        _prompt_cache.clear()
        gc.collect()
        if torch.cuda.is_available():
            torch.cuda.empty_cache()
    device = "cuda:0" if torch.cuda.is_available() else "cpu"
    dtype = torch.bfloat16 if torch.cuda.is_available() and torch.cuda.is_bf16_supported() else (torch.float16 if torch.cuda.is_available() else torch.float32)
    _emit_stage(f"Loading {model_id.split('/')[-1]} on {device}…", True)
    _model = Qwen3TTSModel.from_pretrained(model_id, device_map=device, dtype=dtype, attn_implementation="sdpa")
    _loaded_model_id = model_id
    _emit_stage("Qwen model is ready.", True)
    return _model

def _prompt(model_key, reference, reference_text, x_vector_only):
    if not reference:
        raise RuntimeError("Qwen Base voice cloning requires a reference WAV")
    key = (str(Path(reference).resolve()), reference_text or "", bool(x_vector_only))
    if key in _prompt_cache:
        _emit_stage("Reusing the prepared narrator voice…", True)
        return _prompt_cache[key]
    model = _load_model(model_key)
    _emit_stage("Preparing narrator voice clone from the reference WAV…", True)
    prompt = model.create_voice_clone_prompt(
        ref_audio=reference,
        ref_text=None if x_vector_only else reference_text,
        x_vector_only_mode=bool(x_vector_only),
    )
    _prompt_cache.clear()
    _prompt_cache[key] = prompt
    _emit_stage("Narrator voice clone is ready.", True)
    return prompt

def _run(req):
    action = str(req.get("action") or "generate").strip().lower()
    model_key, _ = _resolve_model_id(req.get("model"))
    model = _load_model(model_key)
    is_base = model_key.endswith("-base")
    is_custom = "custom-voice" in model_key
    is_design = "voice-design" in model_key
    reference = req.get("reference")
    prompt = _prompt(model_key, reference, req.get("reference_text"), req.get("x_vector_only", False)) if is_base else None
    if action == "warmup":
        _emit_stage("Qwen warm-up complete — ready to generate narration.", True)
        return None, 0.0, []

    import numpy as np
    import soundfile as sf
    import torch
    request_blocks = req.get("blocks")
    if not request_blocks:
        request_segments = req.get("segments") or [{"text": req.get("text", ""), "pause_ms": 0}]
        request_blocks = [
            {
                "texts": [s.get("text", "")],
                "pause_ms": [s.get("pause_ms", 0)],
            }
            for s in request_segments
        ]

    cache_root_raw = str(req.get("sentence_cache_dir") or "").strip()
    cache_namespace = str(req.get("sentence_cache_namespace") or "").strip()
    cache_fallback_namespaces = [str(x or "").strip() for x in (req.get("sentence_cache_fallback_namespaces") or []) if str(x or "").strip()]
    cache_root = Path(cache_root_raw) if cache_root_raw and cache_namespace else None
    if cache_root:
        cache_root.mkdir(parents=True, exist_ok=True)

    def _cache_path_for_namespace(text, namespace):
        if not cache_root or not namespace:
            return None
        normalized = re.sub(r"\s+", " ", str(text or "")).strip().lower()
        digest = hashlib.sha256((namespace + "\n" + normalized).encode("utf-8")).hexdigest()[:40]
        return cache_root / (digest + ".wav")

    def _cache_path(text):
        return _cache_path_for_namespace(text, cache_namespace)

    def _find_cache_path(text):
        primary = _cache_path(text)
        if primary and primary.exists():
            return primary, False
        for fallback_namespace in cache_fallback_namespaces:
            fallback = _cache_path_for_namespace(text, fallback_namespace)
            if fallback and fallback.exists():
                return fallback, True
        return primary, False

    normalized_blocks = []
    for block in request_blocks:
        raw_texts = [str(x or "").strip() for x in (block.get("texts") or [])]
        raw_pauses = list(block.get("pause_ms") or [])
        rows = [(text, raw_pauses[i] if i < len(raw_pauses) else 0) for i, text in enumerate(raw_texts) if text]
        if not rows:
            continue
        normalized_blocks.append({"texts": [x[0] for x in rows], "pause_ms": [x[1] for x in rows]})
    request_blocks = normalized_blocks
    if not request_blocks:
        raise RuntimeError("Qwen request contains no synthesis text")

    total_text_units = max(1, sum(max(1, len(text)) for block in request_blocks for text in block["texts"]))
    completed_text_units = 0
    pieces = []
    timings = []
    cursor_samples = 0
    sr = None

    # Do not reset every request to seed 0. That made "New Take" deterministic, so a bad
    # sampled speaker identity (especially on a tiny line such as "Hi guys!") was repeated
    # forever. An explicit seed is still honoured for diagnostics/reproducible tests; normal
    # narration uses the worker's evolving RNG state so independent takes are genuinely new.
    seed_raw = req.get("seed", None)
    base_seed = None if seed_raw is None else int(seed_raw)

    def _set_seed(offset):
        if base_seed is None:
            return
        seed = base_seed + offset
        torch.manual_seed(seed)
        if torch.cuda.is_available():
            torch.cuda.manual_seed_all(seed)

    def _is_identity_sensitive_short_line(text):
        words = re.findall(r"[\w'-]+", str(text or ""), flags=re.UNICODE)
        return 0 < len(words) <= 4 and len(str(text or "").strip()) <= 48

    def _generate(text_batch, language_batch, seed_offset, temperature_override=None):
        _set_seed(seed_offset)
        generation = dict(
            non_streaming_mode=True,
            do_sample=True,
            temperature=float(req.get("temperature", 0.8)) if temperature_override is None else float(temperature_override),
            top_p=float(req.get("top_p", 1.0)),
            top_k=int(req.get("top_k", 50)),
            repetition_penalty=float(req.get("repetition_penalty", 1.1)),
            max_new_tokens=int(req.get("max_new_tokens", 256)),
        )
        if is_custom:
            speaker_name = str(req.get("speaker") or "Ryan").strip()
            instruct = str(req.get("instruct") or "").strip()
            return model.generate_custom_voice(
                text=text_batch,
                language=language_batch,
                speaker=[speaker_name] * len(text_batch),
                instruct=[instruct] * len(text_batch),
                **generation,
            )
        if is_design:
            instruct = str(req.get("instruct") or "").strip()
            if not instruct:
                raise RuntimeError("Qwen VoiceDesign requires a voice/performance instruction")
            return model.generate_voice_design(
                text=text_batch,
                language=language_batch,
                instruct=[instruct] * len(text_batch),
                **generation,
            )
        return model.generate_voice_clone(
            text=text_batch,
            language=language_batch,
            voice_clone_prompt=prompt,
            **generation,
        )

    def _speaker_similarity(audio, audio_sr):
        try:
            speaker_audio = np.asarray(audio, dtype=np.float32).reshape(-1)
            if int(audio_sr) != 24000:
                import librosa
                speaker_audio = librosa.resample(speaker_audio, orig_sr=int(audio_sr), target_sr=24000)
            candidate_embedding = model.model.extract_speaker_embedding(speaker_audio, 24000)
            reference_embedding = prompt[0].ref_spk_embedding.to(candidate_embedding.device)
            return float(torch.nn.functional.cosine_similarity(
                reference_embedding.float().reshape(1, -1),
                candidate_embedding.float().reshape(1, -1),
            ).item())
        except Exception as exc:
            print(f"short-line speaker similarity unavailable: {type(exc).__name__}: {exc}", flush=True)
            return None

    for index, block in enumerate(request_blocks):
        texts = block["texts"]
        block_text_units = max(1, sum(max(1, len(text)) for text in texts))
        _emit_progress(
            index,
            len(request_blocks),
            completed_text_units,
            total_text_units,
            0,
            False,
            f"Generating Qwen batch {index + 1}/{len(request_blocks)}…",
        )
        resolved = [None] * len(texts)
        missing_indices = []
        reused = 0
        for sentence_index, text in enumerate(texts):
            cache_path = _cache_path(text)
            reusable_cache_path, used_fallback_cache = _find_cache_path(text)
            if reusable_cache_path and reusable_cache_path.exists():
                try:
                    cached_audio, cached_sr = sf.read(reusable_cache_path, dtype="float32", always_2d=False)
                    cached_audio = np.asarray(cached_audio, dtype=np.float32).reshape(-1)
                    if len(cached_audio) > 0:
                        resolved[sentence_index] = (cached_audio, int(cached_sr))
                        reused += 1
                        if used_fallback_cache and cache_path:
                            try:
                                shutil.copy2(reusable_cache_path, cache_path)
                                print(f"Qwen: promoted legacy MCP cache for sentence {sentence_index + 1}/{len(texts)}.", flush=True)
                            except Exception as cache_exc:
                                print(f"Qwen: warning - could not promote legacy narration cache: {cache_exc}", flush=True)
                        continue
                except Exception:
                    pass
            missing_indices.append(sentence_index)

        fresh_block_text_units = sum(max(1, len(texts[i])) for i in missing_indices)
        # The cloned Base model needs the short-line identity guard. CustomVoice/VoiceDesign
        # have a stable native speaker/persona and should keep their native expressive batch path.
        short_indices = [i for i in missing_indices if is_base and _is_identity_sensitive_short_line(texts[i])]
        normal_indices = [i for i in missing_indices if i not in short_indices]
        language_name = req.get("language") or "English"

        # Keep the normal fast batch path for ordinary sentences.
        if normal_indices:
            normal_texts = [texts[i] for i in normal_indices]
            languages = [language_name] * len(normal_texts)
            wavs, block_sr = _generate(normal_texts, languages, index * 1000)
            if not wavs or len(wavs) != len(normal_texts):
                raise RuntimeError(f"Qwen returned {0 if not wavs else len(wavs)} audio item(s) for native batch {index + 1}; expected {len(normal_texts)}")
            for generated_index, sentence_index in enumerate(normal_indices):
                audio = np.asarray(wavs[generated_index], dtype=np.float32).reshape(-1)
                resolved[sentence_index] = (audio, int(block_sr))

        # Qwen's speaker-only clone can drift badly on very short utterances because there is
        # almost no linguistic context. Generate three cheap candidates in one native batch,
        # use a slightly safer temperature, and keep the one whose ECAPA speaker embedding is
        # closest to the reference voice. This guards both full narration and selection takes.
        for short_order, sentence_index in enumerate(short_indices):
            text = texts[sentence_index]
            candidate_count = 3
            short_temperature = min(float(req.get("temperature", 0.8)), 0.65)
            candidate_texts = [text] * candidate_count
            candidate_languages = [language_name] * candidate_count
            wavs, block_sr = _generate(
                candidate_texts,
                candidate_languages,
                index * 1000 + 100 + short_order,
                temperature_override=short_temperature,
            )
            if not wavs or len(wavs) != candidate_count:
                raise RuntimeError(f"Qwen short-line guard returned {0 if not wavs else len(wavs)} candidate(s); expected {candidate_count}")
            candidates = [np.asarray(wav, dtype=np.float32).reshape(-1) for wav in wavs]
            scores = [_speaker_similarity(candidate, int(block_sr)) for candidate in candidates]
            valid_scores = [(score, i) for i, score in enumerate(scores) if score is not None]
            best_index = max(valid_scores)[1] if valid_scores else 0
            audio = candidates[best_index]
            resolved[sentence_index] = (audio, int(block_sr))
            if valid_scores:
                print(f"short-line speaker guard: selected candidate {best_index + 1}/{candidate_count} similarity={scores[best_index]:.4f} text={text[:48]!r}", flush=True)

        for sentence_index in missing_indices:
            row = resolved[sentence_index]
            if row is None:
                raise RuntimeError(f"Qwen sentence {sentence_index + 1} in batch {index + 1} was not generated")
            audio, sentence_sr = row
            cache_path = _cache_path(texts[sentence_index])
            if cache_path:
                try:
                    sf.write(cache_path, audio, int(sentence_sr))
                except Exception:
                    pass

        pauses = block["pause_ms"]
        for sentence_index, row in enumerate(resolved):
            if row is None:
                raise RuntimeError(f"Qwen sentence {sentence_index + 1} in batch {index + 1} was not resolved")
            audio, sentence_sr = row
            if sr is None:
                sr = int(sentence_sr)
            elif int(sentence_sr) != sr:
                raise RuntimeError(f"Qwen sample rate changed inside one request: {sr} -> {sentence_sr}")
            start = cursor_samples / float(sr)
            pieces.append(audio)
            cursor_samples += len(audio)
            end = cursor_samples / float(sr)
            timings.append({"start_seconds": start, "end_seconds": end})

            pause_ms = max(0, int(pauses[sentence_index] or 0))
            is_final_sentence = index == len(request_blocks) - 1 and sentence_index == len(resolved) - 1
            if pause_ms > 0 and not is_final_sentence:
                silence = np.zeros(max(1, int(round(sr * pause_ms / 1000.0))), dtype=np.float32)
                pieces.append(silence)
                cursor_samples += len(silence)

        completed_text_units += block_text_units
        batch_stage = (
            f"Qwen batch {index + 1}/{len(request_blocks)} complete — {len(missing_indices)} generated, {reused} cached."
            if missing_indices
            else f"Qwen batch {index + 1}/{len(request_blocks)} reused from cache."
        )
        _emit_progress(
            index + 1,
            len(request_blocks),
            completed_text_units,
            total_text_units,
            fresh_block_text_units,
            bool(missing_indices),
            batch_stage,
        )
        print(f"qwen native batch {index + 1}/{len(request_blocks)} complete ({reused} cached, {len(missing_indices)} generated)", flush=True)

    if sr is None or not pieces:
        raise RuntimeError("Qwen returned no usable audio")
    out = req["output"]
    Path(out).parent.mkdir(parents=True, exist_ok=True)
    combined = np.concatenate(pieces)
    sf.write(out, combined, sr)
    duration = len(combined) / float(sr)
    return out, duration, timings

def _server():
    for line in sys.stdin:
        line = line.strip()
        if not line:
            continue
        req = None
        try:
            req = json.loads(line)
            out, duration, segments = _run(req)
            payload = {"id": req.get("id"), "ok": True, "error": None, "output": out, "duration_seconds": duration, "segments": segments}
        except Exception as exc:
            traceback.print_exc(file=sys.stderr)
            payload = {"id": None if req is None else req.get("id"), "ok": False, "error": f"{type(exc).__name__}: {exc}", "output": None, "duration_seconds": 0, "segments": []}
        print("WELTETEC_QWEN_RESPONSE=" + json.dumps(payload, ensure_ascii=False), flush=True)

if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--server", action="store_true")
    args = parser.parse_args()
    if args.server:
        _server()
""";

    /// <summary>
    /// Stops the worker, disposes the gate and deletes this instance's script. Calls made after
    /// this fail when they reach the disposed gate.
    /// </summary>
    public void Dispose()
    {
        StopWorker();
        _workerGate.Dispose();
        try { File.Delete(_workerHelperPath); } catch { }
    }
    /// <summary>
    /// File name for a cached sentence WAV. The text has its whitespace collapsed, is trimmed and
    /// lowercased, then is hashed as namespace + "\n" + text with SHA-256, keeping the first 40
    /// lowercase hex characters. This mirrors the worker's _cache_path_for_namespace.
    /// </summary>
    private static string QwenSentenceCachePath(string cacheRoot, string cacheNamespace, string synthesisText)
    {
        var normalized = Regex.Replace(synthesisText ?? "", @"\s+", " ").Trim().ToLowerInvariant();
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cacheNamespace + "\n" + normalized))).ToLowerInvariant()[..40];
        return Path.Combine(cacheRoot, digest + ".wav");
    }


    /// <summary>
    /// The defaults equal the fallbacks in the worker's _generate. GenerateAsync clamps each value
    /// before sending it.
    /// </summary>
    public sealed record QwenSamplingOptions(
        double Temperature = 0.8,
        double TopP = 1.0,
        int TopK = 50,
        double RepetitionPenalty = 1.1,
        int MaxNewTokens = 256);

    public sealed record ComputeStatus(string? TorchVersion, string? TorchCudaBuild, bool CudaAvailable, string? GpuName)
    {
        /// <summary>
        /// Falls back to "NVIDIA GPU" only when the GPU name is null; the probe reports an empty
        /// name when CUDA is unavailable.
        /// </summary>
        public string Summary => CudaAvailable
            ? $"Qwen ready — {GpuName ?? "NVIDIA GPU"} | PyTorch {TorchVersion} | CUDA {TorchCudaBuild}."
            : "Qwen ready in CPU mode — PyTorch " + (TorchVersion ?? "installed") + ".";
    }

    /// <summary>
    /// One sentence's position in the output WAV, in seconds; CompleteResponse ensures the end is
    /// never before the start.
    /// </summary>
    private sealed record WorkerSegment(double StartSeconds, double EndSeconds);
    private sealed record WorkerResponse(bool Ok, string? Error, string? Output, double DurationSeconds, IReadOnlyList<WorkerSegment> Segments);
    /// <summary>
    /// ProviderText is the original sentence used for timing cues, and SynthesisText is what is
    /// spoken and hashed for the cache.
    /// </summary>
    private sealed record ProviderSegment(string ProviderText, string SynthesisText, int PauseMs);
    /// <summary>
    /// SynthesisText is the space-joined text of the block's sentences, and PauseMs is taken from
    /// its last sentence.
    /// </summary>
    private sealed record ProviderBlock(string SynthesisText, IReadOnlyList<ProviderSegment> Sentences, int PauseMs);

    /// <summary>
    /// Returns the fallback when the property is missing or is not a 32-bit integer. For example,
    /// 3.5 or "3" gives the fallback.
    /// </summary>
    internal static int Int(System.Text.Json.JsonElement root, string name, int fallback = 0)
        => root.TryGetProperty(name, out var value) && value.TryGetInt32(out var parsed) ? parsed : fallback;
}
