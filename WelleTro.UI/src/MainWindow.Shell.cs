using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WelleTro.Application;

namespace WelleTro.UI;

public sealed partial class MainWindow
{
    private void Refresh() => _ = RefreshAsync();

    private Task RefreshAsync() => RefreshAllAsync();

    /// <summary>
    /// Edits made through PersistAndRefreshAsync are saved there already; this covers session
    /// changes that arrive another way while auto-save is on.
    /// </summary>
    private async Task AutoSaveIfEnabledAsync()
    {
        if (!_preferences.AutoSaveProjectChanges || !_session.IsDirty || string.IsNullOrWhiteSpace(_session.FilePath)) return;
        await AutoSaveCurrentProjectAsync("Project changes");
    }

    /// <summary>
    /// A hidden window (closed to the tray) cannot own a dialog, so a report is logged instead and
    /// a question is answered no.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string message)
    {
        if (!IsVisible)
        {
            AppendLog($"WARNING: {title}: not confirmed because this window is hidden.");
            return false;
        }
        return await new MessageWindow(title, message, "Cancel", "Continue").ShowDialog<string?>(this) == "Continue";
    }

    private async Task ShowReportAsync(string title, string message)
    {
        if (!IsVisible)
        {
            AppendLog(title + ": " + message);
            return;
        }
        await new MessageWindow(title, message, "Close").ShowDialog<string?>(this);
    }

    private Task<bool> ConfirmDiscardDirtyAsync() => ResolveUnsavedChangesAsync("open or create another project");

    /// <summary>
    /// True when there is nothing unsaved, the changes were saved, or the user chose to discard
    /// them; false when the user cancelled or the save did not complete.
    /// </summary>
    private async Task<bool> ResolveUnsavedChangesAsync(string action)
    {
        if (!_session.IsDirty) return true;
        if (!IsVisible) return false;
        var choice = await new MessageWindow("Unsaved Changes",
            $"'{_session.Project?.ProjectName}' has unsaved changes. Save them before you {action}?",
            "Cancel", "Discard Changes", "Save").ShowDialog<string?>(this);
        if (choice == "Discard Changes") return true;
        if (choice != "Save") return false;
        await SaveAsync();
        return !_session.IsDirty;
    }

    private async Task ReloadHotkeysAsync()
    {
        try { _hotkeys = await _platform.GetHotkeyProfileAsync(); }
        catch (Exception ex) { AppendLog("WARNING: Hotkeys could not be loaded: " + ex.Message); }
    }

    /// <summary>
    /// Hotkey bindings name menu actions by their menu path, as "project.save" for Project → Save,
    /// and hold the key as text such as "Ctrl+S". The action runs after the key event, like a
    /// click on its menu item.
    /// </summary>
    private async Task TryInvokeAssignedHotkeyAsync(KeyEventArgs e)
    {
        if (e.Handled || _hotkeys.Bindings.Count == 0) return;
        var gesture = FormatHotkey(e.KeyModifiers, e.Key);
        var actionId = _hotkeys.Bindings.FirstOrDefault(x => string.Equals(x.Value, gesture, StringComparison.OrdinalIgnoreCase)).Key;
        if (actionId is null) return;
        var menu = this.GetLogicalDescendants().OfType<Menu>().FirstOrDefault();
        var item = menu is null ? null : FindHotkeyMenuItem(menu.Items, "", actionId);
        if (item is null) return;
        e.Handled = true;
        if (!item.IsEffectivelyEnabled)
        {
            _status.Text = item.Header + " is not available right now.";
            return;
        }
        await Dispatcher.UIThread.InvokeAsync(() => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)), DispatcherPriority.Background);
    }

    private static MenuItem? FindHotkeyMenuItem(IEnumerable<object?> items, string prefix, string actionId)
    {
        foreach (var item in items.OfType<MenuItem>())
        {
            var path = prefix.Length == 0 ? Convert.ToString(item.Header) ?? "" : prefix + " > " + item.Header;
            var found = item.Items.OfType<MenuItem>().Any()
                ? FindHotkeyMenuItem(item.Items, path, actionId)
                : string.Equals(NormalizeHotkeyActionId(path), actionId, StringComparison.OrdinalIgnoreCase) ? item : null;
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// "Project > Save Project As…" becomes "project.save.project.as": ellipses and '&amp;' go,
    /// letters are lowercased and every other run of characters becomes one '.'.
    /// </summary>
    private static string NormalizeHotkeyActionId(string path)
    {
        var id = new string(path.Replace("…", "", StringComparison.Ordinal).Replace("&", "", StringComparison.Ordinal)
            .ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '.').ToArray());
        while (id.Contains("..", StringComparison.Ordinal)) id = id.Replace("..", ".", StringComparison.Ordinal);
        return id.Trim('.');
    }

    /// <summary>
    /// Writes a key the way the hotkey settings store it: Ctrl, Alt, Shift, then the key, with
    /// punctuation keys as the character they type on a US layout.
    /// </summary>
    private static string FormatHotkey(KeyModifiers modifiers, Key key)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        parts.Add(key switch
        {
            Key.OemComma => ",",
            Key.OemPeriod => ".",
            Key.OemQuestion => "/",
            Key.OemSemicolon => ";",
            Key.OemQuotes => "'",
            Key.OemOpenBrackets => "[",
            Key.OemCloseBrackets => "]",
            Key.OemPipe => "\\",
            Key.OemPlus => "+",
            Key.OemMinus => "-",
            _ => key.ToString()
        });
        return string.Join("+", parts);
    }

    /// <summary>
    /// Refreshes show the open project's path in the project box. While the recent-project list
    /// is open the typed search is kept; Escape brings the path back.
    /// </summary>
    private void SetProjectPathText(string text)
    {
        _historyOriginalText = text;
        if (_historyPanel.IsVisible) return;
        SetProjectPathTextSilently(text);
    }

    private void SetProjectPathTextSilently(string text)
    {
        _historyUpdating = true;
        try { _projectPath.Text = text; }
        finally { _historyUpdating = false; }
    }

    /// <summary>
    /// Typing filters the recent projects; text that names an existing project file opens it, as
    /// a pasted or dropped path does. The open project's own path, which the program puts into
    /// the box, is not typing: TextChanged arrives after the silent set has returned.
    /// </summary>
    private async Task ProjectPathTextChangedAsync()
    {
        if (_historyUpdating || _projectPath.Text == _historyOriginalText) return;
        var text = (_projectPath.Text ?? "").Trim().Trim('"');
        ShowProjectHistory(text, forceShow: false);
        if (!File.Exists(text) || !ProjectFileTypes.IsProjectPath(text)) return;
        if (!string.IsNullOrWhiteSpace(_session.FilePath)
            && string.Equals(Path.GetFullPath(text), Path.GetFullPath(_session.FilePath), StringComparison.OrdinalIgnoreCase)) return;
        await OpenProjectFromBoxAsync(Path.GetFullPath(text));
    }

    private async Task ProjectPathKeyDownAsync(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                e.Handled = true;
                if (!_historyPanel.IsVisible) ShowProjectHistory(_projectPath.Text ?? "", forceShow: true);
                SelectHistoryEntry(Math.Min(_historyEntries.Count - 1, _historySelectedIndex + 1));
                break;
            case Key.Up when _historyPanel.IsVisible:
                e.Handled = true;
                SelectHistoryEntry(Math.Max(0, _historySelectedIndex - 1));
                break;
            case Key.Escape when _historyPanel.IsVisible:
                e.Handled = true;
                HideProjectHistory();
                SetProjectPathTextSilently(_historyOriginalText);
                break;
            case Key.Enter:
                e.Handled = true;
                // With the list open, Enter means the highlighted recent project, or the first one
                // when nothing is highlighted yet.
                if (_historyPanel.IsVisible && _historyEntries.Count > 0)
                {
                    await OpenProjectFromBoxAsync(_historyEntries[Math.Max(0, _historySelectedIndex)].Path);
                    return;
                }
                var path = (_projectPath.Text ?? "").Trim().Trim('"');
                if (File.Exists(path) && ProjectFileTypes.IsProjectPath(path))
                    await OpenProjectFromBoxAsync(Path.GetFullPath(path));
                else
                    _status.Text = "Type the path of an existing project file, or pick a recent project.";
                break;
        }
    }

    private async Task OpenProjectFromBoxAsync(string path)
    {
        HideProjectHistory();
        if (await ConfirmDiscardDirtyAsync()) await OpenProjectPathAsync(path);
        // The box shows the open project again, whether the switch happened or not.
        SetProjectPathTextSilently(_session.FilePath ?? _historyOriginalText);
    }

    /// <summary>
    /// Shows up to 12 existing recent projects that match every word of the query. Without
    /// forceShow an empty query, or one without matches, closes the list instead.
    /// </summary>
    private void ShowProjectHistory(string query, bool forceShow)
    {
        var entries = _recent.Filter(query ?? "").Where(x => x.Exists).Take(12).ToList();
        if (!forceShow && (string.IsNullOrWhiteSpace(query) || entries.Count == 0))
        {
            HideProjectHistory();
            return;
        }
        _historyEntries = entries;
        _historySelectedIndex = -1;
        _historyButtons.Clear();
        var list = new StackPanel { Spacing = 2 };
        list.Children.Add(new TextBlock
        {
            Text = entries.Count == 0 ? "No recent projects" + (string.IsNullOrWhiteSpace(query) ? "" : " match '" + query + "'") : "RECENT PROJECTS",
            FontSize = 10.5,
            FontWeight = FontWeight.Bold,
            Opacity = 0.58,
            Margin = new Thickness(6, 0, 0, 4)
        });
        foreach (var entry in entries)
        {
            var content = new StackPanel { Spacing = 1 };
            content.Children.Add(new TextBlock { Text = entry.DisplayName, FontWeight = FontWeight.SemiBold });
            content.Children.Add(new TextBlock { Text = entry.Path, FontSize = 11, Opacity = 0.65, TextTrimming = TextTrimming.CharacterEllipsis });
            var button = new Button
            {
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent,
                Padding = new Thickness(8, 5)
            };
            var captured = entry.Path;
            button.Click += async (_, _) => await OpenProjectFromBoxAsync(captured);
            _historyButtons.Add(button);
            list.Children.Add(button);
        }
        _historyPanel.Child = new ScrollViewer { Content = list, MaxHeight = 360 };
        _historyPanel.IsVisible = true;
    }

    private void SelectHistoryEntry(int index)
    {
        if (index < 0 || index >= _historyButtons.Count) return;
        _historySelectedIndex = index;
        for (var i = 0; i < _historyButtons.Count; i++)
            _historyButtons[i].Background = i == index ? new SolidColorBrush(Color.FromArgb(30, 45, 125, 210)) : Brushes.Transparent;
        _historyButtons[index].BringIntoView();
    }

    private void HideProjectHistory()
    {
        _historyPanel.IsVisible = false;
        _historySelectedIndex = -1;
    }

    private async Task OpenProjectRecoveryAsync()
    {
        if (_session.Project is null || string.IsNullOrWhiteSpace(_session.FilePath))
        {
            await ShowReportAsync("Project Backups / Recovery", "Open a saved project first.");
            return;
        }
        if (!SourceTransferAllowsProjectSwitch("recover a project backup")) return;
        var projectPath = _session.FilePath;
        var choice = await new ProjectRecoveryWindow(projectPath, ProjectRecovery.FindBackups(projectPath)).ShowDialog<ProjectRecoveryChoice?>(this);
        if (choice is null) return;
        try
        {
            switch (choice.Action)
            {
                case ProjectRecoveryAction.Reveal:
                    await RunPlatformAsync("shell.open_path_location", arguments: new Dictionary<string, string> { ["path"] = choice.BackupPath });
                    break;
                case ProjectRecoveryAction.OpenSafely:
                    if (!await ConfirmDiscardDirtyAsync()) return;
                    var copy = ProjectRecovery.OpenSafely(choice.BackupPath, projectPath);
                    AppendLog("Backup copied for safe opening: " + copy);
                    await OpenProjectPathAsync(copy, checkExistingWindow: false);
                    break;
                case ProjectRecoveryAction.Restore:
                    if (!await ConfirmAsync("Restore Project Backup",
                            $"Replace {Path.GetFileName(projectPath)} with {Path.GetFileName(choice.BackupPath)}?\n\nThe current project file is kept as another backup first." +
                            (_session.IsDirty ? " Unsaved changes in this window are discarded." : "")))
                        return;
                    var kept = ProjectRecovery.Restore(choice.BackupPath, projectPath);
                    _mcpTimelineChanges.Clear();
                    _session.Open(projectPath);
                    _recent.Touch(projectPath, _session.Project?.ProjectName);
                    AppendLog("Restored " + projectPath + " from " + choice.BackupPath + "; the replaced file was kept as " + kept);
                    _status.Text = "Project restored from backup.";
                    await RefreshAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            await ShowReportAsync("Project recovery failed", ex.Message);
        }
    }

    private async Task ShowFirstRunAsync()
    {
        FirstRunOnboardingStore.MarkShown();
        var choice = await new MessageWindow("Welcome to WELTETEC",
            "WELTETEC builds videos from web and local sources, a narrated timeline and background music, and renders them with FFmpeg on this computer.\n\n" +
            "1. Set up the tools: yt-dlp, Deno and FFmpeg for sources and rendering, and optionally Real-ESRGAN for AI upscaling.\n" +
            "2. Connect ChatGPT through Integration Settings if you want it to read and edit the open project through the MCP bridge.\n" +
            "3. Create or open a project, add sources and follow the Workflow tab.\n\n" +
            "This window stays available under Help → Welcome & AI Setup.",
            "Later", "ChatGPT Integration…", "Set Up Tools…").ShowDialog<string?>(this);
        if (choice == "Set Up Tools…") await SetupUpdateToolsAsync();
        else if (choice == "ChatGPT Integration…") await RunPlatformAsync("chat.integration");
    }

    private static readonly (string Label, string Components, bool Force)[] ToolSetupChoices =
    [
        ("Standard tools — yt-dlp, Deno, FFmpeg", "yt-dlp,deno,ffmpeg", false),
        ("Standard tools + AI upscaling (Real-ESRGAN)", "yt-dlp,deno,ffmpeg,realesrgan", false),
        ("AI upscaling only (Real-ESRGAN)", "realesrgan", false),
        ("Reinstall all tools", "yt-dlp,deno,ffmpeg,realesrgan", true)
    ];

    private async Task SetupUpdateToolsAsync()
    {
        var picked = await new OptionPickerWindow("Setup / Update Tools", "Which tools should WELTETEC check, install or update?",
            ToolSetupChoices.Select(x => x.Label).ToArray(), ToolSetupChoices[0].Label).ShowDialog<string?>(this);
        var choice = ToolSetupChoices.FirstOrDefault(x => x.Label == picked);
        if (choice.Label is null) return;
        await RunPlatformAsync("settings.setup_tools", arguments: new Dictionary<string, string>
        {
            ["components"] = choice.Components,
            ["force"] = choice.Force.ToString()
        });
    }

    /// <summary>
    /// Clears the retained lines, including ones still waiting for a flush. Operation buttons stay,
    /// so later lines of a running operation are still grouped.
    /// </summary>
    private void ClearDiagnostics()
    {
        lock (_diagnosticsGate)
        {
            _pendingDiagnostics.Clear();
            _suppressedPendingDiagnostics.Clear();
        }
        _visibleDiagnostics.Clear();
        RefreshDiagnosticsView(scrollToEnd: false);
    }

    /// <summary>
    /// A rooted path starts after whitespace, a quote, '(' or '=': "C:\…", "\\server\…" or "/…".
    /// The slashes of a URL never match, because they follow ':' or another slash.
    /// </summary>
    private static readonly Regex DiagnosticPathStart = new(@"(?<=^|[\s""'(=])(?:[A-Za-z]:[\\/]|\\\\|/)(?=[^\s/\\])", RegexOptions.Compiled);
    private static readonly char[] DiagnosticPathTrailing = ['.', ',', ';', ':', ')', ']', '\'', '"', ' '];

    /// <summary>
    /// The file or folder path that a diagnostic line names, read from the text alone. A quoted
    /// path ends at its closing quote, otherwise the path runs to the end of the line. A Unix path
    /// needs a second segment or an extension, so "/s" in prose is not taken for one.
    /// </summary>
    private static string? TryGetUsefulDiagnosticPath(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var match = DiagnosticPathStart.Match(text);
        if (!match.Success) return null;
        var start = match.Index;
        var end = start > 0 && text[start - 1] is '"' or '\'' ? text.IndexOf(text[start - 1], start) : -1;
        var candidate = (end > start ? text[start..end] : text[start..]).TrimEnd(DiagnosticPathTrailing);
        if (candidate.Length < 3) return null;
        if (candidate[0] == '/' && candidate[1] != '/')
        {
            var firstWord = candidate.Split(' ', 2)[0];
            if (firstWord.IndexOf('/', 1) < 0 && !firstWord.Contains('.')) return null;
        }
        return candidate;
    }

    /// <summary>
    /// The named path when it exists on disk, trying shorter prefixes at spaces so trailing words
    /// such as "(12 MB)" are dropped. Empty when nothing exists.
    /// </summary>
    private static string TryGetExistingDiagnosticPath(string text)
    {
        var candidate = TryGetUsefulDiagnosticPath(text);
        while (!string.IsNullOrWhiteSpace(candidate))
        {
            if (File.Exists(candidate) || Directory.Exists(candidate)) return candidate;
            var cut = candidate.LastIndexOf(' ');
            if (cut <= 0) break;
            candidate = candidate[..cut].TrimEnd(DiagnosticPathTrailing);
        }
        return "";
    }

    private async Task OpenReferencedDiagnosticPathAsync()
    {
        var line = SelectedDiagnosticLinesInDisplayOrder().FirstOrDefault();
        var path = line is null ? "" : TryGetExistingDiagnosticPath(line.Text);
        if (string.IsNullOrWhiteSpace(path))
        {
            ShowTransientStatus("Select a diagnostic line that names an existing file or folder.");
            return;
        }
        await RunPlatformAsync("shell.open_path_location", arguments: new Dictionary<string, string> { ["path"] = path });
    }

    /// <summary>
    /// Starts dragging the file or folder of the pressed line once the pointer has moved past the
    /// threshold, so other programs receive the real item (and its path as text).
    /// </summary>
    private async Task ContinueDiagnosticPathDragAsync(PointerEventArgs e)
    {
        if (_diagnosticDragInProgress || _diagnosticDragPress is not { } press || _diagnosticDragAnchor is not { } anchor) return;
        var position = e.GetPosition(_log);
        if (Math.Abs(position.X - _diagnosticDragStart.X) < DiagnosticDragThreshold
            && Math.Abs(position.Y - _diagnosticDragStart.Y) < DiagnosticDragThreshold) return;
        var path = TryGetExistingDiagnosticPath(anchor.Text);
        if (string.IsNullOrWhiteSpace(path))
        {
            ResetDiagnosticPathDrag();
            return;
        }
        _diagnosticDragInProgress = true;
        try
        {
            IStorageItem? item = File.Exists(path)
                ? await StorageProvider.TryGetFileFromPathAsync(path)
                : await StorageProvider.TryGetFolderFromPathAsync(path);
            var data = new DataTransferItem();
            if (item is not null) data.SetFile(item);
            data.SetText(path);
            var transfer = new DataTransfer();
            transfer.Add(data);
            await DragDrop.DoDragDropAsync(press, transfer, DragDropEffects.Copy | DragDropEffects.Link);
        }
        catch (Exception ex)
        {
            ShowTransientStatus("Could not drag " + path + ": " + ex.Message, 5000);
        }
        finally
        {
            ResetDiagnosticPathDrag();
        }
    }

    private void ResetDiagnosticPathDrag()
    {
        _diagnosticDragPress = null;
        _diagnosticDragAnchor = null;
        _diagnosticDragInProgress = false;
    }

    /// <summary>
    /// Runs Required Footage as a foreground operation, then offers the two ways out of its
    /// issues: a quality fallback for sources offered only below the project minimum, and full
    /// downloads for sources whose site refused ranged downloads.
    /// </summary>
    async Task RunRequiredFootageForegroundAsync(string command, bool requiresProject, bool showResult, string? itemId, IReadOnlyDictionary<string, string>? arguments)
    {
        if (_busy) return;
        if (_sourceTransferBusy)
        {
            _status.Text = "Required Footage rewrites sources and the Timeline, so it waits until the active source operation finishes or is cancelled.";
            return;
        }
        if (requiresProject && !await EnsureProjectSavedAsync()) return;
        DiagnosticOperation? operation = StartDiagnosticOperation(command);
        using System.Threading.CancellationTokenSource operationCts = new();
        _foregroundCts = operationCts;
        SetBusy(true, command);
        var success = false;
        var cancelled = false;
        try
        {
            PlatformCommandResult result = await _platform.ExecuteAsync(
                new PlatformCommandRequest(command, _session.FilePath, itemId, arguments, operation?.Id), operationCts.Token);
            FlushPlatformLogs();
            success = result.Success;
            _status.Text = string.IsNullOrWhiteSpace(result.Message)
                ? (result.Success ? "Required footage is ready." : "Required footage failed.")
                : result.Message.Split('\n')[0];
            if (result.ProjectMayHaveChanged && !string.IsNullOrWhiteSpace(_session.FilePath) && File.Exists(_session.FilePath))
            {
                try { _session.Open(_session.FilePath); }
                catch (Exception reopenEx) { AppendLog("Project reload warning: " + reopenEx.Message, operation); }
            }
            await RefreshAsync();

            var qualityIssues = ParseRequiredFootageQualityIssues(result);
            var transportIssues = ParseRequiredFootageTransportIssues(result);
            cancelled = string.Equals(result.Message, "Cancelled.", StringComparison.OrdinalIgnoreCase);
            // Issues are answered through their own dialogs; a plain failure gets the report.
            if (!cancelled && (showResult || !result.Success && qualityIssues.Count == 0 && transportIssues.Count == 0))
                await ShowReportAsync(result.Success ? "WELTETEC Report" : "WELTETEC Error", result.Message);
            if (cancelled) return;

            var qualityResolved = qualityIssues.Count == 0;
            if (qualityIssues.Count > 0)
            {
                var choice = await new RequiredFootageQualityFallbackWindow(qualityIssues).ShowDialog<RequiredFootageQualityFallbackChoice?>(this);
                if (choice is not null)
                {
                    var chosen = qualityIssues.Where(x => choice.SourceIds.Contains(x.SourceId, StringComparer.OrdinalIgnoreCase)).ToList();
                    if (choice.Action == RequiredFootageQualityFallbackAction.ReplaceSource)
                    {
                        foreach (var source in chosen.Select(x => _session.Project?.Sources.FirstOrDefault(s => string.Equals(s.Id, x.SourceId, StringComparison.OrdinalIgnoreCase))).OfType<FcSource>().ToList())
                            await EditSourceAsync(source);
                        _status.Text = "After replacing the source(s), run Download Required Footage again.";
                    }
                    else
                    {
                        var (fallback, status) = choice.Action switch
                        {
                            RequiredFootageQualityFallbackAction.AllowBelowMinimum => ("allow_below_minimum", $"Downloading {chosen.Count} source(s) below the project minimum…"),
                            RequiredFootageQualityFallbackAction.ReviewLater => ("review_later", $"Downloading {chosen.Count} source(s) for quality review…"),
                            _ => ("ai_upscale", $"Downloading and AI-upscaling the required ranges of {chosen.Count} source(s)…")
                        };
                        // Sources left unticked stay unresolved, so the run only counts as resolved
                        // when every issue was handled.
                        qualityResolved = await RunRequiredFootageQualityRetryAsync(chosen, fallback, status, operationCts.Token, operation!, choice.AiProfile)
                                          && chosen.Count == qualityIssues.Count;
                    }
                }
            }

            var transportResolved = transportIssues.Count == 0;
            if (transportIssues.Count > 0 && await ConfirmAsync("Ranged Download Refused",
                    $"The site refused ranged downloads for {transportIssues.Count} source(s):\n\n" +
                    string.Join("\n", transportIssues.Select(x => $"• {x.SourceId}: {x.FailedRanges} range(s), {x.RequiredFootage} needed — {x.Reason}")) +
                    "\n\nDownload these full sources instead and take the required footage from them?"))
                transportResolved = await RunRequiredFootageFullSourceFallbackAsync(transportIssues, operationCts.Token);

            success = result.Success || qualityIssues.Count + transportIssues.Count > 0 && qualityResolved && transportResolved;
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            _status.Text = "Required footage cancelled.";
        }
        finally
        {
            if (operation is not null && !operation.IsComplete)
                CompleteDiagnosticOperation(operation, success, cancelled || operationCts.IsCancellationRequested);
            if (ReferenceEquals(_foregroundCts, operationCts))
                _foregroundCts = null;
            SetBusy(false, "");
        }
    }
}
