/*
 * Drives the review and editorial checks over a small project of two 6 s clips and two 2 s
 * timeline rows, optionally with a narration SRT of one cue per second. The tests cover the local
 * review server's page and JSON API from marker to applied candidate, public sharing through a
 * tunnel client, online candidates from a URL, and scene analysis packages and their cache. They
 * also cover automatic matching, contract inference and preflight, alignment sheets, the high-risk
 * queue, strict visual QA and presentation checks. Several steps depend on earlier ones in the
 * same test, such as scene analysis before a review search or an auto-match.
 */
using System.Drawing;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelleTro.Engine.Tests;

public class ReviewTests
{
    /// <summary>
    /// A project folder with two local 6 s clips and a timeline of two 2 s rows; a narration SRT of
    /// the given cue texts (one per second) when any are given.
    /// </summary>
    private static (Workspace Ws, FcProject Project) NewProject(params string[] cues)
    {
        var dir = TestEnvironment.NewFolder();
        Directory.CreateDirectory(Path.Combine(dir, "Sources"));
        TestEnvironment.MakeClip(Path.Combine(dir, "Sources", "a.mp4"), 6);
        // Clip b is made without an audio track.
        TestEnvironment.MakeClip(Path.Combine(dir, "Sources", "b.mp4"), 6, audio: false);
        // Row s1 plays source a from 1 s for 2 s with TimelineStart left unset; row s2 plays
        // source b from 2 s on the timeline.
        var project = new FcProject
        {
            ProjectName = "Film",
            Fps = 25,
            Sources =
            {
                new FcSource { Id = "a", Title = "Alpha", LocalFile = "Sources/a.mp4", MinHeight = 0 },
                new FcSource { Id = "b", Title = "Beta", LocalFile = "Sources/b.mp4", MinHeight = 0 },
            },
            Timeline =
            {
                new FcTimelineItem { Id = "s1", Name = "Opening", SourceId = "a", SourceStart = 1, Duration = 2 },
                new FcTimelineItem { Id = "s2", Name = "Second", SourceId = "b", TimelineStart = 2, Duration = 2 },
            }
        };
        if (cues.Length > 0)
        {
            // Cue i runs from i to i+1 seconds; for i = 2 the block is "3", "00:00:02,000 -->
            // 00:00:03,000", the text and a blank separator.
            File.WriteAllLines(Path.Combine(dir, "narration.srt"), cues.SelectMany((text, i) => new[]
            {
                (i + 1).ToString(), $"00:00:{i:00},000 --> 00:00:{i + 1:00},000", text, ""
            }));
            project.Subtitles = "narration.srt";
        }
        var file = Path.Combine(dir, "Film.ftproject");
        FcJson.Save(file, project);
        return (new Workspace(file), project);
    }

    [Fact]
    public async Task Review_server_serves_the_session_page_and_its_api_from_marker_to_applied_candidate()
    {
        var (ws, project) = NewProject();
        project.Timeline[0].VisualContract = EditorialVerificationService.InferContract("The hero jumps over the wall.");
        FcJson.Save(ws.ProjectFile, project);
        await new SceneAnalysisService(ws, _ => { }).AnalyzeRenderReadyAsync(project);
        // The false argument keeps the session local, unlike the public-share test, which passes
        // true and gets a PublicUrl.
        var summary = await ReviewSessionService.CreateAsync(ws, project, false, 24, CancellationToken.None);
        Assert.StartsWith("http://127.0.0.1:", summary.LocalUrl);
        using var http = new HttpClient();

        var page = await http.GetStringAsync(summary.LocalUrl);
        Assert.Contains("Film", page);
        var state = await http.GetFromJsonAsync<JsonElement>(summary.LocalUrl + "/state");
        Assert.Equal(["s1", "s2"], state.GetProperty("timeline").EnumerateArray().Select(x => x.GetProperty("segmentId").GetString()));
        Assert.True(state.GetProperty("timeline")[0].GetProperty("browseAvailable").GetBoolean());

        // "Review now" starts the alternative search, which prepares cards from the local Scene Analysis.
        var mark = await http.PostAsJsonAsync(summary.LocalUrl + "/mark", new { Time = 0.5, Note = "show another moment", ReviewNow = true });
        var markerId = (await mark.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("markerId").GetString()!;
        JsonElement marker = default;
        // Polls the state every 500 ms, at most 120 times or about a minute, until the search ends
        // as completed or failed.
        for (var i = 0; i < 120; i++)
        {
            await Task.Delay(500);
            marker = (await http.GetFromJsonAsync<JsonElement>(summary.LocalUrl + "/state")).GetProperty("markers")[0];
            if (marker.GetProperty("searchState").GetString() is "completed" or "failed") break;
        }
        Assert.Equal("completed", marker.GetProperty("searchState").GetString());
        var candidates = marker.GetProperty("candidates").EnumerateArray().ToList();
        Assert.True(candidates.Count >= 2, marker.ToString());
        // Each card lasts about 2 s, the length of the marked row.
        Assert.All(candidates, c => Assert.Equal(2, c.GetProperty("durationSeconds").GetDouble(), 1));
        var (rejected, chosen) = (candidates[0].GetProperty("candidateId").GetString(), candidates[1]);

        var reject = await http.PostAsJsonAsync(summary.LocalUrl + "/decision", new { MarkerId = markerId, CandidateId = rejected, Action = "reject" });
        Assert.Equal(HttpStatusCode.OK, reject.StatusCode);
        // The rejection is saved to the session queue, read straight from the workspace.
        Assert.Equal("rejected", ReviewSessionService.GetQueue(ws, false).Markers[0].Candidates.Single(x => x.CandidateId == rejected).Decision);

        // Pending count before approval, so the drop by one can be checked after the candidate is
        // applied.
        var pending = ReviewSessionService.GetQueue(ws, true).PendingCount;
        var chosenId = chosen.GetProperty("candidateId").GetString();
        var apply = await http.PostAsJsonAsync(summary.LocalUrl + "/decision", new { MarkerId = markerId, CandidateId = chosenId, Action = "approve" });
        var applied = await apply.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(applied.GetProperty("applied").GetBoolean(), applied.ToString());
        var saved = ProjectDocument.Load(ws.ProjectFile).RenderProject!.Timeline[0];
        // Approving writes the card's source id and start into the saved timeline row s1.
        Assert.Equal((chosen.GetProperty("sourceId").GetString(), chosen.GetProperty("sourceStartSeconds").GetDouble()), (saved.SourceId, saved.SourceStart));
        var queue = ReviewSessionService.GetQueue(ws, true);
        Assert.Equal(("applied", chosenId, pending - 1), (queue.Markers[0].Status, queue.Markers[0].ApprovedCandidateId, queue.PendingCount));

        // The session token is the URL's last segment; an unknown token gives 404 and an unknown
        // action gives 400.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(summary.LocalUrl[..summary.LocalUrl.LastIndexOf('/')] + "/no-such-session/state")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync(summary.LocalUrl + "/decision", new { MarkerId = markerId, CandidateId = rejected, Action = "shrug" })).StatusCode);
    }

    [Fact]
    public async Task Public_share_runs_on_the_tunnel_stand_in_and_serves_the_review_page_through_it()
    {
        var (ws, project) = NewProject();
        // Saved integration settings point the tunnel client at the file McpBridge.RepoFile
        // resolves under stubs/tunnel-client, so the public URL is another local address.
        new ChatGptIntegrationSettings { TunnelClientPath = McpBridge.RepoFile("stubs", "tunnel-client", "tunnel-client") }.Save();

        var summary = await ReviewSessionService.CreateAsync(ws, project, true, 24, CancellationToken.None);

        Assert.StartsWith("http://127.0.0.1:", summary.PublicUrl);
        Assert.NotEqual(summary.LocalUrl, summary.PublicUrl);
        using var http = new HttpClient();
        Assert.Contains("Film", await http.GetStringAsync(summary.PublicUrl));
        // A byte range of 0-99 must come back as 206 Partial Content with exactly 100 bytes
        // through the public address.
        var range = new HttpRequestMessage(HttpMethod.Get, summary.PublicUrl + "/video") { Headers = { Range = new(0, 99) } };
        var part = await http.SendAsync(range);
        Assert.Equal((HttpStatusCode.PartialContent, 100L), (part.StatusCode, part.Content.Headers.ContentLength));
    }

    [Fact]
    public async Task Online_search_prepares_a_remote_candidate_from_a_supplied_url()
    {
        var (ws, project) = NewProject();
        // Serves a temporary folder over local HTTP, and the 8 s remote clip is written into it.
        await using var server = await LocalFileServer.StartAsync();
        TestEnvironment.MakeClip(Path.Combine(server.Folder, "remote.mp4"), 8);
        // The search needs only the session token, the last segment of the local URL.
        var token = (await ReviewSessionService.CreateAsync(ws, project, false, 24, CancellationToken.None)).LocalUrl.Split('/').Last();
        var marker = ReviewSessionService.AddMarkerForSegment(ws, "s2", "more action");

        var added = await new ReviewOnlineCandidateSearchService(ws, new ToolLocator(TestEnvironment.NewFolder()), _ => { })
            .SearchAndPrepareAsync(token, marker.MarkerId, project, project.Timeline[1], 2, CancellationToken.None, server.Url("remote.mp4"), true);

        // Two cards are prepared from the one URL, both keeping it as their remote source, with
        // previews over 1.5 s and increasing source starts.
        Assert.Equal(2, added);
        var cards = ReviewSessionService.GetQueue(ws, true).Markers.Single().Candidates;
        Assert.All(cards, c => Assert.Equal(server.Url("remote.mp4"), c.RemoteSourceUrl));
        Assert.All(cards, c => Assert.True(File.Exists(c.PreviewFile) && c.DurationSeconds > 1.5));
        Assert.True(cards[0].SourceStartSeconds < cards[1].SourceStartSeconds);
    }

    [Fact]
    public async Task Scene_analysis_publishes_its_package_and_reuses_the_cached_windows()
    {
        var (ws, project) = NewProject();
        var log = new List<string>();
        // Only source a is analysed, so the index holds a single window.
        var first = await new SceneAnalysisService(ws, log.Add).AnalyzeRenderReadyAsync(project, ["a"]);

        var index = JsonSerializer.Deserialize<SceneAnalysisIndex>(File.ReadAllText(Path.Combine(first.Directory, "scene_index.json")), FcJson.Options)!;
        var window = Assert.Single(index.Windows);
        Assert.Equal("a", window.SourceId);
        Assert.All(window.Sheets, s => Assert.True(new Bitmap(Path.Combine(first.Directory, s.File)).Width > 0));
        // The planned sample count equals the number of cells across all sheets.
        Assert.Equal(window.PlannedSamples, window.Sheets.Sum(s => s.Cells.Count));
        // The bridge folder's latest_scene_analysis_dir.txt holds the package folder relative to
        // that bridge folder.
        Assert.Equal(first.Directory, Path.Combine(ws.InternalDir, "bridge", File.ReadAllText(Path.Combine(ws.InternalDir, "bridge", "latest_scene_analysis_dir.txt"))));

        // A second run publishes a new package folder but logs that it reused the cached analysis;
        // an unknown source id throws.
        var second = await new SceneAnalysisService(ws, log.Add).AnalyzeRenderReadyAsync(project, ["a"]);
        Assert.NotEqual(first.Directory, second.Directory);
        Assert.Contains(log, x => x.Contains("reusing completed cached analysis"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SceneAnalysisService(ws, log.Add).AnalyzeRenderReadyAsync(project, ["nope"]));
    }

    [Fact]
    public async Task Auto_match_fills_a_review_candidate_from_the_local_scene_analysis_and_skips_rejected_footage()
    {
        var (ws, project) = NewProject();
        var row = project.Timeline[1];
        // Row s2 uses source b, but its contract also allows source a, the only analysed source.
        row.VisualContract = EditorialVerificationService.InferContract("The hero kicks the crate open.");
        row.VisualContract.AllowedSourceIds.Add("a");
        await new SceneAnalysisService(ws, _ => { }).AnalyzeRenderReadyAsync(project, ["a"]);

        var result = await new EditorialAutoMatchService(ws, new ToolLocator(TestEnvironment.NewFolder()), _ => { }).RunAsync(project, CancellationToken.None);

        Assert.Equal((1, 1, 0), (result.TotalContracts, result.NeedsReview, result.AutomaticallyAccepted));
        Assert.True(result.ProjectChanged && File.Exists(result.ReportFile));
        var match = ProjectDocument.Load(ws.ProjectFile).RenderProject!.Timeline[1].EditorialAutoMatch!;
        Assert.Equal(("review", "a"), (match.Status, match.CandidateSourceId));
        Assert.True(File.Exists(match.EventReportPath) && Directory.Exists(match.ForensicScanPath));
        // The proposal is recorded on the row's EditorialAutoMatch for review; the row itself
        // still plays source b.
        Assert.Equal("b", row.SourceId);

        // Every moment of the only allowed source rejected: nothing is left to propose.
        row.EditorialCandidateHistory.Add(new FcEditorialCandidateDecision { SourceId = "a", OriginalSourceId = "a", OriginalSourceStart = 0, OriginalSourceEnd = 6 });
        var again = await new EditorialAutoMatchService(ws, new ToolLocator(TestEnvironment.NewFolder()), _ => { }).RunAsync(project, CancellationToken.None);
        Assert.Equal(1, again.Unresolved);
    }

    [Fact]
    public void Contracts_are_inferred_from_narration_and_the_preflight_reports_missing_proof_and_source_scope()
    {
        // Three 1 s cues: s1 spans 0-2 s and takes the first two sentences, while the third, at
        // 2-3 s, falls to s2.
        var (ws, project) = NewProject("He throws the bomb at the gate.", "The valley is quiet at dawn.", "Calm fields.");
        var kick = EditorialVerificationService.InferContract("Link throws the bomb at the gate.");
        // An action verb with an object and an actor yields a Demo role, while a sentence with no
        // action falls back to Broll.
        Assert.Equal(("throw", "bomb", "Link", VisualRolePolicy.Demo), (kick.RequiredAction, kick.ObjectTarget, kick.Actor, kick.VisualRole));
        Assert.Equal(VisualRolePolicy.Broll, EditorialVerificationService.InferContract("The fire was warm.").VisualRole);

        var service = new EditorialVerificationService(ws, new ToolLocator(), _ => { });
        // Contracts are created only for rows without one: two the first time, none on the repeat.
        Assert.Equal(2, service.GenerateMissingContracts(project, false));
        Assert.Equal("He throws the bomb at the gate. The valley is quiet at dawn.", project.Timeline[0].VisualContract!.NarrationText);
        Assert.Equal(0, service.GenerateMissingContracts(project, false));

        // Raising s1 to Evidence makes its literal action need proof, and forbidding source b on
        // s2, which plays b, breaks its source scope; both show up as errors.
        project.Timeline[0].VisualContract!.VisualRole = VisualRolePolicy.Evidence;
        project.Timeline[1].VisualContract!.ForbiddenSourceIds.Add("b");
        var report = service.AnalyzeAsync(project, ws.LoadState(), false, CancellationToken.None).GetAwaiter().GetResult();
        Assert.Equal((2, 1), (report.ContractCount, report.LiteralActionContractCount));
        Assert.Contains(report.Issues, x => x is { Severity: "ERROR", Area: "Literal action", SegmentId: "s1" });
        Assert.Contains(report.Issues, x => x is { Severity: "ERROR", Area: "Source scope", SegmentId: "s2" });
    }

    [Fact]
    public async Task Alignment_review_renders_a_sheet_for_cues_one_to_eight()
    {
        // Nine 1 s cues over a 9 s rendered preview; cue 1 (1-2 s) maps to s1 and cue 2 (2-3 s)
        // maps to s2.
        var (ws, project) = NewProject(Enumerable.Range(1, 9).Select(i => $"Cue number {i}.").ToArray());
        Directory.CreateDirectory(ws.OutputDir);
        TestEnvironment.MakeClip(Path.Combine(ws.OutputDir, "Film_preview.mp4"), 9);
        var service = new McpAlignmentReviewService(ws, new ToolLocator(), _ => { });

        var cues = service.BuildCues(project);
        Assert.Equal(9, cues.Count);
        Assert.Equal(["s1", "s2"], cues[1].SegmentIds.Concat(cues[2].SegmentIds));

        // Asking for 20 cues from index 1 returns 8 of the 9, starting at 1, on one sheet.
        var (path, start, count, total) = await service.CreateRenderedSheetAsync(project, 1, 20, CancellationToken.None);
        Assert.Equal((1, 8, 9), (start, count, total));
        using var sheet = new Bitmap(path);
        // The sheet is 1800 px wide and 92 + 8 × 300 + 16 = 2508 px tall for 8 cues.
        Assert.Equal((1800, 92 + 8 * 300 + 16), (sheet.Width, sheet.Height));
    }

    [Fact]
    public void High_risk_queue_holds_literal_claims_until_their_encoded_pixels_are_verified()
    {
        var (ws, project) = NewProject("The hero kicks the crate open.", "Quiet valley.", "More valley.");
        project.Timeline[0].VisualContract = EditorialVerificationService.InferContract("The hero kicks the crate open.");
        project.Timeline[1].VisualContract = new FcVisualContract { NarrationText = "More valley." };
        var review = new ProductionReviewService(ws, new ToolLocator(), _ => { });

        // Only s1 enters the queue: its literal kick is tier A awaiting preview at 0.5 s. The s2
        // contract has no action, so it is left out even with tier B included.
        var queue = review.BuildHighRiskQueue(project, includeVerified: false, includeTierB: true);
        var row = Assert.Single(queue.Rows);
        Assert.Equal(("s1", "A", "needs_preview", 0.5), (row.SegmentId, row.RiskTier, row.Status, row.ProbeTime));

        Directory.CreateDirectory(ws.OutputDir);
        TestEnvironment.MakeClip(Path.Combine(ws.OutputDir, "Film_preview.mp4"), 4);
        // Recording a rendered verification at 0.5 s on the 4 s preview clears s1, leaving no rows
        // and nothing pending.
        new EditorialDirectorService(ws, new ToolLocator(), _ => { }).MarkRenderedVerified(project, project.Timeline[0], 0.5, "kick visible");
        queue = review.BuildHighRiskQueue(project, includeVerified: false, includeTierB: true);
        Assert.Equal((0, 0), (queue.Total, queue.PendingCount));
        Assert.Contains("clear", queue.NextStep);
    }

    [Fact]
    public async Task Strict_visual_qa_counts_claims_it_cannot_prove_as_unavailable_and_blocks_the_final_build()
    {
        var (ws, project) = NewProject("The hero kicks the crate open.", "Quiet valley.");
        project.StrictVisualQa = true;
        var qa = new StrictVisualQaService(ws, new ToolLocator(), _ => { });
        // Strict QA refreshes one contract from the narration.
        Assert.Equal(1, qa.RefreshStrictContracts(project));
        Directory.CreateDirectory(ws.OutputDir);
        var preview = TestEnvironment.MakeClip(Path.Combine(ws.OutputDir, "Film_preview.mp4"), 4);

        var result = await qa.VerifyRenderedAsync(project, preview, CancellationToken.None);

        // Both rows are checked but neither can be proven on the plain test clip, so both count as
        // unavailable and none as passed.
        Assert.Equal((2, 0, 2), (result.Checked, result.Passed, result.Unavailable));
        Assert.False(result.AllPassed);
        Assert.Contains(result.Rows, x => x.SegmentId == "s1" && x.Reason.Contains("kick"));
        // Claims left unproven block the final build with a whole-video blocker.
        Assert.Contains(await qa.GetFinalBlockersAsync(project, CancellationToken.None), x => x.Contains("whole-video"));
    }

    [Fact]
    public void Presentation_review_flags_a_slideshow_of_text_cards_and_passes_a_clean_project()
    {
        var (ws, project) = NewProject();
        // The two-clip project has no presentation issues; a 3 s text card appended at 4 s
        // triggers a Visual rhythm warning.
        Assert.Empty(new PresentationQualityService(ws).Analyze(project).Issues);

        project.Timeline.Add(new FcTimelineItem { Id = "t1", Type = "text", Text = "Chapter one", TimelineStart = 4, Duration = 3 });
        var report = new PresentationQualityService(ws).Analyze(project);
        Assert.Contains(report.Issues, x => x is { Severity: "WARNING", Area: "Visual rhythm" });
        Assert.Equal(1, report.TextCardCount);
    }
}
