/*
 * Pins down project file-name rules, legacy workspace migration and narration text processing
 * through literal inputs and exact expected outputs. The first tests run ProjectFileTypes and
 * ProjectWorkspaceStorage against real files in a TempFolder. The rest call
 * NarrationTextProcessor's static methods on strings, so each expected value records the marker
 * syntax and punctuation those methods produce.
 */
namespace WelleTro.Core.Tests;

public class FileAndNarrationRulesTests
{
    /// <summary>
    /// The project extension is appended unless the name already has a recognised one, whose casing
    /// is then lowered. Spaces are trimmed, including those before the extension. A blank stem
    /// becomes "file", and a trailing dot is kept, so "Intro." ends with two dots.
    /// </summary>
    [Theory]
    [InlineData("Intro", "Intro.ftproject")]
    [InlineData("Old.FCPROJECT", "Old.fcproject")]
    [InlineData("   .ftproject", "file.ftproject")]
    [InlineData("Intro.", "Intro..ftproject")]
    [InlineData(" Spaced name .ftproject", "Spaced name.ftproject")]
    public void ProjectFileNamesGetTheProjectExtension(string input, string expected)
        => Assert.Equal(expected, ProjectFileTypes.NormalizeProjectFileName(input));

    [Fact]
    public void FileNameRulesRejectPathsAndForeignExtensionsAndCapTheStem()
    {
        Assert.Throws<ArgumentException>(() => ProjectFileTypes.NormalizeProjectFileName(" "));
        Assert.Throws<InvalidOperationException>(() => ProjectFileTypes.NormalizeProjectFileName("sub/p.ftproject"));
        Assert.Throws<InvalidOperationException>(() => ProjectFileTypes.NormalizeProjectFileName("p.json"));
        Assert.Throws<InvalidOperationException>(() => ProjectFileTypes.NormalizeRevisionFileName("r.ftproject"));
        // A 120-character stem is cut to 90 characters before the extension is added.
        Assert.Equal(new string('a', 90) + ".ftproject", ProjectFileTypes.NormalizeProjectFileName(new string('a', 120)));
        // A bare revision name gets .ftrevision, while an existing legacy .fcrevision is kept.
        // BackupProjectExtension keeps .fcproject and otherwise gives .ftproject, even for a .json
        // path.
        Assert.Equal(("Rev.ftrevision", "r.fcrevision"), (ProjectFileTypes.NormalizeRevisionFileName("Rev"), ProjectFileTypes.NormalizeRevisionFileName("r.fcrevision")));
        Assert.Equal((".fcproject", ".ftproject"), (ProjectFileTypes.BackupProjectExtension("p.fcproject"), ProjectFileTypes.BackupProjectExtension("p.json")));
        Assert.True(ProjectFileTypes.IsProjectPath("x.FTPROJECT") && !ProjectFileTypes.IsRevisionPath("x.ftproject") && ProjectFileTypes.IsRevisionPath("x.fcrevision"));
        // Each file-dialog filter must split on '|' into an even number of parts, that is,
        // description and pattern pairs.
        foreach (var filter in new[] { ProjectFileTypes.ProjectOpenFilter, ProjectFileTypes.ProjectSaveFilter, ProjectFileTypes.RevisionOpenFilter })
            Assert.Equal(0, filter.Split('|').Length % 2);
    }

    [Fact]
    public void EnumerateProjectsListsModernThenLegacyAndToleratesAMissingFolder()
    {
        using var dir = new TempFolder();
        foreach (var name in new[] { "b.fcproject", "a.ftproject", "c.json", "d.ftrevision" }) File.WriteAllText(dir.File(name), "{}");
        // Modern .ftproject files come before legacy .fcproject ones whatever their names, and
        // .json and revision files are not listed. A missing folder yields an empty sequence
        // rather than an exception.
        Assert.Equal(new[] { "a.ftproject", "b.fcproject" }, ProjectFileTypes.EnumerateProjects(dir.Path).Select(p => Path.GetFileName(p)));
        Assert.Empty(ProjectFileTypes.EnumerateProjects(dir.File("missing")));
    }

    [Fact]
    public void LegacyWorkspaceFolderIsMovedWhole()
    {
        using var dir = new TempFolder();
        Directory.CreateDirectory(dir.File(Path.Combine(".fcvs", "cache")));
        File.WriteAllText(dir.File(Path.Combine(".fcvs", "cache", "a.txt")), "a");
        // With only the legacy .fcvs folder present, Ensure moves it whole to .weltetec and
        // returns the new path. A blank root throws ArgumentException.
        var current = ProjectWorkspaceStorage.Ensure(dir.Path);
        Assert.Equal(dir.File(".weltetec"), current);
        Assert.Equal("a", File.ReadAllText(Path.Combine(current, "cache", "a.txt")));
        Assert.False(Directory.Exists(dir.File(".fcvs")));
        Assert.Throws<ArgumentException>(() => ProjectWorkspaceStorage.Ensure(" "));
    }

    [Fact]
    public void LegacyWorkspaceMergesIntoAnExistingFolderKeepingConflicts()
    {
        using var dir = new TempFolder();
        void Write(string relative, string text) { var p = dir.File(relative); Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllText(p, text); }
        Write(".fcvs/new.txt", "new");
        Write(".fcvs/same.txt", "same");
        Write(".fcvs/sub/diff.txt", "legacy");
        Write(".weltetec/same.txt", "same");
        Write(".weltetec/sub/diff.txt", "current");

        // When both folders exist, legacy-only files move in and identical files merge silently. A
        // file whose contents differ keeps the current version, and the legacy copy goes under the
        // same relative path in a single migration-conflicts-* folder. That folder holds only that
        // one file, and .fcvs is gone afterwards.
        var current = ProjectWorkspaceStorage.Ensure(dir.Path);
        Assert.Equal("new", File.ReadAllText(Path.Combine(current, "new.txt")));
        Assert.Equal("same", File.ReadAllText(Path.Combine(current, "same.txt")));
        Assert.Equal("current", File.ReadAllText(Path.Combine(current, "sub", "diff.txt")));
        var conflicts = Assert.Single(Directory.GetDirectories(current, "migration-conflicts-*"));
        Assert.Equal("legacy", File.ReadAllText(Path.Combine(conflicts, "sub", "diff.txt")));
        Assert.Single(Directory.GetFiles(conflicts, "*", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(dir.File(".fcvs")));
    }

    private static NarrationPronunciationEntry Entry(string written, string speakAs, double rate = 1) => new() { Written = written, SpeakAs = speakAs, SpeechRate = rate };

    /// <summary>
    /// Each case applies one entry, written AI and spoken "A I", with a rate and optional guide and
    /// locked takes. Only whole words match and case is ignored: "FAIR" is untouched and "ai" is
    /// wrapped. "[AI]" in single brackets stays, while AI inside a performance block is wrapped.
    /// Rates are clamped to 0.75–1.5, so 2 gives 1.5 and 0.5 gives 0.75, and 1 or 0 writes no rate
    /// marker. A locked take beats a guide take, and either replaces the rate marker.
    /// </summary>
    [Theory]
    [InlineData("FAIR AI.", 1, null, null, "FAIR [[fcvs-sub:QUk]]A I[[/fcvs-sub]].")]
    [InlineData("ai", 2, null, null, "[[fcvs-sub:YWk]][[fcvs-rate:1.5]]A I[[/fcvs-rate]][[/fcvs-sub]]")]
    [InlineData("AI", 0.5, null, null, "[[fcvs-sub:QUk]][[fcvs-rate:0.75]]A I[[/fcvs-rate]][[/fcvs-sub]]")]
    [InlineData("AI", 0, null, null, "[[fcvs-sub:QUk]]A I[[/fcvs-sub]]")]
    [InlineData("AI", 2, "guide-take-1", null, "[[fcvs-sub:QUk]][[fcvs-guide:guide-take-1]]A I[[/fcvs-guide]][[/fcvs-sub]]")]
    [InlineData("AI", 2, "guide-take-1", "locked-take-1", "[[fcvs-sub:QUk]][[fcvs-pron:locked-take-1]]A I[[/fcvs-pron]][[/fcvs-sub]]")]
    [InlineData("[AI] [[excited]]AI[[/]]", 1, null, null, "[AI] [[excited]][[fcvs-sub:QUk]]A I[[/fcvs-sub]][[/]]")]
    public void PronunciationsWrapWholeWordsWithTheStrongestTake(string text, double rate, string? guide, string? locked, string expected)
    {
        var entry = Entry("AI", "A I", rate);
        entry.GuideTakeId = guide; entry.GuideAudioPath = guide is null ? null : "guide.wav";
        entry.LockedTakeId = locked; entry.LockedAudioPath = locked is null ? null : "locked.wav";
        Assert.Equal(expected, NarrationTextProcessor.ApplyPronunciations(text, [entry]));
    }

    /// <summary>
    /// Switches to a decimal-comma culture and restores it in finally, so later tests run under the
    /// original culture. The rate marker must still read 1.25.
    /// </summary>
    [Fact]
    public void RateMarkersAreWrittenWithAPeriodUnderACommaCulture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        try
        {
            Assert.Equal("[[fcvs-sub:QUk]][[fcvs-rate:1.25]]A I[[/fcvs-rate]][[/fcvs-sub]]",
                NarrationTextProcessor.ApplyPronunciations("AI", [Entry("AI", "A I", 1.25)]));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// The second entry "A" must match only the free-standing A, not the A inside the "A I" already
    /// written for the first entry.
    /// </summary>
    [Fact]
    public void LaterPronunciationsDoNotWrapEarlierMarkers()
        => Assert.Equal("[[fcvs-sub:QUk]]A I[[/fcvs-sub]] and [[fcvs-sub:QQ]]ay[[/fcvs-sub]]",
            NarrationTextProcessor.ApplyPronunciations("AI and A", [Entry("AI", "A I"), Entry("A", "ay")]));

    /// <summary>
    /// The excited block's closing period becomes "!" and the heading and markers are dropped. The
    /// subtitle form keeps the written words and every colon. The synthesis form speaks "A I",
    /// turns the colon after AI into a semicolon, keeps 12:34, and drops the title colon and the
    /// colon in x:y. Preparing already prepared text changes nothing.
    /// </summary>
    [Fact]
    public void PreparedTextYieldsWrittenSubtitlesSpokenSynthesisAndPreparesAgainUnchanged()
    {
        var entries = new[] { Entry("AI", "A I") };
        var prepared = NarrationTextProcessor.PrepareForChatterbox("# Title\n[[excited]]Meet the AI: at 12:34 in Part Two: The Return.[[/]] x:y", "turbo", entries);
        Assert.Equal("Meet the AI: at 12:34 in Part Two: The Return! x:y", NarrationTextProcessor.ProviderTextToSubtitle(prepared, entries));
        Assert.Equal("Meet the A I; at 12:34 in Part Two The Return! xy", NarrationTextProcessor.ProviderTextToSynthesisText(prepared));
        Assert.Equal(prepared, NarrationTextProcessor.PrepareForChatterbox(prepared, "turbo", entries));
        var simple = NarrationTextProcessor.PrepareForChatterbox("[[excited]]The AI: now.[[/]]", "turbo", entries);
        Assert.Equal(simple, NarrationTextProcessor.PrepareForChatterbox(simple, "turbo", entries));
        // Only a colon between capitalised title-like words counts: "Part Two: The" and "Chapter
        // 3: Go" do, "this: no" does not, giving 2.
        Assert.Equal(2, NarrationTextProcessor.CountTitleColonSpeechRisks("Part Two: The Return and Chapter 3: Go, but not this: no"));
    }

    /// <summary>
    /// With turbo, excited ends in "!", somber in "...", dramatic gains a leading "...", and urgent
    /// turns "..." into "!". Conversational adds a comma after the first word, and closing reduces
    /// "!!" to "." before a closing quote. Somber under another model gives a plain period, and
    /// excited under a custom-voice model is left as written. Markers always vanish, and a block
    /// amid plain text is not shaped.
    /// </summary>
    [Theory]
    [InlineData("[[excited]]Go now.[[/]]", "turbo", "Go now!")]
    [InlineData("[[somber]]It ended![[/]]", "turbo", "It ended...")]
    [InlineData("[[somber]]It ended![[/]]", "qwen3-tts-base", "It ended.")]
    [InlineData("[[dramatic]]Then it fell.[[/]]", "turbo", "... Then it fell.")]
    [InlineData("[[urgent]]Run...[[/]]", "turbo", "Run!")]
    [InlineData("[[conversational]]So we begin.[[/]]", "turbo", "So, we begin.")]
    [InlineData("[[closing]]That is all!!\"[[/]]", "turbo", "That is all.\"")]
    [InlineData("[[excited]]Go now.[[/]]", "qwen3-tts-custom-voice", "Go now.")]
    [InlineData("Calm [[excited]]stray[[/]] words.", "turbo", "Calm stray words.")]
    public void PerformanceBlocksShapeTheirBodyAndLeaveNoMarkers(string text, string model, string expected)
        => Assert.Equal(expected, NarrationTextProcessor.PrepareForChatterbox(text, model, [], "excited"));

    /// <summary>
    /// The key is the one preset shared by all spoken blocks, compared case-insensitively. Headings
    /// and blank-bodied blocks are ignored, and plain text outside a block makes the result mixed.
    /// Text with no blocks uses the fallback lowercased when it names a known preset, else neutral.
    /// Blank text gives mixed.
    /// </summary>
    [Theory]
    [InlineData("[[excited]]Hi[[/]]", "neutral", "excited")]
    [InlineData("[[excited]]Hi[[/]] [[EXCITED]]Yo[[/]]", "neutral", "excited")]
    [InlineData("Intro [[excited]]Hi[[/]]", "neutral", "mixed")]
    [InlineData("[[excited]]Hi[[/]][[somber]]  [[/]]", "neutral", "excited")]
    [InlineData("# Heading\n[[urgent]]Hi[[/]]", "neutral", "urgent")]
    [InlineData("Plain text", "Somber", "somber")]
    [InlineData("Plain text", "loud", "neutral")]
    [InlineData("  ", "neutral", "mixed")]
    public void EffectivePerformanceKeyCountsOnlySpokenPresets(string text, string fallback, string expected)
        => Assert.Equal(expected, NarrationTextProcessor.EffectivePerformanceKey(text, fallback));

    [Fact]
    public void PerformanceWrappingAndEnclosingBlock()
    {
        const string text = "ab [[urgent]]hello[[/]]";
        // In the text, "hello" starts at index 13, so the arguments 14, 3 fall inside the urgent
        // body. The arguments 1, 15 start in "ab", outside any block, and give null.
        Assert.Equal("urgent", NarrationTextProcessor.FindEnclosingPerformance(text, 14, 3));
        Assert.Null(NarrationTextProcessor.FindEnclosingPerformance(text, 1, 15));
        // Wrapping replaces an existing block, trims its body and lowercases the preset. An
        // unknown preset returns the text unchanged.
        Assert.Equal("[[playful]]hi[[/]]", NarrationTextProcessor.WrapPerformanceDirective("[[urgent]] hi [[/]]", "Playful"));
        Assert.Equal("hi", NarrationTextProcessor.WrapPerformanceDirective("hi", "unknown"));
    }

    /// <summary>
    /// Under turbo, the emphasis word gets a comma before it at intensity 50 and a dash at 80, with
    /// nothing at 40. The other model string needs 70 for the dash and adds nothing at 60. A flat
    /// direction at low intensity collapses double spaces. Punchline turns a comma into a dash;
    /// adding build up gives a leading "..." and a final "!". Intensity 10 softens a lone "!" to
    /// ".".
    /// </summary>
    [Theory]
    [InlineData("I said stop now.", 50, "", "stop", "turbo", "I said, stop now.")]
    [InlineData("I said stop now.", 80, "", "stop", "turbo", "I said — stop now.")]
    [InlineData("I said stop now.", 40, "", "stop", "turbo", "I said stop now.")]
    [InlineData("I said stop now.", 60, "", "stop", "qwen3-base", "I said stop now.")]
    [InlineData("I said stop now.", 70, "", "stop", "qwen3-base", "I said — stop now.")]
    [InlineData("I  said  stop now!", 10, "flat", "stop", "qwen3-voice-design", "I said stop now!")]
    [InlineData("Wait, what.", 50, "Punchline", "", "turbo", "Wait — what.")]
    [InlineData("What.", 50, "punchline, build up", "", "turbo", "... What!")]
    [InlineData("Wow!", 10, "", "", "turbo", "Wow.")]
    public void PerformanceGuidanceMarksEmphasisAndDirection(string text, int intensity, string direction, string emphasis, string model, string expected)
        => Assert.Equal(expected, NarrationTextProcessor.ApplyPerformanceGuidance(text, "neutral", intensity, direction, emphasis, model));

    /// <summary>
    /// Somber at intensity 5 still ends in "...", so low intensity does not strip the preset's own
    /// ending the way it softens "Wow!".
    /// </summary>
    [Fact]
    public void LowIntensityKeepsTheSomberEllipsis()
        => Assert.Equal("It ended...", NarrationTextProcessor.ApplyPerformanceGuidance("It ended.", "Somber", 5, "calm", "", "turbo"));
}
