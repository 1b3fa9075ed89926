namespace WelleTro;

public sealed class TextPromptDialog : ProfessionalForm
{
    private readonly TextBox _text = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Surrounding whitespace is trimmed, so input made only of spaces comes back as an empty
    /// string.
    /// </summary>
    public string Value => _text.Text.Trim();
    public TextPromptDialog(string title, string prompt, string initial = "")
    {
        Text = title; AppInfo.ApplyAppIcon(this); AutoScaleMode = AutoScaleMode.Dpi; Width = 470; Height = 155;
        MinimumSize = new Size(360, 145); StartPosition = FormStartPosition.CenterParent;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 3 };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.Controls.Add(new Label { Text = prompt, AutoSize = true }, 0, 0);
        _text.Text = initial; _text.SelectAll(); panel.Controls.Add(_text, 0, 1);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true }; var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel); panel.Controls.Add(buttons, 0, 2);
        Controls.Add(panel); AcceptButton = ok; CancelButton = cancel;
        // Focus is set once the dialog is shown, so typing replaces the preselected initial text.
        Shown += (_, _) => _text.Focus();
    }
}
