/*
 * Shows a dialog for copying chosen appearance properties onto a group of overlays at once. The
 * constructor fills each editor from a reference overlay and pairs it with an unticked "Apply"
 * checkbox. Save reads every checkbox and editor, turns numeric text into clamped integers with
 * fallbacks, and closes the window with an OverlayBatchEditResult. Cancel closes it with null, so
 * callers can tell a dismissal from an apply.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelleTro.UI;

/// <summary>
/// Each Apply flag is followed by its value. Every value is filled in even when its flag is false,
/// so consumers must check the flag before using the value.
/// </summary>
internal sealed record OverlayBatchEditResult(
    bool ApplyPosition,
    string Position,
    bool ApplyStyle,
    string Style,
    bool ApplyPalette,
    string Palette,
    bool ApplyFontSize,
    int FontSize,
    bool ApplyTextSizePercent,
    int TextSizePercent,
    bool ApplyPanelWidth,
    int PanelWidthPercent,
    bool ApplyPanelHeight,
    int PanelHeightPercent,
    bool ApplyPanelAngle,
    int PanelAngleDegrees,
    bool ApplyPanelOpacity,
    int PanelOpacityPercent,
    bool ApplyTextX,
    int TextOffsetXPercent,
    bool ApplyTextY,
    int TextOffsetYPercent);

internal sealed class OverlayBatchEditWindow : Window
{
    /// <summary>
    /// None of these boxes sets IsChecked, so they start unchecked and a property is applied only
    /// when the user ticks it.
    /// </summary>
    private readonly CheckBox _applyPosition = ApplyBox();
    private readonly CheckBox _applyStyle = ApplyBox();
    private readonly CheckBox _applyPalette = ApplyBox();
    private readonly CheckBox _applyFontSize = ApplyBox();
    private readonly CheckBox _applyTextSizePercent = ApplyBox();
    private readonly CheckBox _applyPanelWidth = ApplyBox();
    private readonly CheckBox _applyPanelHeight = ApplyBox();
    private readonly CheckBox _applyPanelAngle = ApplyBox();
    private readonly CheckBox _applyPanelOpacity = ApplyBox();
    private readonly CheckBox _applyTextX = ApplyBox();
    private readonly CheckBox _applyTextY = ApplyBox();
    private readonly ComboBox _position;
    private readonly ComboBox _style;
    private readonly ComboBox _palette;
    private readonly TextBox _fontSize;
    private readonly TextBox _textSizePercent;
    private readonly TextBox _panelWidth;
    private readonly TextBox _panelHeight;
    private readonly TextBox _panelAngle;
    private readonly TextBox _panelOpacity;
    private readonly TextBox _x;
    private readonly TextBox _y;

    public OverlayBatchEditWindow(int overlayCount, FcOverlay reference)
    {
        Title = $"Batch Edit Overlay Appearance — {overlayCount} overlays";
        Width = 650;
        Height = 650;
        MinWidth = 560;
        MinHeight = 500;
        // The reference position is normalized before matching, so a differently spelled stored
        // value can still select its list entry. Combo matches keys case-insensitively.
        _position = Combo(OverlayDialogOptions.Positions, OverlayDialogOptions.NormalizePosition(reference.Position));
        _style = Combo(OverlayDialogOptions.Styles, reference.Style);
        _palette = Combo(OverlayDialogOptions.Palettes, reference.Palette);
        _fontSize = DialogUi.Text(reference.FontSize.ToString(), false);
        // Text size and opacity are clamped for display to the same ranges Save enforces. The
        // other fields show the raw reference value and are clamped only in Save, so a stored
        // panel width of 5 displays as 5 but saves as 12.
        _textSizePercent = DialogUi.Text(Math.Clamp(reference.TextSizePercent, 50, 100).ToString(), false);
        _panelWidth = DialogUi.Text(reference.PanelWidthPercent.ToString(), false);
        _panelHeight = DialogUi.Text(reference.PanelHeightPercent.ToString(), false);
        _panelAngle = DialogUi.Text(reference.PanelAngleDegrees.ToString(), false);
        _panelOpacity = DialogUi.Text(Math.Clamp(reference.PanelOpacityPercent, 0, 100).ToString(), false);
        _x = DialogUi.Text(reference.TextOffsetXPercent.ToString(), false);
        _y = DialogUi.Text(reference.TextOffsetYPercent.ToString(), false);
        var hint = new TextBlock
        {
            Text = $"{overlayCount} selected overlays will be eligible. Tick only the visual properties you want to make identical. Text and overlay timing are never changed here.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = .75,
        };
        var grid = DialogUi.FormGrid([
            ("Position", ApplyEditor(_applyPosition, _position)),
            ("Style", ApplyEditor(_applyStyle, _style)),
            ("Palette", ApplyEditor(_applyPalette, _palette)),
            ("Legacy font size", ApplyEditor(_applyFontSize, _fontSize)),
            ("Modern text size %", ApplyEditor(_applyTextSizePercent, _textSizePercent)),
            ("Panel width %", ApplyEditor(_applyPanelWidth, _panelWidth)),
            ("Panel height %", ApplyEditor(_applyPanelHeight, _panelHeight)),
            ("Panel angle °", ApplyEditor(_applyPanelAngle, _panelAngle)),
            ("Panel opacity %", ApplyEditor(_applyPanelOpacity, _panelOpacity)),
            ("Text X %", ApplyEditor(_applyTextX, _x)), ("Text Y %", ApplyEditor(_applyTextY, _y))]);
        var content = new StackPanel { Spacing = 12, Children = { hint, grid } };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        // Closing with null is the cancellation result.
        actions.Children.Add(DialogUi.Button("Cancel", () => Close(null), false));
        actions.Children.Add(DialogUi.Button("Apply", Save, true));
        // The "*" row holds the scrolling form and the Auto row holds the buttons, so the buttons
        // stay visible when the window shrinks toward MinHeight.
        var root = new Grid { Margin = new Thickness(18), RowDefinitions = new("*,Auto"), RowSpacing = 12 };
        root.Children.Add(new ScrollViewer { Content = content });
        Grid.SetRow(actions, 1);
        root.Children.Add(actions);
        Content = root;
    }

    private void Save()
    {
        // Every field is read whether or not it is ticked. When a combo has no selected item,
        // SelectedKey is given a default key as the fallback ("top_right", "legacy", "gold").
        var result = new OverlayBatchEditResult(
            _applyPosition.IsChecked == true, OverlayDialogOptions.NormalizePosition(OverlayDialogOptions.SelectedKey(_position, "top_right")),
            _applyStyle.IsChecked == true, OverlayDialogOptions.SelectedKey(_style, "legacy"),
            _applyPalette.IsChecked == true, OverlayDialogOptions.SelectedKey(_palette, "gold"),
            _applyFontSize.IsChecked == true, I(_fontSize, 36, 8, 300),
            _applyTextSizePercent.IsChecked == true, I(_textSizePercent, 82, 50, 100),
            _applyPanelWidth.IsChecked == true, I(_panelWidth, 44, 12, 100),
            _applyPanelHeight.IsChecked == true, I(_panelHeight, 32, 12, 100),
            _applyPanelAngle.IsChecked == true, I(_panelAngle, 0, -45, 45),
            _applyPanelOpacity.IsChecked == true, I(_panelOpacity, 100, 0, 100),
            _applyTextX.IsChecked == true, I(_x, 0, -50, 50), _applyTextY.IsChecked == true, I(_y, 0, -50, 50));
        Close(result);

        // Text that fails to parse, including empty text, returns the fallback unchanged. A parsed
        // number is clamped to min..max. For example, angle "-60" becomes -45, opacity "250"
        // becomes 100, and "abc" in the Text X field becomes 0.
        int I(TextBox box, int fallback, int min, int max) => int.TryParse(box.Text, out var value) ? Math.Clamp(value, min, max) : fallback;
    }

    /// <summary>
    /// The label is fixed as "Apply" and the box is centred vertically so it lines up with the
    /// taller editor beside it.
    /// </summary>
    private static CheckBox ApplyBox() => new() { Content = "Apply", VerticalAlignment = VerticalAlignment.Center };
    private static Control ApplyEditor(CheckBox apply, Control editor) =>
        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { apply, editor } };
    /// <summary>
    /// Combo selects the choice whose key matches selected, ignoring case. If no key matches, it
    /// selects the first choice, so the dialog always opens with a value shown.
    /// </summary>
    private static ComboBox Combo(System.Collections.Generic.IEnumerable<OverlayDialogChoice> values, string selected)
    {
        // The choices are materialized once, so the ItemsSource and the selection search use the
        // same list instances.
        var choices = System.Linq.Enumerable.ToList(values);
        // choices[0] throws when values is empty, so every option list passed here needs at least
        // one entry.
        return new() { ItemsSource = choices, SelectedItem = System.Linq.Enumerable.FirstOrDefault(choices, x => string.Equals(x.Key, selected, StringComparison.OrdinalIgnoreCase)) ?? choices[0], MinWidth = 180 };
    }
}
