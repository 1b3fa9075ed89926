/*
 * Imports a short English audio reference for a written term from a web URL, stores it as a mono
 * 16 kHz WAV in a settings folder, and scores narration takes against it. ImportFromUrlAsync
 * downloads a time section with yt-dlp, trying one or two format strategies, re-encodes it with
 * FFmpeg and records it in a JSON manifest keyed by the term, ignoring case. CompareTakeAsync
 * writes an embedded Python script and a JSON request, runs the script in a managed Python
 * runtime, reads back similarity percentages, assigns a verdict and stores the result in a second
 * JSON manifest. Both manifests are read and rewritten only while holding one static lock.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// Saves bounded, user-selected English spoken references and compares narration takes against them.
///
/// The caller must reject URLs that are already known to contain timed captions before invoking this
/// service. Once reached, this service retrieves a clean audio representation, normalizes it with
/// FFmpeg, aligns the requested term with torchaudio MMS forced alignment, and compares follower
/// recordings against this local reference.
/// </summary>
public static class PronunciationReferenceService
{
    /// <summary>
    /// Serializes every read and rewrite of both JSON manifests within this process; the Unlocked
    /// helpers assume the caller already holds it.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Reference WAVs, both manifests, the temporary work folders and the compare request files all
    /// live in this folder, and TryDeleteOwned deletes only files under it.
    /// </summary>
    public static string StorageDirectory => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "pronunciation-references");
    private static string ManifestPath => Path.Combine(StorageDirectory, "references.json");
    private static string ComparisonManifestPath => Path.Combine(StorageDirectory, "comparisons.json");
    /// <summary>
    /// Passed to the Python helper, which sets TORCH_HOME to it so the alignment model weights are
    /// cached here.
    /// </summary>
    private static string ModelCache => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "models", "forced-alignment");

    public static PronunciationReferenceRecord? Get(string written)
    {
        // Blank input returns null; otherwise the first manifest row whose term matches the
        // trimmed input, ignoring case, is returned. A corrupt manifest reads as empty, so that
        // case also returns null.
        if (string.IsNullOrWhiteSpace(written)) return null;
        lock (Gate)
            return LoadUnlocked().FirstOrDefault(x => string.Equals(x.Written, written.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<PronunciationReferenceRecord> List()
    {
        // Returns a new sorted list, so callers never hold the list that a save would write.
        lock (Gate) return LoadUnlocked().OrderBy(x => x.Written, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static PronunciationReferenceComparisonResult? GetComparison(string written, string takeId)
    {
        // Null when either key is blank. Rows must match both trimmed keys, ignoring case; if
        // several match, the one with the highest overall score wins.
        if (string.IsNullOrWhiteSpace(written) || string.IsNullOrWhiteSpace(takeId)) return null;
        lock (Gate)
            return LoadComparisonsUnlocked()
                .Where(x => string.Equals(x.Written, written.Trim(), StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(x.TakeId, takeId.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.OverallSimilarityPercent)
                .FirstOrDefault();
    }

    public static bool IsStrongValidatedMatch(string written, string takeId, out PronunciationReferenceComparisonResult? result)
    {
        // Checks the stored verdict and also the same thresholds CompareTakeAsync uses for
        // strong_match: both targets isolated, overall at least 88, acoustic at least 86.
        result = GetComparison(written, takeId);
        return result is not null &&
               string.Equals(result.Verdict, "strong_match", StringComparison.OrdinalIgnoreCase) &&
               result.ReferenceTargetIsolated &&
               result.CandidateTargetIsolated &&
               result.OverallSimilarityPercent >= 88 &&
               result.AcousticSimilarityPercent >= 86;
    }

    /// <summary>
    /// A blank term or a URL that is not absolute http or https throws ArgumentException; a
    /// non-English language tag or a missing yt-dlp or FFmpeg throws InvalidOperationException, all
    /// before any process runs.
    /// </summary>
    public static async Task<PronunciationReferenceRecord> ImportFromUrlAsync(string written, string url,
        double startSeconds, double durationSeconds, string? language, string? transcript,
        ToolLocator tools, Action<string> log, CancellationToken ct)
    {
        written = (written ?? "").Trim();
        if (written.Length == 0) throw new ArgumentException("written is required.");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            throw new ArgumentException("url must be an absolute http/https media URL.");
        // A blank language defaults to en; the check below accepts any tag beginning with en, such
        // as en-gb.
        language = string.IsNullOrWhiteSpace(language) ? "en" : language.Trim().ToLowerInvariant();
        // The acceptance policy is English-only; reject other language tags.
        if (!language.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This pronunciation-reference workflow is currently restricted to English spoken references.");
        // Negative starts become 0 and the length is held between 0.25 and 15 seconds; for
        // example, start -3 with duration 40 downloads the section from 0 to 15 s.
        startSeconds = Math.Max(0, startSeconds);
        durationSeconds = Math.Clamp(durationSeconds, .25, 15);
        if (tools.YtDlpPath is null) throw new InvalidOperationException("yt-dlp is required. Run Settings → Setup / Update Tools.");
        if (tools.FfmpegPath is null) throw new InvalidOperationException("FFmpeg is required. Run Settings → Setup / Update Tools.");
        Directory.CreateDirectory(StorageDirectory);
        // Each import gets its own GUID-named work folder so concurrent imports don't collide; the
        // finally block removes it whether the import succeeds or throws.
        var work = Path.Combine(StorageDirectory, ".work_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // %(ext)s is a yt-dlp output template field, so the tool picks the extension of whatever
        // it writes.
        var rawTemplate = Path.Combine(work, "reference.%(ext)s");
        var runner = new ProcessRunner(log);
        var outputLines = new List<string>();
        try
        {
            // Only extracted audio may reach the forced-alignment helper.
            var youtubeCompatible = uri.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase) ||
                                    uri.Host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase) ||
                                    uri.Host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase);
            // The first attempt asks for the best audio-only stream. Hosts equal to youtu.be or
            // youtube.com, or ending in .youtube.com, get a second attempt that prefers HLS
            // formats and passes extractor arguments naming other player clients.
            var attempts = new List<(string Name, string Format, string? Extractor)>
            {
                ("default audio section", "bestaudio/best", null)
            };
            if (youtubeCompatible)
            {
                attempts.Add(("YouTube HLS compatibility", "best[protocol=m3u8_native]/best[protocol=m3u8]/bestaudio/best", "youtube:player_client=default,web_safari"));
            }

            string? selectedDownload = null;
            string lastTail = "";
            log($"Pronunciation reference: extracting English audio for '{written}' from {startSeconds:0.###}-{(startSeconds+durationSeconds):0.###}s.");
            foreach (var attempt in attempts)
            {
                ct.ThrowIfCancellationRequested();
                // Files left by a failed attempt are removed first so the largest-file pick below
                // only sees this attempt's output; delete errors are ignored.
                foreach (var old in Directory.EnumerateFiles(work).ToArray())
                {
                    try { File.Delete(old); } catch { }
                }
                outputLines.Clear();
                // Times use the invariant culture so a comma decimal separator can't reach the
                // section spec; for example, start 12.5 and duration 2 give *12.5-14.5. -x with
                // --audio-format wav has yt-dlp extract audio through the given FFmpeg.
                var args = new List<string> {
                    "--no-playlist", "--windows-filenames", "--retries", "2", "--fragment-retries", "2",
                    "--ffmpeg-location", tools.FfmpegPath!, "-f", attempt.Format,
                    "--download-sections", "*" + startSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "-" +
                        (startSeconds+durationSeconds).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    "-x", "--audio-format", "wav", "-o", rawTemplate
                };
                if (!string.IsNullOrWhiteSpace(attempt.Extractor)) { args.Add("--extractor-args"); args.Add(attempt.Extractor!); }
                // When a Deno path is configured, it is handed to yt-dlp as its JavaScript
                // runtime.
                if (!string.IsNullOrWhiteSpace(tools.DenoPath)) { args.Add("--js-runtimes"); args.Add("deno:" + tools.DenoPath!); }
                args.Add(url);
                log("Pronunciation reference transport: " + attempt.Name + ".");
                // Only the first 200 output lines are kept, which bounds memory on verbose runs;
                // the last five of them become the error tail if this attempt fails.
                var code = await runner.RunAsync(tools.YtDlpPath!, args, ct, line => { if (outputLines.Count < 200) outputLines.Add(line); }, false, false).ConfigureAwait(false);
                // Unfinished .part downloads are excluded, and the largest remaining file is taken
                // as the extracted audio.
                selectedDownload = Directory.EnumerateFiles(work)
                    .Where(x => !x.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(x => new FileInfo(x).Length).FirstOrDefault();
                // An attempt counts only with exit code 0 and a file of at least 1024 bytes;
                // otherwise its tail is kept, the pick is cleared and the next attempt runs.
                if (code == 0 && !string.IsNullOrWhiteSpace(selectedDownload) && File.Exists(selectedDownload) && new FileInfo(selectedDownload).Length >= 1024)
                    break; // Renderable extracted audio was produced.
                lastTail = string.Join(" | ", outputLines.TakeLast(5));
                selectedDownload = null;
            }
            // Reached without a file only when every attempt failed; the message then includes the
            // last tool output, if any.
            if (string.IsNullOrWhiteSpace(selectedDownload) || !File.Exists(selectedDownload))
                throw new InvalidOperationException("Could not extract pronunciation reference audio from the supplied URL after bounded transport fallbacks." + (lastTail.Length > 0 ? " Last tool message: " + lastTail : ""));

            var fileName = Guid.NewGuid().ToString("N");
            // The name joins the sanitized term with a fresh GUID, so a re-import never overwrites
            // the WAV that the manifest still lists until the swap below.
            var destination = Path.Combine(StorageDirectory, FcHash.SafeFileName(written) + "_reference_" + fileName + ".wav");
            // Re-encodes to mono, 16 kHz, signed 16-bit PCM with any video stream dropped, so all
            // stored references share one format; output under 1024 bytes counts as failure.
            var code2 = await runner.RunAsync(tools.FfmpegPath!, ["-hide_banner", "-loglevel", "error", "-y", "-i", selectedDownload!, "-vn", "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le", destination], ct, null, false, false).ConfigureAwait(false);
            if (code2 != 0 || !File.Exists(destination) || new FileInfo(destination).Length < 1024) throw new InvalidOperationException("FFmpeg could not normalize the pronunciation reference clip.");

            var record = new PronunciationReferenceRecord {
                Written = written, Url = url, StartSeconds = startSeconds, DurationSeconds = durationSeconds,
                Language = language, Transcript = (transcript ?? "").Trim(), AudioPath = destination, CreatedUtc = DateTime.UtcNow
            };
            lock (Gate)
            {
                // This load throws on a corrupt manifest, so the import fails instead of saving a
                // list that would drop every existing reference.
                var rows = LoadForUpdateUnlocked();
                // All rows for the term, matched ignoring case, are replaced by the new record, so
                // the manifest keeps one reference per term.
                var previous = rows.FirstOrDefault(x => string.Equals(x.Written, written, StringComparison.OrdinalIgnoreCase));
                rows.RemoveAll(x => string.Equals(x.Written, written, StringComparison.OrdinalIgnoreCase));
                rows.Add(record);
                SaveUnlocked(rows);
                // A newer reference supersedes an older managed WAV.
                if (previous is not null && !string.Equals(previous.AudioPath, destination, StringComparison.OrdinalIgnoreCase))
                    TryDeleteOwned(previous.AudioPath);
            }
            log($"✓ Pronunciation reference saved for '{written}'.");
            return record;
        }
        finally
        {
            // Cleanup errors are swallowed so they can't hide the import's own result or
            // exception.
            try { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Needs a saved reference for the term with its WAV on disk, the named take in the workspace
    /// with its audio, and an installed managed Python runtime; each missing piece throws before
    /// any process starts.
    /// </summary>
    public static async Task<PronunciationReferenceComparisonResult> CompareTakeAsync(Workspace workspace,
        string written, string takeId, Action<string> log, CancellationToken ct)
    {
        written = (written ?? "").Trim();
        takeId = (takeId ?? "").Trim();
        if (written.Length == 0) throw new ArgumentException("written is required.");
        if (takeId.Length == 0) throw new ArgumentException("take_id is required.");
        // Get takes the lock only for its own read; the lock is not held while the long Python
        // process runs.
        var reference = Get(written) ?? throw new KeyNotFoundException("No saved pronunciation reference exists for '" + written + "'.");
        if (!File.Exists(reference.AudioPath)) throw new FileNotFoundException("Saved pronunciation reference audio is missing.", reference.AudioPath);
        // Take ids match after trimming, ignoring case.
        var take = NarrationTakeService.Load(workspace).FirstOrDefault(x => string.Equals(x.Id, takeId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException("Narration take '" + takeId + "' was not found.");
        var candidate = NarrationTakeService.ResolveAudio(workspace, take);
        if (!File.Exists(candidate)) throw new FileNotFoundException("Narration take audio is missing.", candidate);
        if (!ChatterboxRuntimeService.IsInstalled)
            throw new InvalidOperationException("Pronunciation comparison uses WELTETEC's managed Chatterbox PyTorch/TorchAudio runtime. Install / Update Chatterbox first.");
        Directory.CreateDirectory(StorageDirectory);
        Directory.CreateDirectory(ModelCache);
        // Rewrites the Python script on every call, so the runtime folder always holds the script
        // text embedded below.
        var helper = EnsurePythonHelper();
        // Request and output files get separate GUIDs so parallel comparisons never share them;
        // both are removed in finally.
        var request = Path.Combine(StorageDirectory, ".compare_" + Guid.NewGuid().ToString("N") + ".json");
        var output = Path.Combine(StorageDirectory, ".compare_" + Guid.NewGuid().ToString("N") + ".out.json");
        try
        {
            // The keys match those the script reads. The take's selection text serves as the
            // candidate transcript, and the script uses it to locate the target word in the take.
            await File.WriteAllTextAsync(request, JsonSerializer.Serialize(new {
                reference_audio = reference.AudioPath,
                reference_transcript = reference.Transcript,
                candidate_audio = candidate,
                candidate_transcript = take.SelectionText,
                target = written,
                model_cache = ModelCache,
                output = output
            }), ct).ConfigureAwait(false);
            log($"Pronunciation reference: acoustically comparing take {takeId} against the saved English reference for '{written}'.");
            // The script gets the request path as its only argument.
            var code = await new ProcessRunner(log).RunAsync(ChatterboxRuntimeService.PythonPath, [helper, request], ct, null, true, false).ConfigureAwait(false);
            // A zero exit code is not enough; the script must also have written its output file.
            if (code != 0 || !File.Exists(output)) throw new InvalidOperationException("Speaker-independent pronunciation comparison failed. See Diagnostics for the Python error.");
            var raw = await File.ReadAllTextAsync(output, ct).ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<PronunciationReferenceComparisonResult>(raw, FcJson.Options)
                ?? throw new InvalidOperationException("Pronunciation comparison returned an unreadable result.");
            // The identifying fields are set here, so saved rows always carry the trimmed term and
            // take id that were looked up, plus the reference's source section.
            result.Written = written;
            result.TakeId = takeId;
            result.ReferenceUrl = reference.Url;
            result.ReferenceStartSeconds = reference.StartSeconds;
            result.ReferenceDurationSeconds = reference.DurationSeconds;
            // strong_match needs both isolation flags, overall at least 88 and acoustic at least
            // 86; review needs overall at least 76 and acoustic at least 72 whatever the
            // isolation; anything else is reject. Example: overall 80, acoustic 90 and an
            // unisolated candidate give review.
            result.Verdict = result.ReferenceTargetIsolated && result.CandidateTargetIsolated && result.OverallSimilarityPercent >= 88 && result.AcousticSimilarityPercent >= 86
                ? "strong_match" : result.OverallSimilarityPercent >= 76 && result.AcousticSimilarityPercent >= 72 ? "review" : "reject";
            // Replaces any earlier result for the same term and take.
            lock (Gate) SaveComparisonUnlocked(result);
            log($"Pronunciation comparison '{written}' take {takeId}: acoustic {result.AcousticSimilarityPercent:0}% • stress {result.StressSimilarityPercent:0}% • pause {result.PauseSimilarityPercent:0}% • overall {result.OverallSimilarityPercent:0}% → {result.Verdict}.");
            return result;
        }
        finally
        {
            // The temporary request and output files are deleted even when the script fails.
            TryDelete(request);
            TryDelete(output);
        }
    }

    /// <summary>
    /// Any read or parse error yields an empty list. Saves read through LoadForUpdateUnlocked,
    /// which throws on such errors instead.
    /// </summary>
    private static List<PronunciationReferenceRecord> LoadUnlocked()
    {
        try
        {
            return LoadForUpdateUnlocked();
        }
        catch { return new(); }
    }

    private static List<PronunciationReferenceRecord> LoadForUpdateUnlocked()
    {
        // A missing manifest or a JSON null counts as empty; read and parse exceptions reach the
        // caller.
        if (!File.Exists(ManifestPath)) return new();
        return JsonSerializer.Deserialize<List<PronunciationReferenceRecord>>(File.ReadAllText(ManifestPath), FcJson.Options) ?? new();
    }

    private static void SaveUnlocked(List<PronunciationReferenceRecord> rows)
    {
        Directory.CreateDirectory(StorageDirectory);
        // Writing to a .tmp file and then moving it over the manifest means an interrupted write
        // leaves the previous manifest intact. Rows are saved sorted by term, as UTF-8 without a
        // BOM.
        var tmp = ManifestPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(rows.OrderBy(x => x.Written, StringComparer.OrdinalIgnoreCase), FcJson.Options), new UTF8Encoding(false));
        File.Move(tmp, ManifestPath, overwrite: true);
    }

    private static List<PronunciationReferenceComparisonResult> LoadComparisonsUnlocked()
    {
        // A corrupt comparisons file reads as empty, so the next save replaces it with only the
        // new result.
        try
        {
            if (!File.Exists(ComparisonManifestPath)) return new();
            return JsonSerializer.Deserialize<List<PronunciationReferenceComparisonResult>>(File.ReadAllText(ComparisonManifestPath), FcJson.Options) ?? new();
        }
        catch { return new(); }
    }

    private static void SaveComparisonUnlocked(PronunciationReferenceComparisonResult result)
    {
        Directory.CreateDirectory(StorageDirectory);
        var rows = LoadComparisonsUnlocked();
        // Earlier results for the same term and take, matched ignoring case, are removed, keeping
        // one row per pair.
        rows.RemoveAll(x => string.Equals(x.Written, result.Written, StringComparison.OrdinalIgnoreCase) && string.Equals(x.TakeId, result.TakeId, StringComparison.OrdinalIgnoreCase));
        rows.Add(result);
        // Past 500 rows, only the 500 highest overall scores are kept, so low scores are dropped
        // first, possibly including the one just added.
        if (rows.Count > 500) rows = rows.OrderByDescending(x => x.OverallSimilarityPercent).Take(500).ToList();
        var tmp = ComparisonManifestPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(rows, FcJson.Options), new UTF8Encoding(false));
        File.Move(tmp, ComparisonManifestPath, overwrite: true);
    }

    /// <summary>
    /// Best-effort delete: blank paths and missing files are skipped, and errors are ignored.
    /// </summary>
    private static void TryDelete(string path) { try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); } catch { } }

    private static void TryDeleteOwned(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            var candidate = Path.GetFullPath(path);
            // Only files whose full path lies inside the storage folder are deleted; the trailing
            // separator stops a sibling folder whose name merely begins with the same text from
            // matching the prefix.
            var root = Path.GetFullPath(StorageDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)) File.Delete(candidate);
        }
        catch { }
    }

    /// <summary>
    /// Returns the script path inside the managed runtime's root. The script loads both WAVs as
    /// mono, resamples them to the torchaudio MMS_FA rate and peak-normalizes them, runs on CUDA
    /// when available and otherwise on CPU, and loads that bundle's model, tokenizer and aligner.
    /// </summary>
    private static string EnsurePythonHelper()
    {
        // Scoring: frame posteriors are pooled to at most 96 steps, L2-normalized and compared by
        // DTW over cosine distance divided by n+m. Acoustic similarity is 100·exp(-6·distance), so
        // a distance of 0.05 gives about 74. Stress compares 32-bin RMS envelopes; pause compares
        // the silent fraction and the count of runs of three or more silent 10 ms windows;
        // duration compares the log length ratio. Overall weights these 80, 9, 6 and 5 percent.
        var path = Path.Combine(ChatterboxRuntimeService.RuntimeRoot, "weltetec_pronunciation_reference_compare.py");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Isolation: transcript words are normalized to lowercase ASCII. If the normalized target
        // equals one of them, the aligner runs and the first match's frames, padded by 35 ms, are
        // cut out; otherwise the low-energy-trimmed clip is used and isolated is false. For the
        // reference, the target is its own transcript, and with at least 12 frames and at most six
        // words, sub-windows of 28 to 100 percent of the frames are tried, keeping the best
        // confidence after a small length penalty.
        File.WriteAllText(path, """
import json, math, os, re, sys, unicodedata

with open(sys.argv[1], "r", encoding="utf-8") as f:
    req = json.load(f)
os.environ["TORCH_HOME"] = req["model_cache"]

import torch
import torch.nn.functional as F
import torchaudio
from torchaudio.pipelines import MMS_FA as bundle

WORD_RE = re.compile(r"[A-Za-z0-9]+(?:['’\-][A-Za-z0-9]+)*")

def normalize_word(value):
    value = unicodedata.normalize("NFKD", value or "").encode("ascii", "ignore").decode("ascii").lower()
    value = value.replace("’", "'").replace("-", "")
    value = re.sub(r"[^a-z0-9']", "", value)
    return value.strip("'")

def load_audio(path):
    wave, sr = torchaudio.load(path)
    if wave.dim() == 1:
        wave = wave.unsqueeze(0)
    if wave.size(0) > 1:
        wave = wave.mean(dim=0, keepdim=True)
    if sr != bundle.sample_rate:
        wave = torchaudio.functional.resample(wave, sr, bundle.sample_rate)
    peak = wave.abs().max().clamp_min(1e-6)
    return wave / peak

def trim_low_energy(wave):
    x = wave[0]
    win = max(32, int(bundle.sample_rate * 0.01))
    if x.numel() <= win:
        return wave
    frames = []
    for i in range(0, x.numel(), win):
        p = x[i:i+win]
        if p.numel():
            frames.append(torch.sqrt(torch.mean(p*p) + 1e-9))
    rms = torch.stack(frames)
    threshold = max(0.008, float(rms.max().item()) * 0.045)
    active = torch.nonzero(rms >= threshold).flatten()
    if active.numel() == 0:
        return wave
    start = max(0, int(active[0].item()) * win - int(bundle.sample_rate * 0.03))
    end = min(x.numel(), (int(active[-1].item()) + 1) * win + int(bundle.sample_rate * 0.03))
    return wave[:, start:end]

device = torch.device("cuda" if torch.cuda.is_available() else "cpu")
print("WELTETEC_PRON_COMPARE_DEVICE=" + str(device), flush=True)
model = bundle.get_model(with_star=False).to(device)
model.eval()
tokenizer = bundle.get_tokenizer()
aligner = bundle.get_aligner()

def emission_for(wave):
    with torch.inference_mode():
        emission, _ = model(wave.to(device))
    return emission[0].detach().cpu()

def weighted_score(spans):
    total = sum(max(1, int(s.end) - int(s.start)) for s in spans)
    if total <= 0:
        return 0.0
    return sum(float(s.score) * max(1, int(s.end) - int(s.start)) for s in spans) / total

def alignment_score(spans_by_word):
    rows = [s for spans in spans_by_word for s in spans]
    return weighted_score(rows) if rows else -1.0

def best_phrase_window(emission, normalized):
    # External reference clips often contain a little speech before/after the supplied phrase.
    # Search bounded CTC sub-windows and keep the phrase window with the highest token confidence
    # instead of forcing the phrase to consume the entire clip.
    n = int(emission.size(0))
    if n < 12 or len(normalized) > 6:
        spans = aligner(emission, tokenizer(normalized))
        return 0, n, spans
    best = None
    step = max(1, int(round(n * 0.04)))
    for fraction in (0.28, 0.36, 0.44, 0.52, 0.62, 0.74, 0.88, 1.0):
        length = max(8, min(n, int(round(n * fraction))))
        starts = [0] if length >= n else list(range(0, max(1, n - length + 1), step))
        if starts and starts[-1] != n - length:
            starts.append(n - length)
        for start in starts:
            end = min(n, start + length)
            try:
                spans = aligner(emission[start:end], tokenizer(normalized))
                if len(spans) != len(normalized) or any(not row for row in spans):
                    continue
                score = alignment_score(spans)
                # A very long window can hide unrelated surrounding speech. Token confidence is
                # primary; for near-equal confidence prefer the tighter phrase window.
                adjusted = score - (float(end - start) / max(1.0, float(n))) * 0.015
                if best is None or adjusted > best[0]:
                    best = (adjusted, start, end, spans)
            except Exception:
                continue
    if best is None:
        spans = aligner(emission, tokenizer(normalized))
        return 0, n, spans
    return best[1], best[2], best[3]

def isolate_target(wave, transcript, target, search_phrase_window=False):
    transcript = transcript or ""
    words = [m.group(0) for m in WORD_RE.finditer(transcript)]
    normalized = [normalize_word(w) for w in words]
    nt = normalize_word(target)
    indices = [i for i, w in enumerate(normalized) if w == nt]
    if not words or not indices or any(not w for w in normalized):
        return trim_low_energy(wave), False
    try:
        emission = emission_for(wave)
        if search_phrase_window:
            frame_offset, _, spans_by_word = best_phrase_window(emission, normalized)
        else:
            frame_offset = 0
            spans_by_word = aligner(emission, tokenizer(normalized))
        index = indices[0]
        spans = spans_by_word[index]
        if not spans:
            return trim_low_energy(wave), False
        seconds_per_frame = (wave.size(1) / float(emission.size(0))) / float(bundle.sample_rate)
        start_frame = frame_offset + int(spans[0].start)
        end_frame = frame_offset + int(spans[-1].end)
        start = max(0.0, start_frame * seconds_per_frame - 0.035)
        end = min(wave.size(1) / float(bundle.sample_rate), end_frame * seconds_per_frame + 0.035)
        i0 = max(0, int(round(start * bundle.sample_rate)))
        i1 = min(wave.size(1), int(round(end * bundle.sample_rate)))
        if i1 <= i0 + 64:
            return trim_low_energy(wave), False
        return trim_low_energy(wave[:, i0:i1]), True
    except Exception:
        return trim_low_energy(wave), False

def acoustic_sequence(wave):
    e = emission_for(wave)
    p = torch.softmax(e, dim=-1)
    if p.size(0) > 96:
        p = F.adaptive_avg_pool1d(p.transpose(0,1).unsqueeze(0), 96).squeeze(0).transpose(0,1)
    return F.normalize(p, p=2, dim=-1)

def dtw_cosine(a, b):
    n, m = a.size(0), b.size(0)
    prev = [1e9] * (m + 1)
    prev[0] = 0.0
    for i in range(1, n + 1):
        cur = [1e9] * (m + 1)
        av = a[i-1]
        for j in range(1, m + 1):
            d = 1.0 - float(torch.dot(av, b[j-1]).item())
            cur[j] = d + min(cur[j-1], prev[j], prev[j-1])
        prev = cur
    return prev[m] / float(max(1, n + m))

def energy_profile(wave, bins=32):
    x = trim_low_energy(wave)[0]
    vals = []
    for i in range(bins):
        i0 = int(round(i * x.numel() / bins))
        i1 = int(round((i + 1) * x.numel() / bins))
        part = x[i0:i1]
        vals.append(float(torch.sqrt(torch.mean(part*part) + 1e-9).item()) if part.numel() else 0.0)
    t = torch.tensor(vals)
    if float(t.max().item()) <= 1e-8:
        return torch.zeros_like(t)
    return t / t.max()

def pause_stats(wave):
    x = trim_low_energy(wave)[0]
    win = max(32, int(bundle.sample_rate * 0.01))
    rms = []
    for i in range(0, x.numel(), win):
        p = x[i:i+win]
        if p.numel():
            rms.append(float(torch.sqrt(torch.mean(p*p) + 1e-9).item()))
    if not rms:
        return 1.0, 0
    peak = max(rms)
    threshold = max(0.008, peak * 0.045)
    silent = [v < threshold for v in rms]
    total = sum(silent) / len(silent)
    runs = 0
    i = 0
    while i < len(silent):
        if not silent[i]:
            i += 1
            continue
        j = i
        while j < len(silent) and silent[j]:
            j += 1
        if j - i >= 3:
            runs += 1
        i = j
    return total, runs

ref_full = load_audio(req["reference_audio"])
cand_full = load_audio(req["candidate_audio"])
# The external clip is deliberately short and known to contain the requested term. Search the
# clip directly for the target word instead of requiring a perfect transcript of surrounding speech.
# This is especially important for interview/podcast sources where the supplied timestamp is a topic
# marker rather than an exact sentence boundary.
ref, ref_isolated = isolate_target(ref_full, req["target"], req["target"], search_phrase_window=True)
cand, cand_isolated = isolate_target(cand_full, req.get("candidate_transcript", ""), req["target"], search_phrase_window=False)

ref_seq = acoustic_sequence(ref)
cand_seq = acoustic_sequence(cand)
acoustic_distance = dtw_cosine(ref_seq, cand_seq)
acoustic_similarity = max(0.0, min(100.0, 100.0 * math.exp(-6.0 * acoustic_distance)))

re = energy_profile(ref)
ce = energy_profile(cand)
stress_distance = float(torch.mean(torch.abs(re - ce)).item())
stress_similarity = max(0.0, min(100.0, 100.0 * math.exp(-3.2 * stress_distance)))

ref_silence, ref_runs = pause_stats(ref)
cand_silence, cand_runs = pause_stats(cand)
pause_distance = abs(ref_silence - cand_silence) * 1.8 + abs(ref_runs - cand_runs) * 0.22
pause_similarity = max(0.0, min(100.0, 100.0 * math.exp(-2.2 * pause_distance)))

ref_duration = ref.size(1) / float(bundle.sample_rate)
cand_duration = cand.size(1) / float(bundle.sample_rate)
ratio = max(0.02, cand_duration) / max(0.02, ref_duration)
duration_similarity = max(0.0, min(100.0, 100.0 * math.exp(-1.8 * abs(math.log(ratio)))))

overall = acoustic_similarity * 0.80 + stress_similarity * 0.09 + pause_similarity * 0.06 + duration_similarity * 0.05

with open(req["output"], "w", encoding="utf-8") as f:
    json.dump({
        "reference_target_isolated": bool(ref_isolated),
        "candidate_target_isolated": bool(cand_isolated),
        "acoustic_similarity_percent": acoustic_similarity,
        "stress_similarity_percent": stress_similarity,
        "pause_similarity_percent": pause_similarity,
        "duration_similarity_percent": duration_similarity,
        "overall_similarity_percent": overall,
        "reference_target_duration_seconds": ref_duration,
        "candidate_target_duration_seconds": cand_duration,
        "acoustic_distance": acoustic_distance
    }, f)
print("WELTETEC_PRON_COMPARE_OVERALL=" + format(overall, ".1f"), flush=True)
""", new UTF8Encoding(false));
        return path;
    }
}
