/*
 * Every action rereads the project file through LoadProject instead of keeping a model in memory,
 * so the grids reflect what is on disk and each edit works on a fresh copy. Segment edits go
 * through Edit, which passes the loaded project and the selected timeline item to a callback. It
 * saves only when the callback returns a status message, and Save writes a timestamped backup
 * before overwriting the project. Search results are held in _found with the id of the segment
 * they belong to, and Decide uses them to swap that segment's source. Fine Scan and Preflight run
 * asynchronously with their button disabled.
 */
using System.Diagnostics;

namespace WelleTro;

/// <summary>
/// Editorial verification of the timeline's video segments: each segment's Visual Contract, its
/// checked Evidence Lock and its protection; candidate search in the Scene Analysis (alternatives,
/// earlier, later), Fine Scan of the segment's source moment, and the Editorial Preflight report.
/// Every change is saved to the project after a backup and reported through the callback.
/// </summary>
public sealed class EditorialWorkbenchForm : ProfessionalForm
{
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    /// <summary>
    /// _log receives status messages, and _projectChanged is invoked after each successful save so
    /// the owner can refresh.
    /// </summary>
    private readonly Action<string> _log;
    private readonly Action _projectChanged;
    private readonly DataGridView _segments = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, MultiSelect = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
    };
    private readonly DataGridView _candidates = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, MultiSelect = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
    };
    private readonly ComboBox _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    private readonly Label _status = new() { AutoSize = true };
    /// <summary>
    /// Results of the last search, kept in the same order as the _candidates rows, so a row index
    /// is also an index into this list.
    /// </summary>
    private IReadOnlyList<EditorialCandidate> _found = [];
    /// <summary>
    /// Id of the segment that _found belongs to, or null when there are no results. It is cleared
    /// when the segment selection moves away, so Decide never applies a candidate to a different
    /// segment.
    /// </summary>
    private string? _foundFor;

    public EditorialWorkbenchForm(Workspace workspace, ToolLocator tools, Action<string> log, Action projectChanged)
    {
        _workspace = workspace; _tools = tools; _log = log; _projectChanged = projectChanged;
        Text = "Editorial Workbench — " + Path.GetFileNameWithoutExtension(workspace.ProjectFile); AppInfo.ApplyAppIcon(this);
        Width = 1220; Height = 780; MinimumSize = new Size(940, 600);
        // The tuple order is also the positional order in which Fill passes cell values. "id" is
        // the column that SelectedId reads.
        foreach (var (name, header, weight) in new[] { ("time", "Time", 55), ("id", "Segment", 80), ("source", "Source", 90), ("contract", "Visual Contract", 260), ("evidence", "Evidence", 70), ("action", "Action", 60), ("protected", "Protected", 65) })
            _segments.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, FillWeight = weight });
        foreach (var (name, header, weight) in new[] { ("score", "Score", 45), ("source", "Source", 120), ("time", "Source time", 70), ("original", "Original", 120), ("why", "Why", 260) })
            _candidates.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, FillWeight = weight });
        // The item order must match EditorialCandidateSearchMode, because FindCandidates casts the
        // selected index straight to that enum.
        _mode.Items.AddRange(["Alternatives", "Earlier", "Later"]);
        _mode.SelectedIndex = 0;

        var segmentButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
        var generate = new Button { Text = "Generate Missing Contracts", AutoSize = true };
        var contract = new Button { Text = "Edit Contract…", AutoSize = true };
        var evidence = new Button { Text = "Evidence Lock…", AutoSize = true };
        var protect = new Button { Text = "Protect / Unprotect", AutoSize = true };
        var fineScan = new Button { Text = "Fine Scan", AutoSize = true };
        var preflight = new Button { Text = "Editorial Preflight", AutoSize = true };
        segmentButtons.Controls.AddRange([generate, contract, evidence, protect, fineScan, preflight]);
        var candidateButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
        var find = new Button { Text = "Find Candidates", AutoSize = true };
        var sheet = new Button { Text = "Open Contact Sheet", AutoSize = true };
        var use = new Button { Text = "Use Candidate", AutoSize = true };
        var reject = new Button { Text = "Reject Candidate", AutoSize = true };
        candidateButtons.Controls.AddRange([_mode, find, sheet, use, reject]);
        UiDesignSystem.SetRole(use, UiActionRole.Primary);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 420 };
        split.Panel1.Controls.Add(_segments); split.Panel1.Controls.Add(segmentButtons);
        split.Panel2.Controls.Add(_candidates); split.Panel2.Controls.Add(candidateButtons);
        var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(8, 6, 8, 0) };
        statusBar.Controls.Add(_status);
        Controls.Add(split); Controls.Add(statusBar);

        // With replaceExisting false, only segments that lack a contract are filled. A count of
        // zero returns null, so no backup or save happens.
        generate.Click += (_, _) => Edit("generate_visual_contracts", (project, _) =>
        {
            var changed = new EditorialVerificationService(_workspace, _tools, _log).GenerateMissingContracts(project, replaceExisting: false);
            return changed > 0 ? $"Generated {changed} Visual Contract(s)." : null;
        });
        contract.Click += (_, _) => Edit("edit_visual_contract", (_, item) =>
        {
            if (item is null) return null;
            // A segment without a contract starts from one inferred from its Text, or from its
            // Name when Text is null.
            using var dialog = new VisualContractForm(item.Id, item.VisualContract ?? EditorialVerificationService.InferContract(item.Text ?? item.Name));
            if (dialog.ShowDialog(this) != DialogResult.OK) return null;
            item.VisualContract = dialog.Result;
            return $"Visual Contract saved for '{item.Id}'.";
        });
        evidence.Click += (_, _) => Edit("evidence_lock", (_, item) =>
        {
            if (item is null) return null;
            // Without an existing lock, the draft covers the source span the segment consumes:
            // duration times speed, with a non-positive speed taken as 1 and a negative duration
            // as 0. For example, start 10 s, duration 4 s and speed 1.5 give a SourceEnd of 16 s.
            var draft = item.EvidenceLock ?? new FcEvidenceLock { SourceId = item.SourceId ?? "", SourceStart = item.SourceStart, SourceEnd = item.SourceStart + Math.Max(0, item.Duration) * (item.Speed <= 0 ? 1 : item.Speed) };
            using var dialog = new EvidenceLockForm(item.Id, item.VisualContract, draft);
            if (dialog.ShowDialog(this) != DialogResult.OK) return null;
            item.EvidenceLock = dialog.Result;
            return $"Evidence Lock saved for '{item.Id}'.";
        });
        protect.Click += (_, _) => Edit("protect_segment", (_, item) =>
        {
            if (item is null) return null;
            // Protection is saved like any other edit, and FindCandidates refuses to search for a
            // protected segment.
            item.DoNotChange = !item.DoNotChange;
            return item.DoNotChange ? $"'{item.Id}' is protected: searches and auto-match leave it alone." : $"'{item.Id}' is no longer protected.";
        });
        fineScan.Click += async (_, _) => await FineScanAsync(fineScan);
        preflight.Click += async (_, _) => await PreflightAsync(preflight);
        find.Click += (_, _) => FindCandidates();
        // Does nothing when no candidate is selected or its contact sheet file is missing;
        // otherwise the shell opens the sheet with its default viewer.
        sheet.Click += (_, _) => { if (SelectedCandidate() is { } c && File.Exists(c.ContactSheetPath)) Process.Start(new ProcessStartInfo(c.ContactSheetPath) { UseShellExecute = true }); };
        use.Click += (_, _) => Decide("accepted");
        reject.Click += (_, _) => Decide("rejected");
        // Moving to another segment discards results found for the previous one, which keeps
        // _found and _foundFor consistent with the grid.
        _segments.SelectionChanged += (_, _) => { if (_foundFor != SelectedId()) { _candidates.Rows.Clear(); _found = []; _foundFor = null; } };
        Fill();
    }

    private FcProject LoadProject()
    {
        var document = ProjectDocument.Load(_workspace.ProjectFile);
        // Only render-ready projects carry the timeline this form edits. Any other kind aborts the
        // action, and every caller shows the message in the status bar.
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
            throw new InvalidOperationException("The Editorial Workbench needs a render-ready project.");
        return document.RenderProject;
    }

    /// <summary>
    /// Reads the id cell rather than using the row index, because Fill rebuilds the rows and only
    /// the id identifies the timeline item.
    /// </summary>
    private string? SelectedId() => _segments.CurrentRow is { Index: >= 0 } row ? Convert.ToString(row.Cells["id"].Value) : null;

    /// <summary>
    /// A row index beyond _found returns null instead of throwing.
    /// </summary>
    private EditorialCandidate? SelectedCandidate() => _candidates.CurrentRow is { Index: >= 0 } row && row.Index < _found.Count ? _found[row.Index] : null;

    private void Fill()
    {
        // Captured before the rows are cleared, so the same segment, matched case-insensitively,
        // is reselected after the refresh.
        var selected = SelectedId();
        _segments.Rows.Clear();
        try
        {
            foreach (var item in LoadProject().Timeline.Where(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.TimelineStart))
            {
                // Joins the non-blank actor, action, object and context with bullets. If all four
                // are blank, it falls back to the contract's NarrationText.
                var contract = item.VisualContract is { } c
                    ? string.Join(" • ", new[] { c.Actor, c.RequiredAction, c.ObjectTarget, c.RequiredContext }.Where(x => !string.IsNullOrWhiteSpace(x))) is { Length: > 0 } intent ? intent : c.NarrationText
                    : "— no contract —";
                // Evidence shows a check when verified, a dash when there is no lock, and
                // otherwise the lock's own status text.
                var row = _segments.Rows.Add(SourceTimeService.Format(item.TimelineStart), item.Id, item.SourceId ?? "", contract,
                    item.EvidenceLock?.Verified == true ? "✓ verified" : item.EvidenceLock is null ? "—" : item.EvidenceLock.VerificationStatus,
                    item.ActionLock?.Verified == true ? "✓" : "—", item.DoNotChange ? "yes" : "");
                if (string.Equals(item.Id, selected, StringComparison.OrdinalIgnoreCase)) _segments.CurrentCell = _segments.Rows[row].Cells[0];
            }
        }
        catch (Exception ex)
        {
            // A load failure leaves the grid empty and shows the reason instead of letting the
            // exception escape the UI event.
            _status.Text = ex.Message;
        }
    }

    /// <summary>Loads the project, applies one change to it (and the selected segment), then backs up and saves.</summary>
    private void Edit(string operation, Func<FcProject, FcTimelineItem?, string?> change)
    {
        try
        {
            var project = LoadProject();
            var id = SelectedId();
            // item is null when nothing is selected or the id is gone. Callbacks that need a
            // segment then return null, which cancels the save.
            var item = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            var message = change(project, item);
            // A null message means nothing changed, so no backup is made and the grid is not
            // refreshed.
            if (message is null) return;
            Save(project, operation);
            _status.Text = message;
            _log("Editorial Workbench: " + message);
            Fill();
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
    }

    private void Save(FcProject project, string operation)
    {
        Directory.CreateDirectory(_workspace.BackupsDir);
        // The backup copies the file as it is on disk before this save, named after the project,
        // the operation and a millisecond timestamp. Overwrite is false, so a name clash throws,
        // Edit reports it, and the project is left unsaved.
        File.Copy(_workspace.ProjectFile, Path.Combine(_workspace.BackupsDir,
            $"{Path.GetFileNameWithoutExtension(_workspace.ProjectFile)}.before_{operation}_{DateTime.Now:yyyyMMdd_HHmmssfff}{ProjectFileTypes.BackupProjectExtension(_workspace.ProjectFile)}"), false);
        FcJson.Save(_workspace.ProjectFile, project);
        // After writing, the file is registered with McpBridgeRuntime as the current project, and
        // only then is the owner notified.
        McpBridgeRuntime.SetCurrentProject(_workspace.ProjectFile);
        _projectChanged();
    }

    private void FindCandidates()
    {
        try
        {
            var project = LoadProject();
            var item = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, SelectedId(), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Select a video segment first.");
            // Protected segments are kept out of search so their footage cannot be replaced from
            // here.
            if (item.DoNotChange) throw new InvalidOperationException($"'{item.Id}' is protected; unprotect it to search for other footage.");
            var mode = (EditorialCandidateSearchMode)_mode.SelectedIndex;
            // At most 12 candidates are requested, and the workspace state is loaded fresh for
            // each search.
            _found = new EditorialCandidateDiscoveryService(_workspace, _log).FindCandidates(project, _workspace.LoadState(), item, mode, 12);
            _foundFor = item.Id;
            _candidates.Rows.Clear();
            foreach (var c in _found)
                _candidates.Rows.Add(c.Score.ToString("0.00"), c.SourceLabel, SourceTimeService.Format(c.SourceTimeSeconds), $"{c.OriginalSourceId} @ {SourceTimeService.Format(c.OriginalSourceTimeSeconds)}", c.RankReason);
            _status.Text = _found.Count == 0 ? "No candidates in the Scene Analysis." : $"{_found.Count} candidate(s) — semantic matches until their action frames are checked.";
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Records the decision in the segment's candidate history; an accepted candidate becomes the
    /// segment's source, and the previous source stays as an alternative.
    /// </summary>
    private void Decide(string decision)
    {
        // Both the candidate and the segment id are captured before Edit reloads the project, so
        // the decision refers to what the user saw in the grids.
        if (SelectedCandidate() is not { } candidate || _foundFor is null) return;
        Edit("editorial_candidate_" + decision, (project, item) =>
        {
            // The reloaded selected item must still be the segment the results were found for;
            // otherwise nothing is recorded or saved.
            if (item is null || !string.Equals(item.Id, _foundFor, StringComparison.OrdinalIgnoreCase)) return null;
            var discovery = new EditorialCandidateDiscoveryService(_workspace, _log);
            // Every decision is appended to the history before the branch, so a rejection ends
            // here and is saved with just that entry.
            item.EditorialCandidateHistory.Add(discovery.CreateDecision(project, item, candidate, decision));
            if (decision != "accepted") return $"Candidate {candidate.SourceLabel} @ {SourceTimeService.Format(candidate.SourceTimeSeconds)} rejected for '{item.Id}'.";
            // The outgoing source is kept as an alternative ranked one above the current highest:
            // ranks 1 and 3 give 4, and an empty list gives 1. A segment with no source adds no
            // alternative.
            if (!string.IsNullOrWhiteSpace(item.SourceId))
                item.SourceAlternatives.Add(new FcSourceAlternative
                {
                    Rank = Math.Max(1, item.SourceAlternatives.Select(x => x.Rank).DefaultIfEmpty(0).Max() + 1),
                    SourceId = item.SourceId, SourceStart = item.SourceStart, Duration = item.Duration, Speed = item.Speed,
                    Label = "Previous selection", Reason = "Replaced in the Editorial Workbench."
                });
            // Only the source id and start change, while Duration and Speed stay as they were, so
            // the segment keeps its length on the timeline.
            item.SourceId = candidate.SourceId;
            item.SourceStart = candidate.SourceTimeSeconds;
            item.SourceChoiceRank = null;
            // The old proof described other footage.
            item.EvidenceLock = null;
            item.ActionLock = null;
            item.SyncLock = null;
            return $"'{item.Id}' now uses {candidate.SourceLabel} @ {SourceTimeService.Format(candidate.SourceTimeSeconds)}.";
        });
        // Results are discarded after any decision attempt, including one that saved nothing, so
        // another choice needs a new search.
        _found = [];
        _foundFor = null;
        _candidates.Rows.Clear();
    }

    private async Task FineScanAsync(Button button)
    {
        // The button stays disabled until the scan finishes or fails, so the same scan cannot be
        // started twice at once.
        button.Enabled = false;
        try
        {
            var project = LoadProject();
            var item = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, SelectedId(), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Select a video segment first.");
            _status.Text = $"Fine scanning '{item.Id}'…";
            var result = await new EditorialFineScanService(_workspace, _tools, _log).CreateAsync(project, _workspace.LoadState(), item, 4, 0.33, CancellationToken.None);
            _status.Text = $"Fine scan: {result.SampleTimes.Count} frames in {result.Directory}";
            // Only the first contact sheet is opened, and only if it exists on disk.
            if (File.Exists(result.FirstSheet)) Process.Start(new ProcessStartInfo(result.FirstSheet) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _status.Text = "Fine scan failed: " + ex.Message;
        }
        finally
        {
            button.Enabled = true;
        }
    }

    private async Task PreflightAsync(Button button)
    {
        button.Enabled = false;
        try
        {
            _status.Text = "Running Editorial Preflight…";
            // The project is loaded inside the try, so a project that is not render-ready is
            // reported as a preflight failure.
            var report = await new EditorialVerificationService(_workspace, _tools, _log).AnalyzeAsync(LoadProject(), _workspace.LoadState(), false, CancellationToken.None);
            _status.Text = $"Editorial Preflight: {report.ErrorCount} error(s), {report.WarningCount} warning(s).";
            using var dialog = new EditorialReportForm(report);
            // The report opens modally after the error and warning counts are already shown in the
            // status bar.
            dialog.ShowDialog(this);
        }
        catch (Exception ex)
        {
            _status.Text = "Editorial Preflight failed: " + ex.Message;
        }
        finally
        {
            button.Enabled = true;
        }
    }
}
