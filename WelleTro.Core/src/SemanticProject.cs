using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

public sealed class SemanticCanvas
{
    /// <summary>
    /// When the JSON leaves these properties out, the canvas defaults to 1920x1080 at 30 fps.
    /// </summary>
    [JsonPropertyName("width")] public int Width { get; set; } = 1920;
    [JsonPropertyName("height")] public int Height { get; set; } = 1080;
    [JsonPropertyName("fps")] public int Fps { get; set; } = 30;
}

public sealed class SemanticQuality
{
    [JsonPropertyName("minimumHeight")] public int MinimumHeight { get; set; } = 1080;
    [JsonPropertyName("preferredHeight")] public int PreferredHeight { get; set; } = 1080;
}

public sealed class SemanticDownloadWindow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("purpose")] public string? Purpose { get; set; }
    /// <summary>
    /// Times are kept as strings in hh:mm:ss.fff form, and nothing in this type parses them.
    /// </summary>
    [JsonPropertyName("sourceIn")] public string SourceIn { get; set; } = "00:00:00.000";
    [JsonPropertyName("sourceOut")] public string SourceOut { get; set; } = "00:00:00.000";
}

public sealed class SemanticSelector
{
    [JsonPropertyName("type")] public string Type { get; set; } = "semantic";
    [JsonPropertyName("searchWindowId")] public string? SearchWindowId { get; set; }
    /// <summary>
    /// The lists start empty, so a recipe that leaves them out yields empty lists.
    /// </summary>
    [JsonPropertyName("mustContain")] public List<string> MustContain { get; set; } = new();
    [JsonPropertyName("mustNotContain")] public List<string> MustNotContain { get; set; } = new();
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("allowMultipleSubclips")] public bool AllowMultipleSubclips { get; set; }
    [JsonPropertyName("preferredSubclipCount")] public int PreferredSubclipCount { get; set; }
}

public sealed class ProjectDocument
{
    /// <summary>
    /// These are set only by Load. Only the property that matches Kind is filled, so RenderProject
    /// is left null for a semantic recipe and SemanticProject is left null for a render-ready file.
    /// </summary>
    public string FilePath { get; private init; } = "";
    public ProjectRecipeKind Kind { get; private init; }
    public FcProject RenderProject { get; private init; }
    public SemanticFcProject SemanticProject { get; private init; }

    public static ProjectDocument Load(string path)
    {
        var text = File.ReadAllText(path);
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // format_version is checked first, so a file that carries both markers is treated as
        // render-ready.
        if (root.TryGetProperty("format_version", out _))
        {
            // The shape check runs on the raw JSON before deserialization, so a malformed item
            // fails with a message that names the item and the missing fields.
            ValidateRenderShape(root);
            var renderProject = JsonSerializer.Deserialize<FcProject>(text, FcJson.Options) ?? throw new InvalidOperationException("Could not parse " + Path.GetFileName(path) + ".");
            return new ProjectDocument { FilePath = path, Kind = ProjectRecipeKind.RenderReady, RenderProject = renderProject };
        }
        if (root.TryGetProperty("schemaVersion", out _) || root.TryGetProperty("masterClock", out _))
        {
            var semanticProject = JsonSerializer.Deserialize<SemanticFcProject>(text, FcJson.Options) ?? throw new InvalidOperationException("Could not parse semantic recipe " + Path.GetFileName(path) + ".");
            if (semanticProject.Timeline.Count == 0) throw new InvalidOperationException("Semantic recipe has no timeline items.");
            return new ProjectDocument { FilePath = path, Kind = ProjectRecipeKind.SemanticDirector, SemanticProject = semanticProject };
        }
        throw new InvalidOperationException("Unrecognised WELTETEC project structure. Expected the render-ready format_version contract or a recognised legacy semantic director recipe.");
    }

    public FcProject ToDownloadProject()
    {
        if (Kind == ProjectRecipeKind.RenderReady) return RenderProject;
        var fc = SemanticProject;
        // Narration takes the path of the first asset whose role is master-narration or whose id
        // matches the master clock's asset, ignoring case. If there is no such asset, it stays
        // null.
        var narration = fc.Assets.FirstOrDefault(a => string.Equals(a.Role, "master-narration", StringComparison.OrdinalIgnoreCase) || string.Equals(a.Id, fc.MasterClock?.Asset, StringComparison.OrdinalIgnoreCase))?.Path;
        return new FcProject
        {
            FormatVersion = 2,
            ProjectName = fc.Name,
            Fps = fc.Canvas?.Fps ?? fc.Output?.Fps ?? 30,
            Narration = narration,
            Sources = fc.Sources.Select(x => new FcSource
            {
                Id = x.Id,
                Title = string.IsNullOrWhiteSpace(x.Label) ? x.Id : x.Label,
                Url = x.Url,
                PreferredHeight = x.Quality?.PreferredHeight ?? 1080,
                MinHeight = x.Quality?.MinimumHeight ?? 1080,
                Notes = "Imported from semantic director recipe."
            }).ToList()
        };
    }

    private static void ValidateRenderShape(JsonElement root)
    {
        // If the timeline is absent or is not an array, nothing is checked here.
        if (!root.TryGetProperty("timeline", out var timeline) || timeline.ValueKind != JsonValueKind.Array) return;
        int index = 0;
        foreach (var item in timeline.EnumerateArray())
        {
            index++;
            // An item is labelled by its id, or by its 1-based position, such as "#3", when the id
            // is absent or null.
            var id = item.TryGetProperty("id", out var i) ? i.GetString() ?? $"#{index}" : $"#{index}";
            // A missing or null type counts as video, which also requires source_id and
            // source_start.
            var type = item.TryGetProperty("type", out var t) ? t.GetString() ?? "video" : "video";
            List<string> missing = new();
            if (!item.TryGetProperty("timeline_start", out _)) missing.Add("timeline_start");
            if (!item.TryGetProperty("duration", out _)) missing.Add("duration");
            if (string.Equals(type, "video", StringComparison.OrdinalIgnoreCase))
            {
                if (!item.TryGetProperty("source_id", out _)) missing.Add("source_id");
                if (!item.TryGetProperty("source_start", out _)) missing.Add("source_start");
            }
            // Example: a video item "clip1" that has only timeline_start fails with "Missing:
            // duration, source_id, source_start".
            if (missing.Count > 0)
                throw new InvalidOperationException($"Timeline item '{id}' is not in render-ready format 2. Missing: {string.Join(", ", missing)}. " +
                                                   "Do not use timelineIn/timelineOut/source/selector in a render-ready project.");
        }
    }
}
