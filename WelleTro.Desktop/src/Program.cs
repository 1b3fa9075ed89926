/*
 * Starts the desktop application and also provides a paged viewer for rendered alignment review
 * sheets. Main repairs existing Windows registrations and then requires the bundled host
 * executable to pass a licence check. After that it either hands Explorer verbs to that host
 * process or starts Avalonia. DesktopApp reads the same arguments to choose the first window: an
 * alignment review window, a hand-off to an already open project window, an early shutdown for a
 * duplicate background launch, or the main window. The review window moves through cues in steps
 * of PageSize, and each step renders and displays one sheet image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using WelleTro.Application;
using WelleTro.UI;
using Microsoft.Win32;
using System.Linq;

namespace WelleTro.Desktop;

/// <summary>
/// Avalonia window that pages through the rendered alignment review sheets of a render-ready project.
/// </summary>
internal sealed class AlignmentReviewWindow : Window
{
    private readonly Workspace _workspace;
    private readonly FcProject _project;
    private readonly McpAlignmentReviewService _review;
    private readonly Image _image = new() { Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
    private readonly TextBlock _status = new() { Margin = new Avalonia.Thickness(12,7), FontWeight = Avalonia.Media.FontWeight.SemiBold };
    private readonly Button _next = new() { Content = "Next page", MinWidth = 120, Margin = new Avalonia.Thickness(8) };
    private readonly Button _previous = new() { Content = "Previous page", MinWidth = 120, Margin = new Avalonia.Thickness(8) };
    /// <summary>
    /// _startCue is the 1-based first cue of the current page, and _total is refreshed from every
    /// loaded page. Because _total starts at 1, Next cannot advance before the first load: 1 + 8
    /// &lt;= 1 is false.
    /// </summary>
    private int _startCue = 1; private const int PageSize = 8; private int _total = 1;

    public AlignmentReviewWindow(string projectPath, int startCue = 1)
    {
        _workspace = new Workspace(projectPath);
        var document = ProjectDocument.Load(projectPath);
        // The check runs before any control is built, so a project that is not render-ready never
        // produces a window.
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null) throw new InvalidOperationException("Rendered Alignment Review requires a render-ready project.");
        _project = document.RenderProject;
        // The service gets a progress callback that discards every message.
        _review = new McpAlignmentReviewService(_workspace, new ToolLocator(null), _ => { });
        // A start of 0 or -5 is clamped to cue 1.
        _startCue = Math.Max(1, startCue);
        Title = "WELTETEC Rendered Alignment Review"; Width = 1500; Height = 980; MinWidth = 900; MinHeight = 650; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AutomationProperties.SetAutomationId(_previous, "AlignmentReviewPrevious"); AutomationProperties.SetAutomationId(_next, "AlignmentReviewNext"); AutomationProperties.SetAutomationId(_status, "AlignmentReviewStatus"); AutomationProperties.SetAutomationId(_image, "AlignmentReviewImage");
        // Both buttons dock left in the order they are added, and the status text, as the last
        // child, fills the remaining width.
        var toolbar = new DockPanel { LastChildFill = true }; DockPanel.SetDock(_previous, Dock.Left); DockPanel.SetDock(_next, Dock.Left); toolbar.Children.Add(_previous); toolbar.Children.Add(_next); toolbar.Children.Add(_status);
        // The image takes the star row, so it gets all the height the auto-sized toolbar row at
        // the bottom does not use.
        var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto") }; Grid.SetRow(_image,0); Grid.SetRow(toolbar,1); layout.Children.Add(_image); layout.Children.Add(toolbar); Content = layout;
        // Previous moves back one page but not below cue 1, so 17 becomes 9, and 5 becomes max(1,
        // -3) = 1.
        _previous.Click += async (_,_) => { if (_startCue > 1) { _startCue = Math.Max(1,_startCue-PageSize); await LoadPageAsync(); } };
        // Next only advances when the following page starts within the total. With start 9 and a
        // total of 16, 17 <= 16 fails; with a total of 17 it moves to 17.
        _next.Click += async (_,_) => { if (_startCue + PageSize <= _total) { _startCue += PageSize; await LoadPageAsync(); } };
        // The first sheet is loaded when the window opens, not in the constructor.
        Opened += async (_,_) => await LoadPageAsync();
    }
    private async Task LoadPageAsync()
    {
        try
        {
            // Both buttons are disabled during a load so that a click cannot start an overlapping
            // render; only a successful load enables them again.
            _next.IsEnabled = false; _previous.IsEnabled = false; _status.Text = $"Loading cues {_startCue}…";
            // _total is taken from the rendered page, so the Next handler always compares against
            // the latest cue count.
            var page = await _review.CreateRenderedSheetAsync(_project, _startCue, PageSize, CancellationToken.None); _total = page.TotalCues;
            // The new bitmap is assigned before the old one is disposed, so the image never shows
            // a disposed bitmap.
            var old = _image.Source as Avalonia.Media.Imaging.Bitmap; _image.Source = new Avalonia.Media.Imaging.Bitmap(page.Path); old?.Dispose();
            Title = $"WELTETEC Rendered Alignment Review — cues {page.StartCue}–{page.StartCue + page.CueCount - 1} of {page.TotalCues}";
            // With StartCue 9 and CueCount 8 the range reads 9–16, and Next is enabled when 9 + 8
            // = 17 <= TotalCues.
            _status.Text = $"Cues {page.StartCue}–{page.StartCue + page.CueCount - 1} of {page.TotalCues} • ACTUAL encoded preview"; _previous.IsEnabled = page.StartCue > 1; _next.IsEnabled = page.StartCue + page.CueCount <= page.TotalCues;
        }
        catch (Exception exception) { _status.Text = "Alignment review failed: " + exception.Message; _next.IsEnabled = false; }
    }
}

internal static class Program
{
    /// <summary>
    /// The registration refreshes run on every launch, before the licence gate. A failed check ends
    /// Main with no UI and no forwarding.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        WindowsTaskbarIdentity.Apply();
        // Repair registration directly: the bridge can be unavailable while Help/About must still report
        // the current executable as the WELTETEC default, and this method is safe to run repeatedly.
        RefreshCurrentProjectFileAssociations();
        RefreshExistingExplorerIntegrations();
        RefreshExistingWindowsStartupRegistration();
        if (!CheckLicenceWithWindowsHost()) return;

        if (ShouldForwardToWindowsHost(args))
        {
            ForwardToWindowsHost(args);
            return;
        }

        BuildAvaloniaApp(args).StartWithClassicDesktopLifetime(args);
    }

    private static bool CheckLicenceWithWindowsHost()
    {
        // The licence passes only when the host exists, starts, and exits with code 0. A missing
        // host, a failed start, or any exception counts as a failure.
        var hostPath = Path.Combine(AppContext.BaseDirectory, "WindowsHost", "WelleTro.WindowsHost.exe");
        if (!File.Exists(hostPath)) return false;
        // A null process leaves p?.ExitCode as null, which does not equal 0, so that case also
        // fails the check.
        try { using var p = Process.Start(new ProcessStartInfo(hostPath, "--licence-check") { UseShellExecute = false }); p?.WaitForExit(); return p?.ExitCode == 0; }
        catch { return false; }
    }

    /// <summary>
    /// Registers the current executable for project files whenever its registration is missing or incomplete.
    /// </summary>
    private static void RefreshCurrentProjectFileAssociations()
    {
        // Exceptions are swallowed so that registry trouble cannot stop startup.
        try { if (!FileAssociationService.IsCurrentExecutableRegistrationComplete()) FileAssociationService.RegisterCurrentExecutable(); }
        catch { }
    }

    /// <summary>
    /// Repair an already-installed Explorer AI upscale command that is out of date; a missing registration
    /// is never created here.
    /// </summary>
    private static void RefreshExistingExplorerIntegrations()
    {
        try
        {
            // The menu is rewritten only when it is already registered but out of date. It is
            // never created here.
            if (FileAssociationService.IsExplorerAiUpscaleMenuRegistered() && !FileAssociationService.IsExplorerAiUpscaleMenuCurrent())
                FileAssociationService.RegisterExplorerAiUpscaleMenu();
        }
        catch { }
    }

    /// <summary>
    /// Preserve an already-enabled Windows login entry, but rewrite an entry that lacks the background flag so
    /// that it starts the stable executable in the background. This never creates a new startup entry.
    /// </summary>
    private static void RefreshExistingWindowsStartupRegistration()
    {
        try
        {
            using var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            // The method stops when the Run key or the value is absent, or when the value is not a
            // non-blank string.
            if (runKey?.GetValue(@"WelleTro") is not string existing || string.IsNullOrWhiteSpace(existing)) return;
            // A value that already carries the flag, in any letter case, is left unchanged.
            if (existing.Contains("--windows-startup-background", StringComparison.OrdinalIgnoreCase)) return;

            var executable = WindowsPlatformServices.ResolveStableStartupExecutable();
            // The entry is not rewritten to point at an executable that does not exist.
            if (!File.Exists(executable)) return;
            // The executable path is quoted, so a path that contains spaces still parses as a
            // single argument.
            runKey.SetValue(@"WelleTro", $"\"{executable}\" --windows-startup-background", RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>
    /// Each flag matches case-insensitively and in any argument position.
    /// </summary>
    private static bool ShouldForwardToWindowsHost(IReadOnlyList<string> args)
        => args.Any(a => a.Equals("--thumbnail-composer-explorer", StringComparison.OrdinalIgnoreCase)
           || a.Equals("--ai-upscale-explorer", StringComparison.OrdinalIgnoreCase)
           || a.Equals("--normalize-narration-explorer", StringComparison.OrdinalIgnoreCase));

    private static void ForwardToWindowsHost(IEnumerable<string> args)
    {
        // If the host is missing, the verb is dropped silently and Main still returns without
        // starting the UI.
        var hostPath = Path.Combine(AppContext.BaseDirectory, "WindowsHost", "WelleTro.WindowsHost.exe");
        if (!File.Exists(hostPath)) return;
        var psi = new ProcessStartInfo(hostPath) { UseShellExecute = false };
        // ArgumentList passes each argument separately and handles the quoting for each one.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        // Waiting keeps this process alive until the host finishes the Explorer verb.
        p?.WaitForExit();
    }

    private static AppBuilder BuildAvaloniaApp(string[] args)
        => AppBuilder.Configure(() => new DesktopApp(args))
            .UsePlatformDetect()
            .LogToTrace();
}

internal sealed class DesktopApp : Avalonia.Application
{
    /// <summary>
    /// The command-line arguments are kept so that OnFrameworkInitializationCompleted can choose
    /// the first window.
    /// </summary>
    private readonly string[] _args;

    public DesktopApp(string[] args) => _args = args;

    public override void Initialize()
    {
        // The Fluent theme is added before the DataGrid's own Fluent styles are included.
        Styles.Add(new FluentTheme());
        // DataGrid's own Fluent styles provide the edit-mode chrome.
        Styles.Add(new StyleInclude(new Uri("avares://WelleTro.Desktop/"))
        {
            Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // The first argument that is an existing file with a project path type is used;
            // revisionPath applies the same rule for revision files.
            var projectPath = _args.FirstOrDefault(a => File.Exists(a) && ProjectFileTypes.IsProjectPath(a));
            var revisionPath = _args.FirstOrDefault(a => File.Exists(a) && ProjectFileTypes.IsRevisionPath(a));
            var background = _args.Any(a => a.Equals("--windows-startup-background", StringComparison.OrdinalIgnoreCase));
            if (_args.Any(a => a.Equals("--alignment-review", StringComparison.OrdinalIgnoreCase)))
            {
                var cueStart = 1;
                var startIndex = Array.FindIndex(_args, a => a.Equals("--alignment-review-start", StringComparison.OrdinalIgnoreCase));
                // For example, "--alignment-review-start 17" gives 17 and "0" gives 1. A missing
                // or non-numeric value keeps cue 1.
                if (startIndex >= 0 && startIndex + 1 < _args.Length && int.TryParse(_args[startIndex + 1], out var start)) cueStart = Math.Max(1, start);
                // Without a project the shutdown is queued on the UI dispatcher instead of running
                // inside this callback.
                if (string.IsNullOrWhiteSpace(projectPath)) { Dispatcher.UIThread.Post(() => lifetime.Shutdown()); return; }
                var review = new AlignmentReviewWindow(projectPath, cueStart);
                ApplyPrimaryWindowIcon(review);
                lifetime.MainWindow = review;
                // This branch returns early, so it calls the base method itself.
                base.OnFrameworkInitializationCompleted();
                return;
            }
            // A foreground launch with a project hands that project to an already open window, if
            // one is found, and this instance then exits. Background launches skip this check.
            if (!background && !string.IsNullOrWhiteSpace(projectPath) && ProjectWindowActivationService.TryActivateExistingProject(projectPath))
            {
                Dispatcher.UIThread.Post(() => lifetime.Shutdown());
                return;
            }
            // A duplicate Run-key launch must not start a second background UI while one is already live.
            if (background && BridgeInstanceCoordinator.HasLiveBackgroundStartupUi)
            {
                Dispatcher.UIThread.Post(() => lifetime.Shutdown());
                return;
            }

            // The background flag reaches both the platform services and the main window.
            var platform = new WindowsPlatformServices(background);
            var window = new MainWindow(new ProjectSession(), platform, projectPath,
                revisionPath, background);
            ApplyPrimaryWindowIcon(window);
            lifetime.MainWindow = window;
            // Release UI ownership when the application exits.
            lifetime.Exit += (_, _) => BridgeInstanceCoordinator.ReleaseUiOwnership();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The EXE resource already contains AppIcon.ico, but this output copy is the file Avalonia can
    /// load directly. Binding it at startup keeps the custom title icon and taskbar entry consistent.</summary>
    private static void ApplyPrimaryWindowIcon(Window window)
    {
        // A missing file or a failed load leaves the window's default icon in place.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "WelleTro.ico");
        if (!File.Exists(iconPath)) return;
        try { window.Icon = new WindowIcon(iconPath); } catch { }
    }
}
