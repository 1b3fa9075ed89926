/*
 * Upscales selected project sources that are below their height floor and switches the project
 * over to the upscaled media. RunAsync loads the render-ready project and the workspace state and
 * keeps only sources that are pending review or shorter than their floor. Each of these is
 * upscaled into a sibling .quality_ai.mp4 and probed to confirm it reaches the floor. Only after
 * every item passes does the method back up the project file, create or reuse a derived source per
 * output, repoint timeline items and panels to it, and save the state and then the project.
 */
namespace WelleTro;

/// <summary>
/// Safety-first MCP counterpart to Source Quality -> AI Rescue. It verifies the media
/// floor, creates high-resolution derived production media, and remaps the
/// whole Timeline before saving so preview/export never receives below-minimum source.
/// </summary>
public sealed class McpQualityAiRescueService
{
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;

    public McpQualityAiRescueService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
    }

    /// <summary>
    /// The progress callback receives the 1-based item number, the pending count, a label and an
    /// overall fraction from 0 to 1.
    /// </summary>
    public async Task<string> RunAsync(
        IReadOnlyCollection<string> sourceIds,
        AiUpscaleProfile profile,
        CancellationToken ct,
        Action<int, int, string, double>? progress = null)
    {
        if (sourceIds.Count == 0)
        {
            throw new ArgumentException("At least one source ID is required.", nameof(sourceIds));
        }
        // Checked before anything is loaded, so a missing upscaler fails without touching the
        // project.
        if (_tools.RealEsrganPath is null)
        {
            throw new InvalidOperationException("Real-ESRGAN is required. Run Settings -> Setup / Update Tools first.");
        }

        ProjectDocument document = ProjectDocument.Load(_workspace.ProjectFile);
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
        {
            throw new InvalidOperationException("AI quality rescue requires a render-ready project.");
        }
        FcProject project = document.RenderProject;
        FcProjectState state = _workspace.LoadState();

        // Ids match case-insensitively and every requested id must exist. Duplicate ids in
        // sourceIds still select each project source once, because the filter runs over
        // project.Sources.
        var selected = project.Sources
            .Where(x => sourceIds.Contains(x.Id, StringComparer.OrdinalIgnoreCase))
            .ToList();
        string[] missing = sourceIds.Where(id => selected.All(x => !string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (missing.Length > 0)
        {
            throw new KeyNotFoundException("Unknown project source(s): " + string.Join(", ", missing));
        }

        var pending = new List<(FcSource Source, FcSourceState State, string File, int RequiredHeight)>();
        foreach (FcSource source in selected)
        {
            // Every selected source must have state and an existing local file, even one that will
            // turn out not to need rescue, because these checks run before the pending decision.
            if (!state.Sources.TryGetValue(source.Id, out FcSourceState? sourceState))
            {
                throw new InvalidOperationException($"Quality-review source '{source.Id}' has no local production-media state.");
            }
            string localFile = _workspace.Resolve(sourceState.LocalFile);
            if (!File.Exists(localFile))
            {
                throw new FileNotFoundException($"Quality-review source '{source.Id}' is missing.", localFile);
            }
            // The floor is the larger of the source and project minimums: a MinHeight of 480 with
            // a project minimum of 720 gives 720. When both are 0, only QualityReviewPending can
            // select the source.
            int requiredHeight = Math.Max(source.MinHeight, project.QualityRules.MinimumSourceHeight);
            // An unknown height of 0 never triggers rescue by itself; only the review flag can
            // select such a source.
            if (source.QualityReviewPending || (requiredHeight > 0 && sourceState.Height > 0 && sourceState.Height < requiredHeight))
            {
                pending.Add((source, sourceState, localFile, requiredHeight));
            }
        }

        if (pending.Count == 0)
        {
            // Treat retries and stale Desktop snapshots as idempotent. A source that already
            // satisfies Settings -> Production Quality (and isn't explicitly pending review)
            // needs no replacement.
            return "Selected source(s) already meet project quality; no AI rescue was needed.";
        }

        var prepared = new List<(FcSource Source, FcSourceState State, string DerivedFile, ProbeInfo Probe, int RequiredHeight)>();
        var upscaler = new AiVideoUpscaleService(_tools, _log);
        var probe = new MediaProbeService(_tools, _log);
        for (int index = 0; index < pending.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var item = pending[index];
            // Such an item is not added to prepared, so it gets no derived source. The later loop
            // over pending also clears its flags.
            if (item.State.Height >= item.RequiredHeight)
            {
                // A retry after a metadata-only interruption is already production-valid.
                item.Source.QualityReviewPending = false;
                item.Source.AllowBelowMinimum = false;
                continue;
            }

            string directory = Path.GetDirectoryName(item.File)!;
            // The output sits next to the input, for example clip.mp4 becomes clip.quality_ai.mp4.
            // A retry reuses the same path, which the Resume mode and the path-based source reuse
            // both depend on.
            string output = Path.Combine(directory, Path.GetFileNameWithoutExtension(item.File) + ".quality_ai.mp4");
            // Doubling is used when it reaches the floor. For example, 300p needing 720p gives
            // 600p, which is short, so the 2160p target is used.
            var target = item.State.Height * 2 < item.RequiredHeight
                ? AiVideoUpscaleTarget.UltraHd2160
                : AiVideoUpscaleTarget.DoubleSize;
            // Reports each item's start as index over count, so item 2 of 4 starts at 0.25.
            progress?.Invoke(index + 1, pending.Count, item.Source.Id, (double)index / pending.Count);
            // Copies the loop counter, because the lambda captures variables, and the shared
            // for-loop variable would otherwise reflect a later index when the callback runs.
            int localIndex = index;
            var itemProgress = new Progress<AiVideoUpscaleProgress>(p =>
            {
                // Blends the finished items with the current item's percent: index 1 of 4 at 50%
                // gives (1 + 0.5) / 4 = 0.375, clamped to 0..1.
                double fraction = Math.Clamp((localIndex + p.OverallPercent / 100.0) / pending.Count, 0, 1);
                progress?.Invoke(localIndex + 1, pending.Count, item.Source.Id + " - " + p.Stage, fraction);
            });
            await upscaler.UpscaleAsync(
                item.File,
                output,
                profile,
                target,
                ct,
                itemProgress,
                AiUpscaleResumeMode.Resume,
                item.RequiredHeight).ConfigureAwait(false);

            ProbeInfo created = await probe.ProbeAsync(output, ct).ConfigureAwait(false);
            // Trusts the probe rather than the chosen target. A short output throws here, before
            // the backup or any save, so the project on disk stays unchanged.
            if (created.Height < item.RequiredHeight)
            {
                throw new InvalidOperationException($"AI quality rescue for '{item.Source.Id}' produced {created.Height}p, below required {item.RequiredHeight}p.");
            }
            prepared.Add((item.Source, item.State, output, created, item.RequiredHeight));
        }

        System.IO.Directory.CreateDirectory(_workspace.BackupsDir);
        string stem = Path.GetFileNameWithoutExtension(_workspace.ProjectFile);
        string extension = Path.GetExtension(_workspace.ProjectFile);
        string backup = Path.Combine(_workspace.BackupsDir, $"{stem}_BEFORE_MCP_QUALITY_AI_{DateTime.Now:yyyyMMdd_HHmmss_fff}{extension}");
        // The backup name carries local time to the millisecond, and overwrite allows a same-named
        // copy to be replaced.
        File.Copy(_workspace.ProjectFile, backup, overwrite: true);

        int replacedSources = 0;
        int remappedItems = 0;
        foreach (var result in prepared)
        {
            // Stored relative to the workspace root with forward slashes, matching the form
            // NormalizeRelativePath compares against.
            string relative = Path.GetRelativePath(_workspace.Root, result.DerivedFile).Replace('\\', '/');
            FcSource derived = CreateOrReuseAiSource(project, state, result.Source, result.State, relative, result.Probe, result.RequiredHeight, profile);
            if (!string.Equals(derived.Id, result.Source.Id, StringComparison.OrdinalIgnoreCase))
            {
                // Counts timeline items changed, not individual panel references, so an item with
                // three matching panels adds 1.
                remappedItems += RemapEveryTimelineReference(project, result.Source.Id, derived.Id);
                replacedSources++;
                result.Source.QualityReviewPending = false;
                result.Source.AllowBelowMinimum = false;
                result.Source.Notes = AppendNote(result.Source.Notes, $"Superseded by AI-upscaled derived source '{derived.Id}'.");
            }
        }

        // Pending sources that needed no upscale (already tall enough) are cleared here, without
        // remapping.
        foreach (var (source, _, _, _) in pending.Where(x => prepared.All(p => !string.Equals(p.Source.Id, x.Source.Id, StringComparison.OrdinalIgnoreCase))))
        {
            source.QualityReviewPending = false;
            source.AllowBelowMinimum = false;
        }

        // State is saved before the project, so the new derived source ids are already present in
        // state when the project that references them is written.
        _workspace.SaveState(state);
        FcJson.Save(_workspace.ProjectFile, project);
        progress?.Invoke(pending.Count, pending.Count, "Complete", 1);
        string profileName = profile switch
        {
            AiUpscaleProfile.AnimeSprite => "Fast 2D / Anime",
            AiUpscaleProfile.GameFidelity => "Game – Fidelity / UI Safe",
            _ => "Best Quality",
        };
        return $"AI quality rescue complete for {prepared.Count} source(s) using {profileName}. Created/reused {replacedSources} production-ready AI source(s), remapped {remappedItems} Timeline/panel reference(s), and did not approve below-minimum media. Backup: {Path.GetFileName(backup)}.";
    }

    /// <summary>
    /// Reuses an existing source, other than the original, whose LocalFile equals the output path
    /// after slash and whitespace normalization (case-insensitive); otherwise creates one. A new id
    /// uses the larger of required and probed height: "intro" with 720 required and a 1080 probe
    /// gives "intro__ai_1080p", then "intro__ai_1080p_2" if that is taken. In both cases the state
    /// entry is replaced from the probe.
    /// </summary>
    private static FcSource CreateOrReuseAiSource(
        FcProject project,
        FcProjectState state,
        FcSource source,
        FcSourceState sourceState,
        string relativeOutput,
        ProbeInfo info,
        int requiredHeight,
        AiUpscaleProfile profile)
    {
        FcSource? existing = project.Sources.FirstOrDefault(x =>
            !string.Equals(x.Id, source.Id, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(x.LocalFile) &&
            string.Equals(NormalizeRelativePath(x.LocalFile), NormalizeRelativePath(relativeOutput), StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            string baseId = $"{source.Id}__ai_{Math.Max(requiredHeight, info.Height)}p";
            string id = baseId;
            int suffix = 2;
            while (project.Sources.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)))
            {
                id = $"{baseId}_{suffix++}";
            }
            // The lineage fields are copied from the original source's own values, not set to its
            // id. The new source is inserted directly after the original so the list keeps related
            // sources together.
            existing = new FcSource
            {
                Id = id,
                Title = string.IsNullOrWhiteSpace(source.Title) ? source.Id + " - AI upscaled" : source.Title + " - AI upscaled",
                Url = source.Url,
                LocalFile = relativeOutput,
                Credit = source.Credit,
                CreditUrl = source.CreditUrl,
                PreferredHeight = Math.Max(source.PreferredHeight, info.Height),
                MinHeight = source.MinHeight,
                AllowBelowMinimum = false,
                QualityReviewPending = false,
                DerivedFromSourceId = source.DerivedFromSourceId,
                DerivedRangeStart = source.DerivedRangeStart,
                DerivedRangeEnd = source.DerivedRangeEnd,
                OriginalSourceId = source.OriginalSourceId,
                OriginalRangeStart = source.OriginalRangeStart,
                OriginalRangeEnd = source.OriginalRangeEnd,
                LocalTimeOrigin = source.LocalTimeOrigin,
                Notes = AppendNote(source.Notes, $"AI-upscaled MCP quality rescue to {info.Height}p (required >={requiredHeight}p) using {(profile == AiUpscaleProfile.AnimeSprite ? "Fast 2D / Anime" : profile == AiUpscaleProfile.GameFidelity ? "Game – Fidelity / UI Safe" : "Best Quality")}."),
            };
            int insertion = project.Sources.FindIndex(x => string.Equals(x.Id, source.Id, StringComparison.OrdinalIgnoreCase));
            if (insertion >= 0)
            {
                project.Sources.Insert(insertion + 1, existing);
            }
            else
            {
                project.Sources.Add(existing);
            }
        }
        else
        {
            // A reused source keeps its id, title and notes; only the path and the two quality
            // flags are reset.
            existing.LocalFile = relativeOutput;
            existing.QualityReviewPending = false;
            existing.AllowBelowMinimum = false;
        }

        // The state entry is replaced, not merged, with the probed dimensions and the current UTC
        // time; only SourceUrl carries over from the original's state.
        state.Sources[existing.Id] = new FcSourceState
        {
            LocalFile = relativeOutput,
            DownloadedUtc = DateTime.UtcNow,
            DurationSeconds = info.DurationSeconds,
            Width = info.Width,
            Height = info.Height,
            Fps = info.Fps,
            SourceUrl = sourceState.SourceUrl,
        };
        return existing;
    }

    /// <summary>
    /// Repoints both the item's own source and its panel sources. Returns how many items changed.
    /// </summary>
    private static int RemapEveryTimelineReference(FcProject project, string fromId, string toId)
    {
        int count = 0;
        foreach (FcTimelineItem item in project.Timeline)
        {
            bool changed = false;
            if (string.Equals(item.SourceId, fromId, StringComparison.OrdinalIgnoreCase))
            {
                item.SourceId = toId;
                changed = true;
            }
            if (item.PanelLayout is not null)
            {
                foreach (FcPanelSource panel in item.PanelLayout.Panels)
                {
                    if (string.Equals(panel.SourceId, fromId, StringComparison.OrdinalIgnoreCase))
                    {
                        panel.SourceId = toId;
                        // Crop evidence is bound to the pixels it inspected.
                        panel.RenderedVerification = null;
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                // Any remap clears the item's stored verification, locks and auto-match, because
                // these were recorded against the old source.
                item.RenderedVerification = null;
                item.EvidenceLock = null;
                item.ActionLock = null;
                item.SyncLock = null;
                item.EditorialAutoMatch = null;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Joins with one space after trimming: "old" and "new" give "old new", and a null or blank
    /// existing value gives just the trimmed note.
    /// </summary>
    private static string AppendNote(string? existing, string note)
    {
        string value = existing?.Trim() ?? "";
        return string.IsNullOrWhiteSpace(value) ? note.Trim() : value + " " + note.Trim();
    }

    /// <summary>
    /// Only flips backslashes and trims the ends; segments such as "./" are left as they are, so
    /// such paths compare as different.
    /// </summary>
    internal static string NormalizeRelativePath(string value)
    {
        return value.Replace('\\', '/').Trim();
    }
}
