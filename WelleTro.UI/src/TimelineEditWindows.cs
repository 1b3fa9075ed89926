/*
 * Modal dialogs that edit one timeline item. The source picker closes with a source id, the
 * transition editor with a TimelineTransitionResult, the choices editor with a
 * TimelineChoicesResult and the overlay editor with an OverlayEditResult; each closes with null on
 * Cancel. The choices editor works on serializer copies of the item's alternatives and opens a
 * SourceChoiceEditWindow for each add or edit. The overlay editor likewise copies the existing
 * overlay before changing it. Typed numbers are read with the current culture first and then the
 * invariant culture, and a rejected entry writes a red message and keeps the window open.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelleTro.UI;

/// <summary>
/// Result of TimelineTransitionWindow: the selected transition name and a finite duration of zero
/// or more seconds.
/// </summary>
internal sealed record TimelineTransitionResult(string Transition, double Duration);

/// <summary>
/// Picks the project source a video item plays. The result is the chosen source id, or null on
/// Cancel.
/// </summary>
internal sealed class TimelineSourcePickerWindow : Window
{
    /// <summary>
    /// Holds OverlayDialogChoice rows whose Key is the source id that Choose returns.
    /// </summary>
    private readonly ListBox _sources;

    public TimelineSourcePickerWindow(IEnumerable<FcSource> sources, string? currentSourceId)
    {
        Title = "Choose Timeline Source";
        Width = 640;
        Height = 480;
        MinWidth = 460;
        MinHeight = 320;
        // Sources with a blank id are left out. A row reads as the id alone when the title is
        // blank or equal to the id, and as "id — title" otherwise.
        var choices = sources.Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .Select(x => new OverlayDialogChoice(x.Id, string.IsNullOrWhiteSpace(x.Title) || x.Title == x.Id ? x.Id : x.Id + " — " + x.Title))
            .ToList();
        // Preselects the item's current source, matched case-insensitively, and otherwise the
        // first row; with no sources nothing is selected and Use Source does nothing.
        _sources = new ListBox
        {
            ItemsSource = choices,
            SelectedItem = choices.FirstOrDefault(x => string.Equals(x.Key, currentSourceId, StringComparison.OrdinalIgnoreCase)) ?? choices.FirstOrDefault()
        };
        // Double-clicking a row acts like Use Source.
        _sources.DoubleTapped += (_, _) => Choose();
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        panel.Children.Add(DialogUi.Button("Cancel", () => Close(null)));
        panel.Children.Add(DialogUi.Button("Use Source", Choose, true));
        var grid = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12 };
        grid.Children.Add(new TextBlock { Text = "Registered project sources", FontWeight = FontWeight.SemiBold });
        Grid.SetRow(_sources, 1);
        grid.Children.Add(_sources);
        Grid.SetRow(panel, 2);
        grid.Children.Add(panel);
        Content = grid;
    }

    private void Choose()
    {
        if (_sources.SelectedItem is OverlayDialogChoice choice) Close(choice.Key);
    }
}

/// <summary>
/// Edits the transition into a timeline item: cut or fade, with a non-negative duration in seconds.
/// </summary>
internal sealed class TimelineTransitionWindow : Window
{
    private readonly ComboBox _transition;
    private readonly TextBox _duration;
    private readonly TextBlock _validation = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };

    public TimelineTransitionWindow(FcTimelineItem item)
    {
        Title = "Edit Transition — " + item.Id;
        Width = 460;
        Height = 250;
        CanResize = false;
        // A stored transition outside cut and fade is appended so it stays selectable, e.g. "wipe"
        // becomes a third entry. The check ignores case, so a stored "Fade" adds nothing and
        // selects the list's "fade", which is what Save then returns.
        var options = new List<string> { "cut", "fade" };
        var current = string.IsNullOrWhiteSpace(item.Transition) ? "cut" : item.Transition.Trim();
        if (!options.Contains(current, StringComparer.OrdinalIgnoreCase)) options.Add(current);
        // First cannot fail, because current is either already in the list under some casing or
        // was just added.
        _transition = new ComboBox { ItemsSource = options, SelectedItem = options.First(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase)), MinWidth = 180 };
        _duration = DialogUi.Text(item.TransitionDuration.ToString("0.###"));
        var form = DialogUi.FormGrid(("Transition", _transition), ("Duration (seconds)", _duration));
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        panel.Children.Add(DialogUi.Button("Cancel", () => Close(null)));
        panel.Children.Add(DialogUi.Button("Save", Save, true));
        var grid = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("*,Auto,Auto"), RowSpacing = 10 };
        grid.Children.Add(form);
        Grid.SetRow(_validation, 1);
        grid.Children.Add(_validation);
        Grid.SetRow(panel, 2);
        grid.Children.Add(panel);
        Content = grid;
    }

    /// <summary>
    /// The duration is trimmed, then parsed with the current culture and then the invariant one.
    /// NaN, infinities and negative values are rejected, while zero is allowed.
    /// </summary>
    private void Save()
    {
        var text = _duration.Text?.Trim();
        if (!double.TryParse(text, out var duration) && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out duration)
            || !double.IsFinite(duration) || duration < 0)
        {
            _validation.Text = "Enter a transition duration of zero or more seconds.";
            return;
        }
        Close(new TimelineTransitionResult(Convert.ToString(_transition.SelectedItem) ?? "cut", duration));
    }
}

/// <summary>
/// Edits the ranked source alternatives of a video item. Save returns the edited list; Make Current
/// returns it together with the alternative to promote.
/// </summary>
internal sealed class TimelineChoicesWindow : Window
{
    /// <summary>
    /// Kept only to hand to each SourceChoiceEditWindow, so the add and edit dialogs can offer the
    /// project's sources.
    /// </summary>
    private readonly List<FcSource> _sources;
    /// <summary>
    /// Working copies of the alternatives, kept sorted by RefreshList so that list row i always
    /// shows _alternatives[i].
    /// </summary>
    private readonly List<FcSourceAlternative> _alternatives;
    private readonly ListBox _list = new();

    public TimelineChoicesWindow(FcTimelineItem item, IEnumerable<FcSource> sources)
    {
        Title = "Source Choices — " + item.Id;
        Width = 760;
        Height = 500;
        MinWidth = 560;
        MinHeight = 360;
        _sources = sources.ToList();
        // The dialog edits copies, so Cancel leaves the item's own list untouched.
        _alternatives = item.SourceAlternatives
            .Select(x => JsonSerializer.Deserialize<FcSourceAlternative>(JsonSerializer.Serialize(x, FcJson.Options), FcJson.Options)!)
            .ToList();
        // Double-clicking a row opens the edit dialog for it.
        _list.DoubleTapped += async (_, _) => await EditAsync();
        // Header showing the item's current source and start, plus its rank when set, e.g.
        // "Current: src1 @ 2.5s (choice #1)".
        var current = new TextBlock
        {
            Text = $"Current: {(string.IsNullOrWhiteSpace(item.SourceId) ? "(none)" : item.SourceId)} @ {item.SourceStart:0.###}s" + (item.SourceChoiceRank is { } rank ? $" (choice #{rank})" : ""),
            FontWeight = FontWeight.SemiBold
        };
        var edit = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        edit.Children.Add(DialogUi.Button("Add…", async () => await AddAsync()));
        edit.Children.Add(DialogUi.Button("Edit…", async () => await EditAsync()));
        edit.Children.Add(DialogUi.Button("Remove", Remove));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        actions.Children.Add(DialogUi.Button("Cancel", () => Close(null)));
        actions.Children.Add(DialogUi.Button("Make Selected Current", MakeCurrent));
        // Save closes with a fresh list of the edited copies and no alternative to promote.
        actions.Children.Add(DialogUi.Button("Save", () => Close(new TimelineChoicesResult(_alternatives.ToList(), null)), true));
        var grid = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), RowSpacing = 10 };
        grid.Children.Add(current);
        Grid.SetRow(_list, 1);
        grid.Children.Add(_list);
        Grid.SetRow(edit, 2);
        grid.Children.Add(edit);
        Grid.SetRow(actions, 3);
        grid.Children.Add(actions);
        Content = grid;
        // The first refresh sorts the copies and selects the first row.
        RefreshList(null);
    }

    /// <summary>
    /// Sorts by rank and then by source id, ignoring case, and rebuilds the rows. The sort must
    /// come before the rows are built so that row indexes match _alternatives, which Selected
    /// relies on. The given alternative is found again after sorting; with none given, the first
    /// row is selected.
    /// </summary>
    private void RefreshList(FcSourceAlternative? select)
    {
        _alternatives.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) : StringComparer.OrdinalIgnoreCase.Compare(a.SourceId, b.SourceId));
        // For example, rank 2, source b, start 1.5, duration 3, speed 1.25 and label alt give "#2
        // b @ 1.5s for 3s at 1.25×  — alt"; duration, speed and label are left out when absent.
        var rows = _alternatives.Select(x =>
            $"#{x.Rank}  {x.SourceId} @ {x.SourceStart:0.###}s" +
            (x.Duration is { } d ? $" for {d:0.###}s" : "") + (x.Speed is { } s ? $" at {s:0.###}×" : "") +
            (string.IsNullOrWhiteSpace(x.Label) ? "" : "  — " + x.Label)).ToList();
        _list.ItemsSource = rows;
        _list.SelectedIndex = select is null ? (rows.Count > 0 ? 0 : -1) : _alternatives.IndexOf(select);
    }

    /// <summary>
    /// Maps the selected row back to its alternative, or gives null when nothing is selected.
    /// </summary>
    private FcSourceAlternative? Selected()
        => _list.SelectedIndex >= 0 && _list.SelectedIndex < _alternatives.Count ? _alternatives[_list.SelectedIndex] : null;

    /// <summary>
    /// Cancelling the edit dialog returns null and adds nothing. Otherwise a new alternative is
    /// filled from the result, appended, re-sorted into rank order and selected.
    /// </summary>
    private async Task AddAsync()
    {
        var result = await new SourceChoiceEditWindow(_sources).ShowDialog<SourceChoiceEditResult?>(this);
        if (result is null) return;
        var added = new FcSourceAlternative();
        Apply(added, result);
        _alternatives.Add(added);
        RefreshList(added);
    }

    /// <summary>
    /// Edits the selected copy in place and then re-sorts, since the rank or source id may have
    /// changed its position.
    /// </summary>
    private async Task EditAsync()
    {
        var selected = Selected();
        if (selected is null) return;
        var result = await new SourceChoiceEditWindow(_sources, selected).ShowDialog<SourceChoiceEditResult?>(this);
        if (result is null) return;
        Apply(selected, result);
        RefreshList(selected);
    }

    /// <summary>
    /// After a removal the selection goes back to the first row.
    /// </summary>
    private void Remove()
    {
        var selected = Selected();
        if (selected is null) return;
        _alternatives.Remove(selected);
        RefreshList(null);
    }

    /// <summary>
    /// Closes with the whole edited list and the alternative to promote; without a selection
    /// nothing happens.
    /// </summary>
    private void MakeCurrent()
    {
        var selected = Selected();
        if (selected is null) return;
        Close(new TimelineChoicesResult(_alternatives.ToList(), selected));
    }

    /// <summary>
    /// Overwrites every field of the target with the edit result, including optional ones that the
    /// result leaves empty.
    /// </summary>
    private static void Apply(FcSourceAlternative target, SourceChoiceEditResult result)
    {
        target.Rank = result.Rank;
        target.SourceId = result.SourceId;
        target.SourceStart = result.SourceStart;
        target.Duration = result.Duration;
        target.Speed = result.Speed;
        target.Label = result.Label;
        target.Reason = result.Reason;
        target.Score = result.Score;
    }
}

/// <summary>
/// Edits the text overlay of one timeline item. Save returns the edited overlay, Remove asks for
/// the overlay to be dropped and Cancel leaves it as it is. Fields this window does not show, such
/// as colours and typography, are kept from the existing overlay.
/// </summary>
internal sealed class OverlayEditWindow : Window
{
    /// <summary>
    /// The item's overlay, or null when it has none. It decides whether Remove Overlay is offered,
    /// and Save starts from a copy of it so that fields this form does not show are carried over.
    /// </summary>
    private readonly FcOverlay? _existing;
    /// <summary>
    /// Upper bound that Save checks the overlay's start and end against.
    /// </summary>
    private readonly double _segmentDuration;
    private readonly TextBox _text;
    private readonly ComboBox _position;
    private readonly ComboBox _style;
    private readonly ComboBox _palette;
    private readonly TextBox _fontSize;
    private readonly CheckBox _box;
    private readonly TextBox _textSizePercent;
    private readonly TextBox _panelWidth;
    private readonly TextBox _panelHeight;
    private readonly TextBox _panelAngle;
    private readonly TextBox _panelOpacity;
    private readonly TextBox _overhang;
    private readonly TextBox _x;
    private readonly TextBox _y;
    private readonly TextBox _start;
    private readonly TextBox _duration;
    private readonly TextBlock _validation = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };

    public OverlayEditWindow(FcTimelineItem item, Func<Task> openHelp)
    {
        Title = "Edit Overlay — " + item.Id;
        Width = 700;
        Height = 720;
        MinWidth = 600;
        MinHeight = 560;
        _existing = item.Overlay;
        // Floored at 1 ms so a zero-length item still accepts a start of 0.
        _segmentDuration = Math.Max(0.001, item.Duration);
        // With no existing overlay, a fresh FcOverlay supplies the initial values for every field.
        var overlay = item.Overlay ?? new FcOverlay();
        _text = DialogUi.Text(overlay.Text, true);
        // The stored position is normalized before it is matched. Combo falls back to the first
        // option when no key matches.
        _position = Combo(OverlayDialogOptions.Positions, OverlayDialogOptions.NormalizePosition(overlay.Position));
        _style = Combo(OverlayDialogOptions.Styles, overlay.Style);
        _palette = Combo(OverlayDialogOptions.Palettes, overlay.Palette);
        _fontSize = DialogUi.Text(overlay.FontSize.ToString());
        _box = new CheckBox { Content = "Dark background box", IsChecked = overlay.Box };
        // Text size and panel opacity are shown clamped to 50–100 and 0–100, the same ranges Save
        // applies to them.
        _textSizePercent = DialogUi.Text(Math.Clamp(overlay.TextSizePercent, 50, 100).ToString());
        _panelWidth = DialogUi.Text(overlay.PanelWidthPercent.ToString());
        _panelHeight = DialogUi.Text(overlay.PanelHeightPercent.ToString());
        _panelAngle = DialogUi.Text(overlay.PanelAngleDegrees.ToString());
        _panelOpacity = DialogUi.Text(Math.Clamp(overlay.PanelOpacityPercent, 0, 100).ToString());
        _overhang = DialogUi.Text(overlay.TextOverhangPercent.ToString());
        _x = DialogUi.Text(overlay.TextOffsetXPercent.ToString());
        _y = DialogUi.Text(overlay.TextOffsetYPercent.ToString());
        // Start and duration are shown clamped into the segment; an unset duration is shown as 0,
        // which Save reads back as "until the segment ends".
        _start = DialogUi.Text(Math.Clamp(overlay.StartSeconds, 0, _segmentDuration).ToString("0.###"));
        _duration = DialogUi.Text(overlay.DurationSeconds is { } d ? Math.Clamp(d, 0, _segmentDuration).ToString("0.###") : "0");
        var form = DialogUi.FormGrid(
            ("Text", _text), ("Position", _position), ("Style", _style), ("Palette", _palette),
            ("Modern text size %", _textSizePercent), ("Panel width %", _panelWidth), ("Panel height %", _panelHeight),
            ("Panel angle °", _panelAngle), ("Panel opacity %", _panelOpacity), ("Text overhang %", _overhang),
            ("Text X %", _x), ("Text Y %", _y), ("Legacy font size", _fontSize), ("Classic style", _box),
            ("Start within segment (s)", _start), ("Display duration (s, 0 = until segment ends)", _duration));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(DialogUi.Button("Help", async () => await openHelp()));
        var closeActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        // Remove Overlay is offered only when there is an overlay, and its result carries that
        // existing overlay.
        if (_existing is not null) closeActions.Children.Add(DialogUi.Button("Remove Overlay", () => Close(new OverlayEditResult(OverlayEditAction.Remove, _existing))));
        closeActions.Children.Add(DialogUi.Button("Cancel", () => Close(null)));
        closeActions.Children.Add(DialogUi.Button("Save Overlay", Save, true));
        var buttons = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        buttons.Children.Add(actions);
        Grid.SetColumn(closeActions, 1);
        buttons.Children.Add(closeActions);
        var grid = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("*,Auto,Auto"), RowSpacing = 10 };
        grid.Children.Add(new ScrollViewer { Content = form });
        Grid.SetRow(_validation, 1);
        grid.Children.Add(_validation);
        Grid.SetRow(buttons, 2);
        grid.Children.Add(buttons);
        Content = grid;
    }

    /// <summary>
    /// Checks run in order: text present, both times parse as non-negative, start before the
    /// segment end, then the end within the segment. The first failure writes its message and keeps
    /// the window open.
    /// </summary>
    private void Save()
    {
        var text = (_text.Text ?? "").Trim();
        if (text.Length == 0)
        {
            _validation.Text = "Enter overlay text, or use Remove Overlay.";
            return;
        }
        if (!TryParseSeconds(_start.Text, out var start) || !TryParseSeconds(_duration.Text, out var duration))
        {
            _validation.Text = "Start and duration must be zero or more seconds.";
            return;
        }
        // The half-millisecond tolerance matches the three-decimal inputs: with a 5 s segment a
        // start of 4.999 is accepted and 5.000 is not.
        if (start >= _segmentDuration - 0.0005)
        {
            _validation.Text = "Overlay start must be before the end of the segment.";
            return;
        }
        // A duration of 0 means "until the segment ends", so only a positive one is checked.
        if (duration > 0 && start + duration > _segmentDuration + 0.0005)
        {
            _validation.Text = "Overlay start + duration cannot extend beyond the segment.";
            return;
        }
        // Edits go to a serializer copy, so the item's own overlay is not changed by this window.
        var overlay = _existing is null
            ? new FcOverlay()
            : JsonSerializer.Deserialize<FcOverlay>(JsonSerializer.Serialize(_existing, FcJson.Options), FcJson.Options)!;
        overlay.Text = text;
        // The position is normalized again on the way out, and each combo falls back to the given
        // default key.
        overlay.Position = OverlayDialogOptions.NormalizePosition(OverlayDialogOptions.SelectedKey(_position, "top_right"));
        overlay.Style = OverlayDialogOptions.SelectedKey(_style, "legacy");
        overlay.Palette = OverlayDialogOptions.SelectedKey(_palette, "gold");
        // For example, a font size of "500" is stored as 300, and "abc" gives the default of 36.
        overlay.FontSize = I(_fontSize, 36, 8, 300);
        overlay.Box = _box.IsChecked == true;
        overlay.TextSizePercent = I(_textSizePercent, 82, 50, 100);
        overlay.PanelWidthPercent = I(_panelWidth, 44, 12, 100);
        overlay.PanelHeightPercent = I(_panelHeight, 32, 12, 100);
        overlay.PanelAngleDegrees = I(_panelAngle, 0, -45, 45);
        overlay.PanelOpacityPercent = I(_panelOpacity, 100, 0, 100);
        overlay.TextOverhangPercent = I(_overhang, 3, 0, 20);
        overlay.TextOffsetXPercent = I(_x, 0, -50, 50);
        overlay.TextOffsetYPercent = I(_y, 0, -50, 50);
        overlay.StartSeconds = start;
        // A duration of 0 is stored as null, the same value the constructor shows as "0".
        overlay.DurationSeconds = duration > 0 ? duration : null;
        Close(new OverlayEditResult(OverlayEditAction.Save, overlay));

        // Same rule as the batch editor: unreadable text gives the default, numbers are clamped.
        static int I(TextBox box, int fallback, int min, int max) => int.TryParse(box.Text, out var value) ? Math.Clamp(value, min, max) : fallback;
    }

    /// <summary>
    /// The same two-culture parse as the other dialogs, with the extra rule that the result must be
    /// zero or more.
    /// </summary>
    private static bool TryParseSeconds(string? text, out double seconds)
        => (double.TryParse(text, out seconds) || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
           && double.IsFinite(seconds) && seconds >= 0;

    /// <summary>
    /// Selects the option whose key matches, ignoring case, and otherwise the first option, so
    /// values must not be empty.
    /// </summary>
    private static ComboBox Combo(IReadOnlyList<OverlayDialogChoice> values, string selected) => new()
    {
        ItemsSource = values,
        SelectedItem = values.FirstOrDefault(x => string.Equals(x.Key, selected, StringComparison.OrdinalIgnoreCase)) ?? values[0],
        MinWidth = 220
    };
}
