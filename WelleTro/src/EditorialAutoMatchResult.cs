/*
 * Holds the outcome counts of an editorial auto-match run over visual contracts, plus its report
 * path and whether the project was modified.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelleTro;

public sealed record EditorialAutoMatchResult(
    string ReportFile,
    int TotalContracts,
    int AutomaticallyAccepted,
    int VerifiedFromActionLibrary,
    int NeedsReview,
    int Unresolved,
    bool ProjectChanged);
