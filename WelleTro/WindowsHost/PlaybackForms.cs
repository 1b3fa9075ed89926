using System.Globalization;
using System.Net;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WelleTro;

/// <summary>Shared parts of the embedded players: placement and page hosting of local files.</summary>
public abstract class PlayerFormBase : ProfessionalForm
{
    /// <summary>
    /// The page fills the whole form, so the form's size is the player's size.
    /// </summary>
    protected readonly WebView2 View = new() { Dock = DockStyle.Fill };
    private readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);

    protected PlayerFormBase()
    {
        AppInfo.ApplyAppIcon(this);
        Width = 1120; Height = 720; MinimumSize = new Size(640, 400); StartPosition = FormStartPosition.Manual;
        Controls.Add(View);
        // The form owns the WebView and releases it when closed.
        FormClosed += (_, _) => View.Dispose();
    }

    /// <summary>Puts the player to the right of the owner window, or inside the screen when it does not fit.</summary>
    public void PositionBeside(Form owner)
    {
        var screen = Screen.FromControl(owner).WorkingArea;
        var x = owner.Right + 8;
        // When the player does not fit right of the owner, it slides left to end at the screen
        // edge, but never past the left edge. Example: work area 0–1920, owner right 1000, width
        // 1120 gives x 1008, which overflows, so x becomes 800.
        if (x + Width > screen.Right) x = Math.Max(screen.Left, screen.Right - Width);
        // The top follows the owner's top inside the work area; the Math.Max keeps the clamp range
        // valid when the form is taller than the work area.
        Location = new Point(x, Math.Clamp(owner.Top, screen.Top, Math.Max(screen.Top, screen.Bottom - Height)));
    }

    /// <summary>An https address under which the page can load a local file (one virtual host per folder).</summary>
    protected string MediaUrl(string file)
    {
        // The key is the full folder path, compared without case, so relative and absolute forms
        // of one folder share a host.
        var folder = Path.GetDirectoryName(Path.GetFullPath(file))!;
        if (!_hosts.TryGetValue(folder, out var host))
        {
            // Hosts are never removed, so numbering by count stays unique for the form's life. The
            // mapping needs CoreWebView2, so this may only run after EnsureCoreWebView2Async has
            // finished.
            host = $"welletro-media-{_hosts.Count}.local";
            _hosts[folder] = host;
            View.CoreWebView2.SetVirtualHostNameToFolderMapping(host, folder, CoreWebView2HostResourceAccessKind.Allow);
        }
        // Only the file name goes into the path; the host already stands for the folder.
        return $"https://{host}/{Uri.EscapeDataString(Path.GetFileName(file))}";
    }

    protected const string PageStyle = "html,body{margin:0;width:100%;height:100%;background:#111;color:#ddd;font:14px Segoe UI,Arial,sans-serif;overflow:hidden}" +
        "main{height:100%;display:grid;grid-template-rows:auto 1fr auto}.label{padding:8px 12px;background:#1c1c1c;border-bottom:1px solid #333}" +
        ".stage{position:relative;background:black;overflow:hidden}.stage>*{position:absolute;inset:0;width:100%;height:100%;object-fit:contain}" +
        ".bar{display:flex;gap:8px;align-items:center;padding:6px 10px;background:#1c1c1c}.bar input[type=range]{flex:1}button{min-width:70px}";
}

/// <summary>
/// Plays the latest rendered video of the project and reports its position, so the timeline can
/// follow playback.
/// </summary>
public sealed class TimelineReviewForm : PlayerFormBase
{
    private readonly string _video;

    public event Action<double>? PlaybackTimeChanged;

    public TimelineReviewForm(string video)
    {
        _video = Path.GetFullPath(video);
        Text = "Watch Full Video — " + Path.GetFileName(_video);
        // Set-up waits until the form is shown; InitializeAsync catches its own errors.
        Shown += async (_, _) => await InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            await View.EnsureCoreWebView2Async();
            View.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                // The page sends String(currentTime), which always uses a dot, hence the invariant
                // culture; messages that do not parse are ignored.
                if (double.TryParse(e.TryGetWebMessageAsString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                    PlaybackTimeChanged?.Invoke(seconds);
            };
            // The file name goes into HTML, so it is encoded first.
            var label = WebUtility.HtmlEncode(Path.GetFileName(_video) + " — " + File.GetLastWriteTime(_video).ToString("g"));
            // The script reports only when the time moved by at least 0.2 s. The media events
            // reset the last value to -1, so a seek, play or pause always reports; the 250 ms
            // interval catches normal playback.
            View.NavigateToString("<!doctype html><html><head><meta charset=\"utf-8\"><style>" + PageStyle + "video{width:100%;height:100%;object-fit:contain;background:black}</style></head><body>" +
                "<main><div class=\"label\">" + label + "</div><video id=\"v\" controls autoplay preload=\"auto\" src=\"" + MediaUrl(_video) + "\"></video><div></div></main>" +
                "<script>const v=document.getElementById('v');let last=-1;function report(){if(Math.abs(v.currentTime-last)>=0.2){last=v.currentTime;window.chrome.webview.postMessage(String(v.currentTime));}}" +
                "['timeupdate','seeked','play','pause'].forEach(e=>v.addEventListener(e,()=>{last=-1;report();}));setInterval(report,250);</script></body></html>");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open the video player. The Microsoft Edge WebView2 Runtime may be missing.\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }
}

/// <summary>
/// Plays the project's current cut without rendering: each timeline item from its source file at
/// its source time and speed, with the narration, the music bed or BGM sections at their
/// per-clip levels and the clips' source audio as the renderer routes them. The switches above
/// the picture mute narration, music or source audio for this preview only.
/// </summary>
public sealed class LiveTimelinePreviewForm : PlayerFormBase
{
    private readonly string _projectFile;
    private readonly ToolLocator _tools;
    private readonly double _start;
    private bool _ready;

    /// <summary>Timeline seconds and the id of the item under the playhead ("" in a gap).</summary>
    public event Action<double, string>? PlaybackPositionChanged;

    public LiveTimelinePreviewForm(string projectFile, ToolLocator tools, double startSeconds)
    {
        _projectFile = projectFile;
        _tools = tools;
        // A negative start is treated as the beginning.
        _start = Math.Max(0, startSeconds);
        Text = "Live Cut Preview — " + Path.GetFileNameWithoutExtension(projectFile);
        Shown += async (_, _) => await InitializeAsync();
    }

    public async Task SeekToTimelineTimeAsync(double seconds)
    {
        // Calls made before the page was built are dropped. The value goes through Number so the
        // script sees a dot decimal.
        if (_ready) await View.ExecuteScriptAsync("seek(" + Number(Math.Max(0, seconds)) + ",true)");
    }

    /// <summary>Reloads the cut from the saved project and keeps the playhead where it is.</summary>
    public async Task RefreshFromProjectAsync()
    {
        if (!_ready) return;
        // Refresh errors are only logged. keep=true keeps the playhead; load clamps it to the new
        // end.
        try { await View.ExecuteScriptAsync("load(" + await BuildPlaylistAsync(null) + ",true)"); }
        catch (Exception ex) { CrashLogService.Write("Live Cut Preview refresh", ex); }
    }

    /// <summary>Plays one segment with another source choice, without changing the project.</summary>
    public async Task PreviewSegmentChoiceAsync(string segmentId, string sourceId, double sourceStart, double duration, double speed)
    {
        if (!_ready) return;
        var replacement = (segmentId, sourceId, sourceStart, duration, speed);
        // The id is serialized to JSON so it becomes a quoted script string. seekItem then jumps
        // to the segment and plays.
        await View.ExecuteScriptAsync("load(" + await BuildPlaylistAsync(replacement) + ",true);seekItem(" + JsonSerializer.Serialize(segmentId) + ")");
    }

    private async Task InitializeAsync()
    {
        try
        {
            await View.EnsureCoreWebView2Async();
            View.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                // Messages are "seconds|id"; splitting into at most two parts keeps an id that
                // contains "|" whole.
                var parts = (e.TryGetWebMessageAsString() ?? "").Split('|', 2);
                if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                    PlaybackPositionChanged?.Invoke(seconds, parts[1]);
            };
            var playlist = await BuildPlaylistAsync(null);
            // The playlist JSON is itself a valid script literal, so it can replace the
            // placeholder directly.
            View.NavigateToString(Page.Replace("__DATA__", playlist).Replace("__START__", Number(_start)));
            _ready = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open the Live Cut Preview.\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    /// <summary>
    /// The cut as the page plays it, from the saved project; one segment can be swapped for an
    /// alternative source choice.
    /// </summary>
    private async Task<string> BuildPlaylistAsync((string SegmentId, string SourceId, double SourceStart, double Duration, double Speed)? replacement)
    {
        // The project is read from disk on every call, so the preview shows the saved state.
        var ws = new Workspace(_projectFile);
        var document = ProjectDocument.Load(_projectFile);
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
            throw new InvalidOperationException("Live Cut Preview is available only for render-ready projects.");
        var project = document.RenderProject;
        var narration = await new NarrationEditService(ws, _tools, _ => { }).MaterializeAsync(project, CancellationToken.None);
        // A missing or blank file gives null; the page then shows a card instead of media.
        string? Url(string? path) => !string.IsNullOrWhiteSpace(path) && File.Exists(ws.Resolve(path)) ? MediaUrl(ws.Resolve(path)) : null;
        string? SourceUrl(string? sourceId)
        {
            var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
            var file = source is null ? null : SourceLocalMediaResolver.FindExistingMedia(ws, source);
            return file is not null && File.Exists(file) ? MediaUrl(file) : null;
        }
        // The 0.0001 floor avoids a division by zero below. Example: project music 0.5 and clip
        // music 0.25 give musicScale 0.5, which the page applies to section volumes.
        var normal = Math.Max(0.0001, Math.Clamp(project.MusicVolume, 0, 1));
        // Items are sorted by start, and the page takes the first item covering a time, so where
        // items overlap the earlier start wins.
        var items = project.Timeline.OrderBy(x => x.TimelineStart).Select(item =>
        {
            var swap = replacement is { } r && string.Equals(r.SegmentId, item.Id, StringComparison.OrdinalIgnoreCase) ? r : ((string, string, double, double, double)?)null;
            var music = TimelineAudioPolicy.ResolveMusicVolume(project, item);
            var video = item.Type.Equals("video", StringComparison.OrdinalIgnoreCase);
            return new
            {
                id = item.Id,
                type = item.Type.ToLowerInvariant(),
                start = item.TimelineStart,
                dur = Math.Max(0, swap?.Item4 ?? item.Duration),
                url = video ? SourceUrl(swap?.Item2 ?? item.SourceId) : item.Type.Equals("image", StringComparison.OrdinalIgnoreCase) ? Url(item.Asset) : null,
                srcStart = swap?.Item3 ?? item.SourceStart,
                speed = Math.Clamp((swap?.Item5 ?? item.Speed) <= 0 ? 1 : swap?.Item5 ?? item.Speed, 0.1, 8),
                srcAudio = TimelineAudioPolicy.SourceAudioEnabled(project, item),
                text = item.Text ?? item.Overlay?.Text ?? "",
                bg = item.Background,
                music,
                musicScale = music / normal
            };
        }).ToList();
        // DefaultIfEmpty makes an empty timeline end at 0 instead of making Max throw.
        var end = project.Timeline.Select(x => x.TimelineStart + Math.Max(0, x.Duration)).DefaultIfEmpty(0).Max();
        return JsonSerializer.Serialize(new
        {
            items,
            end,
            narration = narration is not null && File.Exists(narration) ? MediaUrl(narration) : null,
            music = project.MixProjectMusic ? Url(project.Music) : null,
            musicStart = project.MusicAssetStart,
            musicVolume = TimelineAudioPolicy.ResolveMusicVolume(project, null),
            sourceVolume = Math.Clamp(project.SourceAudioVolume, 0, 1),
            sections = project.MixProjectMusic
                ? project.MusicSections.Select(x => new { url = Url(x.Asset), start = x.TimelineStart, dur = Math.Max(0, x.Duration), assetStart = x.AssetStart, volume = Math.Clamp(x.Volume, 0, 1), loop = x.Loop, fadeIn = x.FadeIn, fadeOut = x.FadeOut }).Where(x => x.url is not null).ToList()
                : []
        });
    }

    /// <summary>
    /// Numbers are rounded to milliseconds with a dot decimal for the script. Example: 12.34567
    /// becomes "12.346".
    /// </summary>
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The timeline clock t runs on wall time, and every medium is placed from it. A medium is
    /// re-seeked only when it drifts more than 0.3 s or a sync is forced. The music bed plays only
    /// where no section covers t. A section's fade factor is the smaller of its fade-in and
    /// fade-out ramps.
    /// </summary>
    private const string Page = "<!doctype html><html><head><meta charset=\"utf-8\"><style>" + PageStyle +
        "#card{display:flex;align-items:center;justify-content:center;text-align:center;font-size:42px;padding:40px;box-sizing:border-box;color:white}</style></head><body><main>" +
        "<div class=\"bar\"><label><input type=\"checkbox\" id=\"mN\" checked> Narration</label><label><input type=\"checkbox\" id=\"mM\" checked> Music</label><label><input type=\"checkbox\" id=\"mS\" checked> Source audio</label><span id=\"item\"></span></div>" +
        "<div class=\"stage\"><video id=\"v\" preload=\"auto\"></video><img id=\"img\"><div id=\"card\"></div></div>" +
        "<div class=\"bar\"><button id=\"play\">Play</button><input type=\"range\" id=\"pos\" min=\"0\" step=\"0.01\"><span id=\"time\"></span></div></main><script>" +
        "let P=__DATA__,t=__START__,playing=false,last=performance.now(),cur=undefined,sent=0;const $=i=>document.getElementById(i);const v=$('v'),img=$('img'),card=$('card'),pos=$('pos');" +
        "const nar=new Audio(),bed=new Audio();bed.loop=true;let secs=[];" +
        "function load(d,keep){P=d;nar.src=d.narration||'';bed.src=d.music||'';secs.forEach(a=>a.pause());secs=d.sections.map(s=>{const a=new Audio(s.url);a.loop=s.loop;a.sec=s;return a;});pos.max=d.end;if(!keep)t=0;t=Math.min(t,d.end);cur=undefined;sync(true);}" +
        "function fmt(s){const m=Math.floor(s/60),x=(s%60).toFixed(1);return m+':'+(x<10?'0':'')+x;}" +
        "function at(x){return P.items.find(s=>x>=s.start&&x<s.start+s.dur)||null;}" +
        "function show(s){v.style.display=img.style.display=card.style.display='none';if(!s){v.pause();card.style.display='flex';card.style.background='black';card.textContent='';return;}" +
        "if(s.type==='video'&&s.url){if(v.dataset.src!==s.url){v.src=s.url;v.dataset.src=s.url;}v.style.display='block';}" +
        "else if(s.type==='image'&&s.url){v.pause();img.src=s.url;img.style.display='block';}" +
        "else{v.pause();card.style.display='flex';card.style.background=s.bg||'black';card.textContent=s.url===null&&s.type==='video'?'Source not downloaded: '+s.id:s.text;}}" +
        "function place(a,want,force){if(force||Math.abs(a.currentTime-want)>0.3){try{a.currentTime=want;}catch(e){}}if(playing&&a.paused)a.play().catch(()=>{});if(!playing&&!a.paused)a.pause();}" +
        "function sync(force){const s=at(t);if(s!==cur){cur=s;show(s);force=true;}" +
        "if(cur&&cur.type==='video'&&cur.url){v.playbackRate=cur.speed;v.muted=!($('mS').checked&&cur.srcAudio);v.volume=P.sourceVolume;place(v,cur.srcStart+(t-cur.start)*cur.speed,force);}" +
        "if(P.narration){nar.muted=!$('mN').checked;if(t<(nar.duration||1e9))place(nar,t,force);else nar.pause();}" +
        "const sec=P.sections.find(x=>t>=x.start&&t<x.start+x.dur),scale=cur?cur.musicScale:1,music=$('mM').checked;" +
        "secs.forEach(a=>{const x=a.sec;if(x!==sec){a.pause();return;}let p=x.assetStart+(t-x.start);if(x.loop&&a.duration)p=p%a.duration;" +
        "const f=Math.min(1,x.fadeIn>0?(t-x.start)/x.fadeIn:1,x.fadeOut>0?(x.start+x.dur-t)/x.fadeOut:1);a.volume=Math.max(0,Math.min(1,x.volume*scale*f));a.muted=!music;place(a,p,force);});" +
        "if(P.music&&!sec){let p=P.musicStart+t;if(bed.duration)p=p%bed.duration;bed.volume=Math.min(1,cur?cur.music:P.musicVolume);bed.muted=!music;place(bed,p,force);}else bed.pause();" +
        "pos.value=t;$('time').textContent=fmt(t)+' / '+fmt(P.end);$('item').textContent=cur?cur.id:'';}" +
        "function report(){window.chrome.webview.postMessage(t.toFixed(3)+'|'+(cur?cur.id:''));}" +
        "function seek(x,play){t=Math.max(0,Math.min(P.end,x));if(play)setPlaying(true);sync(true);report();}" +
        "function seekItem(id){const s=P.items.find(x=>x.id===id);if(s)seek(s.start,true);}" +
        "function setPlaying(p){playing=p;$('play').textContent=p?'Pause':'Play';if(!p){v.pause();nar.pause();bed.pause();secs.forEach(a=>a.pause());}}" +
        "$('play').onclick=()=>{if(t>=P.end)t=0;setPlaying(!playing);sync(true);};pos.oninput=()=>seek(parseFloat(pos.value),false);['mN','mM','mS'].forEach(i=>$(i).onchange=()=>sync(true));" +
        "function tick(now){if(playing){t+=(now-last)/1000;if(t>=P.end){t=P.end;setPlaying(false);}}last=now;sync(false);if(playing&&now-sent>250){sent=now;report();}requestAnimationFrame(tick);}" +
        "load(P,true);setPlaying(true);requestAnimationFrame(tick);</script></body></html>";
}
