/*
 * Plain data types for scouting a source: a progress record passed while sources are processed, a
 * manifest describing one scouted source, and the fragments it lists, each tying a start time in
 * the source to a local file.
 */
using System;
using System.Collections.Generic;

namespace WelleTro;

/// <summary>
/// Position and tally counters plus optional detail; SourceFraction, Eta, Width and Height default
/// to 0 or null when not given.
/// </summary>
public sealed record SourceScoutProgress(string SourceId, string Status, int CurrentIndex, int TotalCount, int ReadyCount, int FailedCount,
    double SourceFraction = 0.0, TimeSpan? Eta = null, int Width = 0, int Height = 0);

public sealed class SourceScoutManifest
{
    public int FormatVersion { get; set; } = 1;
    public string SourceId { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>
    /// Defaults to the construction time, in UTC.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public double DurationSeconds { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Rows { get; set; }
    public int Columns { get; set; }
    public double Fps { get; set; }
    public string? ProxyFile { get; set; }
    /// <summary>
    /// Starts empty, so fragments can be added without a null check.
    /// </summary>
    public List<SourceScoutFragment> Fragments { get; set; } = new();
}

public sealed class SourceScoutFragment
{
    public double SourceStartSeconds { get; set; }
    public double DurationSeconds { get; set; }
    public string LocalFile { get; set; } = "";
}
