/*
 * Builds replacement-clip candidates for one review marker by cutting preview clips out of local
 * source media around the requested source times. It loads the project's latest review session and
 * the marker, first stopping a competing background search when asked, and can retarget the marker
 * to a specific panel before anything is cleared. It then derives clip durations from the marker's
 * playback speed, assembles positive and rejected visual phrases from the visual contract and the
 * marker note, and encodes each input with FFmpeg. Clips that encode short or, when filtering is
 * on, fail the pixel check are deleted. The session is saved after each accepted clip and once
 * more at the end, and the accepted count is returned.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelleTro;

public static partial class ReviewSessionService
{
    public static async Task<int> ProbePanelCandidatesForProjectAsync(
        Workspace ws,
        string markerId,
        IReadOnlyList<ReviewCandidateInput> inputs,
        double clipDuration,
        int panelIndexOverride,
        FcProject project,
        CancellationToken ct,
        bool cancelCompetingSearch = false,
        FcVisualContract? visualContractOverride = null,
        bool filterByVisualIntent = false,
        bool append = false,
        bool strictVisualProof = false,
        bool allowEmpty = false)
    {
        // Each lookup throws rather than returning, so every later step can rely on a session, its
        // file path and the marker all being present.
        var session = LoadLatestForProject(ws)
            ?? throw new InvalidOperationException("No Review Session exists for this project.");
        var path = FindSessionFile(session.Token)
            ?? throw new InvalidOperationException("Review session index is missing.");
        var marker = session.Markers.FirstOrDefault(m => m.MarkerId == markerId)
            ?? throw new KeyNotFoundException($"Review marker '{markerId}' was not found.");
        if (cancelCompetingSearch && ReviewCandidateSearchCoordinator.IsActive(session.Token, marker.MarkerId))
        {
            // A manual/specific request is the owner taking over. Stop and await
            // the current background job before snapshotting and rewriting so
            // candidates/rejections are not lost to two competing writers.
            ReviewCandidateSearchCoordinator.Stop(session.Token, marker.MarkerId);
            // Polls at most 100 times at 50 ms each, so the wait lasts about five seconds before
            // giving up.
            for (var i = 0; i < 100 && ReviewCandidateSearchCoordinator.IsActive(session.Token, marker.MarkerId); i++)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(50, ct).ConfigureAwait(false);
            }
            if (ReviewCandidateSearchCoordinator.IsActive(session.Token, marker.MarkerId))
                throw new InvalidOperationException(
                    "Automatic Review search did not stop in time; refusing to overwrite candidates concurrently.");

            // The previous search may have finished while it was being cancelled.
            var taken = LoadLatestForProject(ws)
                ?? throw new InvalidOperationException(
                    "Review Session disappeared while stopping automatic search.");
            // Session, path and marker are all reloaded, because the stopped job may have saved
            // candidates or state that the earlier snapshot does not hold.
            session = taken;
            path = FindSessionFile(session.Token)
                ?? throw new InvalidOperationException("Review session index is missing.");
            marker = session.Markers.FirstOrDefault(m => m.MarkerId == markerId)
                ?? throw new KeyNotFoundException(
                    $"Review marker '{markerId}' was not found after stopping automatic search.");
        }
        // Any value of zero or less keeps the marker's current target and its candidates
        // untouched.
        if (panelIndexOverride > 0)
        {
            // Change the measurement target in the same transaction that clears
            // candidates. Probing first and reselecting a panel afterward could
            // show/apply a whole-segment replacement for the wrong panel.
            var requestedRow = session.Timeline.FirstOrDefault(r => r.SegmentId == marker.SegmentId)
                ?? throw new InvalidOperationException($"Review timeline row '{marker.SegmentId}' was not found.");
            // Panels are matched on their Index value, not on their position in the list.
            var requestedPanel = requestedRow.Panels.FirstOrDefault(p => p.Index == panelIndexOverride)
                ?? throw new InvalidOperationException($"Panel {panelIndexOverride} does not exist in '{marker.SegmentId}'.");
            // For example, a row from 10 s to 16 s gives a parent of 6 s; a highlight start of 2 s
            // leaves 4 s on screen; without a highlight, a 3 s source at speed 1.5 shows for 2 s,
            // capped at 6 s.
            var parentDuration = Math.Max(0.001, requestedRow.End - requestedRow.Start);
            var displayedSpeed = requestedPanel.Speed > 0 ? requestedPanel.Speed : 1.0;
            var displayedPanelDuration = parentDuration;
            if (requestedPanel.HighlightStart is not null)
                displayedPanelDuration = Math.Max(0.001, parentDuration - Math.Clamp(requestedPanel.HighlightStart.Value, 0, parentDuration));
            else if (requestedPanel.SourceDuration is > 0.0005)
                displayedPanelDuration = Math.Min(parentDuration, requestedPanel.SourceDuration.Value / displayedSpeed);
            marker.PanelIndex = requestedPanel.Index;
            marker.PanelLabel = requestedPanel.Label;
            marker.TargetKind = "panel";
            marker.ParentSegmentDurationSeconds = parentDuration;
            marker.ReplacementDurationSeconds = Math.Max(0.001, displayedPanelDuration);
            marker.PlaybackSpeed = displayedSpeed;
            // Source seconds needed are the displayed seconds times the speed, so 2 s shown at
            // 1.5x needs 3 s of source.
            marker.RequiredSourceDurationSeconds = marker.ReplacementDurationSeconds * displayedSpeed;
            marker.CurrentSourceId = requestedPanel.SourceId;
            marker.CurrentSourceStartSeconds = requestedPanel.SourceStart;
            // Clearing here belongs to the same retargeting step, so candidates cut for the
            // previous panel cannot survive under the new target.
            marker.Candidates.Clear();
            marker.ApprovedCandidateId = "";
            marker.Status = "alternatives_requested";
        }
        // 3.5 s is used when the marker has no replacement duration of its own.
        var fallbackSegmentDuration = marker.ReplacementDurationSeconds > 0
            ? marker.ReplacementDurationSeconds
            : 3.5;
        // An explicit clip duration wins; either value is clamped to 0.5–20 s, so a request of 30
        // s becomes 20 s and no request with no marker duration becomes 3.5 s.
        var duration = clipDuration > 0
            ? Math.Clamp(clipDuration, 0.5, 20.0)
            : Math.Clamp(fallbackSegmentDuration, 0.5, 20.0);
        var displaySpeed = marker.PlaybackSpeed > 0 ? marker.PlaybackSpeed : 1.0;
        // Search raw source time, then apply the same speed ramp used by the
        // actual cut. `duration` is continuous timeline duration; the extracted
        // preview is that duration multiplied by playbackSpeed.
        var sourceDuration = duration * displaySpeed;
        // This check runs after any panel retargeting, which has only changed the marker in memory
        // at that point, not on disk.
        if (inputs.Count == 0 || inputs.Count > 12)
            throw new ArgumentException("Provide 1-12 candidate options.");
        var tools = new ToolLocator(null);
        if (tools.FfmpegPath is null)
            throw new InvalidOperationException("FFmpeg is required to make mobile review candidate clips.");
        // Workspace state is read for the per-source local files recorded there, which take
        // priority when locating media in the loop.
        var state = ws.LoadState();
        var panelItem = project.Timeline.FirstOrDefault(t => t.Id == marker.SegmentId);
        // An override contract fully replaces the timeline item's contract instead of being merged
        // with it.
        var contract = visualContractOverride ?? panelItem?.VisualContract;
        var verifier = filterByVisualIntent ? new ReviewCandidateVisualVerifier(ws, tools, McpBridgeRuntime.Log) : null;
        var positiveTexts = new List<string>();
        if (!string.IsNullOrWhiteSpace(contract?.Actor)) positiveTexts.Add(contract.Actor);
        if (!string.IsNullOrWhiteSpace(contract?.RequiredAction)) positiveTexts.Add(contract.RequiredAction);
        if (!string.IsNullOrWhiteSpace(contract?.ObjectTarget)) positiveTexts.Add(contract.ObjectTarget);
        if (!string.IsNullOrWhiteSpace(contract?.RequiredContext)) positiveTexts.Add(contract.RequiredContext);
        positiveTexts.AddRange(contract?.MustShow?.Where(x => !string.IsNullOrWhiteSpace(x)) ?? Enumerable.Empty<string>());
        var sourceNote = marker.Note?.Trim() ?? "";
        // A note phrase such as "only the boss door" adds the words after "just"/"only", up to the
        // next period or semicolon, as positive text; the bomb pattern is tried only when this
        // does not match.
        var negativeDirect = Regex.Match(sourceNote, @"\b(?:just|only)\s+(?<p>[^.;]+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (negativeDirect.Success) positiveTexts.Add(negativeDirect.Groups["p"].Value.Trim());
        else
        {
            var bomb = Regex.Match(sourceNote,
                @"\b(?:set|setting|place|placing|use|using)\w*\s+(?:a\s+)?bomb\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (bomb.Success) positiveTexts.Add(bomb.Value.Trim());
        }
        var positiveVisualText = string.Join("; ",
            positiveTexts.Distinct(StringComparer.OrdinalIgnoreCase));
        // With no contract fields and no matching note phrase, the segment name becomes the
        // positive description.
        if (string.IsNullOrWhiteSpace(positiveVisualText)) positiveVisualText = marker.SegmentName;
        var rejectedVisuals = contract?.Reject?
            .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList() ?? new();
        // Lowercasing and collapsing every non-alphanumeric run to one space lets multi-word terms
        // such as "world map" and "do not want" match whatever punctuation the note used.
        var noteNorm = Regex.Replace(sourceNote.ToLowerInvariant(), "[^a-z0-9]+", " ");
        var hasNegativeCue = Regex.IsMatch(noteNorm,
            @"\b(no|without|avoid|avoiding|dont want|do not want|not in)\b");
        // Adds a rejected phrase when any of its terms appears as a whole word in the normalised
        // note; when the note contains a negation word anywhere, none of the keyword rejections
        // are added.
        void Reject(string phrase, params string[] terms)
        {
            if (hasNegativeCue) return;
            if (terms.Any(t => Regex.IsMatch(noteNorm, @"\b" + Regex.Escape(t) + @"\b")))
                rejectedVisuals.Add(phrase);
        }
        Reject("battle or combat", "battle", "battles", "combat", "fight");
        Reject("cutscene or dialogue", "cutscene", "cutscenes", "dialogue", "dialog");
        Reject("town, city, or village traversal", "town", "towns", "city", "cities", "village", "villages");
        Reject("world map", "world map", "overworld");
        Reject("menu or inventory", "menu", "menus", "inventory");
        var positive = positiveVisualText.ToLowerInvariant();
        // True when the positive text contains any of these words as a substring; the value is
        // only passed on to the verifier.
        var noBattles = new[] { "battle", "combat", "fight", "boss" }.Any(positive.Contains);
        // Hard proof is requested either explicitly by the contract or implicitly whenever the
        // contract names a required action.
        var hardProof = contract?.HardEvidenceRequired == true ||
            !string.IsNullOrWhiteSpace(contract?.RequiredAction);
        // Clips are written under a "candidates/<markerId>" folder beside the session file.
        var folder = Path.Combine(Path.GetDirectoryName(path)!, "candidates", marker.MarkerId);
        Directory.CreateDirectory(folder);
        // In append mode the existing candidates are kept, and acceptedCount starting from their
        // count makes new option numbers continue after them.
        var outList = append ? marker.Candidates.ToList() : new List<ReviewCandidateDocument>();
        var preexisting = outList.Count;
        var startedForSearch = Stopwatch.StartNew();
        var acceptedCount = preexisting;
        // Discard only the probed panel's prior attempt at the explicit
        // probe/row boundary. Preserve ready candidates across the individual
        // candidate-clip writes, and rebuild only after the full batch succeeds.
        if (!append)
        {
            marker.Candidates.Clear();
            marker.ApprovedCandidateId = "";
        }
        marker.SearchState = "searching";
        // The target counts existing candidates plus every input, and the first ETA assumes about
        // 4 s per input.
        marker.SearchTargetCount = acceptedCount + inputs.Count;
        marker.SearchReadyCount = outList.Count;
        marker.SearchEtaSeconds = inputs.Count * 4.0;
        marker.SearchMessage = $"Searching • {outList.Count}/{marker.SearchTargetCount} alternatives ready";
        // The start time is only set when empty, so an appended run keeps the original search
        // start.
        marker.SearchStartedUtc ??= DateTime.UtcNow;
        marker.SearchUpdatedUtc = DateTime.UtcNow;
        marker.Status = "candidates_searching";
        // Saving before the loop lets readers of the session file see the searching state before
        // the first clip is made.
        SaveSession(session, path);
        for (var inputIndex = 0; inputIndex < inputs.Count; inputIndex++)
        {
            var input = inputs[inputIndex];
            // The option number advances for every input, including ones skipped below, so skipped
            // inputs leave gaps in the numbering.
            var optionNumber = ++acceptedCount;
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(input.SourceId)) continue;
            var source = project.Sources.FirstOrDefault(s => s.Id == input.SourceId);
            if (source is null) continue;
            string? sourceMedia = null;
            // A local file recorded in workspace state is preferred; the resolver is only asked
            // when that file is absent or missing on disk.
            if (state.Sources.TryGetValue(input.SourceId, out var mobileHarvested) &&
                !string.IsNullOrWhiteSpace(mobileHarvested.LocalFile))
            {
                var media = ws.Resolve(mobileHarvested.LocalFile);
                if (File.Exists(media)) sourceMedia = media;
            }
            sourceMedia ??= SourceLocalMediaResolver.FindExistingMedia(ws, source);
            // Inputs without usable local media are skipped silently instead of failing the batch.
            if (string.IsNullOrWhiteSpace(sourceMedia) || !File.Exists(sourceMedia)) continue;

            // The window is centred on the requested time and clamped at zero, e.g. time 10 s with
            // 6 s of source starts at 7 s.
            var start = Math.Max(0, input.SourceTimeSeconds - sourceDuration / 2);
            // Ids take the form "c" plus a two-digit option number and six hex characters from a
            // new GUID, so repeated option numbers still get distinct files.
            var candidateId = $"c{optionNumber:00}_{Guid.NewGuid().ToString("N")[..6]}";
            var output = Path.Combine(folder, candidateId + ".mp4");
            var encodeAudioFilters = new List<string> { "asetpts=PTS-STARTPTS" };
            encodeAudioFilters.AddRange(BuildCandidateAtempoFilters(displaySpeed));
            // Seeking before -i cuts the source at the window start; the first -t reads
            // sourceDuration of source, setpts divides timestamps by the speed, the picture is
            // letterboxed into 854x480, and the final -t caps output at the timeline duration.
            var result = await new ProcessRunner(McpBridgeRuntime.Log).RunAsync(tools.FfmpegPath, new[]
            {
                "-hide_banner","-loglevel","error",
                "-ss", start.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture),
                "-t", sourceDuration.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture),
                "-i", sourceMedia,"-map","0:v:0","-map","0:a?",
                "-vf", (Math.Abs(displaySpeed - 1.0) > 0.0005
                    ? "setpts=(PTS-STARTPTS)/" + displaySpeed.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + ","
                    : "setpts=PTS-STARTPTS,") +
                    "scale=854:480:force_original_aspect_ratio=decrease,pad=854:480:(ow-iw)/2:(oh-ih)/2:black",
                "-af", string.Join(",", encodeAudioFilters),
                "-c:v","libx264","-preset","veryfast","-crf","25","-pix_fmt","yuv420p",
                "-c:a","aac","-b:a","128k",
                "-t",duration.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture),
                "-movflags","+faststart","-y",output
            }, ct).ConfigureAwait(false);

            // A non-zero exit or missing output skips the input without a log entry.
            if (result == 0 && File.Exists(output))
            {
                var realDuration = 0.0;
                // A failed probe leaves the duration at zero, which the next check then rejects.
                try { realDuration = (await new MediaProbeService(tools, McpBridgeRuntime.Log).ProbeAsync(output, ct).ConfigureAwait(false)).DurationSeconds; } catch { }
                // The clip may fall short by at most 0.25 s, so a 4 s target needs at least 3.75
                // s; for the 0.5 s minimum the floor is 0.25 s.
                if (realDuration <= 0 || realDuration < Math.Max(0.25, duration - 0.25))
                {
                    McpBridgeRuntime.Log($"Review candidate {candidateId} rejected: expected about {duration:0.###}s but encoded {realDuration:0.###}s.");
                    try { File.Delete(output); }
                    catch { }
                    continue;
                }
                var visualReason = "";
                if (verifier is not null)
                {
                    // The session is saved before verification so progress shows while the
                    // possibly slow pixel check runs.
                    marker.SearchMessage =
                        $"Checking candidate pixels {inputIndex + 1}/{inputs.Count} • {outList.Count}/{marker.SearchTargetCount} accepted";
                    marker.SearchUpdatedUtc = DateTime.UtcNow;
                    SaveSession(session, path);
                    var visual = await verifier.VerifyAsync(output, realDuration,
                        positiveVisualText, noBattles, hardProof, ct, rejectedVisuals).ConfigureAwait(false);
                    visualReason = visual.Reason;
                    // A verifier that is unavailable lets the clip through unless strict proof was
                    // requested, in which case it is rejected.
                    if ((visual.Available && !visual.Accepted) ||
                        (strictVisualProof && !visual.Available))
                    {
                        McpBridgeRuntime.Log($"Review candidate {candidateId} rejected by note/Visual Contract pixel gate: {visual.Reason}");
                        try { File.Delete(output); } catch { }
                        continue;
                    }
                }
                // The stored source time is clamped at zero while the source start reflects the
                // centred window, so both values can differ for the same candidate.
                var candidate = new ReviewCandidateDocument
                {
                    CandidateId = candidateId,
                    OptionNumber = optionNumber,
                    SourceId = input.SourceId,
                    SourceTimeSeconds = Math.Max(0, input.SourceTimeSeconds),
                    SourceStartSeconds = start,
                    SourceDurationSeconds = sourceDuration,
                    DurationSeconds = realDuration,
                    PlaybackSpeed = displaySpeed,
                    Label = string.IsNullOrWhiteSpace(input.Label) ? $"Option {optionNumber}" : input.Label.Trim(),
                    Note = string.Join(" • ", new[] { input.Note?.Trim() ?? "", visualReason }
                        .Where(x => !string.IsNullOrWhiteSpace(x))),
                    PreviewFile = output
                };
                // The candidate is passed to promotion before it is added to the marker's list.
                PromoteCandidateToCanonicalBrowsableSource(ws, project, candidate);
                outList.Add(candidate);
                // A copy of the list is assigned so the saved session holds every clip accepted so
                // far even if a later input throws or is cancelled.
                marker.Candidates = outList.ToList();
                marker.SearchReadyCount = outList.Count;
                // The ETA averages elapsed time over inputs processed, e.g. 10 s after 2 of 5
                // inputs gives 5 s each and 15 s left.
                var elapsedPerProbe = startedForSearch.Elapsed.TotalSeconds /
                    Math.Max(1, inputIndex + 1);
                marker.SearchEtaSeconds = Math.Max(
                    0,
                    elapsedPerProbe * Math.Max(0, inputs.Count - (inputIndex + 1)));
                marker.SearchUpdatedUtc = DateTime.UtcNow;
                marker.SearchMessage = $"{outList.Count}/{marker.SearchTargetCount} alternatives ready • searching";
                marker.Status = "candidates_searching";
                SaveSession(session, path);
            }
        }
        // With nothing accepted the marker is saved with a message first, so the failure is
        // recorded whether the method then returns zero or throws.
        if (outList.Count == 0)
        {
            marker.Candidates.Clear();
            marker.SearchReadyCount = 0;
            marker.SearchUpdatedUtc = DateTime.UtcNow;
            marker.SearchMessage = filterByVisualIntent
                ? "No local candidates survived the visual/note constraints."
                : "No candidate preview clips could be prepared.";
            SaveSession(session, path);
            if (allowEmpty) return 0;
            throw new InvalidOperationException("No candidate preview clips could be prepared. Candidate sources must have local production media.");
        }
        // On success the target count is reset to the accepted count, so the final ready and
        // target counts match even when inputs were skipped.
        marker.Candidates = outList;
        marker.ApprovedCandidateId = "";
        marker.SearchState = "completed";
        marker.SearchReadyCount = outList.Count;
        marker.SearchTargetCount = outList.Count;
        marker.SearchEtaSeconds = 0;
        marker.SearchUpdatedUtc = DateTime.UtcNow;
        marker.SearchMessage = $"{outList.Count} alternative{(outList.Count == 1 ? "" : "s")} ready";
        marker.Status = "candidates_ready";
        SaveSession(session, path);
        return outList.Count;
    }
}
