/*
 * A dialog lists sources whose highest available height falls short of the required height. The
 * user can untick rows and pick an AI upscale profile, and each action button closes the window
 * with a choice record holding the action, the distinct ticked source ids and that profile. Cancel
 * closes with a null result instead. The row classes keep raw numbers and expose formatted string
 * properties that the grid columns bind to by name. Quality rows reuse the transport row's
 * FormatDuration for both durations and ETAs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WelleTro.Application;

namespace WelleTro.UI;

internal sealed class RequiredFootageQualityFallbackWindow : Window
{
    /// <summary>
    /// This same list is the grid's ItemsSource, so the two-way checkbox binding writes IsSelected
    /// onto these objects, and Complete reads the ticks back from here.
    /// </summary>
    private readonly IReadOnlyList<RequiredFootageQualityIssueUi> _issues;
    /// <summary>
    /// Stays empty until Complete rejects an empty selection; the message is not cleared
    /// afterwards.
    /// </summary>
    private readonly TextBlock _validation = new() { Opacity = .8 };
    /// <summary>
    /// The item order set in the constructor must stay aligned with the index switch in Complete.
    /// </summary>
    private readonly ComboBox _aiMode = new() { MinWidth = 285 };
    public RequiredFootageQualityFallbackWindow(IReadOnlyList<RequiredFootageQualityIssueUi> issues)
    {
        _issues = issues;
        Title = "Required Footage — Quality Fallback"; Width = 1200; Height = 620; MinWidth = 940; MinHeight = 500;
        // Only the multi-source text mentions unticking, although the checkbox column is shown for
        // a single issue as well.
        var header = new TextBlock { Text = issues.Count == 1
            ? "This source does not meet the project's production-quality requirement. Choose what to do with the required Timeline footage."
            : $"{issues.Count} sources do not meet the project's production-quality requirement. Untick any sources you want to leave unresolved for now, then choose an action.", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        // The grid itself is editable so the checkbox column can toggle; every text column sets
        // IsReadOnly itself.
        var grid = new DataGrid { ItemsSource = issues, AutoGenerateColumns = false, IsReadOnly = false, CanUserResizeColumns = true, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, HeadersVisibility = DataGridHeadersVisibility.Column };
        // Star widths share the width in proportion, so this column gets 0.55 of the 11.85 star
        // units in total.
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Use?", Binding = new Avalonia.Data.Binding(nameof(RequiredFootageQualityIssueUi.IsSelected)) { Mode = Avalonia.Data.BindingMode.TwoWay }, Width = new DataGridLength(.55, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Source", Binding = new Avalonia.Data.Binding(nameof(RequiredFootageQualityIssueUi.SourceId)), IsReadOnly = true, Width = new DataGridLength(2.7, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Highest", Binding = new Avalonia.Data.Binding(nameof(RequiredFootageQualityIssueUi.Highest)), IsReadOnly = true, Width = new DataGridLength(.9, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Required", Binding = new Avalonia.Data.Binding(nameof(RequiredFootageQualityIssueUi.Required)), IsReadOnly = true, Width = new DataGridLength(.9, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Required footage", Binding = new Avalonia.Data.Binding(nameof(RequiredFootageQualityIssueUi.RequiredFootage)), IsReadOnly = true, Width = new DataGridLength(1.15, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Timeline clips", Binding = new Avalonia.Data.Binding(nameof(RequiredFootageQualityIssueUi.TimelineClips)), IsReadOnly = true, Width = new DataGridLength(.9, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Best ETA", Binding = new Avalonia.Data.Binding(nameof(RequiredFootageQualityIssueUi.BestQualityAiEta)), IsReadOnly = true, Width = new DataGridLength(.95, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Fast ETA", Binding = new Avalonia.Data.Binding(nameof(RequiredFootageQualityIssueUi.FastAnimeAiEta)), IsReadOnly = true, Width = new DataGridLength(.95, DataGridLengthUnitType.Star) });
        // Indices 0, 1 and 2 of these labels map to General, GameFidelity and AnimeSprite in
        // Complete, so reordering or inserting labels changes which profile is returned.
        _aiMode.ItemsSource = new[] { "Best Quality — general / 3D", "Game – Fidelity / UI Safe — low-resolution game footage", "Fast 2D / Anime — optimized for animation" };
        // Preselecting index 0 makes General the profile when the user never touches the box.
        _aiMode.SelectedIndex = 0;
        var choice = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        choice.Children.Add(new TextBlock { Text = "AI mode:", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        choice.Children.Add(_aiMode);
        choice.Children.Add(new TextBlock { Text = "Best Quality uses realesrgan-x4plus. Game – Fidelity / UI Safe uses x4plus plus a deterministic Lanczos source-edge protection pass for small HUD/text and is recommended for PSP/PS2-era game footage. Fast 2D / Anime uses realesr-animevideov3 for animation, sprites and other 2D game footage.", TextWrapping = TextWrapping.Wrap, Opacity = .72, MaxWidth = 650, VerticalAlignment = VerticalAlignment.Center });
        var note = new TextBlock { Text = "Required footage is the total short range duration WELTETEC will actually download/process (Timeline use plus small edit handles), not the full remote video. Best ETA and Fast ETA use separate comparable completed jobs from this PC/GPU; either says Unknown until that mode has enough real history. The AI mode above applies only when you choose AI Upscale Selected. Download & Review Later gets only these short ranges now and marks them quality-review pending so you can watch them before deciding whether to upscale, replace or explicitly approve them. Allow Below Minimum and Review Later relax only the quality decision; if the site itself refuses a ranged download, WELTETEC will report that separately and may require Download Full Sources.", TextWrapping = TextWrapping.Wrap, Opacity = .78 };
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Gives each button a 4-unit margin before appending it, so the panel keeps the buttons in
        // the order they are added.
        static void AddButton(Button button, ref WrapPanel buttons) { button.Margin = new Thickness(4); buttons.Children.Add(button); }
        // Cancel bypasses Complete, so it needs no ticked source and returns a null result rather
        // than a choice record.
        AddButton(DialogUi.Button("Cancel", () => Close(null!)), ref buttons);
        AddButton(DialogUi.Button("Allow Below Minimum", () => Complete(RequiredFootageQualityFallbackAction.AllowBelowMinimum)), ref buttons);
        AddButton(DialogUi.Button("Download & Review Later", () => Complete(RequiredFootageQualityFallbackAction.ReviewLater)), ref buttons);
        AddButton(DialogUi.Button("AI Upscale Selected", () => Complete(RequiredFootageQualityFallbackAction.AiUpscaleRequiredRanges)), ref buttons);
        AddButton(DialogUi.Button("Find / Replace Selected…", () => Complete(RequiredFootageQualityFallbackAction.ReplaceSource), true), ref buttons);
        // The validation text sits in the default row 0, directly above the buttons in row 1.
        var lower = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto"), RowSpacing = 4 }; lower.Children.Add(_validation); Grid.SetRow(buttons, 1); lower.Children.Add(buttons);
        Content = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"), RowSpacing = 12, Children = { header, choice, grid, note, lower } };
        // Only the grid row is star-sized, so the table takes whatever height the header, mode
        // picker, note and buttons leave.
        Grid.SetRow(header, 0); Grid.SetRow(choice, 1); Grid.SetRow(grid, 2); Grid.SetRow(note, 3); Grid.SetRow(lower, 4);
    }
    private void Complete(RequiredFootageQualityFallbackAction action)
    {
        // Unticked rows are dropped and ids that differ only by case collapse to the first one, so
        // ticked "AbC" and "abc" yield just "AbC".
        var ids = _issues.Where(x => x.IsSelected).Select(x => x.SourceId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Every action button requires at least one ticked source; the window stays open and only
        // shows the message.
        if (ids.Length == 0) { _validation.Text = "Select at least one source first."; return; }
        // The profile is resolved for every action, not only for upscaling; the default arm covers
        // index 0 and also -1 when nothing is selected.
        var mode = _aiMode.SelectedIndex switch
        {
            1 => AiUpscaleProfile.GameFidelity,
            2 => AiUpscaleProfile.AnimeSprite,
            _ => AiUpscaleProfile.General
        };
        // Closes the window with the choice as its result.
        Close(new RequiredFootageQualityFallbackChoice(action, ids, mode));
    }
}

/// <summary>
/// Row model for sources whose required ranges failed to transfer; the string properties supply the
/// grid's formatted text.
/// </summary>
internal sealed class RequiredFootageTransportIssueUi
{
    public string SourceId { get; set; } = "";
    public string Reason { get; set; } = "";
    public int FailedRangeCount { get; set; }
    public double RequiredDurationSeconds { get; set; }
    public int AffectedTimelineItemCount { get; set; }
    public bool IsSelected { get; set; } = true;
    public string RequiredFootage => FormatDuration(RequiredDurationSeconds);
    public string TimelineClips => AffectedTimelineItemCount.ToString();
    public string FailedRanges => FailedRangeCount.ToString();
    /// <summary>
    /// Negative input is clamped to zero. For example, 3725 s gives "1h 02m" with seconds dropped,
    /// 125 s gives "2m 05s", 30 s gives "30s" and 42.5 s gives "42.5s".
    /// </summary>
    internal static string FormatDuration(double seconds)
    {
        seconds = Math.Max(0d, seconds);
        var t = TimeSpan.FromSeconds(seconds);
        // TotalHours is truncated, so 1.99 hours shows as 1h; Minutes is only the 0–59 component.
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes:00}m";
        // This branch only covers 1 to 59 minutes, and the result drops any fraction of a second.
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes}m {t.Seconds:00}s";
        return $"{seconds:0.#}s";
    }
}
/// <summary>
/// Holds only the chosen source ids, without an action or a profile.
/// </summary>
internal sealed record RequiredFootageTransportFallbackChoice(IReadOnlyList<string> SourceIds);

/// <summary>
/// Row model for sources whose best offered resolution is below the project's requirement, read
/// from the platform's requiredFootageQualityIssues JSON. Rows start selected.
/// </summary>
internal sealed class RequiredFootageQualityIssueUi
{
    public string SourceId { get; set; } = "";
    public int RequiredHeight { get; set; }
    public int HighestAvailableHeight { get; set; }
    public int FailedRangeCount { get; set; }
    public double RequiredDurationSeconds { get; set; }
    public int AffectedTimelineItemCount { get; set; }
    public double? BestQualityAiEtaSeconds { get; set; }
    public double? FastAnimeAiEtaSeconds { get; set; }
    public bool IsSelected { get; set; } = true;
    /// <summary>
    /// A height of zero or below shows "Unknown"; 480 shows "480p".
    /// </summary>
    public string Highest => HighestAvailableHeight > 0 ? HighestAvailableHeight + "p" : "Unknown";
    public string Required => RequiredHeight > 0 ? RequiredHeight + "p" : "Unknown";
    public string RequiredFootage => RequiredFootageTransportIssueUi.FormatDuration(RequiredDurationSeconds);
    public string TimelineClips => AffectedTimelineItemCount.ToString();
    // An ETA exists only once that AI mode has comparable completed jobs on this computer.
    public string BestQualityAiEta => BestQualityAiEtaSeconds is { } eta ? "~" + RequiredFootageTransportIssueUi.FormatDuration(eta) : "Unknown";
    /// <summary>
    /// Uses the same formatting as the Best ETA, for example 95 s gives "~1m 35s", and null gives
    /// "Unknown".
    /// </summary>
    public string FastAnimeAiEta => FastAnimeAiEtaSeconds is { } eta ? "~" + RequiredFootageTransportIssueUi.FormatDuration(eta) : "Unknown";
}

/// <summary>
/// Result of the quality dialog. AiProfile is filled from the combo box even when the action is not
/// an AI upscale.
/// </summary>
internal sealed record RequiredFootageQualityFallbackChoice(
    RequiredFootageQualityFallbackAction Action,
    IReadOnlyList<string> SourceIds,
    AiUpscaleProfile AiProfile);
