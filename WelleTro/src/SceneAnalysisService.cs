using System.IO.Compression;
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// Scene Analysis for the bridge: builds the package with SceneAnalysisPackageService, unpacks it
/// into a new run folder under the internal bridge folder and publishes that folder through
/// latest_scene_analysis_dir.txt, the pointer that the index tools and candidate discovery read.
/// </summary>
public sealed class SceneAnalysisService
{
    private readonly Workspace _workspace;
    private readonly Action<string> _log;

    public SceneAnalysisService(Workspace workspace, Action<string> log)
    {
        _workspace = workspace;
        _log = log;
    }

    public Task<SceneAnalysisResult> AnalyzeRenderReadyAsync(FcProject project, IReadOnlyCollection<string>? sourceIds = null,
        CancellationToken ct = default, Action<SceneAnalysisProgressInfo>? progress = null)
        => RunAsync((service, state, zip) => service.CreateAsync(project, state, zip, sourceIds, ct), progress);

    /// <summary>
    /// A semantic/director project is analysed over its sources' download windows; any other
    /// project over every registered source.
    /// </summary>
    public Task<SceneAnalysisResult> AnalyzeAsync(FcProject project, CancellationToken ct = default, Action<SceneAnalysisProgressInfo>? progress = null)
    {
        var document = ProjectDocument.Load(_workspace.ProjectFile);
        return document.Kind == ProjectRecipeKind.SemanticDirector && document.SemanticProject is { } semantic
            ? RunAsync((service, state, zip) => service.CreateAsync(semantic, state, zip, ct), progress)
            : RunAsync((service, state, zip) => service.CreateAsync(project, state, zip, null, ct), progress);
    }

    private async Task<SceneAnalysisResult> RunAsync(Func<SceneAnalysisPackageService, FcProjectState, string, Task<string>> create, Action<SceneAnalysisProgressInfo>? progress)
    {
        var bridge = Path.Combine(_workspace.InternalDir, "bridge");
        var runsRoot = Path.Combine(bridge, "scene_analysis_runs");
        var run = Path.Combine(runsRoot, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(run);
        var zip = run + ".zip";
        var service = new SceneAnalysisPackageService(_workspace, new ToolLocator(), _log, progress);
        try
        {
            await create(service, _workspace.LoadState(), zip).ConfigureAwait(false);
            ZipFile.ExtractToDirectory(zip, run, true);
        }
        catch
        {
            try { Directory.Delete(run, true); } catch { }
            throw;
        }
        // The pointer is relative to the bridge folder and replaced in one move, so readers never
        // see a half-written path or an unfinished run.
        var pointer = Path.Combine(bridge, "latest_scene_analysis_dir.txt");
        File.WriteAllText(pointer + ".tmp", Path.GetRelativePath(bridge, run).Replace('\\', '/'));
        File.Move(pointer + ".tmp", pointer, overwrite: true);
        File.Copy(zip, Path.Combine(bridge, "latest_scene_analysis.zip"), overwrite: true);

        var index = JsonSerializer.Deserialize<SceneAnalysisIndex>(File.ReadAllText(Path.Combine(run, "scene_index.json")), FcJson.Options)
            ?? throw new InvalidOperationException("scene_index.json could not be read.");
        _log($"✓ Scene Analysis published: {run} ({index.Windows.Count} window(s), {index.Windows.Sum(x => x.Sheets.Count)} sheet(s)).");
        return new SceneAnalysisResult
        {
            Directory = run,
            ProjectName = index.ProjectName,
            ProjectKind = index.ProjectKind,
            SamplingIntervalSeconds = index.SamplingIntervalSeconds,
            Windows = index.Windows
        };
    }
}
