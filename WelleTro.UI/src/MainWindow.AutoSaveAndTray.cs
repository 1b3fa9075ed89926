/*
 * Handles saving the open project, either explicitly or automatically, and the close-to-tray icon
 * and Windows-startup settings, all driven by the shared `_session` and `_preferences` state. It
 * also derives the quality labels for timeline items and their sources, and restores timeline
 * selection after a refresh. Command availability and the progress bar follow the `_busy` and
 * `_sourceTransferBusy` flags: `SetBusy` and `ApplyProgress` feed `RefreshActionAvailability` and
 * the `_status` text. Platform log entries are queued under a lock and flushed on the UI thread in
 * batches.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WelleTro.Application;
using System.Linq;

namespace WelleTro.UI;

public sealed partial class MainWindow:Window{

    /// <summary>
    /// Returns true only if the project ends up with an existing file on disk and no unsaved edits.
    /// Without a file path it runs Save As; if the user cancels, the path stays empty and the final
    /// check returns false.
    /// </summary>
    private async Task<bool> EnsureProjectSavedAsync()
    {
        if(_session.Project is null){await ShowReportAsync("No project","Open or create an WELTETEC project first.");return false;}
        if(_session.FilePath is null)await SaveAsAsync();
        else if(_session.IsDirty){
            // Declining here aborts the caller's action, so it never works on an on-disk file that
            // differs from the editor.
            if(!await ConfirmAsync("Save Required","This action reads or changes the on-disk project. Save your current unsaved editor changes and continue?"))return false;
            await SaveAsync();
        }
        // The outcome is rechecked instead of trusting the save calls, which covers a cancelled
        // Save As, a failed save or a file that was deleted.
        return !string.IsNullOrWhiteSpace(_session.FilePath)&&File.Exists(_session.FilePath)&&!_session.IsDirty;
    }

    /// <summary>
    /// Called after edits. It auto-saves only when the preference is on, there are unsaved changes
    /// and a file path is known; otherwise it adds a hint to the status and refreshes.
    /// </summary>
    private async Task PersistAndRefreshAsync(string status)
    {
        if(_preferences.AutoSaveProjectChanges&&_session.IsDirty&&!string.IsNullOrWhiteSpace(_session.FilePath))
        {
            await AutoSaveCurrentProjectAsync(status);
            return;
        }
        _status.Text=status+(_preferences.AutoSaveProjectChanges?"  •  Auto-save is on — save the project once to choose its file.":"  •  Unsaved — press Ctrl+S to save.");
        await RefreshAsync();
    }
    private async Task AutoSaveCurrentProjectAsync(string status)
    {
        // The guard repeats the caller's conditions, so this method is harmless to call directly;
        // with nothing to save it only refreshes.
        if(_session.Project is null||!_session.IsDirty||string.IsNullOrWhiteSpace(_session.FilePath)){await RefreshAsync();return;}
        try
        {
            _session.Save();_recent.Touch(_session.FilePath,_session.Project.ProjectName);
            _status.Text=status+"  •  Auto-saved.";
            await RefreshAsync();
        }
        catch(Exception ex){_status.Text=status+"  •  Auto-save failed — changes remain unsaved.";await RefreshAsync();await ShowReportAsync("Auto-save failed",ex.ToString());}
    }
    private async Task SetAutoSaveEnabledAsync(bool enabled)
    {
        _preferences.SetAutoSaveProjectChanges(enabled);
        // The flag is raised while `IsChecked` is set, so code that reads
        // `_syncingAutoSaveControls` can tell this programmatic change apart from a user toggle.
        _syncingAutoSaveControls=true;
        _autoSave.IsChecked=enabled;
        _syncingAutoSaveControls=false;
        UpdateAutoSaveMenuHeader();
        // Turning auto-save on with pending edits and a known file saves at once rather than
        // waiting for the next edit.
        if(enabled&&_session.IsDirty&&!string.IsNullOrWhiteSpace(_session.FilePath))
        {
            await AutoSaveCurrentProjectAsync("Auto-save enabled.");
            return;
        }
        if(enabled&&_session.IsDirty&&string.IsNullOrWhiteSpace(_session.FilePath))
            _status.Text="Auto-save enabled. Save this new project once to choose its file.";
        else
            _status.Text=enabled?"Auto-save enabled.":"Auto-save disabled — changes will wait for Save/Ctrl+S.";
        await RefreshAsync();
    }
    private void UpdateAutoSaveMenuHeader(){_autoSaveMenuItem.Header=_preferences.AutoSaveProjectChanges?"✓ Auto-save project changes":"Auto-save project changes";}
    private void SetRunInBackground(bool enabled)
    {
        _preferences.SetRunInBackground(enabled);
        // The icon is removed only when the window is visible and not started in background mode;
        // disposing it while the window sits hidden in the tray would leave no way to bring it
        // back.
        if(!enabled&&IsVisible&&!_windowsStartupBackground) DisposeBackgroundTrayIcon();
        UpdateBackgroundStartupMenuHeaders();
        _status.Text=enabled?"Close-to-tray enabled — X / Alt+F4 hides this WELTETEC window in the notification area instead of exiting.":"Close-to-tray disabled — X / Alt+F4 exits this WELTETEC window normally.";
    }
    private async Task SetStartWithWindowsAsync(bool enabled)
    {
        // The OS startup setting changes first, and the preference is stored only on success, so
        // the menu check mark never shows a state the platform refused. `enabled.ToString()` sends
        // "True" or "False".
        var result=await _platform.ExecuteAsync(new("settings.windows_startup",Arguments:new Dictionary<string,string>{["enabled"]=enabled.ToString()}));
        if(!result.Success){await ShowReportAsync("Could not update Windows startup",result.Message);return;}
        _preferences.SetStartWithWindows(enabled);
        UpdateBackgroundStartupMenuHeaders();
        _status.Text=result.Message;
    }
    private void UpdateBackgroundStartupMenuHeaders()
    {
        _runInBackgroundMenuItem.Header=_preferences.RunInBackground?"✓ Keep this WELTETEC window running in notification area when closed":"Keep this WELTETEC window running in notification area when closed";
        _startWithWindowsMenuItem.Header=_preferences.StartWithWindows?"✓ Start WELTETEC bridge automatically with Windows (minimised)":"Start WELTETEC bridge automatically with Windows (minimised)";
    }
    private void EnsureBackgroundTrayIcon()
    {
        // An existing icon is reused and simply made visible again, so repeated hides never create
        // duplicate tray icons.
        if(_backgroundTrayIcon is not null){_backgroundTrayIcon.IsVisible=true;return;}
        var open=new NativeMenuItem("Open WELTETEC");
        open.Click+=(_,_)=>RestoreFromTray();
        var exit=new NativeMenuItem("Exit WELTETEC");
        exit.Click+=(_,_)=>RequestExplicitExit();
        var exitAll=new NativeMenuItem("Exit All WELTETEC Instances");
        exitAll.Click+=async(_,_)=>await RequestExitAllInstancesAsync();
        var menu=new NativeMenu();
        menu.Add(open);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(exit);
        menu.Add(exitAll);
        var projectName=_session.Project?.ProjectName;
        // With no project name, background startup gets the host label and normal startup gets the
        // app name; otherwise the project name follows a prefix.
        var tooltip=_windowsStartupBackground&&string.IsNullOrWhiteSpace(projectName)?"WELTETEC Bridge Host":string.IsNullOrWhiteSpace(projectName)?"WelleTro":"WELTETEC — "+projectName;
        var tray=new TrayIcon
        {
            ToolTipText=tooltip.Length<=63?tooltip:tooltip[..63],
            Menu=menu,
            IsVisible=true
        };
        var iconPath=Path.Combine(AppContext.BaseDirectory,"WelleTro.ico");
        if(File.Exists(iconPath))
        {
            // A missing or unreadable icon file is ignored, and the tray icon still works without
            // a custom image.
            try{tray.Icon=new WindowIcon(iconPath);}catch{}
        }
        tray.Clicked+=(_,_)=>RestoreFromTray();
        _backgroundTrayIcon=tray;
    }
    private void HideToTray()
    {
        // The tray icon is ensured before hiding, so a hidden window always has a way back.
        EnsureBackgroundTrayIcon();
        ShowInTaskbar=false;
        Hide();
    }
    private void RestoreFromTray()
    {
        ShowActivated=true;
        ShowInTaskbar=true;
        if(!IsVisible)Show();
        if(WindowState==WindowState.Minimized)WindowState=WindowState.Normal;
        Activate();
        // When close-to-tray is off, the icon is disposed after restoring. Posting it defers that
        // until the current handler, possibly the tray's own click, has returned.
        if(!_preferences.RunInBackground)Dispatcher.UIThread.Post(DisposeBackgroundTrayIcon);
    }
    private async Task RequestExitAllInstancesAsync()
    {
        var result=await _platform.ExecuteAsync(new("app.exit_all_instances"));
        // On failure, only the status reports it and this instance keeps running.
        if(!result.Success){_status.Text="Could not exit all WELTETEC instances: "+result.Message;return;}
        RequestExplicitExit();
    }
    private void RequestExplicitExit()
    {
        // The flag is set before `Close`, so code that checks `_explicitExitRequested` during
        // closing sees a real exit rather than a hide. The window is restored first so that it is
        // shown while it closes.
        _explicitExitRequested=true;
        RestoreFromTray();
        Close();
    }
    private void DisposeBackgroundTrayIcon()
    {
        // Exceptions from hiding or disposing are swallowed. The field is cleared so that the next
        // `EnsureBackgroundTrayIcon` builds a fresh icon.
        if(_backgroundTrayIcon is null)return;
        try{_backgroundTrayIcon.IsVisible=false;}catch{}
        try{_backgroundTrayIcon.Dispose();}catch{}
        _backgroundTrayIcon=null;
    }

    private void RefreshChatBindingBadge()
    {var p=_session.Project;
        // The broker label is chosen by an exact, case-sensitive match of the platform's binding
        // status string. The badge is visible only when a project is open, and its colours are
        // fixed.
        var brokerConnected=string.Equals(_platform.ChatGptProjectBindingStatus,"MCP broker host",StringComparison.Ordinal);
        _chatBindingBadge.IsVisible=p is not null;
        _chatBindingText.Text=brokerConnected?"● MCP CONNECTED • BROKER":"● MCP CONNECTED";
        _chatBindingText.Foreground=new SolidColorBrush(Color.FromRgb(28,102,59));
        _chatBindingBadge.Background=new SolidColorBrush(Color.FromRgb(232,247,237));
        // The title gets the project name plus a broker or plain tag only when a project is open.
        Title="WelleTro 1.0.14"+(p is not null&&brokerConnected?" — "+p.ProjectName+" [MCP Broker]":p is not null?" — "+p.ProjectName+" [MCP]":"");}

    private (string Display,bool Breach,bool Accepted) TimelineQualityState(FcTimelineItem item,FcProject project,FcSource? source)
    {
        // Video items use their own source. Panel items aggregate over their panels' sources, and
        // any other type shows "N/A".
        if(item.Type.Equals("video",StringComparison.OrdinalIgnoreCase))
        {
            var state=SourceQualityState(source,project);
            return(state.Display,state.Breach,state.Accepted);
        }
        // If `PanelLayout` is null, the comparison yields false and the item falls through to
        // "N/A".
        if(item.Type.Equals("panel",StringComparison.OrdinalIgnoreCase)&&item.PanelLayout?.Panels.Count>0)
        {
            // Panels whose `SourceId` matches no project source (compared ignoring case) are
            // dropped, not counted as unknown.
            var states=item.PanelLayout.Panels
                .Select(panel=>project.Sources.FirstOrDefault(x=>string.Equals(x.Id,panel.SourceId,StringComparison.OrdinalIgnoreCase)))
                .Where(x=>x is not null)
                .Select(x=>SourceQualityState(x,project))
                .ToList();
            if(states.Count==0)return("Unknown panel",false,false);
            var known=states.Where(x=>x.Height>0).ToList();
            var anyBreach=states.Any(x=>x.Breach);
            // Accepted is true only if at least one panel breaches and every breaching panel
            // allows below-minimum footage. Example: heights 2160 and 720 against a 1080
            // threshold, with 720 not allowed, give "720p min • needs approval", breach true and
            // accepted false.
            var allAccepted=anyBreach&&states.Where(x=>x.Breach).All(x=>x.Accepted);
            var quality=known.Count>0?FormatQualityHeight(known.Min(x=>x.Height))+" min":"Unknown panel";
            if(anyBreach)quality+=allAccepted?" • accepted":" • needs approval";
            return(quality,anyBreach,allAccepted);
        }
        return("N/A",false,false);
    }
    private (string Display,bool Breach,bool Accepted,int Height) SourceQualityState(FcSource? source,FcProject project)
    {
        if(source is null)return("Unknown",false,false,0);
        // The height comes from runtime probe data, and 0 means not yet known; an unknown height
        // is never counted as a breach.
        var height=_runtime.Sources.TryGetValue(source.Id,out var info)?info.Height:0;
        // The threshold is never below 1080 and is raised by the source's or the project's
        // minimum. Example: a source minimum of 1440 and a project minimum of 720 give 1440, so a
        // 1080 source breaches.
        var threshold=Math.Max(1080,Math.Max(source.MinHeight,project.QualityRules.MinimumSourceHeight));
        var breach=height>0&&height<threshold;
        var accepted=breach&&source.AllowBelowMinimum;
        var looksAiUpscaled=(source.Notes?.Contains("AI-upscaled",StringComparison.OrdinalIgnoreCase)??false)||source.Id.Contains("__ai_",StringComparison.OrdinalIgnoreCase);
        var display=height>0?FormatQualityHeight(height):"Unknown";
        if(breach)display+=accepted?" • accepted":" • needs approval";
        else if(source.QualityReviewPending)display+=" • review";
        if(looksAiUpscaled)display+=" • AI";
        return(display,breach,accepted,height);
    }
    /// <summary>
    /// Heights of 2160 or more give "4K", 1080 gives "1080p", and 0 or below gives "Unknown".
    /// </summary>
    private static string FormatQualityHeight(int height)=>height>=2160?"4K":height>0?height+"p":"Unknown";

    private void RestoreTimelineSelectionAfterRefresh(IReadOnlySet<string> selectedIds,string? primaryId)
    {
        // Rows are rebuilt by a refresh, so the selection is re-found by id. The set's own
        // comparer matches `selectedIds`, while `primaryId` is matched ignoring case.
        if(selectedIds.Count==0&&string.IsNullOrWhiteSpace(primaryId))return;

        var selectedRows=_timelineRows.Where(x=>selectedIds.Contains(x.Id)).ToList();
        var primary=!string.IsNullOrWhiteSpace(primaryId)
            ? _timelineRows.FirstOrDefault(x=>string.Equals(x.Id,primaryId,StringComparison.OrdinalIgnoreCase))
            : selectedRows.FirstOrDefault();

        try
        {
            var selection=_timeline.SelectedItems;
            if(selection is not null)
            {
                selection.Clear();
                foreach(var row in selectedRows)
                    selection.Add(row);
            }
            // The primary row is added even if it was not among the selected ids, so it always
            // ends up in the selection.
            if(primary is not null&&!selectedRows.Contains(primary))
                _timeline.SelectedItems?.Add(primary);
        }
        catch { }

        // Selecting and scrolling are posted at Background priority so that they run after
        // higher-priority UI work, such as layout of the new rows. Exceptions are ignored because
        // the grid may reject the items mid-update.
        if(primary is not null)
            Dispatcher.UIThread.Post(()=>
            {
                try
                {
                    if(_timeline.SelectedItems is null||!_timeline.SelectedItems.Contains(primary))
                        _timeline.SelectedItem=primary;
                    if(_timeline.Columns.Count>0)
                        _timeline.ScrollIntoView(primary,_timeline.Columns[0]);
                }
                catch { }
            },DispatcherPriority.Background);
    }

    private void RefreshActionAvailability()
    {
        var hasProject=_session.Project is not null;
        _projectOpen.IsEnabled=!_busy&&!_sourceTransferBusy;
        // Save is offered only when there is something unsaved and no foreground command is
        // running.
        _projectSave.IsEnabled=hasProject&&_session.IsDirty&&!_busy;

        var hasSelectedSource=SelectedSource()is not null;
        var hasSelectedTimeline=SelectedTimeline()is not null;
        var sourceEditingAllowed=hasProject&&!_busy&&!_sourceTransferBusy;

        _sourceAddUrl.IsEnabled=sourceEditingAllowed;
        _sourceAddLocal.IsEnabled=sourceEditingAllowed;
        _sourceEdit.IsEnabled=hasSelectedSource&&sourceEditingAllowed;
        _sourceWeb.IsEnabled=sourceEditingAllowed;
        _sourceCapture.IsEnabled=sourceEditingAllowed;

        // Source check, scout, required-footage and download are blocked during a source transfer,
        // and also during a foreground command that `SourceTransferConflictsWith` reports as
        // conflicting.
        var foregroundCanRun=hasProject&&!_sourceTransferBusy&&!(_busy&&SourceTransferConflictsWith(_foregroundCommand));
        _sourceCheck.IsEnabled=foregroundCanRun;
        _sourceScout.IsEnabled=foregroundCanRun;
        _sourceRequired.IsEnabled=foregroundCanRun;
        _sourceDownload.IsEnabled=foregroundCanRun;
        // Source cancel needs a live token source that has not already been cancelled, so a second
        // press is impossible.
        _sourceCancel.IsEnabled=_sourceTransferBusy&&_sourceTransferCts is not null&&!_sourceTransferCts.IsCancellationRequested;

        _timelineWatch.IsEnabled=hasProject&&!_busy;
        _timelineLive.IsEnabled=hasProject&&!_busy;
        _timelineBrowserReview.IsEnabled=hasProject&&!_busy;
        _timelineAudio.IsEnabled=hasProject&&!_busy;
        _timelineNarration.IsEnabled=hasProject&&!_busy;
    }

    private void SetBusy(bool busy,string stage)
    {
        _busy=busy;
        _foregroundCommand=busy?stage:string.Empty;
        // `_foregroundCts` must be assigned before `SetBusy(true)`, or the Cancel button stays
        // disabled for the whole operation.
        _cancel.IsEnabled=busy&&_foregroundCts is not null&&!_foregroundCts.IsCancellationRequested;
        if(busy)
        {
            _progress.IsVisible=true;
            _progress.IsIndeterminate=true;
            // The named build stages get a display name and a starting ETA message; every other
            // stage shows a generic start text.
            _status.Text=stage is "build.preview" or "build.portrait_preview" or "build.1080p" or "build.shorts_1080p" or "build.4k" or "build.ai4k"?DiagnosticOperationDisplayName(stage)+" • starting… • ETA calculating…":"Starting operation…";
        }
        else if(_sourceTransferBusy&&_lastSourceProgress is not null)
            ApplyProgress(_lastSourceProgress);
        else if(!_sourceTransferBusy)
            _progress.IsVisible=false;
        RefreshActionAvailability();
    }

    private void ApplyProgress(PlatformProgressEventArgs p)
    {
        // The latest progress per source is cached, so `SetBusy` can restore it later and
        // per-source state stays available by id.
        if(!string.IsNullOrWhiteSpace(p.SourceId))
        {
            _lastSourceProgress=p;
            _sourceProgressById[p.SourceId!]=p;
        }
        // An update with no stage and no detail acts as a clear signal; it hides the bar only when
        // no work is running.
        if(string.IsNullOrWhiteSpace(p.Stage)&&string.IsNullOrWhiteSpace(p.Detail))
        {
            if(_busy||_sourceTransferBusy)return;
            _progress.IsVisible=false;
            return;
        }
        _progress.IsVisible=true;
        if(p.Fraction.HasValue){_progress.IsIndeterminate=false;_progress.Value=Math.Clamp(p.Fraction.Value,0,1);}
        else _progress.IsIndeterminate=true;
        if(!string.IsNullOrWhiteSpace(p.SourceId))
        {
            ApplySourceProgress(p);
            var failed=p.SourceFailedCount>0?$" • {p.SourceFailedCount} failed/skipped":"";
            // The index and total are shown as at least 1, so a zero from the platform still reads
            // as "[1/1]".
            var ordinal=string.IsNullOrWhiteSpace(p.SourceStatus)?"":$" • [{Math.Max(1,p.SourceCurrentIndex)}/{Math.Max(1,p.SourceTotalCount)}] {p.SourceId}: {p.SourceStatus}";
            var percentDetail=p.Fraction.HasValue?$" • {Math.Clamp(p.Fraction.Value*100,0,100):0}%":"";
            var elapsedDetail=p.Elapsed.HasValue?" • elapsed "+FormatProgressDuration(p.Elapsed.Value):"";
            // The ETA is omitted when the status text already contains "ETA", to avoid showing it
            // twice. In that case `etaDetail` is empty as well.
            var sourceEta=p.Eta.HasValue&&!(p.SourceStatus?.Contains("ETA",StringComparison.OrdinalIgnoreCase)??false)?" • ETA "+FormatProgressDuration(p.Eta.Value):"";
            var etaDetail=p.Eta.HasValue?sourceEta:" • ETA calculating…";
            if(p.Stage.Equals("Source scout",StringComparison.OrdinalIgnoreCase))
                _status.Text=p.SourceTotalCount>0?$"Scout: {p.SourceDownloadedCount}/{p.SourceTotalCount} ready{failed} • {p.SourceRemainingCount} left{ordinal}{sourceEta}":p.Stage+" • "+p.Detail+sourceEta;
            else if(p.Stage.Equals("Source availability",StringComparison.OrdinalIgnoreCase))
                _status.Text=p.SourceTotalCount>0?$"Availability: {p.SourceDownloadedCount}/{p.SourceTotalCount} checked{failed} • {p.SourceRemainingCount} left{ordinal}":p.Stage+" • "+p.Detail;
            else if(p.Stage.Equals("Required footage",StringComparison.OrdinalIgnoreCase))
                _status.Text=p.SourceTotalCount>0?$"Required footage: {p.SourceDownloadedCount}/{p.SourceTotalCount} range(s) ready{failed} • {p.SourceRemainingCount} left{percentDetail}{elapsedDetail}{ordinal}{etaDetail}":$"{p.Stage} • {p.Detail}{percentDetail}{elapsedDetail}{etaDetail}";
            else
                _status.Text=p.SourceTotalCount>0?$"Sources: {p.SourceDownloadedCount}/{p.SourceTotalCount} downloaded{failed} • {p.SourceRemainingCount} left to process{ordinal}{sourceEta}":p.Stage+" • "+p.Detail+sourceEta;
            return;
        }
        // Example: Stage "Render", Detail "pass 2", Fraction 0.425, Elapsed 65 s and Eta 90 s give
        // "Render • pass 2 • 42.5% • elapsed 1:05 • ETA ~1:30".
        var percent=p.Fraction.HasValue?$" • {Math.Clamp(p.Fraction.Value*100,0,100):0.0}%":"";
        var elapsed=p.Elapsed.HasValue?" • elapsed "+FormatProgressDuration(p.Elapsed.Value):"";
        // At a fraction of 0.999999 or more the ETA is dropped entirely; "calculating" is shown
        // only when both elapsed time and a fraction exist but there is no ETA.
        var etaText=p.Fraction.HasValue&&p.Fraction.Value>=0.999999?"":p.Eta.HasValue?" • ETA ~"+FormatProgressDuration(p.Eta.Value):p.Elapsed.HasValue&&p.Fraction.HasValue?" • ETA calculating…":"";
        var detail=string.IsNullOrWhiteSpace(p.Detail)?p.Stage:p.Stage+" • "+p.Detail;
        _status.Text=detail+percent+elapsed+etaText;
    }

    /// <summary>
    /// Example: 3725 seconds gives "1:02:05", and 75 seconds gives "1:15".
    /// </summary>
    private static string FormatProgressDuration(TimeSpan value)
        =>value.TotalHours>=1?value.ToString(@"h\:mm\:ss"):value.ToString(@"m\:ss");

    private void ApplySourceProgress(PlatformProgressEventArgs p)
    {
        var index=-1;
        // Source rows are matched by id ignoring case; progress for a source that has no row is
        // ignored.
        for(var i=0;i<_sourceRows.Count;i++){if(string.Equals(_sourceRows[i].Id,p.SourceId,StringComparison.OrdinalIgnoreCase)){index=i;break;}}
        if(index<0)return;
        var old=_sourceRows[index];
        // The row is replaced with a new object rather than edited, keeping the old fields except
        // resolution and status. Resolution changes only when both dimensions are positive, and
        // scout results get a "Scout" prefix.
        var updated=new SourceRow
        {
            Id=old.Id,DisplayId=old.DisplayId,Title=old.Title,Url=old.Url,
            Resolution=p.SourceWidth>0&&p.SourceHeight>0?(p.Stage.Equals("Source scout",StringComparison.OrdinalIgnoreCase)?$"Scout {p.SourceWidth}×{p.SourceHeight}":$"{p.SourceWidth}×{p.SourceHeight}"):old.Resolution,
            Status=string.IsNullOrWhiteSpace(p.SourceStatus)?old.Status:p.SourceStatus!,Credit=old.Credit,LocalFile=old.LocalFile
        };
        _sourceRows[index]=updated;
        // A scout row counts as live until its status starts with one of the finished prefixes.
        // Live rows and downloading rows are selected and scrolled into view to follow the work.
        var liveRow=p.Stage.Equals("Source scout",StringComparison.OrdinalIgnoreCase)&&
            !updated.Status.StartsWith("Analysis ready",StringComparison.OrdinalIgnoreCase)&&!updated.Status.StartsWith("Production ready",StringComparison.OrdinalIgnoreCase)&&
            !updated.Status.StartsWith("Scout failed",StringComparison.OrdinalIgnoreCase)&&!updated.Status.StartsWith("Skipped",StringComparison.OrdinalIgnoreCase);
        if(updated.Status.StartsWith("Downloading",StringComparison.OrdinalIgnoreCase)||liveRow)
        {
            _sources.SelectedItem=updated;
            if(_sources.Columns.Count>0)_sources.ScrollIntoView(updated,_sources.Columns[0]);
        }
    }

    private void QueuePlatformLog(PlatformLogEventArgs? entry)
    {
        // Entries are dropped once shutdown has been requested. The lock, `Volatile` and
        // `Interlocked` allow this method to be called from any thread.
        if(entry is null||string.IsNullOrWhiteSpace(entry.Message)||Volatile.Read(ref _shutdownRequested)!=0)return;
        var line=new DiagnosticLine
        {
            Text=$"[{DateTime.Now:HH:mm:ss}] {entry.Message}",
            Severity=ClassifyDiagnostic(entry.Message),
            OperationId=entry.OperationId??"",
            OperationName=DiagnosticOperationDisplayName(entry.Command),
            Command=entry.Command??"",
            ProjectPath=entry.ProjectPath??""
        };
        lock(_diagnosticsGate)
        {
            // Once the queue holds `MaxPendingDiagnostics` lines, new lines are not queued but
            // counted per operation id, keeping the first line's names for that id.
            if(_pendingDiagnostics.Count>=MaxPendingDiagnostics)
            {
                var operationId=line.OperationId??"";
                if(_suppressedPendingDiagnostics.TryGetValue(operationId,out var existing))
                    _suppressedPendingDiagnostics[operationId]=(existing.Count+1,existing.OperationName,existing.Command,existing.ProjectPath);
                else
                    _suppressedPendingDiagnostics[operationId]=(1,line.OperationName,line.Command,line.ProjectPath);
                return;
            }
            _pendingDiagnostics.Enqueue(line);
        }
        // `Interlocked.Exchange` lets only the first caller post a flush; later calls rely on that
        // pending flush until `_diagnosticsFlushScheduled` is set back to 0.
        if(Interlocked.Exchange(ref _diagnosticsFlushScheduled,1)==0)
            Dispatcher.UIThread.Post(FlushPlatformLogs,DispatcherPriority.Background);
    }
}
