/*
 * Exposes narration-related tools over MCP: opening a rendered clip around a timeline time,
 * reading the narration script, reading and patching narration voice and pacing settings, browsing
 * the global pronunciation dictionary and its saved audio, and starting background jobs that
 * import or compare external pronunciation references. Every settings tool loads settings fresh
 * through NarrationProviderSettings.Load. The edit tool mutates that copy, saves it once at the
 * end, then answers through GetNarrationSettings so the reply reflects what was stored. Job-based
 * tools read the project file up front and hand a lambda to BridgeJobManager.Start, returning a
 * job snapshot instead of waiting for the result.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace WelleTro;

public static partial class VideoStudioMcpTools
{
    /// <summary>
    /// The result carries the rendered clip's path, so the caller can refer to the exact file that
    /// was opened.
    /// </summary>
    [McpServerTool(Name = "open_at_timeline_time", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = true, UseStructuredContent = true), Description("Creates a short rendered clip around a timeline time and immediately opens it in the user's default video player. This gives deterministic seek behaviour even when the shell player has no seek-URL contract.")]
    public static async Task<ProjectOpenResult> OpenAtTimelineTime([Description("Timeline time in seconds.")] double time, [Description("Seconds before the requested time.")] double before = 1.5, [Description("Total clip duration, max 30 seconds.")] double duration = 6)
    {
        var director = new EditorialDirectorService(McpBridgeRuntime.RequireWorkspace(), new ToolLocator(), McpBridgeRuntime.Log);
        // `before` is clamped to 0–10 seconds and the start is floored at zero. For example, time
        // 0.8 with before 1.5 gives max(0, -0.7) = 0, and time 30 with before 20 clamps to 10,
        // giving start 20.
        var start = Math.Max(0, time - Math.Clamp(before, 0, 10));
        // Duration is clamped to 0.5–30 seconds. The label uses up to three decimals, so time
        // 12.34567 yields "timeline_12.346". CancellationToken.None means the caller cannot abort
        // the render once it starts.
        var path = await director.ExtractPreviewClipAsync(start, Math.Clamp(duration, 0.5, 30), CancellationToken.None, $"timeline_{time:0.###}").ConfigureAwait(false);
        // Opening happens only after extraction returns a path, so a failed render throws before
        // anything is opened.
        EditorialDirectorService.OpenPath(path);
        return new ProjectOpenResult { Kind = "timeline-clip", Path = path, Message = $"Opened rendered QA clip around {time:0.###}s." };
    }

    [McpServerTool(Name = "get_narration_script", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Reads Narration Studio's canonical narration_script.md and parsed chapter list. Use this instead of asking the user to move or paste narration files.")]
    public static NarrationScriptResult GetNarrationScript()
    {
        // The load result supplies both the canonical file path and its text, and the chapter
        // parse runs on that same text.
        var load = NarrationScriptService.Load(McpBridgeRuntime.RequireWorkspace());
        var chapters = NarrationChapterService.Parse(load.Text);
        // ChapterCount and Chapters come from the same parsed list, so they always agree. Only
        // chapter titles are returned, not chapter bodies.
        return new NarrationScriptResult { File = load.CanonicalPath, Text = load.Text, ChapterCount = chapters.Count, Chapters = chapters.Select(x => x.Title).ToList() };
    }

    [McpServerTool(Name = "get_narration_settings", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Reads Narration Studio provider/voice/pacing settings for local Qwen or Chatterbox generation. Qwen exposes its reference transcript, clone mode, sampling controls and output guard; Chatterbox exposes expressiveness/CFG where supported. No provider secret is returned.")]
    public static NarrationSettingsResult GetNarrationSettings()
    {
        var settings = NarrationProviderSettings.Load();
        // Pacing values in the reply come from the profile derived from the settings, not from the
        // raw pause fields, so a named preset reports its effective pauses.
        var profile = NarrationPacingProfile.FromSettings(settings);
        // Model is picked by a case-insensitive provider check: "qwen" reports QwenModel and any
        // other provider reports ChatterboxModel. Language and ReferenceAudio always come from the
        // Chatterbox fields. A null pronunciation list reports zero.
        return new NarrationSettingsResult
        {
            Provider = settings.Provider, Model = string.Equals(settings.Provider, "qwen", StringComparison.OrdinalIgnoreCase) ? settings.QwenModel : settings.ChatterboxModel, Language = settings.ChatterboxLanguage, ReferenceAudio = settings.ChatterboxReferenceAudio,
            QwenReferenceTranscript = settings.QwenReferenceTranscript, QwenXVectorOnly = settings.QwenXVectorOnly, QwenTemperature = settings.QwenTemperature, QwenTopP = settings.QwenTopP, QwenTopK = settings.QwenTopK, QwenRepetitionPenalty = settings.QwenRepetitionPenalty, QwenMaxNewTokens = settings.QwenMaxNewTokens,
            Expressiveness = settings.ChatterboxExpressiveness, CfgWeight = settings.ChatterboxCfgWeight, NormalizeProjectNarration = settings.NormalizeProjectNarration, AutoFixCompletePreviewVolume = settings.AutoFixCompletePreviewVolume, KeepRegenerationTakes = settings.KeepRegenerationTakes,
            PacingPreset = profile.Preset, SentencePauseMs = profile.SentencePauseMs, ParagraphPauseMs = profile.ParagraphPauseMs, DramaticPauseMs = profile.DramaticPauseMs, HumanizePauses = profile.HumanizePauses, PronunciationCount = settings.Pronunciations?.Count ?? 0,
        };
    }

    [McpServerTool(Name = "edit_narration_settings", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Patches Narration Studio provider/voice/pacing settings. Supported JSON fields include provider (qwen|chatterbox), model, language, reference_audio, qwen_reference_transcript, qwen_x_vector_only, qwen_temperature, qwen_top_p, qwen_top_k, qwen_repetition_penalty, qwen_max_new_tokens, expressiveness, cfg_weight, normalize_project_narration, auto_fix_complete_preview_volume, keep_regeneration_takes, pacing_preset (natural|smooth|tight|relaxed|custom), sentence_pause_ms, paragraph_pause_ms, dramatic_pause_ms, humanize_pauses, pronunciations:[{written,speak_as,speech_rate}]. Existing GLOBAL Natural Guide / Exact Audio is preserved only when speak_as and speech_rate remain unchanged. To create a Natural Guide through MCP, audition a short isolated take and call set_pronunciation_guide_from_take.")]
    public static NarrationSettingsResult EditNarrationSettings([Description("Partial narration settings JSON.")] string patch_json)
    {
        // The patch is applied on top of the stored settings, so any key absent from patch_json
        // leaves its current value untouched.
        var settings = NarrationProviderSettings.Load();
        // Malformed JSON throws here, before any field is touched.
        using var document = JsonDocument.Parse(patch_json);
        // An array or scalar root is rejected. Only an object's named properties are read below.
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("patch_json must be a JSON object.");
        var root = document.RootElement;
        // Only a string value is considered, and it is trimmed and lowercased, so " Qwen " is
        // accepted. Provider is set before model, so a model in the same patch is validated
        // against the new provider.
        if (root.TryGetProperty("provider", out var provider) && provider.ValueKind == JsonValueKind.String) { var next = (provider.GetString() ?? "chatterbox").Trim().ToLowerInvariant(); if (next is not ("qwen" or "chatterbox")) throw new InvalidOperationException("provider must be qwen or chatterbox."); settings.Provider = next; }
        // Validation uses the possibly just-updated provider. For example,
        // {"provider":"qwen","model":"turbo"} throws, while {"model":"nano"} on a non-qwen
        // provider stores "nano" in ChatterboxModel.
        if (root.TryGetProperty("model", out var model) && model.ValueKind == JsonValueKind.String) { var next = (model.GetString() ?? "").Trim().ToLowerInvariant(); if (string.Equals(settings.Provider, "qwen", StringComparison.OrdinalIgnoreCase)) { if (next != "qwen3-tts-0.6b-base") throw new InvalidOperationException("For provider=qwen, model must be qwen3-tts-0.6b-base."); settings.QwenModel = next; } else { if (next is not ("turbo" or "original" or "nano" or "multilingual_v3")) throw new InvalidOperationException("For provider=chatterbox, model must be turbo, original, nano or multilingual_v3."); settings.ChatterboxModel = next; } }
        // Language is only trimmed and lowercased. No list of allowed values is checked.
        if (root.TryGetProperty("language", out var language) && language.ValueKind == JsonValueKind.String) settings.ChatterboxLanguage = (language.GetString() ?? "en").Trim().ToLowerInvariant();
        // JSON null clears the reference path. A string is stored without trimming. Any other
        // value kind makes GetString throw.
        if (root.TryGetProperty("reference_audio", out var reference)) settings.ChatterboxReferenceAudio = reference.ValueKind == JsonValueKind.Null ? null : reference.GetString();
        // Unlike reference_audio, null here becomes an empty string rather than null.
        if (root.TryGetProperty("qwen_reference_transcript", out var qwenTranscript)) settings.QwenReferenceTranscript = qwenTranscript.ValueKind == JsonValueKind.Null ? "" : (qwenTranscript.GetString() ?? "").Trim();
        // Only real JSON booleans are applied. A string such as "true" fails the kind check and is
        // ignored.
        if (root.TryGetProperty("qwen_x_vector_only", out var qwenXVectorOnly) && qwenXVectorOnly.ValueKind is JsonValueKind.True or JsonValueKind.False) settings.QwenXVectorOnly = qwenXVectorOnly.GetBoolean();
        // Numbers are clamped rather than rejected: 5 becomes 2 and 0 becomes 0.05. TryGetDouble
        // throws for a non-number value kind, so a quoted "0.7" aborts the patch.
        if (root.TryGetProperty("qwen_temperature", out var qwenTemperature) && qwenTemperature.TryGetDouble(out var temperature)) settings.QwenTemperature = Math.Clamp(temperature, 0.05, 2);
        if (root.TryGetProperty("qwen_top_p", out var qwenTopP) && qwenTopP.TryGetDouble(out var topP)) settings.QwenTopP = Math.Clamp(topP, 0.05, 1);
        // TryGetInt32 returns false for fractional or out-of-range numbers, so 1.5 is skipped
        // instead of rounded. 500 is clamped to 200.
        if (root.TryGetProperty("qwen_top_k", out var qwenTopK) && qwenTopK.TryGetInt32(out var topK)) settings.QwenTopK = Math.Clamp(topK, 1, 200);
        if (root.TryGetProperty("qwen_repetition_penalty", out var qwenRepetition) && qwenRepetition.TryGetDouble(out var repetition)) settings.QwenRepetitionPenalty = Math.Clamp(repetition, 1, 2);
        // Example: 1000 is stored as 512, and 10 as 64.
        if (root.TryGetProperty("qwen_max_new_tokens", out var qwenMaxTokens) && qwenMaxTokens.TryGetInt32(out var maxTokens)) settings.QwenMaxNewTokens = Math.Clamp(maxTokens, 64, 512);
        if (root.TryGetProperty("expressiveness", out var expressiveness) && expressiveness.TryGetDouble(out var expression)) settings.ChatterboxExpressiveness = Math.Clamp(expression, 0, 2);
        // CFG weight is kept within 0–1, while expressiveness above allows up to 2.
        if (root.TryGetProperty("cfg_weight", out var cfg) && cfg.TryGetDouble(out var cfgValue)) settings.ChatterboxCfgWeight = Math.Clamp(cfgValue, 0, 1);
        if (root.TryGetProperty("normalize_project_narration", out var normalize) && normalize.ValueKind is JsonValueKind.True or JsonValueKind.False) settings.NormalizeProjectNarration = normalize.GetBoolean();
        if (root.TryGetProperty("auto_fix_complete_preview_volume", out var autoPreviewFix) && autoPreviewFix.ValueKind is JsonValueKind.True or JsonValueKind.False) settings.AutoFixCompletePreviewVolume = autoPreviewFix.GetBoolean();
        if (root.TryGetProperty("keep_regeneration_takes", out var keepTakes) && keepTakes.ValueKind is JsonValueKind.True or JsonValueKind.False) settings.KeepRegenerationTakes = keepTakes.GetBoolean();
        // Changing humanize_pauses alone does not switch the preset. Only the explicit pause
        // values below do.
        if (root.TryGetProperty("humanize_pauses", out var humanize) && humanize.ValueKind is JsonValueKind.True or JsonValueKind.False) settings.NarrationHumanizePauses = humanize.GetBoolean();
        // Records whether any explicit pause value arrived, so the preset can be forced to custom
        // when none is named.
        var customPauseChanged = false;
        // Each pause has its own ceiling: 2000, 3000 and 5000 ms for sentence, paragraph and
        // dramatic pauses.
        if (root.TryGetProperty("sentence_pause_ms", out var sentencePause) && sentencePause.TryGetInt32(out var sentenceValue)) { settings.NarrationSentencePauseMs = Math.Clamp(sentenceValue, 0, 2000); customPauseChanged = true; }
        if (root.TryGetProperty("paragraph_pause_ms", out var paragraphPause) && paragraphPause.TryGetInt32(out var paragraphValue)) { settings.NarrationParagraphPauseMs = Math.Clamp(paragraphValue, 0, 3000); customPauseChanged = true; }
        if (root.TryGetProperty("dramatic_pause_ms", out var dramaticPause) && dramaticPause.TryGetInt32(out var dramaticValue)) { settings.NarrationDramaticPauseMs = Math.Clamp(dramaticValue, 0, 5000); customPauseChanged = true; }
        // An explicit string preset wins even when pause values were also sent:
        // {"sentence_pause_ms":400,"pacing_preset":"tight"} stores 400 but keeps "tight". With no
        // string preset, any pause key sets "custom". That includes a preset given as null.
        if (root.TryGetProperty("pacing_preset", out var preset) && preset.ValueKind == JsonValueKind.String) { var next = (preset.GetString() ?? "natural").Trim().ToLowerInvariant(); if (next is not ("natural" or "smooth" or "tight" or "relaxed" or "custom")) throw new InvalidOperationException("pacing_preset must be natural, smooth, tight, relaxed or custom."); settings.NarrationPacingPreset = next; }
        else if (customPauseChanged) settings.NarrationPacingPreset = "custom";
        // Only an array replaces the list. An empty array clears every entry, while an absent key
        // or a non-array value leaves the list as is.
        if (root.TryGetProperty("pronunciations", out var pronunciations) && pronunciations.ValueKind == JsonValueKind.Array)
        {
            // Cloning before the list is replaced keeps the old entries intact, both for matching
            // below and for the lock cleanup comparison afterward.
            var previousPronunciations = settings.Pronunciations.Select(x => x.Clone()).ToList();
            var parsed = new List<NarrationPronunciationEntry>();
            foreach (var item in pronunciations.EnumerateArray())
            {
                // Entries with a missing or blank written or speak_as are dropped silently, not
                // reported.
                var written = item.TryGetProperty("written", out var w) ? w.GetString() ?? "" : "";
                var speakAs = item.TryGetProperty("speak_as", out var s) ? s.GetString() ?? "" : "";
                if (string.IsNullOrWhiteSpace(written) || string.IsNullOrWhiteSpace(speakAs)) continue;
                written = written.Trim();
                speakAs = speakAs.Trim();
                // Matching uses trimmed written text, case-insensitively, against the first old
                // entry. Two patch entries differing only in case both match that same old entry.
                var previous = previousPronunciations.FirstOrDefault(p => string.Equals(p.Written, written, StringComparison.OrdinalIgnoreCase));
                // An explicit rate is clamped to 0.75–1.5. Otherwise the old rate is reused, or
                // 1.0 for a new term. Reusing 1.2 when no rate is sent keeps the entry eligible
                // for take preservation below.
                var nextRate = item.TryGetProperty("speech_rate", out var rate) && rate.TryGetDouble(out var rateValue)
                    ? Math.Clamp(rateValue, 0.75, 1.5)
                    : Math.Clamp(previous?.SpeechRate ?? 1.0, 0.75, 1.5);
                var next = new NarrationPronunciationEntry { Written = written, SpeakAs = speakAs, SpeechRate = nextRate };
                // ProblemPart and StressHint cannot be set through this patch. They are only
                // carried over from the matched old entry.
                if (previous is not null) { next.ProblemPart = previous.ProblemPart; next.StressHint = previous.StressHint; }
                // Preserve takes only when the actual inserted text is unchanged.
                // Any text/rate edit invalidates the old guide/lock.
                if (previous is not null && string.Equals(previous.SpeakAs, next.SpeakAs, StringComparison.Ordinal) && Math.Abs(previous.SpeechRate - next.SpeechRate) <= 0.0005)
                {
                    // Reached only when speak_as matches exactly, case included, and the rates
                    // differ by at most 0.0005: 1.0 against 1.0004 keeps the takes, while 1.0
                    // against 1.01 drops them. A valid lock takes priority, so at most one of lock
                    // or guide carries forward.
                    if (NarrationPronunciationTakeService.HasValidLock(previous)) { next.LockedTakeId = previous.LockedTakeId; next.LockedAudioPath = previous.LockedAudioPath; }
                    else if (NarrationPronunciationTakeService.HasValidGuide(previous)) { next.GuideTakeId = previous.GuideTakeId; next.GuideAudioPath = previous.GuideAudioPath; }
                }
                // Output order follows the patch array. Skipped items leave no entry.
                parsed.Add(next);
            }
            // Cleanup runs before the new list is stored and receives both the snapshot and the
            // parsed entries.
            NarrationPronunciationTakeService.CleanupRemovedLocks(previousPronunciations, parsed);
            settings.Pronunciations = parsed;
        }
        // This is the only persistence point, so an exception anywhere above means Save is never
        // called for that patch.
        settings.Save();
        McpBridgeRuntime.Log("ChatGPT updated Narration Studio voice/style/pacing settings.");
        // Rereading after the save returns the stored, clamped values and the derived pacing
        // profile, not an echo of the patch.
        return GetNarrationSettings();
    }

    [McpServerTool(Name = "get_pronunciation_dictionary", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Returns the persistent GLOBAL Narration Studio pronunciation dictionary. Natural Guide and Exact Audio entries survive across projects, so ChatGPT should check this before asking the user to reteach a game/name pronunciation.")]
    public static PronunciationDictionaryResult GetPronunciationDictionary()
    {
        // Entries with blank written text are excluded and the rest are sorted case-insensitively.
        // Mode follows the same priority as the edit tool: a valid lock gives exact_audio,
        // otherwise a valid guide gives natural_guide, otherwise text_only.
        var entries = NarrationProviderSettings.Load().Pronunciations
            .Where(x => !string.IsNullOrWhiteSpace(x.Written))
            .OrderBy(x => x.Written, StringComparer.OrdinalIgnoreCase)
            .Select(x => { var exact = NarrationPronunciationTakeService.HasValidLock(x); var guide = !exact && NarrationPronunciationTakeService.HasValidGuide(x); return new PronunciationDictionaryEntryResult { Written = x.Written, SpeakAs = x.SpeakAs, ProblemPart = x.ProblemPart, StressHint = x.StressHint, SpeechRate = x.SpeechRate, Mode = exact ? "exact_audio" : guide ? "natural_guide" : "text_only", HasSavedAudio = exact || guide, Scope = "global" }; })
            .ToList();
        // Each entry gets exactly one mode, so the three mode counts always sum to Count.
        return new PronunciationDictionaryResult { Count = entries.Count, NaturalGuideCount = entries.Count(x => x.Mode == "natural_guide"), ExactAudioCount = entries.Count(x => x.Mode == "exact_audio"), TextOnlyCount = entries.Count(x => x.Mode == "text_only"), Entries = entries };
    }

    [McpServerTool(Name = "get_pronunciation_guide_audio", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description("Returns the actual saved Natural Guide / Exact Audio WAV for a GLOBAL pronunciation rule, so ChatGPT or the user can listen to what has already been taught before regenerating anything.")]
    public static AudioContentBlock GetPronunciationGuideAudio([Description("Written term exactly as it appears in scripts, e.g. Legaia or FES.")] string written)
    {
        if (string.IsNullOrWhiteSpace(written)) throw new ArgumentException("written is required.");
        // Lookup uses the trimmed term, case-insensitively, and takes the first match. An unknown
        // term throws KeyNotFoundException instead of returning empty audio.
        var entry = NarrationProviderSettings.Load().Pronunciations.FirstOrDefault(x => string.Equals(x.Written, written.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException($"No pronunciation rule exists for '{written}'.");
        // Same priority as the dictionary: locked audio is served before guide audio.
        var path = NarrationPronunciationTakeService.HasValidLock(entry) ? entry.LockedAudioPath : NarrationPronunciationTakeService.HasValidGuide(entry) ? entry.GuideAudioPath : null;
        // Also throws when the validity checks pass but the file no longer exists on disk.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new InvalidOperationException($"Pronunciation rule '{entry.Written}' is text-only and has no saved audio guide.");
        var bytes = File.ReadAllBytes(path);
        // The limit is 8 × 1024 × 1024 = 8,388,608 bytes. The whole file is read before this size
        // check.
        if (bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException("Saved pronunciation guide is too large for MCP audio playback.");
        // The MIME type is fixed as WAV regardless of the file's actual content.
        return AudioContentBlock.FromBytes(bytes, "audio/wav");
    }


    [McpServerTool(Name = "get_pronunciation_reference", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Returns the saved GLOBAL external spoken-audio pronunciation reference for one term, including source URL/timestamp/language/transcript. This is evidence audio, separate from the Chatterbox Natural Guide.")]
    public static PronunciationReferenceRecord GetPronunciationReference([Description("Written term, e.g. Legaia.")] string written)
    {
        if (string.IsNullOrWhiteSpace(written)) throw new ArgumentException("written is required.");
        // The trimmed term is used both for lookup and in the error text. A null result becomes
        // KeyNotFoundException.
        return PronunciationReferenceService.Get(written.Trim()) ?? throw new KeyNotFoundException($"No saved pronunciation reference exists for '{written.Trim()}'.");
    }

    [McpServerTool(Name = "get_pronunciation_reference_audio", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description("Returns the ACTUAL saved external reference WAV for one pronunciation term. Use this to hear the source evidence itself before accepting any generated take.")]
    public static AudioContentBlock GetPronunciationReferenceAudio([Description("Written term, e.g. Legaia.")] string written)
    {
        // Reusing the lookup tool means blank or unknown terms raise the same exceptions here.
        var reference = GetPronunciationReference(written);
        // The stored record can outlive its audio file, so existence is checked before reading.
        if (!File.Exists(reference.AudioPath)) throw new FileNotFoundException("Saved pronunciation reference audio is missing.", reference.AudioPath);
        var bytes = File.ReadAllBytes(reference.AudioPath);
        if (bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException("Pronunciation reference audio is too large for MCP playback.");
        return AudioContentBlock.FromBytes(bytes, "audio/wav");
    }

    [McpServerTool(Name = "start_import_pronunciation_reference", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = true, UseStructuredContent = true), Description("Downloads/extracts a SHORT spoken reference from an external media URL and saves it globally as pronunciation evidence. Use English spoken game footage, official/interview audio, or a reliable English pronunciation/video source; do not use dictionary-only evidence when game/video audio exists. start_seconds/duration_seconds identify the bounded source range. reference_transcript is strongly recommended when the clip contains a phrase such as 'Legend of Legaia': the comparison tool will acoustically isolate the target word inside that phrase with MMS_FA.")]
    public static BridgeJobSnapshot StartImportPronunciationReference([Description("Written target term, e.g. Legaia.")] string written, [Description("External http/https media URL accepted by yt-dlp.")] string url, [Description("Source-local start time in seconds.")] double start_seconds, [Description("Short source range, 0.25-15 seconds.")] double duration_seconds = 3, [Description("Spoken reference language. MVP currently requires English ('en').")] string language = "en", [Description("Optional exact words spoken in the clipped range, e.g. 'Legend of Legaia'. Helps WELTETEC isolate only the target word.")] string reference_transcript = "")
    {
        // Reading the project file before starting the job makes a missing workspace fail
        // immediately, and the job body then works only from this captured path.
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        // Returns at once with a job snapshot. The JSON string the lambda produces is what the job
        // completes with.
        return BridgeJobManager.Start("import_pronunciation_reference", async ct =>
        {
            // The job's cancellation token flows into the import, so cancelling the job can stop
            // the download or extraction.
            var reference = await PronunciationReferenceService.ImportFromUrlAsync(written, url, start_seconds, duration_seconds, language, reference_transcript, new ToolLocator(), McpBridgeRuntime.Log, ct).ConfigureAwait(false);
            // Only KeyNotFoundException from staging is ignored, so the import still publishes and
            // succeeds. Any other staging exception fails the job after the reference was saved.
            // With start 12.5 and duration 3, the message reads "12.5-15.5s".
            try { ChatGptPronunciationResearchRequestService.StageReferenceReady(written, projectPath, $"Reference found: {url} @ {reference.StartSeconds:0.###}-{reference.StartSeconds + reference.DurationSeconds:0.###}s. Listen and approve it in Pronunciation Review before candidate generation."); } catch (KeyNotFoundException) { }
            McpActivityRelay.Publish($"[ChatGPT] Pronunciation reference ready for user audition: {reference.Written} • {reference.StartSeconds:0.###}-{reference.StartSeconds + reference.DurationSeconds:0.###}s.", "mcp.activity", projectPath);
            return JsonSerializer.Serialize(reference, FcJson.Options);
        });
    }

    [McpServerTool(Name = "start_compare_pronunciation_reference_to_take", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = true, UseStructuredContent = true), Description("Speaker-independent-ish acoustic A/B: compares a saved external pronunciation reference against one Narration Take using TorchAudio MMS_FA CTC acoustic posteriors + DTW, with secondary stress/pause/duration checks. If the reference transcript or take sentence contains the written target, WELTETEC first acoustically isolates that target word inside each phrase/sentence. This is the preferred gate before saving a Natural Guide from an ambiguous game/name pronunciation.")]
    public static BridgeJobSnapshot StartComparePronunciationReferenceToTake([Description("Written target term, e.g. Legaia.")] string written, [Description("Narration Take ID to compare.")] string take_id)
    {
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("compare_pronunciation_reference", async ct =>
        {
            // A fresh Workspace is built from the captured path inside the job, not from the
            // runtime's current workspace.
            var result = await PronunciationReferenceService.CompareTakeAsync(new Workspace(projectPath), written, take_id, McpBridgeRuntime.Log, ct).ConfigureAwait(false);
            // Percentages are formatted with no decimals, so 87.6 appears as "88".
            McpActivityRelay.Publish($"[ChatGPT] Pronunciation reference comparison: {result.Written} take {result.TakeId} • acoustic {result.AcousticSimilarityPercent:0}% • overall {result.OverallSimilarityPercent:0}% • {result.Verdict}.", "mcp.activity", projectPath);
            return JsonSerializer.Serialize(result, FcJson.Options);
        });
    }

    [McpServerTool(Name = "get_pending_pronunciation_research_requests", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Returns user-clicked Research + Auto Learn requests waiting for ChatGPT in the current WELTETEC project. Follow the request phase: queued -> find/import a reliable spoken reference; reference_ready -> STOP and wait for the user to Play/Approve Reference in Pronunciation Review; reference_approved -> generate a bounded candidate batch and acoustically compare it; set_pronunciation_guide_from_take then stages the passing guide candidate; guide_ready -> STOP and wait for the user to Play/Approve Guide. Never bypass either user audition/approval step.")]
    public static PronunciationResearchRequestListResult GetPendingPronunciationResearchRequests([Description("Include completed/failed/cancelled historical rows as well as pending ones.")] bool include_completed = false)
    {
        // Materializing once keeps Count and Requests in agreement. include_completed is passed
        // through to decide whether historical rows are listed.
        var requests = ChatGptPronunciationResearchRequestService.List(McpBridgeRuntime.RequireWorkspace().ProjectFile, include_completed).ToList();
        return new PronunciationResearchRequestListResult { Count = requests.Count, Requests = requests };
    }
}
