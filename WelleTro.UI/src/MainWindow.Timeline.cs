/*
 * Edits timeline rows in the main window. A double-tap is routed by the header text of the grid's
 * current column to an editor, which shows a modal dialog and writes the result into the selected
 * timeline item. Most editors then mark the session dirty and persist and refresh with a status
 * message. Swapping a video row's source keeps the replaced source as a ranked alternative, and
 * promoting an alternative can ripple later rows by the change in duration. The AI upscale and
 * existing-AI actions collect timeline or source IDs, join them with newlines, and pass them to
 * named platform operations through RunPlatformAsync.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using WelleTro.Application;

namespace WelleTro.UI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Being async void, this handler catches exceptions from every editor it awaits and shows the
    /// message as a report, so a failed edit does not escape the event handler.
    /// </summary>
    private async void TimelineDoubleTapped(object? sender, TappedEventArgs e)
    {
        var header = TimelineColumnHeaderFromEvent(e);
        try
        {
            switch (header)
            {
                case "Type": await EditSelectedTimelineTypeAsync(); break;
                case "Source / Asset": await EditSelectedTimelineSourceOrAssetAsync(); break;
                case "Choices": await EditSelectedTimelineChoicesAsync(); break;
                case "Overlay": await EditSelectedOverlayAsync(); break;
                case "Portrait focus": await SetCustomPortraitFocusAsync(); break;
                case "Source audio": await PickTimelineAudioModeAsync(); break;
                case "BGM": await PickTimelineMusicModeAsync(); break;
                case "Transition": await EditSelectedTransitionAsync(); break;
                // The four timing headers are listed so the mapping is visible, but they reach the
                // same editor as the default branch. Any unrecognised header, including the empty
                // string when no column is current, also opens the timing editor.
                case "Source start": case "Timeline": case "Duration": case "Speed": await EditSelectedTimelineTimingAsync(); break;
                default: await EditSelectedTimelineTimingAsync(); break;
            }
        }
        catch (Exception ex) { await ShowReportAsync("Timeline edit", ex.Message); }
    }

    /// <summary>
    /// The header comes from the grid's current column rather than from the tap position, and a
    /// missing column or header yields an empty string.
    /// </summary>
    private string TimelineColumnHeaderFromEvent(TappedEventArgs e)
    {
        return Convert.ToString(_timeline.CurrentColumn?.Header) ?? "";
    }

    private async Task EditSelectedTimelineTypeAsync()
    {
        var item = SelectedTimelineItem();
        if (item == null || _session.Project == null) return;
        // A null or blank pick ends the edit with the item unchanged.
        var selected = await new OptionPickerWindow("Change Type — " + item.Id, "Timeline item type", new[] { "video", "image", "text", "color" }, item.Type).ShowDialog<string?>(this);
        var type = selected;
        if (string.IsNullOrWhiteSpace(type)) return;
        type = type.Trim().ToLowerInvariant();
        // Picking the type the item already has, ignoring case, is a no-op, so the existing
        // source, asset or text is kept.
        if (string.Equals(type, item.Type, StringComparison.OrdinalIgnoreCase)) return;

        // The value for the new type is collected into locals before anything on the item changes.
        // Cancelling this second dialog therefore leaves the item exactly as it was.
        string? selectedSourceId = null;
        string? selectedAsset = null;
        string? selectedText = null;
        string? selectedBackground = null;
        switch (type)
        {
            case "video":
                selected = await PickTimelineProjectSourceAsync(item.SourceId);
                selectedSourceId = selected;
                if (string.IsNullOrWhiteSpace(selectedSourceId)) return;
                break;
            case "image":
                selected = await PickTimelineImageAssetAsync(item.Asset);
                selectedAsset = selected;
                if (string.IsNullOrWhiteSpace(selectedAsset)) return;
                break;
            case "text":
                selected = await new TextPromptWindow("Text Card", "Text shown by this Timeline item", item.Text, true).ShowDialog<string?>(this);
                selectedText = selected;
                // A null result means the prompt was dismissed. Blank text is rejected with a
                // report instead of being saved.
                if (selectedText == null) return;
                if (string.IsNullOrWhiteSpace(selectedText))
                {
                    await ShowReportAsync("Text Card", "Text cannot be empty.");
                    return;
                }
                break;
            case "color":
                selected = await new TextPromptWindow("Colour Card", "Background colour (name or FFmpeg-compatible value)", string.IsNullOrWhiteSpace(item.Background) ? "black" : item.Background, false).ShowDialog<string?>(this);
                selectedBackground = selected;
                if (selectedBackground == null) return;
                // A blank colour falls back to "black", the same default the prompt shows when the
                // item has no background.
                if (string.IsNullOrWhiteSpace(selectedBackground)) selectedBackground = "black";
                break;
            // A type outside the four handled ones returns without touching the item.
            default:
                return;
        }

        // Every type change drops the source rank and all ranked alternatives and resets
        // SourceStart to 0. Each branch below then clears the fields that belong to the other
        // types. Background is only written for colour cards, and timing fields are not touched.
        item.Type = type;
        item.SourceChoiceRank = null;
        item.SourceAlternatives.Clear();
        switch (type)
        {
            case "video":
                item.SourceId = selectedSourceId;
                item.SourceStart = 0;
                item.Asset = null;
                item.Text = null;
                // A newly assigned video source has its quality-review flag re-evaluated, the same
                // as after a manual source swap.
                RefreshManualSourceQualityState(selectedSourceId);
                break;
            case "image":
                item.SourceId = null;
                item.SourceStart = 0;
                item.Asset = selectedAsset;
                item.Text = null;
                break;
            case "text":
                item.SourceId = null;
                item.SourceStart = 0;
                item.Asset = null;
                item.Text = selectedText;
                break;
            case "color":
                item.SourceId = null;
                item.SourceStart = 0;
                item.Asset = null;
                item.Text = null;
                item.Background = selectedBackground ?? "black";
                break;
        }

        _session.MarkDirty();
        await PersistAndRefreshAsync($"Timeline item '{item.Id}' changed to {FriendlyTimelineType(type)}.");
    }

    private async Task EditSelectedTimelineSourceOrAssetAsync()
    {
        var item = SelectedTimelineItem();
        if (item == null || _session.Project == null) return;
        // The type is matched after trimming and lower-casing, so "Video " and "video" take the
        // same branch. Unknown types are reported and nothing is saved.
        switch (item.Type.Trim().ToLowerInvariant())
        {
            case "video":
                var source = await PickTimelineProjectSourceAsync(item.SourceId);
                if (string.IsNullOrWhiteSpace(source)) return;
                // The old source is pushed into the alternatives only when the pick differs,
                // ignoring case. The rank is cleared because the new source is a manual choice
                // rather than one of the ranked ones. Re-picking the same source still marks the
                // session dirty and persists.
                if (!string.Equals(source, item.SourceId, StringComparison.OrdinalIgnoreCase))
                {
                    PreserveCurrentTimelineSourceAsAlternative(item);
                    item.SourceId = source;
                    item.SourceChoiceRank = null;
                    RefreshManualSourceQualityState(source);
                }
                break;
            case "image":
                var image = await PickTimelineImageAssetAsync(item.Asset);
                if (string.IsNullOrWhiteSpace(image)) return;
                item.Asset = image;
                break;
            case "text":
                var text = await new TextPromptWindow("Edit Text Card", "Text shown by this Timeline item", item.Text, true).ShowDialog<string?>(this);
                if (text == null) return;
                if (string.IsNullOrWhiteSpace(text))
                {
                    await ShowReportAsync("Edit Text Card", "Text cannot be empty.");
                    return;
                }
                item.Text = text;
                break;
            case "color":
                var background = await new TextPromptWindow("Edit Colour Card", "Background colour (name or FFmpeg-compatible value)", item.Background, false).ShowDialog<string?>(this);
                if (background == null) return;
                // Cancel keeps the old colour, and a blank entry becomes "black".
                item.Background = string.IsNullOrWhiteSpace(background) ? "black" : background.Trim();
                break;
            default:
                await ShowReportAsync("Source / Asset", "Unsupported Timeline item type '" + item.Type + "'.");
                return;
        }
        _session.MarkDirty();
        await PersistAndRefreshAsync("Source / Asset updated for '" + item.Id + "'.");
    }

    private async Task<string?> PickTimelineProjectSourceAsync(string? currentSourceId)
    {
        // With no project or no registered sources, the user is told to add sources first and null
        // is returned, which callers treat like a cancelled pick.
        if (_session.Project == null || _session.Project.Sources.Count == 0)
        {
            await ShowReportAsync("Choose Timeline Source", "This project does not contain any registered sources yet. Add the video or still image under Sources first.");
            return null;
        }
        return await new TimelineSourcePickerWindow(_session.Project.Sources, currentSourceId).ShowDialog<string?>(this);
    }

    private async Task<string?> PickTimelineImageAssetAsync(string? currentAsset)
    {
        // Only one image can be chosen. The result is the local file path of the first picked
        // file, or null when the picker returns nothing.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Choose still image asset", AllowMultiple = false, FileTypeFilter = new[] { new FilePickerFileType("Images") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp" } } } });
        return files.FirstOrDefault()?.Path.LocalPath;
    }

    /// <summary>
    /// This only produces wording for the status message, and any other type string passes through
    /// unchanged.
    /// </summary>
    private static string FriendlyTimelineType(string type) => type switch { "video" => "video/project-source", "image" => "still image", "text" => "text card", "color" => "colour card", _ => type };

    /// <summary>
    /// Nothing is stored when the item has no source. Otherwise the current pick keeps its own rank
    /// if it had one, or takes the next free rank. For example, with alternatives ranked 2 and 3
    /// and no current rank, it becomes rank 4.
    /// </summary>
    private static void PreserveCurrentTimelineSourceAsAlternative(FcTimelineItem item)
    {
        if (string.IsNullOrWhiteSpace(item.SourceId)) return;
        var previous = new FcSourceAlternative
        {
            Rank = item.SourceChoiceRank ?? NextAlternativeRank(item.SourceAlternatives),
            SourceId = item.SourceId,
            SourceStart = item.SourceStart,
            Duration = item.Duration,
            Speed = item.Speed,
            Label = "Previous selection",
            Reason = "Preserved automatically after a manual Source / Asset change."
        };
        // The duplicate check uses SameAlternative, so re-preserving the same source, start,
        // duration and speed does not add a second entry.
        if (!item.SourceAlternatives.Any(x => SameAlternative(x, previous))) item.SourceAlternatives.Add(previous);
        // The list is replaced by a new list ordered by rank, with ties broken by source ID
        // ignoring case. Other code holding the old list instance will not see the new order.
        item.SourceAlternatives = item.SourceAlternatives.OrderBy(x => x.Rank).ThenBy(x => x.SourceId, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private async Task EditSelectedTimelineChoicesAsync()
    {
        var item = SelectedTimelineItem();
        if (item == null || _session.Project == null) return;
        // Ranked choices are only edited for video rows. Other types get a status line and no
        // dialog.
        if (!item.Type.Equals("video", StringComparison.OrdinalIgnoreCase))
        {
            _status.Text = "Source choices are available only for video timeline items.";
            return;
        }
        // A null result means the choices dialog was cancelled, and the item is left unchanged.
        var result = await new TimelineChoicesWindow(item, _session.Project.Sources).ShowDialog<TimelineChoicesResult?>(this);
        if (result == null) return;

        // The alternatives are cloned so the item does not share instances with the dialog result,
        // then sorted by rank and source ID.
        item.SourceAlternatives = result.Alternatives.Select(CloneAlternative).OrderBy(x => x.Rank).ThenBy(x => x.SourceId, StringComparer.OrdinalIgnoreCase).ToList();
        var status = "Source choices updated.";
        var promoted = result.PromoteAlternative;
        if (promoted != null)
        {
            var oldDuration = item.Duration;
            // The previous pick is built after the list has been replaced, so its fallback rank is
            // one above the highest rank in the edited list. A missing source becomes "", and the
            // check below then skips adding it.
            var previous = new FcSourceAlternative
            {
                Rank = item.SourceChoiceRank ?? NextAlternativeRank(item.SourceAlternatives),
                SourceId = item.SourceId ?? "",
                SourceStart = item.SourceStart,
                Duration = item.Duration,
                Speed = item.Speed,
                Label = "Previous selection",
                Reason = "Preserved automatically when another ranked choice became current."
            };
            // Every alternative equal to the promoted one is removed, so the new current source
            // does not also appear as a choice.
            item.SourceAlternatives.RemoveAll(x => SameAlternative(x, promoted));
            if (!string.IsNullOrWhiteSpace(previous.SourceId) && !item.SourceAlternatives.Any(x => SameAlternative(x, previous))) item.SourceAlternatives.Add(previous);
            item.SourceId = promoted.SourceId;
            RefreshManualSourceQualityState(promoted.SourceId);
            item.SourceStart = promoted.SourceStart;
            // A promoted choice without a duration keeps the current duration. Without a speed,
            // the current speed is kept unless it is zero or negative, in which case 1.0 is used.
            item.Duration = promoted.Duration ?? item.Duration;
            item.Speed = promoted.Speed ?? (item.Speed <= 0 ? 1.0 : item.Speed);
            item.SourceChoiceRank = promoted.Rank;
            item.SourceAlternatives = item.SourceAlternatives.OrderBy(x => x.Rank).ThenBy(x => x.SourceId, StringComparer.OrdinalIgnoreCase).ToList();
            // The delta is the change in duration. For example, going from 4.0 to 6.5 gives 2.5,
            // so with ripple on, a row starting at 10 moves to 12.5. A shrink never pushes a start
            // below 0, and changes within 0.0005 are ignored.
            var delta = item.Duration - oldDuration;
            if (_ripple.IsChecked == true && Math.Abs(delta) > 0.0005 && _session.Project != null)
            {
                // Only rows starting strictly after this one move. Rows sharing its start time
                // stay where they are.
                foreach (var later in _session.Project.Timeline.Where(x => !ReferenceEquals(x, item) && x.TimelineStart > item.TimelineStart).OrderBy(x => x.TimelineStart))
                    later.TimelineStart = Math.Max(0, later.TimelineStart + delta);
            }
            status = $"Source choice #{promoted.Rank} is now current.";
        }
        _session.MarkDirty();
        await PersistAndRefreshAsync(status);
    }

    /// <summary>
    /// This re-evaluates whether a source needs quality review after it becomes current on a row.
    /// Sources are matched by ID ignoring case, and an unknown ID does nothing.
    /// </summary>
    private void RefreshManualSourceQualityState(string? sourceId)
    {
        if (_session.Project == null || string.IsNullOrWhiteSpace(sourceId)) return;
        var source = _session.Project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
        if (source == null) return;

        // Sources marked as AI-upscaled, by note text or by the "__ai_" ID marker, and sources
        // approved below the minimum are cleared of pending review.
        if ((source.Notes?.Contains("AI-upscaled", StringComparison.OrdinalIgnoreCase) ?? false) ||
            source.Id.Contains("__ai_", StringComparison.OrdinalIgnoreCase) ||
            source.AllowBelowMinimum)
        {
            source.QualityReviewPending = false;
            return;
        }

        // Only derived sources are re-measured. The threshold is the larger of the source's own
        // minimum height and the project rule, and a threshold of zero or less means no check.
        if (string.IsNullOrWhiteSpace(source.DerivedFromSourceId)) return;
        var threshold = Math.Max(source.MinHeight, _session.Project.QualityRules.MinimumSourceHeight);
        if (threshold <= 0) return;
        // The flag only changes when runtime info has a measured height. For example, with a
        // threshold of 720, a height of 480 sets review pending and 1080 clears it. With no
        // measurement, the flag keeps its previous value.
        if (_runtime.Sources.TryGetValue(source.Id, out var info) && info.Height > 0)
            source.QualityReviewPending = info.Height < threshold;
    }

    /// <summary>
    /// This is a field-by-field copy, including Score, so edits to the copy do not reach the
    /// original alternative.
    /// </summary>
    private static FcSourceAlternative CloneAlternative(FcSourceAlternative value) => new()
    {
        Rank = value.Rank,
        SourceId = value.SourceId,
        SourceStart = value.SourceStart,
        Duration = value.Duration,
        Speed = value.Speed,
        Label = value.Label,
        Reason = value.Reason,
        Score = value.Score
    };

    /// <summary>
    /// Two alternatives match when their source IDs are equal ignoring case and their start,
    /// duration and speed each differ by less than 0.001. A null duration or speed is compared as
    /// -1, so two nulls match but a null does not match a real value.
    /// </summary>
    private static bool SameAlternative(FcSourceAlternative left, FcSourceAlternative right)
    {
        return string.Equals(left.SourceId, right.SourceId, StringComparison.OrdinalIgnoreCase) &&
               Math.Abs(left.SourceStart - right.SourceStart) < 0.001 &&
               Math.Abs((left.Duration ?? -1) - (right.Duration ?? -1)) < 0.001 &&
               Math.Abs((left.Speed ?? -1) - (right.Speed ?? -1)) < 0.001;
    }

    /// <summary>
    /// The next rank is one above the highest existing rank and never less than 2. For example, an
    /// empty list gives 2, ranks {1} give 2, and ranks {2, 5} give 6.
    /// </summary>
    private static int NextAlternativeRank(IEnumerable<FcSourceAlternative> alternatives)
        => Math.Max(2, alternatives.Select(x => x.Rank).DefaultIfEmpty(1).Max() + 1);

    private async Task PickTimelineAudioModeAsync()
    {
        var item = SelectedTimelineItem();
        if (item == null) return;
        var picked = await new OptionPickerWindow(
            "Source Audio",
            "Mode",
            new[] { "project", "on", "off" },
            item.SourceAudioMode).ShowDialog<string?>(this);
        // A blank or cancelled pick changes nothing. Otherwise SetTimelineAudioModeAsync applies
        // the chosen mode.
        if (string.IsNullOrWhiteSpace(picked)) return;
        await SetTimelineAudioModeAsync(picked);
    }

    private async Task PickTimelineMusicModeAsync()
    {
        var item = SelectedTimelineItem();
        if (item == null) return;
        var picked = await new OptionPickerWindow(
            "Background Music",
            "Mode",
            new[] { "auto", "normal", "duck", "mute" },
            item.MusicMode).ShowDialog<string?>(this);
        // The background-music mode is handled like source audio: a blank pick is ignored, and
        // SetTimelineMusicModeAsync applies any other value.
        if (string.IsNullOrWhiteSpace(picked)) return;
        await SetTimelineMusicModeAsync(picked);
    }

    private async Task EditSelectedTransitionAsync()
    {
        var item = SelectedTimelineItem();
        if (item == null) return;
        var result = await new TimelineTransitionWindow(item).ShowDialog<TimelineTransitionResult?>(this);
        if (result == null) return;
        // The transition and its duration are copied exactly as the dialog returned them. A
        // cancelled dialog returns earlier and leaves both unchanged.
        item.Transition = result.Transition;
        item.TransitionDuration = result.Duration;
        _session.MarkDirty();
        await PersistAndRefreshAsync("Transition updated.");
    }

    private async Task AiUpscaleSelectedTimelineClipsAsync()
    {
        if (_session.Project == null) return;
        // This gathers timeline item IDs, not source IDs, from selected video rows that have a
        // source. IDs are de-duplicated ignoring case.
        var timelineIds = SelectedTimelineItems()
            .Where(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.SourceId))
            .Select(x => x.Id)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (timelineIds.Length == 0)
        {
            _status.Text = "Select one or more Timeline video rows first.";
            return;
        }

        var selectedMode = await new OptionPickerWindow(
            "AI Upscale Selected Timeline Clip(s)",
            $"AI mode for {timelineIds.Length} selected Timeline clip(s). Only the exact used range(s) will be processed; long source files are not upscaled in full.",
            new[] { "Best Quality", "Game – Fidelity / UI Safe", "Fast 2D / Anime" },
            "Best Quality").ShowDialog<string?>(this);
        if (string.IsNullOrWhiteSpace(selectedMode)) return;

        // The picker label is mapped to a profile by exact text ignoring case, and any unmatched
        // label falls back to General. The profile is then turned into the key sent to the
        // platform.
        var profile = string.Equals(selectedMode, "Fast 2D / Anime", StringComparison.OrdinalIgnoreCase) ? AiUpscaleProfile.AnimeSprite :
            string.Equals(selectedMode, "Game – Fidelity / UI Safe", StringComparison.OrdinalIgnoreCase) ? AiUpscaleProfile.GameFidelity :
            AiUpscaleProfile.General;
        // The IDs are sent as one newline-separated string, and "manualSelected" marks the request
        // as coming from an explicit row selection.
        await RunPlatformAsync("timeline.quality_ai_upscale", true, true, null, new Dictionary<string, string>
        {
            ["timelineIds"] = string.Join("\n", timelineIds),
            ["manualSelected"] = "true",
            ["aiProfile"] = profile == AiUpscaleProfile.AnimeSprite ? "anime_sprite" :
                profile == AiUpscaleProfile.GameFidelity ? "game_fidelity" : "general"
        });
    }

    private async Task AiUpscaleSelectedQualityReviewClipsAsync(bool regenerateAi = false)
    {
        if (_session.Project == null) return;
        // Selected video rows are mapped to their project sources, and rows whose source ID is not
        // registered are dropped. When regenerating, only AI-produced sources are kept. Otherwise
        // only sources that are review-pending, approved below the minimum, or measured below it
        // are kept.
        var sourceIds = SelectedTimelineItems()
            .Where(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.SourceId))
            .Select(x => _session.Project.Sources.FirstOrDefault(s => string.Equals(s.Id, x.SourceId, StringComparison.OrdinalIgnoreCase)))
            .Where(x => x != null && (regenerateAi ? ((x!.Notes?.Contains("AI-upscaled", StringComparison.OrdinalIgnoreCase) ?? false) || x.Id.Contains("__ai_", StringComparison.OrdinalIgnoreCase)) : (x!.QualityReviewPending || x.AllowBelowMinimum || IsSourceMeasuredBelowMinimum(x))))
            .Select(x => x!.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (sourceIds.Length == 0)
        {
            _status.Text = regenerateAi ? "Select one or more AI-upgraded Timeline rows first." : "Select one or more Timeline rows that are Review pending or Below min approved first.";
            return;
        }
        // The dialog text switches between singular and plural on the count of distinct sources,
        // not selected rows.
        var selectedMode = await new OptionPickerWindow(regenerateAi ? "Regenerate AI-Upgraded Clips" : "AI Upscale Quality-Review Clips", $"AI mode for {sourceIds.Length} {(sourceIds.Length == 1 ? "selected quality clip" : "selected quality clips")}", new[] { "Best Quality", "Game – Fidelity / UI Safe", "Fast 2D / Anime" }, "Best Quality").ShowDialog<string?>(this);
        if (string.IsNullOrWhiteSpace(selectedMode)) return;
        var profile = string.Equals(selectedMode, "Fast 2D / Anime", StringComparison.OrdinalIgnoreCase) ? AiUpscaleProfile.AnimeSprite :
                      string.Equals(selectedMode, "Game – Fidelity / UI Safe", StringComparison.OrdinalIgnoreCase) ? AiUpscaleProfile.GameFidelity :
                      AiUpscaleProfile.General;
        await RunPlatformAsync("timeline.quality_ai_upscale", true, true, null, new Dictionary<string, string>
        {
            ["sourceIds"] = string.Join("\n", sourceIds),
            ["aiProfile"] = profile == AiUpscaleProfile.AnimeSprite ? "anime_sprite" :
                            profile == AiUpscaleProfile.GameFidelity ? "game_fidelity" : "general"
        });
    }

    private async Task UseExistingQualityAiForSelectedAsync()
    {
        if (_session.Project == null) return;
        // Every distinct source of the selected video rows is sent. No quality-state filter is
        // applied here, unlike the all-timeline variant.
        var sourceIds = SelectedTimelineItems()
            .Where(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.SourceId))
            .Select(x => x.SourceId!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (sourceIds.Length == 0)
        {
            _status.Text = "Select one or more Timeline video rows first.";
            return;
        }
        await RunPlatformAsync("timeline.quality_use_existing_ai", true, true, null, new Dictionary<string, string>
        {
            ["sourceIds"] = string.Join("\n", sourceIds)
        });
    }

    private async Task UseExistingQualityAiForAllAsync()
    {
        if (_session.Project == null) return;
        // A set of the source IDs used by any video row lets the source filter below run in one
        // pass, ignoring case.
        var timelineSourceIds = _session.Project.Timeline
            .Where(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.SourceId))
            .Select(x => x.SourceId!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A candidate is a source used on the timeline that is not itself an AI-derived ID. It
        // must also either be review-pending or have a local file that already ends with
        // ".quality_ai.mp4".
        var sourceIds = _session.Project.Sources
            .Where(x => timelineSourceIds.Contains(x.Id) &&
                        !x.Id.Contains("__ai_", StringComparison.OrdinalIgnoreCase) &&
                        (x.QualityReviewPending || (!string.IsNullOrWhiteSpace(x.LocalFile) && x.LocalFile.EndsWith(".quality_ai.mp4", StringComparison.OrdinalIgnoreCase))))
            .Select(x => x.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (sourceIds.Length == 0)
        {
            _status.Text = "No Timeline sources have a review-pending or existing AI-upgraded version to apply.";
            return;
        }
        // This batch action needs explicit confirmation. Declining returns before the platform
        // operation runs.
        if (!await ConfirmAsync(
            "Use Existing AI-Upgraded Versions",
            $"Scan {sourceIds.Length} Timeline source(s) for already-generated .quality_ai.mp4 files and automatically remap every matching Timeline row? No AI processing will be repeated."))
        {
            return;
        }
        await RunPlatformAsync("timeline.quality_use_existing_ai", true, true, null, new Dictionary<string, string>
        {
            ["sourceIds"] = string.Join("\n", sourceIds)
        });
    }
}
