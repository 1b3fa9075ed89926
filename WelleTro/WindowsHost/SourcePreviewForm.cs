/*
 * Shows one media file in a window by hosting a WebView2 page with an HTML video element. The
 * constructor normalizes the start offset, clip length and speed and builds the title. Showing the
 * form runs InitializeAsync, which maps the file's folder to a virtual host, embeds those values
 * as script literals and navigates to the generated page. PositionNear can be called before
 * showing to cascade several previews beside their owner, and closing the form disposes the web
 * view.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WelleTro;

/// Small owned preview window for a source or restored segment. It seeks immediately to the requested offset and
/// optionally pauses at the end of a bounded timeline clip.
public sealed class SourcePreviewForm : ProfessionalForm
{
    private readonly string _filePath;
    private readonly double _startSeconds;
    private readonly double? _timelineDuration;
    private readonly double _speed;
    private readonly WebView2 _view = new() { Dock = DockStyle.Fill };

    public SourcePreviewForm(string filePath, double startSeconds, string? segmentId = null, double? timelineDuration = null, double speed = 1)
    {
        _filePath = Path.GetFullPath(filePath);
        // Negative offsets become 0.
        _startSeconds = Math.Max(0, startSeconds);
        // A null, zero or negative duration becomes null, which turns off both the clip suffix in
        // titles and the pause-at-end script.
        _timelineDuration = timelineDuration is > 0 ? timelineDuration : null;
        // Zero or negative speeds fall back to 1 before clamping to 0.1–8, so 12 becomes 8 and
        // 0.05 becomes 0.1.
        _speed = Math.Clamp(speed <= 0 ? 1 : speed, 0.1, 8);
        var clipText = _timelineDuration.HasValue ? $" — {_timelineDuration:0.###}s @ {_speed:0.###}x" : "";
        Text = string.IsNullOrWhiteSpace(segmentId)
            ? "Watch Source — " + Path.GetFileName(filePath) + clipText
            : $"Watch Source — {segmentId} @ {FormatTime(_startSeconds)}{clipText}";
        AppInfo.ApplyAppIcon(this);
        Width = 1120;
        Height = 720;
        MinimumSize = new Size(720, 480);
        StartPosition = FormStartPosition.Manual;
        Controls.Add(_view);
        // Setup waits until the form is first shown; its errors are caught inside InitializeAsync
        // rather than escaping this async handler.
        Shown += async (_, _) => await InitializeAsync();
        FormClosed += (_, _) => _view.Dispose();
    }

    public void PositionNear(Form owner, int index)
    {
        var screen = Screen.FromControl(owner).WorkingArea;
        // Cascades by 34 pixels per index, repeating every 8 windows: index 10 gives 10 % 8 = 2,
        // an offset of 68, and a negative index gives 0.
        int offset = 34 * Math.Max(0, index % 8);
        int x = owner.Right + 8 + offset;
        int y = owner.Top + offset;
        // When the window would spill past the right edge, it is pulled back left by the same
        // offset so cascaded previews still stay apart, but never past the left edge.
        if (x + Width > screen.Right) x = Math.Max(screen.Left, screen.Right - Width - offset);
        if (y + Height > screen.Bottom) y = Math.Max(screen.Top, screen.Bottom - Height);
        Location = new Point(Math.Max(screen.Left, x), Math.Max(screen.Top, y));
    }

    private async Task InitializeAsync()
    {
        try
        {
            // The core must be ready before CoreWebView2 is used below.
            await _view.EnsureCoreWebView2Async();
            var folder = Path.GetDirectoryName(_filePath)!;
            // Lets the page load the file through an https URL on this host name instead of a file
            // path; anything in the same folder is reachable through it.
            _view.CoreWebView2.SetVirtualHostNameToFolderMapping("fcvs-source.local", folder, CoreWebView2HostResourceAccessKind.Allow);
            var fileName = Uri.EscapeDataString(Path.GetFileName(_filePath));
            // JSON serialization yields valid script literals: doubles print as numbers, and a
            // missing clip length prints as null, which the clipDur!=null test relies on.
            var startLiteral = JsonSerializer.Serialize(_startSeconds);
            var clipLiteral = JsonSerializer.Serialize(_timelineDuration);
            var speedLiteral = JsonSerializer.Serialize(_speed);
            var clipText = _timelineDuration.HasValue ? $" — {_timelineDuration:0.###}s timeline clip at {_speed:0.###}x" : "";
            // The file name goes straight into the HTML, so the label is encoded.
            var safeLabel = WebUtility.HtmlEncode(Path.GetFileName(_filePath) + " — starting at " + FormatTime(_startSeconds) + clipText);
            // The script seeks once metadata loads, clamping to 0.05 s before the end, then starts
            // playback after 80 ms and ignores a rejected play. A clip's end is in source seconds,
            // clip length times speed, so start 10 with a 4 s clip at 2x pauses at 18. That end is
            // checked on each timeupdate with 15 ms of slack.
            var html = "<!doctype html><html><head><meta charset=\"utf-8\"><style>" +
                "html,body{margin:0;width:100%;height:100%;background:#111;color:#ddd;font:14px Segoe UI,Arial,sans-serif;overflow:hidden}" +
                "main{height:100%;display:grid;grid-template-rows:auto 1fr}.label{padding:8px 12px;background:#1c1c1c;border-bottom:1px solid #333}" +
                "video{width:100%;height:100%;object-fit:contain;background:black}</style></head><body><main><div class=\"label\">" + safeLabel + "</div>" +
                "<video id=\"v\" controls autoplay preload=\"auto\" src=\"https://fcvs-source.local/" + fileName + "\"></video></main>" +
                "<script>const v=document.getElementById('v');const wanted=" + startLiteral + ";const clipDur=" + clipLiteral + ";const speed=" + speedLiteral + ";v.playbackRate=speed;" +
                "v.addEventListener('loadedmetadata',()=>{try{v.currentTime=Math.min(wanted,Math.max(0,v.duration-0.05));}catch(e){}setTimeout(()=>v.play().catch(()=>{}),80);},{once:true});" +
                "if(clipDur!=null){const end=wanted+clipDur*speed;v.addEventListener('timeupdate',()=>{if(v.currentTime>=end-0.015){v.pause();try{v.currentTime=end;}catch(e){}}});}" +
                "</script></body></html>";
            _view.NavigateToString(html);
        }
        catch (Exception ex)
        {
            // Any setup failure reports the message and closes the preview instead of leaving a
            // blank window.
            MessageBox.Show(this, "Could not open the source preview.\r\n\r\n" + ex.Message, "Source preview", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    private static string FormatTime(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Hours appear only from one hour up: 65.25 gives 1:05.250 and 3725.5 gives 1:02:05.500.
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss\.fff") : span.ToString(@"m\:ss\.fff");
    }
}
