/*
 * A Windows Forms control that previews a thumbnail design on a fixed 1280×720 canvas. The canvas
 * is scaled to fit the control, and the user edits it by dragging the image, the panel or the
 * text, selecting headline words, using the mouse wheel and using a context menu. Property setters
 * normalize or clamp the new value, then call MarkDirty. OnPaint composes a new bitmap through
 * ThumbnailComposerService only when the dirty flag is set, and it reuses a cached source image.
 * Mouse handlers map client points to canvas points, hit-test against the renderer's layout
 * rectangles, and update offsets or Options. User edits then raise DesignChanged through
 * NotifyChanged.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Linq;

namespace WelleTro;

public sealed class ThumbnailDesignCanvas : Control
{
    /// <summary>
    /// All layout and hit-testing work in this canvas space. OnMouseMove and PlacementForPoint
    /// divide by 1280 and 720 as literals, so those literals must change together with these
    /// constants.
    /// </summary>
    private const int CanvasWidth = 1280;
    private const int CanvasHeight = 720;
    /// <summary>
    /// When a source file exists, Image is the fallback for any hit outside the text and panel
    /// zones. None means no file exists or no drag is in progress.
    /// </summary>
    private enum DragTarget { None, Image, Panel, Text }

    /// <summary>
    /// Set on left mouse-down and reset to None on mouse-up. While it is not None, OnMouseMove
    /// edits the design instead of tracking hover.
    /// </summary>
    private DragTarget _dragTarget;
    /// <summary>
    /// Updated only while no drag is in progress. OnPaint uses it to draw the hovered zone's
    /// outline in the active style.
    /// </summary>
    private DragTarget _hoverTarget;
    /// <summary>
    /// Drag deltas are measured from this mouse-down point and not from the previous move, so
    /// rounding to whole percents never builds up during a long drag.
    /// </summary>
    private Point _dragStartCanvas;
    /// <summary>
    /// Holds the Options captured at mouse-down, and text-drag offsets are added to it. The initial
    /// value matches the fallback that the Options setter uses for null.
    /// </summary>
    private TextTreatmentOptions _dragStartOptions = new("full-left", 37, 100, 6, "gold", "last-accent", "Impact", 82);
    private int _dragStartImageX;
    private int _dragStartImageY;
    private int _imageOffsetXPercent;
    private int _imageOffsetYPercent;
    /// <summary>
    /// Becomes true once the pointer has moved more than 4 canvas pixels on either axis. It only
    /// controls whether a release counts as an Alt-click, and dragging itself starts from the first
    /// pixel.
    /// </summary>
    private bool _dragMoved;
    /// <summary>
    /// The last composed preview. This control owns it and disposes it before each re-render and in
    /// Dispose.
    /// </summary>
    private Bitmap? _rendered;
    private Image? _sourceCache;
    /// <summary>
    /// The path the cached image was loaded from. GetSourceCache compares it case-insensitively
    /// with SourceImage to decide whether to reuse the cache.
    /// </summary>
    private string _sourceCachePath = "";
    private string _sourceImage = "";
    private string _headline = "";
    private string _style = "bold-overhang";
    private TextTreatmentOptions _options = new("full-left", 37, 100, 6, "gold", "last-accent", "Impact", 82);
    private string _imageFitMode = "cover";
    private int _imageZoomPercent = 100;
    /// <summary>
    /// Starts true so the first paint renders. Every design change sets it, and OnPaint clears it
    /// after one render attempt, whether the attempt succeeds or fails.
    /// </summary>
    private bool _renderDirty = true;
    /// <summary>
    /// The index of the headline word under the pointer at mouse-down, or -1. OnMouseUp reads it
    /// for the Alt-click accent toggle.
    /// </summary>
    private int _mouseDownWordIndex = -1;
    /// <summary>
    /// Positional word indices into the current headline. The Headline setter clears them because
    /// the old indices would point at different words.
    /// </summary>
    private readonly HashSet<int> _selectedWordIndices = [];
    /// <summary>
    /// The fixed end of a Shift-click range. -1 means no anchor, and a Shift-click without an
    /// anchor falls through to the Ctrl or plain-click branch.
    /// </summary>
    private int _selectionAnchorWordIndex = -1;
    /// <summary>
    /// Kept as a field so that UpdateWordContextMenu can enable, disable and relabel it each time
    /// the menu opens.
    /// </summary>
    private readonly ToolStripMenuItem _wordMenu = new("Word color");

    /// <summary>
    /// Holds the message of the last exception thrown while rendering. A successful render clears
    /// it, and the placeholder shows it only while the source file exists.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string LastRenderError { get; private set; } = "";

    /// <summary>
    /// Raised only by NotifyChanged after user actions. Assigning a property directly marks the
    /// canvas dirty but does not raise this event.
    /// </summary>
    public event EventHandler? DesignChanged;
    public event EventHandler? RequestTypography;
    public event EventHandler? RequestColors;
    public event EventHandler? RequestSaveReframedImage;

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string SourceImage
    {
        get => _sourceImage;
        set
        {
            // The comparison runs before null is turned into "", so a new path is needed to drop
            // the cached bitmap and trigger a re-render.
            if (_sourceImage == value) return;
            _sourceImage = value ?? "";
            DisposeSourceCache();
            MarkDirty();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Headline
    {
        get => _headline;
        set
        {
            if (_headline == value) return;
            _headline = value ?? "";
            // Word indices belong to the old headline's layout, so both the selection and the
            // anchor are dropped.
            _selectedWordIndices.Clear();
            _selectionAnchorWordIndex = -1;
            MarkDirty();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Style
    {
        get => _style;
        set
        {
            // The style is normalized before the comparison, so a value that normalizes to the
            // current style causes no repaint.
            var normalized = TextTreatmentRenderer.NormalizeStyle(value);
            if (_style == normalized) return;
            _style = normalized;
            MarkDirty();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TextTreatmentOptions Options
    {
        get => _options;
        set
        {
            // There is no equality check here, so every assignment, including each with-expression
            // from the mouse wheel or a menu, marks the canvas dirty.
            _options = TextTreatmentRenderer.NormalizeOptions(value ?? new TextTreatmentOptions("full-left", 37, 100, 6, "gold", "last-accent", "Impact", 82));
            MarkDirty();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ImageOffsetXPercent
    {
        get => _imageOffsetXPercent;
        set
        {
            // The value is clamped before the comparison. For example, writing 80 when the offset
            // is already 50 clamps to 50 and returns without a repaint.
            var clamped = Math.Clamp(value, -50, 50);
            if (_imageOffsetXPercent == clamped) return;
            _imageOffsetXPercent = clamped;
            MarkDirty();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ImageOffsetYPercent
    {
        get => _imageOffsetYPercent;
        set
        {
            var clamped = Math.Clamp(value, -50, 50);
            if (_imageOffsetYPercent == clamped) return;
            _imageOffsetYPercent = clamped;
            MarkDirty();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string ImageFitMode
    {
        get => _imageFitMode;
        set
        {
            // The composer service normalizes the value first, so only values it accepts are
            // stored and compared.
            var normalized = ThumbnailComposerService.NormalizeImageFitMode(value);
            if (_imageFitMode == normalized) return;
            _imageFitMode = normalized;
            MarkDirty();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ImageZoomPercent
    {
        get => _imageZoomPercent;
        set
        {
            // Zoom is limited to 50–200 percent. The Reset image zoom menu item restores it to
            // 100.
            var clamped = Math.Clamp(value, 50, 200);
            if (_imageZoomPercent == clamped) return;
            _imageZoomPercent = clamped;
            MarkDirty();
        }
    }

    public ThumbnailDesignCanvas()
    {
        // Double buffering makes OnPaint draw to an off-screen buffer, because each paint fills
        // the frame, draws the bitmap and then draws the outlines.
        DoubleBuffered = true;
        BackColor = Color.FromArgb(22, 22, 22);
        MinimumSize = new Size(520, 300);
        Dock = DockStyle.Fill;
        TabStop = true;
        // The menu is built once. Each item raises a request event or calls an editing method that
        // itself raises DesignChanged.
        var menu = new ContextMenuStrip();
        menu.Items.Add("Typography…", null, (_, _) => RequestTypography?.Invoke(this, EventArgs.Empty));
        menu.Items.Add("Text / panel colors…", null, (_, _) => RequestColors?.Invoke(this, EventArgs.Empty));
        _wordMenu.DropDownItems.Add("Use main text color", null, (_, _) => SetSelectedWordColor(false));
        _wordMenu.DropDownItems.Add("Use accent text color", null, (_, _) => SetSelectedWordColor(true));
        _wordMenu.DropDownItems.Add("Custom word color…", null, (_, _) => ChooseSelectedWordColor());
        _wordMenu.DropDownItems.Add(new ToolStripSeparator());
        _wordMenu.DropDownItems.Add("Reset selected word color", null, (_, _) => ResetSelectedWordColor());
        _wordMenu.DropDownItems.Add("Reset selected word size", null, (_, _) => ResetSelectedWordSize());
        menu.Items.Add(_wordMenu);
        var snapMenu = new ToolStripMenuItem("Snap panel to");
        // Each tuple pairs a menu label with the placement string passed to SnapPanel. The foreach
        // variables are fresh for each iteration, so each lambda keeps its own placement.
        foreach (var (label, placement) in new[] { ("Whole left", "full-left"), ("Top left", "top-left"), ("Bottom left", "bottom-left"), ("Whole right", "full-right"), ("Top right", "top-right"), ("Bottom right", "bottom-right"), ("Top", "top"), ("Bottom", "bottom"), ("Center", "center") })
            snapMenu.DropDownItems.Add(label, null, (_, _) => SnapPanel(placement));
        menu.Items.Add(snapMenu);
        menu.Items.Add(new ToolStripSeparator());
        // This has the same effect as ResetTextPosition: the offsets go to zero through the
        // Options setter, followed by one DesignChanged.
        menu.Items.Add("Reset text position", null, (_, _) => { Options = Options with { TextOffsetXPercent = 0, TextOffsetYPercent = 0 }; NotifyChanged(); });
        menu.Items.Add("Reset image position", null, (_, _) => { ImageOffsetXPercent = 0; ImageOffsetYPercent = 0; NotifyChanged(); });
        menu.Items.Add("Reset image zoom", null, (_, _) => { ImageZoomPercent = 100; NotifyChanged(); });
        menu.Items.Add("Save reframed image without treatment…", null, (_, _) => RequestSaveReframedImage?.Invoke(this, EventArgs.Empty));
        // The word submenu is retargeted at the pointer just before the menu appears, so
        // right-clicking a word selects it first.
        menu.Opening += (_, _) => UpdateWordContextMenu();
        ContextMenuStrip = menu;
    }

    /// <summary>
    /// Releases both bitmaps this control owns: the composed preview and the cached source image.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _rendered?.Dispose();
            _rendered = null;
            DisposeSourceCache();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The frame is letterboxed inside the control. Outlines and the selected-word boxes are drawn
    /// over the cached bitmap in display coordinates, so hover changes repaint without
    /// re-rendering.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var displayRect = GetDisplayCanvas();
        using (var frameBrush = new SolidBrush(Color.Black)) e.Graphics.FillRectangle(frameBrush, displayRect);

        // Re-rendering happens only when the canvas is dirty. Hover-only invalidations reuse
        // _rendered.
        if (_renderDirty)
        {
            _rendered?.Dispose();
            _rendered = null;
            // When the file is missing, _rendered stays null and the placeholder text is drawn
            // instead.
            if (File.Exists(SourceImage))
            {
                try
                {
                    var preview = GetSourceCache();
                    if (preview is not null)
                    {
                        // An empty or whitespace headline yields only the reframed image with no
                        // text treatment. Any other headline gets the full composed render.
                        _rendered = string.IsNullOrWhiteSpace(Headline)
                            ? ThumbnailComposerService.RenderReframedImage(preview, ImageOffsetXPercent, ImageOffsetYPercent, ImageFitMode, ImageZoomPercent)
                            : ThumbnailComposerService.RenderBitmap(preview, Headline, Style, Options, ImageOffsetXPercent, ImageOffsetYPercent, ImageFitMode, ImageZoomPercent);
                        LastRenderError = "";
                    }
                }
                catch (Exception ex)
                {
                    _rendered = null;
                    LastRenderError = ex.Message;
                }
            }
            _renderDirty = false;
        }

        if (_rendered is not null)
        {
            // The composed bitmap is scaled to displayRect with nearest-neighbour sampling.
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.DrawImage(_rendered, displayRect);
        }
        else
        {
            using var placeholderBrush = new SolidBrush(Color.FromArgb(185, 185, 185));
            using var font = new Font(Font.FontFamily, 11);
            // The error text appears only when the file exists and an error was recorded.
            // Otherwise the general instructions are shown.
            var text = File.Exists(SourceImage) && !string.IsNullOrWhiteSpace(LastRenderError)
                ? $"Preview could not load this image.\n{LastRenderError}"
                : "Choose an image, then drag the image, panel or text directly on this canvas.";
            var size = e.Graphics.MeasureString(text, font, displayRect.Width - 40);
            e.Graphics.DrawString(text, font, placeholderBrush, displayRect.Left + 20, displayRect.Top + (displayRect.Height - size.Height) / 2f);
        }

        // Outlines are drawn only under the same condition that makes HitTarget report Text or
        // Panel, so what is shown matches what can be dragged.
        if (File.Exists(SourceImage) && !string.IsNullOrWhiteSpace(Headline))
        {
            var zones = TextTreatmentRenderer.GetLayoutRectangles(Options, Style, CanvasWidth, CanvasHeight);
            var panelDisplay = CanvasToDisplay(zones.Panel, displayRect);
            var textDisplay = CanvasToDisplay(zones.Text, displayRect);
            DrawTargetOutline(e.Graphics, panelDisplay, _hoverTarget == DragTarget.Panel || _dragTarget == DragTarget.Panel, "PANEL");
            DrawTargetOutline(e.Graphics, textDisplay, _hoverTarget == DragTarget.Text || _dragTarget == DragTarget.Text, "TEXT");
            if (_selectedWordIndices.Count > 0)
            {
                // Word bounds are in canvas space. The RectangleF overload of CanvasToDisplay maps
                // them onto the scaled frame.
                var layouts = TextTreatmentRenderer.GetHeadlineWordLayout(Headline, Style, Options, CanvasWidth, CanvasHeight);
                using var selectedPen = new Pen(Color.FromArgb(235, 255, 255, 255), 2f) { DashStyle = DashStyle.Dot };
                foreach (var selected in layouts.Where(x => _selectedWordIndices.Contains(x.Index)))
                {
                    var selectedRect = CanvasToDisplay(selected.Bounds, displayRect);
                    e.Graphics.DrawRectangle(selectedPen, selectedRect);
                }
            }
        }

        using var border = new Pen(Color.FromArgb(115, 115, 115));
        // One pixel is subtracted because DrawRectangle includes the right and bottom edges, which
        // keeps the border inside displayRect.
        e.Graphics.DrawRectangle(border, displayRect.X, displayRect.Y, Math.Max(1, displayRect.Width - 1), Math.Max(1, displayRect.Height - 1));
    }

    /// <summary>
    /// Works out the drag target and updates the word selection. It then snapshots the current
    /// Options and image offsets, so that moves are applied relative to the state at mouse-down.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button starts a selection or a drag. The right button is left to the
        // ContextMenuStrip.
        if (e.Button != MouseButtons.Left) return;
        Focus();
        // A press in the padding around the frame starts nothing, so _dragTarget stays None.
        if (!TryDisplayToCanvas(e.Location, out var canvasPoint)) return;
        _dragTarget = HitTarget(canvasPoint);
        _mouseDownWordIndex = HitWord(canvasPoint)?.Index ?? -1;
        if (_mouseDownWordIndex >= 0)
        {
            var modifiers = Control.ModifierKeys;
            // Shift replaces the selection with the inclusive range between the anchor and the
            // clicked word. The anchor stays put, so an anchor of 2 and a click on 5 selects
            // {2,3,4,5}, and a later Shift-click on 1 selects {1,2}.
            if (modifiers.HasFlag(Keys.Shift) && _selectionAnchorWordIndex >= 0)
            {
                var from = Math.Min(_selectionAnchorWordIndex, _mouseDownWordIndex);
                var to = Math.Max(_selectionAnchorWordIndex, _mouseDownWordIndex);
                _selectedWordIndices.Clear();
                for (var i = from; i <= to; i++) _selectedWordIndices.Add(i);
            }
            else if (modifiers.HasFlag(Keys.Control))
            {
                // HashSet.Add returns false when the index is already present, and in that case it
                // is removed, so Ctrl-click toggles the word.
                if (!_selectedWordIndices.Add(_mouseDownWordIndex)) _selectedWordIndices.Remove(_mouseDownWordIndex);
                _selectionAnchorWordIndex = _mouseDownWordIndex;
            }
            else
            {
                _selectedWordIndices.Clear();
                _selectedWordIndices.Add(_mouseDownWordIndex);
                _selectionAnchorWordIndex = _mouseDownWordIndex;
            }
        }
        else if (_dragTarget == DragTarget.Text && !Control.ModifierKeys.HasFlag(Keys.Control) && !Control.ModifierKeys.HasFlag(Keys.Shift) && !Control.ModifierKeys.HasFlag(Keys.Alt))
        {
            _selectedWordIndices.Clear();
            _selectionAnchorWordIndex = -1;
        }
        _dragMoved = false;
        _dragStartCanvas = canvasPoint;
        _dragStartOptions = Options;
        _dragStartImageX = ImageOffsetXPercent;
        _dragStartImageY = ImageOffsetYPercent;
        // Capturing the mouse keeps move and up events coming while the pointer leaves the control
        // during a drag.
        Capture = true;
    }

    /// <summary>
    /// Without a drag it tracks hover and the cursor. During a drag it moves the text or image by
    /// the distance from the mouse-down point, or snaps the panel to the region under the pointer.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // During a drag, moves outside the frame are ignored, so the last in-frame position stays
        // in effect.
        if (!TryDisplayToCanvas(e.Location, out var canvasPoint))
        {
            if (_dragTarget == DragTarget.None)
            {
                _hoverTarget = DragTarget.None;
                Cursor = Cursors.Default;
                Invalidate();
            }
            return;
        }
        if (_dragTarget == DragTarget.None)
        {
            var hit = HitTarget(canvasPoint);
            if (_hoverTarget != hit) { _hoverTarget = hit; Invalidate(); }
            Cursor = hit is DragTarget.Image or DragTarget.Panel or DragTarget.Text ? Cursors.SizeAll : Cursors.Default;
            return;
        }
        var dx = canvasPoint.X - _dragStartCanvas.X;
        var dy = canvasPoint.Y - _dragStartCanvas.Y;
        if (Math.Abs(dx) > 4 || Math.Abs(dy) > 4) _dragMoved = true;
        if (_dragTarget == DragTarget.Text)
        {
            // Canvas pixels become percent of the canvas size. For example, dx = 128 gives +10 on
            // X and dy = 72 gives +10 on Y, each added to the snapshot and clamped to ±50. The
            // value is written to the field, which bypasses the Options setter's NormalizeOptions
            // call.
            _options = _dragStartOptions with
            {
                TextOffsetXPercent = Math.Clamp(_dragStartOptions.TextOffsetXPercent + (int)Math.Round(dx * 100.0 / 1280.0), -50, 50),
                TextOffsetYPercent = Math.Clamp(_dragStartOptions.TextOffsetYPercent + (int)Math.Round(dy * 100.0 / 720.0), -50, 50)
            };
            // With invalidate set to false, the repaint goes through BeginInvokeInvalidate, which
            // skips the repaint when there is no handle or the control is disposed.
            MarkDirty(invalidate: false); NotifyChanged();
        }
        else if (_dragTarget == DragTarget.Image)
        {
            // Uses the same percent mapping as text dragging, starting from the image offsets
            // captured at mouse-down.
            _imageOffsetXPercent = Math.Clamp(_dragStartImageX + (int)Math.Round(dx * 100.0 / 1280.0), -50, 50);
            _imageOffsetYPercent = Math.Clamp(_dragStartImageY + (int)Math.Round(dy * 100.0 / 720.0), -50, 50);
            MarkDirty(invalidate: false); NotifyChanged();
        }
        else if (_dragTarget == DragTarget.Panel)
        {
            var placement = PlacementForPoint(canvasPoint);
            // SnapPanel is called only when the region changes, so DesignChanged is not raised on
            // every move within one region.
            if (!Options.Placement.Equals(placement, StringComparison.OrdinalIgnoreCase)) SnapPanel(placement);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        // The drag state is read before being reset, because the Alt-click check below needs the
        // values from mouse-down.
        var wasTextTarget = _dragTarget == DragTarget.Text;
        var downWordIndex = _mouseDownWordIndex;
        _dragTarget = DragTarget.None;
        _mouseDownWordIndex = -1;
        Capture = false;
        // An Alt-click counts only when the press began on a word in the text zone and the pointer
        // stayed within the 4-pixel threshold.
        if (wasTextTarget && !_dragMoved && downWordIndex >= 0 && Control.ModifierKeys.HasFlag(Keys.Alt))
            ToggleWordAccent(downWordIndex);
        Invalidate();
    }

    /// <summary>
    /// A double-click on the text requests the typography dialog, and one on the panel requests the
    /// colors dialog. A double-click on the image does nothing.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (!TryDisplayToCanvas(e.Location, out var canvasPoint)) return;
        var hit = HitTarget(canvasPoint);
        if (hit == DragTarget.Text) RequestTypography?.Invoke(this, EventArgs.Empty);
        else if (hit == DragTarget.Panel) RequestColors?.Invoke(this, EventArgs.Empty);
    }

    public void ResetImagePosition()
    {
        ImageOffsetXPercent = 0;
        ImageOffsetYPercent = 0;
        NotifyChanged();
    }

    public void ResetTextPosition()
    {
        Options = Options with { TextOffsetXPercent = 0, TextOffsetYPercent = 0 };
        NotifyChanged();
    }

    /// <summary>
    /// Normalizes the placement and sets preset panel sizes in percent. For example, " Top-Right"
    /// becomes "top-right" with a size of 45×55. Any unmatched string, including full-left and
    /// full-right, gets 37×100 but is still stored as given.
    /// </summary>
    public void SnapPanel(string placement)
    {
        placement = (placement ?? "full-left").Trim().ToLowerInvariant();
        var (panelWidth, panelHeight) = placement switch
        {
            "top-left" or "bottom-left" or "top-right" or "bottom-right" => (45, 55),
            "top" or "bottom" => (100, 42),
            "center" => (55, 55),
            _ => (37, 100)
        };
        Options = Options with { Placement = placement, PanelWidthPercent = panelWidth, PanelHeightPercent = panelHeight };
        NotifyChanged();
    }

    /// <summary>
    /// Returns the first laid-out word whose canvas bounds contain the point. It returns null for
    /// an empty headline or when no word is hit.
    /// </summary>
    private TextTreatmentRenderer.HeadlineWordLayout? HitWord(Point canvasPoint)
    {
        if (string.IsNullOrWhiteSpace(Headline)) return null;
        return TextTreatmentRenderer.GetHeadlineWordLayout(Headline, Style, Options, CanvasWidth, CanvasHeight)
            .FirstOrDefault(word => word.Bounds.Contains(canvasPoint));
    }

    /// <summary>
    /// Uses the pointer position at the moment the menu opens. Right-clicking an unselected word
    /// replaces the selection with that word, while right-clicking inside an existing multi-word
    /// selection keeps it.
    /// </summary>
    private void UpdateWordContextMenu()
    {
        Point canvasPoint;
        if (!TryDisplayToCanvas(PointToClient(Control.MousePosition), out canvasPoint))
        {
            // Opened outside the frame, the submenu is disabled even if words are selected.
            _wordMenu.Enabled = false;
            _wordMenu.Text = "Word color / size";
            return;
        }
        var word = HitWord(canvasPoint);
        if (word != null && !_selectedWordIndices.Contains(word.Index))
        {
            _selectedWordIndices.Clear();
            _selectedWordIndices.Add(word.Index);
            _selectionAnchorWordIndex = word.Index;
        }
        _wordMenu.Enabled = word != null || _selectedWordIndices.Count > 0;
        _wordMenu.Text = _selectedWordIndices.Count switch
        {
            0 => "Word color / size",
            1 => $"Word — {TextTreatmentRenderer.GetHeadlineWordLayout(Headline, Style, Options, CanvasWidth, CanvasHeight).FirstOrDefault(x => _selectedWordIndices.Contains(x.Index))?.Text ?? "selected"}",
            _ => $"Words — {_selectedWordIndices.Count} selected"
        };
        Invalidate();
    }

    /// <summary>
    /// Compares the word's effective color with the palette accent by ARGB. A match becomes
    /// "primary" and anything else becomes "accent", so a custom color equal to the accent also
    /// flips to primary.
    /// </summary>
    private void ToggleWordAccent(int wordIndex)
    {
        var layouts = TextTreatmentRenderer.GetHeadlineWordLayout(Headline, Style, Options, CanvasWidth, CanvasHeight);
        var word = layouts.FirstOrDefault(x => x.Index == wordIndex);
        if (word == null) return;
        var pal = TextTreatmentRenderer.ResolvePalette(Options);
        var current = EffectiveWordColor(word, layouts, pal);
        var role = current.ToArgb() == pal.AccentText.ToArgb() ? "primary" : "accent";
        SetWordColorRole([wordIndex], role);
    }

    /// <summary>
    /// Resolves a word's color. An override of "primary" or "main", "accent" or a parseable color
    /// wins. An unparseable override falls through to TextColorMode.
    /// </summary>
    private Color EffectiveWordColor(TextTreatmentRenderer.HeadlineWordLayout word, IReadOnlyList<TextTreatmentRenderer.HeadlineWordLayout> layouts, TextTreatmentPalette palette)
    {
        if (Options.WordColorOverrides?.TryGetValue(word.Index, out var overrideColor) == true)
        {
            if (overrideColor.Equals("primary", StringComparison.OrdinalIgnoreCase)
                || overrideColor.Equals("main", StringComparison.OrdinalIgnoreCase))
                return palette.PrimaryText;
            if (overrideColor.Equals("accent", StringComparison.OrdinalIgnoreCase))
                return palette.AccentText;
            if (TextTreatmentRenderer.TryParseColor(overrideColor, out var shapedOverride))
                return shapedOverride;
        }
        var maxLine = layouts.Count == 0 ? 0 : layouts.Max(x => x.LineIndex);
        return Options.TextColorMode switch
        {
            "all-primary" => palette.PrimaryText,
            "all-accent" => palette.AccentText,
            "alternate" => (word.LineIndex % 2 == 0 ? palette.PrimaryText : palette.AccentText),
            _ => (word.LineIndex == maxLine && maxLine > 0 ? palette.AccentText : palette.PrimaryText)
        };
    }

    /// <summary>
    /// Returns a sorted snapshot, so later changes to the selection set do not affect an
    /// enumeration already handed out.
    /// </summary>
    private IReadOnlyCollection<int> SelectedWordIndices() => _selectedWordIndices.OrderBy(x => x).ToArray();

    private void SetSelectedWordColor(bool accent)
    {
        if (_selectedWordIndices.Count == 0) return;
        SetWordColorRole(SelectedWordIndices(), accent ? "accent" : "primary");
    }

    /// <summary>
    /// Seeds the dialog with the effective color of the first selected word in layout order.
    /// ApplyRequested can write colors while the dialog is open, and OK writes the final
    /// SelectedColor.
    /// </summary>
    private void ChooseSelectedWordColor()
    {
        if (_selectedWordIndices.Count == 0) return;
        var layouts = TextTreatmentRenderer.GetHeadlineWordLayout(Headline, Style, Options, CanvasWidth, CanvasHeight);
        var word = layouts.FirstOrDefault(x => _selectedWordIndices.Contains(x.Index));
        if (word == null) return;
        var pal = TextTreatmentRenderer.ResolvePalette(Options);
        using var form = new WordColorEditorForm(EffectiveWordColor(word, layouts, pal), _selectedWordIndices.Count);
        form.ApplyRequested += color => SetWordColor(SelectedWordIndices(), color);
        if (form.ShowDialog(this) == DialogResult.OK) SetWordColor(SelectedWordIndices(), form.SelectedColor);
    }

    private void ResetSelectedWordColor()
    {
        if (_selectedWordIndices.Count == 0 || Options.WordColorOverrides == null) return;
        // The dictionary is copied so the previous Options value, such as a drag snapshot, is not
        // changed. An empty result is stored as null.
        var copy = new Dictionary<int, string>(Options.WordColorOverrides);
        foreach (var idx in _selectedWordIndices) copy.Remove(idx);
        Options = Options with { WordColorOverrides = copy.Count == 0 ? null : copy };
        NotifyChanged();
    }

    private void ResetSelectedWordSize()
    {
        if (_selectedWordIndices.Count == 0 || Options.WordSizeOverrides == null) return;
        var copy = new Dictionary<int, int>(Options.WordSizeOverrides);
        foreach (var idx in _selectedWordIndices) copy.Remove(idx);
        Options = Options with { WordSizeOverrides = copy.Count == 0 ? null : copy };
        NotifyChanged();
    }

    private void SetWordColorRole(IEnumerable<int> wordIndices, string role)
    {
        var copy = Options.WordColorOverrides == null
            ? new Dictionary<int, string>()
            : new Dictionary<int, string>(Options.WordColorOverrides);
        // Any role other than "accent" is stored as "primary", so these are the only two role
        // strings this method writes.
        foreach (var idx in wordIndices) copy[idx] = role == "accent" ? "accent" : "primary";
        Options = Options with { WordColorOverrides = copy };
        NotifyChanged();
    }

    private void SetWordColor(IEnumerable<int> wordIndices, Color color)
    {
        var copy = Options.WordColorOverrides == null
            ? new Dictionary<int, string>()
            : new Dictionary<int, string>(Options.WordColorOverrides);
        // Custom colors are stored as hex strings in the same dictionary as the role names.
        // EffectiveWordColor later reads them back through TryParseColor.
        var hex = TextTreatmentRenderer.ColorToHex(color);
        foreach (var idx in wordIndices) copy[idx] = hex;
        Options = Options with { WordColorOverrides = copy };
        NotifyChanged();
    }

    /// <summary>
    /// Works only over the text zone. With words selected, each notch changes those words' size by
    /// 5 percent. Otherwise it changes the overall text size by 3 percent.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!TryDisplayToCanvas(e.Location, out var canvasPoint)) return;
        if (HitTarget(canvasPoint) != DragTarget.Text) return;
        var sign = Math.Sign(e.Delta);
        if (sign == 0) return;
        if (_selectedWordIndices.Count > 0)
        {
            var sizes = Options.WordSizeOverrides == null
                ? new Dictionary<int, int>()
                : new Dictionary<int, int>(Options.WordSizeOverrides);
            foreach (var idx in _selectedWordIndices)
            {
                var current = sizes.TryGetValue(idx, out var stored) ? stored : 100;
                var next = Math.Clamp(current + sign * 5, 50, 200);
                // 100 is the implied default, so it is removed. For example, 100 goes to 105 on
                // one notch up, and 105 goes back to 100 on one notch down and the entry is
                // deleted.
                if (next == 100) sizes.Remove(idx);
                else sizes[idx] = next;
            }
            Options = Options with { WordSizeOverrides = sizes.Count == 0 ? null : sizes };
        }
        else
        {
            // The overall text size is clamped to 25–140. For example, 139 plus 3 stays at 140.
            Options = Options with { TextSizePercent = Math.Clamp(Options.TextSizePercent + sign * 3, 25, 140) };
        }
        NotifyChanged();
    }

    private void NotifyChanged()
    {
        DesignChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Every design change goes through here. The flag makes the next OnPaint re-render, and the
    /// parameter chooses a direct Invalidate or the guarded one.
    /// </summary>
    private void MarkDirty(bool invalidate = true)
    {
        _renderDirty = true;
        if (invalidate) Invalidate();
        else BeginInvokeInvalidate();
    }

    private void BeginInvokeInvalidate()
    {
        if (!IsHandleCreated || IsDisposed) return;
        Invalidate();
    }

    /// <summary>
    /// Returns the cached image while its path matches case-insensitively. Otherwise it disposes
    /// the cache and reloads. It returns null when the file is missing, and the control keeps
    /// ownership of the image.
    /// </summary>
    private Image? GetSourceCache()
    {
        if (_sourceCache is not null && _sourceCachePath.Equals(SourceImage, StringComparison.OrdinalIgnoreCase)) return _sourceCache;
        DisposeSourceCache();
        if (!File.Exists(SourceImage)) return null;
        _sourceCache = ThumbnailComposerService.LoadSourceBitmap(SourceImage);
        _sourceCachePath = SourceImage;
        return _sourceCache;
    }

    private void DisposeSourceCache()
    {
        _sourceCache?.Dispose();
        _sourceCache = null;
        _sourceCachePath = "";
    }

    /// <summary>
    /// Checks in priority order: the text zone, then the panel, then the image. With no source file
    /// it returns None, and with an empty headline every point is Image.
    /// </summary>
    private DragTarget HitTarget(Point canvasPoint)
    {
        if (!File.Exists(SourceImage)) return DragTarget.None;
        if (!string.IsNullOrWhiteSpace(Headline))
        {
            var zones = TextTreatmentRenderer.GetLayoutRectangles(Options, Style, CanvasWidth, CanvasHeight);
            if (zones.Text.Contains(canvasPoint)) return DragTarget.Text;
            if (zones.Panel.Contains(canvasPoint)) return DragTarget.Panel;
        }

        return DragTarget.Image;
    }

    /// <summary>
    /// Splits the canvas into thirds at 0.34 and 0.66. For example, (100, 600) gives x ≈ 0.08 and y
    /// ≈ 0.83, which is "bottom-left".
    /// </summary>
    private static string PlacementForPoint(Point point)
    {
        var x = point.X / 1280.0;
        var y = point.Y / 720.0;
        if (x < 0.34) return y < 0.34 ? "top-left" : y > 0.66 ? "bottom-left" : "full-left";
        if (x > 0.66) return y < 0.34 ? "top-right" : y > 0.66 ? "bottom-right" : "full-right";
        return y < 0.34 ? "top" : y > 0.66 ? "bottom" : "center";
    }

    /// <summary>
    /// Scales uniformly to fit inside 14 px of padding and centers the result. For example, a
    /// 1000×600 client has 972×572 available, so the scale is min(0.759, 0.794), the frame is
    /// 972×547 and it sits at (14, 26).
    /// </summary>
    private Rectangle GetDisplayCanvas()
    {
        const int padding = 14;
        var availableWidth = Math.Max(1, ClientSize.Width - padding * 2);
        var availableHeight = Math.Max(1, ClientSize.Height - padding * 2);
        var scale = Math.Min(availableWidth / (double)CanvasWidth, availableHeight / (double)CanvasHeight);
        var width = Math.Max(1, (int)Math.Round(CanvasWidth * scale));
        var height = Math.Max(1, (int)Math.Round(CanvasHeight * scale));
        return new Rectangle((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
    }

    /// <summary>
    /// Inverts GetDisplayCanvas and clamps to 0..1279 and 0..719. With the frame above, (500, 300)
    /// maps to (486·1280/972, 274·720/547), which is (640, 361).
    /// </summary>
    private bool TryDisplayToCanvas(Point display, out Point canvasPoint)
    {
        var rect = GetDisplayCanvas();
        if (!rect.Contains(display)) { canvasPoint = Point.Empty; return false; }
        canvasPoint = new Point(
            Math.Clamp((int)Math.Round((display.X - rect.Left) * (double)CanvasWidth / rect.Width), 0, CanvasWidth - 1),
            Math.Clamp((int)Math.Round((display.Y - rect.Top) * (double)CanvasHeight / rect.Height), 0, CanvasHeight - 1));
        return true;
    }

    /// <summary>
    /// Integer canvas rectangles are mapped to display coordinates. The width and height are kept
    /// at least 1 so that even tiny zones still draw.
    /// </summary>
    private static Rectangle CanvasToDisplay(Rectangle source, Rectangle displayCanvas)
    {
        return new Rectangle(
            displayCanvas.Left + (int)Math.Round(source.X * displayCanvas.Width / (double)CanvasWidth),
            displayCanvas.Top + (int)Math.Round(source.Y * displayCanvas.Height / (double)CanvasHeight),
            Math.Max(1, (int)Math.Round(source.Width * displayCanvas.Width / (double)CanvasWidth)),
            Math.Max(1, (int)Math.Round(source.Height * displayCanvas.Height / (double)CanvasHeight)));
    }

    /// <summary>
    /// The float overload scales every edge first and rounds the whole rectangle once at the end.
    /// </summary>
    private static Rectangle CanvasToDisplay(RectangleF source, Rectangle displayCanvas)
    {
        return Rectangle.Round(new RectangleF(
            displayCanvas.Left + source.X * displayCanvas.Width / CanvasWidth,
            displayCanvas.Top + source.Y * displayCanvas.Height / CanvasHeight,
            Math.Max(1, source.Width * displayCanvas.Width / CanvasWidth),
            Math.Max(1, source.Height * displayCanvas.Height / CanvasHeight)));
    }

    /// <summary>
    /// Inactive zones get a faint 1 px dotted outline. An active zone gets a solid 2 px white
    /// outline and a label badge, whose top is kept at 0 or below the zone's top edge.
    /// </summary>
    private static void DrawTargetOutline(Graphics g, Rectangle rect, bool active, string label)
    {
        using var pen = new Pen(active ? Color.White : Color.FromArgb(115, 255, 255, 255), active ? 2f : 1f)
        {
            DashStyle = active ? DashStyle.Solid : DashStyle.Dot
        };
        g.DrawRectangle(pen, rect);
        if (!active) return;
        using var font = new Font("Segoe UI", 8, FontStyle.Bold);
        var textSize = g.MeasureString(label, font);
        var badge = new RectangleF(rect.Left + 3, Math.Max(0, rect.Top + 3), textSize.Width + 8, textSize.Height + 3);
        using var badgeBrush = new SolidBrush(Color.FromArgb(190, 0, 0, 0));
        using var textBrush = new SolidBrush(Color.White);
        g.FillRectangle(badgeBrush, badge);
        g.DrawString(label, font, textBrush, badge.Left + 4, badge.Top + 1);
    }
}
