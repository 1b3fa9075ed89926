/*
 * Shows a dialog that lists every performance preset from
 * NarrationTextProcessor.PerformancePresets as a check box and checks the first two by default. A
 * FormClosing handler stops the dialog from closing with OK while fewer than two presets are
 * checked. The caller reads SelectedPresets once the dialog returns OK.
 */
using System.Drawing;
using System.Windows.Forms;
namespace WelleTro;
/// <summary>Lets the user choose the performances to generate as comparison takes.</summary>
public sealed class PerformancePresetPickerDialog : ProfessionalForm {
    /// <summary>
    /// CheckOnClick toggles an item with one click. IntegralHeight false lets the list fill its row
    /// without shrinking to a whole number of items.
    /// </summary>
    private readonly CheckedListBox _presets = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };

    public PerformancePresetPickerDialog(string scopeDescription) {
        Text = "WelleTro — Compare Performances";
        AppInfo.ApplyAppIcon(this);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10.5f);
        Width = 520; Height = 430; MinimumSize = new(440, 360); StartPosition = FormStartPosition.CenterParent;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new(12) };
        // The title and description rows size to their text, the list takes all remaining height,
        // and the button row sizes to the buttons at the bottom.
        panel.RowStyles.Add(new(SizeType.AutoSize)); panel.RowStyles.Add(new(SizeType.AutoSize)); panel.RowStyles.Add(new(SizeType.Percent, 100)); panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.Controls.Add(new Label { Text = "Generate comparison takes", AutoSize = true, Font = new("Segoe UI Semibold", 13f), Padding = new(0, 0, 0, 4) }, 0, 0);
        // A maximum width of 470 with height 0 makes the long text wrap at that width and grow
        // downward.
        panel.Controls.Add(new Label { Text = $"Choose two or more performances for {scopeDescription}. WELTETEC creates each alternative without changing the script. For Turbo/Nano projects the comparison set uses Original Chatterbox's expressive controls, while your normal narration model stays unchanged. Audition the actual results in Takes before approving one. The first Original comparison may need to download/load the Original model.", AutoSize = true, MaximumSize = new(470, 0), Padding = new(0, 0, 0, 8) }, 0, 1);
        foreach (var preset in NarrationTextProcessor.PerformancePresets)
            _presets.Items.Add(preset, false);
        // Checking the first two items makes the default selection meet the two-preset minimum.
        // The count guards skip this when the list has fewer items.
        if (_presets.Items.Count > 0) _presets.SetItemChecked(0, true);
        if (_presets.Items.Count > 1) _presets.SetItemChecked(1, true);
        panel.Controls.Add(_presets, 0, 2);
        // Right-to-left flow places the first-added Generate button at the right edge, with Cancel
        // to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var generate = new Button { Text = "Generate Takes", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(generate); buttons.Controls.Add(cancel);
        panel.Controls.Add(buttons, 0, 3);
        AcceptButton = generate; CancelButton = cancel; Controls.Add(panel);
        FormClosing += (_, e) => {
            // The check runs only for OK, so Cancel and other results close the dialog without
            // validation. Setting e.Cancel keeps the dialog open so the user can fix the
            // selection.
            if (DialogResult == DialogResult.OK && SelectedPresets.Count < 2) {
                MessageBox.Show(this, "Choose at least two performances to compare.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.Cancel = true;
            }
        };
    }
    /// <summary>
    /// Each read builds a new array of the checked items, in list order.
    /// </summary>
    public IReadOnlyList<string> SelectedPresets => _presets.CheckedItems.Cast<string>().ToArray();
}
