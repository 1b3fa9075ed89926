/*
 * Builds a fixed-size Avalonia dialog for editing a timeline item's timing, plus shared option
 * lists for overlay dialogs. The window fills four text boxes from the item; Save parses them back
 * and closes with a TimelineTimingResult only when every field is valid, while Cancel closes with
 * null. FormatTime and TryParseTime convert between seconds and the h:mm:ss.fff text shown in the
 * boxes. OverlayDialogOptions supplies combo choices that display their labels, and maps stored
 * position keys, including alias keys, onto those choices.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using Avalonia.Threading;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia.VisualTree;

namespace WelleTro.UI;

internal sealed class TimelineTimingWindow : Window
{
    private readonly TextBox _timelineStart;
    private readonly TextBox _sourceStart;
    private readonly TextBox _duration;
    private readonly TextBox _speed;

    public TimelineTimingWindow(FcTimelineItem item)
    {
        Title = "Edit Timing — " + item.Id;
        Width = 500;
        Height = 330;
        CanResize = false;

        _timelineStart = DialogUi.Text(FormatTime(item.TimelineStart));
        _sourceStart = DialogUi.Text(FormatTime(item.SourceStart));
        _duration = DialogUi.Text(FormatTime(item.Duration));
        // A zero or negative speed is shown as 1. The "0.###" format keeps at most three decimals,
        // so 1.25 shows as "1.25" and 2 shows as "2".
        _speed = DialogUi.Text((item.Speed <= 0 ? 1 : item.Speed).ToString("0.###"));
        _timelineStart.PlaceholderText = "0:00:52.569";
        _sourceStart.PlaceholderText = "1:02:03.400";
        _duration.PlaceholderText = "0:00:01.856";

        var grid = DialogUi.FormGrid(
            ("Timeline start (h:mm:ss.fff)", _timelineStart),
            ("Source start (h:mm:ss.fff)", _sourceStart),
            ("Timeline duration (h:mm:ss.fff)", _duration),
            ("Playback speed", _speed));

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        // A null result tells the caller the edit was cancelled.
        buttons.Children.Add(DialogUi.Button("Cancel", () => Close(null)));
        buttons.Children.Add(DialogUi.Button("Save", Save, true));

        var root = new Grid
        {
            Margin = new Thickness(18),
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 12
        };
        root.Children.Add(grid);
        // The form fills the star row, and the buttons sit below it in the Auto-sized second row.
        Grid.SetRow(buttons, 1);
        root.Children.Add(buttons);
        Content = root;
    }

    internal static string FormatTime(double totalSeconds)
    {
        // Negative input is clamped to 0. The value is rounded to whole milliseconds before it is
        // split, so 59.9996 becomes 1:00:00.000 rather than 0:00:60.000. For example, 3723.4
        // becomes 3723400 ms and formats as 1:02:03.400. Hours are not wrapped at 24.
        var ms = (long)Math.Round(Math.Max(0, totalSeconds) * 1000d, MidpointRounding.AwayFromZero);
        var hours = ms / 3_600_000;
        var minutes = ms % 3_600_000 / 60_000;
        var seconds = ms % 60_000 / 1000d;
        return $"{hours}:{minutes:00}:{seconds:00.000}";
    }

    internal static bool TryParseTime(string? text, out double totalSeconds)
    {
        totalSeconds = 0;
        var normalized = text?.Trim();
        if (string.IsNullOrEmpty(normalized)) return false;
        // Text without a colon is read as plain seconds. The current culture is tried first, then
        // the invariant culture, so a dot decimal still parses when the current culture rejects
        // it.
        if (!normalized.Contains(':'))
        {
            return (double.TryParse(normalized, NumberStyles.Float, CultureInfo.CurrentCulture, out totalSeconds)
                || double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out totalSeconds))
                && double.IsFinite(totalSeconds) && totalSeconds >= 0;
        }

        var parts = normalized.Split(':', StringSplitOptions.TrimEntries);
        // Two parts mean m:ss and three parts mean h:mm:ss. Any other count is rejected.
        if (parts.Length is < 2 or > 3) return false;

        long hours = 0;
        string secondsText;
        int minutes;
        if (parts.Length == 3)
        {
            if (!long.TryParse(parts[0], out hours) || hours < 0) return false;
            // Once hours are given, minutes must fall in 0–59.
            if (!int.TryParse(parts[1], out minutes) || minutes is < 0 or >= 60) return false;
            secondsText = parts[2];
        }
        else
        {
            // Without an hours part, minutes are not capped, so "75:30" parses as 4530 seconds.
            if (!int.TryParse(parts[0], out minutes) || minutes < 0) return false;
            secondsText = parts[1];
        }

        // Because && binds tighter than ||, this fails when both culture parses fail, when the
        // value is not finite, or when it falls outside [0, 60).
        if (!double.TryParse(secondsText, NumberStyles.Float, CultureInfo.CurrentCulture, out var seconds)
            && !double.TryParse(secondsText, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)
            || !double.IsFinite(seconds) || seconds is < 0 or >= 60)
            return false;

        // For example, "1:02:03.4" gives 3600 + 120 + 3.4 = 3723.4. The final finite check catches
        // hour counts so large that the total overflows.
        totalSeconds = hours * 3600d + minutes * 60d + seconds;
        return double.IsFinite(totalSeconds);
    }

    private void Save()
    {
        // Any invalid field makes Save return without feedback, so the window stays open. Duration
        // must be positive. Speed is parsed with the current culture only.
        if (!TryParseTime(_timelineStart.Text, out var timelineStart)) return;
        if (!TryParseTime(_sourceStart.Text, out var sourceStart)) return;
        if (!TryParseTime(_duration.Text, out var duration) || duration <= 0) return;
        if (!double.TryParse(_speed.Text, out var speed) || speed <= 0) return;

        Close(new TimelineTimingResult(timelineStart, sourceStart, duration, speed));
    }
}

internal sealed record OverlayEditResult(OverlayEditAction Action, FcOverlay Overlay);

internal sealed record OverlayDialogChoice(string Key, string Label)
{
    /// <summary>
    /// ComboBox shows the Label text for each choice, while the Key stays available for storage.
    /// </summary>
    public override string ToString() => Label;
}

internal static class OverlayDialogOptions
{
    public static readonly OverlayDialogChoice[] Positions =
    [
        new("top_left", "Top left"),
        new("top_center", "Top center"),
        new("top_right", "Top right"),
        new("center_left", "Center left"),
        new("center", "Center"),
        new("center_right", "Center right"),
        new("bottom_left", "Bottom left"),
        new("bottom_center", "Bottom center"),
        new("bottom_right", "Bottom right")
    ];

    public static readonly OverlayDialogChoice[] Styles =
    [
        new("legacy", "Classic Text Box (compatibility)"),
        new("bold-overhang", "Bold Overhang"),
        new("yellow-panel", "Color Panel"),
        new("dark-panel", "Dark Contrast"),
        new("diagonal-yellow", "Diagonal Color"),
        new("image-gradient", "Image Gradient"),
        new("black-yellow-edge", "Black + Color Edge")
    ];

    public static readonly OverlayDialogChoice[] Palettes =
    [
        new("gold", "Gold / Yellow"),
        new("orange", "Orange"),
        new("red", "Red"),
        new("cyan", "Cyan"),
        new("blue", "Blue"),
        new("purple", "Purple"),
        new("green", "Green"),
        new("mono", "Monochrome")
    ];

    public static string NormalizePosition(string? value)
    {
        // A null value defaults to top_right. Each full-* alias is mapped to its matching edge
        // position, and any key not in Positions also falls back to top_right.
        var position = (value ?? "top_right").Trim().ToLowerInvariant();
        position = position switch
        {
            "full-left" => "center_left",
            "full-right" => "center_right",
            "full-top" => "top_center",
            "full-bottom" => "bottom_center",
            _ => position
        };

        return Positions.Any(x => x.Key.Equals(position, StringComparison.OrdinalIgnoreCase))
            ? position
            : "top_right";
    }

    /// <summary>
    /// Returns the fallback when nothing is selected or when the selected item is not an
    /// OverlayDialogChoice.
    /// </summary>
    public static string SelectedKey(ComboBox combo, string fallback)
        => combo.SelectedItem is OverlayDialogChoice choice ? choice.Key : fallback;
}
