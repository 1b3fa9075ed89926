/*
 * Holds one transition: the indices and times of the frames before, at and after the action, peak
 * and baseline differences, confidence, a sustained-motion flag and a summary.
 */
using System.Drawing.Imaging;
using System.Text.Json;

namespace WelleTro;

public sealed record EditorialTemporalTransition(
    int BeforeIndex,
    int ActionIndex,
    int AfterIndex,
    double BeforeTime,
    double ActionTime,
    double AfterTime,
    double PeakDifference,
    double BaselineDifference,
    double Confidence,
    bool SustainedMotion,
    string Summary);
