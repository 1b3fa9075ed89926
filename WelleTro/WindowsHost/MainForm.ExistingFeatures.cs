/*
 * Hosts the main window's modeless publishing tools, the hotkey system, keyboard handling for the
 * project box and its recent-project drop-down, the embedded ChatGPT side pane and the bridge
 * callbacks. BuildHotkeyActionRegistry walks the toolbar's drop-down menus and records every leaf
 * menu item in _hotkeyActions under an id derived from its menu path. BuildHotkeyActionCatalog,
 * ApplyHotkeyDisplayStrings and TryInvokeAssignedHotkey all read that shared registry, so it has
 * to be built before any of them can find an action. ProcessCmdKey decides the order in which
 * Enter handling, assigned hotkeys and the base shortcut processing get each key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleTro;

public sealed partial class MainForm
{
    /// <summary>
    /// Keeps at most one live composer window by reusing the form held in _thumbnailComposerForm.
    /// Otherwise it builds a Workspace from the typed project path, or from a scratch project, and
    /// opens the publishing form in thumbnail-only mode.
    /// </summary>
    private void OpenThumbnailComposer()
    {
        try
        {
            // Matches only when the field is non-null and the form has not been disposed; a closed
            // form falls through and a new one is created.
            if (_thumbnailComposerForm is { IsDisposed: false })
            {
                _thumbnailComposerForm.BringToFront();
                _thumbnailComposerForm.Activate();
                return;
            }

            // v1.0.8 core rule: the publishing UI is a tab inside the SAME Video Studio project,
            // not a second independent project. Prefer the path already typed in Project; only
            // fall back to a dedicated scratch project when no valid project is loaded.
            var typed = _projectFile.Text.Trim();
            Workspace workspace;
            // Both checks must pass. A typed path that exists but is not a recognised project file
            // falls back to the scratch project, just like an empty or missing path.
            if (File.Exists(typed) && ProjectFileTypes.IsProjectPath(typed))
            {
                workspace = new Workspace(typed);
            }
            else
            {
                // Scratch location is Documents\WelleTro\Thumbnail
                // Composer\ThumbnailComposer.ftproject; CreateDirectory does nothing when the
                // folder already exists.
                var composerDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "WelleTro", "Thumbnail Composer");
                Directory.CreateDirectory(composerDir);
                workspace = new Workspace(Path.Combine(composerDir, "ThumbnailComposer.ftproject"));
            }
            // Runs before the form is constructed, because the form receives _tools at
            // construction.
            RefreshToolStatus();
            _thumbnailComposerForm = new YouTubePublishingForm(workspace, _tools, Log, thumbnailComposerOnly: true);
            // Clearing the field on close makes the next call build a fresh form instead of trying
            // to reactivate the closed one.
            _thumbnailComposerForm.FormClosed += (_, _) => _thumbnailComposerForm = null;
            ShowModelessTool(_thumbnailComposerForm);
        }
        catch (Exception ex)
        {
            // Any failure while building the workspace or the form is reported to the user instead
            // of propagating out of the menu handler.
            ShowError(ex);
        }
    }

    /// <summary>
    /// Shows the settings dialog modally with the current catalog and settings. Only OK replaces
    /// _hotkeySettings and refreshes the shortcut text on the menus; Cancel leaves both untouched.
    /// </summary>
    private void OpenHotkeys()
    {
        using var dialog = new HotkeySettingsForm(BuildHotkeyActionCatalog(), _hotkeySettings);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _hotkeySettings = dialog.ResultSettings;
        ApplyHotkeyDisplayStrings();
        _status.Text = "Hotkeys saved.";
    }

    /// <summary>
    /// Builds the list of assignable actions the hotkey dialog shows. Add only accepts ids already
    /// in the registry, so a curated entry whose menu item does not exist is silently skipped. The
    /// dictionary is case-insensitive and keyed by id, so curated names win and the menu pass below
    /// only fills in ids still missing.
    /// </summary>
    private IReadOnlyList<HotkeyActionDescriptor> BuildHotkeyActionCatalog()
    {
        var actions = new Dictionary<string, HotkeyActionDescriptor>(StringComparer.OrdinalIgnoreCase);
        void Add(string category, string name, string id)
        {
            // Path is taken from the menu item's real ancestry, not from the category passed in,
            // so it always reflects where the command actually lives.
            if (_hotkeyActions.TryGetValue(id, out var item))
                actions[id] = new HotkeyActionDescriptor(id, category, name) { Path = GetMenuDisplayPath(item), Item = item };
        }

        // Explicit curated list first. The menu pass below guarantees that new
        // menu commands are still assignable even when this list has not been updated yet.
        Add("Project", "New Project…", "project.new.project");
        Add("Project", "Open Project…", "project.open.project");
        Add("Project", "Save", "project.save");
        Add("Project", "Save Project As…", "project.save.project.as");
        Add("Project", "Open Project Folder", "project.open.project.folder");
        Add("Project", "Create Shorts from Project…", "project.create.shorts.from.project");
        Add("Project", "Apply Revision…", "project.apply.revision");

        Add("Sources", "Add Source from URL…", "sources.add.url");
        Add("Sources", "Add Local Video / Image…", "sources.add.local");
        Add("Sources", "Edit / Replace Selected Source…", "sources.edit.selected");
        Add("Sources", "Webpage Images / Art Montage…", "sources.webpage.images");
        Add("Sources", "Capture Screen / Window / Region…", "sources.capture");
        Add("Sources", "Check Source Availability…", "sources.check.availability");
        Add("Sources", "Scout Sources for Analysis", "sources.scout.analysis");
        Add("Sources", "Create Scene Analysis — Timeline Sources…", "sources.scene.analysis.timeline");
        Add("Sources", "Create Scene Analysis — All Registered Sources…", "sources.scene.analysis.all");
        Add("Sources", "Create Scene Analysis — Selected Source(s)…", "sources.scene.analysis.selected");
        Add("Sources", "Download Required Footage…", "sources.download.required");
        Add("Sources", "Download Required Footage for Selected Source(s)…", "sources.download.required.selected");
        Add("Sources", "Download Full Sources", "sources.download.full");
        Add("Sources", "Download Selected Full Source", "sources.download.selected.full");
        Add("Sources", "View Selected Source in Browser", "sources.view.selected.browser");
        Add("Sources", "Watch Downloaded Source", "sources.watch.selected");
        Add("Sources", "Open Selected Media File Location", "sources.open.selected.location");
        Add("Sources", "Build Montage from Selected Webpage URL…", "sources.montage.selected.webpage");
        Add("Sources", "Remove Selected from Project (Keep Media)", "sources.remove.selected.keep.media");
        Add("Sources", "Remove Selected + Delete Media File…", "sources.remove.selected.delete.media");
        Add("Sources", "Cancel Source Work", "sources.cancel.work");

        Add("Timeline", "Watch Full Video / Follow Timeline", "timeline.watch.full");
        Add("Timeline", "Live Cut Preview (No Render)", "timeline.live.preview");
        Add("Timeline", "Open Browser Review", "timeline.browser.review");
        Add("Timeline", "Watch Source from This Time", "timeline.watch.source");
        Add("Timeline", "Edit Source / Asset…", "timeline.edit.source.asset");
        Add("Timeline", "Edit Source Choices…", "timeline.edit.source.choices");
        Add("Timeline", "Preview / Choose Ranked Alternative…", "timeline.source.alternatives");
        Add("Timeline", "Open Source File Location", "timeline.open.source.location");
        Add("Timeline", "Change Type…", "timeline.change.type");
        Add("Timeline", "Edit Source Time / Duration / Speed…", "timeline.edit.timing");
        Add("Timeline", "Edit Text Overlay…", "timeline.edit.overlay");
        Add("Timeline", "Batch Edit Overlay Appearance…", "timeline.batch.overlay");
        Add("Timeline", "Edit Transition…", "timeline.edit.transition");
        Add("Timeline", "Portrait Framing — Center (50%)", "timeline.portrait.center");
        Add("Timeline", "Portrait Framing — Left (0%)", "timeline.portrait.left");
        Add("Timeline", "Portrait Framing — Right (100%)", "timeline.portrait.right");
        Add("Timeline", "Portrait Framing — Custom Focus X…", "timeline.portrait.custom");
        Add("Timeline", "Remove Selected Clip(s)…", "timeline.remove.selected");
        Add("Timeline", "AI Upscale Selected Review Clip(s)…", "timeline.quality.ai.upscale");
        Add("Timeline", "Regenerate Selected AI-Upgraded Clip(s)…", "timeline.quality.ai.regenerate");
        Add("Timeline", "Use Existing AI-Upgraded Version(s)…", "timeline.quality.use.existing.selected");
        Add("Timeline", "Use Existing AI-Upgraded Versions for All Review Clips…", "timeline.quality.use.existing.all");
        Add("Timeline", "Approve Selected Below Minimum…", "timeline.quality.approve.below.minimum");
        Add("Timeline", "Return Selected to Original Source Range…", "timeline.quality.return.original");
        Add("Timeline", "Source Audio — Use Project Default", "timeline.audio.source.project");
        Add("Timeline", "Source Audio — On", "timeline.audio.source.on");
        Add("Timeline", "Source Audio — Off", "timeline.audio.source.off");
        Add("Timeline", "BGM — Auto / Duck with Source Audio", "timeline.audio.bgm.auto");
        Add("Timeline", "BGM — Normal", "timeline.audio.bgm.normal");
        Add("Timeline", "BGM — Ducked", "timeline.audio.bgm.ducked");
        Add("Timeline", "BGM — Muted", "timeline.audio.bgm.muted");
        Add("Timeline", "Add BGM Section for Selected Range…", "timeline.audio.add.bgm.section");
        Add("Timeline", "Manage BGM Sections…", "timeline.audio.manage.bgm.sections");

        Add("Workflow", "Preflight (Technical)", "workflow.preflight");
        Add("Workflow", "Narration Studio…", "workflow.narration.studio");
        Add("Workflow", "Project Audio & Subtitles…", "workflow.project.audio.subtitles");
        Add("Workflow", "Edit Narration…", "workflow.edit.narration");
        Add("Workflow", "Create Standalone Mixed WAV…", "workflow.utilities.create.standalone.mixed.wav");
        Add("Workflow", "Join Subtitle Files…", "workflow.utilities.join.subtitle.files");

        Add("Build", "Preview (720p)", "build.preview.720p");
        Add("Build", "Portrait Preview (720×1280)", "build.portrait.preview.720.1280");
        Add("Build", "Final 1080p", "build.final.1080p");
        Add("Build", "Shorts Full HD (1080×1920)", "build.shorts.full.hd.1080.1920");
        Add("Build", "Final 4K", "build.final.4k");
        Add("Build", "Final 4K — AI Upscale…", "build.final.4k.ai.upscale");
        Add("Build", "Watch Latest Build", "build.watch.latest");
        Add("Build", "AI Upscale Videos…", "build.ai.upscale.videos");
        Add("Build", "Join Finished Videos…", "build.join.finished.videos");

        Add("Publish", "YouTube Publishing Studio…", "publish.youtube.publishing.studio");
        Add("Publish", "Thumbnail Composer…", "publish.thumbnail.composer");

        Add("Diagnostics", "Copy Selected Diagnostics", "diagnostics.copy.selected");
        Add("Diagnostics", "Copy Visible Diagnostics", "diagnostics.copy.visible");
        Add("Diagnostics", "Copy All Diagnostics", "diagnostics.copy.all");
        Add("Diagnostics", "Export Visible Diagnostics…", "diagnostics.export.visible");
        Add("Diagnostics", "Export All Diagnostics…", "diagnostics.export.all");
        Add("Diagnostics", "Open Referenced File Location", "diagnostics.open.referenced.location");
        Add("Diagnostics", "Clear Diagnostics", "diagnostics.clear");
        Add("Diagnostics", "Show All Severities", "diagnostics.filter.all");
        Add("Diagnostics", "Show Errors Only", "diagnostics.filter.errors");
        Add("Diagnostics", "Show Warnings Only", "diagnostics.filter.warnings");
        Add("Diagnostics", "Show Messages Only", "diagnostics.filter.messages");
        Add("Diagnostics", "Show File / Output Paths Only", "diagnostics.filter.files");
        Add("Diagnostics", "Show All Activity / Operations", "diagnostics.filter.all.activity");

        Add("ChatGPT", "Integration Settings…", "chatgpt.integration.settings");
        Add("ChatGPT", "Recover MCP Broker Here", "chatgpt.make.this.window.chatgpt.active");
        Add("ChatGPT", "Open ChatGPT", "chatgpt.show.chatgpt");
        Add("ChatGPT", "Export ChatGPT Handoff…", "chatgpt.export.chatgpt.handoff");

        Add("Settings", "Setup / Update Tools", "settings.setup.update.tools");
        Add("Settings", "Download Authentication…", "settings.download.authentication");
        Add("Settings", "Repair / Associate File Types", "settings.repair.associate.file.types");
        Add("Settings", "Install Thumbnail Composer Explorer Menu", "settings.explorer.integration.install.thumbnail.composer.menu");
        Add("Settings", "Remove Thumbnail Composer Explorer Menu", "settings.explorer.integration.remove.thumbnail.composer.menu");
        Add("Settings", "Install AI Upscale Explorer Menu", "settings.explorer.integration.install.ai.upscale.menu");
        Add("Settings", "Remove AI Upscale Explorer Menu", "settings.explorer.integration.remove.ai.upscale.menu");
        Add("Settings", "Install Narration Normalize Explorer Menu", "settings.explorer.integration.install.narration.normalize.menu");
        Add("Settings", "Remove Narration Normalize Explorer Menu", "settings.explorer.integration.remove.narration.normalize.menu");
        Add("Settings", "Create Desktop Shortcut", "settings.create.desktop.shortcut");
        Add("Settings", "Toggle Auto-save", "settings.toggle.auto.save");
        Add("Settings", "Open Hotkeys…", "settings.hotkeys");

        Add("Tools", "Project JSON Editor…", "tools.project.json.editor");
        Add("Tools", "Refresh Project / Runtime State", "tools.refresh.project.runtime.state");
        Add("Help", "Video Studio Help (F1)", "help.video.studio.help.f1");
        Add("Help", "Third-Party Licenses / Notices…", "help.third.party.licenses.notices");
        Add("Help", "End User Licence Agreement…", "help.end.user.licence.agreement");

        // Keep these popup/nested commands out of the catalog; they are normally reached
        // through the full source-menu/editor flows and cannot be activated safely from a
        // standalone form. Their top-level wrappers remain assignable above.
        var excludedInternal = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "workflow.download.sources",
            "workflow.check.source.availability",
            "workflow.create.scene.analysis"
        };

        // Fallback pass for registered commands not named above. The first path segment becomes
        // the category and the rest the name, e.g. "Tools > Extra > Thing" gives category "Tools"
        // and name "Extra > Thing". A single-segment path goes under "Other" with the whole path
        // as its name.
        foreach (var kvp in _hotkeyActions)
        {
            if (actions.ContainsKey(kvp.Key)) continue;
            if (excludedInternal.Contains(kvp.Key)) continue;
            var path = GetMenuDisplayPath(kvp.Value);
            var parts = path.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var category = parts.Length > 1 ? parts[0] : "Other";
            var name = parts.Length > 1 ? string.Join(" > ", parts.Skip(1)) : path;
            Add(category, name, kvp.Key);
        }
        // The curated order is not kept. The result is sorted by category, then display name, both
        // ignoring case.
        return actions.Values
            .OrderBy(x => x.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Rebuilds the registry from scratch. Only ToolStripDropDownButton items on the toolbar are
    /// walked; plain buttons and other top-level items are never registered.
    /// </summary>
    private void BuildHotkeyActionRegistry(ToolStrip toolbar)
    {
        _hotkeyActions.Clear();
        foreach (ToolStripItem top in toolbar.Items)
        {
            if (top is ToolStripDropDownButton menu) RegisterHotkeyMenuItems(menu.Text ?? string.Empty, menu.DropDownItems);
        }
    }

    /// <summary>
    /// Recurses depth-first, using each submenu's label as a prefix, so only leaf menu items become
    /// actions. Separators and non-menu items are skipped.
    /// </summary>
    private void RegisterHotkeyMenuItems(string prefix, ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            if (item is ToolStripSeparator) continue;
            if (item is not ToolStripMenuItem menu) continue;
            var label = menu.Text ?? string.Empty;
            var path = string.IsNullOrWhiteSpace(prefix) ? label : prefix + " > " + label;
            if (menu.DropDownItems.Count > 0) RegisterHotkeyMenuItems(path, menu.DropDownItems);
            else
            {
                // For example, the path "Project > Save" becomes the id "project.save", which
                // matches the curated entry in the catalog.
                var id = NormalizeHotkeyActionId(path);
                // On a duplicate id the first item registered keeps the slot. The later item is
                // still tagged with the same id below, but that id resolves to the earlier item.
                if (!_hotkeyActions.ContainsKey(id)) _hotkeyActions[id] = menu;
                menu.Tag = id;
            }
        }
    }

    /// <summary>
    /// Strips ellipsis and ampersand mnemonic markers, lowercases invariantly, turns every
    /// non-letter/digit into '.', then collapses and trims the dots. Trace: "Project &gt; Save
    /// Project As…" becomes "project...save.project.as", then "project.save.project.as". An empty
    /// path yields an empty id.
    /// </summary>
    private static string NormalizeHotkeyActionId(string path)
    {
        var chars = path.Replace("…", string.Empty, StringComparison.Ordinal)
            .Replace("&", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '.')
            .ToArray();
        var id = new string(chars);
        while (id.Contains("..", StringComparison.Ordinal)) id = id.Replace("..", ".", StringComparison.Ordinal);
        return id.Trim('.');
    }

    /// <summary>
    /// Rebuilds the human-readable path by climbing from the item through each owning drop-down to
    /// the item that opened it, then reversing. A top-level drop-down button appears as the first
    /// segment because it is the OwnerItem of its drop-down. Parents with blank text are left out;
    /// the item's own text is always kept, even when empty.
    /// </summary>
    private static string GetMenuDisplayPath(ToolStripMenuItem item)
    {
        var parts = new List<string> { item.Text ?? string.Empty };
        ToolStripDropDown? owner = item.Owner as ToolStripDropDown;
        // The climb stops when the owner is not a drop-down, for example the toolbar itself, or
        // when it has no owning item.
        while (owner?.OwnerItem is ToolStripItem parent)
        {
            if (!string.IsNullOrWhiteSpace(parent.Text)) parts.Add(parent.Text!);
            owner = parent.Owner as ToolStripDropDown;
        }
        parts.Reverse();
        return string.Join(" > ", parts);
    }

    /// <summary>
    /// Writes the effective binding text onto each registered menu item, or an empty string when
    /// unbound, which clears text left over from earlier settings. Only the displayed text is set
    /// here; the keys themselves are dispatched by TryInvokeAssignedHotkey.
    /// </summary>
    private void ApplyHotkeyDisplayStrings()
    {
        var effective = HotkeySettings.BuildEffectiveBindings(_hotkeySettings);
        foreach (var kvp in _hotkeyActions)
            kvp.Value.ShortcutKeyDisplayString = effective.TryGetValue(kvp.Key, out var key) ? HotkeySettings.Format((HotkeyKeys)key) : string.Empty;
    }

    /// <summary>
    /// Normalises the pressed keys and takes the first effective binding, in enumeration order,
    /// whose value matches and whose id is registered. Bindings for ids with no menu item are
    /// skipped.
    /// </summary>
    private bool TryInvokeAssignedHotkey(Keys keyData)
    {
        var normalized = HotkeySettings.Normalize((HotkeyKeys)keyData);
        foreach (var binding in HotkeySettings.BuildEffectiveBindings(_hotkeySettings))
        {
            if (binding.Value != (int)normalized || !_hotkeyActions.TryGetValue(binding.Key, out var item)) continue;
            // A matched but disabled or hidden command still returns true, so the key is consumed
            // and only a status message is shown.
            if (!item.Enabled || !item.Available)
            {
                _status.Text = GetMenuDisplayPath(item) + " is not available right now.";
                return true;
            }
            // Close the active menu first, then defer execution so the menu exit
            // transition does not interrupt dialog activation.
            BeginInvoke(new Action(item.PerformClick));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Handles only keys without modifiers: any Ctrl, Shift or Alt bit makes the check below return
    /// false. Enter is delegated; Escape acts only while the recent-project drop-down is open,
    /// restoring the box's text, closing the list and refocusing the box.
    /// </summary>
    private bool TryHandleProjectHistoryDropDownCommand(Keys keyData)
    {
        // Only plain navigation keys. Preserve Ctrl+Enter as the existing full apply.
        if ((int)(keyData & ~Keys.KeyCode) != 0) return false;
        var key = keyData & Keys.KeyCode;
        if (key == Keys.Enter) return TryHandleProjectRecipeEnter();
        if (key == Keys.Escape && _projectHistoryDropDown.Visible)
        {
            RestoreProjectHistoryOriginalTextIfNeeded();
            _projectHistoryDropDown.Close();
            _projectFile.Focus();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false, leaving Enter to other handlers, unless the project box has focus or the
    /// history drop-down is open. The drop-down takes priority; otherwise the typed text must name
    /// an existing project file.
    /// </summary>
    private bool TryHandleProjectRecipeEnter()
    {
        if (!_projectFile.Focused && !_projectHistoryDropDown.Visible) return false;

        // While navigating the recent-project drop-down, Enter means "recent project",
        // not "project-file search". Use the currently highlighted history entry even
        // before a deliberate selection has walked to it.
        if (_projectHistoryDropDown.Visible)
        {
            var selected = _projectHistoryList.SelectedItem as ProjectHistoryEntry;
            // With no highlighted entry, the first entry is selected. An empty list leaves
            // selected null, so Enter falls through to the typed path.
            if (selected is null && _projectHistoryList.Items.Count > 0)
            {
                _projectHistoryList.SelectedIndex = 0;
                selected = _projectHistoryList.SelectedItem as ProjectHistoryEntry;
            }
            if (selected is not null)
            {
                OpenProjectFromHistory(selected);
                return true;
            }
        }

        // Surrounding quotes are trimmed as well as whitespace, so a pasted quoted path still
        // resolves.
        var path = _projectFile.Text.Trim().Trim('"');
        if (!File.Exists(path) || !ProjectFileTypes.IsProjectPath(path)) return false;
        // Turns a relative path into an absolute one, so both the comparison and the text written
        // back use the full path.
        var projectPath = Path.GetFullPath(path);

        // Close before replacing text. Closing the drop-down restores its original text,
        // which would otherwise undo this selected-project transition.
        _projectHistoryDropDown.Close();
        // Storing the new path as the original text means a later restore keeps this project
        // rather than the previous text.
        _projectHistoryOriginalText = projectPath;
        // When the box already holds this exact path (ignoring case), no text is assigned and
        // LoadProjectUi is called directly; otherwise only the text is replaced.
        if (!string.Equals(_projectFile.Text.Trim(), projectPath, StringComparison.OrdinalIgnoreCase))
            _projectFile.Text = projectPath;
        else
            LoadProjectUi();
        // Moves the caret to the end of the path.
        _projectFile.SelectionStart = _projectFile.TextLength;
        return true;
    }

    /// <summary>
    /// Enter on the project box is tried first. The override setting then decides whether assigned
    /// hotkeys run before the base shortcut processing or only after it declines the key. With
    /// override off, a key that is also a built-in shortcut goes to the built-in command.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Enter && TryHandleProjectRecipeEnter()) return true;
        if (_hotkeySettings.OverrideApplicationShortcutsWhenAssigned && TryInvokeAssignedHotkey(keyData)) return true;
        if (base.ProcessCmdKey(ref msg, keyData)) return true;
        if (!_hotkeySettings.OverrideApplicationShortcutsWhenAssigned && TryInvokeAssignedHotkey(keyData)) return true;
        return false;
    }

    /// <summary>
    /// Same single-instance pattern as the thumbnail composer, but held in its own field and
    /// requiring a loaded workspace, so both forms can be open at once. Any exception from
    /// RequireWorkspace or the form constructor is shown to the user.
    /// </summary>
    private void OpenYouTubePublishing()
    {
        try
        {
            if (_publishingForm is { IsDisposed: false })
            {
                _publishingForm.BringToFront();
                _publishingForm.Activate();
                return;
            }

            var ws = RequireWorkspace();
            RefreshToolStatus();
            _publishingForm = new YouTubePublishingForm(ws, _tools, Log);
            _publishingForm.FormClosed += (_, _) => _publishingForm = null;
            ShowModelessTool(_publishingForm);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Showing goes through ShowChatPaneAsync, which can refuse. Hiding only collapses the panel
    /// and relabels the toolbar button and the optional menu item; the web view stays initialised
    /// for the next show.
    /// </summary>
    private async Task ToggleChatPaneAsync()
    {
        if (_mainSplit.Panel2Collapsed)
            await ShowChatPaneAsync();
        else
        {
            _mainSplit.Panel2Collapsed = true;
            _chatPane.Text = "Show ChatGPT";
            if (_chatPaneMenu is not null) _chatPaneMenu.Text = "Show ChatGPT";
        }
    }

    private async Task ShowChatPaneAsync()
    {
        // Non-owning UI processes are refused before anything changes, so the pane stays
        // collapsed.
        if (BridgeInstanceCoordinator.IsUiProcess && !BridgeInstanceCoordinator.IsUiOwner)
        {
            MessageBox.Show(
                this,
                "This WELTETEC window is MCP-routable, while another window hosts the shared bridge/tunnel lifecycle.\n\n" +
                "That is normal: ChatGPT can route to this project without moving the broker. Use ChatGPT → Recover MCP Broker Here only if the existing broker host has actually died.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        try
        {
            _mainSplit.Panel2Collapsed = false;
            // Left panel gets 58% of the width with a floor of 520 pixels: a 1600-pixel client
            // gives 928, while an 800-pixel client gives 464, raised to 520.
            _mainSplit.SplitterDistance = Math.Max(520, (int)(ClientSize.Width * 0.58));
            _chatPane.Text = "Hide ChatGPT";
            if (_chatPaneMenu is not null) _chatPaneMenu.Text = "Hide ChatGPT";

            // Initialisation runs once. The flag is set only after the handlers and Source are in
            // place, so a failure earlier on leaves it false and the next show retries.
            if (_chatViewInitialized) return;
            // Uses a dedicated WebView2 profile folder under the integration settings directory; a
            // null browser folder selects the installed WebView2 runtime.
            var userData = Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "WebView2");
            Directory.CreateDirectory(userData);
            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userData);
            await _chatView.EnsureCoreWebView2Async(environment);
            // The embedded assistant keeps the default context menus; developer tools stay disabled.
            _chatView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _chatView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _chatView.CoreWebView2.WindowCloseRequested += (_, _) =>
            {
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    // ChatGPT's app shell calls window.close() to dismiss a child route.
                    // This hosted browser pane is not an application window: closing it
                    // would terminate the WebView and then the already-disconnected MCP
                    // tunnel would make the app appear "destroyed". Treat it as a UI close
                    // request only and keep the Video Studio host alive.
                    _mainSplit.Panel2Collapsed = true;
                    _chatPane.Text = "Show ChatGPT";
                    if (_chatPaneMenu is not null) _chatPaneMenu.Text = "Show ChatGPT";
                    Log("Embedded ChatGPT requested window.close(); only the ChatGPT pane was hidden. Video Studio remains open.");
                }));
            };
            _chatView.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                // ChatGPT may request a popup/child URL from its own verified-app or OAuth UI.
                // Open it in the default browser instead of terminating the WebView2 process
                // as though its only window had closed.
                try
                {
                    // Only absolute http or https URIs are handed to the shell. Every popup,
                    // launched or dropped, is marked handled so WebView2 opens no window of its
                    // own.
                    if (!string.IsNullOrWhiteSpace(args.Uri)
                        && Uri.TryCreate(args.Uri, UriKind.Absolute, out var popupUri)
                        && (popupUri.Scheme == Uri.UriSchemeHttps || popupUri.Scheme == Uri.UriSchemeHttp))
                        Process.Start(new ProcessStartInfo(popupUri.AbsoluteUri) { UseShellExecute = true });
                    args.Handled = true;
                }
                catch (Exception ex)
                {
                    CrashLogService.Write("Embedded ChatGPT popup", ex);
                }
            };
            // Records the failure kind in the crash log and tells the user the rest of the editor
            // is unaffected.
            _chatView.CoreWebView2.ProcessFailed += (_, args) =>
            {
                CrashLogService.WriteMessage("Embedded ChatGPT WebView2 ProcessFailed", $"Kind={args.ProcessFailedKind}");
                Log("Embedded ChatGPT browser process failed. The Video Studio editor is still running; "
                    + "hide/show ChatGPT to retry the pane.");
            };
            _chatView.Source = new Uri("https://chatgpt.com/");
            _chatViewInitialized = true;
            Log("Embedded ChatGPT side panel opened. Video Studio does not inspect the page DOM, cookies or chat content; the MCP bridge is the integration channel.");
        }
        catch (Exception ex)
        {
            // On any initialisation failure the pane is collapsed and relabelled, and the error is
            // rewrapped with guidance. _chatViewInitialized stays false, so the next show attempts
            // setup again.
            _mainSplit.Panel2Collapsed = true;
            _chatPane.Text = "Show ChatGPT";
            if (_chatPaneMenu is not null) _chatPaneMenu.Text = "Show ChatGPT";
            ShowError(new InvalidOperationException(
                "Could not initialize the embedded ChatGPT side panel. The Microsoft Edge WebView2 Runtime may be missing. You can still use ChatGPT in your normal browser with the MCP bridge. " + ex.Message,
                ex));
        }
    }

    /// <summary>
    /// Forwards bridge log messages into the main window's log.
    /// </summary>
    private void OnBridgeLog(string message)
    {
        Log(message);
    }

    /// <summary>
    /// Marshals itself onto the UI thread and re-enters there before touching controls. It ignores
    /// blank or missing paths and assigns the project text only when it differs, ignoring case, so
    /// a repeated notification does nothing. No load call is made directly here.
    /// </summary>
    private void OnBridgeProjectChanged(string path)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => OnBridgeProjectChanged(path)));
            return;
        }

        // In multi-host MCP mode, a non-UI-owning process is execution capacity.
        // ChatGPT's actual bridge session may live in another WELTETEC host. This
        // event must never make every host open the same project.
        if (BridgeInstanceCoordinator.IsUiProcess && !BridgeInstanceCoordinator.IsUiOwner)
            return;

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        if (!string.Equals(_projectFile.Text.Trim(), path, StringComparison.OrdinalIgnoreCase))
        {
            _projectFile.Text = path;
            Log("Active project changed through ChatGPT bridge: " + Path.GetFileName(path));
        }
    }
}
