/*
 * Dialogs for changing how a timeline video segment is filled. TimingDialogBase owns the three
 * shared numeric inputs and a two-column table. Each subclass adds its rows through AddField in
 * display order and then calls AddButtons. Once a dialog returns OK, callers read
 * SourceStartSeconds, DurationSeconds and Speed, and SelectedSourceId for the source dialog.
 * SourceAlternativesForm stands apart from that base: it lists SegmentSourceChoice values, raises
 * PreviewRequested so the owner can play one, and returns the one picked in SelectedChoice.
 */
namespace WelleTro;

/// <summary>One way to fill a video segment: the current source or a ranked alternative.</summary>
public sealed class SegmentSourceChoice
{
    /// <summary>
    /// Null when the choice has no rank; the alternatives grid then shows "—", and shows "current"
    /// instead whenever IsCurrent is set.
    /// </summary>
    public int? Rank { get; init; }
    public string SourceId { get; init; } = "";
    public double SourceStart { get; init; }
    public double Duration { get; init; }
    /// <summary>
    /// Defaults to normal speed when an initializer leaves it out.
    /// </summary>
    public double Speed { get; init; } = 1.0;
    public double? Score { get; init; }
    public string? Label { get; init; }
    public string? Reason { get; init; }
    public bool IsCurrent { get; init; }
}

/// <summary>Shared layout of the small timing dialogs: a label column and an input column.</summary>
public abstract class TimingDialogBase : ProfessionalForm
{
    /// <summary>
    /// Every input caps at 86400 seconds. The constructor clamps incoming values to each input's
    /// range before assigning, because NumericUpDown throws when Value falls outside
    /// Minimum..Maximum.
    /// </summary>
    protected readonly NumericUpDown SourceStartInput = new() { Minimum = 0, Maximum = 86400, DecimalPlaces = 3, Increment = 0.1m, Dock = DockStyle.Fill };
    /// <summary>
    /// The 0.001 minimum keeps a zero-length duration out of the dialog.
    /// </summary>
    protected readonly NumericUpDown DurationInput = new() { Minimum = 0.001m, Maximum = 86400, DecimalPlaces = 3, Increment = 0.1m, Dock = DockStyle.Fill };
    protected readonly NumericUpDown SpeedInput = new() { Minimum = 0.1m, Maximum = 8m, DecimalPlaces = 2, Increment = 0.05m, Value = 1m, Dock = DockStyle.Fill };
    protected readonly TableLayoutPanel Fields = new() { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12), AutoSize = true };

    /// <summary>
    /// These convert the inputs' decimal values to double, so they can be read after the dialog
    /// closes with OK.
    /// </summary>
    public double SourceStartSeconds => (double)SourceStartInput.Value;
    public double DurationSeconds => (double)DurationInput.Value;
    public double Speed => (double)SpeedInput.Value;

    protected TimingDialogBase(string title, double sourceStart, double duration, double speed)
    {
        Text = title; AppInfo.ApplyAppIcon(this);
        Width = 520; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        Fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); Fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Clamping examples: a duration of 0 becomes 0.001. A speed of -1 or 0 is first replaced
        // by 1. A speed of 12 becomes 8.
        SourceStartInput.Value = (decimal)Math.Clamp(sourceStart, 0, 86400);
        DurationInput.Value = (decimal)Math.Clamp(duration, 0.001, 86400);
        SpeedInput.Value = (decimal)Math.Clamp(speed <= 0 ? 1 : speed, 0.1, 8);
        Controls.Add(Fields);
    }

    protected void AddField(string label, Control input)
    {
        // RowCount++ returns the old count, which becomes the new row's index, so each call
        // appends one row and the call order is the display order.
        var row = Fields.RowCount++;
        Fields.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, row);
        Fields.Controls.Add(input, 1, row);
    }

    protected void AddButtons(Func<bool>? validate = null)
    {
        // OK has no DialogResult of its own, so clicking it does not close the form; the Click
        // handler below decides whether to close.
        var ok = new Button { Text = "OK", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        // In a right-to-left flow the first control added sits at the right edge, so Cancel ends
        // up right of OK.
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        var row = Fields.RowCount++;
        Fields.Controls.Add(buttons, 0, row); Fields.SetColumnSpan(buttons, 2);
        AcceptButton = ok; CancelButton = cancel;
        // With no validator, null != false is true and the dialog closes with OK. A validator that
        // returns false keeps the dialog open with its inputs unchanged.
        ok.Click += (_, _) => { if (validate?.Invoke() != false) DialogResult = DialogResult.OK; };
        // On Load every row exists, so the client height is set to the table's preferred height
        // and the fixed-size dialog fits its rows exactly.
        Load += (_, _) => ClientSize = new Size(ClientSize.Width, Fields.PreferredSize.Height);
    }
}

/// <summary>Edits a video segment's source in-point, its timeline duration and its speed.</summary>
public sealed class TimelineTimingEditForm : TimingDialogBase
{
    public TimelineTimingEditForm(string segmentId, double sourceStart, double duration, double speed)
        : base($"Timing — {segmentId}", sourceStart, duration, speed)
    {
        AddField("Source time (seconds):", SourceStartInput);
        AddField("Duration on timeline (seconds):", DurationInput);
        AddField("Speed (×):", SpeedInput);
        var hint = new Label { AutoSize = true, ForeColor = UiDesignSystem.TextMuted, MaximumSize = new Size(470, 0), Text = "Speed changes how much source footage fills the segment: 2× uses 10 s of source for a 5 s segment." };
        // RowCount++ gives the hint its own row, and the column span lets its wrapped text use
        // both columns.
        Fields.Controls.Add(hint, 0, Fields.RowCount++); Fields.SetColumnSpan(hint, 2);
        AddButtons();
    }
}

/// <summary>Chooses another downloaded project source for a segment, with its timing.</summary>
public sealed class SegmentSourceEditForm : TimingDialogBase
{
    /// <summary>
    /// DropDownList permits only listed sources, so SelectedItem is always a DownloadedSourceOption
    /// or null.
    /// </summary>
    private readonly ComboBox _source = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _length = new() { AutoSize = true, ForeColor = UiDesignSystem.TextMuted };

    /// <summary>
    /// Returns an empty string when no source is selected, for example when the list passed in was
    /// empty.
    /// </summary>
    public string SelectedSourceId => (_source.SelectedItem as DownloadedSourceOption)?.Id ?? "";

    public SegmentSourceEditForm(string segmentId, IReadOnlyList<DownloadedSourceOption> sources, string? currentSourceId, double sourceStart, double duration, double speed)
        : base($"Change Source — {segmentId}", sourceStart, duration, speed)
    {
        Width = 640;
        // The options themselves are the combo items, so their ToString supplies the displayed
        // text.
        _source.Items.AddRange(sources.Cast<object>().ToArray());
        // The current source is matched case-insensitively. The first source is used when there is
        // no match, and the selection stays null when the list is empty.
        _source.SelectedItem = sources.FirstOrDefault(x => string.Equals(x.Id, currentSourceId, StringComparison.OrdinalIgnoreCase)) ?? sources.FirstOrDefault();
        // This handler is attached after the initial selection, so the explicit ShowLength call
        // below fills the label for that first item.
        _source.SelectedIndexChanged += (_, _) => ShowLength();
        AddField("Source:", _source);
        AddField("", _length);
        AddField("Source time (seconds):", SourceStartInput);
        AddField("Duration on timeline (seconds):", DurationInput);
        AddField("Speed (×):", SpeedInput);
        ShowLength();
        AddButtons(() =>
        {
            // The segment must be fillable from the chosen file: source time plus duration × speed.
            if (_source.SelectedItem is not DownloadedSourceOption option) return false;
            // Example: source time 10 s, duration 5 s and speed 2 give 10 + 5 × 2 = 20 s of source
            // needed.
            var needed = SourceStartSeconds + DurationSeconds * Speed;
            // An unknown length (0 or less) is accepted as is. The 0.05 s tolerance lets a 19.98 s
            // file pass a 20 s need, since 20 ≤ 20.03. Anything longer asks the user to confirm.
            if (option.DurationSeconds <= 0 || needed <= option.DurationSeconds + 0.05) return true;
            return MessageBox.Show(this, $"The segment needs source footage up to {needed:0.###}s, but '{option.Id}' is {option.DurationSeconds:0.###}s long. Use it anyway?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        });
    }

    /// <summary>
    /// "Length unknown" covers both no selection and a source with no positive duration.
    /// </summary>
    private void ShowLength() => _length.Text = _source.SelectedItem is DownloadedSourceOption { DurationSeconds: > 0 } option
        ? $"Length {SourceTimeService.Format(option.DurationSeconds)}" : "Length unknown";
}

/// <summary>
/// Lists a segment's current source and its ranked alternatives. Preview plays a choice at its
/// timing; Use returns it.
/// </summary>
public sealed class SourceAlternativesForm : ProfessionalForm
{
    /// <summary>
    /// The grid is read-only and allows one full row at a time, so Current() can map the current
    /// row straight to a choice.
    /// </summary>
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
    };
    /// <summary>
    /// Rows are added in this list's order, and Current() maps a row index back to the choice at
    /// that index.
    /// </summary>
    private readonly IReadOnlyList<SegmentSourceChoice> _choices;

    /// <summary>
    /// Preview never closes the dialog; the owner handles this event to play the choice at its
    /// timing.
    /// </summary>
    public event Action<SegmentSourceChoice>? PreviewRequested;
    /// <summary>
    /// Stays null unless Use Selected found a current row.
    /// </summary>
    public SegmentSourceChoice? SelectedChoice { get; private set; }

    public SourceAlternativesForm(string segmentId, IReadOnlyList<SegmentSourceChoice> choices, IReadOnlyDictionary<string, string> sourceNames)
    {
        _choices = choices;
        Text = $"Source Alternatives — {segmentId}"; AppInfo.ApplyAppIcon(this);
        Width = 980; Height = 460; MinimumSize = new Size(720, 320); StartPosition = FormStartPosition.CenterParent;
        foreach (var (name, header) in new[] { ("rank", "Rank"), ("source", "Source"), ("start", "Source time"), ("duration", "Duration"), ("speed", "Speed"), ("score", "Score"), ("label", "Label"), ("reason", "Why") })
            _grid.Columns.Add(name, header);
        // The reason column gets a much larger fill weight than the default of 100, so long
        // explanations get most of the width.
        _grid.Columns["reason"]!.FillWeight = 260;
        foreach (var choice in choices)
        {
            // A known title is appended after the ID. An ID missing from sourceNames is shown
            // alone.
            var source = sourceNames.TryGetValue(choice.SourceId, out var title) ? $"{choice.SourceId} — {title}" : choice.SourceId;
            // The rank cell shows "current", the rank number, or "—". Missing scores show "—", and
            // missing labels and reasons show an empty cell.
            var row = _grid.Rows.Add(choice.IsCurrent ? "current" : choice.Rank?.ToString() ?? "—", source, SourceTimeService.Format(choice.SourceStart),
                $"{choice.Duration:0.###}s", $"{choice.Speed:0.###}x", choice.Score?.ToString("0.##") ?? "—", choice.Label ?? "", choice.Reason ?? "");
            // The current source's row is drawn in bold so it stands out from the alternatives.
            if (choice.IsCurrent) _grid.Rows[row].DefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var use = new Button { Text = "Use Selected", AutoSize = true };
        var preview = new Button { Text = "Preview", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel); buttons.Controls.Add(use); buttons.Controls.Add(preview);
        // The Bottom-docked button bar is added after the Fill grid, so it is docked first and the
        // grid takes the remaining space.
        Controls.Add(_grid); Controls.Add(buttons);
        AcceptButton = use; CancelButton = cancel;
        UiDesignSystem.SetRole(use, UiActionRole.Primary);
        preview.Click += (_, _) => { if (Current() is { } choice) PreviewRequested?.Invoke(choice); };
        // A double-click on the header row reports RowIndex -1 and is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && Current() is { } choice) PreviewRequested?.Invoke(choice); };
        use.Click += (_, _) =>
        {
            SelectedChoice = Current();
            // With no current row, the dialog stays open instead of returning OK with nothing
            // chosen.
            if (SelectedChoice is not null) DialogResult = DialogResult.OK;
        };
    }

    /// <summary>
    /// Returns null when there is no current row or its index is beyond the choices list.
    /// </summary>
    private SegmentSourceChoice? Current() => _grid.CurrentRow is { Index: >= 0 } row && row.Index < _choices.Count ? _choices[row.Index] : null;
}
