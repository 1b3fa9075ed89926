/*
 * Shows a semi-transparent, topmost, borderless window over the whole virtual screen, where a
 * left-button drag draws a yellow rectangle labelled with its size. The mouse handlers keep the
 * start and current points in form coordinates, and OnPaint redraws from them through Normalize.
 * On release, a selection at least 32 pixels on each side is converted to virtual-screen
 * coordinates and stored in SelectedScreenRectangle, and the form closes with OK. Escape closes it
 * with Cancel, so callers should read the rectangle only after an OK result.
 */
#pragma warning disable CA1416
using System.Drawing;

namespace WelleTro;

/// <summary>
/// Transparent overlay that lets the user drag-select a screen region
/// with a live W×H indicator.
/// </summary>
public sealed class RegionSelectionForm : System.Windows.Forms.Form
{
    private Point _start;
    private Point _current;
    private bool _dragging = false;
    public Rectangle SelectedScreenRectangle { get; private set; } = Rectangle.Empty;

    public RegionSelectionForm()
    {
        Text = "Select Capture Region";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        // The virtual screen spans all monitors and can start at negative coordinates, which is
        // why MouseUp adds Bounds.Left/Top back; with Left = -1920, a form X of 100 becomes screen
        // X -1820.
        Bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Color.Black;
        Opacity = 0.30;
        Cursor = System.Windows.Forms.Cursors.Cross;
        DoubleBuffered = true;
        // Lets the form's own KeyDown handler receive Escape.
        KeyPreview = true;

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Escape)
            {
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
            }
        };

        MouseDown += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                _start = e.Location;
                _current = e.Location;
                _dragging = true;
                // With both points equal, OnPaint draws nothing, which clears a rectangle left
                // over from a rejected drag.
                Invalidate();
            }
        };

        MouseMove += (_, e) =>
        {
            if (!_dragging) return;
            _current = e.Location;
            Invalidate();
        };

        MouseUp += (_, e) =>
        {
            // Ignores releases of other buttons and releases with no preceding left press.
            if (!_dragging || e.Button != System.Windows.Forms.MouseButtons.Left) return;
            _current = e.Location;
            _dragging = false;

            var normalized = Normalize(_start, _current);
            // A rejected drag keeps its points, so its rectangle stays painted until the next
            // press; for example, 20×100 fails on width.
            if (normalized.Width < 32 || normalized.Height < 32)
            {
                // Tiny drag — ignore it so the user can try again.
                return;
            }

            // Translate back to virtual-screen coordinates.
            SelectedScreenRectangle = new Rectangle(
                normalized.X + Bounds.Left,
                normalized.Y + Bounds.Top,
                normalized.Width,
                normalized.Height);

            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        };
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e);
        var r = Normalize(_start, _current);
        // Before any drag both points are (0,0), and zero-size selections are skipped too.
        if (r.Width <= 0 || r.Height <= 0) return;

        using var fill = new SolidBrush(Color.FromArgb(60, Color.Yellow));
        using var border = new Pen(Color.Yellow, 3);
        e.Graphics.FillRectangle(fill, r);
        e.Graphics.DrawRectangle(border, r);

        // Live W×H pill in the top-left corner of the drag.
        var label = $"{r.Width} × {r.Height}";
        using var font = new Font("Segoe UI", 12, FontStyle.Bold);
        using var bg = new SolidBrush(Color.FromArgb(210, Color.Black));
        var textSize = e.Graphics.MeasureString(label, font);
        // The pill adds 12 pixels of width and 6 of height to the measured text, and the text is
        // drawn inset by half of each.
        var pill = new System.Drawing.RectangleF(r.Left + 6, r.Top + 6, textSize.Width + 12, textSize.Height + 6);
        e.Graphics.FillRectangle(bg, pill);
        e.Graphics.DrawString(label, font, Brushes.White, pill.Left + 6, pill.Top + 3);
    }

    /// <summary>
    /// Orders the corners so a drag in any direction gives a positive size; (300,200) to (100,50)
    /// yields X=100, Y=50, W=200, H=150.
    /// </summary>
    private static Rectangle Normalize(Point a, Point b)
    {
        return Rectangle.FromLTRB(
            Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
            Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    }
}
#pragma warning restore CA1416
