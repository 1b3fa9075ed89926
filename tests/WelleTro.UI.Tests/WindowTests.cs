/*
 * Headless tests of specific windows: time parsing under a comma-decimal culture, the overlay
 * editor's validation and result, the main window's diagnostics filters, opening a project by
 * typed path and saving by hotkey, and the recent projects menu. Window tests run through Ui.Run
 * on the headless UI thread. Where the window finishes work asynchronously, they poll with RunJobs
 * and short delays. Global state they change is restored, the culture in a finally block and
 * XDG_DATA_HOME through TempHome.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WelleTro.Application;

namespace WelleTro.UI.Tests;

public sealed class WindowTests
{
    /// <summary>
    /// "1:02:03.400" is 3600 + 120 + 3.4 = 3723.4 seconds. A failed parse maps to NaN so it shows
    /// up as a mismatch in the equality check.
    /// </summary>
    [Fact]
    public void TimingFieldsReadPeriodAndCommaDecimalsUnderACommaCulture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE uses a comma as the decimal separator, so parsing that follows the culture would
        // misread "52.5".
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var read = new[] { "52.5", "52,5", "1:02:03.400" }
                .Select(text => TimelineTimingWindow.TryParseTime(text, out var seconds) ? seconds : double.NaN);
            Assert.Equal([52.5, 52.5, 3723.4], read);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Blank text is refused, and so is a start of 5 s in a 5 s segment; the dialog stays open both
    /// times. Valid values then save. The test expects 45 back for the 90 typed into the angle
    /// field, and the panel colour that was never edited is kept. An item without an overlay shows
    /// no Remove button.
    /// </summary>
    [Fact]
    public void OverlayEditorSavesValidatedOverlayKeepsUneditedFieldsAndRemoves() => Ui.Run(async () =>
    {
        var owner = new Window();
        owner.Show();
        var item = new FcTimelineItem { Id = "clip", Duration = 5, Overlay = new FcOverlay { Text = "Old", PanelPrimaryColor = "#112233" } };
        var dialog = new OverlayEditWindow(item, () => Task.CompletedTask);
        // The ShowDialog task completes only when the dialog closes, so IsCompleted false means
        // the dialog refused to save and stayed open.
        var pending = dialog.ShowDialog<OverlayEditResult?>(owner);

        Ui.Field<TextBox>(dialog, "Text").Text = "  ";
        Ui.Click(dialog, x => x == "Save Overlay");
        Assert.False(pending.IsCompleted);
        Ui.Field<TextBox>(dialog, "Text").Text = "New title";
        Ui.Field<TextBox>(dialog, "Start within segment (s)").Text = "5";
        Ui.Click(dialog, x => x == "Save Overlay");
        Assert.False(pending.IsCompleted);
        Ui.Field<TextBox>(dialog, "Start within segment (s)").Text = "1";
        Ui.Field<TextBox>(dialog, "Display duration (s, 0 = until segment ends)").Text = "3";
        Ui.Field<TextBox>(dialog, "Panel angle °").Text = "90";
        Ui.Click(dialog, x => x == "Save Overlay");
        var saved = await pending;
        Assert.Equal(OverlayEditAction.Save, saved!.Action);
        Assert.Equal(("New title", 1d, 3d, 45, "#112233"),
            (saved.Overlay.Text, saved.Overlay.StartSeconds, saved.Overlay.DurationSeconds!.Value, saved.Overlay.PanelAngleDegrees, saved.Overlay.PanelPrimaryColor));

        var remove = new OverlayEditWindow(item, () => Task.CompletedTask);
        var removing = remove.ShowDialog<OverlayEditResult?>(owner);
        Ui.Click(remove, x => x == "Remove Overlay");
        Assert.Equal(OverlayEditAction.Remove, (await removing)!.Action);
        Assert.DoesNotContain(new OverlayEditWindow(new FcTimelineItem { Id = "bare", Duration = 2 }, () => Task.CompletedTask)
            .GetLogicalDescendants().OfType<Button>(), x => Equals(x.Content, "Remove Overlay"));
        owner.Close();
    });

    /// <summary>
    /// Four log lines come from two operations. Filter buttons carry counts in their labels, such
    /// as "Errors (", so they are matched by prefix. Operation filters show the one scout line and
    /// the three build lines, and Clear empties the list.
    /// </summary>
    [Fact]
    public void DiagnosticsFilterBySeverityFilesAndOperation() => Ui.Run(() =>
    {
        using var home = new TempHome();
        FirstRunOnboardingStore.MarkShown();
        var output = home.NewProject("Out");
        var platform = new FakePlatform();
        var window = new MainWindow(new ProjectSession(), platform);
        window.Show();
        platform.Log("b1", "build.preview", "ERROR: render FAILED");
        platform.Log("b1", "build.preview", "WARNING: slow encoder");
        platform.Log("b1", "build.preview", "Output: " + output + " (2 MB)");
        platform.Log("s1", "sources.scout_analysis", "scouted https://example.org/v 1080p / 720p");
        Dispatcher.UIThread.RunJobs();
        // The diagnostics list is found by the type of its items source; this collection is read
        // after each filter click.
        var rows = (ObservableCollection<DiagnosticLine>)Ui.Find<ListBox>(window, x => x.ItemsSource is ObservableCollection<DiagnosticLine>).ItemsSource!;
        string[] Shown(string button)
        {
            Ui.Click(window, x => x.StartsWith(button, StringComparison.Ordinal));
            // Each row's text is compared from two characters past its first ']', skipping the
            // bracketed prefix.
            return rows.Select(x => x.Text[(x.Text.IndexOf(']') + 2)..]).ToArray();
        }

        Assert.Equal(["ERROR: render FAILED"], Shown("Errors ("));
        Assert.Equal(["WARNING: slow encoder"], Shown("Warnings ("));
        Assert.Equal(2, Shown("Messages (").Length);
        Assert.Equal(["Output: " + output + " (2 MB)"], Shown("Files ("));
        Assert.Equal(4, Shown("All (").Length);
        Assert.Single(Shown("● Scout Sources"));
        Assert.Equal(3, Shown("● Build Preview").Length);
        Ui.Click(window, x => x == "Clear");
        Assert.Empty(rows);
        window.Close();
        return Task.CompletedTask;
    });

    /// <summary>
    /// Typing a path should open the project and put it first in recent projects. With Ctrl+S bound
    /// to project.save, pressing it on a dirty session should save, clear the dirty flag and leave
    /// exactly one backup.
    /// </summary>
    [Fact]
    public void ProjectBoxOpensTypedPathAndAssignedHotkeySavesWithBackup() => Ui.Run(async () =>
    {
        using var home = new TempHome();
        FirstRunOnboardingStore.MarkShown();
        var path = home.NewProject("Demo");
        var session = new ProjectSession();
        var platform = new FakePlatform { Hotkeys = new() { Bindings = { ["project.save"] = "Ctrl+S" } } };
        var window = new MainWindow(session, platform);
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Ui.Find<TextBox>(window, x => x.PlaceholderText?.StartsWith("Type a project path") == true).Text = path;
        // Polls up to 20 times with 10 ms waits, about 200 ms, because opening finishes
        // asynchronously.
        for (var i = 0; i < 20 && session.FilePath is null; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Assert.Equal(path, session.FilePath);
        Assert.Equal(path, new RecentProjectsStore().Entries[0].Path);

        session.MarkDirty();
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        for (var i = 0; i < 20 && session.IsDirty; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Assert.False(session.IsDirty);
        Assert.Single(ProjectRecovery.FindBackups(path));
        window.Close();
    });

    /// <summary>
    /// The window is started with beta's path and should open it, show it in the box and keep the
    /// recent list hidden. The menu should list Beta before Alpha, and clicking the last item
    /// should open alpha.
    /// </summary>
    [Fact]
    public void RecentProjectsSubmenuHoldsTheHistoryAndOpensTheClickedProject() => Ui.Run(async () =>
    {
        using var home = new TempHome();
        FirstRunOnboardingStore.MarkShown();
        var (alpha, beta) = (home.NewProject("Alpha"), home.NewProject("Beta"));
        var store = new RecentProjectsStore();
        store.Touch(alpha, "Alpha");
        store.Touch(beta, "Beta");
        var session = new ProjectSession();
        var window = new MainWindow(session, new FakePlatform(), beta);
        window.Show();
        // Up to 50 rounds of about 10 ms for the startup open to finish.
        for (var i = 0; i < 50 && session.FilePath is null; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        var box = Ui.Find<TextBox>(window, x => x.PlaceholderText == "Type a project path or search recent projects…");
        bool ListShown() => window.GetLogicalDescendants().OfType<TextBlock>().Any(x => x.Text == "RECENT PROJECTS" && x.FindLogicalAncestorOfType<Border>()!.IsVisible);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((beta, false), (box.Text, ListShown()));

        var recent = Ui.Find<MenuItem>(window, x => Equals(x.Header, "Recent Projects"));
        Assert.Equal(["Beta", "Alpha"], recent.Items.Cast<MenuItem>().Select(x => x.Header));
        // The submenu is opened before its item's click event is raised.
        recent.IsSubMenuOpen = true;
        recent.Items.Cast<MenuItem>().Last().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        for (var i = 0; i < 50 && session.FilePath != alpha; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((alpha, alpha, false), (session.FilePath, box.Text, ListShown()));
        window.Close();
    });
}
