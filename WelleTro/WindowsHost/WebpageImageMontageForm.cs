/*
 * A dialog that asks WebpageImageMontageService to scan a page and shows the images it returns as
 * ticked thumbnails. It then passes the ticked image URLs and the typed fields back to the service
 * to build the montage, exposes that as Result and closes with OK. _cts is set only while a scan
 * or build runs. That one field tells Cancel whether to stop the task or close the form, keeps
 * Build disabled meanwhile, and is cancelled when the form closes. Build becomes available only
 * after a scan has produced at least one ticked image.
 */
namespace WelleTro;

/// <summary>
/// Scans a webpage for its images, lets the user tick the ones to use, and builds a silent 1080p
/// montage video from them as a project source. When it replaces a source, the source keeps its ID.
/// </summary>
public sealed class WebpageImageMontageForm : ProfessionalForm
{
    private readonly Workspace _workspace;
    private readonly WebpageImageMontageService _service;
    private readonly TextBox _url = new() { Dock = DockStyle.Fill };
    private readonly TextBox _id = new() { Dock = DockStyle.Fill };
    private readonly TextBox _title = new() { Dock = DockStyle.Fill };
    private readonly TextBox _credit = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The time each image is shown in the montage, from 0.5 to 30 seconds in half-second steps.
    /// </summary>
    private readonly NumericUpDown _seconds = new() { Minimum = 0.5m, Maximum = 30, DecimalPlaces = 1, Increment = 0.5m, Value = 4, Width = 90 };
    /// <summary>
    /// Checkboxes mark the images to use. Thumbnails are stored in the image list under each
    /// image's URL as the key.
    /// </summary>
    private readonly ListView _images = new() { Dock = DockStyle.Fill, CheckBoxes = true, View = View.LargeIcon, LargeImageList = new ImageList { ImageSize = new Size(160, 120), ColorDepth = ColorDepth.Depth32Bit } };
    private readonly Label _status = new() { AutoSize = true };
    private readonly Button _scan = new() { Text = "Scan Page", AutoSize = true };
    private readonly Button _build = new() { Text = "Build Montage", AutoSize = true, Enabled = false };
    /// <summary>
    /// Keeps every thumbnail bitmap, including those from earlier scans, so they can all be
    /// disposed when the form closes.
    /// </summary>
    private readonly List<Bitmap> _thumbnails = new();
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Null unless BuildAsync completed; the form closes with OK only after this is set.
    /// </summary>
    public WebpageMontageResult? Result { get; private set; }

    public WebpageImageMontageForm(Workspace workspace, ToolLocator tools, Action<string> log, string? pageUrl, string? sourceId, string? title, string? credit, bool replaceSelected)
    {
        _workspace = workspace;
        _service = new WebpageImageMontageService(tools, log);
        Text = replaceSelected ? $"Replace '{sourceId}' with a Webpage Image Montage" : "Webpage Images / Art Montage"; AppInfo.ApplyAppIcon(this);
        Width = 980; Height = 720; MinimumSize = new Size(760, 540); StartPosition = FormStartPosition.CenterParent;
        _url.Text = pageUrl ?? "";
        _id.Text = sourceId ?? "";
        // When an existing source is replaced, its ID cannot be edited, so the rebuilt montage
        // keeps it.
        _id.ReadOnly = replaceSelected;
        _title.Text = title ?? "";
        _credit.Text = credit ?? "";

        var fields = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, AutoSize = true, Padding = new Padding(12, 12, 12, 0) };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The optional third column holds a control beside the input, such as the Scan button next
        // to the URL.
        void Row(string label, Control control, Control? extra = null)
        {
            var row = fields.RowCount++;
            fields.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, row);
            fields.Controls.Add(control, 1, row);
            if (extra is not null) fields.Controls.Add(extra, 2, row);
        }
        Row("Webpage URL:", _url, _scan);
        Row("Source ID:", _id);
        Row("Title:", _title);
        Row("Credit:", _credit);
        Row("Seconds per image:", _seconds);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var cancel = new Button { Text = "Cancel", AutoSize = true };
        var all = new Button { Text = "Select All", AutoSize = true };
        var none = new Button { Text = "Select None", AutoSize = true };
        // The flow runs right to left, so Cancel sits at the right edge and the status text at the
        // left end.
        bottom.Controls.AddRange([cancel, _build, none, all, _status]);
        Controls.Add(_images); Controls.Add(fields); Controls.Add(bottom);
        UiDesignSystem.SetRole(_build, UiActionRole.Primary);
        // Enter starts a scan rather than a build.
        AcceptButton = _scan;

        _scan.Click += async (_, _) => await ScanAsync();
        _build.Click += async (_, _) => await BuildAsync();
        all.Click += (_, _) => { foreach (ListViewItem item in _images.Items) item.Checked = true; };
        none.Click += (_, _) => { foreach (ListViewItem item in _images.Items) item.Checked = false; };
        // Build stays disabled while a task runs (_cts set) or when nothing is ticked.
        _images.ItemChecked += (_, _) => _build.Enabled = _cts is null && _images.CheckedItems.Count > 0;
        // During a scan or build, Cancel stops that task and leaves the form open; otherwise it
        // closes the dialog.
        cancel.Click += (_, _) => { if (_cts is not null) _cts.Cancel(); else DialogResult = DialogResult.Cancel; };
        // Closing cancels any running task; its finally block then clears _cts.
        FormClosing += (_, _) => _cts?.Cancel();
        FormClosed += (_, _) => { _images.LargeImageList?.Dispose(); _thumbnails.ForEach(x => x.Dispose()); };
        // A URL passed in by the caller is scanned as soon as the form appears.
        Shown += async (_, _) => { if (_url.Text.Length > 0) await ScanAsync(); };
    }

    private async Task ScanAsync()
    {
        // Only absolute http or https addresses are scanned; anything else just sets a status
        // message.
        if (!Uri.TryCreate(_url.Text.Trim(), UriKind.Absolute, out var page) || page.Scheme is not ("http" or "https")) { _status.Text = "Enter an http(s) webpage address."; return; }
        _cts = new CancellationTokenSource();
        // Both buttons stay disabled until the finally block, so a second scan or build cannot
        // start alongside this one.
        _scan.Enabled = _build.Enabled = false;
        _status.Text = "Scanning the page…";
        try
        {
            var candidates = await _service.ScanAsync(page.AbsoluteUri, _cts.Token);
            // The list and the image list are cleared only after the scan succeeds, so a failed or
            // cancelled scan keeps the previous results.
            _images.Items.Clear();
            _images.LargeImageList!.Images.Clear();
            foreach (var candidate in candidates)
            {
                _images.LargeImageList.Images.Add(candidate.Url, candidate.Thumbnail);
                // The URL is kept in Tag for BuildAsync. Trim removes the trailing space when
                // there is no alt text, and every image starts ticked.
                _images.Items.Add(new ListViewItem($"{candidate.Width}×{candidate.Height} {candidate.AltText}".Trim(), candidate.Url) { Tag = candidate.Url, Checked = true, ToolTipText = candidate.Url });
                _thumbnails.Add(candidate.Thumbnail);
            }
            // Defaults come from the page host only for fields that are still empty, so prefilled
            // or typed values are kept.
            if (_id.Text.Length == 0) _id.Text = "montage_" + FcHash.SafeFileName(page.Host.Replace('.', '_'));
            if (_title.Text.Length == 0) _title.Text = "Images from " + page.Host;
            if (_credit.Text.Length == 0) _credit.Text = page.Host;
            _status.Text = candidates.Count == 0 ? "No usable images were found on this page." : $"{candidates.Count} image(s) found — untick those you do not want.";
        }
        catch (OperationCanceledException) { _status.Text = "Scan cancelled."; }
        catch (Exception ex) { _status.Text = "Scan failed: " + ex.Message; }
        finally
        {
            _cts = null;
            _scan.Enabled = true;
            // Build is re-enabled only if ticked images remain, which also covers a failed scan
            // that kept the previous list.
            _build.Enabled = _images.CheckedItems.Count > 0;
        }
    }

    private async Task BuildAsync()
    {
        var id = _id.Text.Trim();
        if (id.Length == 0) { _status.Text = "Enter a source ID."; return; }
        // Builds the URL list from the Tag set at scan time, in the list's current order.
        var urls = _images.CheckedItems.Cast<ListViewItem>().Select(x => (string)x.Tag!).ToList();
        _cts = new CancellationTokenSource();
        _scan.Enabled = _build.Enabled = false;
        _status.Text = $"Building a montage of {urls.Count} image(s)…";
        try
        {
            // The montage path uses the raw URL text as typed, whereas the scan used the parsed
            // absolute URI.
            Result = await _service.BuildMontageAsync(_workspace, id, _title.Text.Trim(), _url.Text.Trim(), _credit.Text.Trim(), urls, (double)_seconds.Value, _cts.Token);
            // Setting DialogResult closes the dialog once Result holds the built montage.
            DialogResult = DialogResult.OK;
        }
        catch (OperationCanceledException) { _status.Text = "Build cancelled."; }
        catch (Exception ex) { _status.Text = "Build failed: " + ex.Message; }
        finally
        {
            _cts = null;
            // The controls are reset only while the form still exists, so nothing touches them
            // after it has been disposed.
            if (!IsDisposed) { _scan.Enabled = true; _build.Enabled = _images.CheckedItems.Count > 0; }
        }
    }
}
