/*
 * A modal dialog that collects one or more chapter titles, from either a single text box or a grid
 * with one title per row, depending on which tab is selected. Pressing Add runs AcceptTitles,
 * which reads only the active tab, keeps the non-blank trimmed titles, stores them in Titles and
 * closes with OK. Cancel closes without touching Titles, so it stays empty.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelleTro;

internal sealed class AddChaptersDialog : ProfessionalForm
{
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly TextBox _singleTitle = new() { Dock = DockStyle.Top };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false, BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle };
    /// <summary>
    /// Stays empty unless Add succeeds; once assigned it always holds at least one non-blank,
    /// trimmed title.
    /// </summary>
    public IReadOnlyList<string> Titles { get; private set; } = Array.Empty<string>();

    public AddChaptersDialog(string defaultTitle)
    {
        Text = "Add chapter(s)"; Width = 620; Height = 470; MinimumSize = new(520, 380);
        MinimizeBox = false; MaximizeBox = false; FormBorderStyle = FormBorderStyle.SizableToolWindow; StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Dpi; Font = new("Segoe UI", 10.5F);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new(12) };
        // Row 0 takes all remaining height for the tabs, while row 1 shrinks to fit the button
        // strip.
        root.RowStyles.Add(new(SizeType.Percent, 100)); root.RowStyles.Add(new(SizeType.AutoSize));

        var single = new TabPage("One chapter") { Padding = new(12) };
        var singleLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        singleLayout.RowStyles.Add(new(SizeType.AutoSize)); singleLayout.RowStyles.Add(new(SizeType.AutoSize)); singleLayout.RowStyles.Add(new(SizeType.Percent, 100));
        singleLayout.Controls.Add(new Label { Text = "Chapter title:", AutoSize = true, Padding = new(0, 0, 0, 6) }, 0, 0);
        // The default title is pre-selected so that typing replaces it instead of appending to it.
        _singleTitle.Text = defaultTitle; _singleTitle.SelectAll(); singleLayout.Controls.Add(_singleTitle, 0, 1);
        singleLayout.Controls.Add(new Label { Text = "The chapter is inserted at the current script cursor position.", AutoSize = true, ForeColor = SystemColors.GrayText, Padding = new(0, 8, 0, 0) }, 0, 2);
        single.Controls.Add(singleLayout);

        var multi = new TabPage("Multiple chapters") { Padding = new(12) };
        var multiLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        multiLayout.RowStyles.Add(new(SizeType.AutoSize)); multiLayout.RowStyles.Add(new(SizeType.Percent, 100));
        multiLayout.Controls.Add(new Label { Text = "Type chapter names in order, one per row. Blank rows are ignored.", AutoSize = true, Padding = new(0, 0, 0, 8) }, 0, 0);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Title", HeaderText = "Chapter title", SortMode = DataGridViewColumnSortMode.NotSortable });
        // Six empty rows are ready for typing; the grid's own new-row placeholder appears after
        // them because AllowUserToAddRows is on.
        for (int i = 0; i < 6; i++) _grid.Rows.Add();
        multiLayout.Controls.Add(_grid, 0, 1); multi.Controls.Add(multiLayout);

        _tabs.TabPages.Add(single); _tabs.TabPages.Add(multi); root.Controls.Add(_tabs, 0, 0);
        // With RightToLeft flow, the first button added (Add) ends up rightmost, with Cancel to
        // its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new(0, 10, 0, 0) };
        var add = new Button { Text = "Add", AutoSize = true }; var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Add carries no DialogResult of its own, so the form stays open when validation fails;
        // AcceptTitles sets OK only on success.
        add.Click += (_, _) => AcceptTitles();
        buttons.Controls.Add(add); buttons.Controls.Add(cancel); root.Controls.Add(buttons, 0, 1);
        AcceptButton = add; CancelButton = cancel; Controls.Add(root);
        Shown += (_, _) => _singleTitle.Focus();
        // Tab index 0 is the single-title page; moving to the grid puts the current cell on the
        // first row, if one exists.
        _tabs.SelectedIndexChanged += (_, _) => { if (_tabs.SelectedIndex == 0) _singleTitle.Focus(); else if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[0].Cells[0]; };
    }

    private void AcceptTitles()
    {
        var titles = new List<string>();
        if (_tabs.SelectedIndex == 0)
        {
            string value = _singleTitle.Text.Trim();
            if (!string.IsNullOrWhiteSpace(value)) titles.Add(value);
        }
        else foreach (DataGridViewRow row in _grid.Rows) if (!row.IsNewRow) { string? value = Convert.ToString(row.Cells[0].Value)?.Trim(); if (!string.IsNullOrWhiteSpace(value)) titles.Add(value); }
        // With nothing usable, the user is told so and the dialog stays open for correction.
        if (titles.Count == 0) { MessageBox.Show(this, "Enter at least one chapter title.", "Add chapter(s)", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        Titles = titles; DialogResult = DialogResult.OK; Close();
    }
}
