/*
 * Three modal dialogs for the project, each built in its constructor and closed with a result
 * object, or with null on Cancel. The JSON editor shows the whole project as serialized text and
 * closes with whatever that text deserializes to. The audio dialog copies the project through the
 * serializer and writes its edited fields into that copy. The recovery dialog lists backup files
 * and closes with a chosen action plus that backup's full path. Where there is validation, a
 * failure writes a red message and leaves the window open.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace WelleTro.UI;

/// <summary>
/// Raw editor for the project JSON. Apply returns the parsed project; text that does not parse
/// keeps the window open with the parser's message.
/// </summary>
internal sealed class JsonEditorWindow : Window
{
    private readonly TextBox _json;
    /// <summary>
    /// Red message between the editor and the buttons; Apply writes to it on failure so the user
    /// can correct the text in place.
    /// </summary>
    private readonly TextBlock _validation = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };

    public JsonEditorWindow(FcProject project)
    {
        Title = "Project JSON Editor — " + project.ProjectName;
        Width = 980;
        Height = 760;
        MinWidth = 640;
        MinHeight = 420;
        // The text is produced with the same FcJson.Options that Apply reads it back with, so
        // unedited text round-trips under identical settings. AcceptsTab lets Tab insert into the
        // text instead of moving focus, and NoWrap keeps each JSON line on one visual line.
        _json = new TextBox
        {
            Text = JsonSerializer.Serialize(project, FcJson.Options),
            AcceptsReturn = true,
            AcceptsTab = true,
            FontFamily = "Consolas",
            FontSize = 12,
            TextWrapping = TextWrapping.NoWrap
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        panel.Children.Add(DialogUi.Button("Cancel", () => Close(null)));
        panel.Children.Add(DialogUi.Button("Apply", Apply, true));
        // Row 0 takes all spare height for the editor, which sits in row 0 by default; the message
        // and the buttons take only the height they need.
        var grid = new Grid { Margin = new Thickness(14), RowDefinitions = new RowDefinitions("*,Auto,Auto"), RowSpacing = 8 };
        grid.Children.Add(_json);
        Grid.SetRow(_validation, 1);
        grid.Children.Add(_validation);
        Grid.SetRow(panel, 2);
        grid.Children.Add(panel);
        Content = grid;
    }

    private void Apply()
    {
        try
        {
            // A null Text is read as an empty string, which the serializer rejects with a
            // JsonException, so it lands in the catch below.
            var project = JsonSerializer.Deserialize<FcProject>(_json.Text ?? "", FcJson.Options);
            // The literal JSON null deserializes without an exception but yields no object, so it
            // needs its own check.
            if (project is null)
            {
                _validation.Text = "The JSON must describe a project object.";
                return;
            }
            Close(project);
        }
        catch (JsonException ex)
        {
            _validation.Text = "Invalid project JSON: " + ex.Message;
        }
    }
}

/// <summary>
/// The project's build audio: narration, subtitles, the default music bed and the source-audio
/// default. Apply returns a copy of the project with these fields changed; levels are entered as
/// percent and stored as 0–1.
/// </summary>
internal sealed class ProjectAudioWindow : Window
{
    /// <summary>
    /// The project as passed in; Apply reads it only as the source of the copy it returns.
    /// </summary>
    private readonly FcProject _project;
    private readonly TextBox _narration;
    private readonly TextBox _subtitles;
    private readonly TextBox _music;
    private readonly TextBox _musicStart;
    private readonly CheckBox _mixMusic;
    private readonly TextBox _musicVolume;
    private readonly TextBox _duckVolume;
    private readonly CheckBox _autoDuck;
    private readonly CheckBox _mixSource;
    private readonly TextBox _sourceVolume;
    private readonly TextBlock _validation = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };

    public ProjectAudioWindow(FcProject project)
    {
        _project = project;
        Title = "Project Audio & Subtitles — " + project.ProjectName;
        Width = 760;
        Height = 580;
        MinWidth = 600;
        MinHeight = 480;
        _narration = DialogUi.Text(project.Narration);
        _subtitles = DialogUi.Text(project.Subtitles);
        _music = DialogUi.Text(project.Music);
        // Shows up to three decimals in the current culture, e.g. 1.23456 s is shown as "1.235"
        // and 12.5 s as "12.5".
        _musicStart = DialogUi.Text(project.MusicAssetStart.ToString("0.###"));
        _mixMusic = new CheckBox { Content = "Mix background music into builds", IsChecked = project.MixProjectMusic };
        _musicVolume = DialogUi.Text(Percent(project.MusicVolume));
        _duckVolume = DialogUi.Text(Percent(project.MusicDuckVolume));
        _autoDuck = new CheckBox { Content = "Duck music automatically under clips whose source audio is on", IsChecked = project.AutoDuckMusicUnderSourceAudio };
        _mixSource = new CheckBox { Content = "Play source-clip audio by default", IsChecked = project.MixSourceAudio };
        _sourceVolume = DialogUi.Text(Percent(project.SourceAudioVolume));
        var form = DialogUi.FormGrid(
            ("Narration audio", PathRow(_narration, "Choose narration audio", ["*.wav", "*.mp3", "*.m4a", "*.flac"])),
            ("Subtitles (SRT)", PathRow(_subtitles, "Choose subtitles", ["*.srt"])),
            ("Background music", PathRow(_music, "Choose background music", ["*.wav", "*.mp3", "*.m4a", "*.aac", "*.flac", "*.ogg"])),
            ("Music starts at (s)", _musicStart),
            ("Music", _mixMusic),
            ("Music level %", _musicVolume),
            ("Ducked music level %", _duckVolume),
            ("Ducking", _autoDuck),
            ("Source audio", _mixSource),
            ("Source audio level %", _sourceVolume));
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        panel.Children.Add(DialogUi.Button("Cancel", () => Close(null)));
        panel.Children.Add(DialogUi.Button("Apply", Apply, true));
        var grid = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("*,Auto,Auto"), RowSpacing = 10 };
        grid.Children.Add(new ScrollViewer { Content = form });
        Grid.SetRow(_validation, 1);
        grid.Children.Add(_validation);
        Grid.SetRow(panel, 2);
        grid.Children.Add(panel);
        Content = grid;
    }

    /// <summary>
    /// Converts a stored 0–1 level to the percent shown in the form, clamped first: 0.35 gives
    /// "35", 1.4 gives "100" and 0.1234 gives "12.3".
    /// </summary>
    private static string Percent(double level) => (Math.Clamp(level, 0, 1) * 100).ToString("0.#");

    /// <summary>
    /// Builds a row with the path box stretched in the first column and a Choose… button in the
    /// second; a picked file overwrites the box.
    /// </summary>
    private Control PathRow(TextBox box, string title, string[] patterns)
    {
        var browse = new Button { Content = "Choose…", Padding = new Thickness(12, 6) };
        browse.Click += async (_, _) =>
        {
            // One file at most, filtered by the given patterns under a filter named after the
            // dialog title; a cancelled picker yields no file, so FirstOrDefault gives null.
            var file = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType(title) { Patterns = patterns }]
            })).FirstOrDefault();
            // LocalPath turns the picked file's URI into a plain file-system path; on cancel the
            // box keeps its text.
            if (file is not null) box.Text = file.Path.LocalPath;
        };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        row.Children.Add(box);
        Grid.SetColumn(browse, 1);
        row.Children.Add(browse);
        return row;
    }

    private void Apply()
    {
        // All four numbers must parse before anything is copied, so a bad entry changes nothing
        // and keeps the window open.
        if (!TryNumber(_musicStart.Text, out var musicStart) || !TryNumber(_musicVolume.Text, out var musicVolume)
            || !TryNumber(_duckVolume.Text, out var duckVolume) || !TryNumber(_sourceVolume.Text, out var sourceVolume))
        {
            _validation.Text = "The start time and the levels must be numbers.";
            return;
        }
        // The dialog works on a copy, so Cancel never leaves a half-edited session project.
        var copy = JsonSerializer.Deserialize<FcProject>(JsonSerializer.Serialize(_project, FcJson.Options), FcJson.Options)!;
        // Blank path boxes are stored as null; other paths are trimmed.
        copy.Narration = NullIfBlank(_narration.Text);
        copy.Subtitles = NullIfBlank(_subtitles.Text);
        copy.Music = NullIfBlank(_music.Text);
        // A negative start is raised to 0 rather than rejected.
        copy.MusicAssetStart = Math.Max(0, musicStart);
        // IsChecked is nullable, so comparing with true maps the indeterminate state to false.
        copy.MixProjectMusic = _mixMusic.IsChecked == true;
        // Levels are clamped into 0..1 like the MCP audio patch, not rejected.
        copy.MusicVolume = Math.Clamp(musicVolume / 100, 0, 1);
        // Percent is divided by 100 and then clamped, e.g. 20 gives 0.2, 150 gives 1 and −5 gives
        // 0.
        copy.MusicDuckVolume = Math.Clamp(duckVolume / 100, 0, 1);
        copy.AutoDuckMusicUnderSourceAudio = _autoDuck.IsChecked == true;
        copy.MixSourceAudio = _mixSource.IsChecked == true;
        copy.SourceAudioVolume = Math.Clamp(sourceVolume / 100, 0, 1);
        Close(copy);
    }

    /// <summary>
    /// Parses with the current culture first and falls back to the invariant culture only if that
    /// fails; NaN and infinities are rejected either way.
    /// </summary>
    private static bool TryNumber(string? text, out double value)
        => (double.TryParse(text, out value) || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) && double.IsFinite(value);

    /// <summary>
    /// Whitespace-only input becomes null; any other value is stored trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// Lists the project's backups, newest first, and returns the action chosen for one of them.
/// </summary>
internal sealed class ProjectRecoveryWindow : Window
{
    /// <summary>
    /// Held in the same order as the list rows, so a row's index is also its index here.
    /// </summary>
    private readonly IReadOnlyList<FileInfo> _backups;
    private readonly ListBox _list;

    public ProjectRecoveryWindow(string projectPath, IReadOnlyList<FileInfo> backups)
    {
        _backups = backups;
        Title = "Project Backups / Recovery — " + Path.GetFileName(projectPath);
        Width = 760;
        Height = 480;
        MinWidth = 560;
        MinHeight = 340;
        // One display row per backup, in the caller's order, so SelectedIndex maps straight into
        // _backups; the first row is preselected whenever any backups exist.
        _list = new ListBox
        {
            ItemsSource = backups.Select(x => $"{x.LastWriteTime:yyyy-MM-dd HH:mm:ss}   {x.Name}").ToList(),
            SelectedIndex = backups.Count > 0 ? 0 : -1
        };
        // The hint switches between explaining where backups come from when none exist and
        // explaining the actions when some do.
        var hint = new TextBlock
        {
            Text = backups.Count == 0
                ? "No backups of this project were found yet. Backups are kept in the project's .weltetec\\backups folder when the project is saved or changed through ChatGPT."
                : "Open Safely opens a copy of the backup and leaves the project file as it is. Restore keeps the current file as another backup, then replaces it with the selected backup.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = .75
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        panel.Children.Add(DialogUi.Button("Cancel", () => Close(null)));
        panel.Children.Add(DialogUi.Button("Show in Folder", () => Choose(ProjectRecoveryAction.Reveal)));
        panel.Children.Add(DialogUi.Button("Restore…", () => Choose(ProjectRecoveryAction.Restore)));
        panel.Children.Add(DialogUi.Button("Open Safely", () => Choose(ProjectRecoveryAction.OpenSafely), true));
        var grid = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 10 };
        grid.Children.Add(hint);
        Grid.SetRow(_list, 1);
        grid.Children.Add(_list);
        Grid.SetRow(panel, 2);
        grid.Children.Add(panel);
        Content = grid;
    }

    /// <summary>
    /// Every action button goes through here; with no selection, for example an empty list, the
    /// click does nothing and the window stays open.
    /// </summary>
    private void Choose(ProjectRecoveryAction action)
    {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _backups.Count) return;
        Close(new ProjectRecoveryChoice(action, _backups[_list.SelectedIndex].FullName));
    }
}
