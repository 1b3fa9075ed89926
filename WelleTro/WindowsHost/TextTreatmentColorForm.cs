/*
 * Shows a modal dialog for choosing a text-treatment palette preset, a text-colour mode and seven
 * individual colours. The constructor normalizes the incoming palette and mode and resolves a
 * starting palette through TextTreatmentRenderer.ResolvePalette with the given override colours.
 * It then copies that palette into a dictionary keyed by colour role, which every swatch button
 * and hex property reads. Choosing a preset or pressing reset overwrites all seven colours from
 * that preset, while clicking a swatch replaces one colour through a ColorDialog. Apply stores the
 * chosen palette and mode keys and closes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WelleTro;

public sealed class TextTreatmentColorForm : ProfessionalForm
{
    /// <summary>
    /// ToString returns Label, so the ComboBox shows the label while Key is the value stored on
    /// Apply.
    /// </summary>
    private sealed record TextModeChoice(string Label, string Key)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// There is one role per swatch row, and each role keys both _colorButtons and _colors and has
    /// a matching public hex property.
    /// </summary>
    private enum ColorRole
    {
        PanelPrimary,
        PanelSecondary,
        DarkPrimary,
        DarkSecondary,
        PrimaryText,
        AccentText,
        Edge
    }

    private readonly ComboBox _palette = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 220
    };

    private readonly ComboBox _textMode = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 280
    };

    private readonly ToolTip _toolTip = new();
    private readonly Dictionary<ColorRole, Button> _colorButtons = new();
    /// <summary>
    /// These are the working colours, and SetColors fills all seven in the constructor before any
    /// property or RefreshColorButtons reads them, so the indexers find every key.
    /// </summary>
    private readonly Dictionary<ColorRole, Color> _colors = new();
    /// <summary>
    /// Set only while SelectInitialValues runs, and the SelectedIndexChanged handler returns early
    /// while it is true, so a programmatic selection made under it leaves _colors untouched.
    /// </summary>
    private bool _changingPalette;

    public string SelectedPalette { get; private set; }
    public string SelectedTextColorMode { get; private set; }
    /// <summary>
    /// The colour properties convert _colors at read time, so they reflect swatch edits even after
    /// Cancel, whereas SelectedPalette and SelectedTextColorMode change only on Apply.
    /// </summary>
    public string PanelPrimaryColor => TextTreatmentRenderer.ColorToHex(_colors[ColorRole.PanelPrimary]);
    public string PanelSecondaryColor => TextTreatmentRenderer.ColorToHex(_colors[ColorRole.PanelSecondary]);
    public string DarkPrimaryColor => TextTreatmentRenderer.ColorToHex(_colors[ColorRole.DarkPrimary]);
    public string DarkSecondaryColor => TextTreatmentRenderer.ColorToHex(_colors[ColorRole.DarkSecondary]);
    public string PrimaryTextColor => TextTreatmentRenderer.ColorToHex(_colors[ColorRole.PrimaryText]);
    public string AccentTextColor => TextTreatmentRenderer.ColorToHex(_colors[ColorRole.AccentText]);
    public string EdgeColor => TextTreatmentRenderer.ColorToHex(_colors[ColorRole.Edge]);

    /// <summary>
    /// Passes null for every colour override, leaving the colours to ResolvePalette and the
    /// normalized palette.
    /// </summary>
    public TextTreatmentColorForm(string palette, string textColorMode)
        : this(palette, textColorMode, null, null, null, null, null, null, null)
    {
    }

    public TextTreatmentColorForm(
        string palette,
        string textColorMode,
        string panelPrimaryColor,
        string panelSecondaryColor,
        string darkPrimaryColor,
        string darkSecondaryColor,
        string primaryTextColor,
        string accentTextColor,
        string edgeColor)
    {
        // Normalized first because SelectInitialValues matches these values against item keys with
        // ==.
        SelectedPalette = TextTreatmentRenderer.NormalizePalette(palette);
        SelectedTextColorMode = TextTreatmentRenderer.NormalizeTextColorMode(textColorMode);
        // Only the palette, mode and seven colour strings come from the arguments; every other
        // option argument is a fixed value.
        var palettePreset = TextTreatmentRenderer.ResolvePalette(new TextTreatmentOptions(
            "full-left", 37, 100, 6, SelectedPalette, SelectedTextColorMode,
            "Impact", 82,
            panelPrimaryColor,
            panelSecondaryColor,
            darkPrimaryColor,
            darkSecondaryColor,
            primaryTextColor,
            accentTextColor,
            edgeColor,
            0, 0, 0, 100, "auto",
            (IReadOnlyDictionary<int, string>)null,
            (IReadOnlyDictionary<int, int>)null));
        // Fills _colors before any swatch exists; RefreshColorButtons paints the swatches later.
        SetColors(palettePreset);

        Text = "Text Treatment Colors";
        AppInfo.ApplyAppIcon(this);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        Width = 680;
        Height = 550;
        MinimumSize = new Size(620, 500);
        MaximizeBox = false;
        MinimizeBox = false;

        foreach (var choice in TextTreatmentRenderer.Palettes)
            _palette.Items.Add(choice);

        // These keys must equal what NormalizeTextColorMode returns for the initial mode to be
        // found; otherwise SelectInitialValues falls back to the first entry.
        _textMode.Items.AddRange(new object[]
        {
            new TextModeChoice("Primary text + accent on last line", "last-accent"),
            new TextModeChoice("All primary text", "all-primary"),
            new TextModeChoice("All accent text", "all-accent"),
            new TextModeChoice("Alternate primary / accent by line", "alternate")
        });

        // The rows hold the preset line, the text mode, the colour group (which takes all leftover
        // height), the note and the buttons.
        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 2,
            RowCount = 5
        };
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(outer);

        outer.Controls.Add(new Label
        {
            Text = "Palette preset:",
            AutoSize = true,
            Padding = new Padding(0, 7, 12, 0)
        }, 0, 0);
        var paletteLine = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        paletteLine.Controls.Add(_palette);
        var reset = new Button { Text = "Reset colors to preset", AutoSize = true };
        paletteLine.Controls.Add(reset);
        outer.Controls.Add(paletteLine, 1, 0);

        outer.Controls.Add(new Label
        {
            Text = "Text colors:",
            AutoSize = true,
            Padding = new Padding(0, 7, 12, 0)
        }, 0, 1);
        outer.Controls.Add(_textMode, 1, 1);

        var groupBox = new GroupBox
        {
            Text = "Individual colors",
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };
        // Columns hold the label, the swatch and the explanation, and AddColorRow fills one row
        // per role.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            ColumnCount = 3,
            RowCount = 7
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        groupBox.Controls.Add(grid);
        AddColorRow(grid, 0, ColorRole.PanelPrimary, "Panel main",
            "Main colored-panel color. Used by Bold Overhang, Color Panel and Diagonal Color.");
        AddColorRow(grid, 1, ColorRole.PanelSecondary, "Panel shade",
            "Second colored-panel color used for gradients and panel depth.");
        AddColorRow(grid, 2, ColorRole.DarkPrimary, "Dark panel main",
            "Main dark color used by the Dark Contrast treatment.");
        AddColorRow(grid, 3, ColorRole.DarkSecondary, "Dark panel shade",
            "Second dark color used by the Dark Contrast gradient.");
        AddColorRow(grid, 4, ColorRole.PrimaryText, "Main text",
            "Color used by normal headline lines.");
        AddColorRow(grid, 5, ColorRole.AccentText, "Accent text",
            "Highlight color used according to the Text colors mode above.");
        AddColorRow(grid, 6, ColorRole.Edge, "Edge / stripe",
            "Accent line or stripe used by the Black + Color Edge treatment.");
        outer.Controls.Add(groupBox, 0, 2);
        outer.SetColumnSpan(groupBox, 2);

        // A MaximumSize height of 0 lets the label wrap at 620 pixels and grow downward as needed.
        var note = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(620, 0),
            ForeColor = SystemColors.GrayText,
            Text = "Choose a palette as a convenient starting point, then click any color swatch to customise it. Custom colours are kept when you press Apply; selecting or resetting a palette replaces them with that preset's colours."
        };
        outer.Controls.Add(note, 0, 3);
        outer.SetColumnSpan(note, 2);

        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 10, 0, 0)
        };
        var ok = new Button { Text = "Apply", AutoSize = true };
        // Cancel closes without updating the selected keys, though any swatch edits stay in
        // _colors.
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        actions.Controls.Add(ok);
        actions.Controls.Add(cancel);
        outer.Controls.Add(actions, 0, 4);
        outer.SetColumnSpan(actions, 2);

        AcceptButton = ok;
        CancelButton = cancel;

        // The initial selection happens before the handlers are attached below, then the swatches
        // are painted with the resolved colours.
        SelectInitialValues();
        RefreshColorButtons();
        // Selecting a preset discards all custom colours and loads that preset's seven values.
        _palette.SelectedIndexChanged += (_, _) =>
        {
            if (_changingPalette)
                return;
            if (_palette.SelectedItem is TextTreatmentPalette choice)
                SetColors(choice);
            RefreshColorButtons();
        };
        // Reapplies the currently selected preset even when it has not changed, which undoes every
        // swatch edit.
        reset.Click += (_, _) =>
        {
            if (_palette.SelectedItem is TextTreatmentPalette choice)
                SetColors(choice);
            RefreshColorButtons();
        };
        ok.Click += (_, _) =>
        {
            // The fallback keys apply only when a combo box has no selection, for example when
            // Palettes is empty.
            SelectedPalette = (_palette.SelectedItem as TextTreatmentPalette)?.Key ?? "gold";
            SelectedTextColorMode = (_textMode.SelectedItem as TextModeChoice)?.Key ?? "last-accent";
            DialogResult = DialogResult.OK;
            Close();
        };
    }

    private void AddColorRow(TableLayoutPanel grid, int row, ColorRole role, string label, string explanation)
    {
        var title = new Label
        {
            Text = label + ":",
            AutoSize = true,
            Padding = new Padding(0, 10, 8, 0)
        };
        var swatch = new Button
        {
            Width = 105,
            Height = 30,
            FlatStyle = FlatStyle.Flat,
            TextAlign = ContentAlignment.MiddleCenter,
            Tag = "preserve-color"
        };
        var note = new Label
        {
            Text = explanation,
            AutoSize = true,
            MaximumSize = new Size(330, 0),
            ForeColor = SystemColors.GrayText,
            Padding = new Padding(4, 7, 0, 0)
        };
        // Registered by role so RefreshColorButtons can repaint this swatch from _colors.
        _colorButtons[role] = swatch;
        _toolTip.SetToolTip(swatch, explanation + " Click to choose a custom colour.");
        _toolTip.SetToolTip(title, explanation);
        // The lambda captures role, so each swatch edits only its own entry.
        swatch.Click += (_, _) => ChooseColor(role);
        grid.Controls.Add(title, 0, row);
        grid.Controls.Add(swatch, 1, row);
        grid.Controls.Add(note, 2, row);
    }

    /// <summary>
    /// Seeds the dialog with the role's current colour; if the dialog is cancelled, both _colors
    /// and the swatches stay unchanged.
    /// </summary>
    private void ChooseColor(ColorRole role)
    {
        using var dialog = new ColorDialog
        {
            Color = _colors[role],
            FullOpen = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        _colors[role] = dialog.Color;
        RefreshColorButtons();
    }

    /// <summary>
    /// Uses a linear search for the item whose key equals the normalized value, then falls back to
    /// the first item when nothing matches.
    /// </summary>
    private void SelectInitialValues()
    {
        _changingPalette = true;
        try
        {
            for (var index = 0; index < _palette.Items.Count; index++)
            {
                if (_palette.Items[index] is TextTreatmentPalette choice && choice.Key == SelectedPalette)
                {
                    _palette.SelectedIndex = index;
                    break;
                }
            }
            // With an unknown palette key the first preset is shown, but _colors keeps the
            // resolved colours rather than that preset's until the user selects or resets.
            if (_palette.SelectedIndex < 0 && _palette.Items.Count > 0)
                _palette.SelectedIndex = 0;
        }
        finally
        {
            _changingPalette = false;
        }

        for (var index = 0; index < _textMode.Items.Count; index++)
        {
            if (_textMode.Items[index] is TextModeChoice choice && choice.Key == SelectedTextColorMode)
            {
                _textMode.SelectedIndex = index;
                break;
            }
        }
        if (_textMode.SelectedIndex < 0 && _textMode.Items.Count > 0)
            _textMode.SelectedIndex = 0;
    }

    /// <summary>
    /// Overwrites all seven roles at once, so no custom colour survives a preset change.
    /// </summary>
    private void SetColors(TextTreatmentPalette palette)
    {
        _colors[ColorRole.PanelPrimary] = palette.PanelPrimary;
        _colors[ColorRole.PanelSecondary] = palette.PanelSecondary;
        _colors[ColorRole.DarkPrimary] = palette.DarkPrimary;
        _colors[ColorRole.DarkSecondary] = palette.DarkSecondary;
        _colors[ColorRole.PrimaryText] = palette.PrimaryText;
        _colors[ColorRole.AccentText] = palette.AccentText;
        _colors[ColorRole.Edge] = palette.Edge;
    }

    /// <summary>
    /// For each registered swatch, shows the colour as background, picks readable text by
    /// brightness and prints the hex value.
    /// </summary>
    private void RefreshColorButtons()
    {
        foreach (var pair in _colorButtons)
        {
            var color = _colors[pair.Key];
            pair.Value.BackColor = color;
            // Pure red (255,0,0) gives 76, which is below 145, so it gets white text; yellow
            // (255,255,0) gives 226, so it gets black text.
            pair.Value.ForeColor = PerceivedBrightness(color) < 145 ? Color.White : Color.Black;
            pair.Value.Text = TextTreatmentRenderer.ColorToHex(color);
        }
    }

    /// <summary>
    /// Uses the Rec. 601 luma weights, which yield a value from 0 for black to 255 for white after
    /// rounding.
    /// </summary>
    private static int PerceivedBrightness(Color c) =>
        (int)Math.Round(c.R * 0.299 + c.G * 0.587 + c.B * 0.114);
}
