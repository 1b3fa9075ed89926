/*
 * Tests for the core timeline rules. They cover mapping times on derived sources back to their
 * original source and back again, the source-audio and music policy for each timeline item, and
 * how a visual contract's role is chosen and normalized. Most expected numbers come from the Chain
 * project: each link's range start is added on the way to the root, unless a source stores its own
 * provenance.
 */
namespace WelleTro.Core.Tests;

public class TimelineRulesTests
{
    // root <- mid (cut at 10 s of root) <- leaf (cut at 30..40 s of mid); "stored" carries provenance.
    private static FcProject Chain() => new()
    {
        Sources =
        {
            new FcSource { Id = "root" },
            new FcSource { Id = "mid", DerivedFromSourceId = "root", DerivedRangeStart = 10 },
            new FcSource { Id = "leaf", DerivedFromSourceId = "mid", DerivedRangeStart = 30, DerivedRangeEnd = 40 },
            new FcSource { Id = "stored", DerivedFromSourceId = "mid", DerivedRangeStart = 500, OriginalSourceId = "root", OriginalRangeStart = 120, LocalTimeOrigin = 20 },
        }
    };

    /// <summary>
    /// Each row gives a source id and a local time, then the expected original id, time and offset.
    /// For leaf at 2 s: 2 + 30 + 10 = 42, with offset 40. The id lookup ignores case, and -5 is
    /// held at zero, so it gives the offset alone. stored skips the walk: 120 − 20 = 100, so 5 s
    /// gives 105. A root id or an unknown id maps onto itself with offset 0.
    /// </summary>
    [Theory]
    [InlineData("leaf", 2, "root", 42, 40)]
    [InlineData("LEAF", -5, "root", 40, 40)]
    [InlineData("stored", 5, "root", 105, 100)]
    [InlineData("root", 7, "root", 7, 0)]
    [InlineData("unknown", 3, "unknown", 3, 0)]
    public void ResolveOriginalPointWalksTheChainOrUsesStoredProvenance(string id, double local, string original, double originalTime, double offset)
    {
        var point = SourceTimeService.ResolveOriginalPoint(Chain(), id, local);
        Assert.Equal((original, originalTime, offset), (point.OriginalSourceId, point.OriginalTime, point.OriginalOffset));
    }

    [Fact]
    public void ProvenanceCycleThrowsAndDoesNotMapBack()
    {
        // "A" closes the loop a→b→a because ids ignore case. Resolving throws, while the Try
        // mapping just reports false.
        var project = new FcProject { Sources = { new FcSource { Id = "a", DerivedFromSourceId = "b" }, new FcSource { Id = "b", DerivedFromSourceId = "A" } } };
        Assert.Throws<InvalidDataException>(() => SourceTimeService.ResolveOriginalPoint(project, "a", 1));
        Assert.False(SourceTimeService.TryOriginalToLocal(project, "a", "b", 1, out _));
    }

    [Fact]
    public void TimelineAndPanelRangesUseSpeedAndMinimumDuration()
    {
        var project = Chain();
        // At speed 1.5, a 2 s item reads 3 s of source: 1..4 on leaf, which is 41..44 on root.
        var item = new FcTimelineItem { SourceId = "leaf", SourceStart = 1, Duration = 2, Speed = 1.5 };
        var range = SourceTimeService.ResolveTimelineRange(project, item);
        Assert.Equal(("root", 1.0, 4.0, 41.0, 44.0), (range.OriginalSourceId, range.LocalStart, range.LocalEnd, range.OriginalStart, range.OriginalEnd));

        // A zero speed must still give a positive local duration.
        item.Speed = 0;
        Assert.True(SourceTimeService.ResolveTimelineRange(project, item).LocalDuration > 0);
        // A title has no source, so it has an empty original id, SourceStart..SourceStart+Duration
        // as its range, and no offset.
        var title = SourceTimeService.ResolveTimelineRange(project, new FcTimelineItem { Type = "title", SourceStart = 3, Duration = 2 });
        Assert.Equal(("", 3.0, 5.0, 0.0), (title.OriginalSourceId, title.OriginalStart, title.OriginalEnd, title.OriginalOffset));

        // A panel source has no duration. Its expected end is 0.01 s past its start, which is 4 +
        // 10 = 14 on root.
        var panel = SourceTimeService.ResolvePanelRange(project, new FcPanelSource { SourceId = "mid", SourceStart = 4 });
        Assert.Equal((14.0, 14.01), (panel.OriginalStart, Math.Round(panel.OriginalEnd, 6)));
    }

    /// <summary>
    /// Leaf keeps 40..50 on root, so 45 maps to 5. Just before the start, 39.9995 is accepted as 0
    /// but 39.9 is refused. Just past the end, 50.04 is accepted unclamped but 50.1 is refused. mid
    /// is on leaf's chain but is not its original, so it maps nothing. stored gives 130 − 100 = 30,
    /// and a blank id fails.
    /// </summary>
    [Theory]
    [InlineData("leaf", "root", 45, true, 5)]
    [InlineData("leaf", "ROOT", 39.9995, true, 0)]
    [InlineData("leaf", "root", 39.9, false, 0)]
    [InlineData("leaf", "root", 50.04, true, 10.04)]
    [InlineData("leaf", "root", 50.1, false, 0)]
    [InlineData("leaf", "mid", 35, false, 0)]
    [InlineData("stored", "root", 130, true, 30)]
    [InlineData("", "root", 1, false, 0)]
    public void TryOriginalToLocalInvertsTheMapWithinTheKeptRange(string local, string original, double time, bool ok, double expected)
    {
        Assert.Equal(ok, SourceTimeService.TryOriginalToLocal(Chain(), local, original, time, out var value));
        Assert.Equal(expected, value, 6);
    }

    [Fact]
    public void OriginalToLocalOrThrowNamesTheUnmappablePoint()
    {
        // 3725.5 s lies outside leaf's range and is shown as 3600 + 120 + 5.5 → 1:02:05.500.
        // Format holds negatives at zero and drops the hour field below an hour.
        var ex = Assert.Throws<InvalidOperationException>(() => SourceTimeService.OriginalToLocalOrThrow(Chain(), "leaf", "root", 3725.5));
        Assert.Contains("1:02:05.500", ex.Message);
        Assert.Equal("0:00.000", SourceTimeService.Format(-3));
        Assert.Equal("1:05.250", SourceTimeService.Format(65.25));
    }

    /// <summary>
    /// The clip's mode wins after trimming and case-folding, and "project" defers to the project
    /// flag. mute_all still counts as on, and a title never has source audio. The project-wide
    /// check must agree once the item is on the timeline.
    /// </summary>
    [Theory]
    [InlineData("video", "project", false, false)]
    [InlineData("video", "project", true, true)]
    [InlineData("video", " ON ", false, true)]
    [InlineData("video", "off", true, false)]
    [InlineData("video", "mute_all", true, true)]
    [InlineData("title", "on", true, false)]
    public void SourceAudioFollowsClipModeThenProjectDefault(string type, string mode, bool projectMix, bool expected)
    {
        var project = new FcProject { MixSourceAudio = projectMix };
        var item = new FcTimelineItem { Type = type, SourceAudioMode = mode };
        Assert.Equal(expected, TimelineAudioPolicy.SourceAudioEnabled(project, item));
        project.Timeline.Add(item);
        Assert.Equal(expected, TimelineAudioPolicy.HasAnyEnabledSourceAudio(project));
    }

    /// <summary>
    /// With 0.8 normal and 0.3 ducked: auto ducks only when auto-duck is set and source audio is
    /// on. Duck and normal ignore both, mute is 0, and the unknown mode full acts as auto.
    /// </summary>
    [Theory]
    [InlineData("auto", "on", true, 0.3, "Auto (duck when source audio is On)")]
    [InlineData("auto", "off", true, 0.8, "Auto (duck when source audio is On)")]
    [InlineData("auto", "on", false, 0.8, "Auto (normal)")]
    [InlineData("Duck", "off", false, 0.3, "Ducked (")]
    [InlineData("normal", "on", true, 0.8, "Normal (")]
    [InlineData("mute", "off", true, 0, "Muted")]
    [InlineData("full", "on", true, 0.3, "Auto (duck when source audio is On)")]
    public void MusicVolumeFollowsClipModeAndAutoDuck(string musicMode, string sourceMode, bool autoDuck, double volume, string description)
    {
        var project = new FcProject { Music = "bed.mp3", MusicVolume = 0.8, MusicDuckVolume = 0.3, AutoDuckMusicUnderSourceAudio = autoDuck };
        var item = new FcTimelineItem { MusicMode = musicMode, SourceAudioMode = sourceMode };
        Assert.Equal(volume, TimelineAudioPolicy.ResolveMusicVolume(project, item));
        Assert.StartsWith(description, TimelineAudioPolicy.DescribeMusicMode(project, item));
    }

    [Fact]
    public void MusicIsSilentWithoutMusicOrMixingAndClampedOtherwise()
    {
        var item = new FcTimelineItem();
        // No music, or music with project mixing off, gives silence.
        Assert.Equal(0, TimelineAudioPolicy.ResolveMusicVolume(new FcProject(), item));
        Assert.Equal(0, TimelineAudioPolicy.ResolveMusicVolume(new FcProject { Music = "m.mp3", MixProjectMusic = false }, item));
        // A music section alone counts as configured music. Volume 3 is held to 1, and a null item
        // is accepted.
        var sectionsOnly = new FcProject { MusicVolume = 3, MusicSections = { new FcMusicSection { Asset = "m.mp3" } } };
        Assert.True(TimelineAudioPolicy.HasConfiguredMusic(sectionsOnly));
        Assert.Equal(1, TimelineAudioPolicy.ResolveMusicVolume(sectionsOnly, null));
        // A source audio section counts only above a minimum length: 1 s does, 0.0001 s doesn't.
        Assert.True(TimelineAudioPolicy.HasAnyEnabledSourceAudio(new FcProject { SourceAudioSections = { new FcSourceAudioSection { Duration = 1 } } }));
        Assert.False(TimelineAudioPolicy.HasAnyEnabledSourceAudio(new FcProject { SourceAudioSections = { new FcSourceAudioSection { Duration = 0.0001 } } }));
    }

    /// <summary>
    /// Both checks are joined, so a false row only shows that at least one of its two modes is
    /// rejected.
    /// </summary>
    [Theory]
    [InlineData(null, "", true)]
    [InlineData(" Off ", "duck", true)]
    [InlineData("mute_all", "auto", false)]
    [InlineData("on", "full", false)]
    public void ModeValidationAcceptsBlankAndKnownValuesOnly(string? sourceMode, string musicMode, bool valid)
        => Assert.Equal(valid, TimelineAudioPolicy.IsValidSourceMode(sourceMode) && TimelineAudioPolicy.IsValidMusicMode(musicMode));

    /// <summary>
    /// An explicit role, trimmed and lower-cased, wins over the flags. Auto, unknown and blank
    /// roles fall back to the flags: hard evidence gives evidence, semantic review alone gives
    /// demo, and neither gives broll.
    /// </summary>
    [Theory]
    [InlineData(" Evidence ", false, false, "evidence")]
    [InlineData("broll", true, true, "broll")]
    [InlineData("auto", true, true, "evidence")]
    [InlineData("other", false, true, "demo")]
    [InlineData("", false, false, "broll")]
    public void VisualRoleExplicitRoleWinsThenFlagsAndNormalizeAlignsFlags(string role, bool hardEvidence, bool semanticReview, string expected)
    {
        var contract = new FcVisualContract { VisualRole = role, HardEvidenceRequired = hardEvidence, SemanticReviewRequired = semanticReview };
        Assert.Equal(expected, VisualRolePolicy.Get(contract));
        Assert.Equal(expected != VisualRolePolicy.Broll, VisualRolePolicy.RequiresCandidateSearch(contract));

        // Normalize writes the role back and aligns both flags with it, so the flags alone must
        // then derive the same role.
        VisualRolePolicy.Normalize(contract);
        Assert.Equal((expected, expected == "evidence", expected != "broll"), (contract.VisualRole, contract.HardEvidenceRequired, contract.SemanticReviewRequired));
        Assert.Equal(expected, VisualRolePolicy.Get(new FcVisualContract { HardEvidenceRequired = contract.HardEvidenceRequired, SemanticReviewRequired = contract.SemanticReviewRequired }));
    }

    /// <summary>
    /// A missing contract counts as broll and needs no candidate search.
    /// </summary>
    [Fact]
    public void MissingVisualContractIsBroll() => Assert.False(VisualRolePolicy.RequiresCandidateSearch(null));
}
