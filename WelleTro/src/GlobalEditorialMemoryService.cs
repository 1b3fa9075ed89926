/*
 * Keeps one JSON list of past candidate decisions in a file under the settings directory, each
 * keyed by a source identity, an intent string and an original-source time range. Load reads the
 * file into an instance, and SyncFromProject appends the project's unseen decisions and rewrites
 * the file. IsRejected and PositiveBoost query the list in memory through Matches, which needs the
 * same source, a time inside the stored range widened by the tolerance, and similar intent words.
 * The static lock is held only around reading and writing the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>
/// Editorial decisions remembered across projects: which original-source ranges were rejected or
/// used for a visual intent. Sources are identified by their URL, so the same footage downloaded
/// into another project is recognised; intents match when their contract words overlap by half.
/// </summary>
public sealed class GlobalEditorialMemoryService
{
    /// <summary>
    /// Intent tokens are runs of at least three letters or digits from text lowercased first, so
    /// short words such as "on" drop out.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"[a-z0-9]{3,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly object Sync = new();
    private readonly List<MemoryEntry> _entries;

    private GlobalEditorialMemoryService(List<MemoryEntry> entries) => _entries = entries;

    public static string MemoryFile => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "editorial_memory.json");

    /// <summary>
    /// An unreadable memory file starts an empty memory rather than failing candidate discovery.
    /// </summary>
    public static GlobalEditorialMemoryService Load()
    {
        lock (Sync)
        {
            try
            {
                // A missing file, an unreadable file or invalid JSON gives an empty memory, and
                // JSON null also becomes an empty list.
                if (File.Exists(MemoryFile))
                    return new GlobalEditorialMemoryService(JsonSerializer.Deserialize<List<MemoryEntry>>(File.ReadAllText(MemoryFile), FcJson.Options) ?? new());
            }
            catch { }
            return new GlobalEditorialMemoryService(new());
        }
    }

    /// <summary>
    /// Adds the project's candidate decisions that the memory does not hold yet and saves it.
    /// </summary>
    public void SyncFromProject(FcProject project)
    {
        var added = false;
        foreach (var item in project.Timeline.Where(x => x.VisualContract is not null))
        {
            // Tokens are sorted before joining so the same word set always gives the same stored
            // intent string.
            var intent = string.Join(" ", IntentTokens(item.VisualContract!).OrderBy(x => x, StringComparer.Ordinal));
            foreach (var decision in item.EditorialCandidateHistory.Where(x => !string.IsNullOrWhiteSpace(x.OriginalSourceId)))
            {
                // Decisions are trimmed and lowercased so "Rejected" is stored as "rejected",
                // which IsRejected compares against; an end before the start is raised to the
                // start.
                var entry = new MemoryEntry
                {
                    Source = SourceIdentity(project, decision.OriginalSourceId),
                    Intent = intent,
                    Decision = decision.Decision.Trim().ToLowerInvariant(),
                    Start = decision.OriginalSourceStart,
                    End = Math.Max(decision.OriginalSourceStart, decision.OriginalSourceEnd)
                };
                // An entry with the same source, intent and decision, and with times that agree
                // within a millisecond, counts as already known.
                if (_entries.Any(x => x.Source == entry.Source && x.Intent == entry.Intent && x.Decision == entry.Decision && Math.Abs(x.Start - entry.Start) < 0.001 && Math.Abs(x.End - entry.End) < 0.001)) continue;
                _entries.Add(entry);
                added = true;
            }
        }
        // The file is rewritten only when something new was added, and it then holds the whole
        // list.
        if (!added) return;
        lock (Sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MemoryFile)!);
            File.WriteAllText(MemoryFile, JsonSerializer.Serialize(_entries, FcJson.Options));
        }
    }

    public bool IsRejected(FcProject project, FcVisualContract contract, string originalSourceId, double originalTime, double tolerance)
        => Matches(project, contract, originalSourceId, originalTime, tolerance).Any(x => x.Decision == "rejected");

    /// <summary>
    /// 20 points when a similar intent already used this moment of the same footage, none
    /// otherwise or when it was also rejected.
    /// </summary>
    public double PositiveBoost(FcProject project, FcVisualContract contract, string originalSourceId, double originalTime, double tolerance, out string reason)
    {
        var matches = Matches(project, contract, originalSourceId, originalTime, tolerance).ToList();
        reason = "";
        // Any rejection among the matches cancels the boost, even when other matches record use.
        if (matches.Count == 0 || matches.Any(x => x.Decision == "rejected")) return 0;
        reason = $"used before for a similar shot ({matches.Count}×)";
        return 20;
    }

    private IEnumerable<MemoryEntry> Matches(FcProject project, FcVisualContract contract, string originalSourceId, double originalTime, double tolerance)
    {
        var source = SourceIdentity(project, originalSourceId);
        var intent = IntentTokens(contract);
        // The time must fall in the stored range widened by the tolerance on both sides: a stored
        // 10–14 with tolerance 2 matches times from 8 through 16.
        return _entries.Where(x => x.Source == source
            && originalTime >= x.Start - tolerance && originalTime <= x.End + tolerance
            && Similar(intent, x.Intent.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal)));
    }

    private static bool Similar(HashSet<string> a, HashSet<string> b)
    {
        // Two empty token sets count as similar, and an empty set never matches a non-empty one.
        if (a.Count == 0 || b.Count == 0) return a.Count == b.Count;
        // Similar means the shared words make up at least half of all words. Example: {kick,
        // crate, visibly, happening, screen} and {kick, barrel, visibly, happening, screen} share
        // 4 of 6, and 8 ≥ 6 passes.
        return a.Intersect(b).Count() * 2 >= a.Union(b).Count();
    }

    private static HashSet<string> IntentTokens(FcVisualContract contract) =>
        TokenRegex.Matches(string.Join(" ", new[] { contract.Actor, contract.RequiredAction, contract.ObjectTarget, contract.RequiredContext, string.Join(" ", contract.MustShow) }
                .Where(x => !string.IsNullOrWhiteSpace(x))).ToLowerInvariant())
            .Select(m => m.Value).ToHashSet(StringComparer.Ordinal);

    private static string SourceIdentity(FcProject project, string sourceId)
    {
        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
        // A source with a URL is known by its trimmed lowercase URL across projects; without one,
        // the identity is tied to this project's name and the source id, both lowercased.
        return string.IsNullOrWhiteSpace(source?.Url)
            ? "project:" + project.ProjectName.Trim().ToLowerInvariant() + "/" + sourceId.Trim().ToLowerInvariant()
            : source.Url.Trim().ToLowerInvariant();
    }

    private sealed class MemoryEntry
    {
        [JsonPropertyName("source")] public string Source { get; set; } = "";
        [JsonPropertyName("intent")] public string Intent { get; set; } = "";
        [JsonPropertyName("decision")] public string Decision { get; set; } = "";
        [JsonPropertyName("start")] public double Start { get; set; }
        [JsonPropertyName("end")] public double End { get; set; }
    }
}
