/*
 * Shows an editorial report as a read-only dialog with a heading of summary counts, a grid with
 * one row per issue, and a Close button. Everything is built in the constructor and no state is
 * kept afterwards. The three-row layout gives the heading and button their natural height and lets
 * the grid take the rest.
 */
namespace WelleTro;

internal sealed class EditorialReportForm : ProfessionalForm
{
    public EditorialReportForm(EditorialReport report)
    {
        Text = "Editorial Preflight"; Size = new System.Drawing.Size(1040, 650); MinimumSize = new System.Drawing.Size(850, 520);
        StartPosition = FormStartPosition.CenterParent;
        // Row styles are added in row order: an auto-sized heading, a grid row taking all
        // remaining height (100%), then an auto-sized button row.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(14) };
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Literal actions and audio alignment both count against LiteralActionContractCount. Scene
        // evidence and rendered proof count against ContractCount.
        root.Controls.Add(new Label
        {
            Text = $"{report.ErrorCount} error(s) • {report.WarningCount} warning(s)\nScene evidence: {report.VerifiedEvidenceCount}/{report.ContractCount} • Literal actions: {report.VerifiedActionCount}/{report.LiteralActionContractCount} • Audio aligned: {report.AudioAlignedCount}/{report.LiteralActionContractCount} • Rendered proof: {report.RenderedVerifiedCount}/{report.ContractCount}\nRepeated 10s source windows: {report.RepeatedSceneWindowCount} • >3× reuse clusters: {report.HeavyReuseClusterCount} • Uncertain sync: {report.UncertainSyncCount} • Unverified semantic/scene Auto-Match rows: {report.UnverifiedAutoMatchCount}",
            AutoSize = true, Font = UiDesignSystem.HeadingFont(11f), Margin = new Padding(0, 0, 0, 10)
        }, 0, 0);
        // Columns are declared by hand below. AllCells row sizing lets a wrapped Finding cell grow
        // its row's height.
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoGenerateColumns = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells };
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Level", Width = 80 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Item", Width = 85 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Area", Width = 130 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Finding", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True } });
        // An empty issue list gets one synthetic OK row, so the grid is never blank. Values fill
        // the columns by position: Severity, SegmentId (a dash when null), Area, Message.
        if (report.Issues.Count == 0) grid.Rows.Add("OK", "—", "Overall", "No editorial contract/evidence mismatch or duplicate-risk pattern was detected.");
        else foreach (var issue in report.Issues) grid.Rows.Add(issue.Severity, issue.SegmentId ?? "—", issue.Area, issue.Message);
        root.Controls.Add(grid, 0, 1);
        // The button's DialogResult closes the modal dialog without a click handler. Making it
        // both Accept and Cancel button lets Enter and Esc close it too.
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right };
        root.Controls.Add(close, 0, 2); Controls.Add(root); AcceptButton = close; CancelButton = close;
    }
}
