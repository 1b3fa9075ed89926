using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>
/// One pre-rendered alternative while it is being judged, with the provenance of the tool that
/// proposed it. It is stored on the marker as a ReviewCandidateDocument.
/// </summary>
public sealed class ReviewCandidate
{
    public string CandidateId { get; set; } = "";
    public int Index { get; set; }
    public string SourceId { get; set; } = "";
    public double SourceSeconds { get; set; }
    public double Duration { get; set; }
    public double ProjectStart { get; set; }
    public double ProjectEnd { get; set; }
    public string ClipFile { get; set; } = "";
    public string ClipUrl { get; set; } = "";
    public double Score { get; set; }
    public string Reason { get; set; } = "";
    public string Warning { get; set; } = "";
    public string Reviewer { get; set; } = "";
    public string RerankModel { get; set; } = "";
    public string SearchScoreDetails { get; set; } = "";
    public string BoundaryContext { get; set; } = "";
    public string VoiceHitWord { get; set; } = "";
    public double SourceAnchorSeconds { get; set; }
    public double TriggerReadySeconds { get; set; }
    public string PredictionId { get; set; } = "";
    public string GeneratorProvider { get; set; } = "";
    public string GeneratorModel { get; set; } = "";
    public int GeneratorChunkLimit { get; set; }
    public bool FoundInFirstChunk { get; set; }
    public bool FoundInBestChunk { get; set; }
    public double RenderClipSeconds { get; set; }
    public string BeforeSourceEvidence { get; set; } = "";
    public string AfterSourceEvidence { get; set; } = "";
    public string ResolvedActionText { get; set; } = "";
    public string SelectionAction { get; set; } = "";
    public bool AllowsNonBoundaryLocalization { get; set; }
    public bool VisualStateApproved { get; set; }
}

/// <summary>
/// The rules that decide which rendered alternatives prove a visual contract: a continuous,
/// single-shot trigger, sound or motion proof, and the reviewer's reject terms. It also keeps, per
/// contract, how many candidate slots a search used and what the last evaluation concluded.
/// </summary>
public static class ReviewVisualMatchGate
{
    public const int MaxRenderedCandidates = 6;

    /// <summary>Seconds of playable proof each card carries.</summary>
    public const double RenderClipSeconds = 4.0;

    public static readonly IReadOnlySet<string> NonBoundaryActions = new HashSet<string>(StringComparer.Ordinal)
    {
        "semantic_discovery", "sound_match", "sound_hit", "impact_sound", "sfx_hit", "music_hit", "audio_cue"
    };

    private static readonly Regex TriggerRegex = new(@"\b(when|as soon as|right after|the moment|on the word|trigger|cut)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly ConditionalWeakTable<FcVisualContract, GateState> States = new();

    internal sealed class GateState
    {
        public int Slots;
        public int Weight;
        public string Notice = "";
    }

    internal static GateState StateOf(FcVisualContract contract) => States.GetOrCreateValue(contract);

    /// <summary>
    /// Strict proof is needed for evidence contracts and when the reviewer asks for the exact or
    /// only the named thing.
    /// </summary>
    public static bool ShouldRequire(ReviewMarkerDocument marker, FcVisualContract? contract) =>
        contract is not null && (VisualRolePolicy.IsEvidence(contract) || contract.HardEvidenceRequired)
        || Regex.IsMatch(marker.Note ?? "", @"\b(exact|exactly|only)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool HasExplicitBoundaryTrigger(string? boundaryContext, string? voiceHitWord) =>
        !string.IsNullOrWhiteSpace(voiceHitWord) || TriggerRegex.IsMatch(boundaryContext ?? "");

    public static void RecordSearchedSlot(FcVisualContract contract, int boundaryWeight)
    {
        var state = StateOf(contract);
        lock (state)
        {
            state.Slots++;
            state.Weight += Math.Max(0, boundaryWeight);
        }
    }

    /// <summary>
    /// A source is usable as evidence unless the tool that proposed it said its scope or identity
    /// could not be verified.
    /// </summary>
    public static bool EvidenceSourceIdentityUsable(string? sourceId, bool? sourceScopeVerified, bool? evidenceSourceUsable) =>
        !string.IsNullOrWhiteSpace(sourceId) && sourceScopeVerified != false && evidenceSourceUsable != false;

    public static bool CandidatePassesContinuousTriggerAndSingleShot(ReviewCandidate candidate, FcVisualContract contract) =>
        candidate.VisualStateApproved
        && (candidate.AllowsNonBoundaryLocalization || candidate.TriggerReadySeconds > 0 || candidate.SourceAnchorSeconds > 0)
        && !MentionsReject(candidate, contract);

    /// <summary>2 for a spoken trigger that is ready on screen, 1 for a trigger or an anchor alone, 0 otherwise.</summary>
    public static int TriggerProofPriority(ReviewCandidate candidate) =>
        (candidate.TriggerReadySeconds > 0 ? 1 : 0) + (!string.IsNullOrWhiteSpace(candidate.VoiceHitWord) || candidate.SourceAnchorSeconds > 0 ? 1 : 0);

    /// <summary>
    /// Seconds of source before the candidate's trigger, measured from the start of the source.
    /// </summary>
    public static double CandidateLeadSeconds(ReviewCandidate candidate) =>
        Math.Max(0, candidate.SourceAnchorSeconds > 0 ? candidate.SourceAnchorSeconds : candidate.TriggerReadySeconds);

    public static string NoCandidateMessage(FcVisualContract contract) =>
        $"No rendered candidate showed “{contract.RequiredAction ?? contract.NarrationText}” as one continuous shot with its trigger on screen.";

    /// <summary>
    /// Source-only cards (no project window) that carry before/after source context.
    /// </summary>
    public static bool CandidateUsesSourceQaContext(ReviewCandidate candidate) =>
        candidate.ProjectStart <= 0 && (candidate.BeforeSourceEvidence.Length > 0 || candidate.AfterSourceEvidence.Length > 0);

    /// <summary>
    /// Such a card stays a manual Apply/ignore alternative: it loses its source navigation and its
    /// licence to be localized away from the cut.
    /// </summary>
    public static void StripControlsForSourceQaPlayback(ReviewCandidate candidate)
    {
        candidate.BeforeSourceEvidence = "";
        candidate.AfterSourceEvidence = "";
        candidate.AllowsNonBoundaryLocalization = false;
    }

    public static bool CandidateHasSoundOrMotionProof(ReviewCandidate candidate, FcVisualContract contract) =>
        (SoundAwareVisualTargetingService.IsSoundAction(candidate.SelectionAction) || candidate.VisualStateApproved)
        && !MentionsReject(candidate, contract);

    private static bool MentionsReject(ReviewCandidate candidate, FcVisualContract contract)
    {
        var text = candidate.Reason + " " + candidate.ResolvedActionText;
        return contract.Reject.Any(x => !string.IsNullOrWhiteSpace(x) && text.Contains(x.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}

public static class FcVisualContractReviewExtensions
{
    extension(FcVisualContract contract)
    {
        /// <summary>A contract is active when it asks for something concrete to be seen.</summary>
        public bool Active => !VisualRolePolicy.IsBroll(contract)
            && (!string.IsNullOrWhiteSpace(contract.RequiredAction) || !string.IsNullOrWhiteSpace(contract.ObjectTarget) || contract.MustShow.Count > 0);

        public string LastCandidateQualityGateNotice
        {
            get { var state = ReviewVisualMatchGate.StateOf(contract); lock (state) return state.Notice; }
        }

        /// <summary>
        /// Records which of the proven candidates leads (trigger proof, then score) against the
        /// slots the search spent.
        /// </summary>
        public void EvaluateBestCandidate(IEnumerable<ReviewCandidate> candidates)
        {
            var proven = candidates.ToList();
            var best = proven.OrderByDescending(ReviewVisualMatchGate.TriggerProofPriority).ThenByDescending(x => x.Score).FirstOrDefault();
            var state = ReviewVisualMatchGate.StateOf(contract);
            lock (state)
                state.Notice = best is null
                    ? $"none of {state.Slots} searched slot(s) produced sound or motion proof"
                    : $"{best.CandidateId} leads {proven.Count} proven candidate(s) from {state.Slots} searched slot(s), boundary weight {state.Weight}";
        }
    }
}

/// <summary>
/// The facts a cut prediction is made from; its identity is the hash of all of them.
/// </summary>
public sealed class ReviewCutPredictionInput
{
    public string MarkerId { get; set; } = "";
    public string SourceId { get; set; } = "";
    public double StartSeconds { get; set; }
    public double CandidateStart { get; set; }
    public double CandidateEnd { get; set; }
    public double Duration { get; set; }
    public string PreviousClipSource { get; set; } = "";
    public double PreviousClipStart { get; set; }
    public double PreviousClipEnd { get; set; }
    public double BackwardActualStart { get; set; }
    public double BackwardTargetStart { get; set; }
    public double TriggerReadyAtSeconds { get; set; }
    public double ForwardActualEnd { get; set; }
    public double ForwardTargetEnd { get; set; }
    public bool Conformed { get; set; }
    public string BoundaryLabel { get; set; } = "";
    public string BoundaryProof { get; set; } = "";
    public string Action { get; set; } = "";
    public string DecisionId { get; set; } = "";
    public string EvidenceRunId { get; set; } = "";
    public string EvidenceManifestHash { get; set; } = "";
    public string AssetId { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string EvidenceType { get; set; } = "";
    public double EvidenceStartSeconds { get; set; }
    public double EvidenceEndSeconds { get; set; }
    public double AnchorSeconds { get; set; }
    public string ConfidenceBucket { get; set; } = "";
    public bool EvidenceSourceUsable { get; set; }
    public double FinalScore { get; set; }
    public bool HasEvidenceSpan { get; set; }
    public bool NeedsProof { get; set; }
}

public static class ReviewCutPredictionService
{
    /// <summary>
    /// A prediction id from an outside tool, reduced to id characters and at most 180 of them.
    /// </summary>
    public static string BoundedId(string? id)
    {
        var value = Regex.Replace((id ?? "").Trim(), @"[^A-Za-z0-9_.:\-]", "");
        return value.Length <= 180 ? value : value[..180];
    }

    /// <summary>
    /// Scores on a 0–1 scale or a 0–100 scale: 0.75 and up is high, 0.45 and up medium.
    /// </summary>
    public static string ConfidenceBucket(double finalScore)
    {
        var normalized = finalScore > 1 ? finalScore / 100 : finalScore;
        return normalized >= 0.75 ? "high" : normalized >= 0.45 ? "medium" : "low";
    }
}
