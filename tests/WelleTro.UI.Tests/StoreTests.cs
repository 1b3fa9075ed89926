/*
 * Tests of the UI's persisted stores: the recent projects list, UI preferences and project backup
 * recovery. Each test uses a TempHome so the stores read and write a throwaway settings folder.
 * The pattern is to write through one instance and then construct a fresh one, so each assertion
 * proves the data reached disk.
 */
using System.Text.Json;
using Avalonia.Controls;

namespace WelleTro.UI.Tests;

public sealed class StoreTests
{
    /// <summary>
    /// Alpha is touched a second time through a path with a "." segment and a padded name. It is
    /// expected to stay a single entry, move to the front and have its name trimmed. A filter
    /// matches only when every word is found.
    /// </summary>
    [Fact]
    public void RecentProjectsKeepNewestFirstWithoutDuplicatesAcrossRestarts()
    {
        using var home = new TempHome();
        var a = home.NewProject("Alpha");
        var b = home.NewProject("Beta");
        var store = new RecentProjectsStore();
        store.Touch(a, "Alpha");
        store.Touch(b, "Beta");
        // Spells the same file as "<dir>/./Alpha.ftproject".
        store.Touch(Path.Combine(Path.GetDirectoryName(a)!, ".", Path.GetFileName(a)), " Alpha again ");

        var reloaded = new RecentProjectsStore();
        Assert.Equal([a, b], reloaded.Entries.Select(x => x.Path));
        Assert.Equal("Alpha again", reloaded.Entries[0].DisplayName);
        // Every word must match somewhere in the name or path.
        Assert.Equal([b], reloaded.Filter("beta ftproject").Select(x => x.Path));
    }

    /// <summary>
    /// The legacy file is a plain JSON array of 501 paths: one that exists, then 500 under a
    /// missing "gone" folder. The store is expected to keep 500 with the existing one first.
    /// RemoveMissing should return 499 (500 − 1).
    /// </summary>
    [Fact]
    public void RecentProjectsHideMissingFilesAndMergeTheLegacyListUpToTheLimit()
    {
        using var home = new TempHome();
        var existing = home.NewProject("Kept");
        var legacy = new List<string> { existing };
        legacy.AddRange(Enumerable.Range(0, 500).Select(i => Path.Combine(home.Root, "gone", $"p{i}.ftproject")));
        File.WriteAllText(Path.Combine(home.Settings, "recent-projects.json"), JsonSerializer.Serialize(legacy));

        var store = new RecentProjectsStore();
        Assert.Equal(500, store.Entries.Count);
        Assert.Equal(existing, store.Entries[0].Path);
        Assert.Equal([existing], store.ExistingEntries.Select(x => x.Path));
        Assert.Equal(499, store.RemoveMissing());
        Assert.Single(store.Entries);
        // Once migrated, the legacy list is not merged again, so removed entries stay removed.
        Assert.Single(new RecentProjectsStore().Entries);
    }

    /// <summary>
    /// An old file at version 2 with start_minimized true should read as RunInBackground true,
    /// while its start_with_windows true reads as false. The file should be rewritten at version 4.
    /// Changes made through setters should be visible to a new instance.
    /// </summary>
    [Fact]
    public void PreferencesMigrateOldFilesAndPersistChanges()
    {
        using var home = new TempHome();
        var file = Path.Combine(home.Settings, "ui-preferences.json");
        File.WriteAllText(file, """{ "start_minimized": true, "start_with_windows": true, "settings_version": 2 }""");

        var migrated = new UiPreferencesStore();
        Assert.True(migrated.RunInBackground);
        Assert.False(migrated.StartWithWindows);
        Assert.Contains("\"settings_version\": 4", File.ReadAllText(file));

        migrated.SetAutoSaveProjectChanges(true);
        migrated.SetRunInBackground(false);
        migrated.SetWindowBounds(new SavedWindowBounds(10, 20, 1200, 800, WindowState.Maximized));
        var reloaded = new UiPreferencesStore();
        Assert.True(reloaded.AutoSaveProjectChanges);
        Assert.False(reloaded.RunInBackground);
        Assert.Equal(new SavedWindowBounds(10, 20, 1200, 800, WindowState.Maximized), reloaded.WindowBounds);
    }

    /// <summary>
    /// The backups folder holds two Film backups with differently cased prefixes and one from
    /// another project. FindBackups should list only Film's, newest first; older is set an hour
    /// back. OpenSafely should return a copy and leave the project untouched. Restore should
    /// overwrite the project and return a kept copy of its previous content, which then appears
    /// among the backups.
    /// </summary>
    [Fact]
    public void RecoveryOpensCopiesAndRestoresWithoutLosingTheCurrentFile()
    {
        using var home = new TempHome();
        var project = home.NewProject("Film");
        var backups = ProjectRecovery.BackupFolder(project);
        Directory.CreateDirectory(backups);
        var older = Path.Combine(backups, "Film_BEFORE_MANUAL_SAVE_1.ftproject");
        var newer = Path.Combine(backups, "Film_before_mcp_2.ftproject");
        File.WriteAllText(older, "older");
        File.WriteAllText(newer, "newer");
        File.WriteAllText(Path.Combine(backups, "Other_BEFORE_MANUAL_SAVE_1.ftproject"), "other project");
        File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
        var current = File.ReadAllText(project);

        Assert.Equal([newer, older], ProjectRecovery.FindBackups(project).Select(x => x.FullName));

        var copy = ProjectRecovery.OpenSafely(older, project);
        Assert.Equal("older", File.ReadAllText(copy));
        Assert.Equal(current, File.ReadAllText(project));

        var kept = ProjectRecovery.Restore(newer, project);
        Assert.Equal("newer", File.ReadAllText(project));
        Assert.Equal(current, File.ReadAllText(kept));
        Assert.Contains(kept, ProjectRecovery.FindBackups(project).Select(x => x.FullName));
    }
}
