namespace WelleTro;

/// <summary>
/// The folder of one project file: where its relative paths resolve, where its per-project state
/// lives (the internal .weltetec folder) and the standard Sources/Assets/Output folders beside it.
/// </summary>
public sealed class Workspace
{
    private const string StateFileName = "state.json";

    public Workspace(string projectFile)
    {
        if (string.IsNullOrWhiteSpace(projectFile)) throw new ArgumentException("A project file is required.", nameof(projectFile));
        ProjectFile = Path.GetFullPath(projectFile);
        Root = Path.GetDirectoryName(ProjectFile)!;
        InternalDir = ProjectWorkspaceStorage.Ensure(Root);
    }

    public string ProjectFile { get; }
    public string Root { get; }
    public string InternalDir { get; }
    public string WorkDir => Path.Combine(InternalDir, "work");
    public string CacheDir => Path.Combine(InternalDir, "cache");
    public string BackupsDir => Path.Combine(InternalDir, "backups");
    public string SourcePolicyFile => Path.Combine(InternalDir, "source_policy.json");
    public string StateFile => Path.Combine(InternalDir, StateFileName);
    public string AssetsDir => Path.Combine(Root, "Assets");
    public string SourcesDir => Path.Combine(Root, "Sources");
    public string OutputDir => Path.Combine(Root, "Output");

    /// <summary>
    /// The source that the project's source policy names as its full original/backup master
    /// (original_backup_source_id), or null.
    /// </summary>
    public string? OriginalBackupSourceId
    {
        get
        {
            try
            {
                if (!File.Exists(SourcePolicyFile)) return null;
                using var policy = System.Text.Json.JsonDocument.Parse(File.ReadAllText(SourcePolicyFile));
                return policy.RootElement.TryGetProperty("original_backup_source_id", out var id) ? id.GetString() : null;
            }
            catch (System.Text.Json.JsonException) { return null; }
        }
    }

    /// <summary>
    /// A rooted path is returned as a full path; a relative one (either separator) is taken from
    /// the project folder.
    /// </summary>
    public string Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return Root;
        var normalized = path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        return Path.GetFullPath(Path.Combine(Root, normalized));
    }

    public FcProjectState LoadState()
    {
        if (!File.Exists(StateFile)) return new FcProjectState();
        var state = FcJson.Load<FcProjectState>(StateFile);
        // Deserialisation builds plain dictionaries; the case-insensitive keys of a new state are
        // restored here.
        state.Sources = new Dictionary<string, FcSourceState>(state.Sources ?? new(), StringComparer.OrdinalIgnoreCase);
        state.RequiredFootageFailures = new Dictionary<string, FcRequiredFootageFailureState>(state.RequiredFootageFailures ?? new(), StringComparer.OrdinalIgnoreCase);
        return state;
    }

    public void SaveState(FcProjectState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var temp = StateFile + ".tmp";
        FcJson.Save(temp, state);
        File.Move(temp, StateFile, overwrite: true);
    }
}
