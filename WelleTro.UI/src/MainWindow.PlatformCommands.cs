/*
 * Sends named platform commands from the main window to the platform executor, and keeps the
 * timeline's playing-row highlight in step with playback events. RunPlatformAsync routes each
 * command to one of four paths: required-footage work, source transfer, modeless companion tools,
 * or the default foreground path guarded by _busy. The source-transfer path runs beside foreground
 * work, coordinated through _sourceTransferBusy, SourceTransferConflictsWith and the per-source
 * progress state. The paths defined here start a diagnostic operation and send a
 * PlatformCommandRequest. They then report the first message line as status, reopen the project
 * file when the result says it may have changed, and complete the operation in a finally block.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WelleTro.Application;

namespace WelleTro.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Highlights the timeline row being played, but only for events whose project path resolves to
    /// the same full path as the open session file. The comparison ignores case. Events with no
    /// project path resolve to an empty string, so they never match.
    /// </summary>
    void ApplyTimelinePlayback(TimelinePlaybackEventArgs playback)
    {
        string? currentProject = _session.FilePath;
        if (string.IsNullOrWhiteSpace(currentProject)) return;
        string currentFull;
        string playbackFull;
        try
        {
            // GetFullPath throws on malformed paths, and the catch then leaves all playback state
            // untouched instead of failing the event handler.
            currentFull = Path.GetFullPath(currentProject);
            playbackFull = string.IsNullOrWhiteSpace(playback.ProjectPath) ? "" : Path.GetFullPath(playback.ProjectPath);
        }
        catch { return; }
        if (!string.Equals(currentFull, playbackFull, StringComparison.OrdinalIgnoreCase)) return;
        // Remembers the playing project only while playback is active, and resets it to null when
        // playback stops.
        _playingTimelineProjectPath = playback.IsActive ? playbackFull : null;

        TimelineRow? nextRow = null;
        // An explicit timeline item id wins. The time-based search below runs only when no row has
        // that id.
        if (playback.IsActive && !string.IsNullOrWhiteSpace(playback.TimelineItemId))
            nextRow = _timelineRows.FirstOrDefault(row => string.Equals(row.Id, playback.TimelineItemId, StringComparison.OrdinalIgnoreCase));
        if (playback.IsActive && nextRow is null)
            nextRow = _timelineRows.FirstOrDefault(row => playback.TimeSeconds + 0.001 >= row.TimelineStart && playback.TimeSeconds < row.TimelineStart + Math.Max(0, row.Duration));
        string? nextId = nextRow?.Id;
        // Stops when the playing item is unchanged, so repeated ticks for one item neither rewrite
        // every row's flag nor scroll the grid again. When playback stops, nextId is null and the
        // flags are cleared once.
        if (string.Equals(_playingTimelineItemId, nextId, StringComparison.OrdinalIgnoreCase)) return;
        _playingTimelineItemId = nextId;
        // Leaves at most one row flagged as playing, and none when playback is inactive or no row
        // matched.
        foreach (TimelineRow row in _timelineRows)
            row.IsPlaying = nextRow is not null && string.Equals(row.Id, nextRow.Id, StringComparison.OrdinalIgnoreCase);
        if (nextRow is not null && _timeline.Columns.Count > 0)
        {
            // ScrollIntoView needs a column, hence the column-count check. Any exception from it
            // is swallowed so that a failed scroll does not undo the highlight update.
            try { _timeline.ScrollIntoView(nextRow, _timeline.Columns[0]); } catch { }
        }
    }

    /// <summary>
    /// The source flag chooses between the source list and the timeline selection. The command
    /// always requires a saved project, and nothing is sent when no item is selected.
    /// </summary>
    async Task RunSelectedPlatformAsync(string command, bool source)
    {
        string? itemId = source ? SelectedSource()?.Id : SelectedTimeline()?.Id;
        if (string.IsNullOrWhiteSpace(itemId)) { _status.Text = source ? "Select a source first." : "Select a timeline item first."; return; }
        await RunPlatformAsync(command, true, itemId: itemId);
    }

    async Task RunLiveTimelinePreviewAsync()
    {
        TimelineRow? selected = SelectedTimeline();
        // Passes a null item id when nothing is selected, so the preview still starts without a
        // selection.
        await RunPlatformAsync("timeline.live_preview", true, itemId: selected?.Id);
    }

    /// <summary>
    /// Maps the chosen picker label to the profile key the build expects. "Best Quality", and any
    /// label that matches neither branch, falls through to "general". A dismissed picker returns
    /// null or blank, and then nothing runs.
    /// </summary>
    async Task BuildAi4KAsync()
    {
        if (_session.Project is null) return;
        OptionPickerWindow picker = new("Final 4K — AI Upscale", "AI mode", new[] { "Best Quality", "Game – Fidelity / UI Safe", "Fast 2D / Anime" }, "Best Quality");
        string? aiMode = await picker.ShowDialog<string?>(this);
        if (string.IsNullOrWhiteSpace(aiMode)) return;
        string aiProfile = string.Equals(aiMode, "Fast 2D / Anime", StringComparison.OrdinalIgnoreCase) ? "anime_sprite"
            : string.Equals(aiMode, "Game – Fidelity / UI Safe", StringComparison.OrdinalIgnoreCase) ? "game_fidelity"
            : "general";
        await RunPlatformAsync("build.ai4k", true, arguments: new Dictionary<string, string> { ["aiProfile"] = aiProfile });
    }

    /// <summary>
    /// Lists the builds whose failure can be caused by sources below the resolution floor.
    /// RunPlatformAsync pairs these with workflow.preflight to offer the approve-and-retry flow.
    /// </summary>
    static bool IsQualityGatedBuildCommand(string command)
    {
        return string.Equals(command, "build.1080p", StringComparison.Ordinal)
            || string.Equals(command, "build.shorts_1080p", StringComparison.Ordinal)
            || string.Equals(command, "build.4k", StringComparison.Ordinal)
            || string.Equals(command, "build.ai4k", StringComparison.Ordinal);
    }

    /// <summary>
    /// Collects the quoted source ids from error lines that report a resolution below the
    /// requirement. For example, the line "ERROR: 'clip7' is only 720p; project requires at least
    /// 1080p" yields "clip7". Lines that fail any of the checks are skipped, and an empty or blank
    /// message gives an empty array.
    /// </summary>
    static string[] ExtractBelowMinimumPreflightSourceIds(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return Array.Empty<string>();

        // The set removes duplicates case-insensitively, so a clip reported in several lines is
        // approved only once.
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        foreach (string rawLine in message.Split('\n'))
        {
            // Trim also strips the trailing carriage return of CRLF-separated messages, so those
            // lines still pass the prefix check.
            string line = rawLine.Trim();
            if (!line.StartsWith("ERROR: '", StringComparison.OrdinalIgnoreCase)) continue;
            if (!line.Contains(" is only ", StringComparison.OrdinalIgnoreCase)
                && !line.Contains(" is ", StringComparison.OrdinalIgnoreCase)) continue;
            if (!line.Contains("p", StringComparison.OrdinalIgnoreCase)) continue;
            if (!line.Contains("project requires at least", StringComparison.OrdinalIgnoreCase)
                && !line.Contains("below the required", StringComparison.OrdinalIgnoreCase)) continue;
            // Because of the prefix check, the first quote is always the one after "ERROR: ". The
            // id runs up to the next quote, and an empty id ('') fails the secondQuote >
            // firstQuote + 1 test.
            int firstQuote = line.IndexOf('\'');
            int secondQuote = firstQuote >= 0 ? line.IndexOf('\'', firstQuote + 1) : -1;
            if (firstQuote >= 0 && secondQuote > firstQuote + 1)
                ids.Add(line.Substring(firstQuote + 1, secondQuote - firstQuote - 1));
        }
        // The array follows the set's enumeration order, which is not guaranteed to match the
        // order in the message.
        return ids.ToArray();
    }

    async Task RunPlatformAsync(string command, bool requiresProject = false, bool showResult = false, string? itemId = null, IReadOnlyDictionary<string, string>? arguments = null)
    {
        // The three special routes are checked before the _busy guard, so they can start while a
        // foreground command is running.
        if (IsRequiredFootageCommand(command))
        {
            await RunRequiredFootageForegroundAsync(command, requiresProject, showResult, itemId, arguments);
            return;
        }
        if (IsSourceTransferCommand(command))
        {
            await RunSourceTransferAsync(command, requiresProject, showResult, itemId, arguments);
            return;
        }
        if (IsModelessCompanionTool(command))
        {
            await RunModelessCompanionToolAsync(command, requiresProject, showResult, itemId, arguments);
            return;
        }
        // While another foreground command runs, the call returns with no status message.
        if (_busy) return;
        if (_sourceTransferBusy && SourceTransferConflictsWith(command))
        {
            _status.Text = "That action uses source files/runtime state currently being updated. Wait for the source operation to finish or cancel it first.";
            return;
        }
        // When a project is required it is saved first, and the command is dropped if
        // EnsureProjectSavedAsync returns false.
        if (requiresProject && !await EnsureProjectSavedAsync()) return;
        DiagnosticOperation operation = StartDiagnosticOperation(command);
        // This method owns the token source. It is published through _foregroundCts so other code
        // can cancel it, and the outer finally disposes it after the inner finally has unpublished
        // it.
        System.Threading.CancellationTokenSource operationCts = new();
        try
        {
            _foregroundCts = operationCts;
            SetBusy(true, command);
            try
            {
                PlatformCommandRequest request = new(command, _session.FilePath, itemId, arguments, operation?.Id);
                PlatformCommandResult result = await _platform.ExecuteAsync(request, operationCts.Token);
                // If preflight or a quality-gated build fails because of low-resolution sources,
                // the user may approve those clips. The approval runs under the same token and
                // operation, and on success the project is reloaded and the original request is
                // sent once more.
                bool qualityGatedBuildCommand = string.Equals(command, "workflow.preflight", StringComparison.Ordinal)
                    || IsQualityGatedBuildCommand(command);
                if (!result.Success && qualityGatedBuildCommand)
                {
                    string[] belowMinimumIds = ExtractBelowMinimumPreflightSourceIds(result.Message);
                    if (belowMinimumIds.Length > 0)
                    {
                        string retryAction = string.Equals(command, "workflow.preflight", StringComparison.Ordinal)
                            ? "rerun Technical Preflight"
                            : "retry this build";
                        // When the user declines, the original failed result stays in place and is
                        // reported normally below.
                        bool approveLowerResolutionSources = await ConfirmAsync(
                            "Accept Lower-Resolution Footage",
                            $"WELTETEC found {belowMinimumIds.Length} source clip(s) below the 1080p production floor.\n\n" +
                            "Accept their current quality for this project and continue? They will remain visible as Technical Preflight warnings, and the normal 1080p rule stays unchanged for other footage.\n\n" +
                            "If you continue, WELTETEC will approve only these verified clips and " + retryAction + " automatically.");
                        if (approveLowerResolutionSources)
                        {
                            PlatformCommandResult approve = await _platform.ExecuteAsync(
                                new PlatformCommandRequest(
                                    "timeline.quality_approve_below_minimum",
                                    _session.FilePath,
                                    null,
                                    new Dictionary<string, string>
                                    {
                                        ["sourceIds"] = string.Join("\n", belowMinimumIds)
                                    },
                                    operation?.Id),
                                operationCts.Token);
                            if (approve.Success)
                            {
                                // Reopens the project so the session holds the approval that the
                                // platform wrote to the file, before the refresh and the retry
                                // read it.
                                if (!string.IsNullOrWhiteSpace(_session.FilePath) && File.Exists(_session.FilePath))
                                {
                                    try { _session.Open(_session.FilePath); }
                                    catch (Exception reopenEx) { AppendLog("Project reload warning after quality approval: " + reopenEx.Message, operation); }
                                }
                                await RefreshAsync();
                                AppendLog($"Approved {belowMinimumIds.Length} lower-resolution source clip(s); retrying {command}.", operation);
                                // Retries once. If the retry fails again, its result goes through
                                // the normal error reporting without another prompt.
                                result = await _platform.ExecuteAsync(request, operationCts.Token);
                            }
                            else
                            {
                                // A failed approval replaces the build result, so the approval
                                // error is the one shown.
                                result = approve;
                            }
                        }
                    }
                }
                // After the hotkey settings command, the window reloads its key bindings, so
                // changes apply without a restart.
                if (string.Equals(command, "settings.hotkeys", StringComparison.Ordinal))
                    await ReloadHotkeysAsync();
                // Shows only the first line of a multi-line message in the status bar. The full
                // text goes to the report dialog.
                string status = string.IsNullOrWhiteSpace(result.Message) ? (result.Success ? "Done." : "Operation failed.") : result.Message.Split('\n')[0];
                // While source work owns the status bar, a transient message is only logged and
                // the source progress is drawn again, so the download status is not overwritten.
                if (_sourceTransferBusy && IsTransientStatusCommand(command))
                {
                    if (!string.IsNullOrWhiteSpace(status)) AppendLog(status, operation);
                    ReapplyActiveSourceProgress();
                }
                else if (IsTransientStatusCommand(command))
                {
                    ShowTransientStatus(status);
                }
                else
                {
                    _status.Text = status;
                }
                // The report dialog appears for every failure, including a cancellation, and for
                // successes only when showResult is set.
                if (!result.Success || showResult) await ShowReportAsync(result.Success ? "WELTETEC Report" : "WELTETEC Error", result.Message);
                // Reopens the project only when the platform says it may have changed and the file
                // still exists. A reload error is logged, not thrown.
                if (result.ProjectMayHaveChanged && !string.IsNullOrWhiteSpace(_session.FilePath) && File.Exists(_session.FilePath))
                {
                    try { _session.Open(_session.FilePath); }
                    catch (Exception reopenEx) { AppendLog("Project reload warning: " + reopenEx.Message, operation); }
                }
                if (!string.IsNullOrWhiteSpace(result.OutputPath)) AppendLog("Output: " + result.OutputPath, operation);
                // Treats the result as cancelled when the message is exactly "Cancelled.",
                // ignoring case.
                CompleteDiagnosticOperation(operation, result.Success, string.Equals(result.Message, "Cancelled.", StringComparison.OrdinalIgnoreCase));
                await RefreshAsync();
                ReapplyActiveSourceProgress();
            }
            finally
            {
                // If an exception escaped before the normal completion, the operation is closed
                // here as failed. It is marked cancelled when the token was cancelled.
                if (operation is not null && !operation.IsComplete)
                    CompleteDiagnosticOperation(operation, false, operationCts.IsCancellationRequested);
                // Clears the shared token only if it is still this call's instance, so a token
                // published by a newer operation is not wiped.
                if (ReferenceEquals(_foregroundCts, operationCts))
                    _foregroundCts = null;
                SetBusy(false, "");
            }
        }
        finally { operationCts.Dispose(); }
    }

    /// <summary>Runs model/output/MP3 and editorial-data tools without making the
    /// download Cancel action a global editing lock. Heavy project-mutating work
    /// still uses the normal foreground path above.</summary>
    async Task RunModelessCompanionToolAsync(string command, bool requiresProject, bool showResult, string? itemId, IReadOnlyDictionary<string, string>? arguments)
    {
        // Uses the same conflict test as the foreground path but neither checks nor sets _busy, so
        // these tools run beside a foreground command.
        if (_sourceTransferBusy && SourceTransferConflictsWith(command))
        {
            _status.Text = "That tool needs source files/runtime state currently being updated. Wait for the source operation to finish or cancel it first.";
            return;
        }
        if (requiresProject && !await EnsureProjectSavedAsync()) return;

        DiagnosticOperation? operation = StartDiagnosticOperation(command);
        using System.Threading.CancellationTokenSource toolCts = new();
        try
        {
            PlatformCommandRequest request = new(command, _session.FilePath, itemId, arguments, operation?.Id);
            // Starts the executor call on the thread pool. The await resumes on the calling
            // context, so the UI updates below run where they did before.
            PlatformCommandResult result = await Task.Run(() => _platform.ExecuteAsync(request, toolCts.Token), toolCts.Token);
            // A cancellation is not shown as an error. On success, the report appears only when
            // showResult is set.
            if (!result.Success && !string.Equals(result.Message, "Cancelled.", StringComparison.OrdinalIgnoreCase))
                await ShowReportAsync("WELTETEC Error", result.Message);
            else if (showResult)
                await ShowReportAsync("WELTETEC Report", result.Message);

            if (result.ProjectMayHaveChanged && !string.IsNullOrWhiteSpace(_session.FilePath) && File.Exists(_session.FilePath))
            {
                try { _session.Open(_session.FilePath); }
                catch (Exception reopenEx) { AppendLog("Project reload warning: " + reopenEx.Message, operation); }
            }
            if (!string.IsNullOrWhiteSpace(result.OutputPath)) AppendLog("Output: " + result.OutputPath, operation);
            CompleteDiagnosticOperation(operation, result.Success, string.Equals(result.Message, "Cancelled.", StringComparison.OrdinalIgnoreCase));
            await RefreshAsync();
            // The status bar is updated only when no source work is active and the message is not
            // the generic "Tool completed.". During source work, the source progress is drawn
            // again instead.
            if (!_sourceTransferBusy)
            {
                if (!string.IsNullOrWhiteSpace(result.Message) && !string.Equals(result.Message, "Tool completed.", StringComparison.OrdinalIgnoreCase))
                    _status.Text = result.Message.Split('\n')[0];
            }
            else ReapplyActiveSourceProgress();
        }
        catch (OperationCanceledException)
        {
            // A cancellation exception completes the operation as cancelled, so the finally below
            // does nothing more.
            CompleteDiagnosticOperation(operation, false, true);
        }
        finally
        {
            if (operation is not null && !operation.IsComplete)
                CompleteDiagnosticOperation(operation, false, toolCts.IsCancellationRequested);
        }
    }

    async Task RunSourceTransferAsync(string command, bool requiresProject, bool showResult, string? itemId, IReadOnlyDictionary<string, string>? arguments)
    {
        // Only one source transfer runs at a time, and a second request is dropped silently.
        if (_sourceTransferBusy) return;
        // A source transfer cannot start while the running foreground command reads or changes
        // source media.
        if (_busy && SourceTransferConflictsWith(_foregroundCommand))
        {
            _status.Text = "Source work cannot start while the current operation is consuming or changing source media.";
            return;
        }
        if (requiresProject && !await EnsureProjectSavedAsync()) return;

        // Do not call the shared busy setter. The source pipeline owns its own
        // progress UI; independent comparison/editing tools must remain usable.
        DiagnosticOperation? operation = StartDiagnosticOperation(command);
        // The flag is set before the request goes out, so conflict checks in the other paths see
        // the transfer at once.
        _sourceTransferBusy = true;
        using System.Threading.CancellationTokenSource sourceTransferCts = new();
        // Publishes the token so the source Cancel button can stop this transfer.
        _sourceTransferCts = sourceTransferCts;
        // Clears progress left over from an earlier transfer before new progress events arrive.
        _sourceProgressById.Clear();
        _lastSourceProgress = null;
        // Labels the cancel button for the check and scout commands. Every download command gets
        // "Cancel Download".
        _sourceCancel.Content = command switch { "sources.check_availability" => "Cancel Check", "sources.scout_analysis" => "Cancel Scout", _ => "Cancel Download" };
        _status.Text = command switch { "sources.check_availability" => "Checking source availability… Independent tools remain available.", "sources.scout_analysis" => "Scouting remote sources for analysis… Independent tools remain available.", _ => "Downloading full sources… Independent tools remain available." };
        // Recomputes which actions are enabled now that the busy flag is set.
        RefreshActionAvailability();
        try
        {
            PlatformCommandResult result = await _platform.ExecuteAsync(new PlatformCommandRequest(command, _session.FilePath, itemId, arguments, operation?.Id), sourceTransferCts.Token);
            // Flushes the pending platform log lines before the final status is written.
            FlushPlatformLogs();
            _status.Text = string.IsNullOrWhiteSpace(result.Message) ? (result.Success ? "Source operation complete." : "Source operation failed.") : result.Message.Split('\n')[0];
            // Because && binds tighter than ||, the dialog opens for a failure that is not a
            // cancellation, or whenever showResult is set.
            if (!result.Success && !string.Equals(result.Message, "Cancelled.", StringComparison.OrdinalIgnoreCase) || showResult)
                await ShowReportAsync(result.Success ? "WELTETEC Report" : "WELTETEC Error", result.Message);
            if (result.ProjectMayHaveChanged && !string.IsNullOrWhiteSpace(_session.FilePath) && File.Exists(_session.FilePath))
            {
                try { _session.Open(_session.FilePath); }
                catch (Exception reopenEx) { AppendLog("Project reload warning: " + reopenEx.Message, operation); }
                await RefreshAsync();
            }
            if (!string.IsNullOrWhiteSpace(result.OutputPath)) AppendLog("Output: " + result.OutputPath, operation);
            CompleteDiagnosticOperation(operation, result.Success, string.Equals(result.Message, "Cancelled.", StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            // Resets all source-transfer state even on exception or cancel. The token is
            // unpublished only if it is still this call's instance.
            if (operation is not null && !operation.IsComplete)
                CompleteDiagnosticOperation(operation, false, sourceTransferCts.IsCancellationRequested);
            if (ReferenceEquals(_sourceTransferCts, sourceTransferCts))
                _sourceTransferCts = null;
            _sourceTransferBusy = false;
            _sourceCancel.Content = "Cancel Source Work";
            _sourceProgressById.Clear();
            _lastSourceProgress = null;
            await RefreshAsync();
            RefreshActionAvailability();
            // Hides the progress bar only when no foreground command still owns it.
            if (!_busy) _progress.IsVisible = false;
        }
    }

    /// <summary>
    /// Reads the JSON array stored under "requiredFootageQualityIssues" in the result data,
    /// matching property names case-insensitively. A missing, blank, malformed or null payload
    /// gives an empty list instead of an exception.
    /// </summary>
    static IReadOnlyList<RequiredFootageQualityIssueUi> ParseRequiredFootageQualityIssues(PlatformCommandResult result)
    {
        if (result.Data is null
            || !result.Data.TryGetValue("requiredFootageQualityIssues", out string? json)
            || string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<RequiredFootageQualityIssueUi>();
        }
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<RequiredFootageQualityIssueUi>>(
                       json,
                       new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? (IReadOnlyList<RequiredFootageQualityIssueUi>)Array.Empty<RequiredFootageQualityIssueUi>();
        }
        catch
        {
            return Array.Empty<RequiredFootageQualityIssueUi>();
        }
    }

    /// <summary>
    /// Works like the quality-issue parser but reads the "requiredFootageTransportIssues" key and
    /// its item type.
    /// </summary>
    static IReadOnlyList<RequiredFootageTransportIssueUi> ParseRequiredFootageTransportIssues(PlatformCommandResult result)
    {
        if (result.Data is null
            || !result.Data.TryGetValue("requiredFootageTransportIssues", out string? json)
            || string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<RequiredFootageTransportIssueUi>();
        }
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<RequiredFootageTransportIssueUi>>(
                       json,
                       new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? (IReadOnlyList<RequiredFootageTransportIssueUi>)Array.Empty<RequiredFootageTransportIssueUi>();
        }
        catch
        {
            return Array.Empty<RequiredFootageTransportIssueUi>();
        }
    }

    /// <summary>
    /// Downloads each source whose ranged delivery failed as a full source, one after another. A
    /// failed item is logged and the loop goes on, while a cancellation throws between items. Only
    /// when every download succeeded is the Required Footage check run again, and its result
    /// decides the return value. It returns false at once for an empty issue list or an unsaved
    /// project.
    /// </summary>
    async Task<bool> RunRequiredFootageFullSourceFallbackAsync(
        IReadOnlyList<RequiredFootageTransportIssueUi> issues,
        System.Threading.CancellationToken ct)
    {
        string projectFile = _session.FilePath;
        if (issues.Count == 0 || string.IsNullOrWhiteSpace(projectFile)) return false;

        // The fallback has its own diagnostic operation, and the finally always completes it.
        DiagnosticOperation? operation = StartDiagnosticOperation("sources.download_selected");
        bool allSucceeded = true;
        try
        {
            foreach (RequiredFootageTransportIssueUi issue in issues)
            {
                ct.ThrowIfCancellationRequested();
                _status.Text = "Ranged download failed for '" + issue.SourceId + "'. Downloading the full source instead…";
                AppendLog("Required Footage fallback: downloading full source '" + issue.SourceId + "' because remote section delivery failed.", operation);
                PlatformCommandResult result = await _platform.ExecuteAsync(
                    new PlatformCommandRequest("sources.download_selected", projectFile, issue.SourceId, null, operation?.Id),
                    ct);
                FlushPlatformLogs();
                if (!result.Success)
                {
                    allSucceeded = false;
                    AppendLog("ERROR: Full-source fallback failed for '" + issue.SourceId + "': " + result.Message, operation);
                }
                else
                {
                    AppendLog("✓ Full-source fallback ready for '" + issue.SourceId + "'.", operation);
                }
            }

            // Reloads the project once after all downloads, not after each one.
            if (File.Exists(projectFile))
            {
                try { _session.Open(projectFile); }
                catch (Exception reopenEx) { AppendLog("Project reload warning: " + reopenEx.Message, operation); }
                await RefreshAsync();
            }

            if (allSucceeded)
            {
                // Removes duplicate ids case-insensitively, so a source listed in several issues
                // is verified once.
                string[] sourceIds = issues.Select(x => x.SourceId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                PlatformCommandResult verification = await _platform.ExecuteAsync(
                    new PlatformCommandRequest(
                        "sources.download_required_selected",
                        projectFile,
                        null,
                        new Dictionary<string, string>
                        {
                            ["sourceIds"] = string.Join("\n", sourceIds)
                        },
                        operation?.Id),
                    ct);
                FlushPlatformLogs();
                // A successful download still counts as failed when the verification does not
                // pass.
                allSucceeded = verification.Success;
                if (!verification.Success)
                    AppendLog("ERROR: Full-source fallback downloaded media, but Required Footage still reports unresolved production media: " + verification.Message, operation);
            }

            _status.Text = allSucceeded
                ? "Full-source fallback completed; the affected Timeline source(s) are production-ready."
                : "One or more full-source fallbacks failed. See Diagnostics for details.";
            return allSucceeded;
        }
        finally
        {
            // Completes the operation with the final success flag, and marks it cancelled when the
            // token was cancelled.
            CompleteDiagnosticOperation(operation, allSucceeded, ct.IsCancellationRequested);
        }
    }

    /// <summary>
    /// Sends one retry request for the affected sources, carrying the fallback mode and the AI
    /// profile key. It always shows a report, reloads the project when it may have changed, and
    /// returns the retry's success. The caller's diagnostic operation is passed through but not
    /// completed here.
    /// </summary>
    async Task<bool> RunRequiredFootageQualityRetryAsync(
        IReadOnlyList<RequiredFootageQualityIssueUi> issues,
        string fallback,
        string status,
        System.Threading.CancellationToken ct,
        DiagnosticOperation diagnosticOperation,
        AiUpscaleProfile aiProfile = AiUpscaleProfile.General)
    {
        string projectFile = _session.FilePath;
        if (issues.Count == 0 || string.IsNullOrWhiteSpace(projectFile)) return false;

        _status.Text = status;
        // Removes duplicate source ids case-insensitively, then joins them with newlines, the same
        // list format as the approval request.
        string[] sourceIds = issues.Select(x => x.SourceId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        PlatformCommandResult retry = await _platform.ExecuteAsync(
            new PlatformCommandRequest(
                "sources.download_required_selected",
                projectFile,
                null,
                new Dictionary<string, string>
                {
                    ["sourceIds"] = string.Join("\n", sourceIds),
                    ["qualityFallback"] = fallback,
                    ["aiProfile"] = aiProfile switch { AiUpscaleProfile.AnimeSprite => "anime_sprite", AiUpscaleProfile.GameFidelity => "game_fidelity", _ => "general" }
                },
                diagnosticOperation?.Id),
            ct);
        FlushPlatformLogs();
        _status.Text = string.IsNullOrWhiteSpace(retry.Message)
            ? (retry.Success ? "Quality fallback complete." : "Quality fallback failed.")
            : retry.Message.Split('\n')[0];
        await ShowReportAsync(retry.Success ? "WELTETEC Quality Fallback" : "WELTETEC Quality Fallback Error", retry.Message);

        if (retry.ProjectMayHaveChanged && File.Exists(projectFile))
        {
            try { _session.Open(projectFile); }
            catch (Exception reopenEx) { AppendLog("Project reload warning: " + reopenEx.Message, diagnosticOperation); }
            await RefreshAsync();
        }
        return retry.Success;
    }

    /// <summary>
    /// Commands listed here take the modeless path, so they neither wait for nor block the
    /// foreground busy lock.
    /// </summary>
    static bool IsModelessCompanionTool(string command)
    {
        return command is "workflow.narration_studio" or "utility.ai_upscale_videos" or "workflow.edit_narration" or "timeline.music_sections"
            or "publish.thumbnail_composer" or "help.timeline_text_overlay" or "publish.youtube"
            or "workflow.editorial_verification" or "chat.integration" or "help.third_party"
            or "timeline.live_preview" or "timeline.watch_source"
            or "help.main" or "help.eula";
    }

    /// <summary>
    /// These two commands go to the required-footage foreground handler before any other routing.
    /// </summary>
    static bool IsRequiredFootageCommand(string command)
    {
        return string.Equals(command, "sources.download_required", StringComparison.Ordinal)
            || string.Equals(command, "sources.download_required_selected", StringComparison.Ordinal);
    }

    /// <summary>
    /// These four commands take the source-transfer path, which has its own busy flag and cancel
    /// button.
    /// </summary>
    static bool IsSourceTransferCommand(string command)
    {
        return string.Equals(command, "sources.check_availability", StringComparison.Ordinal)
            || string.Equals(command, "sources.scout_analysis", StringComparison.Ordinal)
            || string.Equals(command, "sources.download_all", StringComparison.Ordinal)
            || string.Equals(command, "sources.download_selected", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lists the commands that may not overlap a source transfer, in three groups that all return
    /// true. The first group changes source media or the source list, the second reads source media
    /// for analysis or builds, and the third is tool setup. Any other command returns false.
    /// </summary>
    static bool SourceTransferConflictsWith(string command)
    {
        return command switch
        {
            "sources.check_availability" or "sources.scout_analysis" or "project.apply_revision"
                or "sources.download_required" or "sources.download_selected" or "sources.download_required_selected" or "sources.download_all"
                or "timeline.quality_ai_upscale" or "timeline.quality_use_existing_ai"
                or "sources.webpage_montage_selected" or "timeline.quality_approve_below_minimum" or "sources.webpage_montage" or "sources.capture"
                => true,
            "build.portrait_preview" or "workflow.scene_analysis" or "workflow.preflight" or "build.shorts_1080p"
                or "workflow.editorial_auto_match" or "build.preview" or "build.1080p" or "build.4k" or "build.ai4k"
                => true,
            "settings.setup_tools" => true,
            _ => false
        };
    }

    /// <summary>
    /// Returns false and explains why in the status bar while source work is active. Callers use it
    /// to block opening or switching projects.
    /// </summary>
    bool SourceTransferAllowsProjectSwitch(string action)
    {
        if (!_sourceTransferBusy) return true;
        _status.Text = "Cannot " + action + " while source download/scout/availability work is active. Independent editing and production tools remain available.";
        return false;
    }

    /// <summary>
    /// Works like the project-switch guard, but is used for edits to the source list.
    /// </summary>
    bool SourceTransferAllowsSourceDefinitionChange(string action)
    {
        if (!_sourceTransferBusy) return true;
        _status.Text = "Cannot " + action + " while the source list is being processed. Narration, audio, timeline, publishing and thumbnail tools are still available.";
        return false;
    }

    /// <summary>
    /// Redraws each source's last progress, and also the overall progress when no foreground
    /// command owns the progress bar.
    /// </summary>
    void ReapplyActiveSourceProgress()
    {
        if (!_sourceTransferBusy) return;
        foreach (PlatformProgressEventArgs progress in _sourceProgressById.Values)
            ApplySourceProgress(progress);
        if (_lastSourceProgress is not null && !_busy)
            ApplyProgress(_lastSourceProgress);
    }

    /// <summary>
    /// These commands only open a location or a view. Their result message is shown briefly and
    /// then reset.
    /// </summary>
    static bool IsTransientStatusCommand(string command)
        => command is "project.open_folder" or "shell.open_path_location" or "sources.open_browser" or "sources.open_location" or "timeline.open_source_location" or "chat.show";

    /// <summary>
    /// Shows a message that resets to the ready text after a delay, unless something newer replaced
    /// it. For example, two calls 1 s apart: when the first call's timer fires at 3 s its
    /// generation is stale, and the second call resets the text at 4 s.
    /// </summary>
    void ShowTransientStatus(string message, int milliseconds = 3000)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        // Each call takes a new generation number, and only the timer holding the latest number
        // may reset the text.
        int generation = Interlocked.Increment(ref _transientStatusGeneration);
        _status.Text = message;
        _ = Task.Run(async () =>
        {
            await Task.Delay(milliseconds).ConfigureAwait(false);
            // The wait happens on the thread pool, but _status is a UI control, so the reset is
            // posted back to the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                // ReferenceEquals keeps any text that other code has set since, even when its
                // content is equal, because that is a different string instance.
                if (generation == _transientStatusGeneration && ReferenceEquals(_status.Text, message))
                    _status.Text = "Ready. Open a project to start editing.";
            });
        });
    }
}
