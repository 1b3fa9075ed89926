/*
 * Builds the app's modal Avalonia dialogs from a few shared helpers. DialogUi makes the labels,
 * text boxes, buttons, label/control form grids and bordered sections that each window lays out in
 * a grid with a right-aligned button row. Each window hands back its result through Close, and
 * null means the user cancelled. TextPromptWindow returns typed text, SourceEditWindow returns a
 * normalized SourceEditResult, MessageWindow returns the clicked label, and OptionPickerWindow
 * returns the chosen item. UiProjectHelpers supplies the id slugging that SourceEditWindow's Save
 * relies on, plus project length and duration text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WelleTro.Application;
using System;
using System.Linq;

namespace WelleTro.UI;

internal static class DialogUi
{
    public static TextBlock Label(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// A null value gives empty text. Multiline mode accepts Enter, wraps, and is at least 90 tall,
    /// while single-line boxes keep NoWrap and no minimum height.
    /// </summary>
    public static TextBox Text(string? value = null, bool multiline = false) => new()
    {
        Text = value ?? "",
        MinWidth = 220,
        AcceptsReturn = multiline,
        TextWrapping = multiline ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap,
        MinHeight = multiline ? 90 : 0
    };

    /// <summary>
    /// The click handler ignores sender and args and just runs the action. A primary button gets
    /// the "accent" class and a minimum width of 90.
    /// </summary>
    public static Button Button(string text, Action action, bool primary = false)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 7), MinWidth = primary ? 90 : 0 };
        if (primary) button.Classes.Add("accent");
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Each tuple becomes one Auto-height row in the order given. The label goes in the
    /// content-sized column 0 with a 5-pixel top margin so it sits near the control's first line,
    /// and the control stretches in column 1. An empty call gives an empty grid.
    /// </summary>
    public static Grid FormGrid(params (string Label, Control Control)[] rows)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12, RowSpacing = 9 };
        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = Label(rows[i].Label);
            label.Margin = new Thickness(0, 5, 4, 0);
            Grid.SetRow(label, i);
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);
            Grid.SetRow(rows[i].Control, i);
            Grid.SetColumn(rows[i].Control, 1);
            grid.Children.Add(rows[i].Control);
        }
        return grid;
    }

    public static Border Section(string title, Control content)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(content);
        return new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14),
            Child = stack
        };
    }
}

/// <summary>
/// Returns the entered text on OK and null on Cancel, so callers can tell a cancel apart from an
/// empty answer.
/// </summary>
internal sealed class TextPromptWindow : Window
{
    private readonly TextBox _text;

    public TextPromptWindow(string title, string prompt, string? initial = null, bool multiline = false)
    {
        Title = title;
        Width = 520;
        // Only the multiline prompt is taller and resizable, since its text box fills the star row
        // and grows with the window.
        Height = multiline ? 360 : 190;
        CanResize = multiline;
        _text = DialogUi.Text(initial, multiline);
        var grid = new Grid
        {
            Margin = new Thickness(18),
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 12
        };
        var promptText = new TextBlock { Text = prompt, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        Grid.SetRow(promptText, 0);
        grid.Children.Add(promptText);
        Grid.SetRow(_text, 1);
        grid.Children.Add(_text);
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        panel.Children.Add(DialogUi.Button("Cancel", () => Close(null)));
        // A null Text becomes "", so OK never produces null.
        panel.Children.Add(DialogUi.Button("OK", () => Close(_text.Text ?? ""), true));
        Grid.SetRow(panel, 2);
        grid.Children.Add(panel);
        Content = grid;
    }
}

internal sealed record SourceEditResult(
    string Id,
    string Title,
    string Url,
    string? LocalFile,
    string Credit,
    string CreditUrl,
    int PreferredHeight,
    int MinHeight,
    string Notes);

/// <summary>
/// Fields are prefilled from an existing FcSource, or left blank with 1080 heights when adding.
/// Nothing is validated until Save, which closes with the normalized values.
/// </summary>
internal sealed class SourceEditWindow : Window
{
    private readonly TextBox _id;
    private readonly TextBox _title;
    private readonly TextBox _url;
    private readonly TextBox _local;
    private readonly TextBox _credit;
    private readonly TextBox _creditUrl;
    private readonly TextBox _preferred;
    private readonly TextBox _minimum;
    private readonly TextBox _notes;

    public SourceEditWindow(FcSource? source = null)
    {
        Title = source is null ? "Add Source" : "Edit Source";
        Width = 720;
        Height = 600;
        MinWidth = 580;
        MinHeight = 480;
        _id = DialogUi.Text(source?.Id);
        _title = DialogUi.Text(source?.Title);
        _url = DialogUi.Text(source?.Url);
        _local = DialogUi.Text(source?.LocalFile);
        _credit = DialogUi.Text(source?.Credit);
        _creditUrl = DialogUi.Text(source?.CreditUrl);
        _preferred = DialogUi.Text((source?.PreferredHeight ?? 1080).ToString());
        _minimum = DialogUi.Text((source?.MinHeight ?? 1080).ToString());
        _notes = DialogUi.Text(source?.Notes, true);
        var browse = new Button { Content = "Choose…", Padding = new Thickness(12, 6) };
        browse.Click += async (_, _) =>
        {
            // A cancelled picker gives no files, so FirstOrDefault is null and the local path
            // stays as it was.
            var file = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose local source media",
                AllowMultiple = false
            })).FirstOrDefault();
            if (file is not null) _local.Text = file.Path.LocalPath;
        };
        // The path box takes the star column 0 by default, and the button takes the Auto column 1.
        var localRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        localRow.Children.Add(_local);
        Grid.SetColumn(browse, 1);
        localRow.Children.Add(browse);

        var form = DialogUi.FormGrid(
            ("ID", _id), ("Title", _title), ("URL / search", _url), ("Local file", localRow),
            ("Credit", _credit), ("Credit URL", _creditUrl), ("Preferred height", _preferred),
            ("Minimum height", _minimum), ("Notes", _notes));
        // The scroll viewer keeps all nine rows reachable when the window is at its 480 minimum
        // height.
        var scroll = new ScrollViewer { Content = form };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        panel.Children.Add(DialogUi.Button("Cancel", () => Close(null)));
        panel.Children.Add(DialogUi.Button("Save", Save, true));
        var grid = new Grid
        {
            Margin = new Thickness(18),
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 12
        };
        grid.Children.Add(scroll);
        Grid.SetRow(panel, 1);
        grid.Children.Add(panel);
        Content = grid;
    }

    /// <summary>
    /// A blank id is derived from the title, and a blank title then copies the id. For example, id
    /// "" and title " Night Drive " give "night_drive" and "Night Drive", and two blanks give
    /// "source" for both. Heights that fail to parse fall back to 1080 and are then clamped to
    /// 144–4320, so "abc" gives 1080, "50" gives 144 and "8000" gives 4320.
    /// </summary>
    private void Save()
    {
        var id = (_id.Text ?? "").Trim();
        var title = (_title.Text ?? "").Trim();
        if (id.Length == 0) id = UiProjectHelpers.SafeId(title, "source");
        if (title.Length == 0) title = id;
        if (!int.TryParse(_preferred.Text, out var preferred)) preferred = 1080;
        if (!int.TryParse(_minimum.Text, out var minimum)) minimum = 1080;
        Close(new SourceEditResult(
            id,
            title,
            (_url.Text ?? "").Trim(),
            NullIfBlank(_local.Text),
            (_credit.Text ?? "").Trim(),
            (_creditUrl.Text ?? "").Trim(),
            Math.Clamp(preferred, 144, 4320),
            Math.Clamp(minimum, 144, 4320),
            (_notes.Text ?? "").Trim()));
    }

    /// <summary>
    /// Unlike the other text fields, the local file is stored as null rather than "" when empty,
    /// and it is trimmed otherwise.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

internal sealed record TimelineTimingResult(double TimelineStart, double SourceStart, double Duration, double Speed);

internal static class UiProjectHelpers
{
    /// <summary>
    /// Lowercases the text, turns every character that is not a letter or digit into '_',
    /// collapses runs and trims them from the ends: " My Clip (v2) " gives "my_clip_v2". Text
    /// that reduces to nothing gives the fallback.
    /// </summary>
    public static string SafeId(string? text, string fallback)
    {
        // The text is trimmed before mapping, and non-ASCII letters and digits also pass through
        // unchanged.
        var id = new string((text ?? "").Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        while (id.Contains("__", StringComparison.Ordinal)) id = id.Replace("__", "_", StringComparison.Ordinal);
        id = id.Trim('_');
        return id.Length == 0 ? fallback : id;
    }

    /// <summary>
    /// The end of the last-ending timeline item, so gaps count and overlaps do not add up.
    /// </summary>
    public static double Duration(FcProject project)
        => project.Timeline.Count == 0 ? 0 : Math.Max(0, project.Timeline.Max(x => x.TimelineStart + x.Duration));

    /// <summary>
    /// Negative input counts as zero and fractions of a second are dropped. For example, 75.9 gives
    /// "1:15" and 3725 gives "1:02:05".
    /// </summary>
    public static string FormatDuration(double seconds)
    {
        var value = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss");
    }
}

/// <summary>
/// Modal message with a row of buttons. The result is the label of the button that was clicked,
/// or null when the window is closed another way. The last button is the primary one.
/// </summary>
internal sealed class MessageWindow : Window
{
    public MessageWindow(string title, string message, params string[] buttons)
    {
        Title = title;
        Width = 640;
        Height = 400;
        MinWidth = 420;
        MinHeight = 220;
        // A read-only text box keeps long reports and stack traces selectable and copyable.
        var text = new TextBox
        {
            Text = message ?? "",
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        for (var i = 0; i < buttons.Length; i++)
        {
            // Copying to a local gives each click handler its own label, because the lambda would
            // otherwise capture the shared loop index i.
            var label = buttons[i];
            // With no buttons the window can only be closed from its frame, which yields null.
            panel.Children.Add(DialogUi.Button(label, () => Close(label), i == buttons.Length - 1));
        }
        var grid = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 12 };
        grid.Children.Add(new ScrollViewer { Content = text });
        Grid.SetRow(panel, 1);
        grid.Children.Add(panel);
        Content = grid;
    }
}

/// <summary>
/// Modal single choice from a fixed list. The result is the chosen option, or null on Cancel. A
/// current value that is not among the options is offered first so it can be kept.
/// </summary>
internal sealed class OptionPickerWindow : Window
{
    private readonly ListBox _options;

    public OptionPickerWindow(string title, string prompt, IReadOnlyList<string> options, string? current)
    {
        Title = title;
        Width = 520;
        Height = 420;
        MinWidth = 380;
        MinHeight = 300;
        // Options are copied so inserting the current value does not change the caller's list.
        var items = options.ToList();
        // The match is case-insensitive, so a current value of "h264" is not added again when
        // "H264" is offered.
        if (!string.IsNullOrWhiteSpace(current) && !items.Contains(current, StringComparer.OrdinalIgnoreCase)) items.Insert(0, current);
        _options = new ListBox
        {
            ItemsSource = items,
            SelectedItem = items.FirstOrDefault(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase)) ?? items.FirstOrDefault()
        };
        // A double-tap accepts whatever is selected at that moment, just like pressing OK.
        _options.DoubleTapped += (_, _) => Choose();
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        panel.Children.Add(DialogUi.Button("Cancel", () => Close(null)));
        panel.Children.Add(DialogUi.Button("OK", Choose, true));
        var grid = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12 };
        grid.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap });
        Grid.SetRow(_options, 1);
        grid.Children.Add(_options);
        Grid.SetRow(panel, 2);
        grid.Children.Add(panel);
        Content = grid;
    }

    private void Choose()
    {
        // With nothing selected this does nothing, so OK on an empty list leaves the window open.
        if (_options.SelectedItem is string value) Close(value);
    }
}
