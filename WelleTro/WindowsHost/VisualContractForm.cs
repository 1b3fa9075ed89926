/*
 * Edits an item's visual contract: narration, actor, required action, object, context, MUST SHOW
 * and REJECT lists, and the hard-evidence flag. The constructor loads these from the given
 * contract. The two lists are shown one entry per line. Save builds a new FcVisualContract from
 * the edited fields without any validation. Source ID lists, layout hint, review settings and
 * GeneratedFrom are copied from the original unchanged. Result starts as the original, so Cancel
 * hands it back untouched.
 */
namespace WelleTro;

internal sealed class VisualContractForm : ProfessionalForm
{
    private readonly TextBox _narration, _actor, _action, _object, _must, _reject;
    private readonly ComboBox _context;
    private readonly CheckBox _hard;
    /// <summary>
    /// Holds the passed contract until Save replaces it with a new instance.
    /// </summary>
    public FcVisualContract Result { get; private set; }

    public VisualContractForm(string itemId, FcVisualContract contract)
    {
        _narration = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 78, Dock = DockStyle.Fill };
        _actor = new TextBox { Dock = DockStyle.Fill };
        _action = new TextBox { Dock = DockStyle.Fill };
        _object = new TextBox { Dock = DockStyle.Fill };
        _context = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill };
        _must = new TextBox { Multiline = true, Height = 82, Dock = DockStyle.Fill };
        _reject = new TextBox { Multiline = true, Height = 82, Dock = DockStyle.Fill };
        _hard = new CheckBox { Text = "Hard evidence required — mismatch/no Evidence Lock is an Editorial Preflight ERROR", AutoSize = true };
        Result = contract; Text = "Visual Contract — " + itemId; Size = new System.Drawing.Size(820, 650); MinimumSize = new System.Drawing.Size(720, 570);
        StartPosition = FormStartPosition.CenterParent;
        _context.Items.AddRange(["exploration", "battle", "cutscene", "menu", "puzzle", "other"]);
        _narration.Text = contract.NarrationText;
        _actor.Text = contract.Actor ?? ""; _action.Text = contract.RequiredAction ?? ""; _object.Text = contract.ObjectTarget ?? ""; _context.Text = contract.RequiredContext ?? "";
        // Lists are joined with newlines for editing. Lines splits them back on save, so the round
        // trip keeps non-blank entries.
        _must.Text = string.Join(Environment.NewLine, contract.MustShow); _reject.Text = string.Join(Environment.NewLine, contract.Reject);
        _hard.Checked = contract.HardEvidenceRequired;
        var p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14), AutoScroll = true };
        p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145)); p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Add(p, "Narration", _narration); Add(p, "Actor", _actor); Add(p, "Required action", _action); Add(p, "Object / target", _object);
        Add(p, "Required context", _context); Add(p, "MUST SHOW (one per line)", _must); Add(p, "REJECT (one per line)", _reject);
        // The checkbox goes in the value column with no label, and its row gets no row style,
        // unlike the rows added through Add.
        p.Controls.Add(_hard, 1, p.RowCount++);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
        var ok = new Button { Text = "Save Contract", AutoSize = true }; var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Save sets DialogResult itself because the button has none. NarrationText is only trimmed
        // and may be an empty string, while the other text fields become null when blank. The [..
        // ] spreads give the new contract its own source ID lists instead of sharing the
        // original's.
        ok.Click += (_, _) => { Result = new FcVisualContract
        {
            NarrationText = _narration.Text.Trim(), Actor = Null(_actor.Text), RequiredAction = Null(_action.Text), ObjectTarget = Null(_object.Text), RequiredContext = Null(_context.Text),
            MustShow = Lines(_must.Text), Reject = Lines(_reject.Text), AllowedSourceIds = [.. contract.AllowedSourceIds], PreferredSourceIds = [.. contract.PreferredSourceIds],
            ForbiddenSourceIds = [.. contract.ForbiddenSourceIds], LayoutHint = contract.LayoutHint, SemanticReviewRequired = contract.SemanticReviewRequired, ReviewQuestion = contract.ReviewQuestion,
            HardEvidenceRequired = _hard.Checked, GeneratedFrom = contract.GeneratedFrom
        }; DialogResult = DialogResult.OK; Close(); };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel); p.Controls.Add(buttons, 1, p.RowCount++); Controls.Add(p); CancelButton = cancel;
    }

    private static void Add(TableLayoutPanel t, string label, Control c)
    {
        // Each labelled row gets an AutoSize row style, so multiline boxes keep their set height
        // inside the scrolling panel.
        int r = t.RowCount++; t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        t.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, r); t.Controls.Add(c, 1, r);
    }
    private static string? Null(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Splits on both CR and LF, then trims and drops empty pieces, so CRLF pairs and blank or
    /// whitespace-only lines add no entries. For example, " a \r\n\r\nb" becomes ["a", "b"].
    /// </summary>
    private static List<string> Lines(string s) => s.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
