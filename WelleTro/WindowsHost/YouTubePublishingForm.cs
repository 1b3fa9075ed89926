/*
 * Edits a project's publishing pack in three grids and a few fields, and saves or renders it
 * through YouTubePublishingService. It also drives a ThumbnailDesignCanvas that draws a headline
 * over an image. LoadPack fills the controls from any saved package when the form starts. ReadPack
 * rebuilds a package from the controls for each Save and Render, sending it through JSON and
 * ParsePackageJson. The composer's state lives in the canvas: image, headline, style, the Options
 * record, and image offsets, fit and zoom. The toolbar and the dialogs write to it, and
 * SaveThumbnail and SaveReframedImage read it back to write PNG files through
 * ThumbnailComposerService.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// The project's YouTube publishing pack (title, description and thumbnail variants, the source
/// credits and notes, saved beside the project) and the Thumbnail Composer, which puts a headline
/// in the shared text treatment over an image and saves the thumbnail. In composer-only mode just
/// the composer is shown.
/// </summary>
public sealed class YouTubePublishingForm : ProfessionalForm
{
    private readonly Workspace _workspace;
    private readonly YouTubePublishingService _publishing;
    private readonly Action<string> _log;
    /// <summary>
    /// Each grid has a blank new row for typing entries; ReadPack skips that row.
    /// </summary>
    private readonly DataGridView _titles = Grid(("label", "Label", 50), ("text", "Title", 400));
    private readonly DataGridView _descriptions = Grid(("label", "Label", 50), ("text", "Description", 400));
    /// <summary>
    /// The time column holds one or more frame times in seconds, separated by spaces or commas.
    /// </summary>
    private readonly DataGridView _thumbnails = Grid(("label", "Label", 50), ("time", "Frame time (s)", 90), ("headline", "Headline", 260), ("sub", "Subheadline", 160), ("layout", "Layout", 90));
    private readonly CheckBox _appendSources = new() { AutoSize = true, Text = "Append the source credits to descriptions", Checked = true };
    private readonly TextBox _notes = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox _thumbnailVideo = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The canvas holds the composer's working state that the save methods read.
    /// </summary>
    private readonly ThumbnailDesignCanvas _canvas = new();
    private readonly TextBox _headline = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _style = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly Label _status = new() { AutoSize = true };

    public YouTubePublishingForm(Workspace workspace, ToolLocator tools, Action<string> log, bool thumbnailComposerOnly = false, string? initialImage = null)
    {
        _workspace = workspace;
        _log = log;
        _publishing = new YouTubePublishingService(workspace, tools, log);
        // Composer-only mode titles the window plainly; the full studio names the project file
        // without its extension.
        Text = thumbnailComposerOnly ? "Thumbnail Composer" : "YouTube Publishing Studio — " + Path.GetFileNameWithoutExtension(workspace.ProjectFile); AppInfo.ApplyAppIcon(this);
        Width = 1180; Height = 800; MinimumSize = new Size(900, 620); StartPosition = FormStartPosition.CenterScreen;

        // The composer is built in both modes; only the full studio wraps it in a tab next to the
        // pack.
        var composer = BuildComposer();
        var status = new Panel { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(8, 6, 8, 0) };
        status.Controls.Add(_status);
        if (thumbnailComposerOnly)
            Controls.Add(composer);
        else
        {
            var tabs = new TabControl { Dock = DockStyle.Fill };
            var pack = new TabPage("Publishing Pack");
            pack.Controls.Add(BuildPack());
            var compose = new TabPage("Thumbnail Composer");
            compose.Controls.Add(composer);
            tabs.TabPages.Add(pack); tabs.TabPages.Add(compose);
            Controls.Add(tabs);
            // The pack is loaded only in the full studio; composer-only mode leaves its grids
            // unused.
            LoadPack();
        }
        // The status panel is added after the fill control, so it is docked first along the
        // bottom.
        Controls.Add(status);

        var defaults = TextTreatmentDefaultsSettings.Load();
        _style.Items.AddRange(TextTreatmentRenderer.Styles.Cast<object>().ToArray());
        // The saved default style is normalized and matched by key. When none matches, the first
        // style is used.
        _style.SelectedItem = TextTreatmentRenderer.Styles.FirstOrDefault(x => x.Key == TextTreatmentRenderer.NormalizeStyle(defaults.OverlayStyle)) ?? TextTreatmentRenderer.Styles[0];
        _canvas.Style = ((TextTreatmentStyle)_style.SelectedItem!).Key;
        // The canvas starts from the saved text-treatment defaults, so a composed thumbnail
        // matches the shared text treatment until it is changed here.
        _canvas.Options = new TextTreatmentOptions(defaults.Placement, defaults.PanelWidthPercent, defaults.PanelHeightPercent, defaults.TextOverhangPercent, defaults.Palette,
            defaults.TextColorMode, defaults.FontFamily, defaults.TextSizePercent, defaults.PanelPrimaryColor, defaults.PanelSecondaryColor, defaults.DarkPrimaryColor,
            defaults.DarkSecondaryColor, defaults.PrimaryTextColor, defaults.AccentTextColor, defaults.EdgeColor, defaults.TextOffsetXPercent, defaults.TextOffsetYPercent, defaults.PanelAngleDegrees);
        // This runs after BuildComposer has wired TextChanged, so the placeholder also reaches the
        // canvas headline.
        _headline.Text = "YOUR HEADLINE";
        // An initial image, such as the file given by Explorer, is used only if it exists, and it
        // is stored as a full path.
        if (!string.IsNullOrWhiteSpace(initialImage) && File.Exists(initialImage)) _canvas.SourceImage = Path.GetFullPath(initialImage);
        _status.Text = _canvas.SourceImage.Length == 0 ? "Open an image to compose a thumbnail." : "Drag the text, the panel or the image; right-click for more.";
    }

    /// <summary>
    /// Weights are FillWeight proportions: a 50/400 split gives the label column about 11% of the
    /// width.
    /// </summary>
    private static DataGridView Grid(params (string Name, string Header, int Weight)[] columns)
    {
        var grid = new DataGridView { Dock = DockStyle.Fill, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AllowUserToAddRows = true };
        // Columns are added by name, so ReadPack and LoadPack refer to cells as "label", "text",
        // "time" and so on.
        foreach (var (name, header, weight) in columns) grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, FillWeight = weight });
        return grid;
    }

    private Control BuildPack()
    {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10) };
        // Each section adds two rows: an auto-sized heading and the control, whose row takes the
        // given percentage of the remaining height.
        void Section(string title, Control control, float percent)
        {
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.Controls.Add(UiDesignSystem.SectionHeading(title), 0, root.RowCount++);
            root.RowStyles.Add(new RowStyle(SizeType.Percent, percent)); root.Controls.Add(control, 0, root.RowCount++);
        }
        Section("Titles", _titles, 18);
        Section("Descriptions", _descriptions, 30);
        Section("Thumbnail candidates (frames of the video below)", _thumbnails, 20);
        var video = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true };
        video.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); video.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); video.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var chooseVideo = new Button { Text = "Choose…", AutoSize = true };
        video.Controls.Add(new Label { Text = "Thumbnail video (blank = latest render):", AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, 0);
        video.Controls.Add(_thumbnailVideo, 1, 0); video.Controls.Add(chooseVideo, 2, 0);
        // The video picker row is auto-sized, so it keeps its natural height between the thumbnail
        // grid and the notes.
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.Controls.Add(video, 0, root.RowCount++);
        Section("Notes", _notes, 12);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        var save = new Button { Text = "Save Pack", AutoSize = true };
        var render = new Button { Text = "Render Thumbnail Candidates", AutoSize = true };
        var credits = new Button { Text = "Copy Source Credits", AutoSize = true };
        var output = new Button { Text = "Open Output Folder", AutoSize = true };
        buttons.Controls.AddRange([save, render, credits, output, _appendSources]);
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.Controls.Add(buttons, 0, root.RowCount++);
        UiDesignSystem.SetRole(save, UiActionRole.Primary);
        chooseVideo.Click += (_, _) =>
        {
            // The picker opens in the project's Output folder. The chosen path goes into the text
            // box, where a blank value means the latest render.
            using var dialog = new OpenFileDialog { Filter = "MP4 video (*.mp4)|*.mp4|All files (*.*)|*.*", InitialDirectory = _workspace.OutputDir };
            if (dialog.ShowDialog(this) == DialogResult.OK) _thumbnailVideo.Text = dialog.FileName;
        };
        // ReadPack can throw on a bad frame time; Try shows that message instead of saving.
        save.Click += (_, _) => Try(() => _status.Text = "Saved " + _publishing.Save(ReadPack()));
        render.Click += async (_, _) =>
        {
            render.Enabled = false;
            try
            {
                // ReadPack runs inside this try, so a bad time cell ends up in the status text
                // here as well.
                var outputs = await _publishing.RenderThumbnailsAsync(ReadPack(), CancellationToken.None);
                _status.Text = $"Rendered {outputs.Count} thumbnail candidate(s) into Output.";
            }
            catch (Exception ex) { _status.Text = "Could not render thumbnails: " + ex.Message; }
            finally { render.Enabled = true; }
        };
        credits.Click += (_, _) => Try(() =>
        {
            var block = _publishing.GetContext().SourceBlock;
            // An empty credit block leaves the clipboard untouched.
            if (block.Length == 0) { _status.Text = "The project has no source URLs to credit."; return; }
            Clipboard.SetText(block);
            _status.Text = "Source credits copied to the clipboard.";
        });
        output.Click += (_, _) => Try(() =>
        {
            Directory.CreateDirectory(_workspace.OutputDir);
            // The folder is created first so the shell always has a folder to open.
            Process.Start(new ProcessStartInfo(_workspace.OutputDir) { UseShellExecute = true });
        });
        return root;
    }

    private void LoadPack()
    {
        try
        {
            // Any failure while reading or parsing leaves the grids as they are and reports the
            // problem in the status text.
            var context = _publishing.GetContext();
            if (context.ExistingPublishPackage is null)
            {
                // With no saved pack, the form starts with one title "A" set to the project name
                // and the project's notes.
                _titles.Rows.Add("A", context.ProjectName);
                _notes.Text = context.Notes ?? "";
                return;
            }
            var package = YouTubePublishingService.ParsePackageJson(File.ReadAllText(context.ExistingPublishPackage));
            foreach (var title in package.Titles) _titles.Rows.Add(title.Label, title.Text);
            foreach (var description in package.Descriptions) _descriptions.Rows.Add(description.Label, description.Text);
            // Several frame times are shown separated by spaces; otherwise the single timestamp is
            // shown. Invariant culture matches the parsing in ReadPack, so "12.5" round-trips in
            // every locale.
            foreach (var thumbnail in package.Thumbnails)
                _thumbnails.Rows.Add(thumbnail.Label, string.Join(" ", (thumbnail.FrameTimestampsSeconds.Count > 0 ? thumbnail.FrameTimestampsSeconds : [thumbnail.TimestampSeconds]).Select(x => x.ToString("0.###", CultureInfo.InvariantCulture))),
                    thumbnail.Headline, thumbnail.Subheadline ?? "", thumbnail.Layout);
            _appendSources.Checked = package.AppendSources;
            _thumbnailVideo.Text = package.ThumbnailVideo ?? "";
            _notes.Text = package.Notes ?? "";
        }
        catch (Exception ex)
        {
            _status.Text = "The saved publishing pack could not be read: " + ex.Message;
        }
    }

    /// <summary>The pack as edited, checked by the same rules that read a saved pack.</summary>
    private YouTubePublishPackage ReadPack()
    {
        // IsNewRow excludes the grid's blank new row, so it never becomes an empty variant.
        static IEnumerable<DataGridViewRow> Rows(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Where(x => !x.IsNewRow);
        // An empty cell becomes "", never null.
        static string Cell(DataGridViewRow row, string name) => (Convert.ToString(row.Cells[name].Value) ?? "").Trim();
        var package = new YouTubePublishPackage
        {
            FormatVersion = WeltetecFormat.PublishingFormatVersion,
            ProjectName = _publishing.GetContext().ProjectName,
            AppendSources = _appendSources.Checked,
            Titles = Rows(_titles).Select(r => new YouTubeTitleVariant { Label = Cell(r, "label"), Text = Cell(r, "text") }).ToList(),
            Descriptions = Rows(_descriptions).Select(r => new YouTubeDescriptionVariant { Label = Cell(r, "label"), Text = Cell(r, "text") }).ToList(),
            Thumbnails = Rows(_thumbnails).Select(r =>
            {
                // Example: "12.5, 30" gives TimestampSeconds 12.5 and frames [12.5, 30]. "12.5"
                // gives 12.5 with no frame list, and an empty cell gives 0. A token such as "abc"
                // throws with the thumbnail's label in the message.
                var times = Cell(r, "time").Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : throw new InvalidOperationException($"Thumbnail {Cell(r, "label")}: '{x}' is not a time in seconds."))
                    .ToList();
                // A blank subheadline becomes null and a blank layout becomes "text-left".
                return new YouTubeThumbnailVariant
                {
                    Label = Cell(r, "label"), TimestampSeconds = times.FirstOrDefault(), FrameTimestampsSeconds = times.Count > 1 ? times : [],
                    Headline = Cell(r, "headline"), Subheadline = Cell(r, "sub") is { Length: > 0 } sub ? sub : null, Layout = Cell(r, "layout") is { Length: > 0 } layout ? layout : "text-left"
                };
            }).ToList(),
            ThumbnailVideo = _thumbnailVideo.Text.Trim() is { Length: > 0 } video ? video : null,
            Notes = _notes.Text.Trim() is { Length: > 0 } notes ? notes : null
        };
        // Any exception from this check reaches the caller: the Save and Render handlers show it
        // in the status text.
        return YouTubePublishingService.ParsePackageJson(JsonSerializer.Serialize(package, FcJson.Options));
    }

    private Control BuildComposer()
    {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(10) };
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Column 2, holding the headline box, is the only percentage column, so it takes whatever
        // width the buttons leave.
        var bar = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 9 };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < 6; i++) bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var open = new Button { Text = "Open Image…", AutoSize = true };
        var typography = new Button { Text = "Typography…", AutoSize = true };
        var colors = new Button { Text = "Colours…", AutoSize = true };
        var reset = new Button { Text = "Reset Positions", AutoSize = true };
        var save = new Button { Text = "Save Thumbnail…", AutoSize = true };
        bar.Controls.Add(open, 0, 0);
        bar.Controls.Add(new Label { Text = "Headline:", AutoSize = true, Padding = new Padding(8, 6, 4, 0) }, 1, 0);
        bar.Controls.Add(_headline, 2, 0);
        bar.Controls.Add(_style, 3, 0);
        bar.Controls.Add(typography, 4, 0); bar.Controls.Add(colors, 5, 0); bar.Controls.Add(reset, 6, 0); bar.Controls.Add(save, 7, 0);
        root.Controls.Add(bar, 0, 0);
        root.Controls.Add(_canvas, 0, 1);
        UiDesignSystem.SetRole(save, UiActionRole.Primary);

        open.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The status text is reset to the drag hint, replacing "Open an image" or an earlier
            // error message.
            _canvas.SourceImage = dialog.FileName;
            _status.Text = "Drag the text, the panel or the image; right-click for more.";
        };
        _headline.TextChanged += (_, _) => _canvas.Headline = _headline.Text;
        // Only the style key is passed to the canvas; the options record stays as it is.
        _style.SelectedIndexChanged += (_, _) => { if (_style.SelectedItem is TextTreatmentStyle style) _canvas.Style = style.Key; };
        typography.Click += (_, _) => OpenTypography();
        colors.Click += (_, _) => OpenColors();
        _canvas.RequestTypography += (_, _) => OpenTypography();
        _canvas.RequestColors += (_, _) => OpenColors();
        _canvas.RequestSaveReframedImage += (_, _) => SaveReframedImage();
        // A render error raised by the canvas is shown in the status text; a design change without
        // an error leaves the status as it is.
        _canvas.DesignChanged += (_, _) => { if (_canvas.LastRenderError.Length > 0) _status.Text = _canvas.LastRenderError; };
        // Resetting moves the image and the text back to their default positions but keeps the
        // style, colours and typography.
        reset.Click += (_, _) => { _canvas.ResetImagePosition(); _canvas.ResetTextPosition(); };
        save.Click += (_, _) => SaveThumbnail();
        return root;
    }

    private void OpenTypography()
    {
        using var dialog = new TextTreatmentTypographyForm(_canvas.Options.FontFamily, _canvas.Options.TextSizePercent, _canvas.Headline, _canvas.Style, _canvas.Options);
        // Apply updates the canvas while the dialog stays open. Cancel keeps whatever Apply last
        // set, while OK applies the final choice.
        dialog.ApplyRequested += (_, _) => _canvas.Options = _canvas.Options with { FontFamily = dialog.SelectedFontFamily, TextSizePercent = dialog.SelectedTextSizePercent };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _canvas.Options = _canvas.Options with { FontFamily = dialog.SelectedFontFamily, TextSizePercent = dialog.SelectedTextSizePercent };
    }

    private void OpenColors()
    {
        // The options are captured before the dialog opens; Cancel returns early and leaves them
        // untouched.
        var o = _canvas.Options;
        using var dialog = new TextTreatmentColorForm(o.Palette, o.TextColorMode, o.PanelPrimaryColor, o.PanelSecondaryColor, o.DarkPrimaryColor, o.DarkSecondaryColor, o.PrimaryTextColor, o.AccentTextColor, o.EdgeColor);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Only the colour fields are replaced; placement, sizes, font and offsets carry over
        // through the with expression.
        _canvas.Options = o with
        {
            Palette = dialog.SelectedPalette, TextColorMode = dialog.SelectedTextColorMode, PanelPrimaryColor = dialog.PanelPrimaryColor, PanelSecondaryColor = dialog.PanelSecondaryColor,
            DarkPrimaryColor = dialog.DarkPrimaryColor, DarkSecondaryColor = dialog.DarkSecondaryColor, PrimaryTextColor = dialog.PrimaryTextColor, AccentTextColor = dialog.AccentTextColor, EdgeColor = dialog.EdgeColor
        };
    }

    private string? AskOutput(string suffix)
    {
        // Both the composed thumbnail and the reframed image need an existing source image file.
        if (_canvas.SourceImage.Length == 0 || !File.Exists(_canvas.SourceImage)) { _status.Text = "Open an image first."; return null; }
        Directory.CreateDirectory(_workspace.OutputDir);
        // The suggested name is built from the source image's name: beach.jpg with suffix
        // "_thumbnail" becomes beach_thumbnail.png in the Output folder.
        using var dialog = new SaveFileDialog { Filter = "PNG image (*.png)|*.png", InitialDirectory = _workspace.OutputDir, FileName = Path.GetFileNameWithoutExtension(_canvas.SourceImage) + suffix + ".png", OverwritePrompt = true };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
    }

    private void SaveThumbnail()
    {
        if (AskOutput("_thumbnail") is not { } output) return;
        // Options hold the text and panel settings. The image offsets, fit and zoom come from the
        // canvas itself, and both feed the render below.
        var o = _canvas.Options;
        Try(() =>
        {
            ThumbnailComposerService.Compose(_canvas.SourceImage, _canvas.Headline, _canvas.Style, new ThumbnailComposerOptions(o.Placement, o.PanelWidthPercent, o.PanelHeightPercent,
                o.TextOverhangPercent, o.Palette, o.TextColorMode, o.FontFamily, o.TextSizePercent, o.PanelPrimaryColor, o.PanelSecondaryColor, o.DarkPrimaryColor, o.DarkSecondaryColor,
                o.PrimaryTextColor, o.AccentTextColor, o.EdgeColor, o.TextOffsetXPercent, o.TextOffsetYPercent, _canvas.ImageOffsetXPercent, _canvas.ImageOffsetYPercent, o.PanelAngleDegrees,
                _canvas.ImageFitMode, _canvas.ImageZoomPercent, o.LineLayoutMode, o.WordColorOverrides, o.WordSizeOverrides), output);
            _status.Text = "Thumbnail saved: " + output;
            _log("Thumbnail saved: " + output);
        });
    }

    private void SaveReframedImage()
    {
        if (AskOutput("_reframed") is not { } output) return;
        Try(() =>
        {
            // Both bitmaps are disposed by using once the PNG has been written.
            using var source = ThumbnailComposerService.LoadSourceBitmap(_canvas.SourceImage);
            // The reframed image uses the canvas's current offsets, fit and zoom, without the
            // headline.
            using var bitmap = ThumbnailComposerService.RenderReframedImage(source, _canvas.ImageOffsetXPercent, _canvas.ImageOffsetYPercent, _canvas.ImageFitMode, _canvas.ImageZoomPercent);
            bitmap.Save(output, ImageFormat.Png);
            _status.Text = "Reframed image saved: " + output;
        });
    }

    private void Try(Action action)
    {
        // Every failure is reduced to its message in the status label, and nothing is written to
        // the log.
        try { action(); }
        catch (Exception ex) { _status.Text = ex.Message; }
    }
}
