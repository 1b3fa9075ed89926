/*
 * Defines the editorial issue record with its one-line log format, a report that gathers issues
 * and verification counters, and a narration cue with start, end and text.
 */
using System.Globalization;

namespace WelleTro;

public sealed record EditorialIssue(string Severity,string Area,string Message,string? SegmentId=null,double? TimelineSeconds=null)
{
    // Time labels use m:ss, or h:mm:ss from one hour on.
    public string ToLogLine()=>$"{Severity}: EDITORIAL/{Area}{(TimelineSeconds is { } t?" @ "+FormatTime(t):"")}{(string.IsNullOrWhiteSpace(SegmentId)?"":" ["+SegmentId+"]")}: {Message}";
    private static string FormatTime(double seconds){var t=TimeSpan.FromSeconds(Math.Max(0,seconds));return t.TotalHours>=1?t.ToString(@"h\:mm\:ss",CultureInfo.InvariantCulture):t.ToString(@"m\:ss",CultureInfo.InvariantCulture);}
}

public sealed class EditorialReport
{
    /// <summary>
    /// Counted again from Issues on each read and matched without regard to case. Other severity
    /// values fall into neither count.
    /// </summary>
    public int ErrorCount=>Issues.Count(x=>x.Severity.Equals("ERROR",StringComparison.OrdinalIgnoreCase));
    public int WarningCount=>Issues.Count(x=>x.Severity.Equals("WARNING",StringComparison.OrdinalIgnoreCase));
    public int VerifiedEvidenceCount{get;init;}
    public int VerifiedActionCount{get;init;}
    public int AudioAlignedCount{get;init;}
    public int RenderedVerifiedCount{get;init;}
    public int ContractCount{get;init;}
    public int LiteralActionContractCount{get;init;}
    public int RepeatedSceneWindowCount{get;init;}
    public int HeavyReuseClusterCount{get;init;}
    public int UncertainSyncCount{get;init;}
    public int UnverifiedAutoMatchCount{get;init;}
    public List<EditorialIssue> Issues{get;init;}=new();
}

public sealed record EditorialNarrationCue(double Start,double End,string Text);
