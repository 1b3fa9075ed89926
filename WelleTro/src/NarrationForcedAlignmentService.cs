/*
 * Aligns the words of the project's narration SRT cues to the narration audio and stores per-word
 * timings on the project. BuildAsync checks the runtime and inputs, then reuses the stored timings
 * when a fingerprint of both files still matches. Otherwise it writes an embedded Python script
 * and a JSON request, runs the script, and reads its JSON result. It then walks the SRT cues in
 * order, taking acoustic words for each cue that aligned and interpolated fallback words for each
 * cue that did not. The temporary request and result files are deleted in a finally block whether
 * the run succeeds or throws.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// Produces true acoustic word timing by aligning the project's reviewable narration SRT
/// back to the mastered narration waveform with TorchAudio's MMS_FA forced-alignment model.
/// The transcript, timeline occurrence, and punctuation comes from the project's SRT cues.
/// Unknown/ambiguous words remain explicit fallbacks; the SRT timeline itself is not mutated.
/// </summary>
public sealed class NarrationForcedAlignmentService
{
    /// <summary>
    /// Tag for acoustically aligned words. It is also hashed into the fingerprint, so changing this
    /// string invalidates every cached timing set.
    /// </summary>
    public const string ForcedMethod = "mms_fa_ctc_forced_alignment";
    /// <summary>
    /// Tag for interpolated words in cues the script could not align. The cache check accepts this
    /// tag as well as ForcedMethod.
    /// </summary>
    public const string CueFallbackMethod = "mms_fa_cue_failed_srt_fallback";
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;
    private readonly ProcessRunner _runner;

    public NarrationForcedAlignmentService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
        // The runner writes to the same log callback as the service.
        _runner = new ProcessRunner(log);
    }

    public async Task<NarrationForcedAlignmentResult> BuildAsync(
        FcProject project,
        bool saveProject,
        CancellationToken ct)
    {
        // The helper script runs on this runtime's Python, so nothing is resolved or written until
        // the runtime is present.
        if (!ChatterboxRuntimeService.IsInstalled)
            throw new InvalidOperationException(
                "True word alignment uses WELTETEC's managed Chatterbox PyTorch/TorchAudio runtime. Install / Update Chatterbox in Narration Studio first.");
        // With auto-build on, narration is assembled first so the audio resolved below and its
        // fingerprint reflect the current build.
        if (project.AutoBuildNarration)
            await new NarrationAssemblyService(_workspace, _tools, _log).EnsureBuiltAsync(project, false, ct).ConfigureAwait(false);

        var audio = ResolveExisting(project.Narration, "narration audio");
        var subtitles = ResolveExisting(project.Subtitles, "narration SRT");
        if (!Path.GetExtension(subtitles).Equals(".srt", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("True word forced alignment currently requires the project's SRT narration timing asset.");
        var cues = new EditorialVerificationService(_workspace, _tools, _log).ReadNarrationCues(project);
        if (cues.Count == 0)
            throw new InvalidOperationException("The project narration SRT contains no readable speech cues.");

        var fingerprint = ComputeFingerprint(audio, subtitles);
        // A cache hit needs a non-empty list, an exact fingerprint match, and every entry tagged
        // with one of this service's two methods. Timings produced by any other method force a new
        // run.
        if (project.NarrationWordTimings.Count > 0 &&
            string.Equals(project.NarrationWordTimingFingerprint, fingerprint, StringComparison.Ordinal) &&
            project.NarrationWordTimings.All(x => x.AlignmentMethod is ForcedMethod or CueFallbackMethod))
        {
            // The failed-cue count is estimated from distinct cue texts minus those with a forced
            // word. For example, texts A, B, C with forced words only in A and C give 1. Cues with
            // identical text count once.
            int acousticCount = project.NarrationWordTimings.Count(x => x.AlignmentMethod == ForcedMethod);
            return new NarrationForcedAlignmentResult(
                project.NarrationWordTimings.Count,
                acousticCount,
                project.NarrationWordTimings.Count - acousticCount,
                cues.Count,
                project.NarrationWordTimings.Select(x => x.CueText).Distinct().Count() -
                    project.NarrationWordTimings.Where(x => x.AlignmentMethod == ForcedMethod)
                        .Select(x => x.CueText).Distinct().Count(),
                ForcedMethod,
                fingerprint,
                audio,
                subtitles);
        }

        var alignmentDir = Path.Combine(_workspace.InternalDir, "narration_alignment");
        Directory.CreateDirectory(alignmentDir);
        // GUID file names keep concurrent or leftover runs from colliding in the shared alignment
        // folder.
        var requestPath = Path.Combine(alignmentDir, "request_" + Guid.NewGuid().ToString("N") + ".json");
        var outputPath = Path.Combine(alignmentDir, "result_" + Guid.NewGuid().ToString("N") + ".json");
        var helperPath = EnsurePythonHelper();
        // The model cache lives under the settings directory so the downloaded model survives
        // between runs. The script points TORCH_HOME at it before importing torch.
        var modelCache = Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "models", "forced-alignment");
        Directory.CreateDirectory(modelCache);
        // Each cue's index is its position in the cues list, which is the key the result loop
        // below uses to match words back to cues.
        var request = new
        {
            audio,
            output = outputPath,
            model_cache = modelCache,
            cues = cues.Select((x, i) => new { index = i, start = x.Start, end = x.End, text = x.Text }).ToArray()
        };
        await File.WriteAllTextAsync(requestPath, JsonSerializer.Serialize(request), ct).ConfigureAwait(false);
        _log("Narration forced alignment: starting TorchAudio MMS_FA CTC alignment. First use downloads the persistent acoustic model; later runs reuse it.");
        try
        {
            int code = await _runner.RunAsync(
                ChatterboxRuntimeService.PythonPath,
                new[] { helperPath, requestPath }, ct, null, true, false).ConfigureAwait(false);
            // A nonzero exit or a missing result file throws before the project is touched. The
            // finally block still removes the temp files.
            if (code != 0 || !File.Exists(outputPath))
                throw new InvalidOperationException("TorchAudio forced alignment failed. See Diagnostics for the Python error. Existing SRT timing remains unchanged.");
            var payload = JsonSerializer.Deserialize<AlignmentPayload>(
                await File.ReadAllTextAsync(outputPath, ct).ConfigureAwait(false), FcJson.Options)
                ?? throw new InvalidOperationException("Forced alignment returned an unreadable result.");
            // Words are grouped per cue and put back in spoken order by word index, independent of
            // their order in the file.
            var wordsByCue = payload.Words.GroupBy(x => x.CueIndex)
                .ToDictionary(g => g.Key, g => g.OrderBy(x => x.WordIndex).ToList());
            var timings = new List<FcNarrationWordTiming>();
            int nextIndex = 0;
            int failedCues = 0;
            int fallbackWords = 0;
            // The loop runs over the SRT cues, not the payload, so every cue contributes words in
            // timeline order and nextIndex numbers them continuously.
            for (int cueIndex = 0; cueIndex < cues.Count; cueIndex++)
            {
                var cue = cues[cueIndex];
                // A cue is taken as aligned only if it has at least one word and all are ok. The
                // script drops every word of a cue that errors, so a failed cue simply has no
                // entry here.
                if (wordsByCue.TryGetValue(cueIndex, out var cueWords) && cueWords.Count > 0 && cueWords.All(x => x.Ok))
                {
                    foreach (var word in cueWords)
                    {
                        timings.Add(new FcNarrationWordTiming
                        {
                            Index = nextIndex++,
                            Word = word.Word,
                            StartSeconds = word.Start,
                            EndSeconds = word.End,
                            CueText = cue.Text,
                            AlignmentMethod = ForcedMethod,
                            Confidence = Math.Clamp(word.Confidence, 0.0, 1.0)
                        });
                    }
                    continue;
                }
                failedCues++;
                // The fallback words start at the current running index and carry the fallback
                // tag. Their count advances the index and the fallback total.
                var fallback = EditorialDirectorService.InterpolateCueWords(cue, nextIndex, CueFallbackMethod, 0.35);
                nextIndex += fallback.Count;
                fallbackWords += fallback.Count;
                timings.AddRange(fallback);
            }

            // The whole list is replaced, and the fingerprint stored beside it enables the cache
            // check on the next call.
            project.NarrationWordTimings = timings;
            project.NarrationWordTimingFingerprint = fingerprint;
            project.NarrationWordTimingGeneratedUtc = DateTime.UtcNow.ToString("O");
            // Without saveProject the caller owns persisting the mutated project and notifying
            // listeners.
            if (saveProject)
            {
                FcJson.Save(_workspace.ProjectFile, project);
                BridgeSharedState.NotifyProjectContentChanged(_workspace.ProjectFile);
            }

            // Every word that is not a fallback word came from an acoustically aligned cue.
            int acousticWords = timings.Count - fallbackWords;
            _log($"✓ Narration forced alignment complete: {acousticWords}/{timings.Count} word(s) acoustically aligned across {cues.Count - failedCues}/{cues.Count} cue(s); {fallbackWords} word(s) remain explicitly marked SRT fallback.");
            return new NarrationForcedAlignmentResult(
                timings.Count,
                acousticWords,
                fallbackWords,
                cues.Count,
                failedCues,
                ForcedMethod,
                fingerprint,
                audio,
                subtitles);
        }
        finally
        {
            // Cleanup happens in finally so failed runs do not leave request or result files
            // behind.
            TryDelete(requestPath);
            TryDelete(outputPath);
        }
    }

    /// <summary>
    /// Hashes each file's lowercased full path, size and last-write ticks, plus the method tag and
    /// version suffix, into 64 lowercase hex characters. Content is not read, so rewriting a file
    /// with identical bytes still changes the fingerprint if its write time changes.
    /// </summary>
    public static string ComputeFingerprint(string audio, string subtitles)
    {
        string Stamp(string path)
        {
            var info = new FileInfo(path);
            return string.Join('|', Path.GetFullPath(path).ToLowerInvariant(),
                info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(
            Stamp(audio) + "\n" + Stamp(subtitles) + "\n" + ForcedMethod + "|v1"));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Rooted paths are normalized and relative ones are resolved against the workspace. A blank
    /// path throws InvalidOperationException, and a missing file throws FileNotFoundException
    /// carrying the resolved path.
    /// </summary>
    private string ResolveExisting(string path, string label)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("The project has no configured " + label + ".");
        var resolved = Path.IsPathRooted(path) ? Path.GetFullPath(path) : _workspace.Resolve(path);
        if (!File.Exists(resolved))
            throw new FileNotFoundException("The configured " + label + " was not found.", resolved);
        return resolved;
    }

    private static void TryDelete(string path)
    {
        // Deletion errors are ignored so cleanup in finally cannot replace the original exception.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// The script is rewritten on every call, without a BOM, so the copy in the runtime folder
    /// always matches the embedded text.
    /// </summary>
    private static string EnsurePythonHelper()
    {
        var path = Path.Combine(ChatterboxRuntimeService.RuntimeRoot, "weltetec_forced_align.py");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The script downmixes the audio to mono and resamples it to the model rate, extracts
        // regex words, and normalizes them to lowercase ASCII letters and apostrophes. A cue whose
        // tokens normalize to empty, such as "42", is marked failed. Frame times scale by chunk
        // samples over emission frames over rate. For example, 32000 samples, 100 frames and 16000
        // Hz give 0.02 s per frame, so frame 50 in a cue starting at 3.0 s maps to 4.0 s.
        File.WriteAllText(path, """
import json, os, re, sys, unicodedata

request_path = sys.argv[1]
with open(request_path, "r", encoding="utf-8") as f:
    req = json.load(f)
os.environ["TORCH_HOME"] = req["model_cache"]

import torch
import torchaudio
from torchaudio.pipelines import MMS_FA as bundle

WORD_RE = re.compile(r"[A-Za-z0-9]+(?:['’-][A-Za-z0-9]+)*")

def normalize_word(value):
    value = unicodedata.normalize("NFKD", value).encode("ascii", "ignore").decode("ascii").lower()
    value = value.replace("’", "'").replace("-", "")
    value = re.sub(r"[^a-z']", "", value)
    return value.strip("'")

def weighted_score(spans):
    total = sum(max(1, int(s.end) - int(s.start)) for s in spans)
    if total <= 0:
        return 0.0
    return sum(float(s.score) * max(1, int(s.end) - int(s.start)) for s in spans) / total

waveform, sample_rate = torchaudio.load(req["audio"])
if waveform.dim() == 1:
    waveform = waveform.unsqueeze(0)
if waveform.size(0) > 1:
    waveform = waveform.mean(dim=0, keepdim=True)
if sample_rate != bundle.sample_rate:
    waveform = torchaudio.functional.resample(waveform, sample_rate, bundle.sample_rate)
    sample_rate = bundle.sample_rate

device = torch.device("cuda" if torch.cuda.is_available() else "cpu")
print("WELTETEC_ALIGN_DEVICE=" + str(device), flush=True)
model = bundle.get_model(with_star=False).to(device)
model.eval()
tokenizer = bundle.get_tokenizer()
aligner = bundle.get_aligner()

output_words = []
failed = []
for cue in req["cues"]:
    cue_index = int(cue["index"])
    originals = [m.group(0) for m in WORD_RE.finditer(cue["text"])]
    normalized = [normalize_word(w) for w in originals]
    if not originals or any(not w for w in normalized):
        failed.append({"cue_index": cue_index, "reason": "unsupported transcript token"})
        continue
    try:
        start_sample = max(0, int(round(float(cue["start"]) * sample_rate)))
        end_sample = min(waveform.size(1), int(round(float(cue["end"]) * sample_rate)))
        if end_sample <= start_sample:
            raise RuntimeError("empty cue audio")
        chunk = waveform[:, start_sample:end_sample]
        with torch.inference_mode():
            emission, _ = model(chunk.to(device))
        spans_by_word = aligner(emission[0], tokenizer(normalized))
        if len(spans_by_word) != len(originals):
            raise RuntimeError("word/span count mismatch")
        seconds_per_emission_frame = (chunk.size(1) / float(emission.size(1))) / float(sample_rate)
        for word_index, (original, spans) in enumerate(zip(originals, spans_by_word)):
            if not spans:
                raise RuntimeError("empty token span")
            word_start = float(cue["start"]) + int(spans[0].start) * seconds_per_emission_frame
            word_end = float(cue["start"]) + int(spans[-1].end) * seconds_per_emission_frame
            output_words.append({
                "cue_index": cue_index,
                "word_index": word_index,
                "word": original,
                "start": word_start,
                "end": max(word_start, word_end),
                "confidence": weighted_score(spans),
                "ok": True
            })
    except Exception as ex:
        output_words = [w for w in output_words if w["cue_index"] != cue_index]
        failed.append({"cue_index": cue_index, "reason": str(ex)})

with open(req["output"], "w", encoding="utf-8") as f:
    json.dump({"words": output_words, "failed_cues": failed}, f, ensure_ascii=False)
print("WELTETEC_ALIGN_WORDS=" + str(len(output_words)), flush=True)
print("WELTETEC_ALIGN_FAILED_CUES=" + str(len(failed)), flush=True)
""", new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Only the words array is read. The script's failed_cues list is not used, because failures
    /// are inferred from cues without words.
    /// </summary>
    private sealed class AlignmentPayload
    {
        public List<AlignmentWord> Words { get; set; } = new();
    }

    /// <summary>
    /// Maps the script's snake_case keys explicitly. The script writes ok as true on every word it
    /// emits.
    /// </summary>
    private sealed class AlignmentWord
    {
        [JsonPropertyName("cue_index")] public int CueIndex { get; set; }
        [JsonPropertyName("word_index")] public int WordIndex { get; set; }
        [JsonPropertyName("word")] public string Word { get; set; } = "";
        [JsonPropertyName("start")] public double Start { get; set; }
        [JsonPropertyName("end")] public double End { get; set; }
        [JsonPropertyName("confidence")] public double Confidence { get; set; }
        [JsonPropertyName("ok")] public bool Ok { get; set; }
    }
}
