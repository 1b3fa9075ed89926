/*
 * Immutable record for one narration cue: its number, start and end seconds, text, linked segment
 * and source ids, and visual contracts.
 */
using System.Collections.Generic;

namespace WelleTro;

public sealed record McpAlignmentCue(
    int CueNumber,
    double StartSeconds,
    double EndSeconds,
    string Narration,
    IReadOnlyList<string> SegmentIds,
    IReadOnlyList<string> SourceIds,
    IReadOnlyList<string> CanonicalSourceIds,
    IReadOnlyList<FcVisualContract> Contracts);
