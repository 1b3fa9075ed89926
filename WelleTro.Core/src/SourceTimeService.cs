using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WelleTro;

/// <summary>
/// Resolves an editable local source timeline back to its oldest original source.
/// </summary>
/// <remarks>
/// A source is considered original when it has neither an original nor a derived-source pointer.
/// Derived projections must point to one concrete older source through OriginalSourceId.
/// </remarks>
public static class SourceTimeService
{
    /// <summary>
    /// A resolved point; OriginalOffset is what was added to LocalTime to reach OriginalTime,
    /// before clamping at zero.
    /// </summary>
    public readonly record struct SourcePoint(
        string LocalSourceId,
        double LocalTime,
        string OriginalSourceId,
        double OriginalTime,
        double OriginalOffset);

    /// <summary>
    /// LocalDuration and OriginalDuration clamp at zero, so an inverted range reads as empty rather
    /// than negative.
    /// </summary>
    public readonly record struct SourceRange(
        string LocalSourceId,
        double LocalStart,
        double LocalEnd,
        string OriginalSourceId,
        double OriginalStart,
        double OriginalEnd,
        double OriginalOffset)
    {
        public double LocalDuration => Math.Max(0, LocalEnd - LocalStart);
        public double OriginalDuration => Math.Max(0, OriginalEnd - OriginalStart);
    }

    /// <summary>
    /// Stored provenance wins over walking the derived chain. Example: OriginalRangeStart 120 with
    /// LocalTimeOrigin 20 gives offset 100, so local 5 maps to original 105.
    /// </summary>
    public static SourcePoint ResolveOriginalPoint(FcProject project, string sourceId, double localTime)
    {
        if (project is null) throw new ArgumentNullException(nameof(project));
        if (string.IsNullOrWhiteSpace(sourceId)) throw new ArgumentException("sourceId is required.", nameof(sourceId));
        // Negative local times are clamped to zero before any mapping.
        localTime = Math.Max(0, localTime);

        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));

        // Stored provenance guarantees an exact chronological coordinate even when an old or
        // concatenated projection no longer carries its local timeline origin.
        if (source is not null
            && !string.IsNullOrWhiteSpace(source.OriginalSourceId)
            && source.OriginalRangeStart.HasValue)
        {
            var localBase = Math.Max(0, source.LocalTimeOrigin);
            var originalOffset = source.OriginalRangeStart!.Value - localBase;
            return new SourcePoint(sourceId, localTime, source.OriginalSourceId!, Math.Max(0, localTime + originalOffset), originalOffset);
        }

        var currentId = sourceId;
        var currentTime = localTime;
        var cumulativeDerivedOffset = 0.0;
        // Ids are compared case-insensitively everywhere, so the cycle check uses the same
        // comparer.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (true)
        {
            if (!visited.Add(currentId))
            {
                throw new InvalidDataException($"Derived-source provenance contains a cycle at '{currentId}'.");
            }

            var current = project.Sources.FirstOrDefault(x => string.Equals(x.Id, currentId, StringComparison.OrdinalIgnoreCase));
            // An unknown id ends the walk and is returned as the original, so a dangling parent
            // pointer does not throw.
            if (current is null || string.IsNullOrWhiteSpace(current.DerivedFromSourceId))
            {
                break;
            }

            // DerivedRangeStart is the canonical map from this parent's local origin to its parent coordinate.
            var derivedStart = Math.Max(0, current.DerivedRangeStart ?? 0);
            // Offsets add up along the chain. Example: derived starts 10 then 30 move local 2 to
            // 42 on the root.
            currentTime += derivedStart;
            cumulativeDerivedOffset += derivedStart;
            currentId = current.DerivedFromSourceId!;
        }

        return new SourcePoint(sourceId, localTime, currentId, Math.Max(0, currentTime), cumulativeDerivedOffset);
    }

    public static SourceRange ResolveOriginalRange(
        FcProject project,
        string sourceId,
        double localStart,
        double localEnd)
    {
        localStart = Math.Max(0, localStart);
        localEnd = Math.Max(localStart, localEnd);
        // Each end is resolved on its own, so a range may end on a different original than it
        // starts on.
        var a = ResolveOriginalPoint(project, sourceId, localStart);
        var b = ResolveOriginalPoint(project, sourceId, localEnd);

        // If both ends share an original, preserve source speed across any intermediate derived boundary.
        var originalEnd = string.Equals(a.OriginalSourceId, b.OriginalSourceId, StringComparison.OrdinalIgnoreCase)
            ? b.OriginalTime
            : a.OriginalTime + (localEnd - localStart);

        return new SourceRange(sourceId, localStart, localEnd, a.OriginalSourceId, a.OriginalTime, Math.Max(a.OriginalTime, originalEnd), a.OriginalOffset);
    }

    public static SourceRange ResolveTimelineRange(FcProject project, FcTimelineItem item)
    {
        if (item is null) throw new ArgumentNullException(nameof(item));
        if (string.IsNullOrWhiteSpace(item.SourceId))
        {
            // With no source there is nothing to resolve, so local and original coincide and the
            // offset is zero.
            return new SourceRange("", item.SourceStart, item.SourceStart + Math.Max(0, item.Duration * item.Speed), "", item.SourceStart, item.SourceStart + Math.Max(0, item.Duration * item.Speed), 0);
        }

        // Speed is floored at 0.0001 so a zero or negative speed still yields a non-negative
        // source span.
        return ResolveOriginalRange(project, item.SourceId, item.SourceStart, item.SourceStart + Math.Max(0, item.Duration * Math.Max(0.0001, item.Speed)));
    }

    public static SourceRange ResolvePanelRange(FcProject project, FcPanelSource panel)
    {
        if (panel is null) throw new ArgumentNullException(nameof(panel));
        // A missing or tiny duration becomes 0.01 seconds, so a panel never resolves to an empty
        // range.
        var duration = Math.Max(0.01, panel.SourceDuration ?? 0.01);
        return ResolveOriginalRange(project, panel.SourceId, panel.SourceStart, panel.SourceStart + duration);
    }

    /// <summary>
    /// Converts a point on an original/root source into a point on a kept-only derived source.
    /// Returns false when the original point falls into a removed gap or another descendant branch.
    /// A small tolerance preserves clip edges that land exactly on a segment boundary.
    /// </summary>
    public static bool TryOriginalToLocal(
        FcProject project,
        string localSourceId,
        string originalSourceId,
        double originalTime,
        out double localTime)
    {
        localTime = 0;
        if (project is null || string.IsNullOrWhiteSpace(localSourceId) || string.IsNullOrWhiteSpace(originalSourceId))
        {
            return false;
        }

        SourcePoint localOrigin;
        try
        {
            // Resolving local zero yields the offset shared by every point of this source; a cycle
            // or bad id makes the mapping fail instead of throwing.
            localOrigin = ResolveOriginalPoint(project, localSourceId, 0);
        }
        catch
        {
            return false;
        }

        if (!string.Equals(localOrigin.OriginalSourceId, originalSourceId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var candidate = originalTime - localOrigin.OriginalOffset;
        // A millisecond of slack lets a point just before the local origin still map, clamped to
        // zero below.
        if (candidate < -0.001)
        {
            return false;
        }

        // Include a polish/audio projection's own derived range when validating the maximum local time.
        var localSource = project.Sources.FirstOrDefault(x => string.Equals(x.Id, localSourceId, StringComparison.OrdinalIgnoreCase));
        if (localSource?.DerivedRangeStart is { } derivedStart && localSource.DerivedRangeEnd is { } derivedEnd)
        {
            var maxLocal = Math.Max(0, derivedEnd - derivedStart);
            // The 0.05 second slack keeps clip edges that end just past the derived range. Without
            // a full derived range no upper bound is checked.
            if (candidate > maxLocal + 0.05)
            {
                return false;
            }
        }

        localTime = Math.Max(0, candidate);
        return true;
    }

    public static double OriginalToLocalOrThrow(FcProject project, string localSourceId, string originalSourceId, double originalTime)
    {
        if (!TryOriginalToLocal(project, localSourceId, originalSourceId, originalTime, out var value))
        {
            throw new InvalidOperationException(
                $"Original {Format(originalTime)} on '{originalSourceId}' does not map into local source '{localSourceId}'.");
        }

        return value;
    }

    public static string Format(double seconds)
    {
        // Negative input is shown as zero; hours appear only at one hour or more, e.g. 3725.5
        // becomes 1:02:05.500.
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1
            ? span.ToString(@"h\:mm\:ss\.fff", CultureInfo.InvariantCulture)
            : span.ToString(@"m\:ss\.fff", CultureInfo.InvariantCulture);
    }

    public static string FormatDual(SourcePoint point)
        => $"Local: {Format(point.LocalTime)} | Original: {Format(point.OriginalTime)} ({point.OriginalSourceId})";

    public static string FormatDual(SourceRange range)
        => $"Local: {Format(range.LocalStart)}–{Format(range.LocalEnd)} | Original: {Format(range.OriginalStart)}–{Format(range.OriginalEnd)} ({range.OriginalSourceId})";
}
