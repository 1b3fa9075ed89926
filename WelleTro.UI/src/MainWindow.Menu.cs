/*
 * Builds the main window's whole visual tree in code. BuildUi stacks a menu bar, project bar,
 * history panel, tab area, a resizable diagnostics panel and a status bar into one seven-row grid.
 * BuildMenu fills the top-level menus: most items pass a dotted command key to RunPlatformAsync,
 * and the rest call window methods directly. BuildProjectBar lays out the project path box,
 * chat-binding badge and the Recent/Open/Save/auto-save controls. Many controls here are existing
 * fields that these methods only place and wire with +=, so each extra call would attach another
 * handler to the same control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelleTro.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the root grid that becomes the window's content; each child is placed with
    /// Grid.SetRow before it is added, so reordering rows means changing both the RowDefinitions
    /// string and the SetRow indexes.
    /// </summary>
    private Control BuildUi()
    {
        // Rows: 0 menu, 1 project bar, 2 history panel, 3 tabs taking all leftover height (*), 4 a
        // 6-pixel splitter, 5 the diagnostics panel starting at 170 pixels, 6 the status bar; the
        // three Auto rows size to their content.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,6,170,Auto"), Background = new SolidColorBrush(Color.FromRgb(247, 248, 250)) };
        // Only the bottom edge gets a 1-pixel border, giving a single divider line under the menu
        // bar.
        var menu = new Border { Background = Brushes.White, BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = SubtleBorderBrush(), Padding = new Thickness(10, 2), Child = BuildMenu() };
        Grid.SetRow(menu, 0); root.Children.Add(menu);

        var projectBar = BuildProjectBar();
        Grid.SetRow(projectBar, 1); root.Children.Add(projectBar);
        // The history panel gets its own Auto row between the project bar and the tabs, so its
        // height comes from its content and the tabs below absorb the difference.
        var historyPanel = BuildProjectHistoryPanel();
        Grid.SetRow(historyPanel, 2); root.Children.Add(historyPanel);

        // The order of Items.Add calls is the left-to-right order of the tabs.
        var tabs = new TabControl { Margin = new Thickness(14, 2, 14, 0) };
        tabs.Items.Add(EditorTab("Overview", BuildOverview()));
        tabs.Items.Add(EditorTab("Sources", BuildSourcesTab()));
        tabs.Items.Add(EditorTab("Timeline", BuildTimelineTab()));
        tabs.Items.Add(EditorTab("Workflow", BuildWorkflowGuide()));
        Grid.SetRow(tabs, 3); root.Children.Add(tabs);

        var bottomPanel = new Border { Margin = new Thickness(14, 8, 14, 0), Padding = new Thickness(12, 9), Background = Brushes.White, BorderThickness = new Thickness(1), BorderBrush = SubtleBorderBrush(), CornerRadius = new CornerRadius(9) };
        // Inside the diagnostics panel: row 0 holds the title and filter buttons, row 1 the
        // operation filter strip, and row 2 the log, which takes the remaining height.
        var bottomStack = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), RowSpacing = 6 };
        var diagnosticFilters = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        diagnosticFilters.Children.Add(new TextBlock { Text = "Diagnostics & activity", FontWeight = FontWeight.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        var filterButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        // The five severity/file-path filter buttons share one compact padding, matching the Copy,
        // Export and Clear buttons added after them.
        foreach (var item in new[] { _diagnosticsAll, _diagnosticsErrors, _diagnosticsWarnings, _diagnosticsMessages, _diagnosticsFilePaths })
            item.Padding = new Thickness(9, 3);
        ToolTip.SetTip(_diagnosticsFilePaths, "Show created/output/referenced file and folder rows. Double-click a row to reveal it in File Explorer.");
        // Each filter button routes its click to SetDiagnosticsFilter with its own
        // DiagnosticFilter value; the buttons' displayed state is set through
        // UpdateDiagnosticsFilterButtons, which runs once at the end of this setup.
        _diagnosticsAll.Click += (_, _) => SetDiagnosticsFilter(DiagnosticFilter.All);
        _diagnosticsErrors.Click += (_, _) => SetDiagnosticsFilter(DiagnosticFilter.Errors);
        _diagnosticsWarnings.Click += (_, _) => SetDiagnosticsFilter(DiagnosticFilter.Warnings);
        _diagnosticsMessages.Click += (_, _) => SetDiagnosticsFilter(DiagnosticFilter.Messages);
        _diagnosticsFilePaths.Click += (_, _) => SetDiagnosticsFilter(DiagnosticFilter.FilePaths);
        filterButtons.Children.Add(_diagnosticsAll);
        filterButtons.Children.Add(_diagnosticsErrors);
        filterButtons.Children.Add(_diagnosticsWarnings);
        filterButtons.Children.Add(_diagnosticsMessages);
        filterButtons.Children.Add(_diagnosticsFilePaths);
        var copyDiagnostics = UiButton("Copy", false);
        copyDiagnostics.Padding = new Thickness(9, 3);
        // The handler awaits the copy so the window's async call runs on the click; the tooltip
        // states the rule: selected rows if any, otherwise everything visible under the current
        // filter.
        copyDiagnostics.Click += async (_, _) => await CopySelectedOrVisibleDiagnosticsAsync();
        ToolTip.SetTip(copyDiagnostics, "Copies selected diagnostics. If nothing is selected, copies everything visible under the current filter.");
        filterButtons.Children.Add(copyDiagnostics);
        var exportDiagnostics = UiButton("Export…", false);
        exportDiagnostics.Padding = new Thickness(9, 3);
        exportDiagnostics.Click += async (_, _) => await ExportDiagnosticsAsync(false);
        // Unlike Copy, Export is described as writing all retained diagnostics, not only what the
        // current filter shows.
        ToolTip.SetTip(exportDiagnostics, "Save all retained diagnostics to a text file that can be attached to a support/chat message.");
        filterButtons.Children.Add(exportDiagnostics);
        var clearDiagnostics = UiButton("Clear", false);
        clearDiagnostics.Padding = new Thickness(9, 3);
        clearDiagnostics.Click += (_, _) => ClearDiagnostics();
        filterButtons.Children.Add(clearDiagnostics);
        // Placing the button strip in the Auto column keeps it right-aligned, while the title text
        // stays in the star column on the left.
        Grid.SetColumn(filterButtons, 1);
        diagnosticFilters.Children.Add(filterButtons);
        bottomStack.Children.Add(diagnosticFilters);
        // The "all activity" button is the first child of the operation bar; calling
        // SetDiagnosticOperationFilter with an empty name is how it selects that view.
        _diagnosticsAllActivity.Padding = new Thickness(9, 3);
        _diagnosticsAllActivity.Click += (_, _) => SetDiagnosticOperationFilter("");
        _diagnosticOperationBar.Children.Add(_diagnosticsAllActivity);
        // Horizontal scrolling is allowed and vertical scrolling disabled, so a long list of
        // operation buttons scrolls sideways instead of making row 1 taller.
        var diagnosticOperationScroller = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = _diagnosticOperationBar };
        ToolTip.SetTip(diagnosticOperationScroller, "Filter Diagnostics by the operation that produced each line. Each open WELTETEC project window has its own independent operation list.");
        Grid.SetRow(diagnosticOperationScroller, 1);
        bottomStack.Children.Add(diagnosticOperationScroller);
        Grid.SetRow(_log, 2);
        bottomStack.Children.Add(_log);
        // Both refreshes run after every button is in place, so the initial highlight matches the
        // filters current at build time.
        UpdateDiagnosticsFilterButtons();
        UpdateDiagnosticOperationButtons();
        bottomPanel.Child = bottomStack;
        // With ResizeBehavior.PreviousAndNext in row 4, dragging moves height between row 3 (tabs)
        // and row 5 (diagnostics); e.g. dragging up 50 pixels grows the diagnostics panel from 170
        // to 220.
        var bottomSplitter = new GridSplitter
        {
            Height = 6,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ResizeDirection = GridResizeDirection.Rows,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            Background = Brushes.Transparent,
        };
        ToolTip.SetTip(bottomSplitter, "Drag to resize Diagnostics & activity");
        Grid.SetRow(bottomSplitter, 4);
        root.Children.Add(bottomSplitter);
        Grid.SetRow(bottomPanel, 5); root.Children.Add(bottomPanel);

        var statusBar = BuildStatusBar();
        Grid.SetRow(statusBar, 6); root.Children.Add(statusBar);

        return root;
    }

    /// <summary>
    /// Each Menu(...) call builds one top-level menu from Item and Sep entries; items that need no
    /// extra arguments pass the method group directly (such as SaveAsync), others wrap
    /// RunPlatformAsync in an async lambda with a command key.
    /// </summary>
    private Menu BuildMenu()
    {
        // "Recent Projects" gets an empty click action and BuildRecentItems as a third argument
        // instead of a fixed list of child items.
        var project = Menu("Project",
            Item("New Project…", async () => await NewProjectAsync()),
            Item("Open Project…", async () => await OpenProjectAsync()),
            Item("Recent Projects", () => { }, BuildRecentItems),
            Sep(),
            Item("Create Shorts from Project…", async () => await RunPlatformAsync("project.create_shorts", true)),
            Item("Apply Revision…", ApplyRevisionAsync),
            Sep(),
            Item("Save", SaveAsync),
            Item("Save Project As…", SaveAsAsync),
            Item("Project Backups / Recovery…", OpenProjectRecoveryAsync),
            Item("Open Project Folder", async () => await RunPlatformAsync("project.open_folder", true)));
        var workflow = Menu("Workflow",
            Item("Check Source Availability…", async () => await RunPlatformAsync("sources.check_availability", true)),
            Item("Scout Sources for Analysis", async () => await RunPlatformAsync("sources.scout_analysis", true, true)),
            Item("Create Scene Analysis (Timeline Sources)…", CreateSceneAnalysisForTimelineAsync),
            Item("Create Scene Analysis (All Registered Sources)…", CreateSceneAnalysisForAllRegisteredAsync),
            Item("Download Required Footage…", DownloadRequiredFootageAsync),
            Item("Download Full Sources", async () => await RunPlatformAsync("sources.download_all", true)),
            Sep(),
            Item("Preflight (Technical)", async () => await RunPlatformAsync("workflow.preflight", true, true)),
            Item("Strict Visual QA / Visual Contracts…", ToggleStrictVisualQaAsync),
            Sep(),
            Item("Narration Studio…", async () => await RunPlatformAsync("workflow.narration_studio")),
            Item("Project Audio & Subtitles…", OpenProjectAudioAsync),
            Item("Edit Narration…", async () => await RunPlatformAsync("workflow.edit_narration", true)),
            Sep(),
            Menu("Utilities",
                Item("Create Standalone Mixed WAV…", async () => await RunPlatformAsync("utility.audio_mixer")),
                Item("Join Subtitle Files…", async () => await RunPlatformAsync("utility.subtitle_join"))));
        var build = Menu("Build",
            Item("Preview (720p)", async () => await RunPlatformAsync("build.preview", true)),
            Item("Portrait Preview (720×1280)", async () => await RunPlatformAsync("build.portrait_preview", true)),
            Item("Final 1080p", async () => await RunPlatformAsync("build.1080p", true)),
            Item("Shorts Full HD (1080×1920)", async () => await RunPlatformAsync("build.shorts_1080p", true)),
            Item("Final 4K", async () => await RunPlatformAsync("build.4k", true)),
            Item("Final 4K — AI Upscale…", BuildAi4KAsync),
            Sep(),
            Item("Watch Latest Build", async () => await RunPlatformAsync("build.watch_latest", true)),
            Sep(),
            Item("AI Upscale Videos…", async () => await RunPlatformAsync("utility.ai_upscale_videos")),
            Item("Join Finished Videos…", async () => await RunPlatformAsync("utility.lossless_join")));
        var publish = Menu("Publish",
            Item("YouTube Publishing Studio…", async () => await RunPlatformAsync("publish.youtube", true)),
            Item("Thumbnail Composer…", async () => await RunPlatformAsync("publish.thumbnail_composer")));
        var chat = Menu("ChatGPT",
            Item("Integration Settings…", async () => await RunPlatformAsync("chat.integration")),
            Item("Recover MCP Broker Here…", async () => await RunPlatformAsync("chat.make_active")),
            Item("Open ChatGPT", async () => await RunPlatformAsync("chat.show")),
            Item("Export ChatGPT Handoff…", async () => await RunPlatformAsync("chat.export_handoff")));
        // The auto-save and background/startup entries are existing fields rather than new Item
        // calls, so other code in the class can reach those same menu items.
        var settings = Menu("Settings",
            _autoSaveMenuItem,
            Menu("Background & startup", _runInBackgroundMenuItem, _startWithWindowsMenuItem),
            Sep(),
            Item("Setup / Update Tools…", SetupUpdateToolsAsync),
            Item("Download Authentication…", async () => await RunPlatformAsync("settings.download_auth")),
            Item("Repair / Associate File Types", async () => await RunPlatformAsync("settings.file_associations")),
            Menu("Explorer Integration",
                Item("Install Thumbnail Composer Menu", async () => await RunPlatformAsync("settings.explorer_thumbnail_install")),
                Item("Remove Thumbnail Composer Menu", async () => await RunPlatformAsync("settings.explorer_thumbnail_remove")),
                Sep(),
                Item("Install AI Upscale Menu", async () => await RunPlatformAsync("settings.explorer_ai_install")),
                Item("Remove AI Upscale Menu", async () => await RunPlatformAsync("settings.explorer_ai_remove")),
                Sep(),
                Item("Install Narration Normalize Menu", async () => await RunPlatformAsync("settings.explorer_narration_install")),
                Item("Remove Narration Normalize Menu", async () => await RunPlatformAsync("settings.explorer_narration_remove"))),
            Item("Create Desktop Shortcut", async () => await RunPlatformAsync("settings.desktop_shortcut")),
            Item("Hotkeys…", async () => await RunPlatformAsync("settings.hotkeys")));
        var tools = Menu("Tools", Menu("Advanced", Item("Project JSON Editor…", OpenJsonEditorAsync), Item("Refresh Project/Runtime State", RefreshAsync)));
        var help = Menu("Help", Item("Welcome & AI Setup…", ShowFirstRunAsync), Item("Video Studio Help (F1)", async () => await RunPlatformAsync("help.main")), Sep(), Item("Third-Party Licenses / Notices…", async () => await RunPlatformAsync("help.third_party")), Item("End User Licence Agreement…", async () => await RunPlatformAsync("help.eula")));
        var menu = new Menu();
        // The array order is the left-to-right order of the menu bar.
        foreach (var item in new[] { project, workflow, build, publish, chat, settings, tools, help })
            menu.Items.Add(item);
        return menu;
    }

    /// <summary>
    /// Returns the bordered project strip; _projectPath, _chatBindingBadge, _projectOpen,
    /// _projectSave and _autoSave are fields, so this method only sizes, positions and wires them.
    /// </summary>
    private Control BuildProjectBar()
    {
        _projectPath.MinHeight = 36;
        _projectPath.Padding = new Thickness(10, 6);
        _projectPath.FontSize = 13;

        var outer = new Border { Margin = new Thickness(14, 10, 14, 6), Padding = new Thickness(12, 11), Background = Brushes.White, BorderThickness = new Thickness(1), BorderBrush = SubtleBorderBrush(), CornerRadius = new CornerRadius(9) };
        // Columns: 0 label, 1 path box taking the free width, then badge, Recent, Open, Save and
        // the auto-save toggle, each sized to its content with 8 pixels between them.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto,Auto"), ColumnSpacing = 8 };
        grid.Children.Add(new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), Children = { new TextBlock { Text = "PROJECT", FontSize = 10.5, FontWeight = FontWeight.Bold, Opacity = 0.58 }, new TextBlock { Text = "Open or search", FontSize = 11, Opacity = 0.68 } } });
        Grid.SetColumn(_projectPath, 1); grid.Children.Add(_projectPath);
        // The badge is a border whose child is the _chatBindingText field, so the badge text can
        // change without rebuilding the bar.
        _chatBindingBadge.Child = _chatBindingText;
        ToolTip.SetTip(_chatBindingBadge, "This identifies which open WELTETEC project/window is exposed by the ChatGPT MCP bridge. Tunnel network state is shown separately in ChatGPT → Integration Settings.");
        Grid.SetColumn(_chatBindingBadge, 2);
        grid.Children.Add(_chatBindingBadge);
        var recent = UiButton("Recent ▾", false);
        recent.MinWidth = 86;
        // Recent works as a toggle: it hides the history panel if it is visible; otherwise it
        // shows it with an empty query and forceShow set.
        recent.Click += (_, _) => { if (_historyPanel.IsVisible) HideProjectHistory(); else ShowProjectHistory("", forceShow: true); };
        Grid.SetColumn(recent, 3); grid.Children.Add(recent);
        _projectOpen.MinWidth = 112;
        _projectOpen.Click += async (_, _) => await OpenProjectAsync();
        Grid.SetColumn(_projectOpen, 4); grid.Children.Add(_projectOpen);
        _projectSave.MinWidth = 70;
        _projectSave.Click += async (_, _) => await SaveAsync();
        Grid.SetColumn(_projectSave, 5); grid.Children.Add(_projectSave);
        _autoSave.Margin = new Thickness(4, 0, 2, 0);
        _autoSave.VerticalAlignment = VerticalAlignment.Center;
        // When _syncingAutoSaveControls is set, a change to the checkbox does not call
        // SetAutoSaveEnabledAsync, so code can update the box without the setting being applied a
        // second time; otherwise the checked state (null counts as off) is passed on.
        _autoSave.IsCheckedChanged += async (_, _) => { if (!_syncingAutoSaveControls) await SetAutoSaveEnabledAsync(_autoSave.IsChecked == true); };
        Grid.SetColumn(_autoSave, 6); grid.Children.Add(_autoSave);
        outer.Child = grid;
        return outer;
    }
}
