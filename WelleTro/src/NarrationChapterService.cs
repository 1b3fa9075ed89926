/*
 * Splits narration script text into chapters at level-one and level-two markdown headings, and
 * edits that text to add, rename, delete or move chapters. ParseSpans scans the text line by line,
 * records each heading line with its offsets, and then builds one span per heading, plus a
 * synthetic "Intro" or "Narration" span for text that has no heading of its own. The edit methods
 * first normalize line endings to \n, then reparse and splice the text using span offsets, so the
 * chapter indexes they take are positions in the ParseSpans list. They return new text and write
 * no files.
 */
using System.Text.RegularExpressions;

namespace WelleTro;

public sealed record NarrationChapter(int Order, string Title, string Text)
{
    /// <summary>
    /// Order is padded to two digits, and a blank title falls back to a numbered name: Order 3 with
    /// an empty title passes "Chapter_03" to SafeFileName and gets a "03_" prefix.
    /// </summary>
    public string SafeStem => $"{Order:00}_{FcHash.SafeFileName(string.IsNullOrWhiteSpace(Title) ? $"Chapter_{Order:00}" : Title)}";
}

/// <summary>
/// Offsets index the parsed text. A section runs from its heading to the start of the next heading
/// or the end of text; the heading length includes the heading's line break; the body is the
/// trimmed text. Spans without a heading use HeadingStart -1.
/// </summary>
public sealed record NarrationChapterSpan(
    int Order,
    string Title,
    string Text,
    int SectionStart,
    int SectionLength,
    int HeadingStart,
    int HeadingLength,
    int BodyStart,
    int BodyLength,
    bool HasHeading)
{
    public NarrationChapter Chapter => new(Order, Title, Text);
}

public static class NarrationChapterService
{
    /// <summary>
    /// One or two # followed by required whitespace, so "### x" and "#x" stay body text.
    /// </summary>
    private static readonly Regex Heading = new("^\\s*#{1,2}\\s+(?<title>.+?)\\s*$", RegexOptions.Compiled);

    // Text processing for the narration editor outline: detects H1/H2 markdown headings and adds/renames/
    // deletes/moves chapters. Returns new script text only (no file writes).
    public static IReadOnlyList<NarrationChapter> Parse(string script)
        => ParseSpans(script).Select(x => x.Chapter).ToList();

    public static IReadOnlyList<NarrationChapterSpan> ParseSpans(string script)
    {
        var value = script ?? "";
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<NarrationChapterSpan>();

        // Holds heading lines only; EndWithBreak is the offset just past the heading and its line
        // break, where the body begins.
        var lines = new List<(int Start, int Length, int EndWithBreak, string Title)>();
        var position = 0;
        while (position < value.Length)
        {
            var cursor = position;
            while (cursor < value.Length && value[cursor] != '\r' && value[cursor] != '\n')
                cursor++;

            var breakLength = 0;
            if (cursor < value.Length)
            {
                // CRLF counts as a two-character break and a lone CR or LF as one, so parsing
                // works on text that has not been normalized.
                breakLength = value[cursor] == '\r' && cursor + 1 < value.Length && value[cursor + 1] == '\n' ? 2 : 1;
            }

            var rawLine = value[position..cursor];
            var match = Heading.Match(rawLine);
            var lineLength = rawLine.Length + breakLength;
            if (match.Success)
            {
                var end = Math.Min(value.Length, position + lineLength);
                lines.Add((position, lineLength, end, match.Groups["title"].Value.Trim()));
            }

            position = cursor + breakLength;
        }

        var spans = new List<NarrationChapterSpan>();
        var order = 1;
        // With no headings, the whole text becomes one headingless "Narration" chapter. The
        // trimmed text starts with a non-space character, so IndexOf finds it right after the
        // leading whitespace.
        if (lines.Count == 0)
        {
            var whole = value.Trim();
            var offset = value.IndexOf(whole, StringComparison.Ordinal);
            if (offset < 0) offset = 0;
            spans.Add(new NarrationChapterSpan(order, "Narration", whole, SectionStart: 0, SectionLength: value.Length, HeadingStart: -1, HeadingLength: 0, BodyStart: offset, BodyLength: whole.Length, HasHeading: false));
            return spans;
        }

        var firstHeading = lines[0].Start;

        // Text before the first heading becomes an "Intro" chapter only if it is not blank; a
        // prefix of whitespace alone gets no span.
        if (firstHeading > 0)
        {
            var intro = value[..firstHeading];
            var trimmedIntro = intro.Trim();
            if (!string.IsNullOrWhiteSpace(trimmedIntro))
            {
                var offset = intro.IndexOf(trimmedIntro, StringComparison.Ordinal);
                var start = offset < 0 ? 0 : offset;
                spans.Add(new NarrationChapterSpan(order++, "Intro", trimmedIntro, 0, firstHeading, HeadingStart: -1, HeadingLength: 0, BodyStart: start, BodyLength: trimmedIntro.Length, HasHeading: false));
            }
        }

        for (var index = 0; index < lines.Count; index++)
        {
            var current = lines[index];
            // For "# A\nx\n# B\ny", A has EndWithBreak 4 and the next heading starts at 6, so its
            // raw body is "x\n", which is trimmed to "x" at offset 4.
            var next = index + 1 < lines.Count ? lines[index + 1].Start : value.Length;
            var bodyLength = Math.Max(0, next - current.EndWithBreak);
            var rawBody = bodyLength == 0 ? "" : value.Substring(current.EndWithBreak, bodyLength);
            var trimmedBody = rawBody.Trim();
            var trimmedOffset = rawBody.IndexOf(trimmedBody, StringComparison.Ordinal);
            if (trimmedOffset < 0) trimmedOffset = 0;
            var bodyStart = current.EndWithBreak + trimmedOffset;

            spans.Add(new NarrationChapterSpan(
                order++,
                current.Title,
                trimmedBody,
                current.Start,
                Math.Max(0, next - current.Start),
                current.Start,
                current.Length,
                bodyStart,
                trimmedBody.Length,
                HasHeading: true));
        }

        return spans;
    }

    public static string AddChapter(string script, string title, int insertionIndex)
        => AddChapters(script, new[] { title }, insertionIndex);

    public static string AddChapters(string script, IEnumerable<string> titles, int insertionIndex)
    {
        var value = Normalize(script);
        var cleanTitles = titles.Where(x => !string.IsNullOrWhiteSpace(x)).Select(CleanTitle).ToList();
        if (cleanTitles.Count == 0) return value;
        // Out-of-range positions are clamped rather than rejected.
        insertionIndex = Math.Clamp(insertionIndex, 0, value.Length);

        // Never insert mid-line: a heading must start its own line, or it becomes a
        // normal body text line inside the preceding chapter.
        if (insertionIndex > 0 && insertionIndex < value.Length)
        {
            // For "ab\ncd" at index 4, the search starts at 3, finds the \n at 2 and moves the
            // insertion to 3. If the character before the index is already \n, the index stays
            // where it is.
            var lineStart = value.LastIndexOf('\n', Math.Max(0, insertionIndex - 1));
            insertionIndex = lineStart < 0 ? 0 : lineStart + 1;
        }

        // Add a line break before or after the new headings where the neighbouring text lacks one.
        var prefix = insertionIndex > 0 && value[insertionIndex - 1] != '\n' ? "\n" : "";
        var suffix = insertionIndex < value.Length && value[insertionIndex] != '\n' ? "\n" : "";
        // Titles A and B give "# A\n\n# B\n\n", so each heading is followed by a blank line.
        var block = string.Join("\n\n", cleanTitles.Select(x => $"# {x}")) + "\n\n";
        return value.Insert(insertionIndex, prefix + block + suffix);
    }

    public static string RenameChapter(string script, int chapterIndex, string title)
    {
        var value = Normalize(script);
        var spans = ParseSpans(value);
        if (chapterIndex < 0 || chapterIndex >= spans.Count) throw new ArgumentOutOfRangeException(nameof(chapterIndex));
        title = CleanTitle(title);
        var span = spans[chapterIndex];
        // A headingless Intro or Narration span gets a new heading at its section start, which
        // turns it into a real chapter instead of renaming it.
        if (!span.HasHeading)
        {
            var position = span.SectionStart;
            return value.Insert(position, $"# {title}\n\n");
        }

        // The heading's own \n is kept only if it had one, so a heading on the last line stays
        // without a trailing break.
        var lineEnding = value[span.HeadingStart..(span.HeadingStart + span.HeadingLength)].EndsWith("\n", StringComparison.Ordinal) ? "\n" : "";
        return value.Remove(span.HeadingStart, span.HeadingLength).Insert(span.HeadingStart, $"# {title}{lineEnding}");
    }

    public static string DeleteChapter(string script, int chapterIndex)
    {
        var value = Normalize(script);
        var spans = ParseSpans(value);
        if (chapterIndex < 0 || chapterIndex >= spans.Count) throw new ArgumentOutOfRangeException(nameof(chapterIndex));
        var span = spans[chapterIndex];
        var start = Math.Clamp(span.SectionStart, 0, value.Length);
        var length = Math.Clamp(span.SectionLength, 0, value.Length - start);
        // Clears all leading newlines from the result, such as the blank lines left after deleting
        // the first chapter.
        return value.Remove(start, length).TrimStart('\n');
    }

    public static string MoveChapter(string script, int fromIndex, int toIndex)
    {
        var value = Normalize(script);
        var spans = ParseSpans(value);
        if (fromIndex < 0 || fromIndex >= spans.Count) throw new ArgumentOutOfRangeException(nameof(fromIndex));
        if (toIndex < 0 || toIndex >= spans.Count) throw new ArgumentOutOfRangeException(nameof(toIndex));
        if (fromIndex == toIndex) return value;

        // Headingless sections get a heading made from their title, so they stay separate chapters
        // after reordering. All sections are rejoined with one blank line between them and a final
        // \n, which normalizes the spacing around every section.
        var sections = spans.Select(span =>
        {
            if (span.HasHeading)
            {
                var start = Math.Clamp(span.SectionStart, 0, value.Length);
                var length = Math.Clamp(span.SectionLength, 0, value.Length - start);
                return value.Substring(start, length).Trim('\n');
            }

            var body = span.Text.Trim();
            return string.IsNullOrWhiteSpace(body) ? $"# {CleanTitle(span.Title)}" : $"# {CleanTitle(span.Title)}\n\n{body}";
        }).ToList();
        var section = sections[fromIndex];
        sections.RemoveAt(fromIndex);
        sections.Insert(toIndex, section);
        return string.Join("\n\n", sections) + "\n";
    }

    private static string CleanTitle(string title)
    {
        var clean = (title ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // Line breaks become spaces, and a blank title becomes "New Chapter". Only the leading run
        // of # is removed, so "# # x" becomes "# x".
        return string.IsNullOrWhiteSpace(clean) ? "New Chapter" : clean.TrimStart('#').Trim();
    }

    /// <summary>
    /// Converts CRLF and lone CR to \n so the edit methods only need to handle one break character.
    /// </summary>
    private static string Normalize(string script) => (script ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
}
