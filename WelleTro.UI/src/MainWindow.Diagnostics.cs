/*
 * Collects diagnostic lines, groups them into named operations, filters them for the log list, and
 * lets the user copy, export or begin dragging a file path from a row. Queued lines are drained in
 * batches by FlushPlatformLogs, which reposts itself to the UI dispatcher, while AppendLog appends
 * one line at once; both end in AppendPreparedLogLines, which registers groups on first sight,
 * trims the retained queue and refreshes the view. Runs live in _diagnosticOperations keyed by id,
 * but buttons in _diagnosticOperationButtons are keyed by display name, so several runs share one
 * button. RefreshDiagnosticsView rebuilds _diagnosticRows from _visibleDiagnostics through the
 * group filter and then the severity filter, and copy and export read from those two collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Input;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

using WelleTro.Application;
using Avalonia.Collections;

namespace WelleTro.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Takes at most DiagnosticsBatchSize queued lines under _diagnosticsGate and appends them
    /// after leaving the lock, so UI work never runs while holding the gate.
    /// _diagnosticsFlushScheduled works as a flag meaning a flush is already posted; this method
    /// clears it when done and sets it again only if more lines remain.
    /// </summary>
    private void FlushPlatformLogs()
    {
        // Once shutdown is requested, queued lines are left where they are and the flag is
        // cleared, so no further flush gets posted.
        if (Volatile.Read(ref _shutdownRequested) != 0)
        {
            Interlocked.Exchange(ref _diagnosticsFlushScheduled, 0);
            return;
        }

        List<DiagnosticLine> batch = new(DiagnosticsBatchSize + 1);
        bool hasMore = false;
        lock (_diagnosticsGate)
        {
            for (int i = 0; i < DiagnosticsBatchSize && _pendingDiagnostics.Count > 0; i++)
            {
                batch.Add(_pendingDiagnostics.Dequeue());
            }

            // Suppression summaries are added only after the queue is empty, so they follow the
            // lines they summarize. With a batch size of 200 and 250 queued lines, the first call
            // takes 200 and reposts, and the second takes the last 50 plus one summary per
            // operation key.
            if (_suppressedPendingDiagnostics.Count > 0 && _pendingDiagnostics.Count == 0)
            {
                foreach (KeyValuePair<string, (int Count, string OperationName, string Command, string ProjectPath)> item in _suppressedPendingDiagnostics)
                {
                    // The timestamp is the time of flushing, not of the suppressed lines, and the
                    // severity is Message, so summaries never add to the error or warning counts.
                    string text = $"[{DateTime.Now:HH:mm:ss}] … {item.Value.Count} repetitive diagnostic line(s) suppressed to keep the editor responsive.";
                    batch.Add(new DiagnosticLine { Text = text, Severity = DiagnosticSeverity.Message, OperationId = item.Key, OperationName = item.Value.OperationName, Command = item.Value.Command, ProjectPath = item.Value.ProjectPath });
                }

                // Clearing the counts means the next summary covers only lines suppressed after
                // this one.
                _suppressedPendingDiagnostics.Clear();
            }

            hasMore = _pendingDiagnostics.Count > 0;
        }

        if (batch.Count > 0)
        {
            AppendPreparedLogLines(batch);
        }

        // The flag is cleared before the second count check, so lines queued while the batch was
        // being appended still get a follow-up flush. The exchange back to 1 posts only when the
        // flag was still 0, which avoids posting a second flush.
        Interlocked.Exchange(ref _diagnosticsFlushScheduled, 0);
        lock (_diagnosticsGate)
        {
            hasMore |= _pendingDiagnostics.Count > 0;
        }

        if (hasMore && Interlocked.Exchange(ref _diagnosticsFlushScheduled, 1) == 0)
        {
            // Background priority lets input and rendering run between batches.
            Dispatcher.UIThread.Post(FlushPlatformLogs, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Blank messages are dropped. Severity is taken from the raw message, before the HH:mm:ss
    /// prefix is added. Without an operation the line gets an empty id and name, so it belongs to
    /// no group, but its project path still falls back to the session file.
    /// </summary>
    private void AppendLog(string message, DiagnosticOperation? operation = null)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        string text = $"[{DateTime.Now:HH:mm:ss}] {message}";
        DiagnosticLine line = new()
        {
            Text = text,
            Severity = ClassifyDiagnostic(message),
        };
        line.OperationId = operation?.Id ?? "";
        line.OperationName = operation?.DisplayName ?? "";
        line.Command = operation?.Command ?? "";
        line.ProjectPath = operation?.ProjectPath ?? _session.FilePath ?? "";
        // This skips the pending queue, so the line shows at once and can appear ahead of queued
        // lines that have not been flushed yet.
        AppendPreparedLogLines([line]);
    }

    private void AppendPreparedLogLines(IEnumerable<DiagnosticLine> lines)
    {
        foreach (DiagnosticLine line in lines)
        {
            if (line is null || string.IsNullOrWhiteSpace(line.Text))
            {
                continue;
            }

            // A line with an operation id but no name takes the display name of its command, so
            // the group filter matches it.
            if (!string.IsNullOrWhiteSpace(line.OperationId) && string.IsNullOrWhiteSpace(line.OperationName))
            {
                line.OperationName = DiagnosticOperationDisplayName(line.Command);
            }

            // The first line seen with an unknown operation id registers a group for it. If no
            // display name can be found, nothing is registered, and each later line with that id
            // tries again.
            if (!string.IsNullOrWhiteSpace(line.OperationId) && !_diagnosticOperations.ContainsKey(line.OperationId))
            {
                string groupName = line.OperationName;
                if (!string.IsNullOrWhiteSpace(groupName))
                {
                    DiagnosticOperation operation = new()
                    {
                        Id = line.OperationId,
                        Command = line.Command,
                        DisplayName = groupName,
                        ProjectPath = line.ProjectPath
                    };
                    // The command check ignores case. These operations are marked complete and
                    // successful right away, so their button shows the completed marker and never
                    // the active one.
                    if (string.Equals(line.Command, "mcp.activity", StringComparison.OrdinalIgnoreCase))
                    {
                        operation.IsComplete = true;
                        operation.Succeeded = true;
                    }
                    RegisterDiagnosticOperation(operation);
                }
            }

            // _visibleDiagnostics is bounded: past MaxVisibleDiagnostics the oldest lines are
            // dropped. Filter counts and a full export therefore cover only this retained window.
            _visibleDiagnostics.Enqueue(line);
            while (_visibleDiagnostics.Count > MaxVisibleDiagnostics)
            {
                _visibleDiagnostics.Dequeue();
            }
        }

        // The view is refreshed once for the whole batch, not once per line.
        RefreshDiagnosticsView(scrollToEnd: true);
    }

    /// <summary>
    /// Returns null for commands with no display name; CompleteDiagnosticOperation accepts null, so
    /// callers can pass the result along without checking. A new GUID in "N" form (32 hex digits,
    /// no hyphens) gives each run its own id, even when the same command runs again.
    /// </summary>
    private DiagnosticOperation? StartDiagnosticOperation(string command)
    {
        string displayName = DiagnosticOperationDisplayName(command);
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return null;
        }

        DiagnosticOperation operation = new()
        {
            Id = Guid.NewGuid().ToString("N"),
            Command = command,
            DisplayName = displayName,
            ProjectPath = _session.FilePath ?? ""
        };
        RegisterDiagnosticOperation(operation);
        return operation;
    }

    /// <summary>
    /// Duplicate ids are ignored, so the first registration wins. A second operation with a display
    /// name that already has a button is stored but reuses that button; only the markers are
    /// refreshed.
    /// </summary>
    private void RegisterDiagnosticOperation(DiagnosticOperation operation)
    {
        if (string.IsNullOrWhiteSpace(operation.Id) || _diagnosticOperations.ContainsKey(operation.Id))
        {
            return;
        }

        _diagnosticOperations[operation.Id] = operation;
        string group = operation.DisplayName;
        if (string.IsNullOrWhiteSpace(group) || _diagnosticOperationButtons.ContainsKey(group))
        {
            UpdateDiagnosticOperationButtons();
            return;
        }

        Button button = UiButton(group, false);
        button.Padding = new Thickness(9, 3);
        // The handler captures the display name, so clicking filters by group name and not by one
        // run's id, despite the field name _diagnosticOperationFilterId.
        button.Click += (_, _) => SetDiagnosticOperationFilter(group);
        _diagnosticOperationButtons[group] = button;
        _diagnosticOperationBar.Children.Add(button);
        UpdateDiagnosticOperationButtons();
    }

    /// <summary>
    /// Null is ignored. This updates button markers only; rows that are already shown are not
    /// refreshed.
    /// </summary>
    private void CompleteDiagnosticOperation(DiagnosticOperation? operation, bool success, bool cancelled = false)
    {
        if (operation is null)
        {
            return;
        }

        operation.IsComplete = true;
        operation.Succeeded = success;
        operation.WasCancelled = cancelled;
        UpdateDiagnosticOperationButtons();
    }

    private void SetDiagnosticOperationFilter(string operationGroup)
    {
        // The stored value is a display name compared without case; an empty value means all
        // activity.
        _diagnosticOperationFilterId = operationGroup ?? "";
        UpdateDiagnosticOperationButtons();
        RefreshDiagnosticsView(scrollToEnd: true);
    }

    /// <summary>
    /// For each button, collects every run with that display name (ignoring case), ordered by
    /// StartedUtc, and picks a marker. Any incomplete run wins with ●; otherwise the latest run
    /// decides: ■ if cancelled, ✓ if it succeeded, ⚠ otherwise. Example: an older run still active
    /// and a newer run that failed gives ●.
    /// </summary>
    private void UpdateDiagnosticOperationButtons()
    {
        bool showAllActivity = string.IsNullOrWhiteSpace(_diagnosticOperationFilterId);
        _diagnosticsAllActivity.FontWeight = showAllActivity ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal;
        _diagnosticsAllActivity.Background = showAllActivity ? new SolidColorBrush(Color.FromArgb(30, 45, 125, 210)) : Brushes.Transparent;

        foreach (KeyValuePair<string, Button> pair in _diagnosticOperationButtons)
        {
            DiagnosticOperation[] sameName = _diagnosticOperations.Values
                .Where(x => string.Equals(x.DisplayName, pair.Key, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.StartedUtc)
                .ToArray();
            if (sameName.Length == 0)
            {
                continue;
            }

            DiagnosticOperation latest = sameName[^1];
            bool active = sameName.Any(x => !x.IsComplete);
            string marker = active ? "● " : latest.WasCancelled ? "■ " : latest.Succeeded ? "✓ " : "⚠ ";
            pair.Value.Content = marker + pair.Key;
            bool selected = string.Equals(_diagnosticOperationFilterId, pair.Key, StringComparison.OrdinalIgnoreCase);
            pair.Value.FontWeight = selected ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal;
            pair.Value.Background = selected ? new SolidColorBrush(Color.FromArgb(30, 45, 125, 210)) : Brushes.Transparent;
            ToolTip.SetTip(pair.Value, active
                ? $"{pair.Key} — {sameName.Count(x => !x.IsComplete)} run(s) active. Click to show all {pair.Key} diagnostics from this window session."
                : $"{pair.Key} — latest run {(latest.WasCancelled ? "cancelled" : latest.Succeeded ? "completed" : "failed")}; {sameName.Length} run(s) retained. Click to show all {pair.Key} diagnostics from this window session.");
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Unknown commands map to the empty string, which
    /// callers treat as having no group. Several commands share a name; for example, both webpage
    /// montage commands map to "Webpage Images", so their runs share one button and one filter.
    /// </summary>
    private static string DiagnosticOperationDisplayName(string command) => command switch
    {
        "sources.check_availability" => "Source Check",
        "sources.scout_analysis" => "Scout Sources",
        "sources.download_all" => "Download Full Sources",
        "sources.download_selected" => "Download Source",
        "sources.webpage_montage" => "Webpage Images",
        "sources.webpage_montage_selected" => "Webpage Images",
        "sources.download_required" => "Required Footage",
        "sources.download_required_selected" => "Required Footage",
        "workflow.scene_analysis" => "Scene Analysis",
        "timeline.quality_ai_upscale" => "AI Upscale",
        "timeline.quality_use_existing_ai" => "AI Quality Remap",
        "timeline.quality_approve_below_minimum" => "AI Quality Approval",
        "workflow.preflight" => "Technical Preflight",
        "workflow.presentation_review" => "Presentation Review",
        "workflow.editorial_auto_match" => "Editorial Auto-Match",
        "workflow.narration_studio" => "Narration Studio",
        "workflow.edit_narration" => "Narration",
        "workflow.project_audio" => "Project Audio",
        "utility.audio_mixer" => "Audio Mixer",
        "build.preview" => "Build Preview",
        "build.portrait_preview" => "Portrait Preview",
        "build.1080p" => "Build 1080p",
        "build.shorts_1080p" => "Build Shorts",
        "build.4k" => "Build 4K",
        "build.ai4k" => "AI Build 4K",
        "utility.ai_upscale_videos" => "AI Upscale Videos",
        "utility.lossless_join" => "Join Videos",
        "publish.thumbnail_composer" => "Thumbnail Composer",
        "publish.youtube" => "Publishing Studio",
        "project.create_shorts" => "Create Shorts",
        "settings.setup_tools" => "Setup / Update Tools",
        "mcp.activity" => "ChatGPT / MCP",
        _ => ""
    };

    /// <summary>
    /// Plain substring checks that ignore case, with error patterns tested first. Example: "Build
    /// FAILED with 2 warnings" matches "FAILED" and is classified as Error even though it also
    /// contains "warning". Text that matches nothing is a Message.
    /// </summary>
    private static DiagnosticSeverity ClassifyDiagnostic(string line)
    {
        string text = line ?? "";
        if (text.Contains("ERROR:", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" error CS", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("FAILED", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("FAIL ", StringComparison.OrdinalIgnoreCase))
        {
            return DiagnosticSeverity.Error;
        }

        if (text.Contains("WARNING:", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("warning", StringComparison.OrdinalIgnoreCase))
        {
            return DiagnosticSeverity.Warning;
        }

        return DiagnosticSeverity.Message;
    }

    private void SetDiagnosticsFilter(DiagnosticFilter filter)
    {
        _diagnosticFilter = filter;
        UpdateDiagnosticsFilterButtons();
        RefreshDiagnosticsView(scrollToEnd: true);
    }

    /// <summary>
    /// The counts follow the group filter but ignore the severity filter, so each button shows how
    /// many rows it would show within the current group. The message count is found by subtraction,
    /// and the file count runs TryGetUsefulDiagnosticPath on every retained line each time this is
    /// called.
    /// </summary>
    private void UpdateDiagnosticsFilterButtons()
    {
        IEnumerable<DiagnosticLine> diagnostics = _visibleDiagnostics;
        if (!string.IsNullOrWhiteSpace(_diagnosticOperationFilterId))
        {
            diagnostics = diagnostics.Where(x => string.Equals(x.OperationName, _diagnosticOperationFilterId, StringComparison.OrdinalIgnoreCase));
        }

        DiagnosticLine[] snapshot = diagnostics.ToArray();
        int errors = snapshot.Count(x => x.Severity == DiagnosticSeverity.Error);
        int warnings = snapshot.Count(x => x.Severity == DiagnosticSeverity.Warning);
        int messages = snapshot.Length - errors - warnings;
        int filePaths = snapshot.Count(x => TryGetUsefulDiagnosticPath(x.Text) is not null);
        _diagnosticsAll.Content = $"All ({snapshot.Length})";
        _diagnosticsErrors.Content = $"Errors ({errors})";
        _diagnosticsWarnings.Content = $"Warnings ({warnings})";
        _diagnosticsMessages.Content = $"Messages ({messages})";
        _diagnosticsFilePaths.Content = $"Files ({filePaths})";

        var pairs = new[]
        {
            (_diagnosticsAll, DiagnosticFilter.All),
            (_diagnosticsErrors, DiagnosticFilter.Errors),
            (_diagnosticsWarnings, DiagnosticFilter.Warnings),
            (_diagnosticsMessages, DiagnosticFilter.Messages),
            (_diagnosticsFilePaths, DiagnosticFilter.FilePaths)
        };
        foreach ((Button button, DiagnosticFilter filter) in pairs)
        {
            bool selected = _diagnosticFilter == filter;
            button.FontWeight = selected ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal;
            button.Background = selected ? new SolidColorBrush(Color.FromArgb(30, 45, 125, 210)) : Brushes.Transparent;
        }
    }

    /// <summary>
    /// Records the current selection before the rows are rebuilt, because clearing _diagnosticRows
    /// drops it. Afterwards it reselects each new row that the HashSet finds equal to a row
    /// selected before, in list order.
    /// </summary>
    private void RefreshDiagnosticsView(bool scrollToEnd)
    {
        HashSet<DiagnosticLine> selectedBefore = _log.SelectedItems?.OfType<DiagnosticLine>().ToHashSet() ?? [];

        IEnumerable<DiagnosticLine> rows = _visibleDiagnostics;
        if (!string.IsNullOrWhiteSpace(_diagnosticOperationFilterId))
        {
            rows = rows.Where(x => string.Equals(x.OperationName, _diagnosticOperationFilterId, StringComparison.OrdinalIgnoreCase));
        }
        rows = _diagnosticFilter switch
        {
            DiagnosticFilter.Errors => rows.Where(x => x.Severity == DiagnosticSeverity.Error),
            DiagnosticFilter.Warnings => rows.Where(x => x.Severity == DiagnosticSeverity.Warning),
            DiagnosticFilter.Messages => rows.Where(x => x.Severity == DiagnosticSeverity.Message),
            DiagnosticFilter.FilePaths => rows.Where(x => TryGetUsefulDiagnosticPath(x.Text) is not null),
            _ => rows
        };

        _diagnosticRows.Clear();
        foreach (DiagnosticLine row in rows)
        {
            _diagnosticRows.Add(row);
        }

        if (selectedBefore.Count > 0)
        {
            var restored = _log.SelectedItems;
            if (restored is not null)
            {
                restored.Clear();
                foreach (DiagnosticLine row in _diagnosticRows)
                {
                    if (selectedBefore.Contains(row))
                    {
                        restored.Add(row);
                    }
                }
            }
        }

        UpdateDiagnosticsFilterButtons();
        // Scrolling to the end is skipped when something was selected, so the user's place in the
        // list is kept. Exceptions from ScrollIntoView are swallowed.
        if (scrollToEnd && _diagnosticRows.Count > 0 && selectedBefore.Count == 0)
        {
            try { _log.ScrollIntoView(_diagnosticRows[^1]); } catch { }
        }
    }

    /// <summary>
    /// Returns selected rows in list order rather than the order they were clicked, with an empty
    /// list when nothing is selected.
    /// </summary>
    private IReadOnlyList<DiagnosticLine> SelectedDiagnosticLinesInDisplayOrder()
    {
        HashSet<DiagnosticLine> selected = _log.SelectedItems?.OfType<DiagnosticLine>().ToHashSet() ?? [];
        if (selected.Count == 0)
        {
            return [];
        }

        return _diagnosticRows.Where(selected.Contains).ToArray();
    }

    private async Task CopySelectedDiagnosticsAsync()
    {
        IReadOnlyList<DiagnosticLine> selected = SelectedDiagnosticLinesInDisplayOrder();
        if (selected.Count == 0)
        {
            ShowTransientStatus("Select one or more diagnostic lines first.", 3000);
            return;
        }

        await CopyDiagnosticsAsync(selected, selected.Count == 1 ? "diagnostic line" : $"{selected.Count} diagnostic lines");
    }

    /// <summary>
    /// With no selection, this copies every row that passes the current filters.
    /// </summary>
    private async Task CopySelectedOrVisibleDiagnosticsAsync()
    {
        IReadOnlyList<DiagnosticLine> selected = SelectedDiagnosticLinesInDisplayOrder();
        if (selected.Count > 0)
        {
            await CopyDiagnosticsAsync(selected, selected.Count == 1 ? "diagnostic line" : $"{selected.Count} diagnostic lines");
        }
        else
        {
            await CopyDiagnosticsAsync(_diagnosticRows, "visible diagnostics");
        }
    }

    /// <summary>
    /// Blank texts are dropped and the rest are joined with the platform newline. If no text is
    /// left, or there is no clipboard, a status message is shown instead.
    /// </summary>
    private async Task CopyDiagnosticsAsync(IEnumerable<DiagnosticLine> rows, string description)
    {
        string[] values = rows.Select(x => x.Text).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (values.Length == 0)
        {
            ShowTransientStatus("There are no diagnostics to copy.", 3000);
            return;
        }

        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            ShowTransientStatus("The system clipboard is not available.", 3000);
            return;
        }

        await clipboard.SetTextAsync(string.Join(Environment.NewLine, values));
        ShowTransientStatus("Copied " + description + " to the clipboard.", 3000);
    }

    private async Task ExportDiagnosticsAsync(bool visibleOnly)
    {
        // visibleOnly exports the filtered rows; otherwise it exports every retained line whatever
        // the filters are.
        DiagnosticLine[] rows = visibleOnly ? _diagnosticRows.ToArray() : _visibleDiagnostics.ToArray();
        if (rows.Length == 0)
        {
            ShowTransientStatus("There are no diagnostics to export.", 3000);
            return;
        }

        IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = visibleOnly ? "Export Visible WELTETEC Diagnostics" : "Export WELTETEC Diagnostics",
            SuggestedFileName = $"WELTETEC_Diagnostics_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
            DefaultExtension = "txt",
            FileTypeChoices =
            [
                new FilePickerFileType("Text file") { Patterns = ["*.txt"] }
            ]
        });
        // Cancelling the picker returns silently. A failed write is reported in a dialog, not as a
        // transient status.
        if (file is null)
        {
            return;
        }

        try
        {
            await File.WriteAllTextAsync(file.Path.LocalPath, string.Join(Environment.NewLine, rows.Select(x => x.Text)));
            ShowTransientStatus("Diagnostics exported: " + file.Path.LocalPath, 5000);
        }
        catch (Exception ex)
        {
            await ShowReportAsync("Diagnostics export failed", ex.Message);
        }
    }

    /// <summary>
    /// Finds the ListBoxItem either as the pressed control itself or among its visual ancestors. A
    /// press anywhere that does not resolve to a diagnostic row resets the drag state.
    /// </summary>
    private void BeginDiagnosticRowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is not Control control)
        {
            ResetDiagnosticPathDrag();
            return;
        }

        ListBoxItem? item = control as ListBoxItem ?? control.GetVisualAncestors().OfType<ListBoxItem>().FirstOrDefault();
        if (item?.DataContext is not DiagnosticLine line)
        {
            ResetDiagnosticPathDrag();
            return;
        }

        BeginDiagnosticPathDrag(line, e);
    }

    /// <summary>
    /// Stores the press, the line and the position relative to _log as the drag anchor. It does so
    /// only for a left-button press on a line whose text gives an existing path, and only when no
    /// drag is in progress; in every other case the stored state is reset.
    /// </summary>
    private void BeginDiagnosticPathDrag(DiagnosticLine line, PointerPressedEventArgs e)
    {
        if (_diagnosticDragInProgress || e.GetCurrentPoint(_log).Properties.IsLeftButtonPressed is not true)
        {
            ResetDiagnosticPathDrag();
            return;
        }

        string path = TryGetExistingDiagnosticPath(line.Text);
        if (string.IsNullOrWhiteSpace(path))
        {
            ResetDiagnosticPathDrag();
            return;
        }

        _diagnosticDragPress = e;
        _diagnosticDragAnchor = line;
        _diagnosticDragStart = e.GetPosition(_log);
    }
}
