/*
 * Finds the strongest visual change in a fine-scan frame sequence and writes an HTML page showing
 * it. Analyze reads the scan's frame images, shrinks each to a grey thumbnail and scores each
 * frame against the one before it. It then picks the highest-scoring frame as the action and
 * frames it with before and after indices two steps either side. CreateActionReport takes that
 * result and the timeline item's visual contract and writes a page with the three hero frames and
 * a full filmstrip. Both methods list the frame files the same way, so indices from Analyze point
 * at the same images in the report.
 */
namespace WelleTro;

public sealed class EditorialTemporalEventService
{
    public EditorialTemporalTransition Analyze(EditorialFineScanResult scan)
    {
        // Frames are matched to SampleTimes by position after sorting file names, so both methods
        // must use this same ordering.
        var frames = Directory.EnumerateFiles(Path.Combine(scan.Directory, "frames"), "frame_*.jpg").OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        if (frames.Length < 2 || scan.SampleTimes.Count < 2) throw new InvalidOperationException("Temporal event analysis requires at least two Fine Scan frames.");
        // Extra frames or extra sample times past the shorter list are ignored.
        int count = Math.Min(frames.Length, scan.SampleTimes.Count);
        var luma = new List<byte[]>(count);
        for (int i=0;i<count;i++) luma.Add(ReadLuma(frames[i]));
        var diff = new double[count];
        // diff[0] stays 0 because the first frame has nothing before it; the later steps skip it.
        for (int i=1;i<count;i++) diff[i]=Difference(luma[i-1],luma[i]);
        var tail = diff.Skip(1).OrderBy(x=>x).ToArray();
        // Median of diff[1..], taking the upper middle value when the count is even: four values
        // give index 2.
        double baseline = tail.Length==0?0:tail[tail.Length/2];
        // Only a strictly larger score moves the peak, so on a tie the earliest frame wins.
        int peak=1; for (int i=2;i<count;i++) if(diff[i]>diff[peak]) peak=i;
        double max=diff[peak];
        // With a baseline of 0.01 the threshold is max(0.025, 0.018) = 0.025.
        double threshold=Math.Max(0.025,baseline*1.8);
        bool sustained=false; int run=0;
        // Sustained means at least three scores in a row reach the threshold; any score below it
        // resets the run.
        for (int i=1;i<count;i++){ run=diff[i]>=threshold?run+1:0; if(run>=3){sustained=true;break;}}
        double local=Math.Max(0,max-baseline);
        // For max 0.05 and baseline 0.02, local is 0.03 and confidence is 0.1 + 0.12 = 0.22. For
        // max 0.2 it clamps to 1.
        double confidence=Math.Clamp(max*2.0+local*4.0,0,1);
        int action=peak;
        // Both ends are clamped to the frame range: with a peak of 1 and 10 frames, before is 0
        // and after is 3.
        int a=Math.Max(0,action-2), b=Math.Min(count-1,action+2);
        string message=sustained?"Sustained visual motion/state change around the strongest transition.":"Strongest local visual transition selected from the targeted scan.";
        return new EditorialTemporalTransition(a,action,b,scan.SampleTimes[a],scan.SampleTimes[action],scan.SampleTimes[b],max,baseline,confidence,sustained,message);
    }

    public string CreateActionReport(EditorialFineScanResult scan, EditorialTemporalTransition transition, FcTimelineItem item)
    {
        var frames=Directory.EnumerateFiles(Path.Combine(scan.Directory,"frames"),"frame_*.jpg").OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToArray();
        // Clamps out-of-range indices onto the first or last frame. The caption is left empty when
        // a frame has no matching sample time.
        string Img(int index,string css){index=Math.Clamp(index,0,frames.Length-1);var f="frames/"+Path.GetFileName(frames[index]);var t=index<scan.SampleTimes.Count?Format(scan.SampleTimes[index]):"";return $"<figure class='{css}'><img src='{System.Net.WebUtility.HtmlEncode(f)}'><figcaption>{System.Net.WebUtility.HtmlEncode(t)}</figcaption></figure>";}
        // Image paths are relative to scan.Directory, so the page only works where it is written.
        // An existing report is overwritten.
        string path=Path.Combine(scan.Directory,"candidate_action_report.html");
        var contract=item.VisualContract; string title=string.IsNullOrWhiteSpace(contract?.RequiredAction)?item.Id:item.Id+" — "+contract.RequiredAction;
        var strip=new System.Text.StringBuilder();
        // Only the frame at ActionIndex gets the highlighted "film action" class.
        for(int i=0;i<frames.Length;i++){var file="frames/"+Path.GetFileName(frames[i]);string t=i<scan.SampleTimes.Count?Format(scan.SampleTimes[i]):"";string cls=i==transition.ActionIndex?"film action":"film";strip.Append($"<figure class='{cls}'><img src='{System.Net.WebUtility.HtmlEncode(file)}'><figcaption>{System.Net.WebUtility.HtmlEncode(t)}</figcaption></figure>");}
        string must=string.Join("; ",contract?.MustShow??new()), reject=string.Join("; ",contract?.Reject??new());
        var html=new System.Text.StringBuilder();
        html.AppendLine("<!doctype html>");
        html.AppendLine($"<html><head><meta charset='utf-8'><title>{System.Net.WebUtility.HtmlEncode(title)}</title>");
        html.AppendLine("<style>");
        html.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;background:#151515;color:#eee;margin:24px} h1{margin-bottom:4px} .muted{color:#aaa}");
        html.AppendLine(".contract{background:#222;padding:14px;border-radius:8px;margin:18px 0;line-height:1.45} .hero{display:grid;grid-template-columns:repeat(3,1fr);gap:14px}");
        html.AppendLine("figure{margin:0} img{width:100%;height:auto;border-radius:6px} figcaption{text-align:center;margin-top:5px;color:#bbb}");
        html.AppendLine(".hero figure{background:#222;padding:8px;border-radius:8px} .hero .action{outline:4px solid #f4c542} .labels{display:grid;grid-template-columns:repeat(3,1fr);gap:14px;margin:5px 0 8px;font-weight:700;text-align:center}");
        html.AppendLine(".filmstrip{display:grid;grid-template-columns:repeat(auto-fill,minmax(150px,1fr));gap:7px;margin-top:18px} .film{background:#202020;padding:4px;border-radius:5px} .film.action{outline:3px solid #f4c542}");
        html.AppendLine("</style></head><body>");
        html.AppendLine($"<h1>{System.Net.WebUtility.HtmlEncode(title)}</h1><div class='muted'>Automatic temporal localisation • semantic verification is separate</div>");
        html.AppendLine($"<div class='contract'><b>Narration:</b> {System.Net.WebUtility.HtmlEncode(contract?.NarrationText??"")}<br><b>MUST SHOW:</b> {System.Net.WebUtility.HtmlEncode(must)}<br><b>REJECT:</b> {System.Net.WebUtility.HtmlEncode(reject)}<br><b>Temporal confidence:</b> {transition.Confidence:P0} • peak diff {transition.PeakDifference:0.000} • baseline {transition.BaselineDifference:0.000}<br>{System.Net.WebUtility.HtmlEncode(transition.Summary)}</div>");
        html.AppendLine("<div class='labels'><div>BEFORE</div><div>ACTION / CHANGE</div><div>AFTER</div></div>");
        html.AppendLine($"<div class='hero'>{Img(transition.BeforeIndex,"before")}{Img(transition.ActionIndex,"action")}{Img(transition.AfterIndex,"after")}</div>");
        html.AppendLine($"<h2>0.1-second filmstrip</h2><div class='filmstrip'>{strip}</div>");
        html.AppendLine("</body></html>");
        File.WriteAllText(path,html.ToString()); return path;
    }

    /// <summary>
    /// Draws the image onto a 96×54 bitmap and returns 5184 grey bytes, row by row. The colour
    /// weights add up to 256, so shifting right by 8 keeps each value within 0..255.
    /// </summary>
    private static byte[] ReadLuma(string path)
    {
        using var img = System.Drawing.Image.FromFile(path); using var bmp=new System.Drawing.Bitmap(96,54,System.Drawing.Imaging.PixelFormat.Format24bppRgb);using(var g=System.Drawing.Graphics.FromImage(bmp)){g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.Low;g.DrawImage(img,new System.Drawing.Rectangle(0,0,96,54));}
        var b=new byte[96*54];int k=0;for(int y=0;y<54;y++)for(int x=0;x<96;x++){var p=bmp.GetPixel(x,y);b[k++]=(byte)((p.R*54+p.G*183+p.B*19)>>8);}
        return b;
    }
    /// <summary>
    /// Returns the mean absolute byte difference divided by 255, so 0 means identical and 1 means
    /// fully inverted. If every pixel differs by 51, the result is 0.2.
    /// </summary>
    private static double Difference(byte[] a,byte[] b){int n=Math.Min(a.Length,b.Length);if(n==0)return 0;long acc=0;for(int i=0;i<n;i++)acc+=Math.Abs(a[i]-b[i]);return acc/(255.0*n);}
    /// <summary>
    /// Negative times are shown as zero, and 75.5 seconds becomes 0:01:15.500.
    /// </summary>
    private static string Format(double seconds)=>TimeSpan.FromSeconds(Math.Max(0,seconds)).ToString(@"h\:mm\:ss\.fff", System.Globalization.CultureInfo.InvariantCulture);
}
