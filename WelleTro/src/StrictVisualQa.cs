/*
 * Records per-segment visual check outcomes and run totals, which are supplied by the caller
 * rather than computed here.
 */
using System.Collections.Generic;

namespace WelleTro;

public sealed record StrictVisualQaRow(
    string SegmentId,
    string Role,
    bool Passed,
    bool Available,
    string Reason,
    string RequestedVisual);

public sealed record StrictVisualQaResult(
    bool Enabled,
    string ReportFile,
    int Checked,
    int Passed,
    int Failed,
    int Unavailable,
    IReadOnlyList<StrictVisualQaRow> Rows)
{
    /// <summary>
    /// A disabled run always passes; Checked is ignored, so an enabled run with zero rows also
    /// passes.
    /// </summary>
    public bool AllPassed => !Enabled || (Failed == 0 && Unavailable == 0);
}
