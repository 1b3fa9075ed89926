using System.Globalization;
using System.IO;

namespace WelleTro;

/// <summary>
/// Builds cache namespaces. For the large expensive Qwen/Chatterbox caches these MUST cover
/// every parameter that changes rendered output (otherwise switching e.g. Sampling Profile
/// replays stale audio). The namespace is hashed into a directory name, so its length is unbounded.
/// </summary>
public static class NarrationCacheIdentityService
{
    /// <summary>Qwen: identifies model + language + resolved reference + reference transcript +
    /// sampling + x-vector-only. There is deliberately NO separate "Qwen voice" here — the voice IS
    /// the reference clip/transcript.</summary>
    public static string BuildQwenSentenceCacheNamespace(string model, string language, string reference, string referenceTranscript, bool xVectorOnly,
                                                        QwenRuntimeService.QwenSamplingOptions sampling)
    {
        // The reference stamp changes whenever the clip is replaced or touched on disk, so a
        // re-recorded clip at the same path still gets a fresh namespace.
        var stamp = BuildReferenceStamp(reference);
        // The transcript is trimmed so whitespace-only edits keep the same cache; the "R" format
        // round-trips doubles exactly, so two sampling values that differ in any bit never share a
        // namespace.
        return FcHash.Short(string.Create(CultureInfo.InvariantCulture, $"weltetec-qwen-sentence-cache-v2-short-speaker-guard\n{model}\n{language}\n{stamp}\nreference_text={(referenceTranscript ?? string.Empty).Trim()}\nx_vector_only={xVectorOnly}\ntemperature={sampling.Temperature:R}\ntop_p={sampling.TopP:R}\ntop_k={sampling.TopK}\nrepetition_penalty={sampling.RepetitionPenalty:R}\nmax_new_tokens={sampling.MaxNewTokens}"), 40);
    }

    /// <summary>
    /// Chatterbox: expressiveness and CFG weight change output, so the namespace
    /// MUST include model + language + reference + expressiveness + CFG. Without this,
    /// turning up Expressiveness would
    /// silently replay the old voice. The multilingual-only marker keeps existing English caches intact.
    /// </summary>
    public static string BuildChatterboxChunkCacheNamespace(string model, string language, string reference, double expressiveness, double cfgWeight)
    {
        var stamp = BuildReferenceStamp(reference);
        // The marker is added only for multilingual_v3, so every other model hashes the same
        // recipe string as before and keeps its existing caches.
        var mode = string.Equals(model, "multilingual_v3", StringComparison.OrdinalIgnoreCase)
            ? "\nmultilingual_v3_controls=exaggeration-cfg-v1"
            : string.Empty;
        // Expressiveness and CFG weight are written bare, without key names, so their order in
        // this string is part of the identity.
        return FcHash.Short(string.Create(CultureInfo.InvariantCulture, $"fcvs-chatterbox-chunk-v5-speech-fidelity\n{model}\n{language}\n{stamp}\n{expressiveness:R}\n{cfgWeight:R}{mode}"), 40);
    }

    // ---- Compatibility identities for the legacy MCP standalone headless text pipeline ----
    // ONLY for reconciling migrations. These are NOT used by the current cache writers.
    // The legacy Qwen namespace is a nested hash: the inner recipe is hashed, then hashed
    // again together with speaker and instruction. Numbers are formatted invariantly.
    // Do not route new cache writers through these.
    public static string BuildLegacyMcpQwenSentenceCacheNamespace(string model, string language, string reference, string referenceTranscript, bool xVectorOnly,
                                                                  QwenRuntimeService.QwenSamplingOptions sampling, string speaker, string instruction)
    {
        var stamp = BuildReferenceStamp(reference);
        // Unlike the current Qwen recipe, the transcript here is not trimmed and null becomes
        // empty through interpolation; changing either would stop matching legacy caches.
        var settings = string.Create(CultureInfo.InvariantCulture, $"temperature={sampling.Temperature:R}|top_p={sampling.TopP:R}|top_k={sampling.TopK}|repetition={sampling.RepetitionPenalty:R}|max_tokens={sampling.MaxNewTokens}|reference_text={referenceTranscript}|x_vector_only={xVectorOnly}");
        var inner = FcHash.Short($"weltetec-headless-sentence-cache-v2-short-speaker-guard\nqwen\n{model}\n{language}\n{stamp}\n{settings}", 40);
        // Null speaker or instruction hashes the same as empty, so legacy entries written with
        // either still match.
        return FcHash.Short(inner + "\n" + (speaker ?? string.Empty) + "\n" + (instruction ?? string.Empty), 40);
    }

    public static string BuildLegacyMcpChatterboxChunkCacheNamespace(string model, string language, string reference, double expressiveness, double cfgWeight)
    {
        var stamp = BuildReferenceStamp(reference);
        var settings = string.Create(CultureInfo.InvariantCulture, $"expressiveness={expressiveness:R}|cfg={cfgWeight:R}");
        // This recipe is not nested, unlike the legacy Qwen one; it hashes a single string once.
        return FcHash.Short($"weltetec-headless-sentence-cache-v1\nchatterbox\n{model}\n{language}\n{stamp}\n{settings}", 40);
    }

    // Reference stamp that identifies a reference clip by full path, size and last write time.
    // All cache namespaces above derive from it.
    private static string BuildReferenceStamp(string reference)
    {
        // Empty or whitespace references mean the built-in voice and share one stamp regardless of
        // file state.
        if (string.IsNullOrWhiteSpace(reference))
            return "builtin";

        var referencePath = Path.GetFullPath(reference);
        var info = new FileInfo(referencePath);
        // A missing file still gets a distinct stamp, so the cache splits again once the file
        // appears.
        return info.Exists ? $"{referencePath}|{info.Length}|{info.LastWriteTimeUtc.Ticks}" : $"{referencePath}|missing";
    }
}
