/*
 * Assembles numbered narration audio clips, each with an optional matching SRT, into one 48 kHz
 * stereo 24-bit WAV and, when any part has subtitles, one joined SRT. DetectParts scans the assets
 * folder for numbered audio files and pairs them with subtitles. EnsureBuiltAsync checks a
 * project's parts and hashes their order, paths, sizes and timestamps, rebuilding only when that
 * hash changes or an output is missing. BuildExplicitAsync always rebuilds from a caller-supplied
 * list. Both hand off to BuildAsync, which normalizes each part with FFmpeg, probes its duration
 * with FFprobe, concatenates the parts, joins the subtitles and then moves the results out of a
 * scratch folder.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>
/// Build a single final narration artifact from ordered Project Narration Parts,
/// rebuilding it only when the parts' content hash changes.
/// </summary>
public sealed class NarrationAssemblyService
{
    /// <summary>
    /// The comparison ignores case, so "01_intro.WAV" qualifies. Path.GetExtension returns the
    /// leading dot, which is why each entry includes one.
    /// </summary>
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".mp3", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".wma", ".webm", ".mka"
    };

    /// <summary>
    /// Matches one to three leading digits, optionally after whitespace, that end the stem or are
    /// followed by a space, underscore, dot or hyphen. For example "02_news" yields 2 and "7"
    /// yields 7. "1234_x" fails because every shorter digit run is followed by another digit.
    /// "v2_intro" fails because the match is anchored at the start.
    /// </summary>
    private static readonly Regex NumberedStem = new(
        "^\\s*(?<n>\\d{1,3})(?=$|[ _.-])",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;
    private readonly Action<string> _log;

    public NarrationAssemblyService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        // The runner shares the log callback, so FFmpeg output and this service's messages go to
        // the same sink.
        _runner = new ProcessRunner(log);
        _log = log;
    }

    /// <summary>
    /// Returns an empty list when the assets folder is missing. Otherwise each numbered,
    /// non-generated audio file becomes one part, ordered by its number, and its label is the file
    /// stem.
    /// </summary>
    public IReadOnlyList<FcNarrationPart> DetectParts()
    {
        if (!Directory.Exists(_workspace.AssetsDir)) return Array.Empty<FcNarrationPart>();
        // All SRT paths are listed once up front, so the fallback lookup for each audio file
        // searches memory instead of the disk.
        var allSrt = Directory.EnumerateFiles(_workspace.AssetsDir, "*.srt", SearchOption.AllDirectories).ToArray();
        var candidates = new List<(int Order, string Audio, string Stem)>();
        foreach (var path in Directory.EnumerateFiles(_workspace.AssetsDir, "*.*", SearchOption.AllDirectories))
        {
            if (!AudioExtensions.Contains(Path.GetExtension(path))) continue;
            string stem = Path.GetFileNameWithoutExtension(path);
            // Build outputs, mixes and background tracks are skipped even when they carry a
            // leading number. This keeps them from being fed back in as parts.
            if (IsGeneratedOrMix(stem)) continue;
            var match = NumberedStem.Match(stem);
            if (!match.Success || !int.TryParse(match.Groups["n"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) continue;
            candidates.Add((n, path, stem));
        }

        // Duplicate numbers are kept. Ties are broken by full path, ignoring case, so "02_a.wav"
        // comes before "02_b.wav".
        return candidates.OrderBy(x => x.Order).ThenBy(x => x.Audio, StringComparer.OrdinalIgnoreCase)
            .Select(x => new FcNarrationPart
            {
                Order = x.Order,
                Asset = Relative(x.Audio),
                SubtitleAsset = FindCompanionSrt(x.Audio, x.Stem, allSrt) is string srt ? Relative(srt) : null,
                Label = x.Stem
            })
            .ToList();
    }

    /// <summary>
    /// Build the final narration artifact from the project's narration parts when it is stale,
    /// and point the project's narration and subtitle fields at the .wav/.srt results.
    /// </summary>
    public async Task<NarrationAssemblyResult?> EnsureBuiltAsync(FcProject project, bool saveProject, CancellationToken ct)
    {
        // A project that has turned off auto-build is left alone, and no artifact is produced.
        if (!project.AutoBuildNarration) return null;
        // Detection runs only when the project has neither parts nor a narration file, so an
        // explicitly set narration is never replaced by detected parts.
        if (project.NarrationParts.Count == 0 && string.IsNullOrWhiteSpace(project.Narration))
        {
            var detected = DetectParts();
            if (detected.Count > 0)
            {
                project.NarrationParts = detected.ToList();
                _log($"Narration: automatically detected {detected.Count} numbered audio part(s) in Assets.");
            }
        }

        if (project.NarrationParts.Count == 0)
            return null;

        // A part is broken when it has no audio path, its audio file is missing, or it declares a
        // subtitle file that is missing.
        var brokenParts = project.NarrationParts.Where(part =>
            string.IsNullOrWhiteSpace(part.Asset) || !File.Exists(_workspace.Resolve(part.Asset)) ||
            (!string.IsNullOrWhiteSpace(part.SubtitleAsset) && !File.Exists(_workspace.Resolve(part.SubtitleAsset)))).ToList();
        // If broken parts exist but the finished narration (and its subtitles, when declared) is
        // still on disk, the parts are dropped and auto-build is disabled. Otherwise the broken
        // parts reach the loop below, which throws.
        if (brokenParts.Count > 0 && !string.IsNullOrWhiteSpace(project.Narration))
        {
            string existingAudio = _workspace.Resolve(project.Narration);
            bool finishedSubtitlesAvailable = string.IsNullOrWhiteSpace(project.Subtitles) || File.Exists(_workspace.Resolve(project.Subtitles));
            if (File.Exists(existingAudio) && finishedSubtitlesAvailable)
            {
                _log($"WARNING: Ignoring {brokenParts.Count} stale narration_parts entr{(brokenParts.Count == 1 ? "y" : "ies")} because the finished project narration is available. Use Detect WAV + SRT Parts or regenerate narration to re-enable chapter assembly.");
                project.NarrationParts.Clear();
                project.AutoBuildNarration = false;
                if (saveProject)
                {
                    FcJson.Save(_workspace.ProjectFile, project);
                    McpBridgeRuntime.SetCurrentProject(_workspace.ProjectFile);
                }
                return null;
            }
        }

        if (_tools.FfmpegPath is null || _tools.FfprobePath is null)
            throw new InvalidOperationException("FFmpeg/FFprobe are required to build narration parts. Click Setup / Update Tools.");

        // Parts are sorted by Order, with the original list position as the tiebreak, so parts
        // sharing an Order keep their saved sequence.
        var parts = project.NarrationParts.Select((part, index) => new { part, index })
            .OrderBy(x => x.part.Order).ThenBy(x => x.index).Select(x => x.part).ToList();
        var resolved = new List<(FcNarrationPart Part, string Audio, string? Subtitle)>();
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part.Asset))
                throw new InvalidOperationException("A narration part has no audio asset path.");
            string audioPath = _workspace.Resolve(part.Asset);
            if (!File.Exists(audioPath))
                throw new FileNotFoundException("Narration part audio was not found: " + part.Asset, audioPath);
            string? subtitlePath = null;
            if (!string.IsNullOrWhiteSpace(part.SubtitleAsset))
            {
                subtitlePath = _workspace.Resolve(part.SubtitleAsset);
                if (!File.Exists(subtitlePath))
                    throw new FileNotFoundException("Narration part SRT was not found: " + part.SubtitleAsset, subtitlePath);
            }
            resolved.Add((part, audioPath, subtitlePath));
        }

        // The output names are fixed. IsGeneratedOrMix excludes these same stems from detection.
        string outputAudio = Path.Combine(_workspace.AssetsDir, "final_narration.wav");
        string outputSrt = Path.Combine(_workspace.AssetsDir, "final_narration.srt");
        string hashPath = Path.Combine(_workspace.InternalDir, "narration_assembly.hash");
        Directory.CreateDirectory(Path.GetDirectoryName(hashPath)!);
        // A trailing separator is appended so the prefix test cannot match a sibling folder whose
        // name merely starts with the chapters folder name.
        string chapterRoot = NarrationScriptService.ChaptersFolder(_workspace).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // A seam gap is used only when there are at least two parts and every part lives under the
        // chapters folder. The gap is the paragraph pause from the saved pacing settings; in every
        // other case it is 0.
        int chapterSeamGapMs = resolved.Count > 1 && resolved.All(x => Path.GetFullPath(x.Audio).StartsWith(chapterRoot, StringComparison.OrdinalIgnoreCase))
            ? NarrationPacingProfile.FromSettings(NarrationProviderSettings.Load()).ParagraphPauseMs
            : 0;
        // The gap and the version tag are folded into the seed, so changing the pause or the tag
        // forces a rebuild even when no file has changed.
        string seed = BuildSeed(resolved) + "|chapter_gap_ms=" + chapterSeamGapMs.ToString(CultureInfo.InvariantCulture) + "|chapter_balance_v1";
        string hash = FcHash.Short(seed, 16);
        // With no hash file, the previous hash reads as empty, which does not equal the computed
        // hash.
        string previous = File.Exists(hashPath) ? File.ReadAllText(hashPath).Trim() : "";
        bool anySrt = resolved.Any(x => x.Subtitle is not null);
        // The build is stale when the WAV is missing, when subtitles are expected but the SRT is
        // missing, or when the inputs hash differs from the last successful build.
        bool stale = !File.Exists(outputAudio) ||
                     (anySrt && !File.Exists(outputSrt)) ||
                     !string.Equals(previous, hash, StringComparison.Ordinal);
        if (stale)
        {
            if (project.NarrationEdits.Count > 0)
                _log("WARNING: Base narration parts changed while narration edits exist. The edits are preserved, but review their alignment because their timestamps refer to the rebuilt base narration.");
            await BuildAsync(resolved, outputAudio, anySrt ? outputSrt : null, chapterSeamGapMs, ct);
            // When no part has subtitles now, an SRT left from an earlier build is removed. A
            // failed delete is ignored.
            if (!anySrt && File.Exists(outputSrt))
            {
                try { File.Delete(outputSrt); } catch { }
            }
            // The hash is written only after BuildAsync returns. A failed or cancelled build
            // therefore stays stale and is retried on the next call.
            File.WriteAllText(hashPath, hash);
        }
        else
        {
            _log("Narration parts are current; reusing " + Path.GetFileName(outputAudio) + ".");
        }

        string assetAudio = Relative(outputAudio);
        string? assetSubtitle = anySrt ? Relative(outputSrt) : null;
        // The paths are compared ignoring case, so a difference only in letter case does not by
        // itself trigger a save.
        bool changed = !string.Equals(project.Narration, assetAudio, StringComparison.OrdinalIgnoreCase) ||
                       !string.Equals(project.Subtitles, assetSubtitle, StringComparison.OrdinalIgnoreCase);
        project.Narration = assetAudio;
        project.Subtitles = assetSubtitle;
        // The project is saved when its narration paths changed or the artifact was rebuilt, and
        // only if the caller asked for a save.
        if (saveProject && (changed || stale))
        {
            FcJson.Save(_workspace.ProjectFile, project);
            McpBridgeRuntime.SetCurrentProject(_workspace.ProjectFile);
            _log("Narration assembly paths saved to " + Path.GetFileName(_workspace.ProjectFile) + ".");
        }
        return new NarrationAssemblyResult
        {
            AudioPath = outputAudio,
            SubtitlePath = anySrt ? outputSrt : null,
            PartCount = resolved.Count,
            SubtitlePartCount = resolved.Count(x => x.Subtitle is not null),
            Rebuilt = stale
        };
    }

    /// <summary>Deterministically build a canonical narration artifact from an external parts contract.</summary>
    public async Task<NarrationAssemblyResult> BuildExplicitAsync(IReadOnlyList<FcNarrationPart> parts,
        string outputAudio, string outputSrt, int interPartPauseMs, CancellationToken ct)
    {
        // Unlike EnsureBuiltAsync, this method keeps no hash and always rebuilds to the caller's
        // paths. A negative pause is clamped to 0 below.
        if (parts.Count == 0) throw new InvalidOperationException("No narration parts were supplied.");
        if (_tools.FfmpegPath is null || _tools.FfprobePath is null)
            throw new InvalidOperationException("FFmpeg/FFprobe are required to build narration parts. Click Setup / Update Tools.");

        var ordered = parts.Select((part, index) => new { part, index })
            .OrderBy(x => x.part.Order).ThenBy(x => x.index).Select(x => x.part).ToList();
        var resolved = new List<(FcNarrationPart Part, string Audio, string? Subtitle)>();
        foreach (var part in ordered)
        {
            if (string.IsNullOrWhiteSpace(part.Asset)) throw new InvalidOperationException("A narration part has no audio asset path.");
            string audio = _workspace.Resolve(part.Asset);
            if (!File.Exists(audio)) throw new FileNotFoundException("Narration part audio was not found: " + part.Asset, audio);
            string? subtitle = null;
            if (!string.IsNullOrWhiteSpace(part.SubtitleAsset))
            {
                subtitle = _workspace.Resolve(part.SubtitleAsset);
                if (!File.Exists(subtitle)) throw new FileNotFoundException("Narration part SRT was not found: " + part.SubtitleAsset, subtitle);
            }
            resolved.Add((part, audio, subtitle));
        }
        bool anySrt = resolved.Any(x => x.Subtitle is not null);
        await BuildAsync(resolved, outputAudio, anySrt ? outputSrt : null, Math.Max(0, interPartPauseMs), ct);
        return new NarrationAssemblyResult
        {
            AudioPath = outputAudio,
            SubtitlePath = anySrt ? outputSrt : null,
            PartCount = resolved.Count,
            SubtitlePartCount = resolved.Count(x => x.Subtitle is not null),
            Rebuilt = true
        };
    }

    /// <summary>
    /// Throws when detection finds nothing. The project is saved with the adopted parts before
    /// building, so they persist even if the build then fails. The throw on null covers
    /// EnsureBuiltAsync declining to build, for example when files vanish between detection and the
    /// build.
    /// </summary>
    public async Task<NarrationAssemblyResult> AdoptDetectedPartsAndBuildAsync(FcProject project, CancellationToken ct)
    {
        var detected = DetectParts();
        if (detected.Count == 0)
            throw new InvalidOperationException("No numbered narration audio parts were found under Assets. Use names such as 01_hook.wav, 02_news.wav, 03_outro.wav. Matching .srt files are detected automatically.");
        project.NarrationParts = detected.ToList();
        project.AutoBuildNarration = true;
        FcJson.Save(_workspace.ProjectFile, project);
        return await EnsureBuiltAsync(project, true, ct) ?? throw new InvalidOperationException("Narration parts could not be built.");
    }

    private async Task BuildAsync(IReadOnlyList<(FcNarrationPart Part, string Audio, string? Subtitle)> parts,
        string outputAudio, string? outputSrt, int interPartPauseMs, CancellationToken ct)
    {
        // The per-build token keeps the scratch files of separate builds in this shared folder
        // from sharing names.
        string work = Path.Combine(_workspace.InternalDir, "narration_assembly");
        Directory.CreateDirectory(work);
        string token = Guid.NewGuid().ToString("N");
        var normalized = new List<string>();
        var subtitleInputs = new List<SubtitleJoinInput>();
        string tempOutput = Path.Combine(work, "final_" + token + ".wav");
        string tempSrt = Path.Combine(work, "final_" + token + ".srt");
        try
        {
            // Normalize each part to 48 kHz stereo 24-bit PCM before concatenation.
            for (int i = 0; i < parts.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Normalized parts are named with the token and a 1-based, three-digit index, for
                // example token_001.wav, token_002.wav.
                string normalizedPath = Path.Combine(work, $"{token}_{i + 1:000}.wav");
                var args = new List<string> { "-y", "-i", parts[i].Audio, "-vn" };
                var filters = new List<string>();
                // Silence is appended after every part except the last, so the joined file does
                // not end with a pause. For example, 750 ms becomes "apad=pad_dur=0.75".
                if (interPartPauseMs > 0 && i + 1 < parts.Count)
                    filters.Add("apad=pad_dur=" + (interPartPauseMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture));
                if (filters.Count > 0) args.AddRange(new[] { "-af", string.Join(",", filters) });
                args.AddRange(new[] { "-ar", "48000", "-ac", "2", "-c:a", "pcm_s24le", normalizedPath });
                if (await _runner.RunAsync(_tools.FfmpegPath!, args, ct, null, true, true) != 0)
                    throw new InvalidOperationException("Could not normalize narration part " + Path.GetFileName(parts[i].Audio) + ".");
                normalized.Add(normalizedPath);
                // The duration is probed from the normalized file, so the value handed to the
                // subtitle join includes any padded silence.
                double duration = await ProbeDurationAsync(normalizedPath, ct);
                subtitleInputs.Add(new SubtitleJoinInput
                {
                    VideoPath = parts[i].Audio,
                    SubtitlePath = parts[i].Subtitle,
                    DurationSeconds = duration,
                    SegmentName = parts[i].Part.Label ?? Path.GetFileName(parts[i].Audio)
                });
                _log($"Narration part {i + 1}/{parts.Count}: {Path.GetFileName(parts[i].Audio)} ({duration:0.###}s){(parts[i].Subtitle is null ? " — no SRT" : " + SRT")}");
            }

            string list = Path.Combine(work, "concat_" + token + ".txt");
            // Backslashes become forward slashes, and each single quote is written as '\'' to
            // survive the concat list's quoting. The encoding is UTF-8 without a byte order mark,
            // so the first line is not prefixed with extra bytes.
            File.WriteAllLines(list, normalized.Select(x =>
            {
                string p = x.Replace('\\', '/');
                return "file '" + p.Replace("'", "'\\''") + "'";
            }), new UTF8Encoding(false));
            // "-safe 0" lets the concat list hold absolute paths. Output is re-encoded to the same
            // PCM format as the normalized parts.
            if (await _runner.RunAsync(_tools.FfmpegPath!, new[] { "-y", "-f", "concat", "-safe", "0", "-i", list, "-ar", "48000", "-ac", "2", "-c:a", "pcm_s24le", tempOutput }, ct, null, true, true) != 0)
                throw new InvalidOperationException("Could not concatenate narration parts.");
            if (outputSrt != null)
                new SubtitleJoinService(_log).JoinToSrt(subtitleInputs, tempSrt);

            // Final files are moved into place only after both the WAV and the SRT exist in
            // scratch, so a failure earlier leaves the previous outputs untouched.
            Directory.CreateDirectory(Path.GetDirectoryName(outputAudio)!);
            File.Move(tempOutput, outputAudio, overwrite: true);
            if (outputSrt != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outputSrt)!);
                File.Move(tempSrt, outputSrt, overwrite: true);
            }
            else
            {
                try { if (File.Exists(outputSrt ?? "")) File.Delete(outputSrt!); } catch { }
            }
            if (interPartPauseMs > 0)
                _log($"Narration assembly: inserted {interPartPauseMs} ms between generated chapter parts for natural pacing.");
            _log($"✓ Base narration built from {parts.Count} part(s): {outputAudio}");
            if (outputSrt != null) _log($"✓ Base narration SRT built from {subtitleInputs.Count(x => !string.IsNullOrWhiteSpace(x.SubtitlePath))} matching part(s): {outputSrt}");
        }
        finally
        {
            // Cleanup runs on success, failure and cancellation alike. Every delete swallows its
            // own errors so one locked file does not stop the rest.
            foreach (string temp in normalized)
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }
            try { if (File.Exists(tempSrt)) File.Delete(tempSrt); } catch { }
            try
            {
                // The wildcard sweep also removes the concat list and any other file carrying this
                // build's token.
                foreach (string leftover in Directory.EnumerateFiles(work, "*" + token + "*"))
                    File.Delete(leftover);
            }
            catch { }
        }
    }

    /// <summary>
    /// FFprobe is asked to print only the container duration, with no key or section wrapper.
    /// Output that is not a number, or is zero or negative, throws.
    /// </summary>
    private async Task<double> ProbeDurationAsync(string file, CancellationToken ct)
    {
        string value = (await _runner.CaptureAsync(_tools.FfprobePath!, new[]
        {
            "-v", "error", "-show_entries", "format=duration", "-of", "default=nw=1:nk=1", file
        }, ct)).Trim();
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double duration) || duration <= 0)
            throw new InvalidDataException("Could not determine narration-part duration for " + Path.GetFileName(file) + ".");
        return duration;
    }

    /// <summary>
    /// Each part contributes one line made of its order, audio path, size and last-write ticks,
    /// plus the same for its subtitle file. When a ".fcperformance" file sits beside the audio, its
    /// trimmed text and write time are added too. Touching any of these files changes the seed and
    /// forces a rebuild.
    /// </summary>
    private string BuildSeed(IReadOnlyList<(FcNarrationPart Part, string Audio, string? Subtitle)> parts)
    {
        var b = new StringBuilder();
        foreach (var part in parts)
        {
            var a = new FileInfo(part.Audio);
            b.Append(part.Part.Order).Append('|').Append(part.Audio).Append('|').Append(a.Length).Append('|').Append(a.LastWriteTimeUtc.Ticks);
            if (part.Subtitle != null)
            {
                var s = new FileInfo(part.Subtitle);
                b.Append('|').Append(part.Subtitle).Append('|').Append(s.Length).Append('|').Append(s.LastWriteTimeUtc.Ticks);
            }
            string performance = part.Audio + ".fcperformance";
            if (File.Exists(performance))
            {
                var p = new FileInfo(performance);
                b.Append("|perf=")
                    .Append(File.ReadAllText(performance).Trim())
                    .Append('|')
                    .Append(p.LastWriteTimeUtc.Ticks);
            }
            b.AppendLine();
        }
        return b.ToString();
    }

    /// <summary>
    /// Paths stored in the project are relative to the workspace root and always use forward
    /// slashes.
    /// </summary>
    private string Relative(string fullPath) => Path.GetRelativePath(_workspace.Root, fullPath).Replace('\\', '/');

    /// <summary>
    /// Examples of excluded stems: "final_narration", "final_audio_mix", "03_background_bed" and
    /// "02_music_mix".
    /// </summary>
    private static bool IsGeneratedOrMix(string stem) =>
        stem.Equals("final_narration", StringComparison.OrdinalIgnoreCase) ||
        stem.Equals("final_audio_mix", StringComparison.OrdinalIgnoreCase) ||
        stem.Contains("background", StringComparison.OrdinalIgnoreCase) ||
        stem.EndsWith("_mix", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An SRT next to the audio with the same stem wins. Otherwise any SRT under Assets with the
    /// same stem is used, but only if exactly one exists; if several match, the part gets no
    /// subtitle.
    /// </summary>
    private static string? FindCompanionSrt(string audio, string stem, IReadOnlyList<string> allSrt)
    {
        string sibling = Path.ChangeExtension(audio, ".srt");
        if (File.Exists(sibling)) return sibling;
        var matches = allSrt.Where(x => string.Equals(Path.GetFileNameWithoutExtension(x), stem, StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
}

/// <summary>
/// Counts and paths reported to callers. Rebuilt is false only when EnsureBuiltAsync reused the
/// existing artifact.
/// </summary>
public sealed class NarrationAssemblyResult
{
    public string AudioPath { get; init; } = "";
    public string? SubtitlePath { get; init; }
    public int PartCount { get; init; }
    public int SubtitlePartCount { get; init; }
    public bool Rebuilt { get; init; }
}
