/*
 * Suggests four narration delivery presets for a selected line, each a voice engine, model, style
 * label, numeric level and prompt. The line and its neighbours are normalised first, then
 * classified, and the first matching case wins: near the end, then a question, then a reveal or
 * emotional cue, then a default set. Every level passes through the local function I, which shifts
 * it by the round offset and clamps it.
 */
namespace WelleTro;

public static class NarrationDeliveryPlanner
{
    public static IReadOnlyList<NarrationDeliveryVariant> Recommend(string selection, string previousText, string nextText, bool nearEnd, int round = 0)
    {
        // Null inputs become empty strings, so an empty selection is never a question and only
        // counts as a reveal through previousText.
        selection = (selection ?? "").Trim();
        previousText = (previousText ?? "").Trim();
        nextText = (nextText ?? "").Trim();
        // Round is capped at 8, which keeps the offset within plus or minus 40.
        round = Math.Clamp(round, 0, 8);
        var ending = nearEnd;
        var question = selection.EndsWith('?');
        // The preceding text is included so a cue word just before the selection still marks it as
        // a reveal. The joining space keeps the end of one text and the start of the other from
        // running together into a false match.
        var reveal = ContainsAny(selection + " " + previousText, "finally", "revealed", "reveal", "escaped", "actually", "turns out", "but the", "here's the", "here is the");
        var emotional = ContainsAny(selection, "amazing", "incredible", "terrible", "scary", "love", "hate", "never", "finally", "deserve", "trapped");
        // Each round produces a genuinely different recommendation, alternating
        // which direction leads so repeated generate-and-compare rounds don't
        // drift monotonically further in one direction.
        var delta = round == 0 ? 0 : ((round + 1) / 2) * 10 * (round % 2 == 0 ? -1 : 1);
        // Keeps each level between 10 and 80, so I(25) in round 8 gives 10 rather than -15, and
        // I(60) in round 3 gives 80.
        int I(int value) => Math.Clamp(value + delta, 10, 80);
        // The ending check comes first, so a closing question still gets the falling, finished
        // presets.
        if (ending)
            return new[]
            {
                new NarrationDeliveryVariant("qwen","qwen3-tts-1.7b-custom-voice","Closing",I(55),"Final closing line. Calm and decisive. Let the energy fall through the last phrase; no upward inflection and no sense that another sentence follows.","","Qwen Expressive • Closing"),
                new NarrationDeliveryVariant("qwen","qwen3-tts-0.6b-base","Matter-of-fact",I(30),"Definitive final statement. Restrained, natural, and finished rather than dramatic.","","Qwen Clone • Restrained close"),
                new NarrationDeliveryVariant("chatterbox","original","Closing",I(45),"Final closing line. Slightly slower, confident, and conclusive. Land the final words with a falling cadence.","","Chatterbox Original • Closing"),
                new NarrationDeliveryVariant("chatterbox","original","Conversational",I(30),"Natural outro delivery with a slight smile, but clearly finish the thought and settle at the end.","","Chatterbox Original • Conversational close")
            };
        // Only a trailing question mark counts, after trimming, so a question in the middle of the
        // selection falls through to the later cases.
        if (question)
            return new[]
            {
                new NarrationDeliveryVariant("qwen","qwen3-tts-1.7b-custom-voice","Conversational",I(45),"Ask this naturally, like speaking directly to one viewer. Curious, not announcer-like.","","Qwen Expressive • Conversational"),
                new NarrationDeliveryVariant("qwen","qwen3-tts-0.6b-base","Conversational",I(25),"Light curious lift without sounding exaggerated.","","Qwen Clone • Natural question"),
                new NarrationDeliveryVariant("chatterbox","original","Conversational",I(40),"Direct-to-viewer question; relaxed and natural.","","Chatterbox Original • Conversational"),
                new NarrationDeliveryVariant("chatterbox","original","Playful",I(40),"Warm, lightly playful question with a natural upward question contour.","","Chatterbox Original • Playful")
            };
        if (reveal || emotional)
            return new[]
            {
                new NarrationDeliveryVariant("qwen","qwen3-tts-1.7b-custom-voice","Dramatic",I(60),"Give the reveal real weight and emotional engagement. Build tension into the key phrase, but keep it human rather than trailer-like.","","Qwen Expressive • Dramatic reveal"),
                new NarrationDeliveryVariant("qwen","qwen3-tts-0.6b-base","Matter-of-fact",I(25),"Underplay the line slightly so the meaning lands without sounding like a trailer.","","Qwen Clone • Understated"),
                new NarrationDeliveryVariant("chatterbox","original","Dramatic",I(45),"Give the reveal weight, but keep it human and controlled rather than theatrical.","","Chatterbox Original • Dramatic"),
                new NarrationDeliveryVariant("chatterbox","original","Excited",I(45),"Energetic reveal with controlled enthusiasm.","","Chatterbox Original • Excited")
            };
        // Used when no cue matched, including an empty selection.
        return new[]
        {
            new NarrationDeliveryVariant("qwen","qwen3-tts-1.7b-custom-voice","Conversational",I(40),"Natural spoken transition. Avoid announcer cadence.","","Qwen Expressive • Conversational"),
            new NarrationDeliveryVariant("qwen","qwen3-tts-0.6b-base","Matter-of-fact",I(25),"Clear, restrained and confident.","","Qwen Clone • Matter-of-fact"),
            new NarrationDeliveryVariant("chatterbox","original","Conversational",I(40),"Natural conversational narration with smooth phrasing.","","Chatterbox Original • Conversational"),
            new NarrationDeliveryVariant("chatterbox","original","Neutral",I(30),"Read naturally with minimal performance; prioritize a coherent sentence contour.","","Chatterbox Original • Neutral")
        };
    }

    /// <summary>
    /// Does a case-insensitive ordinal substring match and stops at the first term found.
    /// </summary>
    private static bool ContainsAny(string value, params string[] terms) => terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));
}
