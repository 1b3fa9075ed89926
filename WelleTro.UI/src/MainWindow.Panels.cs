/*
 * Builds the Avalonia control trees for the main window's panels: the project history frame, the
 * overview dashboard with its no-project card, the three audio status rows, the sources and
 * timeline tabs, a workflow guide and the status bar. Most builders take controls already held in
 * fields, style and arrange them, and return a container, so code that later updates those field
 * controls changes what is on screen. Buttons, double-taps and context menus only forward to async
 * actions, mostly RunPlatformAsync with a command string. The column builders and the audio row
 * setup append to collections and attach handlers without clearing them, so each is meant to run
 * once per window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelleTro.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Styles the history panel field in place and returns that same instance rather than a
    /// wrapper, so later changes to the field show wherever the returned control is placed.
    /// </summary>
    private Control BuildProjectHistoryPanel()
    {
        _historyPanel.Margin = new Thickness(14, 0, 14, 7);
        _historyPanel.Padding = new Thickness(8);
        _historyPanel.Background = Brushes.White;
        _historyPanel.BorderThickness = new Thickness(1);
        _historyPanel.BorderBrush = SubtleBorderBrush();
        _historyPanel.CornerRadius = new CornerRadius(9);
        return _historyPanel;
    }

    private Control BuildOverview()
    {
        // The scroll viewer wraps the whole pane so the dashboard cards stay reachable when the
        // window is shorter than their combined height.
        var scroll = new ScrollViewer { Padding = new Thickness(4, 10, 4, 12) };
        var pane = new StackPanel { Spacing = 14 };

        // The empty-state card reuses a field rather than a local so its state can be changed
        // after this method returns.
        _overviewEmptyState.Padding = new Thickness(36, 52);
        _overviewEmptyState.Margin = new Thickness(6, 16);
        _overviewEmptyState.Background = Brushes.White;
        _overviewEmptyState.BorderThickness = new Thickness(1);
        _overviewEmptyState.BorderBrush = SubtleBorderBrush();
        _overviewEmptyState.CornerRadius = new CornerRadius(12);

        // MaxWidth of 620 keeps the wrapped explanation readable on wide windows, and centering
        // keeps the block in the middle of the card.
        var emptyContent = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 620 };
        emptyContent.Children.Add(new TextBlock { Text = "No project open", FontSize = 24, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        emptyContent.Children.Add(new TextBlock { Text = "Open an existing WELTETEC project or create a new one. Recent projects stay searchable from the project bar above.", FontSize = 13, TextWrapping = TextWrapping.Wrap, Opacity = 0.68, TextAlignment = TextAlignment.Center });
        var openButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 7, 0, 0) };
        var newProjectButton = UiButton("New Project…", false);
        // The handlers await inside async lambdas, so the button click returns at once and the
        // project dialog runs without blocking the UI thread.
        newProjectButton.Click += async (_, _) => await NewProjectAsync();
        var openEmptyButton = UiButton("Open Project…", true);
        openEmptyButton.Click += async (_, _) => await OpenProjectAsync();
        openButtons.Children.Add(newProjectButton);
        openButtons.Children.Add(openEmptyButton);
        emptyContent.Children.Add(openButtons);
        _overviewEmptyState.Child = emptyContent;
        // The empty-state card and the dashboard are children of the same stack; this method sets
        // no visibility on either.
        pane.Children.Add(_overviewEmptyState);

        // Column "*" gives the title block all spare width, and "Auto" sizes the preflight button
        // to its content, pinning it to the right edge.
        var headline = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(2, 0, 2, 0) };
        var title = new StackPanel { Spacing = 2 };
        title.Children.Add(_projectName);
        title.Children.Add(new TextBlock { Text = "Project dashboard", Opacity = 0.62, FontSize = 12 });
        headline.Children.Add(title);
        // Preflight reuses RunPlatformAsync with its own command string; the two boolean arguments
        // are passed through as they stand.
        var heroCheck = UiButton("Technical Preflight", false);
        heroCheck.Click += async (_, _) => await RunPlatformAsync("workflow.preflight", true, true);
        Grid.SetColumn(heroCheck, 1);
        headline.Children.Add(heroCheck);
        _overviewDashboard.Children.Add(headline);

        // Three star columns and two auto rows form a 3 by 2 card grid; the first two numbers in
        // each AddCard call range over 0 to 2 and 0 to 1, matching those columns and rows, and
        // fill all six cells.
        var cards = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), RowDefinitions = new RowDefinitions("Auto,Auto"), ColumnSpacing = 10, RowSpacing = 10 };
        AddCard(cards, 0, 0, "PROJECT", _overviewProject);
        AddCard(cards, 1, 0, "SOURCES", _overviewSources);
        AddCard(cards, 2, 0, "TIMELINE", _overviewTimeline);
        AddCard(cards, 0, 1, "AUDIO", BuildOverviewAudioContent());
        AddCard(cards, 1, 1, "DOWNLOADS", _overviewDownloads);
        // The quick-action buttons stack vertically inside the last card, at column 2 of row 1.
        var actions = new StackPanel { Spacing = 7 };
        var previewButton = UiButton("Build Preview", true);
        previewButton.Click += async (_, _) => await RunPlatformAsync("build.preview", true, false);
        var livePreviewButton = UiButton("Live Cut Preview", false);
        livePreviewButton.Click += async (_, _) => await RunLiveTimelinePreviewAsync();
        var browserReviewButton = UiButton("Open Browser Review", false);
        browserReviewButton.Click += async (_, _) => await RunPlatformAsync("timeline.browser_review", true, true);
        var watchBuildButton = UiButton("Watch Latest Build", false);
        watchBuildButton.Click += async (_, _) => await RunPlatformAsync("build.watch_latest");
        actions.Children.Add(previewButton); actions.Children.Add(livePreviewButton); actions.Children.Add(browserReviewButton); actions.Children.Add(watchBuildButton);
        AddCard(cards, 2, 1, "QUICK ACTIONS", actions);
        _overviewDashboard.Children.Add(cards);

        // The footnote is added after the cards so it sits at the bottom of the dashboard.
        _overviewDashboard.Children.Add(new TextBlock { Text = "Media, downloads, rendering and AI processing stay on this computer; the project recipe remains portable.", Opacity = 0.62, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 2, 0) });
        pane.Children.Add(_overviewDashboard);
        scroll.Content = pane;
        return scroll;
    }

    /// <summary>
    /// Builds the audio card content once and returns the same populated panel on every later call.
    /// </summary>
    private Control BuildOverviewAudioContent()
    {
        // A non-empty panel means the rows were already configured; running the setup again would
        // add a second set of double-tap handlers and try to add the same row controls a second
        // time.
        if (_overviewAudio.Children.Count > 0)
        {
            return _overviewAudio;
        }

        // The narration row's double-tap runs the same command as the first entry of its context
        // menu, so both gestures open the same tool.
        ConfigureOverviewAudioRow(
            _overviewNarrationRow,
            "Narration",
            _overviewNarrationStatus,
            async () => await RunPlatformAsync("workflow.narration_studio"),
            [
                Item("Open Narration Studio…", async () => await RunPlatformAsync("workflow.narration_studio")),
                Item("Project Audio & Subtitles…", OpenProjectAudioAsync)
            ]);
        // The background-music row opens project audio on double-tap, while its menu also offers
        // section management through a separate command.
        ConfigureOverviewAudioRow(
            _overviewBgmRow,
            "Background music",
            _overviewBgmStatus,
            OpenProjectAudioAsync,
            [
                Item("Project Audio & Subtitles…", OpenProjectAudioAsync),
                Item("Manage BGM Sections…", async () => await RunPlatformAsync("timeline.music_sections"))
            ]);
        // The source-audio row has a single related action, so its menu holds one entry matching
        // the double-tap.
        ConfigureOverviewAudioRow(
            _overviewSourceAudioRow,
            "Source audio default",
            _overviewSourceAudioStatus,
            OpenProjectAudioAsync,
            [Item("Project Audio & Subtitles…", OpenProjectAudioAsync)]);
        // The rows are added in narration, music, source-audio order, which sets their display
        // order in the card.
        _overviewAudio.Children.Add(_overviewNarrationRow);
        _overviewAudio.Children.Add(_overviewBgmRow);
        _overviewAudio.Children.Add(_overviewSourceAudioRow);
        // The hint text comes last so it sits under the three rows.
        _overviewAudio.Children.Add(new TextBlock { Text = "Double-click a row to configure it; right-click for related audio tools.", Opacity = 0.58, FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 2, 0) });
        return _overviewAudio;
    }

    /// <summary>
    /// Fills a row border with a label on the left and the status text on the right, and wires its
    /// gestures. The status block is supplied by the caller so SetOverviewAudioState can change its
    /// text and colour later.
    /// </summary>
    private static void ConfigureOverviewAudioRow(
        Border row,
        string label,
        TextBlock status,
        Func<Task> doubleClickAction,
        IEnumerable<object> contextItems)
    {
        // Only border and padding are set here; the background is left to SetOverviewAudioState,
        // which picks it by tone.
        row.Padding = new Thickness(8, 6);
        row.CornerRadius = new CornerRadius(6);
        row.BorderThickness = new Thickness(1);
        row.BorderBrush = SubtleBorderBrush();

        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        content.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        status.FontWeight = FontWeight.SemiBold;
        status.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(status, 1);
        content.Children.Add(status);
        row.Child = content;

        // Each call subscribes another handler, so calling this twice for one row would run the
        // action twice per double-tap.
        row.DoubleTapped += async (_, _) => await doubleClickAction();
        // Items are copied into a fresh menu one by one; an empty sequence leaves a menu with no
        // entries.
        var menu = new ContextMenu();
        foreach (object item in contextItems)
        {
            menu.Items.Add(item);
        }
        row.ContextMenu = menu;
        ToolTip.SetTip(row, "Double-click to configure. Right-click for related actions.");
    }

    /// <summary>
    /// Sets a row's status text and chooses its colours from the tone string. Only "good" and
    /// "attention" are matched exactly; any other value, including null or different casing, falls
    /// to the neutral default.
    /// </summary>
    private static void SetOverviewAudioState(Border row, TextBlock status, string text, string tone)
    {
        status.Text = text;
        // The backgrounds use alpha 18 (about 7 percent of 255), or 12 in the default case, so the
        // row is only faintly tinted and the label stays readable.
        switch (tone)
        {
            case "good":
                status.Foreground = new SolidColorBrush(Color.FromRgb(28, 128, 78));
                row.Background = new SolidColorBrush(Color.FromArgb(18, 28, 160, 95));
                break;
            case "attention":
                status.Foreground = new SolidColorBrush(Color.FromRgb(164, 104, 0));
                row.Background = new SolidColorBrush(Color.FromArgb(18, 220, 156, 0));
                break;
            // The default branch also resets both colours, so moving a row out of "good" or
            // "attention" does not leave stale colours behind.
            default:
                status.Foreground = new SolidColorBrush(Color.FromRgb(92, 98, 108));
                row.Background = new SolidColorBrush(Color.FromArgb(12, 110, 118, 130));
                break;
        }
    }

    /// <summary>
    /// Lays out the sources tab in three rows: a wrapping toolbar, an explanatory note, then the
    /// sources grid taking the remaining height.
    /// </summary>
    private Control BuildSourcesTab()
    {
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), RowSpacing = 6, Margin = new Thickness(8) };
        var tools = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 2, 2, 0) };
        // The right and bottom margins give gaps between tools both along a line and between
        // wrapped lines when the window is narrow.
        void AddTool(Control control) { control.Margin = new Thickness(0, 0, 7, 6); tools.Children.Add(control); }
        // Section labels go into the same wrap panel as the buttons, so each label sits in front
        // of its group of tools.
        AddTool(SectionLabel("SOURCES"));
        foreach (var control in new Control[] { _sourceAddUrl, _sourceAddLocal, _sourceEdit, _sourceWeb, _sourceCapture })
        {
            AddTool(control);
        }
        AddTool(SectionLabel("SCOUT / ANALYSE"));
        foreach (var control in new Control[] { _sourceCheck, _sourceScout })
        {
            AddTool(control);
        }
        AddTool(SectionLabel("PRODUCTION"));
        foreach (var control in new Control[] { _sourceRequired, _sourceDownload, _sourceCancel })
        {
            AddTool(control);
        }
        grid.Children.Add(tools);
        // The note sits in row 1, between the toolbar and the grid.
        var info = new TextBlock { Text = "Scout Sources prefers tiny remote storyboards (with a low-resolution proxy fallback) so Scene Analysis does not need full production-video downloads. After exact timestamps are chosen, Download Required Footage fetches only the timeline ranges you actually use.", TextWrapping = TextWrapping.Wrap, Opacity = .65, FontSize = 11, Margin = new Thickness(4, 0, 4, 2) };
        Grid.SetRow(info, 1);
        grid.Children.Add(info);

        // The grid shows the shared _sourceRows collection directly and gets its right-click menu
        // from BuildSourcesContextMenu.
        _sources.ItemsSource = _sourceRows;
        _sources.ContextMenu = BuildSourcesContextMenu();
        Grid.SetRow(_sources, 2);
        grid.Children.Add(_sources);
        return grid;
    }

    /// <summary>
    /// Lays out the timeline tab as a wrapping toolbar above the timeline grid, which takes the
    /// remaining height.
    /// </summary>
    private Control BuildTimelineTab()
    {
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 8, Margin = new Thickness(8) };
        var tools = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
        void AddTool(Control control) { control.Margin = new Thickness(0, 0, 7, 6); tools.Children.Add(control); }
        AddTool(SectionLabel("REVIEW"));
        AddTool(_timelineWatch);
        AddTool(_timelineLive);
        AddTool(_timelineBrowserReview);
        AddTool(SectionLabel("AUDIO & NARRATION"));
        AddTool(_timelineAudio);
        AddTool(_timelineNarration);
        AddTool(_ripple);
        grid.Children.Add(tools);
        // Like the sources tab, the grid binds to a shared row collection and gets its context
        // menu from a separate builder.
        _timeline.ItemsSource = _timelineRows;
        _timeline.ContextMenu = BuildTimelineContextMenu();
        Grid.SetRow(_timeline, 1);
        grid.Children.Add(_timeline);
        return grid;
    }

    /// <summary>
    /// Returns a static, scrollable text guide; nothing here changes with project state.
    /// </summary>
    private Control BuildWorkflowGuide()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Text = "Typical WELTETEC workflow\n\n" +
            "1. Add web or local Sources. Use Check Availability when you want a quick reachability check.\n" +
            "2. For long remote playthroughs, use Scout Sources. WELTETEC prefers tiny storyboard sheets and falls back to a low-resolution analysis proxy instead of downloading hours of production video.\n" +
            "3. Run Scene Analysis. Contact-sheet timestamps always refer to the original remote source timeline.\n" +
            "4. Resolve/edit the Timeline using the exact source timestamps found by Scene Analysis.\n" +
            "5. Use Download Required Footage to fetch only the selected timeline ranges at production quality. Download Full Sources remains available when you genuinely need complete local media.\n" +
            "6. Use Narration Studio and Project Audio & Subtitles to prepare voice, SRT, source audio and background music.\n" +
            "7. Run Preflight for technical/render readiness. This is the only preflight that can block a build.\n" +
            "8. Build a 720p Preview, review it, fix only the sections that need attention, then build 1080p or standard 4K. Use AI 4K only when the additional Real-ESRGAN processing is actually worthwhile.\n" +
            "9. Use YouTube Publishing Studio and Thumbnail Composer for packaging.\n\n" +
            "New projects use .ftproject/.ftrevision. Legacy .fcproject/.fcrevision files remain supported."
        };
        // Padding of 18 keeps the wrapped guide text away from the viewer edges.
        return new ScrollViewer { Content = text, Padding = new Thickness(18) };
    }

    /// <summary>
    /// Builds the bottom status strip with a top-only border line.
    /// </summary>
    private Control BuildStatusBar()
    {
        var bar = new Border { Padding = new Thickness(14, 8), BorderThickness = new Thickness(0, 1, 0, 0), BorderBrush = SubtleBorderBrush(), Background = Brushes.White };
        // Columns "Auto,Auto,*,Auto" size the label and progress control to their content, give
        // the status text all remaining width, and keep the cancel control at the right edge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), ColumnSpacing = 8 };
        var statusLabel = new TextBlock { Text = "Status", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(statusLabel);
        Grid.SetColumn(_progress, 1);
        grid.Children.Add(_progress);
        Grid.SetColumn(_status, 2);
        _status.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(_status);
        Grid.SetColumn(_cancel, 3);
        grid.Children.Add(_cancel);
        bar.Child = grid;
        return bar;
    }

    /// <summary>
    /// Appends the source grid columns without clearing existing ones, so a second call would add a
    /// duplicate set.
    /// </summary>
    private void BuildSourceColumns()
    {
        // Each call takes a header, a row property name and a number; the numbers set the columns'
        // widths relative to each other, so Source at 2.5 is wider than ID at 1.
        _sources.Columns.Add(TextColumn("ID", "DisplayId", 1));
        _sources.Columns.Add(TextColumn("Source", "Title", 2.5));
        _sources.Columns.Add(TextColumn("Local / scout resolution", "Resolution", 1.2));
        _sources.Columns.Add(TextColumn("Status", "Status", 1.6));
        _sources.Columns.Add(TextColumn("Credit", "Credit", 1.5));
    }

    /// <summary>
    /// Appends the timeline columns in display order; like the source columns, they are added
    /// without clearing, so this runs once per grid.
    /// </summary>
    private void BuildTimelineColumns()
    {
        _timeline.Columns.Add(TextColumn("Timeline", "StartDisplay", .95));
        _timeline.Columns.Add(TextColumn("Segment ID", "Id", 1.15));
        _timeline.Columns.Add(TextColumn("Name", "Name", 1.7));
        _timeline.Columns.Add(TextColumn("Type", "Type", .7));
        _timeline.Columns.Add(TextColumn("Source / Asset", "SourceDisplayMarked", 1.45));
        _timeline.Columns.Add(TextColumn("MCP changes", "McpChanges", 1.15));
        // The quality column comes from its own builder rather than TextColumn and takes only a
        // width number.
        _timeline.Columns.Add(QualityColumn(1.05));
        _timeline.Columns.Add(TextColumn("Choices", "Choices", .7));
        _timeline.Columns.Add(TextColumn("Source start", "SourceStartDisplay", .95));
        _timeline.Columns.Add(TextColumn("Duration", "DurationDisplay", .75));
        _timeline.Columns.Add(TextColumn("Speed", "SpeedDisplay", .65));
        _timeline.Columns.Add(TextColumn("Overlay", "OverlayDisplay", 1.05));
        _timeline.Columns.Add(TextColumn("Portrait focus", "PortraitFocus", .85));
        _timeline.Columns.Add(TextColumn("Source audio", "SourceAudio", .85));
        _timeline.Columns.Add(TextColumn("BGM", "MusicMode", .7));
        _timeline.Columns.Add(TextColumn("Transition", "Transition", .8));
    }
}
