/*
 * Edits one item's evidence lock: the item's ID, timestamp range, before/action/after frames,
 * descriptive fields and a verified flag. The constructor fills the controls from a draft, filling
 * in missing frame timestamps from the source range. If a visual contract is supplied, its
 * narration, MUST SHOW and REJECT text is shown read-only for reference. Save applies range and
 * ordering checks only when Verified is ticked, then builds a new FcEvidenceLock into Result. The
 * static helpers create the numeric inputs, clamp values into them, add labelled rows and turn
 * blank text into null.
 */
using System.Globalization;
namespace WelleTro;

internal sealed class EvidenceLockForm : ProfessionalForm
{
    private readonly CheckBox _verified;
    private readonly TextBox _source, _actor, _action, _object, _note;
    private readonly NumericUpDown _start, _end, _before, _actionFrame, _after;
    private readonly ComboBox _context;
    private readonly Label _contract;
    /// <summary>
    /// Starts as the draft itself, so after Cancel the caller gets the unchanged draft back. Save
    /// replaces it with a new object.
    /// </summary>
    public FcEvidenceLock Result { get; private set; }

    public EvidenceLockForm(string itemId, FcVisualContract? contract, FcEvidenceLock draft)
    {
        _verified = new CheckBox { Text = "Verified — I have inspected the exact action frames", AutoSize = true };
        _source = new TextBox { Dock = DockStyle.Fill };
        _start = Num(); _end = Num(); _before = Num(); _actionFrame = Num(); _after = Num();
        _actor = new TextBox { Dock = DockStyle.Fill }; _action = new TextBox { Dock = DockStyle.Fill }; _object = new TextBox { Dock = DockStyle.Fill };
        _context = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill };
        _note = new TextBox { Multiline = true, Height = 80, Dock = DockStyle.Fill };
        _contract = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(760, 0), ForeColor = SystemColors.GrayText };
        Result = draft;
        Text = "Evidence Lock — " + itemId; Size = new System.Drawing.Size(830, 680); MinimumSize = new System.Drawing.Size(740, 600);
        StartPosition = FormStartPosition.CenterParent;
        _context.Items.AddRange(["exploration", "battle", "cutscene", "menu", "puzzle", "other"]);
        _verified.Checked = draft.Verified; _source.Text = draft.SourceId;
        // A missing Before frame defaults to the range start, and a missing After frame defaults
        // to the range end. Set clamps each value into the control's 0–999999 range instead of
        // letting an out-of-range draft value be rejected.
        Set(_start, draft.SourceStart); Set(_end, draft.SourceEnd); Set(_before, draft.BeforeFrame ?? draft.SourceStart);
        // A missing ACTION frame defaults to the midpoint of the range, e.g. start 10 and end 14
        // give 12.
        Set(_actionFrame, draft.ActionFrame ?? ((draft.SourceStart + draft.SourceEnd) / 2)); Set(_after, draft.AfterFrame ?? draft.SourceEnd);
        _actor.Text = draft.Actor ?? ""; _action.Text = draft.Action ?? ""; _object.Text = draft.ObjectTarget ?? ""; _context.Text = draft.Context ?? ""; _note.Text = draft.EvidenceNote ?? "";
        // A null contract shows a placeholder instead. Otherwise the MUST SHOW and REJECT items
        // are joined on one line each, separated by semicolons.
        _contract.Text = contract == null ? "No Visual Contract attached." :
            $"Contract: {contract.NarrationText}\nMUST SHOW: {string.Join("; ", contract.MustShow)}\nREJECT: {string.Join("; ", contract.Reject)}";
        var p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14), AutoScroll = true };
        p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145)); p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // RowCount++ hands out the next free row index. The contract text spans both columns, and
        // the checkbox sits in the value column with no label.
        p.Controls.Add(_contract, 0, p.RowCount++); p.SetColumnSpan(_contract, 2); p.Controls.Add(_verified, 1, p.RowCount++);
        Add(p, "Original source ID", _source); Add(p, "Evidence range start", _start); Add(p, "Evidence range end", _end);
        Add(p, "Before frame", _before); Add(p, "ACTION frame", _actionFrame); Add(p, "After frame", _after);
        Add(p, "Actor", _actor); Add(p, "Action", _action); Add(p, "Object / target", _object); Add(p, "Context", _context); Add(p, "Evidence note", _note);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
        var ok = new Button { Text = "Save Evidence Lock", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) =>
        {
            string source = _source.Text.Trim();
            double start = (double)_start.Value, end = (double)_end.Value, before = (double)_before.Value, action = (double)_actionFrame.Value, after = (double)_after.Value;
            // Checks run only for a verified lock. An unverified lock saves whatever was entered,
            // including an empty source ID or a reversed range.
            if (_verified.Checked)
            {
                if (string.IsNullOrWhiteSpace(source)) { MessageBox.Show(this, "A verified Evidence Lock needs the original source ID.", "Evidence Lock", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (string.IsNullOrWhiteSpace(_action.Text)) { MessageBox.Show(this, "A verified Evidence Lock needs an Action.", "Evidence Lock", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (end <= start) { MessageBox.Show(this, "Evidence range end must be after its start.", "Evidence Lock", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // The 0.001 tolerance absorbs rounding from the three-decimal inputs. For example,
                // with range 10–14 an ACTION of 14.0005 passes and 14.002 is rejected.
                if (before < start - 0.001 || action < start - 0.001 || after < start - 0.001 || before > end + 0.001 || action > end + 0.001 || after > end + 0.001)
                { MessageBox.Show(this, "Before / ACTION / After timestamps must all fall inside the Evidence range.", "Evidence Lock", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // Ordering uses the same tolerance, so equal timestamps are allowed. For example,
                // Before 12, ACTION 12, After 13 passes.
                if (before > action + 0.001 || action > after + 0.001) { MessageBox.Show(this, "Evidence timestamps must be ordered Before ≤ ACTION ≤ After.", "Evidence Lock", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            }
            // FineScanPath is carried over from the draft because this form does not edit it.
            // VerifiedUtc is stamped with the current UTC time in round-trip "O" format on every
            // verified save, so re-saving refreshes it. It is null when the lock is not verified.
            Result = new FcEvidenceLock
            {
                Verified = _verified.Checked, SourceId = source, SourceStart = start, SourceEnd = end,
                BeforeFrame = before, ActionFrame = action, AfterFrame = after, Actor = Null(_actor.Text), Action = Null(_action.Text),
                ObjectTarget = Null(_object.Text), Context = Null(_context.Text), EvidenceNote = Null(_note.Text),
                FineScanPath = draft.FineScanPath, VerifiedUtc = _verified.Checked ? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) : null
            };
            // The Save button has no DialogResult of its own, so a failed check can return and
            // keep the dialog open. OK is set only after Result is built.
            DialogResult = DialogResult.OK; Close();
        };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel); p.Controls.Add(buttons, 1, p.RowCount++); Controls.Add(p); CancelButton = cancel;
    }
    /// <summary>
    /// Every timestamp input uses three decimals, a 0–999999 range and a 0.033 step per arrow
    /// click.
    /// </summary>
    private static NumericUpDown Num() => new() { DecimalPlaces = 3, Minimum = 0, Maximum = 999999, Increment = .033m, Width = 180 };
    private static void Set(NumericUpDown n, double value) => n.Value = Math.Clamp((decimal)value, n.Minimum, n.Maximum);
    /// <summary>
    /// Reserves a new row, then puts the label in column 0 and the control in column 1.
    /// </summary>
    private static void Add(TableLayoutPanel t, string label, Control c)
    {
        int r = t.RowCount++;
        t.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, r); t.Controls.Add(c, 1, r);
    }
    /// <summary>
    /// Blank or whitespace-only text becomes null, and anything else is trimmed, so optional fields
    /// are stored as absent rather than empty.
    /// </summary>
    private static string? Null(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
