/*
 * Keeps resumable progress records for AI upscale jobs on disk, one directory per job under
 * JobsDirectory, each holding a job.json manifest. A job's id is a hash of its defining inputs and
 * version numbers, so reopening with the same inputs finds the same record. The Open methods
 * either resume that record or create a new one, Update persists stage and part progress as work
 * advances, and Complete, Forget or Delete remove it. LoadIncomplete scans every manifest, deletes
 * outdated ones and returns the rest, newest first.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// Serialized job manifest with snake_case JSON names; Profile and Target are stored as enum names
/// and read back through TryParseProfile and TryParseTarget.
/// </summary>
public sealed class AiUpscaleJobState
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("input_path")] public string InputPath { get; set; } = "";
    [JsonPropertyName("output_path")] public string OutputPath { get; set; } = "";
    [JsonPropertyName("project_file")] public string ProjectFile { get; set; } = "";
    [JsonPropertyName("profile")] public string Profile { get; set; } = "General";
    [JsonPropertyName("target")] public string Target { get; set; } = "UltraHd2160";
    [JsonPropertyName("work_directory")] public string WorkDirectory { get; set; } = "";
    [JsonPropertyName("stage")] public string Stage { get; set; } = "Preparing";
    [JsonPropertyName("updated_utc")] public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    [JsonPropertyName("recipe_version")] public int RecipeVersion { get; set; } = 1;
    [JsonPropertyName("pipeline_version")] public int PipelineVersion { get; set; } = 1;
    [JsonPropertyName("input_length")] public long InputLength { get; set; }
    /// <summary>
    /// Together with InputLength, this fingerprints the input file; a standalone job whose input no
    /// longer matches is thrown away on reopen.
    /// </summary>
    [JsonPropertyName("input_write_utc_ticks")] public long InputWriteUtcTicks { get; set; }
    [JsonPropertyName("part_count")] public int PartCount { get; set; }
    [JsonPropertyName("completed_parts")] public int CompletedParts { get; set; }

    [JsonIgnore] public bool IsStandalone => string.Equals(Kind, AiUpscaleJobStore.StandaloneKind, StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsProject4K => string.Equals(Kind, AiUpscaleJobStore.ProjectKind, StringComparison.OrdinalIgnoreCase);
}

public static class AiUpscaleJobStore
{
    public const string StandaloneKind = "standalone-video";
    public const string ProjectKind = "project-4k";
    // Paused standalone jobs from earlier pipeline versions are discarded.
    public const int StandalonePipelineVersion = 2;
    /// <summary>
    /// Any job of either kind below this recipe version is discarded on load. The version is also
    /// hashed into every id, so raising it gives new ids.
    /// </summary>
    private const int CurrentRecipeVersion = 2;

    public static string JobsDirectory => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "ai-upscale-jobs");

    public static IReadOnlyList<AiUpscaleJobState> LoadIncomplete()
    {
        if (!Directory.Exists(JobsDirectory)) return Array.Empty<AiUpscaleJobState>();
        var jobs = new List<AiUpscaleJobState>();
        // The file list is materialized first because the loop may delete job directories while it
        // runs.
        foreach (var file in Directory.EnumerateFiles(JobsDirectory, "job.json", SearchOption.AllDirectories).ToArray())
        {
            try
            {
                var job = FcJson.Load<AiUpscaleJobState>(file);
                // A job is stale when its recipe version is old, or when it is a standalone job
                // from an older pipeline. Project jobs lose only their manifest here, not their
                // work files.
                if (job.RecipeVersion < CurrentRecipeVersion ||
                    (job.IsStandalone && job.PipelineVersion < StandalonePipelineVersion))
                {
                    Delete(job, deleteWork: job.IsStandalone);
                    continue;
                }
                // Manifests with a blank Id are skipped but left on disk.
                if (!string.IsNullOrWhiteSpace(job.Id)) jobs.Add(job);
            }
            catch { }
        }
        // Most recently updated jobs come first.
        return jobs.OrderByDescending(x => x.UpdatedUtc).ToList();
    }

    public static AiUpscaleJobState? FindStandalone(string input, string output, AiUpscaleProfile profile, AiVideoUpscaleTarget target)
        => LoadById(StandaloneId(input, output, profile, target));

    public static AiUpscaleJobState OpenStandalone(string input, string output, AiUpscaleProfile profile, AiVideoUpscaleTarget target, AiUpscaleResumeMode mode)
    {
        string fullInput = Path.GetFullPath(input), fullOutput = Path.GetFullPath(output);
        string id = StandaloneId(fullInput, fullOutput, profile, target);
        var existing = LoadById(id);
        if (mode == AiUpscaleResumeMode.Restart && existing != null) { Delete(existing, deleteWork: true); existing = null; }
        var current = new FileInfo(fullInput);
        // If the input's size or last-write time changed since the job began, for example
        // 1,000,000 bytes growing to 1,200,000, the saved parts no longer apply, so everything is
        // deleted and a fresh job starts.
        if (existing != null && (existing.InputLength != current.Length || existing.InputWriteUtcTicks != current.LastWriteTimeUtc.Ticks)) { Delete(existing, deleteWork: true); existing = null; }
        // Resuming only refreshes the timestamp and persists it.
        if (existing != null) { existing.UpdatedUtc = DateTime.UtcNow; Save(existing); return existing; }

        // The work directory sits inside the job root, so deleting with deleteWork also removes
        // intermediate output.
        string root = Path.Combine(JobsDirectory, id);
        var job = new AiUpscaleJobState
        {
            Id = id,
            Kind = StandaloneKind,
            InputPath = fullInput,
            OutputPath = fullOutput,
            Profile = profile.ToString(),
            Target = target.ToString(),
            WorkDirectory = Path.Combine(root, "work"),
            InputLength = current.Length,
            InputWriteUtcTicks = current.LastWriteTimeUtc.Ticks,
            RecipeVersion = CurrentRecipeVersion,
            PipelineVersion = StandalonePipelineVersion,
            UpdatedUtc = DateTime.UtcNow
        };
        Save(job);
        return job;
    }

    public static AiUpscaleJobState? FindProject(string projectFile, AiUpscaleProfile profile)
        => LoadById(ProjectId(projectFile, profile));

    public static AiUpscaleJobState OpenProject(string projectFile, AiUpscaleProfile profile, AiUpscaleResumeMode mode)
    {
        string fullProject = Path.GetFullPath(projectFile);
        string id = ProjectId(fullProject, profile);
        var existing = LoadById(id);
        // Restarting a project job drops only its manifest; files in its directory survive.
        // Project jobs get no input-fingerprint check.
        if (mode == AiUpscaleResumeMode.Restart && existing != null) { Delete(existing, deleteWork: false); existing = null; }
        if (existing != null) { existing.UpdatedUtc = DateTime.UtcNow; Save(existing); return existing; }
        var job = new AiUpscaleJobState
        {
            Id = id,
            Kind = ProjectKind,
            ProjectFile = fullProject,
            Profile = profile.ToString(),
            RecipeVersion = CurrentRecipeVersion,
            UpdatedUtc = DateTime.UtcNow,
            Stage = "Preparing project AI build"
        };
        Save(job);
        return job;
    }

    /// <summary>
    /// A negative argument, the default -1, leaves that counter unchanged. Update(job, "Encoding",
    /// 3) sets CompletedParts to 3 and keeps PartCount as it was.
    /// </summary>
    public static void Update(AiUpscaleJobState job, string stage, int completedParts = -1, int partCount = -1)
    {
        job.Stage = stage;
        if (completedParts >= 0) job.CompletedParts = completedParts;
        if (partCount >= 0) job.PartCount = partCount;
        job.UpdatedUtc = DateTime.UtcNow;
        Save(job);
    }

    public static void Complete(AiUpscaleJobState job) => Delete(job, deleteWork: true);

    /// <summary>Discards saved progress; work files are removed for standalone jobs.</summary>
    public static void Forget(AiUpscaleJobState job) => Delete(job, deleteWork: job.IsStandalone);

    /// <summary>
    /// With deleteWork the whole job root is removed. Otherwise only job.json goes, plus the root
    /// if that leaves it empty. Every failure is swallowed, so a removal can silently leave files
    /// behind.
    /// </summary>
    public static void Delete(AiUpscaleJobState job, bool deleteWork)
    {
        try
        {
            string jobRoot = RootForId(job.Id);
            if (deleteWork && Directory.Exists(jobRoot)) Directory.Delete(jobRoot, recursive: true);
            else
            {
                string manifest = ManifestPath(job.Id);
                if (File.Exists(manifest)) File.Delete(manifest);
                try { if (Directory.Exists(jobRoot) && !Directory.EnumerateFileSystemEntries(jobRoot).Any()) Directory.Delete(jobRoot); } catch { }
            }
        }
        catch { }
    }

    public static bool TryParseProfile(AiUpscaleJobState job, out AiUpscaleProfile profile)
        => Enum.TryParse(job.Profile, ignoreCase: true, out profile);

    public static bool TryParseTarget(AiUpscaleJobState job, out AiVideoUpscaleTarget target)
        => Enum.TryParse(job.Target, ignoreCase: true, out target);

    /// <summary>
    /// The directory is created before writing. Unlike loading and deleting, a failure here
    /// propagates to the caller.
    /// </summary>
    private static void Save(AiUpscaleJobState state)
    {
        Directory.CreateDirectory(RootForId(state.Id));
        FcJson.Save(ManifestPath(state.Id), state);
    }

    /// <summary>
    /// A missing or unreadable manifest returns null, which makes the Open methods create a new
    /// job.
    /// </summary>
    private static AiUpscaleJobState? LoadById(string id)
    {
        try { return File.Exists(ManifestPath(id)) ? FcJson.Load<AiUpscaleJobState>(ManifestPath(id)) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Paths are normalized to full form, and the whole text is lowercased before hashing, so paths
    /// that differ only in letter case share an id.
    /// </summary>
    private static string StandaloneId(string input, string output, AiUpscaleProfile profile, AiVideoUpscaleTarget target)
        => HashId($"standalone\nrecipe={CurrentRecipeVersion}\npipeline={StandalonePipelineVersion}\n{Path.GetFullPath(input)}\n{Path.GetFullPath(output)}\n{profile}\n{target}");

    private static string ProjectId(string projectFile, AiUpscaleProfile profile)
        => HashId($"project4k\nrecipe={CurrentRecipeVersion}\n{Path.GetFullPath(projectFile)}\n{profile}");

    /// <summary>
    /// The SHA-256 of the lowercased UTF-8 text is taken as uppercase hex, cut to its first 20
    /// characters (80 bits), then lowercased to give the directory name.
    /// </summary>
    private static string HashId(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.ToLowerInvariant()))).Substring(0, 20).ToLowerInvariant();

    private static string RootForId(string id) => Path.Combine(JobsDirectory, id);
    private static string ManifestPath(string id) => Path.Combine(RootForId(id), "job.json");
}
