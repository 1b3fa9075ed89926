/*
 * Scans a narration script for words that a speech engine may mispronounce, and reports each one
 * once with a count and a reason. FindCandidates removes headings and performance directives. It
 * skips terms that already have a rule or are ignored, and sends every other word match to
 * Classify. Classify flags acronyms, digits, mixed capitals, hyphenated compounds, and capitalised
 * words missing from the English vocabulary. That vocabulary joins a built-in list with a word
 * list read once from an embedded resource, and lookups also try stripping common suffixes.
 * Results are ordered by reason priority, then by count, then alphabetically.
 */
using System.Text.RegularExpressions;

namespace WelleTro;

public sealed record PronunciationPreflightCandidate(string Term, int Occurrences, string Reason);

public static class PronunciationPreflightService
{
    /// <summary>
    /// A match must start with a letter and may go on with letters, combining marks, digits,
    /// apostrophes or hyphens. The lookarounds reject any match that touches a letter, digit or
    /// underscore, so "abc_def" yields no match at all.
    /// </summary>
    private static readonly Regex WordRegex = new(
        @"(?<![\p{L}\p{N}_])[\p{L}][\p{L}\p{M}\p{N}'’\-]*(?![\p{L}\p{N}_])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lookups ignore case. This list is always part of the vocabulary, so word checks still work
    /// when the embedded list cannot be read.
    /// </summary>
    private static readonly HashSet<string> FallbackCommonWords = new(new[]
    {
                "a", "about", "above", "after", "again", "against", "all", "also", "always", "an", "and", "another", "any", "are", "around", "as", "at",
        "be", "because", "been", "before", "being", "best", "better", "between", "both", "but", "by", "can", "cartridge", "chapter", "click", "close", "could", "current",
        "day", "different", "do", "does", "down", "during", "each", "english", "every", "fable", "final", "first", "for", "from", "game", "games", "genesis",
        "good", "great", "had", "has", "have", "he", "her", "here", "how", "i", "if", "in", "into", "is", "it", "its", "just", "keep", "last", "like", "live", "long",
        "machine", "make", "many", "may", "more", "most", "my", "narration", "new", "next", "no", "not", "now", "of", "off", "on", "one", "only", "open", "or", "other", "our", "out", "over",
        "part", "people", "play", "player", "project", "review", "robot", "same", "save", "scene", "script", "selected", "sentence", "short", "should", "show", "so", "some", "source", "start", "still",
        "story", "strategy", "super", "take", "than", "that", "the", "their", "them", "then", "there", "these", "they", "this", "those", "through", "time", "to", "too", "translate", "two",
        "up", "use", "used", "using", "very", "video", "voice", "war", "was", "way", "we", "well", "were", "what", "when", "where", "which", "while", "who", "why", "will", "with", "word", "words",
        "work", "would", "you", "your", "aeon", "august", "audio", "build", "dialog", "download", "edit", "file", "folder", "generated", "output", "preview", "quality", "release", "settings", "text", "tool",
        "version", "window", "windows", "studio"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Built on first access, which comes from the first IsOrdinaryEnglishWord call, and then
    /// shared by every later call.
    /// </summary>
    private static readonly Lazy<HashSet<string>> EnglishWords = new(LoadEnglishVocabulary);
    /// <summary>
    /// If the assembly has no resource with this name, the vocabulary is only FallbackCommonWords.
    /// </summary>
    private const string EnglishVocabularyResource = "WELTETEC.Pronunciation.en_US_words.txt";

    public static IReadOnlyList<PronunciationPreflightCandidate> FindCandidates(
        string script,
        IEnumerable<NarrationPronunciationEntry> existingRules,
        IEnumerable<string> ignoredTerms)
    {
        // A null script is treated as empty.
        var cleanScript = NarrationTextProcessor.RemoveMarkdownHeadings(script ?? string.Empty);
        cleanScript = NarrationTextProcessor.RemovePerformanceDirectives(cleanScript);
        if (string.IsNullOrWhiteSpace(cleanScript)) return Array.Empty<PronunciationPreflightCandidate>();

        // Known terms are trimmed and compared without case, so a rule for "NASA" also suppresses
        // "nasa".
        var knownTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in existingRules ?? Array.Empty<NarrationPronunciationEntry>())
            if (!string.IsNullOrWhiteSpace(rule.Written)) knownTerms.Add(rule.Written.Trim());
        foreach (var term in ignoredTerms ?? Array.Empty<string>())
            if (!string.IsNullOrWhiteSpace(term)) knownTerms.Add(term.Trim());

        // Keys ignore case, so "Zorg" followed by "ZORG" becomes one entry with count 2. That
        // entry keeps the first spelling and its reason, "Likely name or uncommon term".
        var found = new Dictionary<string, (string Term, int Count, string Reason)>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in WordRegex.Matches(cleanScript))
        {
            // Matches always start with a letter, so this only strips trailing apostrophes and
            // hyphens; "Zorg’" is counted together with "Zorg".
            var rawTerm = match.Value.Trim(' ', '\'', '’', '-');
            // Single-character words are never reported, and the known-term check uses the trimmed
            // form.
            if (rawTerm.Length < 2 || knownTerms.Contains(rawTerm)) continue;
            var reason = Classify(rawTerm);
            if (reason is null) continue;
            if (found.TryGetValue(rawTerm, out var current)) found[rawTerm] = (current.Term, current.Count + 1, current.Reason);
            else found[rawTerm] = (rawTerm, 1, reason);
        }

        // Higher CandidatePriority comes first, then higher count, then the term in
        // case-insensitive order.
        return found.Values
            .Select(x => new PronunciationPreflightCandidate(x.Term, x.Count, x.Reason))
            .OrderByDescending(x => CandidatePriority(x.Reason))
            .ThenByDescending(x => x.Occurrences)
            .ThenBy(x => x.Term, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns null for words that need no review. Otherwise it returns one of the reason strings
    /// that CandidatePriority ranks.
    /// </summary>
    private static string? Classify(string term)
    {
        if (term.Contains('-'))
        {
            // A term like "Zorg-" that splits into one piece skips this block and is judged as a
            // whole below.
            var pieces = term.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (pieces.Length > 1)
            {
                // A strong pattern in any piece decides the reason. If there is none, the term
                // passes only when every piece is ordinary: "after-game" gives null, while
                // "Zorg-like" is flagged as hyphenated.
                foreach (var piece in pieces)
                    if (ClassifyStrongPattern(piece) is { } pieceReason) return pieceReason;
                return pieces.All(IsOrdinaryEnglishWord) ? null : "Hyphenated / stylised term";
            }
        }

        var strongPatternReason = ClassifyStrongPattern(term);
        if (strongPatternReason is not null) return strongPatternReason;
        // Lowercase words are never flagged here, even when they are not English; only a
        // capitalised word missing from the vocabulary counts as a likely name.
        return char.IsUpper(term[0]) && !IsOrdinaryEnglishWord(term) ? "Likely name or uncommon term" : null;
    }

    /// <summary>
    /// The order of the checks matters. "NASA2" and "R2D2" count as acronyms, because only letters
    /// are checked for capitals before digits are looked at. "McDonald" hits the mixed-capitals
    /// rule, but "iPhone" does not, since its first letter is lowercase.
    /// </summary>
    private static string? ClassifyStrongPattern(string term)
    {
        var letters = term.Where(char.IsLetter).ToArray();
        if (letters.Length >= 2 && letters.All(char.IsUpper)) return "Acronym / all caps";
        if (term.Any(char.IsDigit)) return "Letters / numbers or stylised term";
        if (letters.Length >= 2 && char.IsUpper(term[0]) && term.Skip(1).Any(char.IsUpper)) return "Mixed capitals / stylised name";
        return null;
    }

    private static bool IsOrdinaryEnglishWord(string term)
    {
        // Curly apostrophes become straight ones and case is lowered, so "Robot’s" is looked up as
        // "robot's".
        var normalized = term.Trim(' ', '\'', '’').Replace('’', '\'').ToLowerInvariant();
        if (normalized.Length == 0) return false;
        if (FallbackCommonWords.Contains(normalized) || EnglishWords.Value.Contains(normalized)) return true;

        // A possessive is accepted when its base is a word, as in "robot's" to "robot".
        if (normalized.EndsWith("'s", StringComparison.Ordinal) &&
            IsVocabularyWord(normalized[..^2]))
            return true;

        foreach (var stem in InflectionStems(normalized))
            if (IsVocabularyWord(stem)) return true;

        return false;
    }

    /// <summary>
    /// Candidates shorter than two characters never count, so a stripped stem such as "a" cannot
    /// match.
    /// </summary>
    private static bool IsVocabularyWord(string word)
        => word.Length >= 2 && (FallbackCommonWords.Contains(word) || EnglishWords.Value.Contains(word));

    /// <summary>
    /// Every matching rule yields its guesses and all of them are tried. For example, "stories"
    /// yields "story", "stori" and "storie"; "stopped" yields "stopp", "stoppe" and "stop";
    /// "running" yields "runn", "runne" and "run". The length limits keep short words like "red" or
    /// "is" from being stemmed.
    /// </summary>
    private static IEnumerable<string> InflectionStems(string word)
    {
        if (word.Length > 3 && word.EndsWith("ies", StringComparison.Ordinal)) yield return word[..^3] + "y";
        if (word.Length > 3 && word.EndsWith("ves", StringComparison.Ordinal))
        {
            yield return word[..^3] + "f";
            yield return word[..^3] + "fe";
        }
        if (word.Length > 3 && word.EndsWith("es", StringComparison.Ordinal)) yield return word[..^2];
        if (word.Length > 2 && word.EndsWith('s')) yield return word[..^1];
        if (word.Length > 4 && word.EndsWith("ied", StringComparison.Ordinal)) yield return word[..^3] + "y";
        if (word.Length > 3 && word.EndsWith("ed", StringComparison.Ordinal))
        {
            yield return word[..^2];
            yield return word[..^1];
            if (HasDoubledFinalConsonant(word[..^2])) yield return word[..^3];
        }
        if (word.Length > 5 && word.EndsWith("ing", StringComparison.Ordinal))
        {
            var stem = word[..^3];
            yield return stem;
            yield return stem + "e";
            if (HasDoubledFinalConsonant(stem)) yield return stem[..^1];
        }
        if (word.Length > 4 && word.EndsWith("er", StringComparison.Ordinal))
        {
            yield return word[..^2];
            yield return word[..^1];
        }
        if (word.Length > 5 && word.EndsWith("est", StringComparison.Ordinal))
        {
            yield return word[..^3];
            yield return word[..^2];
        }
        if (word.Length > 4 && word.EndsWith("ly", StringComparison.Ordinal)) yield return word[..^2];
        if (word.Length > 6 && word.EndsWith("ness", StringComparison.Ordinal)) yield return word[..^4];
        if (word.Length > 6 && word.EndsWith("ment", StringComparison.Ordinal)) yield return word[..^4];
    }

    /// <summary>
    /// Checks for a repeated final consonant: "runn" gives true, while "see" and "ru" give false.
    /// </summary>
    private static bool HasDoubledFinalConsonant(string value)
    {
        if (value.Length < 2) return false;
        var c = value[^1];
        return c == value[^2] && char.IsLetter(c) && !"aeiou".Contains(char.ToLowerInvariant(c));
    }

    private static HashSet<string> LoadEnglishVocabulary()
    {
        // The set starts from the fallback list, so it always contains those words. The resource
        // supplies one word per line, trimmed, and lines shorter than two characters are dropped.
        var words = new HashSet<string>(FallbackCommonWords, StringComparer.OrdinalIgnoreCase);
        try
        {
            var asm = typeof(PronunciationPreflightService).Assembly;
            using var resource = asm.GetManifestResourceStream(EnglishVocabularyResource);
            // If the resource is missing, or if reading throws partway, the words already
            // collected are kept.
            if (resource is null) return words;
            using var reader = new StreamReader(resource);
            while (reader.ReadLine() is { } line)
            {
                var word = line.Trim();
                if (word.Length >= 2) words.Add(word);
            }
        }
        catch
        {
            // Ignore vocabulary resource load failures and fall back to the tiny bundled list.
        }

        return words;
    }

    /// <summary>
    /// Any reason not listed here, including "Likely name or uncommon term", ranks lowest.
    /// </summary>
    private static int CandidatePriority(string reason) => reason switch
    {
        "Acronym / all caps" => 4,
        "Letters / numbers or stylised term" => 3,
        "Mixed capitals / stylised name" => 3,
        "Hyphenated / stylised term" => 2,
        _ => 1
    };
}
