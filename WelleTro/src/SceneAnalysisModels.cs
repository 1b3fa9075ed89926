/*
 * Plain data classes describe a scene analysis as a tree: an index holds windows, each window
 * holds sheets, and each sheet holds cells. A separate progress record reports how far one
 * window's work has got. None of these classes has logic except the computed Percent.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html;
using AngleSharp.Html.Dom;
using WelleTro;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;

#pragma warning disable CA1416
#pragma warning disable WFO5001

namespace WelleTro
{
    /// <summary>
    /// Its init-only properties can be set only when the object is created, so each progress report
    /// is a fixed snapshot.
    /// </summary>
    public sealed class SceneAnalysisProgressInfo
    {
        public string SourceId { get; init; } = "";
        public int PlanNumber { get; init; }
        public int PlanCount { get; init; }
        public string SourceLabel { get; init; } = "";
        public string WindowId { get; init; } = "";
        public string Stage { get; init; } = "";
        public int CompletedUnits { get; init; }
        public int TotalUnits { get; init; }
        /// <summary>
        /// Returns 0 when TotalUnits is zero or negative, so it never divides by zero. Math.Round
        /// uses banker's rounding: 1 of 8 is 12.5, which gives 12, and 1 of 3 gives 33. The clamp
        /// keeps the result between 0 and 100, so 5 of 4 (125) reports 100.
        /// </summary>
        public int Percent => TotalUnits > 0 ? Math.Clamp((int)Math.Round(CompletedUnits * 100d / TotalUnits), 0, 100) : 0;
    }

    public sealed class SceneAnalysisIndex
    {
        public string AppVersion { get; set; } = "";
        public string ProjectName { get; set; } = "";
        public string ProjectId { get; set; } = "";
        public string ProjectKind { get; set; } = "";
        public double SamplingIntervalSeconds { get; set; }
        public List<SceneAnalysisWindow> Windows { get; set; } = [];
    }

    public sealed class SceneAnalysisWindow
    {
        public string SourceId { get; set; } = "";
        public string SourceLabel { get; set; } = "";
        public string WindowId { get; set; } = "";
        public string? Purpose { get; set; }
        /// <summary>
        /// The time text and the matching seconds value are separate properties, so nothing here
        /// keeps them in agreement.
        /// </summary>
        public string SourceIn { get; set; } = "";
        public string SourceOut { get; set; } = "";
        public double SourceInSeconds { get; set; }
        public double SourceOutSeconds { get; set; }
        public double SamplingIntervalSeconds { get; set; }
        /// <summary>
        /// A window keeps "sequential" unless its mode is set to something else.
        /// </summary>
        public string SamplingMode { get; set; } = "sequential";
        public int PlannedSamples { get; set; }
        public List<SceneAnalysisSheet> Sheets { get; set; } = [];
    }

    public sealed class SceneAnalysisSheet
    {
        public int SheetNumber { get; set; }
        public string File { get; set; } = "";
        public List<SceneAnalysisCell> Cells { get; set; } = [];
    }

    public sealed class SceneAnalysisCell
    {
        public int Cell { get; set; }
        public string SourceTime { get; set; } = "";
        public double SourceTimeSeconds { get; set; }
    }
}
