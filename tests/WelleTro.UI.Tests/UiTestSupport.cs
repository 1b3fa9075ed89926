/*
 * Shared plumbing for headless Avalonia UI tests. It provides a minimal app on the headless
 * platform and one session whose UI thread runs every test body. It also has helpers to find and
 * click controls in the logical tree, a temporary settings home, and a fake platform service that
 * records commands. Parallel runs are disabled for the assembly because TempHome changes a
 * process-wide environment variable and all tests share one session.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using WelleTro.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelleTro.UI.Tests;

/// <summary>
/// HeadlessUnitTestSession.StartNew uses this type's static BuildAvaloniaApp to configure the
/// headless application.
/// </summary>
public sealed class TestApp : Avalonia.Application
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Points the per-user settings folder (LocalApplicationData, read from XDG_DATA_HOME on Linux)
/// at a fresh temporary folder for one test.
/// </summary>
public sealed class TempHome : IDisposable
{
    /// <summary>
    /// Captured before the constructor changes the variable, so that Dispose can put it back.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public string Root { get; } = Directory.CreateTempSubdirectory("welletro-ui-").FullName;
    /// <summary>
    /// The settings files that StoreTests write by hand, such as recent-projects.json, go here
    /// under the data root.
    /// </summary>
    public string Settings => Path.Combine(Root, "data", "IxvoTro", "VideoStudio");

    public TempHome()
    {
        // Set before any store or session is created in the test, so they all resolve settings
        // under Root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Directory.CreateDirectory(Settings);
    }

    /// <summary>
    /// Creates Root/name/name.ftproject through a real ProjectSession save and returns the path the
    /// session reports.
    /// </summary>
    public string NewProject(string name)
    {
        var path = Path.Combine(Root, name, name + ".ftproject");
        var session = new ProjectSession();
        session.NewProject(name);
        session.Save(path);
        return session.FilePath!;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        // Deletion failures are ignored so cleanup never fails a test.
        try { Directory.Delete(Root, true); } catch { }
    }
}

#pragma warning disable CS0067
/// <summary>
/// ExecuteAsync records every request and always reports success. Of the events, only
/// OperationLogEmitted is ever raised, through Log; the others exist to satisfy the interface,
/// hence the suppressed unused-event warning around the class.
/// </summary>
public sealed class FakePlatform : IPlatformServices
{
    public PlatformHotkeyProfile Hotkeys { get; set; } = new();
    public List<PlatformCommandRequest> Requests { get; } = new();
    public bool IsWindows => false;
    public string PlatformName => "Test";
    public string ToolStatus => "";
    public string ChatGptProjectBindingStatus => "";
    public event EventHandler<PlatformProgressEventArgs>? ProgressChanged;
    public event EventHandler<string>? LogEmitted;
    public event EventHandler<PlatformLogEventArgs>? OperationLogEmitted;
    public event EventHandler<PlatformProjectBindingEventArgs>? ProjectBindingChanged;
    public event EventHandler<TimelinePlaybackEventArgs>? TimelinePlaybackChanged;
    public event EventHandler? ExitAllRequested;

    public Task<PlatformCommandResult> ExecuteAsync(PlatformCommandRequest request, CancellationToken cancellationToken = default)
    {
        Requests.Add(request);
        return Task.FromResult(PlatformCommandResult.Ok());
    }

    public Task<ProjectRuntimeSnapshot> GetRuntimeSnapshotAsync(string? projectPath, CancellationToken cancellationToken = default) => Task.FromResult(new ProjectRuntimeSnapshot());
    /// <summary>
    /// Returns whatever Hotkeys holds at call time, so tests set bindings before creating the
    /// window.
    /// </summary>
    public Task<PlatformHotkeyProfile> GetHotkeyProfileAsync(CancellationToken cancellationToken = default) => Task.FromResult(Hotkeys);
    public void CancelCurrentOperation() { }

    /// <summary>
    /// Lets a test push a diagnostic line as if the platform had emitted it for that operation.
    /// </summary>
    public void Log(string operationId, string command, string message)
        => OperationLogEmitted?.Invoke(this, new PlatformLogEventArgs { OperationId = operationId, Command = command, Message = message });
}
#pragma warning restore CS0067

public static class Ui
{
    /// <summary>
    /// One session for the whole test assembly, started on first use of Ui.
    /// </summary>
    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));

    /// <summary>
    /// The body runs on the session's UI thread. Blocking on the result turns it into a synchronous
    /// xUnit test and rethrows assertion failures.
    /// </summary>
    public static void Run(Func<Task> test) => Session.Dispatch(async () => { await test(); return true; }, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// First throws if nothing matches, which fails the test at the lookup.
    /// </summary>
    public static T Find<T>(ILogical root, Func<T, bool> match) => root.GetLogicalDescendants().OfType<T>().First(match);

    /// <summary>The control beside a form label, as DialogUi.FormGrid lays them out.</summary>
    public static T Field<T>(ILogical root, string label) where T : Control
    {
        var text = Find<TextBlock>(root, x => x.Text == label);
        var grid = (Grid)text.Parent!;
        // Label and field share a row of the same Grid, with the field in column 1. A label in row
        // 2 therefore yields the row-2, column-1 child of type T.
        return grid.Children.OfType<T>().First(x => Grid.GetRow(x) == Grid.GetRow(text) && Grid.GetColumn(x) == 1);
    }

    public static void Click(ILogical root, Func<string, bool> content)
    {
        // Raising ClickEvent bypasses pointer input. RunJobs then drains queued dispatcher work so
        // that handlers posted by the click have run before the test continues.
        Find<Button>(root, x => x.Content is string s && content(s)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }
}
