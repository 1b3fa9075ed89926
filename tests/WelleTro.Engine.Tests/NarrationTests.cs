/*
 * Runs the narration pipeline end to end with a Python TTS script copied to the runtimes' Python
 * paths. It covers whole-script generation into per-chapter WAV and SRT files joined into the
 * project narration, and sentence takes that replace their sentence only once approved. It also
 * covers pronunciation rules, per-cue loudness, forced word alignment, ordered narration edits and
 * sped-up previews. Audio is made with ffmpeg, measured with the media probe and read back through
 * a small SRT parser. Provider settings live in one shared file, so tests that change them delete
 * it in finally.
 */
namespace WelleTro.Engine.Tests;

/// <summary>
/// Narration through the engine's own services, with the TTS runtime stand-in (stubs/tts_runtime.py)
/// placed where the runtime services look for the runtime's Python.
/// </summary>
public class NarrationTests
{
    /// <summary>
    /// Two chapters headed by "# " lines hold three sentences in all, which gives three assembled
    /// cues and chapter files named 01_Arrival and 02_Departure.
    /// </summary>
    private const string Script = "# Arrival\nThe train reached the harbour at dawn. Gulls circled overhead.\n\n# Departure\nBy noon the ship was gone.";
    /// <summary>
    /// Collects every log line the services write; xUnit builds a new instance for each test, so
    /// the list starts empty each time.
    /// </summary>
    private readonly List<string> _log = new();

    /// <summary>
    /// Runs before every test and installs only the default runtime: its Python path gets the
    /// script and the helper file is created if absent. The alternative runtime stays uninstalled
    /// unless a test places it.
    /// </summary>
    public NarrationTests()
    {
        PlaceStandIn(ChatterboxRuntimeService.PythonPath);
        if (!File.Exists(ChatterboxRuntimeService.HelperPath))
            File.WriteAllText(ChatterboxRuntimeService.HelperPath, "# Marks the Chatterbox runtime as installed; workers run their own copy of the bridge.\n");
    }

    [Fact]
    public async Task Two_chapters_become_a_wav_and_srt_each_and_are_assembled_into_the_project_narration()
    {
        var ws = NewProject();
        using var chatterbox = new ChatterboxRuntimeService(_log.Add);
        using var qwen = new QwenRuntimeService(_log.Add);

        var result = await new NarrationAutomationService(ws, new ToolLocator(), _log.Add, chatterbox, qwen).GenerateAllChaptersAndUseAsync(CancellationToken.None);

        Assert.Equal(2, result.ChapterCount);
        var chapters = NarrationScriptService.ChaptersFolder(ws);
        Assert.Contains("Gulls circled overhead.", File.ReadAllText(Path.Combine(chapters, "01_Arrival.srt")));
        Assert.Contains("By noon the ship was gone.", File.ReadAllText(Path.Combine(chapters, "02_Departure.srt")));
        var project = ProjectDocument.Load(ws.ProjectFile).RenderProject;
        // Chapter parts are stored in script order, each pointing at its chapter WAV.
        Assert.Equal(["01_Arrival", "02_Departure"], project.NarrationParts.Select(x => Path.GetFileNameWithoutExtension(x.Asset)));
        var first = await Duration(Path.Combine(chapters, "01_Arrival.wav"));
        var second = await Duration(Path.Combine(chapters, "02_Departure.wav"));
        var whole = await Duration(ws.Resolve(project.Narration!));
        // The parts are joined with the paragraph rest of the pacing profile between them.
        Assert.InRange(whole, first + second + 0.45, first + second + 0.75);
        // One cue per sentence across both chapters: two from Arrival and one from Departure.
        Assert.Equal(3, Cues(ws.Resolve(project.Subtitles!)).Count);
    }

    [Fact]
    public async Task A_sentence_regenerated_as_a_new_take_and_approved_replaces_that_sentence_in_the_chapter()
    {
        var ws = NewProject();
        // Installs the alternative runtime for this test only; finally deletes its Python again so
        // the not-installed test still finds it missing.
        PlaceStandIn(QwenRuntimeService.PythonPath);
        var settings = NarrationProviderSettings.Load();
        // Project normalisation is switched off and saved to the shared settings file, which
        // finally removes so later tests load defaults.
        settings.NormalizeProjectNarration = false;
        settings.Save();
        try
        {
            using var chatterbox = new ChatterboxRuntimeService(_log.Add);
            using var qwen = new QwenRuntimeService(_log.Add);
            var automation = new NarrationAutomationService(ws, new ToolLocator(), _log.Add, chatterbox, qwen);
            await automation.GenerateAllChaptersAndUseAsync(CancellationToken.None);
            var srt = Path.Combine(NarrationScriptService.ChaptersFolder(ws), "01_Arrival.srt");
            // Cue timing before any take exists, compared after each later regeneration.
            var before = Cues(srt).Single(x => x.Text == "Gulls circled overhead.");

            // A Qwen "closing" delivery ends with a settle of 0.75 s, so its take is longer than the sentence.
            var take = await automation.GenerateSelectionVariantAsync("Gulls circled overhead.",
                new NarrationDeliveryVariant("qwen", "qwen3-tts-1.7b-custom-voice", "Closing", 60, "", "", "Qwen closing"), CancellationToken.None);
            // The new take is the only manifest entry, unapproved, with its chapter title taken
            // from the chapter that contains the sentence.
            var entry = Assert.Single(NarrationTakeService.Load(ws));
            Assert.Equal((take.TakeId, "Arrival", false, "qwen"), (entry.Id, entry.ChapterTitle, entry.Approved, entry.Provider));
            Assert.True(File.Exists(take.AudioPath) && File.Exists(take.SubtitlePath));

            // Regenerating while the take is unapproved must leave the sentence's cue exactly as
            // before.
            await automation.GenerateAllChaptersAndUseAsync(CancellationToken.None);
            Assert.Equal(before, Cues(srt).Single(x => x.Text == "Gulls circled overhead."));

            NarrationTakeService.SetApproved(ws, entry.Id, true);
            await automation.GenerateAllChaptersAndUseAsync(CancellationToken.None);
            var after = Cues(srt).Single(x => x.Text == "Gulls circled overhead.");
            Assert.Equal(before.Start, after.Start, 2);
            // After approval the sentence keeps its start to two decimals but lasts more than 0.6
            // s longer, showing that the take's audio was spliced in.
            Assert.True(after.End - after.Start > before.End - before.Start + 0.6, $"{before} -> {after}");
        }
        finally
        {
            File.Delete(QwenRuntimeService.PythonPath);
            File.Delete(NarrationProviderSettings.SettingsPath);
        }
    }

    [Fact]
    public async Task A_pronunciation_rule_reaches_the_runtime_as_its_spoken_form_while_the_subtitles_keep_the_written_word()
    {
        var ws = NewProject();
        var settings = NarrationProviderSettings.Load();
        // Written words are swapped for their SpeakAs form before synthesis; this rule maps Nguyen
        // to win.
        settings.Pronunciations = [new NarrationPronunciationEntry { Written = "Nguyen", SpeakAs = "win" }];
        settings.Save();
        try
        {
            using var chatterbox = new ChatterboxRuntimeService(_log.Add);
            using var qwen = new QwenRuntimeService(_log.Add);
            var result = await new NarrationAutomationService(ws, new ToolLocator(), _log.Add, chatterbox, qwen)
                .GenerateSelectionAsync("Captain Nguyen waved from the deck.", CancellationToken.None);

            // The subtitle keeps the written sentence although the audio was made from the spoken
            // form.
            Assert.Equal("Captain Nguyen waved from the deck.", Assert.Single(Cues(result.SubtitlePath)).Text);
            // Each worker logs the text it received, and logs from other runs may also be present,
            // so the one mentioning this sentence is picked.
            var transcript = Directory.GetFiles(Path.Combine(ChatterboxRuntimeService.RuntimeRoot, "workers"), "chatterbox_worker_*.log")
                .Select(File.ReadAllText).Single(x => x.Contains("from the deck"));
            Assert.Contains("Captain win waved from the deck.", transcript);
            Assert.DoesNotContain("Captain Nguyen waved", transcript);
        }
        finally
        {
            File.Delete(NarrationProviderSettings.SettingsPath);
        }
    }

    [Fact]
    public async Task Speech_loudness_is_measured_per_cue_and_a_quiet_narration_is_normalised_to_the_target()
    {
        var dir = TestEnvironment.NewFolder();
        using var chatterbox = new ChatterboxRuntimeService(_log.Add);
        var generated = await chatterbox.GenerateAsync("The tide came in slowly. Nobody on the pier noticed.", "turbo", "en", null,
            Path.Combine(dir, "loud.wav"), 0.4, 0.5, NarrationPacingProfile.Natural, CancellationToken.None);
        var quiet = Path.Combine(dir, "quiet.wav");
        // A copy at a tenth of the amplitude is about 20 dB quieter but keeps the same timing, so
        // the generated segments still describe its cues.
        await new ProcessRunner(null).RunAsync("ffmpeg", ["-v", "error", "-y", "-i", generated.AudioPath, "-af", "volume=0.1", "-c:a", "pcm_s16le", quiet]);
        // Writes the SRT for the quiet file from the generated segments and returns its path.
        var srt = NarrationSubtitleService.WriteForGeneration(quiet, generated.Segments, []);
        var loudness = new NarrationLoudnessService(new ToolLocator(), _log.Add);

        var measured = await loudness.MeasureSrtSpeechProfileAsync(quiet, srt, CancellationToken.None);
        // Two sentences give two cues, and the quiet copy's median falls below -28 LUFS.
        Assert.Equal(2, measured!.CueCount);
        Assert.True(measured.MedianLufs < -28, $"{measured.MedianLufs}");

        var length = await Duration(quiet);
        // Normalisation rewrites the file in place, bringing the median into -17 to -15 LUFS
        // without changing its length at one decimal.
        Assert.True(await loudness.NormalizeSrtCuesInPlaceAsync(quiet, srt, CancellationToken.None));
        var normalised = await loudness.MeasureSrtSpeechProfileAsync(quiet, srt, CancellationToken.None);
        Assert.InRange(normalised!.MedianLufs, -17, -15);
        Assert.Equal(length, await Duration(quiet), 1);
    }

    [Fact]
    public async Task Forced_alignment_times_every_word_of_the_narration_within_the_audio()
    {
        var ws = NewProject();
        Directory.CreateDirectory(ws.AssetsDir);
        using var chatterbox = new ChatterboxRuntimeService(_log.Add);
        var generated = await chatterbox.GenerateAsync("The tide came in slowly. Nobody on the pier noticed.", "turbo", "en", null,
            Path.Combine(ws.AssetsDir, "narration.wav"), 0.4, 0.5, NarrationPacingProfile.Natural, CancellationToken.None);
        // The project below relies on this call producing Assets/narration.srt beside
        // narration.wav.
        NarrationSubtitleService.WriteForGeneration(generated.AudioPath, generated.Segments, []);
        var project = new FcProject { Narration = "Assets/narration.wav", Subtitles = "Assets/narration.srt" };
        FcJson.Save(ws.ProjectFile, project);

        var result = await new NarrationForcedAlignmentService(ws, new ToolLocator(), _log.Add).BuildAsync(project, true, CancellationToken.None);

        // All ten words are force-aligned with none falling back, across the two sentence cues.
        Assert.Equal((10, 10, 0, 2), (result.TotalWords, result.ForcedAlignedWords, result.FallbackWords, result.CueCount));
        var timings = ProjectDocument.Load(ws.ProjectFile).RenderProject.NarrationWordTimings;
        // Words carry no punctuation: "slowly." is timed as slowly.
        Assert.Equal("The tide came in slowly Nobody on the pier noticed", string.Join(" ", timings.Select(x => x.Word)));
        var length = await Duration(generated.AudioPath);
        Assert.All(timings, x => Assert.True(x.StartSeconds >= 0 && x.StartSeconds < x.EndSeconds && x.EndSeconds <= length, $"{x.Word} {x.StartSeconds}-{x.EndSeconds}"));
        // Adjacent words may touch but not overlap, allowing 1 ms for rounding.
        Assert.All(timings.Zip(timings.Skip(1)), p => Assert.True(p.First.EndSeconds <= p.Second.StartSeconds + 0.001));
    }

    [Fact]
    public void Approving_a_sentence_take_deletes_only_unapproved_alternatives_and_an_unreadable_manifest_is_kept()
    {
        var ws = NewProject();
        // Each take gets an empty WAV under a unique name in the takes folder and is registered
        // for the same chapter and sentence, so all three compete for one sentence.
        NarrationTakeEntry Take(bool approved)
        {
            var audio = Path.Combine(NarrationScriptService.TakesFolder(ws), Guid.NewGuid().ToString("N") + ".wav");
            Directory.CreateDirectory(Path.GetDirectoryName(audio)!);
            File.WriteAllText(audio, "");
            return NarrationTakeService.Add(ws, new NarrationTakeEntry { ChapterTitle = "Arrival", ChunkText = "Gulls circled overhead.", AudioFile = audio, Approved = approved });
        }
        var kept = Take(true);
        var leftover = Take(false);
        var chosen = Take(false);

        // Approving chosen deletes only leftover, the other unapproved take, and returns that
        // count of 1; the already approved take and its file stay.
        Assert.Equal(1, NarrationTakeService.ApproveAndDeleteOtherUnapprovedForSameSentence(ws, chosen.Id));
        Assert.Equal(new[] { kept.Id, chosen.Id }.Order(), NarrationTakeService.Load(ws).Select(x => x.Id).Order());
        Assert.True(File.Exists(kept.AudioFile));
        Assert.False(File.Exists(leftover.AudioFile));

        // A manifest that fails to parse makes Add throw, and the damaged text is left on disk
        // unchanged.
        File.WriteAllText(NarrationTakeService.ManifestPath(ws), "{ damaged");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => NarrationTakeService.Add(ws, new NarrationTakeEntry { ChunkText = "By noon the ship was gone." }));
        Assert.Equal("{ damaged", File.ReadAllText(NarrationTakeService.ManifestPath(ws)));
    }

    [Fact]
    public async Task A_runtime_that_is_not_installed_is_reported_before_any_work()
    {
        // Holds because the constructor installs only the default runtime and the sentence-take
        // test deletes the alternative runtime's Python afterwards.
        Assert.False(QwenRuntimeService.IsInstalled);
        var ws = NewProject();
        var settings = NarrationProviderSettings.Load();
        settings.Provider = "qwen";
        settings.QwenModel = "qwen3-tts-1.7b-custom-voice";
        settings.Save();
        try
        {
            using var chatterbox = new ChatterboxRuntimeService(_log.Add);
            using var qwen = new QwenRuntimeService(_log.Add);
            var automation = new NarrationAutomationService(ws, new ToolLocator(), _log.Add, chatterbox, qwen);
            // The install check fails the call before any take is stored, as the empty manifest
            // shows.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => automation.GenerateSelectionAsync("Gulls circled overhead.", CancellationToken.None));
            Assert.StartsWith("Qwen3-TTS is not installed yet.", error.Message);
            Assert.Empty(NarrationTakeService.Load(ws));
        }
        finally
        {
            File.Delete(NarrationProviderSettings.SettingsPath);
        }
    }

    [Fact]
    public async Task Narration_edits_apply_in_order_to_the_audio_that_the_earlier_ones_produced()
    {
        var ws = NewProject();
        Directory.CreateDirectory(ws.AssetsDir);
        // A 6 s narration and a 2.5 s replacement clip, both 48 kHz tones.
        await Tone(Path.Combine(ws.AssetsDir, "narration.wav"), 6);
        await Tone(Path.Combine(ws.AssetsDir, "retake.wav"), 2.5);
        var project = new FcProject { Narration = "Assets/narration.wav" };
        var edits = new NarrationEditService(ws, new ToolLocator(), _log.Add);
        // Without edits the original asset path itself is returned.
        Assert.Equal(ws.Resolve("Assets/narration.wav"), await edits.MaterializeAsync(project, CancellationToken.None));

        // Expected deltas: the pause adds 0.5 s, and replacing 1 s with the 2.5 s retake adds 1.5
        // s. The 2 s at double speed plays in 1 s, giving -1 s, and the removal gives -0.25 s.
        // Their sum of 0.75 s yields an edited length of 6.75 s.
        project.NarrationEdits =
        [
            new FcNarrationEdit { Id = "a", Type = "insert_pause", StartSeconds = 1, Duration = 0.5 },
            new FcNarrationEdit { Id = "b", Type = "replace_range", StartSeconds = 2, Duration = 1, Asset = "Assets/retake.wav" },
            new FcNarrationEdit { Id = "c", Type = "speed_range", StartSeconds = 5, Duration = 2, Speed = 2 },
            new FcNarrationEdit { Id = "d", Type = "remove_range", StartSeconds = 0, Duration = 0.25 },
        ];
        var deltas = new List<double>();
        foreach (var edit in project.NarrationEdits) deltas.Add(await edits.EstimateDeltaAsync(edit));
        Assert.Equal([0.5, 1.5, -1, -0.25], deltas.Select(x => Math.Round(x, 2)));

        // The edited audio is written under the workspace's internal folder, and the source
        // narration keeps its 6 s.
        var edited = await edits.MaterializeAsync(project, CancellationToken.None);
        Assert.StartsWith(ws.InternalDir, edited);
        Assert.Equal(6 + deltas.Sum(), await Duration(edited!), 1);
        Assert.Equal(6, await Duration(ws.Resolve("Assets/narration.wav")), 1);
    }

    [Fact]
    public async Task A_preview_at_one_and_a_half_times_plays_a_take_in_two_thirds_of_its_length()
    {
        // A 3 s tone at 48 kHz played at 1.5 times speed must yield 2 s of samples at the same
        // rate.
        var take = Path.Combine(TestEnvironment.NewFolder(), "take.wav");
        await Tone(take, 3);
        using var reader = new NAudio.Wave.AudioFileReader(take);
        var preview = AudioPreviewPlayer.AtSpeed(reader, 1.5);
        // Holds one second of interleaved samples; Read counts samples, not frames, so the total
        // is divided by rate times channels.
        var buffer = new float[preview.WaveFormat.SampleRate * preview.WaveFormat.Channels];
        int read, total = 0;
        while ((read = preview.Read(buffer)) > 0) total += read;
        Assert.Equal(48000, preview.WaveFormat.SampleRate);
        Assert.Equal(2.0, total / (double)(48000 * preview.WaveFormat.Channels), 1);
    }

    /// <summary>
    /// Writes a 330 Hz sine of the given length at 48 kHz; the invariant culture keeps 2.5 from
    /// being written with a decimal comma.
    /// </summary>
    private static Task Tone(string path, double seconds) => new ProcessRunner(null).RunAsync("ffmpeg",
        ["-v", "error", "-y", "-f", "lavfi", "-i", $"sine=frequency=330:duration={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}", "-ar", "48000", path]);

    /// <summary>
    /// Each project gets its own temporary folder, a saved project file and the canonical
    /// two-chapter script.
    /// </summary>
    private static Workspace NewProject()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "film.fcproject");
        FcJson.Save(file, new FcProject { ProjectName = "film" });
        var ws = new Workspace(file);
        NarrationScriptService.SaveCanonical(ws, Script);
        return ws;
    }

    /// <summary>
    /// Searches upward from the test output for stubs/tts_runtime.py, then copies it over any file
    /// at the path. It marks the copy executable by its owner so it can be started directly.
    /// </summary>
    private static void PlaceStandIn(string pythonPath)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "tts_runtime.py"))) root = Path.GetDirectoryName(root)!;
        Directory.CreateDirectory(Path.GetDirectoryName(pythonPath)!);
        File.Copy(Path.Combine(root, "stubs", "tts_runtime.py"), pythonPath, true);
        File.SetUnixFileMode(pythonPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static async Task<double> Duration(string path) =>
        (await new MediaProbeService(new ToolLocator(), null).ProbeAsync(path)).DurationSeconds;

    /// <summary>
    /// Parses SRT blocks split on blank lines. The second line holds the timings, with its first
    /// and last 12 characters as start and end, and the remaining lines are joined as text. For
    /// example, 00:00:01,500 --&gt; 00:00:03,250 gives (1.5, 3.25, text).
    /// </summary>
    private static List<(double Start, double End, string Text)> Cues(string srt) =>
        File.ReadAllText(srt).Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(block => block.Split('\n'))
            .Select(lines => (Time(lines[1][..12]), Time(lines[1][^12..]), string.Join(" ", lines.Skip(2)).Trim()))
            .ToList();

    private static double Time(string value) => TimeSpan.ParseExact(value, @"hh\:mm\:ss\,fff", null).TotalSeconds;
}
