/*
 * Opens a modal editor for one segment's text overlay. The constructor fills every control and the
 * hidden treatment fields from the passed overlay, or from saved defaults where a value is
 * missing, and a new overlay also gets the default preset. It then lays out the controls and
 * attaches the event handlers. Each relevant change redraws a 640x360 preview through
 * RefreshPreview, either as a simple box for the "legacy" style or through TextTreatmentRenderer
 * for any other style. Typography, color and preset dialogs change private fields that have no
 * control of their own, so saving reads those fields as well as the controls. Save Overlay checks
 * the text and timing against the segment length and then sets ResultOverlay.
 */
using System.Drawing.Imaging;

namespace WelleTro;

/// <summary>
/// Dialog that edits one FcOverlay. The caller reads ResultOverlay after ShowDialog returns OK.
/// </summary>
public sealed class OverlayEditForm : ProfessionalForm
{
    private readonly CheckBox _enabled;
    private readonly TextBox _text;
    private readonly ComboBox _style;
    private readonly ComboBox _position;
    private readonly NumericUpDown _fontSize;
    private readonly CheckBox _box;
    private readonly NumericUpDown _panelWidth;
    private readonly NumericUpDown _panelHeight;
    private readonly NumericUpDown _panelAngle;
    private readonly NumericUpDown _panelOpacity;
    private readonly NumericUpDown _overhang;
    private readonly NumericUpDown _textOffsetX;
    private readonly NumericUpDown _textOffsetY;
    private readonly NumericUpDown _start;
    private readonly NumericUpDown _duration;
    private readonly PictureBox _preview;
    private readonly Label _styleHint;
    private readonly Button _typographyButton;
    private readonly Button _colorsButton;
    private readonly Button _presetsButton;
    /// <summary>
    /// These treatment values have no control on the form. The Typography, Colors and Presets
    /// handlers change them, and the preview, Save Overlay and Save as Defaults read them directly.
    /// </summary>
    private string _palette = "gold";
    private string _textColorMode = "last-accent";
    private string _fontFamily = "Impact";
    private int _textSizePercent = 82;
    private string _panelPrimaryColor, _panelSecondaryColor;
    private string _darkPrimaryColor, _darkSecondaryColor;
    private string _primaryTextColor, _accentTextColor, _edgeColor;
    /// <summary>
    /// Kept at 0.001 or more by the constructor, so the start and duration bounds and the
    /// validation tolerance never work against a zero or negative length.
    /// </summary>
    private readonly double _segmentDuration;

    /// <summary>
    /// Only the Save Overlay handler sets this. It stays null on Cancel, and it is also null when
    /// the dialog closes with OK while the overlay is switched off.
    /// </summary>
    public FcOverlay? ResultOverlay { get; private set; }

    public OverlayEditForm(string segmentId, double segmentDuration, FcOverlay? overlay)
    {
        Text = "Edit Overlay — " + segmentId;
        AppInfo.ApplyAppIcon(this);
        Width = 700;
        Height = 720;
        MinimumSize = new Size(610, 620);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        // A zero or negative duration becomes 0.001, which still fits the three decimal places of
        // the start and duration spinners.
        _segmentDuration = Math.Max(0.001, segmentDuration);

        _enabled = new CheckBox { Text = "Show a text overlay on this segment", AutoSize = true };
        _text = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Height = 92 };
        _style = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        // The legacy choice is always index 0. SelectStyle falls back to this index for blank or
        // unknown keys, so an unrecognised style opens as the classic box.
        _style.Items.Add(new OverlayStyleChoice("Classic text box (compatibility)", "legacy"));
        foreach (var style in TextTreatmentRenderer.Styles)
            _style.Items.Add(new OverlayStyleChoice(style.DisplayName, style.Key));
        _position = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
        // These strings serve as both display text and stored values. PositionRect parses them by
        // their prefix and suffix, and the three mapping methods match them exactly, so renaming
        // one breaks that position.
        _position.Items.AddRange(new object[] { "top_left", "top_center", "top_right", "center_left", "center", "center_right", "bottom_left", "bottom_center", "bottom_right" });
        _fontSize = new NumericUpDown { Minimum = 12, Maximum = 144, Value = 36, Width = 80 };
        _box = new CheckBox { Text = "Dark background box", AutoSize = true, Checked = true };
        _panelWidth = new NumericUpDown { Minimum = 12, Maximum = 100, Value = 44, Width = 70 };
        _panelHeight = new NumericUpDown { Minimum = 12, Maximum = 100, Value = 32, Width = 70 };
        _panelAngle = new NumericUpDown { Minimum = -45, Maximum = 45, Value = 0, Increment = 5, Width = 70 };
        _panelOpacity = new NumericUpDown { Minimum = 0, Maximum = 100, Value = 100, Width = 70 };
        _overhang = new NumericUpDown { Minimum = 0, Maximum = 20, Value = 3, Width = 70 };
        _textOffsetX = new NumericUpDown { Minimum = -50, Maximum = 50, Value = 0, Width = 70 };
        _textOffsetY = new NumericUpDown { Minimum = -50, Maximum = 50, Value = 0, Width = 70 };
        _start = new NumericUpDown { Minimum = 0, Maximum = 86400, DecimalPlaces = 3, Increment = 0.1M, Width = 100 };
        _duration = new NumericUpDown { Minimum = 0, Maximum = 86400, DecimalPlaces = 3, Increment = 0.1M, Width = 100 };
        _preview = new PictureBox { Dock = DockStyle.Fill, Height = 190, MinimumSize = new Size(320, 170), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(28, 28, 28) };
        _styleHint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new Size(560, 0) };

        var defaults = TextTreatmentDefaultsSettings.Load();
        // The overlay starts switched on only when an overlay was passed and its text is not
        // blank.
        _enabled.Checked = overlay != null && !string.IsNullOrWhiteSpace(overlay.Text);
        _text.Text = overlay?.Text ?? "";
        _position.SelectedItem = overlay?.Position ?? defaults.OverlayPosition;
        // An unknown stored or default position is not among the nine items and leaves no
        // selection, so center_left is chosen instead.
        if (_position.SelectedIndex < 0) _position.SelectedItem = "center_left";
        // Each value is clamped to its spinner's range because setting NumericUpDown.Value outside
        // Minimum..Maximum throws. For example, a stored font size of 200 becomes 144.
        _fontSize.Value = Math.Clamp(overlay?.FontSize ?? defaults.ClassicFontSize, (int)_fontSize.Minimum, (int)_fontSize.Maximum);
        _box.Checked = overlay?.Box ?? defaults.ClassicBox;
        _panelWidth.Value = Math.Clamp(overlay?.PanelWidthPercent ?? defaults.PanelWidthPercent, (int)_panelWidth.Minimum, (int)_panelWidth.Maximum);
        _panelHeight.Value = Math.Clamp(overlay?.PanelHeightPercent ?? defaults.PanelHeightPercent, (int)_panelHeight.Minimum, (int)_panelHeight.Maximum);
        _panelAngle.Value = Math.Clamp(overlay?.PanelAngleDegrees ?? defaults.PanelAngleDegrees, (int)_panelAngle.Minimum, (int)_panelAngle.Maximum);
        _panelOpacity.Value = Math.Clamp(overlay?.PanelOpacityPercent ?? defaults.OverlayPanelOpacityPercent, (int)_panelOpacity.Minimum, (int)_panelOpacity.Maximum);
        _overhang.Value = Math.Clamp(overlay?.TextOverhangPercent ?? defaults.TextOverhangPercent, (int)_overhang.Minimum, (int)_overhang.Maximum);
        _textOffsetX.Value = Math.Clamp(overlay?.TextOffsetXPercent ?? defaults.TextOffsetXPercent, (int)_textOffsetX.Minimum, (int)_textOffsetX.Maximum);
        _textOffsetY.Value = Math.Clamp(overlay?.TextOffsetYPercent ?? defaults.TextOffsetYPercent, (int)_textOffsetY.Minimum, (int)_textOffsetY.Maximum);
        _palette = TextTreatmentRenderer.NormalizePalette(overlay?.Palette ?? defaults.Palette);
        _textColorMode = TextTreatmentRenderer.NormalizeTextColorMode(overlay?.TextColorMode ?? defaults.TextColorMode);
        _fontFamily = TextTreatmentRenderer.NormalizeFontFamily(overlay?.FontFamily ?? defaults.FontFamily);
        // No control limits this value, so it is clamped here to 50..100. A stored 30 becomes 50.
        _textSizePercent = Math.Clamp(overlay?.TextSizePercent ?? defaults.TextSizePercent, 50, 100);
        _panelPrimaryColor = TextTreatmentRenderer.NormalizeOptionalColor(overlay?.PanelPrimaryColor ?? defaults.PanelPrimaryColor);
        _panelSecondaryColor = TextTreatmentRenderer.NormalizeOptionalColor(overlay?.PanelSecondaryColor ?? defaults.PanelSecondaryColor);
        _darkPrimaryColor = TextTreatmentRenderer.NormalizeOptionalColor(overlay?.DarkPrimaryColor ?? defaults.DarkPrimaryColor);
        _darkSecondaryColor = TextTreatmentRenderer.NormalizeOptionalColor(overlay?.DarkSecondaryColor ?? defaults.DarkSecondaryColor);
        _primaryTextColor = TextTreatmentRenderer.NormalizeOptionalColor(overlay?.PrimaryTextColor ?? defaults.PrimaryTextColor);
        _accentTextColor = TextTreatmentRenderer.NormalizeOptionalColor(overlay?.AccentTextColor ?? defaults.AccentTextColor);
        _edgeColor = TextTreatmentRenderer.NormalizeOptionalColor(overlay?.EdgeColor ?? defaults.EdgeColor);
        // A new overlay uses the default style. An existing overlay uses its own Style, and a
        // blank one maps to legacy inside SelectStyle.
        SelectStyle(overlay == null ? defaults.OverlayStyle : overlay.Style);
        // Only a new overlay gets the default preset, applied on top of the defaults above. For a
        // custom preset this replaces geometry, colors, typography and position, while a built-in
        // preset changes only the style.
        if (overlay == null)
        {
            var store = TextTreatmentPresetStore.Load();
            ApplyTreatmentPreset(store.DefaultPresetId, store, updatePosition: true);
        }
        // The maxima are lowered to the segment length before the values are assigned. A stored
        // start of 6 in a 4.5 s segment is clamped to 4.5 rather than throwing.
        _start.Maximum = (decimal)Math.Max(0, _segmentDuration);
        _start.Value = (decimal)Math.Clamp(overlay?.StartSeconds ?? 0, 0, _segmentDuration);
        _duration.Maximum = (decimal)Math.Max(0, _segmentDuration);
        _duration.Value = (decimal)Math.Clamp(overlay?.DurationSeconds ?? 0, 0, _segmentDuration);

        // Row 1 (text, 35%) and row 9 (preview, 65%) share the spare height. The other rows
        // auto-size to their content.
        var form = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 2,
            RowCount = 11,
        };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
        // Adds seven AutoSize styles for rows 2 to 8, so each row style lines up with its row
        // index and the 65% style lands on row 9.
        for (int i = 2; i < 9; i++) form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
        form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(form);

        // The on/off check box spans both columns, so it sits above the label column.
        form.Controls.Add(_enabled, 0, 0); form.SetColumnSpan(_enabled, 2);
        form.Controls.Add(new Label { Text = "Text:", AutoSize = true, Padding = new Padding(0, 6, 10, 0) }, 0, 1);
        form.Controls.Add(_text, 1, 1);
        form.Controls.Add(new Label { Text = "Style:", AutoSize = true, Padding = new Padding(0, 6, 10, 0) }, 0, 2);
        var styleRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        styleRow.Controls.Add(_style);
        styleRow.Controls.Add(_styleHint);
        form.Controls.Add(styleRow, 1, 2);
        form.Controls.Add(new Label { Text = "Position:", AutoSize = true, Padding = new Padding(0, 6, 10, 0) }, 0, 3);
        form.Controls.Add(_position, 1, 3);
        form.Controls.Add(new Label { Text = "Treatment size:", AutoSize = true, Padding = new Padding(0, 6, 10, 0) }, 0, 4);
        var sizeRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        sizeRow.Controls.Add(new Label { Text = "Width", AutoSize = true, Padding = new Padding(0, 6, 3, 0) });
        sizeRow.Controls.Add(_panelWidth);
        sizeRow.Controls.Add(new Label { Text = "%", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        sizeRow.Controls.Add(new Label { Text = "Height", AutoSize = true, Padding = new Padding(0, 6, 3, 0) });
        sizeRow.Controls.Add(_panelHeight);
        sizeRow.Controls.Add(new Label { Text = "%", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        sizeRow.Controls.Add(new Label { Text = "Angle", AutoSize = true, Padding = new Padding(0, 6, 3, 0) });
        sizeRow.Controls.Add(_panelAngle);
        sizeRow.Controls.Add(new Label { Text = "°", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        sizeRow.Controls.Add(new Label { Text = "Opacity", AutoSize = true, Padding = new Padding(0, 6, 3, 0) });
        sizeRow.Controls.Add(_panelOpacity);
        sizeRow.Controls.Add(new Label { Text = "%", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        sizeRow.Controls.Add(new Label { Text = "Overhang", AutoSize = true, Padding = new Padding(0, 6, 3, 0) });
        sizeRow.Controls.Add(_overhang);
        sizeRow.Controls.Add(new Label { Text = "%", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        sizeRow.Controls.Add(new Label { Text = "Text X", AutoSize = true, Padding = new Padding(0, 6, 3, 0) });
        sizeRow.Controls.Add(_textOffsetX);
        sizeRow.Controls.Add(new Label { Text = "%", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        sizeRow.Controls.Add(new Label { Text = "Text Y", AutoSize = true, Padding = new Padding(0, 6, 3, 0) });
        sizeRow.Controls.Add(_textOffsetY);
        sizeRow.Controls.Add(new Label { Text = "%", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        // These three buttons sit in the size row. ApplyStyleState enables them only for
        // non-legacy styles.
        _typographyButton = new Button { Text = "Typography…", AutoSize = true };
        _colorsButton = new Button { Text = "Colors…", AutoSize = true };
        _presetsButton = new Button { Text = "Presets…", AutoSize = true };
        sizeRow.Controls.Add(_typographyButton);
        sizeRow.Controls.Add(_colorsButton);
        sizeRow.Controls.Add(_presetsButton);
        form.Controls.Add(sizeRow, 1, 4);
        form.Controls.Add(new Label { Text = "Classic style:", AutoSize = true, Padding = new Padding(0, 6, 10, 0) }, 0, 5);
        var classicRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        classicRow.Controls.Add(new Label { Text = "Font size", AutoSize = true, Padding = new Padding(0, 6, 3, 0) });
        classicRow.Controls.Add(_fontSize);
        classicRow.Controls.Add(_box);
        form.Controls.Add(classicRow, 1, 5);
        form.Controls.Add(new Label { Text = "Start within segment:", AutoSize = true, Padding = new Padding(0, 6, 10, 0) }, 0, 6);
        var startRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        startRow.Controls.Add(_start);
        startRow.Controls.Add(new Label { Text = "seconds", AutoSize = true, Padding = new Padding(4, 6, 0, 0) });
        form.Controls.Add(startRow, 1, 6);
        form.Controls.Add(new Label { Text = "Display duration:", AutoSize = true, Padding = new Padding(0, 6, 10, 0) }, 0, 7);
        var durationRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        durationRow.Controls.Add(_duration);
        durationRow.Controls.Add(new Label { Text = "seconds (0 = until segment ends)", AutoSize = true, Padding = new Padding(4, 6, 0, 0) });
        form.Controls.Add(durationRow, 1, 7);
        form.Controls.Add(new Label { Text = "Preview:", AutoSize = true, Padding = new Padding(0, 6, 10, 0) }, 0, 9);
        form.Controls.Add(_preview, 1, 9);

        // RightToLeft flow puts the first added button, Save Overlay, at the far right.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
        // DialogResult.None stops a click from closing the dialog by itself. The Click handler
        // below validates first and closes the form only on success.
        var ok = new Button { Text = "Save Overlay", DialogResult = DialogResult.None, AutoSize = true };
        // Cancel closes the modal dialog and leaves ResultOverlay null.
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var saveDefaults = new Button { Text = "Save as Defaults", AutoSize = true };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(saveDefaults);
        form.Controls.Add(buttons, 0, 10);
        form.SetColumnSpan(buttons, 2);

        AcceptButton = ok;
        CancelButton = cancel;

        // The handlers are attached only after every initial value is set, so the constructor's
        // assignments trigger no redraws. Enabling and style changes also update control states,
        // while the other controls only redraw. Start and duration are not wired because the
        // preview does not use them.
        _enabled.CheckedChanged += (_, _) => ApplyStyleState();
        _style.SelectedIndexChanged += (_, _) => ApplyStyleState();
        _text.TextChanged += (_, _) => RefreshPreview();
        _position.SelectedIndexChanged += (_, _) => RefreshPreview();
        _fontSize.ValueChanged += (_, _) => RefreshPreview();
        _box.CheckedChanged += (_, _) => RefreshPreview();
        _panelWidth.ValueChanged += (_, _) => RefreshPreview();
        _panelHeight.ValueChanged += (_, _) => RefreshPreview();
        _panelAngle.ValueChanged += (_, _) => RefreshPreview();
        _panelOpacity.ValueChanged += (_, _) => RefreshPreview();
        _overhang.ValueChanged += (_, _) => RefreshPreview();
        _textOffsetX.ValueChanged += (_, _) => RefreshPreview();
        _textOffsetY.ValueChanged += (_, _) => RefreshPreview();

        // The Apply event lets typography changes show in the preview while the dialog is still
        // open. On OK the final values are read again and the preview is redrawn.
        _typographyButton.Click += (_, _) =>
        {
            using var dialog = new TextTreatmentTypographyForm(_fontFamily, _textSizePercent, null, "bold-overhang", null);
            dialog.ApplyRequested += (_, _) =>
            {
                _fontFamily = dialog.SelectedFontFamily;
                _textSizePercent = dialog.SelectedTextSizePercent;
                // Same wording as ApplyStyleState's non-legacy hint, so the hint stays in step
                // with the chosen typography.
                _styleHint.Text = $"Shared Thumbnail Composer treatment. Typography: {_fontFamily}, {_textSizePercent}% of auto-fit size.";
                RefreshPreview();
            };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _fontFamily = dialog.SelectedFontFamily;
                _textSizePercent = dialog.SelectedTextSizePercent;
                _styleHint.Text = $"Shared Thumbnail Composer treatment. Typography: {_fontFamily}, {_textSizePercent}% of auto-fit size.";
                RefreshPreview();
            }
        };
        // Color choices are copied back only when the dialog returns OK, so Cancel leaves every
        // color field as it was.
        _colorsButton.Click += (_, _) =>
        {
            using var dialog = new TextTreatmentColorForm(_palette, _textColorMode, _panelPrimaryColor, _panelSecondaryColor, _darkPrimaryColor, _darkSecondaryColor, _primaryTextColor, _accentTextColor, _edgeColor);
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _palette = dialog.SelectedPalette;
                _textColorMode = dialog.SelectedTextColorMode;
                _panelPrimaryColor = dialog.PanelPrimaryColor;
                _panelSecondaryColor = dialog.PanelSecondaryColor;
                _darkPrimaryColor = dialog.DarkPrimaryColor;
                _darkSecondaryColor = dialog.DarkSecondaryColor;
                _primaryTextColor = dialog.PrimaryTextColor;
                _accentTextColor = dialog.AccentTextColor;
                _edgeColor = dialog.EdgeColor;
                RefreshPreview();
            }
        };
        // Both conditions must hold: the manager must close with OK and name a preset.
        _presetsButton.Click += (_, _) =>
        {
            var store = TextTreatmentPresetStore.Load();
            using var dialog = new TextTreatmentPresetManagerForm(store);
            if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPresetId))
            {
                // The store is loaded again after the manager closes, so the lookup uses what is
                // stored now rather than the copy handed to the dialog.
                store = TextTreatmentPresetStore.Load();
                ApplyTreatmentPreset(dialog.SelectedPresetId, store, updatePosition: true);
                // ApplyTreatmentPreset changes hidden fields that raise no events, so this call
                // refreshes the hint, control states and preview.
                ApplyStyleState();
            }
        };

        // RefreshPreview disposes each image it replaces, so only the current bitmap is left. It
        // is detached and disposed here.
        FormClosed += (_, _) =>
        {
            var previous = _preview.Image;
            _preview.Image = null;
            previous?.Dispose();
        };
        // First render: sets which controls are enabled, the hint text and the first preview from
        // the initial values.
        ApplyStyleState();

        // Loads the stored settings and overwrites only the fields below, so any other stored
        // setting keeps its value. The dialog stays open afterwards.
        saveDefaults.Click += (_, _) =>
        {
            var s = TextTreatmentDefaultsSettings.Load();
            s.PanelWidthPercent = (int)_panelWidth.Value;
            s.PanelHeightPercent = (int)_panelHeight.Value;
            s.PanelAngleDegrees = (int)_panelAngle.Value;
            s.OverlayPanelOpacityPercent = (int)_panelOpacity.Value;
            s.TextOverhangPercent = (int)_overhang.Value;
            s.TextOffsetXPercent = (int)_textOffsetX.Value;
            s.TextOffsetYPercent = (int)_textOffsetY.Value;
            s.Palette = _palette;
            s.TextColorMode = _textColorMode;
            s.FontFamily = _fontFamily;
            s.TextSizePercent = _textSizePercent;
            s.PanelPrimaryColor = _panelPrimaryColor;
            s.PanelSecondaryColor = _panelSecondaryColor;
            s.DarkPrimaryColor = _darkPrimaryColor;
            s.DarkSecondaryColor = _darkSecondaryColor;
            s.PrimaryTextColor = _primaryTextColor;
            s.AccentTextColor = _accentTextColor;
            s.EdgeColor = _edgeColor;
            s.OverlayStyle = CurrentStyleKey();
            s.OverlayPosition = Convert.ToString(_position.SelectedItem) ?? "center_left";
            s.ClassicFontSize = (int)_fontSize.Value;
            s.ClassicBox = _box.Checked;
            // The "center" position has no composer mapping. Choosing it leaves the stored
            // Placement unchanged rather than overwriting it.
            var composerPlacement = OverlayPositionToComposerPlacement(s.OverlayPosition);
            if (composerPlacement != null) s.Placement = composerPlacement;
            s.Save();
            MessageBox.Show(this, "Saved these text-treatment settings as defaults. The shared layout and colors are also used by Thumbnail Composer, and the overlay-specific style/position will be used for new Timeline overlays.", "Defaults saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };

        ok.Click += (_, _) =>
        {
            // When the overlay is switched off the dialog closes with OK and a null ResultOverlay,
            // whatever text is still in the box.
            if (!_enabled.Checked)
            {
                ResultOverlay = null;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // The trimmed text is both what is checked and what gets saved.
            var trimmed = _text.Text.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                MessageBox.Show(this, "Enter overlay text, or turn the overlay off.", "Overlay", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The 0.0005 tolerance is half the 0.001 spinner step. With a 5 s segment, a start of
            // 5 (the spinner maximum) is rejected, while 4.999 is allowed.
            double start = (double)_start.Value, duration = (double)_duration.Value;
            if (start >= _segmentDuration - 0.0005)
            {
                MessageBox.Show(this, "Overlay start must be before the end of the segment.", "Overlay", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A duration of 0 means "until the segment ends" and skips this check. With a 5 s
            // segment, start 2 plus duration 3.5 gives 5.5, which exceeds 5.0005 and is rejected.
            // Duration 3 gives exactly 5 and passes.
            if (duration > 0 && start + duration > _segmentDuration + 0.0005)
            {
                MessageBox.Show(this, "Overlay start + duration cannot extend beyond the segment.", "Overlay", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A zero duration is stored as null. The offsets and geometry are saved for every
            // style, including legacy.
            ResultOverlay = new FcOverlay
            {
                Text = trimmed,
                Position = Convert.ToString(_position.SelectedItem) ?? "top_left",
                Style = CurrentStyleKey(),
                FontSize = (int)_fontSize.Value,
                Box = _box.Checked,
                PanelWidthPercent = (int)_panelWidth.Value,
                PanelHeightPercent = (int)_panelHeight.Value,
                PanelAngleDegrees = (int)_panelAngle.Value,
                PanelOpacityPercent = (int)_panelOpacity.Value,
                TextOverhangPercent = (int)_overhang.Value,
                Palette = _palette,
                TextColorMode = _textColorMode,
                FontFamily = _fontFamily,
                TextSizePercent = _textSizePercent,
                PanelPrimaryColor = _panelPrimaryColor,
                PanelSecondaryColor = _panelSecondaryColor,
                DarkPrimaryColor = _darkPrimaryColor,
                DarkSecondaryColor = _darkSecondaryColor,
                PrimaryTextColor = _primaryTextColor,
                AccentTextColor = _accentTextColor,
                EdgeColor = _edgeColor,
                StartSeconds = start,
                TextOffsetXPercent = (int)_textOffsetX.Value,
                TextOffsetYPercent = (int)_textOffsetY.Value,
                DurationSeconds = duration > 0 ? duration : null,
            };
            DialogResult = DialogResult.OK;
            Close();
        };
    }

    /// <summary>
    /// Renders a 640x360 preview bitmap from the current controls and hidden fields and swaps it
    /// into the PictureBox.
    /// </summary>
    private void RefreshPreview()
    {
        // Does nothing once the form is disposed, so late events do not draw into a control that
        // is gone.
        if (IsDisposed) return;
        // The old image is disposed only after the new one is assigned, so the PictureBox never
        // holds a disposed bitmap.
        var previous = _preview.Image;
        Bitmap bitmap;
        // When the overlay is off or the text is blank, the preview shows only the empty dark
        // frame.
        if (!_enabled.Checked || string.IsNullOrWhiteSpace(_text.Text))
        {
            bitmap = new Bitmap(640, 360);
            using var g = Graphics.FromImage(bitmap);
            g.Clear(Color.FromArgb(35, 35, 35));
        }
        else if (CurrentStyleKey() == "legacy")
        {
            bitmap = new Bitmap(640, 360);
            using var g = Graphics.FromImage(bitmap);
            g.Clear(Color.FromArgb(35, 35, 35));
            // Scales the font size from a 1080-line frame to the 360-pixel preview. 36 gives 12 px
            // and 72 gives 24 px, and the 12 px floor means anything below 36 also shows at 12.
            float scaled = Math.Max(12f, (float)_fontSize.Value * 360f / 1080f);
            using var font = new Font("Segoe UI", scaled, FontStyle.Regular, GraphicsUnit.Pixel);
            var text = _text.Text.Trim();
            // Text wraps at 480 px. The box adds 24 px across and 18 px down, which matches the 12
            // px and 9 px insets used when drawing.
            var size = g.MeasureString(text, font, 480);
            var rect = PositionRect(Convert.ToString(_position.SelectedItem) ?? "top_left", 640, 360, (int)Math.Ceiling(size.Width) + 24, (int)Math.Ceiling(size.Height) + 18);
            if (_box.Checked)
            {
                // The box alpha is 160 scaled by opacity. 100% gives 160, 50% gives 80 and 0%
                // gives a fully transparent box.
                using var panelBrush = new SolidBrush(Color.FromArgb((int)Math.Round(160 * (double)_panelOpacity.Value / 100), 0, 0, 0));
                g.FillRectangle(panelBrush, rect);
            }
            using var textBrush = new SolidBrush(Color.White);
            g.DrawString(text, font, textBrush, new RectangleF(rect.X + 12, rect.Y + 9, Math.Max(1, rect.Width - 24), Math.Max(1, rect.Height - 18)));
        }
        else
        {
            bitmap = new Bitmap(640, 360);
            using var g = Graphics.FromImage(bitmap);
            g.Clear(Color.FromArgb(35, 35, 35));
            // Non-legacy styles draw through the shared renderer with the same options the saved
            // overlay carries.
            TextTreatmentRenderer.Draw(g, _text.Text.Trim(), CurrentStyleKey(), CurrentTreatmentOptions(), 640, 360);
        }
        _preview.Image = bitmap;
        previous?.Dispose();
    }
    /// <summary>
    /// Builds renderer options from the spinners and hidden fields. The arguments are positional,
    /// so their order must match the TextTreatmentOptions constructor. The final three values are
    /// fixed: "auto" and two null dictionaries.
    /// </summary>
    private TextTreatmentOptions CurrentTreatmentOptions()
        => new(
            PositionToPlacement(Convert.ToString(_position.SelectedItem) ?? "top_left"),
            (int)_panelWidth.Value,
            (int)_panelHeight.Value,
            (int)_overhang.Value,
            _palette,
            _textColorMode,
            _fontFamily,
            _textSizePercent,
            _panelPrimaryColor,
            _panelSecondaryColor,
            _darkPrimaryColor,
            _darkSecondaryColor,
            _primaryTextColor,
            _accentTextColor,
            _edgeColor,
            (int)_textOffsetX.Value,
            (int)_textOffsetY.Value,
            (int)_panelAngle.Value,
            (int)_panelOpacity.Value,
            "auto",
            (IReadOnlyDictionary<int, string>?)null,
            (IReadOnlyDictionary<int, int>?)null);

    /// <summary>
    /// Differs from PositionToPlacement in that both "center" and unknown input return null rather
    /// than a placement. The Save as Defaults handler uses the null to keep the stored Placement.
    /// </summary>
    private static string? OverlayPositionToComposerPlacement(string position) => (position ?? "center_left").Trim().ToLowerInvariant() switch
    {
        "top_left" => "top-left",
        "top_center" => "top",
        "top_right" => "top-right",
        "center_left" => "full-left",
        "center_right" => "full-right",
        "bottom_left" => "bottom-left",
        "bottom_center" => "bottom",
        "bottom_right" => "bottom-right",
        _ => null,
    };
    /// <summary>
    /// Maps underscore overlay positions to hyphenated placements, for example center_left to
    /// full-left. Null or unknown input becomes top-left.
    /// </summary>
    public static string PositionToPlacement(string position) => (position ?? "top_left").Trim().ToLowerInvariant() switch
    {
        "top_left" => "top-left",
        "top_center" => "top",
        "top_right" => "top-right",
        "center_left" => "full-left",
        "center" => "center",
        "center_right" => "full-right",
        "bottom_left" => "bottom-left",
        "bottom_center" => "bottom",
        "bottom_right" => "bottom-right",
        _ => "top-left",
    };
    /// <summary>
    /// Shrinks the box to fit inside 20 px margins, then picks the column from the suffix and the
    /// row from the prefix. "center" matches both. In a 640x360 frame, a 300x100 box at
    /// bottom_right lands at x = 640-20-300 = 320 and y = 360-20-100 = 240.
    /// </summary>
    private static Rectangle PositionRect(string position, int width, int height, int boxWidth, int boxHeight)
    {
        var margin = 20;
        boxWidth = Math.Min(width - margin * 2, boxWidth);
        boxHeight = Math.Min(height - margin * 2, boxHeight);
        var x = position.EndsWith("_right", StringComparison.Ordinal) ? width - margin - boxWidth : position.EndsWith("_center", StringComparison.Ordinal) || position == "center" ? (width - boxWidth) / 2 : margin;
        var y = position.StartsWith("bottom_", StringComparison.Ordinal) ? height - margin - boxHeight : position.StartsWith("center_", StringComparison.Ordinal) || position == "center" ? (height - boxHeight) / 2 : margin;
        // Keeps the origin non-negative and the size at least 1x1.
        return new Rectangle(Math.Max(0, x), Math.Max(0, y), Math.Max(1, boxWidth), Math.Max(1, boxHeight));
    }

    /// <summary>
    /// A built-in ID only selects its style and leaves every other value. A custom ID that cannot
    /// be found changes nothing. Otherwise the preset's style, geometry, colors, typography and
    /// position are copied in, while panel opacity keeps its current value.
    /// </summary>
    private void ApplyTreatmentPreset(string presetId, TextTreatmentPresetStore store, bool updatePosition)
    {
        if (TextTreatmentPresetStore.IsBuiltInId(presetId))
        {
            SelectStyle(TextTreatmentPresetStore.StyleFromBuiltInId(presetId));
            return;
        }
        var preset = store.FindCustom(presetId);
        if (preset == null) return;
        // The preset's values are read only after Normalize has run on it.
        preset.Normalize();
        SelectStyle(preset.Style);
        _panelWidth.Value = Math.Clamp(preset.PanelWidthPercent, (int)_panelWidth.Minimum, (int)_panelWidth.Maximum);
        _panelHeight.Value = Math.Clamp(preset.PanelHeightPercent, (int)_panelHeight.Minimum, (int)_panelHeight.Maximum);
        _panelAngle.Value = Math.Clamp(preset.PanelAngleDegrees, (int)_panelAngle.Minimum, (int)_panelAngle.Maximum);
        _overhang.Value = Math.Clamp(preset.TextOverhangPercent, (int)_overhang.Minimum, (int)_overhang.Maximum);
        _textOffsetX.Value = Math.Clamp(preset.TextOffsetXPercent, (int)_textOffsetX.Minimum, (int)_textOffsetX.Maximum);
        _textOffsetY.Value = Math.Clamp(preset.TextOffsetYPercent, (int)_textOffsetY.Minimum, (int)_textOffsetY.Maximum);
        _palette = preset.Palette;
        _textColorMode = preset.TextColorMode;
        _fontFamily = preset.FontFamily;
        _textSizePercent = preset.TextSizePercent;
        _panelPrimaryColor = preset.PanelPrimaryColor;
        _panelSecondaryColor = preset.PanelSecondaryColor;
        _darkPrimaryColor = preset.DarkPrimaryColor;
        _darkSecondaryColor = preset.DarkSecondaryColor;
        _primaryTextColor = preset.PrimaryTextColor;
        _accentTextColor = preset.AccentTextColor;
        _edgeColor = preset.EdgeColor;
        // When updatePosition is false, the position is replaced only if none is selected. Both
        // callers pass true.
        if (updatePosition || string.IsNullOrWhiteSpace(Convert.ToString(_position.SelectedItem)))
        {
            _position.SelectedItem = PlacementToOverlayPosition(preset.Placement);
            // A placement with no mapped position would leave no selection, so center_left is
            // chosen instead.
            if (_position.SelectedIndex < 0) _position.SelectedItem = "center_left";
        }
    }
    /// <summary>
    /// The reverse of PositionToPlacement. Null maps through full-left, and null or unknown
    /// placements become center_left.
    /// </summary>
    private static string PlacementToOverlayPosition(string? placement)
        => (placement ?? "full-left").Trim().ToLowerInvariant() switch
        {
            "top-left" => "top_left",
            "top" => "top_center",
            "top-right" => "top_right",
            "full-left" => "center_left",
            "center" => "center",
            "full-right" => "center_right",
            "bottom-left" => "bottom_left",
            "bottom" => "bottom_center",
            "bottom-right" => "bottom_right",
            _ => "center_left",
        };
    /// <summary>
    /// When nothing is selected the key falls back to "bold-overhang", not legacy.
    /// </summary>
    private string CurrentStyleKey() => _style.SelectedItem is OverlayStyleChoice choice ? choice.Key : "bold-overhang";
    /// <summary>
    /// Blank keys select legacy. Other keys are matched case-insensitively against the items, and a
    /// key with no match selects index 0 (legacy). Once the handlers are attached, a change of
    /// index also runs ApplyStyleState.
    /// </summary>
    private void SelectStyle(string? key)
    {
        var normalized = string.IsNullOrWhiteSpace(key) ? "legacy" : key.Trim().ToLowerInvariant();
        for (int i = 0; i < _style.Items.Count; i++)
        {
            if (_style.Items[i] is OverlayStyleChoice choice && choice.Key.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                _style.SelectedIndex = i;
                return;
            }
        }
        _style.SelectedIndex = 0;
    }
    /// <summary>
    /// Sets which controls are enabled. When the overlay is off, almost everything is disabled.
    /// Legacy enables font size and the dark box. Any other style enables geometry, offsets and the
    /// three dialog buttons. Opacity stays enabled in both cases because the legacy box also uses
    /// it.
    /// </summary>
    private void ApplyStyleState()
    {
        bool enabled = _enabled.Checked;
        bool textured = enabled && CurrentStyleKey() != "legacy";
        _text.Enabled = _style.Enabled = _position.Enabled = _start.Enabled = _duration.Enabled = enabled;
        _fontSize.Enabled = _box.Enabled = enabled && !textured;
        _panelOpacity.Enabled = enabled;
        _panelWidth.Enabled = _panelHeight.Enabled = _panelAngle.Enabled = _overhang.Enabled = _textOffsetX.Enabled = _textOffsetY.Enabled = textured;
        _typographyButton.Enabled = _colorsButton.Enabled = _presetsButton.Enabled = textured;
        _styleHint.Text = textured
            ? $"Shared Thumbnail Composer treatment. Typography: {_fontFamily}, {_textSizePercent}% of auto-fit size."
            : "Compatibility renderer for existing white-text / dark-box overlays.";
        // Ends with a redraw so the preview matches the new style and enabled state.
        RefreshPreview();
    }
    /// <summary>
    /// ToString returns Label, so the ComboBox shows the label while Key is what gets stored and
    /// compared.
    /// </summary>
    private sealed record OverlayStyleChoice(string Label, string Key) { public override string ToString() => Label; }
}
