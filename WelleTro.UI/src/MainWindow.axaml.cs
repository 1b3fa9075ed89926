/*
 * The application's main window: its constructor builds the layout, restores preferences and
 * subscribes to session and platform events, marshalling them onto the UI thread. Closing goes one
 * of three ways. A user close with run-in-background enabled hides the window to the tray. A dirty
 * session cancels the close, asks whether to save or discard, and then closes again. Otherwise a
 * one-time shutdown stops the badge timer, saves the window bounds, clears queued diagnostics and
 * hands all cancellation to a thread-pool task, so the UI thread never waits on it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WelleTro.Application;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WelleTro.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The session whose Changed event triggers a refresh and an auto-save, and whose IsDirty flag
    /// decides whether closing must first ask about unsaved changes.
    /// </summary>
    private readonly ProjectSession _session;
    private readonly IPlatformServices _platform;
    private readonly RecentProjectsStore _recent = new();
    private readonly UiPreferencesStore _preferences = new();
    private readonly ObservableCollection<SourceRow> _sourceRows = new();
    private readonly ObservableCollection<TimelineRow> _timelineRows = new();
    /// <summary>
    /// Keys are compared ordinally without regard to case, so two ids that differ only in letter
    /// case share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _mcpTimelineChanges =
        new(StringComparer.OrdinalIgnoreCase);
    private ProjectRuntimeSnapshot _runtime = new();

    private readonly TextBox _projectPath = new()
    {
        PlaceholderText = "Type a project path or search recent projects…"
    };
    private readonly TextBlock _projectName = new() { FontSize = 15, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock _toolStatus = new() { Opacity = .72 };
    private readonly TextBlock _chatBindingText = new() { FontSize = 11, FontWeight = FontWeight.SemiBold };
    private readonly Border _chatBindingBadge = new()
    {
        CornerRadius = new CornerRadius(7),
        Padding = new Thickness(9, 5),
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock _status = new() { Text = "Open or create an WELTETEC project to begin." };
    private readonly ProgressBar _progress = new() { Width = 190, Minimum = 0, Maximum = 1, IsVisible = false };
    private readonly Button _cancel = new() { Content = "Cancel", IsEnabled = false, Padding = new Thickness(12, 6) };
    /// <summary>
    /// Multiple selection lets Ctrl/Shift-click gather several lines for copying; items and
    /// template are assigned in the constructor.
    /// </summary>
    private readonly ListBox _log = new() { SelectionMode = SelectionMode.Multiple };
    private readonly ObservableCollection<DiagnosticLine> _diagnosticRows = new();
    private DiagnosticFilter _diagnosticFilter = DiagnosticFilter.All;
    private readonly Button _diagnosticsAll = UiButton("All", false);
    private readonly Button _diagnosticsErrors = UiButton("Errors", false);
    private readonly Button _diagnosticsWarnings = UiButton("Warnings", false);
    private readonly Button _diagnosticsMessages = UiButton("Messages", false);
    private readonly Button _diagnosticsFilePaths = UiButton("Files", false);
    /// <summary>
    /// Pointer state kept between pointer events for the row drag described in the log's tooltip;
    /// the press is captured by the handler the constructor registers on the log.
    /// </summary>
    private PointerPressedEventArgs? _diagnosticDragPress;
    private DiagnosticLine? _diagnosticDragAnchor;
    private Point _diagnosticDragStart;
    private bool _diagnosticDragInProgress;
    private const double DiagnosticDragThreshold = 6.0;
    /// <summary>
    /// Lock for the diagnostics queues; shutdown clears the pending queue and the suppressed-count
    /// map under it, so any other code touching them must take the same lock.
    /// </summary>
    private readonly object _diagnosticsGate = new();
    private readonly Queue<DiagnosticLine> _pendingDiagnostics = new();
    private readonly Queue<DiagnosticLine> _visibleDiagnostics = new();
    private readonly Dictionary<string, DiagnosticOperation> _diagnosticOperations =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Button> _diagnosticOperationButtons =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly StackPanel _diagnosticOperationBar = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 5
    };
    private readonly Button _diagnosticsAllActivity = UiButton("All activity", false);
    private string _diagnosticOperationFilterId = "";
    private int _diagnosticsFlushScheduled;
    /// <summary>
    /// Size limits for the diagnostics pipeline; note that 1200 pending lines is 7.5 batches of
    /// 160, and the visible cap of 1600 is larger than the pending cap.
    /// </summary>
    private const int DiagnosticsBatchSize = 160;
    private const int MaxPendingDiagnostics = 1200;
    private const int MaxVisibleDiagnostics = 1600;
    /// <summary>
    /// Diagnostics past the pending cap are folded here by operation id, keeping a count and the
    /// operation's name, command and project path, instead of filling the pending queue.
    /// </summary>
    private readonly Dictionary<string, (int Count, string OperationName, string Command, string ProjectPath)>
        _suppressedPendingDiagnostics = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Columns are not generated from the row type, so BuildSourceColumns in the constructor is
    /// what gives this grid any columns; the same holds for the timeline grid.
    /// </summary>
    private readonly DataGrid _sources = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        SelectionMode = DataGridSelectionMode.Extended,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        CanUserSortColumns = true,
        CanUserResizeColumns = true,
        BorderThickness = new Thickness(1)
    };
    private readonly DataGrid _timeline = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        SelectionMode = DataGridSelectionMode.Extended,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        CanUserSortColumns = true,
        CanUserResizeColumns = true,
        BorderThickness = new Thickness(1)
    };
    private readonly TextBlock _overviewProject = new();
    private readonly TextBlock _overviewSources = new();
    private readonly TextBlock _overviewTimeline = new();
    private readonly StackPanel _overviewAudio = new() { Spacing = 6 };
    private readonly Border _overviewNarrationRow = new();
    private readonly Border _overviewBgmRow = new();
    private readonly Border _overviewSourceAudioRow = new();
    private readonly TextBlock _overviewNarrationStatus = new();
    private readonly TextBlock _overviewBgmStatus = new();
    private readonly TextBlock _overviewSourceAudioStatus = new();
    private readonly TextBlock _overviewDownloads = new();
    private readonly Border _overviewEmptyState = new() { IsVisible = false };
    private readonly StackPanel _overviewDashboard = new() { Spacing = 14, IsVisible = false };
    private readonly Border _historyPanel = new()
    {
        IsVisible = false
    };
    private readonly Button _projectOpen = UiButton("Open Project…", true);
    private readonly Button _projectSave = UiButton("Save");
    private readonly CheckBox _autoSave = new()
    {
        Content = "Auto-save",
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Guard raised while the constructor copies the saved preference into the checkbox; the
    /// auto-save menu handler returns early while it is set, so seeding the controls never toggles
    /// the preference.
    /// </summary>
    private bool _syncingAutoSaveControls;
    private readonly MenuItem _autoSaveMenuItem = new();
    private readonly MenuItem _runInBackgroundMenuItem = new();
    private readonly MenuItem _startWithWindowsMenuItem = new();
    private readonly Button _sourceAddUrl = UiButton("Add URL…");
    private readonly Button _sourceAddLocal = UiButton("Add Local Media…");
    private readonly Button _sourceEdit = UiButton("Edit Selected…");
    private readonly Button _sourceWeb = UiButton("Webpage Images…");
    private readonly Button _sourceCapture = UiButton("Capture Source…");
    private readonly Button _sourceCheck = UiButton("Check Availability");
    private readonly Button _sourceScout = UiButton("Scout Sources", true);
    private readonly Button _sourceRequired = UiButton("Download Required Footage");
    private readonly Button _sourceDownload = UiButton("Download Full Sources");
    private readonly Button _sourceCancel = UiButton("Cancel Source Work");
    private readonly Button _timelineWatch = UiButton("Watch Full Video / Follow Timeline");
    private readonly Button _timelineLive = UiButton("Live Cut Preview (No Render)", true);
    private readonly Button _timelineBrowserReview = UiButton("Open Browser Review");
    private readonly Button _timelineAudio = UiButton("Project Audio & Subtitles…");
    private readonly Button _timelineNarration = UiButton("Edit Narration…");
    private readonly CheckBox _ripple = new()
    {
        Content = "Ripple later clips when duration changes",
        IsChecked = true
    };
    private bool _busy;
    private string _foregroundCommand = "";
    /// <summary>
    /// Cancellation sources for the current foreground command and source transfer; shutdown takes
    /// and nulls both before cancelling them off the UI thread.
    /// </summary>
    private CancellationTokenSource? _foregroundCts;
    private bool _sourceTransferBusy;
    private CancellationTokenSource? _sourceTransferCts;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can make shutdown run exactly once even if
    /// Closing is raised more than once.
    /// </summary>
    private int _shutdownRequested;
    private PlatformProgressEventArgs? _lastSourceProgress;
    private readonly Dictionary<string, PlatformProgressEventArgs> _sourceProgressById =
        new(StringComparer.OrdinalIgnoreCase);
    private int _transientStatusGeneration;
    private string? _startupRevision;
    private PlatformHotkeyProfile _hotkeys = new();
    private string? _playingTimelineItemId;
    private string? _playingTimelineProjectPath;
    /// <summary>
    /// Set once the unsaved-changes prompt has been answered, so the Close() that follows passes
    /// straight to shutdown instead of prompting again.
    /// </summary>
    private bool _allowCloseAfterUnsavedResolution;
    private bool _unsavedClosePromptActive;
    /// <summary>
    /// Set only by the platform's exit-all request; it makes a close skip the hide-to-tray branch,
    /// and is cleared again if the unsaved-changes prompt is cancelled.
    /// </summary>
    private bool _explicitExitRequested;
    private bool _initialOpenHandled;
    private readonly bool _windowsStartupBackground;
    private readonly SavedWindowBounds? _restoredBounds;
    private TrayIcon? _backgroundTrayIcon;
    private bool _chatProjectSyncInFlight;
    /// <summary>
    /// Ticks every 750 ms to re-read the chat binding badge; stopped first thing at shutdown.
    /// </summary>
    private readonly DispatcherTimer _chatBindingTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(750)
    };
    private readonly List<Button> _historyButtons = new();
    private List<RecentProjectEntry> _historyEntries = new();
    /// <summary>
    /// -1 lies outside every list index, so it marks no selected history entry.
    /// </summary>
    private int _historySelectedIndex = -1;
    private string _historyOriginalText = "";
    private bool _historyUpdating;

    public MainWindow(ProjectSession session, IPlatformServices platform, string? startupProject = null,
        string? startupRevision = null, bool windowsStartupBackground = false)
    {
        _session = session;
        _platform = platform;
        _startupRevision = startupRevision;
        _windowsStartupBackground = windowsStartupBackground;
        // Saved bounds are read once here and applied when the window opens, since Position and
        // WindowState set before Opened would be overwritten by the initial layout of Width and
        // Height below.
        _restoredBounds = _preferences.WindowBounds;
        _syncingAutoSaveControls = true;
        _autoSave.IsChecked = _preferences.AutoSaveProjectChanges;
        _syncingAutoSaveControls = false;
        UpdateAutoSaveMenuHeader();
        // The click flips the stored preference rather than reading the menu item, so the result
        // does not depend on any check state the menu shows.
        _autoSaveMenuItem.Click += async (_, _) =>
        {
            if (_syncingAutoSaveControls) return;
            await SetAutoSaveEnabledAsync(!_preferences.AutoSaveProjectChanges);
        };
        UpdateBackgroundStartupMenuHeaders();
        _runInBackgroundMenuItem.Click += (_, _) => SetRunInBackground(!_preferences.RunInBackground);
        // The startup entry goes through the platform first; the preference follows only when it
        // succeeded.
        _startWithWindowsMenuItem.Click += OnStartWithWindowsClick;
        Title = "WelleTro 1.0.14";
        Width = 1420; Height = 900; MinWidth = 1040; MinHeight = 700;
        // Both taskbar and activation are suppressed and a tray icon is created first, so the user
        // still has a way back to a window that starts hidden.
        if (_windowsStartupBackground)
        {
            // A Windows startup item begins in the tray instead of stealing
            // focus, covering the foreground app, or occupying the taskbar.
            ShowInTaskbar = false;
            ShowActivated = false;
            EnsureBackgroundTrayIcon();
        }
        _log.ItemsSource = _diagnosticRows;
        // The template falls back to empty text and black when a row or its brush is null.
        _log.ItemTemplate = new FuncDataTemplate<DiagnosticLine>((line, _) => new TextBlock
        {
            Text = line?.Text ?? "",
            Foreground = line?.Foreground ?? Brushes.Black,
            FontFamily = "Consolas",
            FontSize = 12,
            TextWrapping = TextWrapping.NoWrap
        });
        // handledEventsToo is needed because the list's own item selection may mark the press
        // handled before it bubbles here; without it, presses on rows would never reach the drag
        // code.
        _log.AddHandler(InputElement.PointerPressedEvent,
            BeginDiagnosticRowPointerPressed,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        Content = BuildUi();
        EnableOverflowToolTip(_status);
        // Prevent a single long status/progress line from stretching the whole
        // window horizontally. Show bounded lines with tooltips and scrollbars.
        ScrollViewer.SetVerticalScrollBarVisibility(_log, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(_log, ScrollBarVisibility.Auto);
        _log.ContextMenu = BuildDiagnosticsContextMenu();
        ToolTip.SetTip(_log, "Ctrl/Shift-click to select multiple lines. Ctrl+C copies selected lines. Double-click a path to reveal it; drag from anywhere across a file/path row to attach or copy the real filesystem item.");
        // Columns are built after BuildUi has placed the grids, and WireEvents runs last, once
        // every control exists.
        BuildSourceColumns(); BuildTimelineColumns(); WireEvents();
        // Changed may be raised off the UI thread, so both the refresh and the auto-save are
        // posted; the auto-save task is discarded, so its failures are not observed here.
        _session.Changed += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            Refresh();
            _ = AutoSaveIfEnabledAsync();
        });
        // QueuePlatformLog is safe on any thread; it batches lines and posts their flush itself.
        _platform.OperationLogEmitted += (_, e) => QueuePlatformLog(e);
        _platform.ProjectBindingChanged += OnChatProjectBinding;
        _platform.ProgressChanged += OnProgress;
        _platform.TimelinePlaybackChanged += OnTimelinePlayback;
        // Marking the exit as explicit before Close() keeps MainWindowClosing from hiding the
        // window to the tray.
        _platform.ExitAllRequested += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            _explicitExitRequested = true;
            Close();
        });
        // Broker ownership can move between windows at any time, so the MCP badge is re-read on a
        // timer. The timer is stopped at shutdown, before the window is torn down.
        _chatBindingTimer.Tick += (_, _) => RefreshChatBindingBadge();
        // Bounds are applied before OnLoaded so any startup work sees the restored size and
        // position.
        Opened += (_, _) =>
        {
            if (_restoredBounds is { } bounds)
            {
                Position = bounds.Position;
                Width = bounds.Width;
                Height = bounds.Height;
                WindowState = bounds.WindowState;
            }
            // Startup opening, hotkeys, onboarding, the startup revision and hiding a
            // background-start window to the tray all run from OnLoaded, once.
            OnLoaded(startupProject);
        };
        Closing += MainWindowClosing;
    }

    /// <summary>
    /// An async void handler: e.Cancel is read when the handler first yields, so every branch sets
    /// Cancel before its first await, and only the unsaved-changes branch awaits at all.
    /// </summary>
    private async void MainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Only a user-initiated close is turned into hiding. For example, the Close() raised by
        // ExitAllRequested is programmatic and explicit, so it falls through to the later checks.
        if (_preferences.RunInBackground && !_explicitExitRequested &&
            e.CloseReason == WindowCloseReason.WindowClosing && !e.IsProgrammatic)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        // This is reached a second time after the prompt: the Close() at the end of this method
        // re-enters with _allowCloseAfterUnsavedResolution set and goes to shutdown.
        if (_allowCloseAfterUnsavedResolution || !_session.IsDirty)
        {
            BeginNonBlockingShutdown();
            return;
        }

        // Never block the close message itself. Windows treats controls as
        // unresponsive while their native thread is waiting, even if a later
        // modal dialog could otherwise be answered. Cancel first, then let
        // Avalonia queue the save/discard decision normally.
        e.Cancel = true;
        // A second close attempt while the dialog is open has already been cancelled above and
        // adds no second prompt.
        if (_unsavedClosePromptActive) return;
        _unsavedClosePromptActive = true;
        try
        {
            // On cancel, the explicit-exit flag is reset so a later user close with
            // run-in-background hides to the tray again instead of exiting.
            if (!await ResolveUnsavedChangesAsync("exit WELTETEC"))
            {
                _explicitExitRequested = false;
                return;
            }
            _allowCloseAfterUnsavedResolution = true;
            Close();
        }
        finally
        {
            // Cleared in finally so an exception from the prompt cannot leave every later close
            // silently cancelled.
            _unsavedClosePromptActive = false;
        }
    }

    private void BeginNonBlockingShutdown()
    {
        // The first caller sets the flag and continues; any later caller sees 1 and returns at
        // once.
        if (Interlocked.Exchange(ref _shutdownRequested, 1) != 0) return;

        // No user-facing status or diagnostics should race window destruction.
        _chatBindingTimer.Stop();
        // A minimised window has no useful position to restore, so the last saved bounds stay.
        if (WindowState != WindowState.Minimized)
            _preferences.SetWindowBounds(new SavedWindowBounds(Position.X, Position.Y, Width, Height, WindowState));
        DisposeBackgroundTrayIcon();
        // The tokens are taken into locals and the fields nulled on the UI thread, so nothing else
        // cancels or reuses them while the background task cancels the captured instances.
        var foregroundCts = _foregroundCts;
        var sourceTransferCts = _sourceTransferCts;
        _foregroundCts = null;
        _sourceTransferCts = null;
        // Pending diagnostics are dropped under the same lock used by the queueing side, so no
        // batch is flushed into a window being destroyed.
        lock (_diagnosticsGate)
        {
            _pendingDiagnostics.Clear();
            _suppressedPendingDiagnostics.Clear();
        }

        // Never await Windows/native cancellation, log sinks or service cleanup
        // on the UI thread. Closing must remain immediate even if a service is
        // waiting on a network, project lock or native media operation.
        Task.Run(() =>
        {
            // Each cancellation has its own try block, so an exception from one token or from the
            // platform call does not skip the others, and nothing is rethrown from the task.
            try { foregroundCts?.Cancel(); } catch { }
            try { sourceTransferCts?.Cancel(); } catch { }
            try { _platform.CancelCurrentOperation(); } catch { }
        });
    }
}
