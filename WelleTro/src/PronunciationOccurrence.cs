/*
 * Immutable value record holding a chapter sentence, target and sentence character offsets, and an
 * optional audio clip range with status text.
 */
using System;

namespace WelleTro;

/// <summary>
/// Equality compares all twelve positional values, and either audio bound can be null on its own.
/// </summary>
public sealed record PronunciationOccurrence(
    int ChapterOrder,
    string ChapterTitle,
    int OccurrenceNumber,
    string SentenceText,
    int TargetStart,
    int TargetLength,
    int SentenceStart,
    int SentenceLength,
    string AudioPath,
    TimeSpan? AudioStart,
    TimeSpan? AudioEnd,
    string AudioStatus);
