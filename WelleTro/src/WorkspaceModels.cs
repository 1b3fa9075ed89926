namespace WelleTro;

public sealed class NarrationTakeEntry
{
    [System.Text.Json.Serialization.JsonPropertyName("id")] public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    [System.Text.Json.Serialization.JsonPropertyName("created_utc")] public System.DateTime CreatedUtc { get; set; } = System.DateTime.UtcNow;
    [System.Text.Json.Serialization.JsonPropertyName("chapter_title")] public string ChapterTitle { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("chapter_order")] public int ChapterOrder { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("chunk_text")] public string ChunkText { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("selection_text")] public string SelectionText { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("provider_text")] public string ProviderText { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("audio_file")] public string AudioFile { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("subtitle_file")] public string SubtitleFile { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("approved")] public bool Approved { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("scope")] public string Scope { get; set; } = "chunk";
    [System.Text.Json.Serialization.JsonPropertyName("performance")] public string Performance { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("provider")] public string Provider { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("generation_model")] public string GenerationModel { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("delivery_direction")] public string DeliveryDirection { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("delivery_emphasis")] public string DeliveryEmphasis { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("target_text")] public string TargetText { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("delivery_intensity")] public int DeliveryIntensity { get; set; }

    /// <summary>
    /// This is a shallow copy. All members are strings, a DateTime, ints or a bool, so the copy
    /// shares no mutable state.
    /// </summary>
    public NarrationTakeEntry Clone() => (NarrationTakeEntry)MemberwiseClone();
}

public sealed class NarrationTakeManifest
{
    [System.Text.Json.Serialization.JsonPropertyName("version")] public int Version { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("takes")] public System.Collections.Generic.List<NarrationTakeEntry> Takes { get; set; } = new();
}

public static class NarrationTakeService
{
    public static string ManifestPath(Workspace ws)
        => System.IO.Path.Combine(NarrationScriptService.TakesFolder(ws), "takes.json");

    public static System.Collections.Generic.List<NarrationTakeEntry> Load(Workspace ws)
    {
        try
        {
            // Any read or parse error yields an empty list. Methods that save read through
            // LoadForUpdate, which throws instead, so a corrupt manifest is not overwritten.
            return LoadForUpdate(ws);
        }
        catch { return new(); }
    }

    private static System.Collections.Generic.List<NarrationTakeEntry> LoadForUpdate(Workspace ws)
    {
        var path = ManifestPath(ws);
        if (!System.IO.File.Exists(path)) return new();
        return System.Text.Json.JsonSerializer.Deserialize<NarrationTakeManifest>(System.IO.File.ReadAllText(path), FcJson.Options)?.Takes ?? new();
    }

    public static void Save(Workspace ws, System.Collections.Generic.IEnumerable<NarrationTakeEntry> takes)
    {
        var path = ManifestPath(ws);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Takes are saved newest first and the list order is rewritten on every save. Version is
        // always written as 1.
        var manifest = new NarrationTakeManifest { Takes = takes.OrderByDescending(x => x.CreatedUtc).ToList() };
        System.IO.File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(manifest, new System.Text.Json.JsonSerializerOptions(FcJson.Options) { WriteIndented = true }));
    }

    public static NarrationTakeEntry Add(Workspace ws, NarrationTakeEntry entry)
    {
        var takes = LoadForUpdate(ws);
        takes.Add(entry);
        Save(ws, takes);
        return entry;
    }

    public static void SetApproved(Workspace ws, string id, bool approved)
    {
        var takes = LoadForUpdate(ws);
        var target = takes.FirstOrDefault(x => string.Equals(x.Id, id, System.StringComparison.OrdinalIgnoreCase));
        if (target is null) return;
        if (approved)
        {
            // Approving a chapter take unapproves every other chapter take with the same title and
            // equivalent target text, including the target itself. The assignment after this block
            // sets the target's final state, so at most one stays approved.
            if (string.Equals(target.Scope, "chapter", System.StringComparison.OrdinalIgnoreCase))
            {
                foreach (var other in takes.Where(x => string.Equals(x.Scope, "chapter", System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.ChapterTitle, target.ChapterTitle, System.StringComparison.OrdinalIgnoreCase)
                    && EquivalentChunk(x.TargetText, target.TargetText)))
                    other.Approved = false;
            }
            else
            {
                // Sentence scope does the same for other non-chapter takes with the same title and
                // sentence identity.
                foreach (var other in takes.Where(x => SameReusableSentence(x, target)))
                    other.Approved = false;
            }
        }
        target.Approved = approved;
        Save(ws, takes);
    }

    public static bool IsReusableSingleSentenceTake(NarrationTakeEntry take)
    {
        // Chapter takes and takes without chunk text never count as single-sentence takes. An
        // oversized sentence split into several chunks is also excluded.
        if (take is null || string.Equals(take.Scope, "chapter", System.StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(take.ChunkText)) return false;
        return SplitProviderChunks(take.ChunkText).Count == 1;
    }

    // Current generation writes the full sentence range when a narrower
    // fragment selection is expanded. Identify exactly the same final target
    // reliably, without treating a different fragment inside the sentence as
    // the compare-equal same sentence.
    private static string ReusableSentenceIdentity(NarrationTakeEntry take)
        => string.IsNullOrWhiteSpace(take.TargetText) ? (string.IsNullOrWhiteSpace(take.SelectionText) ? take.ChunkText ?? "" : take.SelectionText) : take.TargetText;

    /// <summary>
    /// Both takes must be sentence scoped and have the same title, compared case-insensitively.
    /// </summary>
    private static bool SameReusableSentence(NarrationTakeEntry a, NarrationTakeEntry b)
        => !string.Equals(a.Scope, "chapter", System.StringComparison.OrdinalIgnoreCase) && !string.Equals(b.Scope, "chapter", System.StringComparison.OrdinalIgnoreCase)
           && string.Equals(a.ChapterTitle, b.ChapterTitle, System.StringComparison.OrdinalIgnoreCase)
           && EquivalentChunk(ReusableSentenceIdentity(a), ReusableSentenceIdentity(b));

    public static int CountOtherTakesForSameSentence(Workspace ws, string id)
    {
        var takes = Load(ws);
        var target = takes.FirstOrDefault(x => string.Equals(x.Id, id, System.StringComparison.OrdinalIgnoreCase));
        // Returns 0 for an unknown id or a take that is not a single sentence.
        if (target is null || !IsReusableSingleSentenceTake(target)) return 0;
        return takes.Count(x => !string.Equals(x.Id, target.Id, System.StringComparison.OrdinalIgnoreCase) && SameReusableSentence(x, target));
    }

    /// <summary>
    /// Approve a reusable one-sentence take and permanently remove all unapproved other takes for the same final sentence.
    /// Approved alternatives are intentionally kept as reusable history; only unapproved leftovers are discarded.
    /// </summary>
    public static int ApproveAndDeleteOtherUnapprovedForSameSentence(Workspace ws, string id)
    {
        var takes = LoadForUpdate(ws);
        var target = takes.FirstOrDefault(x => string.Equals(x.Id, id, System.StringComparison.OrdinalIgnoreCase))
            ?? throw new System.InvalidOperationException("The selected narration take no longer exists.");
        if (!IsReusableSingleSentenceTake(target)) throw new System.InvalidOperationException("This command is available only for reusable single-sentence takes.");

        // Victims are chosen before approvals change, so previously approved alternatives are kept.
        var victims = takes.Where(x => !x.Approved && !string.Equals(x.Id, target.Id, System.StringComparison.OrdinalIgnoreCase) && SameReusableSentence(x, target)).ToList();
        // The target matches itself here. It is cleared and then reapproved on the next line.
        foreach (var other in takes.Where(x => SameReusableSentence(x, target))) other.Approved = false;
        target.Approved = true;
        foreach (var victim in victims)
        {
            takes.Remove(victim);
            // The entry leaves the manifest even if deleting a file fails, because TryDelete
            // swallows every error.
            TryDelete(ResolveAudio(ws, victim));
            if (!string.IsNullOrWhiteSpace(victim.SubtitleFile)) TryDelete(ResolvePath(ws, victim.SubtitleFile));
        }
        // The manifest is saved only after the files are deleted. A crash in between leaves
        // entries whose audio is already gone; ApprovedForChapter filters those out by checking
        // that the file exists.
        Save(ws, takes);
        return victims.Count;
    }

    public static void Delete(Workspace ws, string id)
    {
        DeleteMany(ws, [id]);
    }

    public static int DeleteMany(Workspace ws, System.Collections.Generic.IEnumerable<string> ids)
    {
        // Ids are compared case-insensitively and duplicates collapse. Blank ids are ignored, so
        // an all-blank request never touches the file.
        var requested = new System.Collections.Generic.HashSet<string>(ids.Where(x => !string.IsNullOrWhiteSpace(x)), System.StringComparer.OrdinalIgnoreCase);
        if (requested.Count == 0) return 0;
        var takes = LoadForUpdate(ws);
        var victims = takes.Where(x => requested.Contains(x.Id)).ToList();
        if (victims.Count == 0) return 0;
        foreach (var take in victims)
        {
            takes.Remove(take);
            TryDelete(ResolveAudio(ws, take));
            if (!string.IsNullOrWhiteSpace(take.SubtitleFile)) TryDelete(ResolvePath(ws, take.SubtitleFile));
        }
        Save(ws, takes);
        return victims.Count;
    }

    public static int DeleteAllUnapproved(Workspace ws)
    {
        var takes = LoadForUpdate(ws);
        var victims = takes.Where(x => !x.Approved).ToList();
        if (victims.Count == 0) return 0;
        foreach (var take in victims)
        {
            takes.Remove(take);
            TryDelete(ResolveAudio(ws, take));
            if (!string.IsNullOrWhiteSpace(take.SubtitleFile)) TryDelete(ResolvePath(ws, take.SubtitleFile));
        }
        Save(ws, takes);
        return victims.Count;
    }

    public static string ResolveAudio(Workspace ws, NarrationTakeEntry take)
        => ResolvePath(ws, take.AudioFile);

    public static string ResolvePath(Workspace ws, string storedPath)
        => System.IO.Path.IsPathRooted(storedPath)
            ? storedPath
            : System.IO.Path.GetFullPath(System.IO.Path.Combine(NarrationScriptService.TakesFolder(ws), storedPath));

    public static string StorePath(Workspace ws, string path)
    {
        // The trailing separator stops a sibling folder such as "takes2" from matching the prefix
        // "takes".
        var root = System.IO.Path.GetFullPath(NarrationScriptService.TakesFolder(ws)).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        var full = System.IO.Path.GetFullPath(path);
        return full.StartsWith(root, System.StringComparison.OrdinalIgnoreCase)
            ? System.IO.Path.GetRelativePath(root.TrimEnd(System.IO.Path.DirectorySeparatorChar), full).Replace('\\', '/')
            : full;
    }

    /// <summary>
    /// Takes must be approved, have chunk text and a matching title, still map to the current text,
    /// and have audio on disk. Results come oldest first.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<NarrationTakeEntry> ApprovedForChapter(
        Workspace ws, NarrationChapter chapter, string providerChapterText)
        => Load(ws).Where(x => x.Approved && !string.IsNullOrWhiteSpace(x.ChunkText)
             && string.Equals(x.ChapterTitle, chapter.Title, System.StringComparison.OrdinalIgnoreCase)
             && MatchApprovedTakeToCurrentProviderChunk(providerChapterText, x) is not null
             && System.IO.File.Exists(ResolveAudio(ws, x)))
          .OrderBy(x => x.CreatedUtc)
          .ToArray();

    public static string? MatchApprovedTakeToCurrentProviderChunk(string providerChapterText, NarrationTakeEntry take)
    {
        if (take is null || string.IsNullOrWhiteSpace(providerChapterText)) return null;
        // The subtitle form is called with null here. It is the neutral text that ranges are
        // located in before being mapped back.
        var neutralChapterText = NarrationTextProcessor.ProviderTextToSubtitle(providerChapterText, null);

        // Compare the selected text against the same neutral subtitle text the
        // provider received before it was saved. Do not compare directly against
        // the current provider text. If the selection is still *inside* a
        // sentence, the final provider request contained the complete sentence
        // rather than that narrower selection. Use the containing sentence
        // range in that neutral text, then apply that same word range to the
        // current text. Current punctuation/interjection settings never
        // invalidate an otherwise complete take, and an intended sentence
        // selection still matches the identical current range.
        foreach (var neutralValue in new[] { take.TargetText, take.SelectionText })
        {
            if (string.IsNullOrWhiteSpace(neutralValue)) continue;
            var exactNeutral = MatchSelectionToChunk(neutralChapterText, neutralValue);
            if (exactNeutral is not null)
                return MapNeutralChunkToCurrent(neutralChapterText, providerChapterText, exactNeutral);
        }

        // Historical values are matched straight against the current provider text, with no
        // neutral mapping.
        foreach (var historicalValue in new[] { take.ChunkText, take.ProviderText })
            if (!string.IsNullOrWhiteSpace(historicalValue))
            {
                // Compatibility for takes saved before target_text existed.
                // They do not contain intervening current punctuation markup,
                // so a true current-range match remains valid.
                var currentRange = MatchSelectionToChunk(providerChapterText, historicalValue);
                if (currentRange is not null) return currentRange;
            }

        return null;
    }

    /// <summary>
    /// This returns the newest approved chapter take whose target text is equivalent and whose
    /// audio and subtitle files both exist.
    /// </summary>
    public static NarrationTakeEntry? ApprovedWholeChapter(Workspace ws, NarrationChapter chapter, string targetText)
        => Load(ws).Where(x => x.Approved
             && string.Equals(x.Scope, "chapter", System.StringComparison.OrdinalIgnoreCase)
             && string.Equals(x.ChapterTitle, chapter.Title, System.StringComparison.OrdinalIgnoreCase)
             && !string.IsNullOrWhiteSpace(x.TargetText)
             && EquivalentChunk(x.TargetText, targetText)
             && System.IO.File.Exists(ResolveAudio(ws, x))
             // A whole-chapter take is a complete UI/render cache: its matching
             // SRT contains the selected chapter's complete local timing.
             // Do not display/reuse audio whose timing cannot be applied.
             && !string.IsNullOrWhiteSpace(x.SubtitleFile)
             && System.IO.File.Exists(ResolvePath(ws, x.SubtitleFile)))
          .OrderByDescending(x => x.CreatedUtc)
          .FirstOrDefault();

    /// <summary>
    /// This returns the newest approved non-chapter take whose target, selection or chunk text is
    /// equivalent to the selection. It does not filter by chapter title.
    /// </summary>
    public static NarrationTakeEntry? ApprovedExactSelection(Workspace ws, string selectionText)
    {
        if (string.IsNullOrWhiteSpace(selectionText)) return null;
        return Load(ws).Where(x => x.Approved
                && !string.Equals(x.Scope, "chapter", System.StringComparison.OrdinalIgnoreCase)
                && (EquivalentChunk(x.TargetText, selectionText)
                    || EquivalentChunk(x.SelectionText, selectionText)
                    // Current generation stores the selected source as
                    // chunk_text for readable history. Keep all historical
                    // selection fields exact for matching approved takes.
                    || EquivalentChunk(x.ChunkText, selectionText))
                && System.IO.File.Exists(ResolveAudio(ws, x)))
            .OrderByDescending(x => x.CreatedUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Finds a neutral source-text range whose provider chunks exactly equal <paramref name="neutralChunk"/>
    /// and returns the chunks at the same positions in the current provider text.
    /// </summary>
    public static string MapNeutralChunkToCurrent(
        string neutralProviderText,
        string currentProviderText,
        string neutralChunk)
    {
        var neutralChunks = SplitProviderChunks(neutralProviderText);
        var currentChunks = SplitProviderChunks(currentProviderText);
        var range = FindChunkRange(neutralChunks, neutralChunk);
        if (range is null) return neutralChunk;

        var (start, count) = range.Value;
        // The neutral and current texts can split into different numbers of chunks. If the neutral
        // range runs past the current chunk list, the neutral text itself is returned unchanged.
        if (start < 0 || count <= 0 || start + count > currentChunks.Count) return neutralChunk;
        return string.Join(" ", currentChunks.Skip(start).Take(count));
    }

    public static string? MatchSelectionToChunk(
        string providerChapterText, string providerSelectionText)
    {
        var chunks = SplitProviderChunks(providerChapterText);
        var range = FindChunkRange(chunks, providerSelectionText);
        if (range is null)
            return null;
        var (start, count) = range.Value;
        return string.Join(" ", chunks.Skip(start).Take(count));
    }

    private static (int Start, int Count)? FindChunkRange(
        System.Collections.Generic.IReadOnlyList<string> chunks, string selectionText)
    {
        var normalizedSelection = Normalize(selectionText);
        if (normalizedSelection.Length == 0 || chunks.Count == 0)
            return null;
        // Ignore punctuation differences (ASCII/typographic/Arabic/fullwidth) in addition
        // to whitespace. Provider-safe storage may contain different punctuation than the
        // original narrator text the user selected.
        var normalizedCanonicalSelection = CanonicalSentence(normalizedSelection);

        // Lengths are tried from shortest upward, so the first hit is the fewest chunks that
        // match; with equal length, the earliest start wins. A selection that appears twice
        // therefore maps to its first occurrence.
        for (var length = 1; length <= chunks.Count; length++)
        {
            for (var start = 0; start + length <= chunks.Count; start++)
            {
                var candidate = string.Join(" ", chunks.Skip(start).Take(length));
                if (string.Equals(Normalize(candidate), normalizedSelection, System.StringComparison.OrdinalIgnoreCase))
                    return (start, length);
                // Use full-sentence punctuation/case equivalence only, never
                // prefix/contains matching: a sentence fragment is not the
                // same take as the complete sentence.
                if (normalizedCanonicalSelection.Length > 0
                    && string.Equals(CanonicalSentence(candidate), normalizedCanonicalSelection, System.StringComparison.OrdinalIgnoreCase))
                    return (start, length);
            }
        }
        return null;
    }

    /// <summary>
    /// Expands a selection to the complete run of neutral provider chunks it
    /// contains. Punctuation-insensitive matching keeps historical rows usable
    /// even when their stored text predates stable punctuation markup.
    /// </summary>
    public static string? ExpandSelectionToCompleteChunkRange(string providerChapterText, string providerSelectionText)
    {
        var needle = Normalize(providerSelectionText);
        if (needle.Length == 0) return null;
        var chunks = SplitProviderChunks(providerChapterText);
        if (chunks.Count == 0) return null;
        var canonicalNeedle = CanonicalSentence(needle);
        // Prefer the shortest unique containing range. A fragment may occupy
        // exactly one neutral chunk; an ordinary word may otherwise appear in
        // more than one later sentence. Refuse ambiguous duplicates rather
        // than marking the wrong take reusable.
        for (var length = 1; length <= chunks.Count; length++)
        {
            var matchingRanges = new System.Collections.Generic.List<string>();
            for (var start = 0; start + length <= chunks.Count; start++)
            {
                var candidate = string.Join(" ", chunks.Skip(start).Take(length));
                // This is substring matching, unlike FindChunkRange. A two-word fragment inside a
                // sentence expands to that whole sentence.
                var rawMatch = Normalize(candidate).Contains(needle, System.StringComparison.OrdinalIgnoreCase);
                var canonicalMatch = canonicalNeedle.Length > 0
                    && CanonicalSentence(candidate).Contains(canonicalNeedle, System.StringComparison.OrdinalIgnoreCase);
                if (!rawMatch && !canonicalMatch)
                    continue;
                matchingRanges.Add(candidate);
            }

            // Only a length with exactly one containing range is accepted. If two sentences of the
            // shortest length both contain the needle, the result is null even when a longer range
            // would be unique.
            if (matchingRanges.Count == 1)
                return matchingRanges[0];
            if (matchingRanges.Count > 1)
                return null;
        }
        return null;
    }

    public static System.Collections.Generic.IReadOnlyList<string> SplitProviderChunks(string value, int maxChars = 700)
    {
        // Markup is stripped before splitting, so the tag text never counts toward maxChars and
        // never creates sentence breaks.
        value = StripSubtitlePronunciationMetadata(value);
        // Normalize Windows/Mac EOL conventions without
        // converting every single \r into a paragraph break.
        var normalized = System.Text.RegularExpressions.Regex.Replace(value ?? "", @"\r\n?", "\n").Trim();
        if (normalized.Length == 0)
            return System.Array.Empty<string>();
        var chunks = new System.Collections.Generic.List<string>();
        var paragraphs = System.Text.RegularExpressions.Regex.Split(normalized, @"\n\s*\n+")
            .Where(x => !string.IsNullOrWhiteSpace(x));

        foreach (var rawParagraph in paragraphs)
        {
            // A leading ellipsis (three ASCII dots or the ellipsis character)
            // and the whitespace after it at the start of a paragraph is
            // dropped.
            var paragraph = System.Text.RegularExpressions.Regex.Replace(
                rawParagraph.Trim(), @"^(?:\.{3}|…)\s*", "", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            // Split only at sentence terminators, so exact checks see only
            // complete sentences (except an oversized sentence that is split
            // across multiple normal chunks below).
            var sentences = System.Text.RegularExpressions.Regex.Matches(
                    paragraph, @".+?(?:[.!?]+[""'”’)]*\s+|$)",
                    System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant)
                .Cast<System.Text.RegularExpressions.Match>()
                .Select(m => NormalizeSpacing(m.Value))
                .Where(x => x.Length > 0)
                .ToList();
            // This is a fallback so that a paragraph always yields at least one chunk.
            if (sentences.Count == 0) sentences.Add(NormalizeSpacing(paragraph));

            foreach (var sentence in sentences)
            {
                // A sentence longer than maxChars is split greedily at spaces. A single word
                // longer than maxChars still becomes its own oversized chunk, because a chunk is
                // only flushed when it is non-empty.
                if (sentence.Length <= maxChars)
                {
                    chunks.Add(sentence);
                    continue;
                }
                var words = sentence.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                var current = "";
                foreach (var word in words)
                {
                    var candidate = (current + " " + word).Trim();
                    if (current.Length > 0 && candidate.Length > maxChars)
                    {
                        chunks.Add(current);
                        current = word;
                    }
                    else current = candidate;
                }
                if (current.Length > 0) chunks.Add(current);
            }
        }

        // When every paragraph was blank after splitting, the whole value is returned with spacing
        // normalised. This keeps the result non-empty for any input that was not empty after
        // trimming.
        return chunks.Count > 0 ? chunks : new[] { NormalizeSpacing(value) };
    }

    /// <summary>
    /// Chunks are equal if they match case-insensitively after whitespace normalisation, or after
    /// full punctuation canonicalisation.
    /// </summary>
    private static bool EquivalentChunk(string a, string b)
        => string.Equals(Normalize(a), Normalize(b), System.StringComparison.OrdinalIgnoreCase)
           || string.Equals(CanonicalSentence(a), CanonicalSentence(b), System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// FormKC folds fullwidth and compatibility forms first. Curly quotes and dashes are mapped to
    /// ASCII, then every punctuation or symbol run becomes a space.
    /// </summary>
    private static string CanonicalSentence(string value)
        => NormalizeSpacing(System.Text.RegularExpressions.Regex.Replace(
            StripSubtitlePronunciationMetadata(value).Normalize(System.Text.NormalizationForm.FormKC)
                .Replace('’', '\'').Replace('‘', '\'')
                .Replace('“', '"').Replace('”', '"')
                .Replace('–', '-').Replace('—', '-').Replace('…', '.'),
            @"[\p{P}\p{S}]+", " ", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            .ToLowerInvariant();

    private static string Normalize(string value)
        => NormalizeSpacing(StripSubtitlePronunciationMetadata(value)).Trim();

    /// <summary>
    /// Only the body between the open and close tags is kept. The tag names and ids never take part
    /// in any comparison.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SubtitlePronunciationMetadata
        = new(@"\[\[fcvs-sub:[A-Za-z0-9_-]{1,2048}\]\](?<body>.*?)\[\[/fcvs-sub\]\]",
              System.Text.RegularExpressions.RegexOptions.IgnoreCase
              | System.Text.RegularExpressions.RegexOptions.Singleline
              | System.Text.RegularExpressions.RegexOptions.Compiled);

    private static string StripSubtitlePronunciationMetadata(string? value)
        => SubtitlePronunciationMetadata.Replace(value ?? "", m => m.Groups["body"].Value);

    private static string NormalizeSpacing(string value)
        => System.Text.RegularExpressions.Regex.Replace(value, @"\s+", " ").Trim();

    private static void TryDelete(string path)
    {
        // Missing files and deletion errors are both ignored.
        try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
    }
}
