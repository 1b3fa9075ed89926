/*
 * Applies one shared palette, spacing scale and font choice to Windows Forms controls, starting
 * from a form and walking every child control. Each control is styled once and then keeps watching
 * for added children, so controls created later receive the same treatment. Styling is kept in
 * weak side tables keyed by control, and several steps change colours only when a control still
 * has its system default or empty colour. Buttons take a palette chosen by an explicit role or by
 * their caption, and status labels recolour themselves from keywords in their text.
 */
using System.Runtime.CompilerServices;

namespace WelleTro;

/// <summary>
/// Each value selects a colour set in ApplyButtonPalette. Caption inference never yields Warning,
/// so that palette is reached only through SetRole.
/// </summary>
public enum UiActionRole
{
    Default,
    Primary,
    Secondary,
    Destructive,
    Warning
}

/// <summary>
/// Shared desktop UI tokens and conservative control styling for the selected
/// .NET 10 Windows Forms host. It preserves designer state and explicit
/// per-control customization rather than repainting every control manually.
/// </summary>
public static class UiDesignSystem
{
    /// <summary>
    /// Shared palette. Many style steps compare a control's colour with the system default before
    /// replacing it, so a colour chosen in the designer survives.
    /// </summary>
    public static readonly Color Canvas = Color.FromArgb(246, 248, 251);
    public static readonly Color Surface = Color.White;
    public static readonly Color SurfaceMuted = Color.FromArgb(241, 244, 248);
    public static readonly Color Border = Color.FromArgb(210, 216, 224);
    public static readonly Color BorderStrong = Color.FromArgb(184, 192, 204);
    public static readonly Color Text = Color.FromArgb(31, 41, 55);
    public static readonly Color TextMuted = Color.FromArgb(100, 116, 139);
    public static readonly Color Accent = Color.FromArgb(37, 99, 235);
    public static readonly Color AccentHover = Color.FromArgb(29, 78, 216);
    public static readonly Color AccentPressed = Color.FromArgb(30, 64, 175);
    public static readonly Color AccentSoft = Color.FromArgb(239, 246, 255);
    public static readonly Color Danger = Color.FromArgb(185, 28, 28);
    public static readonly Color DangerSoft = Color.FromArgb(254, 242, 242);
    public static readonly Color Warning = Color.FromArgb(180, 83, 9);
    public static readonly Color WarningSoft = Color.FromArgb(255, 251, 235);
    public static readonly Color WarningText = Color.FromArgb(146, 64, 14);
    public static readonly Color NeutralDark = Color.FromArgb(55, 65, 81);
    public static readonly Color Success = Color.FromArgb(21, 128, 61);
    public static readonly Color DisabledBack = Color.FromArgb(243, 244, 246);
    public static readonly Color DisabledText = Color.FromArgb(156, 163, 175);
    public static readonly Color Selection = Color.FromArgb(219, 234, 254);
    public static readonly Color SelectionText = Color.FromArgb(17, 24, 39);

    /// <summary>
    /// Spacing scale in pixels, used for padding, margins and minimum sizes.
    /// </summary>
    public const int SpaceXs = 4;
    public const int SpaceSm = 8;
    public const int SpaceMd = 12;
    public const int SpaceLg = 16;
    public const int SpaceXl = 24;
    /// <summary>
    /// A styled button's minimum height is set to ControlHeight, while grid rows and small-DPI tabs
    /// use CompactControlHeight as their floor.
    /// </summary>
    public const int ControlHeight = 34;
    public const int CompactControlHeight = 30;

    /// <summary>
    /// Wraps the role in a class because ConditionalWeakTable values must be reference types.
    /// </summary>
    private sealed class ButtonRoleState
    {
        public UiActionRole Role { get; init; }
    }

    /// <summary>
    /// The tables hold their keys weakly, so recording a control here does not keep a disposed
    /// control alive. Only a key's presence matters in the marker tables, and Marker is their
    /// shared value.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> StyledControls = new();
    private static readonly ConditionalWeakTable<TabControl, object> StyledTabs = new();
    private static readonly ConditionalWeakTable<Label, object> BoundStatusLabels = new();
    private static readonly ConditionalWeakTable<Button, ButtonRoleState> ExplicitButtonRoles = new();
    private static readonly object Marker = new();

    /// <summary>
    /// Takes the control's font size but never goes below 9.5 points. Each call creates a new Font
    /// that the caller owns.
    /// </summary>
    public static Font BodyFont(Control control) => new("Segoe UI", Math.Max(9.5f, control.Font.Size), FontStyle.Regular, GraphicsUnit.Point);
    public static Font HeadingFont(float size = 12f) => new("Segoe UI Semibold", size, FontStyle.Regular, GraphicsUnit.Point);

    /// <summary>
    /// Layout is suspended so the many property changes during the walk cause one layout pass when
    /// ResumeLayout(true) runs in the finally block, even if styling throws.
    /// </summary>
    public static void ApplyToForm(Form form)
    {
        form.SuspendLayout();
        try
        {
            // Only a form still on the system colours or Empty gets the canvas and text colours.
            // An explicit colour set on the form is left alone.
            if (form.BackColor == SystemColors.Control || form.BackColor == Color.Empty) form.BackColor = Canvas;
            if (form.ForeColor == SystemColors.ControlText || form.ForeColor == Color.Empty) form.ForeColor = Text;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            ApplyRecursive(form);
            // Removing the handler before adding it keeps repeated ApplyToForm calls from stacking
            // duplicate handlers.
            form.ControlAdded -= FormControlAdded;
            form.ControlAdded += FormControlAdded;
        }
        finally { form.ResumeLayout(true); }
    }

    /// <summary>
    /// Styles a control added straight to the form, together with all of its children.
    /// </summary>
    private static void FormControlAdded(object? sender, ControlEventArgs e)
    {
        if (e.Control is not null) ApplyRecursive(e.Control);
    }

    /// <summary>
    /// Attached to every styled control by StyleControl, so controls added at any depth of the tree
    /// are styled when they arrive.
    /// </summary>
    private static void AnyControlAdded(object? sender, ControlEventArgs e)
    {
        if (e.Control is not null) ApplyRecursive(e.Control);
    }

    /// <summary>
    /// Styles the parent before its children. That order matters for tab controls, because
    /// StyleTabs recolours the pages before the recursion reaches them as Panel instances.
    /// </summary>
    public static void ApplyRecursive(Control control)
    {
        StyleControl(control);
        // ContextMenuStrip instances are not part of the ordinary Controls
        // collection; attached row menus still receive the shared palette.
        if (control.ContextMenuStrip is not null) StyleContextMenu(control.ContextMenuStrip);
        foreach (Control child in control.Controls) ApplyRecursive(child);
    }

    private static void StyleControl(Control control)
    {
        // The StyledControls guard makes restyling a no-op, so calling ApplyToForm twice, or a
        // ControlAdded event for a control already seen, does not attach handlers again.
        if (StyledControls.TryGetValue(control, out _)) return;
        StyledControls.Add(control, Marker);
        control.FontChanged += (_, _) => { };
        control.ControlAdded += AnyControlAdded;
        // Case order matters where types derive from one another. ContextMenuStrip must come
        // before ToolStrip, CheckedListBox before ListBox, LinkLabel before Label, and the layout
        // panels before Panel, or the base case would catch them first.
        switch (control)
        {
            case Button button: StyleButton(button); break;
            case DataGridView grid: StyleGrid(grid); break;
            case TabControl tabs: StyleTabs(tabs); break;
            case ContextMenuStrip menu: StyleContextMenu(menu); break;
            case ToolStrip strip: StyleToolStrip(strip); break;
            case GroupBox group:
                group.ForeColor = Text;
                // Raises each side to at least SpaceMd, and the bottom to at least 8, without
                // shrinking larger padding. For example, (4, 20, 4, 4) becomes (12, 20, 12, 8).
                group.Padding = new Padding(Math.Max(group.Padding.Left, SpaceMd), Math.Max(group.Padding.Top, SpaceMd), Math.Max(group.Padding.Right, SpaceMd), Math.Max(group.Padding.Bottom, 8));
                break;
            case RichTextBox rich:
                // A borderless box stays borderless, and any other border style is flattened to a
                // single line.
                if (rich.BorderStyle != BorderStyle.None) rich.BorderStyle = BorderStyle.FixedSingle;
                if (rich.BackColor == SystemColors.Window || rich.BackColor == Color.Empty) rich.BackColor = Surface;
                if (rich.ForeColor == SystemColors.WindowText || rich.ForeColor == Color.Empty) rich.ForeColor = Text;
                break;
            case TextBox text:
                if (text.BorderStyle != BorderStyle.None) text.BorderStyle = BorderStyle.FixedSingle;
                if (text.BackColor == SystemColors.Window || text.BackColor == Color.Empty) text.BackColor = Surface;
                if (text.ForeColor == SystemColors.WindowText || text.ForeColor == Color.Empty) text.ForeColor = Text;
                break;
            case ComboBox combo:
                // The Simple drop-down style keeps its flat style, while the other styles are
                // switched to Flat. The colours here are set without a default check.
                if (combo.DropDownStyle != ComboBoxStyle.Simple) combo.FlatStyle = FlatStyle.Flat;
                combo.BackColor = Surface;
                combo.ForeColor = Text;
                break;
            case NumericUpDown numeric:
                numeric.BackColor = Surface;
                numeric.ForeColor = Text;
                numeric.BorderStyle = BorderStyle.FixedSingle;
                break;
            case CheckedListBox checkedList:
                checkedList.BackColor = Surface;
                checkedList.ForeColor = Text;
                break;
            case ListBox listBox:
                if (listBox.BackColor == SystemColors.Window || listBox.BackColor == Color.Empty) listBox.BackColor = Surface;
                if (listBox.ForeColor == SystemColors.WindowText || listBox.ForeColor == Color.Empty) listBox.ForeColor = Text;
                break;
            case LinkLabel link:
                link.LinkColor = Accent;
                link.ActiveLinkColor = AccentPressed;
                link.VisitedLinkColor = Accent;
                break;
            case Label label:
                if (label.ForeColor == SystemColors.ControlText || label.ForeColor == Color.Empty) label.ForeColor = Text;
                // A label with a fixed size gets an ellipsis when its text overflows, and
                // auto-sized labels grow instead.
                if (!label.AutoSize) label.AutoEllipsis = true;
                break;
            case ProgressBar progress:
                progress.Height = Math.Max(progress.Height, SpaceLg);
                break;
            case TableLayoutPanel table:
                // Layout panels still on the default control colour become transparent, so the
                // parent's canvas or surface shows through.
                if (table.BackColor == SystemColors.Control) table.BackColor = Color.Transparent;
                break;
            case FlowLayoutPanel flow:
                if (flow.BackColor == SystemColors.Control) flow.BackColor = Color.Transparent;
                break;
            case Panel panel:
                if (panel.BackColor == SystemColors.Control) panel.BackColor = Color.Transparent;
                break;
        }
    }

    /// <summary>
    /// ConditionalWeakTable.Add throws when the key already exists, so any earlier role is removed
    /// first. The button is then restyled at once so the new palette takes effect.
    /// </summary>
    public static void SetRole(Button button, UiActionRole role)
    {
        ExplicitButtonRoles.Remove(button);
        ExplicitButtonRoles.Add(button, new ButtonRoleState { Role = role });
        StyleButton(button);
    }

    public static void SetMuted(Label label) => label.ForeColor = TextMuted;

    /// <summary>
    /// Attaches the text watcher once per label. A second call for the same label returns at the
    /// guard.
    /// </summary>
    public static void BindStatusLabel(Label label)
    {
        if (BoundStatusLabels.TryGetValue(label, out _)) return;
        BoundStatusLabels.Add(label, Marker);
        void Update()
        {
            // Tests run in order and the first match wins, all as case-insensitive substrings. For
            // example, "Download complete, retry later" turns Warning because "retry" is checked
            // before "complete", and blank text turns muted.
            var value = (label.Text ?? string.Empty).Trim();
            if (value.Length == 0) { label.ForeColor = TextMuted; return; }
            if (ContainsAny(value, "failed", "error", "unavailable", "could not", "blocked")) label.ForeColor = Danger;
            else if (ContainsAny(value, "warning", "attention", "retry")) label.ForeColor = Warning;
            else if (ContainsAny(value, "complete", "ready", "passed", "saved", "loaded", "created", "installed", "finished")) label.ForeColor = Success;
            else if (ContainsAny(value, "building", "downloading", "checking", "generating", "rendering", "working", "cancelling", "upscaling", "analysing", "analyzing")) label.ForeColor = Accent;
            else label.ForeColor = Text;
        }
        // The colour is recomputed after every text change, and once immediately so the label's
        // current text is coloured too.
        label.TextChanged += (_, _) => Update();
        Update();
    }

    private static bool ContainsAny(string value, params string[] terms) =>
        terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));

    public static void BindStatusLabelsByConvention(Form form)
    {
        // Reads the instance fields of the form's runtime type. Private fields declared on base
        // classes are not returned by this call, and a null field or a non-Label field is skipped.
        foreach (var field in form.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            if (!field.Name.Contains("status", StringComparison.OrdinalIgnoreCase)) continue;
            if (field.GetValue(form) is Label label) BindStatusLabel(label);
        }
    }

    /// <summary>
    /// Creates a heading label. The description is stored only as accessibility text, and only when
    /// it is not blank.
    /// </summary>
    public static Label SectionHeading(string text, string? description = null)
    {
        var label = new Label { Text = text, AutoSize = true, Font = HeadingFont(11.5f), ForeColor = Text, Margin = new Padding(0, 8, 8, 4) };
        if (!string.IsNullOrWhiteSpace(description)) label.AccessibleDescription = description;
        return label;
    }

    /// <summary>
    /// The 45%, auto and 55% rows put the title and detail in the middle row, a little above
    /// centre. Anchor None centres the auto-sized flow panel inside that cell, and the detail wraps
    /// at 560 pixels.
    /// </summary>
    public static Panel CreateEmptyState(string title, string detail)
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Surface, Padding = new Padding(SpaceXl) };
        var stack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        var inner = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Anchor = AnchorStyles.None };
        var titleLabel = new Label { Text = title, AutoSize = true, Font = HeadingFont(12f), ForeColor = Text, Margin = new Padding(0, 0, 0, 4) };
        var detailLabel = new Label { Text = detail, AutoSize = true, ForeColor = TextMuted, MaximumSize = new Size(560, 0) };
        inner.Controls.Add(titleLabel);
        inner.Controls.Add(detailLabel);
        stack.Controls.Add(inner, 0, 1);
        panel.Controls.Add(stack);
        return panel;
    }

    /// <summary>
    /// Paints a hint over an empty grid. Each call adds its own set of handlers.
    /// </summary>
    public static void AttachGridEmptyState(DataGridView grid, string text)
    {
        grid.Paint += (_, e) =>
        {
            // The hint is drawn only while the grid has no rows. The invalidation on RowsAdded and
            // RowsRemoved below makes it appear and disappear as rows change.
            if (grid.Rows.Count > 0) return;
            var bounds = grid.ClientRectangle;
            // Defer painting until WinForms has measured a real grid so the
            // hint is never drawn into a degenerate rectangle.
            if (bounds.Width < 80 || bounds.Height < 80) return;
            // Skips the header band, then insets 20 pixels on every side. A 400×300 client area
            // with a 30-pixel header gives a text box at (20, 50) sized 360×230, and Math.Max
            // keeps both sizes at least 1.
            var header = grid.ColumnHeadersVisible ? grid.ColumnHeadersHeight : 0;
            var rect = new Rectangle(bounds.Left + 20, bounds.Top + header + 20,
                Math.Max(1, bounds.Width - 40), Math.Max(1, bounds.Height - header - 40));
            TextRenderer.DrawText(e.Graphics, text, grid.Font, rect, TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        };
        grid.RowsAdded += (_, _) => grid.Invalidate();
        grid.RowsRemoved += (_, _) => grid.Invalidate();
    }

    /// <summary>
    /// Delays are in milliseconds. ShowAlways shows tips even when the owning form is not active.
    /// </summary>
    public static void ConfigureToolTip(ToolTip toolTip)
    {
        toolTip.AutoPopDelay = 12000;
        toolTip.InitialDelay = 450;
        toolTip.ReshowDelay = 120;
        toolTip.ShowAlways = true;
    }

    public static void StyleButton(Button button)
    {
        // A button tagged "preserve-color" keeps its own colours and only gets the flat border,
        // hand cursor and height. It gets no EnabledChanged handler, so its disabled look is also
        // left alone.
        if (button.Tag is string tagText && string.Equals(tagText, "preserve-color", StringComparison.OrdinalIgnoreCase))
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = BorderStrong;
            button.Cursor = Cursors.Hand;
            button.MinimumSize = new Size(button.MinimumSize.Width, ControlHeight);
            return;
        }
        // An explicit role from SetRole beats the caption. Otherwise the role is inferred from the
        // text as it is when this method runs.
        var role = ExplicitButtonRoles.TryGetValue(button, out var state) ? state.Role : InferRole(button.Text);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.Cursor = Cursors.Hand;
        // The height is set to ControlHeight while the existing minimum width is kept. Horizontal
        // padding is raised to at least 10.
        button.MinimumSize = new Size(button.MinimumSize.Width, ControlHeight);
        button.Padding = new Padding(Math.Max(button.Padding.Left, 10), button.Padding.Top, Math.Max(button.Padding.Right, 10), button.Padding.Bottom);
        // Only the default margin (Empty or 3 on every side) is replaced, so a margin set in the
        // designer survives.
        if (button.Margin == Padding.Empty || button.Margin == new Padding(3)) button.Margin = new Padding(0, 0, 8, 8);
        ApplyButtonPalette(button, role);
        // Unsubscribing first keeps one handler per button even though SetRole can run StyleButton
        // again.
        button.EnabledChanged -= ButtonEnabledChanged;
        button.EnabledChanged += ButtonEnabledChanged;
    }

    private static void ButtonEnabledChanged(object? sender, EventArgs e)
    {
        // Recomputes the role on every enable change. A caption changed since styling therefore
        // takes effect the next time the button is enabled or disabled.
        if (sender is Button button) ApplyButtonPalette(button, ExplicitButtonRoles.TryGetValue(button, out var state) ? state.Role : InferRole(button.Text));
    }

    private static UiActionRole InferRole(string text)
    {
        // Leading glyphs and spaces are stripped first, so "▶ Start render" is tested as "Start
        // render" and becomes Primary.
        var value = (text ?? string.Empty).TrimStart('▶', '■', '⏸', '+', '✓', ' ').Trim();
        // Destructive prefixes are tested first, so they win over every other rule.
        if (value.StartsWith("Delete", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Remove", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Forget", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Clear", StringComparison.OrdinalIgnoreCase)) return UiActionRole.Destructive;
        // Do not infer a global primary button from Cancel substrings. Only an
        // exact OK action is classed as a dialog confirmation.
        if (value.Equals("OK", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Apply", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Save", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Create", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Generate", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Build", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Start", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Continue", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Use in Project", StringComparison.OrdinalIgnoreCase)) return UiActionRole.Primary;
        // Captions matching no prefix fall through to Default, for example "OK and close", because
        // only an exact "OK" counts.
        if (value.StartsWith("Cancel", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Close", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Back", StringComparison.OrdinalIgnoreCase)) return UiActionRole.Secondary;
        return UiActionRole.Default;
    }

    private static void ApplyButtonPalette(Button button, UiActionRole role)
    {
        // A disabled button gets the disabled colours whatever its role. Hover and pressed colours
        // equal the background, so it shows no mouse feedback.
        if (!button.Enabled)
        {
            button.BackColor = DisabledBack; button.ForeColor = DisabledText;
            button.FlatAppearance.BorderColor = Border;
            button.FlatAppearance.MouseOverBackColor = DisabledBack; button.FlatAppearance.MouseDownBackColor = DisabledBack;
            return;
        }
        switch (role)
        {
            case UiActionRole.Primary:
                button.BackColor = Accent; button.ForeColor = Color.White; button.FlatAppearance.BorderColor = Accent;
                button.FlatAppearance.MouseOverBackColor = AccentHover; button.FlatAppearance.MouseDownBackColor = AccentPressed; break;
            case UiActionRole.Destructive:
                button.BackColor = DangerSoft; button.ForeColor = Danger; button.FlatAppearance.BorderColor = Color.FromArgb(254, 202, 202);
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(254, 226, 226); button.FlatAppearance.MouseDownBackColor = Color.FromArgb(254, 202, 202); break;
            case UiActionRole.Warning:
                button.BackColor = WarningSoft; button.ForeColor = Warning; button.FlatAppearance.BorderColor = Color.FromArgb(253, 230, 138);
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(254, 243, 199); button.FlatAppearance.MouseDownBackColor = Color.FromArgb(253, 230, 138); break;
            case UiActionRole.Secondary:
                button.BackColor = SurfaceMuted; button.ForeColor = Text; button.FlatAppearance.BorderColor = Border;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(233, 238, 245); button.FlatAppearance.MouseDownBackColor = Color.FromArgb(224, 231, 239); break;
            default:
                button.BackColor = Surface; button.ForeColor = Text; button.FlatAppearance.BorderColor = BorderStrong;
                button.FlatAppearance.MouseOverBackColor = SurfaceMuted; button.FlatAppearance.MouseDownBackColor = Color.FromArgb(226, 232, 240); break;
        }
    }

    /// <summary>
    /// Applies the palette to a grid with horizontal-only cell lines and no row headers.
    /// </summary>
    private static void StyleGrid(DataGridView grid)
    {
        grid.BackgroundColor = Surface;
        grid.BorderStyle = BorderStyle.None;
        grid.GridColor = Border;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        // Header visual styles are turned off because otherwise the header cell style colours set
        // below are not used.
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = SurfaceMuted;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Text;
        // The header selection colours match the normal header colours, so headers never look
        // highlighted.
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = SurfaceMuted;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Text;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9.5f);
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grid.DefaultCellStyle.BackColor = Surface;
        grid.DefaultCellStyle.ForeColor = Text;
        grid.DefaultCellStyle.SelectionBackColor = Selection;
        grid.DefaultCellStyle.SelectionForeColor = SelectionText;
        grid.DefaultCellStyle.Padding = new Padding(3, 2, 3, 2);
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 253);
        // Rows are made at least CompactControlHeight tall, and taller row templates are kept.
        grid.RowTemplate.Height = Math.Max(grid.RowTemplate.Height, CompactControlHeight);
        grid.RowHeadersVisible = false;
    }

    private static void StyleTabs(TabControl tabs)
    {
        // Owner drawing makes DrawTab paint every tab header.
        tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        tabs.Padding = new Point(14, 5);
        ConfigureTabMetrics(tabs);
        // Handlers are attached once per TabControl. Metrics are recomputed when a page is added
        // or the font changes, because both can change the widest caption.
        if (!StyledTabs.TryGetValue(tabs, out _))
        {
            StyledTabs.Add(tabs, Marker);
            tabs.DrawItem += DrawTab;
            tabs.ControlAdded += (_, _) => ConfigureTabMetrics(tabs);
            tabs.FontChanged += (_, _) => ConfigureTabMetrics(tabs);
        }
        foreach (TabPage page in tabs.TabPages)
        {
            // Pages still on the default or empty colour get the surface colour, and page padding
            // is raised to at least 8 on each side.
            if (page.BackColor == SystemColors.Control || page.BackColor == Color.Empty) page.BackColor = Surface;
            page.Padding = new Padding(Math.Max(page.Padding.Left, 8), Math.Max(page.Padding.Top, 8), Math.Max(page.Padding.Right, 8), Math.Max(page.Padding.Bottom, 8));
        }
    }

    private static void ConfigureTabMetrics(TabControl tabs)
    {
        // A control with no pages keeps its current sizing.
        if (tabs.TabPages.Count == 0) return;
        // With few tabs, fixed mode sizes every tab to the widest caption so
        // all of them stay visible; larger tab sets keep the normal sizing.
        if (tabs.TabPages.Count <= 5)
        {
            // Captions are measured with the same 9.5-point semibold font that DrawTab draws with,
            // so the widths match the painted text.
            using var font = new Font("Segoe UI Semibold", 9.5f);
            var widestText = tabs.TabPages.Cast<TabPage>()
                .Select(page => TextRenderer.MeasureText(page.Text ?? string.Empty, font, Size.Empty, TextFormatFlags.NoPadding).Width)
                .DefaultIfEmpty(72)
                .Max();
            // Scale padding and height with the current monitor DPI so tabs
            // remain consistent on HiDPI displays.
            var scale = Math.Max(1f, tabs.DeviceDpi / 96f);
            // At 96 DPI, a widest caption of 60 pixels gives padding max(28, 32) = 32, width
            // max(88, 92) = 92 and height max(30, 31) = 31. At 144 DPI, the padding is 48, the
            // width is 108, and the height is Math.Round(46.5) = 46 under banker's rounding. The
            // scale never drops below 1, so low DPI does not shrink tabs.
            var iconAndPadding = Math.Max(28, (int)Math.Round(32 * scale));
            var tabWidth = Math.Max(88, widestText + iconAndPadding);
            var tabHeight = Math.Max(CompactControlHeight, (int)Math.Round(31 * scale));
            tabs.SizeMode = TabSizeMode.Fixed;
            tabs.ItemSize = new Size(tabWidth, tabHeight);
        }
        else
        {
            tabs.SizeMode = TabSizeMode.Normal;
        }
    }

    private static void DrawTab(object? sender, DrawItemEventArgs e)
    {
        // Ignores draw requests whose index is outside the page collection.
        if (sender is not TabControl tabs || e.Index < 0 || e.Index >= tabs.TabPages.Count) return;
        var selected = e.Index == tabs.SelectedIndex;
        var bounds = e.Bounds;
        using var back = new SolidBrush(selected ? Surface : SurfaceMuted);
        e.Graphics.FillRectangle(back, bounds);
        if (selected)
        {
            using var accent = new SolidBrush(Accent);
            // The selected tab gets the surface background and a 3-pixel accent bar along its
            // bottom edge, while other tabs use the muted surface.
            e.Graphics.FillRectangle(accent, new Rectangle(bounds.Left, bounds.Bottom - 3, bounds.Width, 3));
        }
        // Text is inset 8 pixels horizontally and 3 vertically, and ends in an ellipsis when the
        // caption does not fit the fixed tab width.
        var textRect = Rectangle.Inflate(bounds, -8, -3);
        using var font = new Font("Segoe UI Semibold", 9.5f);
        TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, font, textRect, selected ? Text : TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Hides the grip and renders the strip with the professional renderer and the flat colour
    /// table below.
    /// </summary>
    private static void StyleToolStrip(ToolStrip strip)
    {
        strip.BackColor = Surface;
        strip.ForeColor = Text;
        strip.GripStyle = ToolStripGripStyle.Hidden;
        strip.RenderMode = ToolStripRenderMode.Professional;
        strip.Renderer = new ToolStripProfessionalRenderer(new FcvsColorTable());
        strip.Padding = new Padding(4);
        strip.ImageScalingSize = new Size(18, 18);
    }

    /// <summary>
    /// Runs from StyleControl and also from ApplyRecursive for a control's attached menu. It has no
    /// guard, so a shared menu is restyled each time.
    /// </summary>
    private static void StyleContextMenu(ContextMenuStrip menu)
    {
        menu.BackColor = Surface;
        menu.ForeColor = Text;
        menu.RenderMode = ToolStripRenderMode.Professional;
        menu.Renderer = new ToolStripProfessionalRenderer(new FcvsColorTable());
        menu.ShowImageMargin = true;
        menu.Padding = new Padding(2);
    }

    /// <summary>
    /// Returns the same colour for the begin, middle and end of each gradient, which flattens strip
    /// and menu backgrounds to solid colours. Hover and pressed items use the soft accent with blue
    /// borders.
    /// </summary>
    private sealed class FcvsColorTable : ProfessionalColorTable
    {
        public override Color ToolStripGradientBegin => Surface;
        public override Color ToolStripGradientMiddle => Surface;
        public override Color ToolStripGradientEnd => Surface;
        public override Color MenuStripGradientBegin => Surface;
        public override Color MenuStripGradientEnd => Surface;
        public override Color ImageMarginGradientBegin => SurfaceMuted;
        public override Color ImageMarginGradientMiddle => SurfaceMuted;
        public override Color ImageMarginGradientEnd => SurfaceMuted;
        public override Color MenuItemSelected => AccentSoft;
        public override Color MenuItemBorder => Color.FromArgb(191, 219, 254);
        public override Color MenuItemPressedGradientBegin => AccentSoft;
        public override Color MenuItemPressedGradientMiddle => AccentSoft;
        public override Color MenuItemPressedGradientEnd => AccentSoft;
        public override Color ButtonSelectedHighlight => AccentSoft;
        public override Color ButtonSelectedBorder => Color.FromArgb(147, 197, 253);
        public override Color ButtonPressedHighlight => Selection;
        public override Color ButtonPressedBorder => Accent;
        public override Color SeparatorDark => Border;
        public override Color SeparatorLight => Surface;
    }
}
