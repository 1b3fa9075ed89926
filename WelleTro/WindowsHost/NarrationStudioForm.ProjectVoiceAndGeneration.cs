/*
 * Handles the narration page's pronunciation review, the project-stored voice profile, the chapter
 * list and the checks that run before narration is generated. Per-project data (review-ignored
 * terms and the narration voice) lives only in render-ready project files. The project file is
 * reloaded from disk on every read and write, with no cached copy, and nothing is written when the
 * new value equals the stored one. Global pronunciation entries and ignored terms live in
 * _settings. Generation runs the pronunciation preflight first. Then, only when a workspace is
 * open, it offers to review saved takes before generating chapters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using NAudio.Wave;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace WelleTro;

/// <summary>
/// WELTETEC's high-level narration workbench.
/// </summary>
public sealed partial class NarrationStudioForm : ProfessionalForm
{
    private void EditPronunciations()
    {
        // Deep-cloned snapshot taken before the dialog opens; after OK it is compared with the new
        // entries so locks belonging to removed replacements can be cleaned up.
        var before = _settings.Pronunciations.Select(x => x.Clone()).ToList();
        var projectIgnored = LoadProjectPronunciationReviewIgnored();
        // Evaluated once, before the dialog; the same flag both enables project-level choices in
        // the form and decides whether they are written back afterwards.
        var canSaveProjectPreferences = CanPersistProjectPronunciationReview();

        using var form = new PronunciationDictionaryForm(
            _settings.Pronunciations,
            _settings.PronunciationReviewIgnored,
            projectIgnored,
            canSaveProjectPreferences,
            async (term, problemPart, stressHint) => await QueuePronunciationResearchAsync(term, "Pronunciation Dictionary", problemPart, stressHint));

        // Any result other than OK discards the edits: neither settings nor the project file are
        // touched.
        if (form.ShowDialog(this) != DialogResult.OK)
            return;

        _settings.Pronunciations = form.Entries;
        _settings.PronunciationReviewIgnored = form.IgnoredReviewTerms;
        // Must run after the new entries are assigned, because it compares the pre-dialog snapshot
        // against the current list.
        NarrationPronunciationTakeService.CleanupRemovedLocks(before, _settings.Pronunciations);
        _settings.Save();

        if (canSaveProjectPreferences)
            SaveProjectPronunciationReviewIgnored(form.ProjectIgnoredReviewTerms);

        _chatterAction.Text = $"Saved {_settings.Pronunciations.Count} pronunciation replacement(s).";
    }

    /// <summary>
    /// Project-level review preferences exist only for render-ready projects; a missing workspace
    /// or file, another kind, or any load exception all report false rather than surfacing an
    /// error.
    /// </summary>
    private bool CanPersistProjectPronunciationReview()
    {
        if (_workspace is null || !File.Exists(_workspace.ProjectFile))
            return false;

        try
        {
            return ProjectDocument.Load(_workspace.ProjectFile).Kind == ProjectRecipeKind.RenderReady;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the stored list normalized: blanks dropped, entries trimmed, case-insensitive
    /// duplicates removed (first kept) and sorted. For example [" Nyx ", "nyx", ""] becomes
    /// ["Nyx"]. Any failure or non-render-ready project yields an empty list.
    /// </summary>
    private List<string> LoadProjectPronunciationReviewIgnored()
    {
        if (_workspace is null || !File.Exists(_workspace.ProjectFile))
            return new List<string>();

        try
        {
            var document = ProjectDocument.Load(_workspace.ProjectFile);
            if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
                return new List<string>();

            return (document.RenderProject.PronunciationReviewIgnored ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Applies the same normalization as the loader before comparing. The write, and the
    /// ProjectChanged event, are skipped when the stored list already matches in the same order.
    /// Errors are logged, not thrown.
    /// </summary>
    private void SaveProjectPronunciationReviewIgnored(IEnumerable<string> terms)
    {
        if (_workspace is null || !File.Exists(_workspace.ProjectFile))
            return;

        try
        {
            var document = ProjectDocument.Load(_workspace.ProjectFile);
            if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
                return;

            var clean = terms
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // SequenceEqual is order-sensitive, so a stored list that is unsorted but otherwise
            // equal still gets rewritten in sorted form.
            if ((document.RenderProject.PronunciationReviewIgnored ?? new List<string>()).SequenceEqual(clean, StringComparer.OrdinalIgnoreCase))
                return;

            document.RenderProject.PronunciationReviewIgnored = clean;
            // Saves the RenderProject object, not the wrapper document, back over the project
            // file.
            FcJson.Save(_workspace.ProjectFile, document.RenderProject);
            ProjectChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _log("Could not save project pronunciation-review preferences: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the stored voice only when its provider is chatterbox or qwen (case-insensitive).
    /// Any other provider, a missing voice or a load error gives null.
    /// </summary>
    private FcNarrationVoiceProfile? LoadProjectNarrationVoice()
    {
        if (_workspace is null || !System.IO.File.Exists(_workspace.ProjectFile))
            return null;

        try
        {
            var document = ProjectDocument.Load(_workspace.ProjectFile);
            if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
                return null;

            var v = document.RenderProject.NarrationVoice;
            if (v is null)
                return null;

            return string.Equals(v.Provider, "chatterbox", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v.Provider, "qwen", StringComparison.OrdinalIgnoreCase)
                ? v
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns a stored reference path into one usable on disk. Blank gives null. Rooted paths, or
    /// any path when no workspace is open, come back unchanged. Relative paths are resolved against
    /// the workspace, and the raw value is returned if that throws.
    /// </summary>
    private string? ResolveProjectNarrationReference(string? savedPath)
    {
        if (string.IsNullOrWhiteSpace(savedPath))
            return null;

        if (_workspace is null || System.IO.Path.IsPathRooted(savedPath))
            return savedPath;

        try
        {
            return _workspace.Resolve(savedPath);
        }
        catch
        {
            return savedPath;
        }
    }

    /// <summary>
    /// Counterpart of ResolveProjectNarrationReference. A path under the workspace root is stored
    /// as a forward-slash relative path: with root C:\Proj, C:\Proj\voices\a.wav becomes
    /// "voices/a.wav". Paths elsewhere, and blank paths, are returned as given.
    /// </summary>
    private string? StoreProjectNarrationReference(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || _workspace is null)
            return path;

        try
        {
            // The root is normalized to end in exactly one separator so a sibling folder such as
            // C:\Proj2 does not pass the prefix test for C:\Proj.
            var root = Path.GetFullPath(_workspace.Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return Path.GetRelativePath(_workspace.Root, full).Replace('\\', '/');
        }
        catch
        {
            // Keep the explicit absolute path.
        }

        return path;
    }

    /// <summary>
    /// Builds a voice profile from the current UI controls and writes it into the render-ready
    /// project only when it differs from the stored one. On write it raises ProjectChanged and logs
    /// the model and reference file name.
    /// </summary>
    private void SaveProjectNarrationVoice()
    {
        if (_workspace is null || !System.IO.File.Exists(_workspace.ProjectFile))
            return;

        try
        {
            var document = ProjectDocument.Load(_workspace.ProjectFile);
            if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
                return;

            // Fallbacks: the model defaults per provider, language "en", speaker "Ryan". Reference
            // audio is dropped for expressive Qwen. Transcript and x-vector-only are kept only for
            // Qwen base, so other modes store null/false there.
            var voice = new FcNarrationVoiceProfile
            {
                Provider = IsQwenSelected ? "qwen" : "chatterbox",
                Model = (_chatterModel.SelectedItem as ProviderChoice)?.Value
                    ?? (IsQwenSelected ? "qwen3-tts-0.6b-base" : "turbo"),
                Language = _language.SelectedItem?.ToString() ?? "en",
                ReferenceAudio = IsQwenExpressiveSelected ? null : StoreProjectNarrationReference(CurrentReferenceVoicePath()),
                ReferenceTranscript = IsQwenBaseSelected ? _qwenReferenceTranscript.Text.Trim() : null,
                QwenXVectorOnly = IsQwenBaseSelected && _qwenXVectorOnly.Checked,
                QwenSpeaker = _qwenSpeaker.SelectedItem?.ToString() ?? "Ryan",
                QwenVoiceDescription = _qwenVoiceDescription.Text.Trim(),
                QwenTemperature = (double)_qwenTemperature.Value,
                QwenTopP = (double)_qwenTopP.Value,
                QwenTopK = (int)_qwenTopK.Value,
                QwenRepetitionPenalty = (double)_qwenRepetitionPenalty.Value,
                QwenMaxNewTokens = (int)_qwenMaxNewTokens.Value,
                Expressiveness = (double)_expressiveness.Value,
                CfgWeight = (double)_cfgWeight.Value
            };

            // Strings are compared with null treated as empty; transcript and voice description
            // are case-sensitive, the rest ignore case. Doubles use a 0.0001 tolerance, so 0.7 and
            // 0.70000001 count as unchanged and cause no rewrite.
            var existing = document.RenderProject.NarrationVoice;
            if (existing is not null
                && string.Equals(existing.Provider, voice.Provider, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.Model, voice.Model, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.Language, voice.Language, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.ReferenceAudio ?? "", voice.ReferenceAudio ?? "", StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.ReferenceTranscript ?? "", voice.ReferenceTranscript ?? "", StringComparison.Ordinal)
                && existing.QwenXVectorOnly == voice.QwenXVectorOnly
                && string.Equals(existing.QwenSpeaker ?? "", voice.QwenSpeaker ?? "", StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.QwenVoiceDescription ?? "", voice.QwenVoiceDescription ?? "", StringComparison.Ordinal)
                && Math.Abs(existing.QwenTemperature - voice.QwenTemperature) < 0.0001
                && Math.Abs(existing.QwenTopP - voice.QwenTopP) < 0.0001
                && existing.QwenTopK == voice.QwenTopK
                && Math.Abs(existing.QwenRepetitionPenalty - voice.QwenRepetitionPenalty) < 0.0001
                && existing.QwenMaxNewTokens == voice.QwenMaxNewTokens
                && Math.Abs(existing.Expressiveness - voice.Expressiveness) < 0.0001
                && Math.Abs(existing.CfgWeight - voice.CfgWeight) < 0.0001)
            {
                return;
            }

            document.RenderProject.NarrationVoice = voice;
            FcJson.Save(_workspace.ProjectFile, document.RenderProject);
            ProjectChanged?.Invoke();
            _log("✓ Project narration voice remembered: " + voice.Model + (string.IsNullOrWhiteSpace(voice.ReferenceAudio) ? "" : " • " + System.IO.Path.GetFileName(voice.ReferenceAudio)));
        }
        catch (Exception ex)
        {
            _log("Could not remember the project's narration voice: " + ex.Message);
        }
    }

    /// <summary>
    /// The path is stored even when the file does not exist; only the label is cleared in that
    /// case.
    /// </summary>
    private void SetLastAudio(string path)
    {
        _lastAudioPath = path;
        _lastAudio.Text = File.Exists(path) ? "Ready to preview: " + Path.GetFileName(path) : "";
    }

    /// <summary>
    /// Rebuilds the list from the parsed script and restores previously selected indices that still
    /// exist. If none survive, the old focused index is clamped into range: previous 5 with 3 items
    /// selects 2, previous -1 selects 0.
    /// </summary>
    private void RefreshChapterList(bool updateEditorView = true)
    {
        var selected = _chapterList.SelectedIndices.Cast<int>().ToArray();
        var previousIndex = _chapterList.SelectedIndex;
        var chapters = NarrationChapterService.Parse(_chatterText.Text);
        // Raised for the whole rebuild and lowered in finally, so it is cleared even if adding
        // items throws.
        _refreshingChapterList = true;
        _chapterList.BeginUpdate();
        try
        {
            _chapterList.Items.Clear();
            foreach (var chapter in chapters)
                _chapterList.Items.Add($"{chapter.Order:00}. {chapter.Title}");
            _chapterList.ClearSelected();
            foreach (var index in selected.Where(i => i >= 0 && i < _chapterList.Items.Count))
                _chapterList.SetSelected(index, true);
            if (_chapterList.SelectedIndices.Count == 0 && _chapterList.Items.Count > 0)
                _chapterList.SetSelected(Math.Clamp(previousIndex, 0, _chapterList.Items.Count - 1), true);
        }
        finally
        {
            _chapterList.EndUpdate();
            _refreshingChapterList = false;
        }

        // Stored separately from the label so the chapter summary can be shown again after
        // playback status has replaced it.
        _chapterStatusBase = chapters.Count switch
        {
            0 => "No chapters yet. Use + Add… or add # headings in the script.",
            1 => "1 chapter. Use + Add… for one or many more.",
            _ => $"{chapters.Count} chapters. Ctrl/Shift-select; drag to reorder."
        };
        // While audio is playing or paused the playback status stays on screen; only the stored
        // base text is updated.
        if (!_audioPreview.IsPlaying && !_audioPreview.IsPaused)
            _chapterStatus.Text = _chapterStatusBase;

        if (updateEditorView)
            OnChapterSelectionChanged();
    }

    /// <summary>
    /// Pronunciation review always comes first. Without a workspace the whole script is generated
    /// as one narration. With one, the saved-takes check runs before chapter generation, and either
    /// check can stop generation.
    /// </summary>
    private async Task GenerateNarrationAsync()
    {
        if (!await ReviewPotentialPronunciationsBeforeGenerateAsync(_chatterText.Text))
            return;

        // A project has richer chapter controls. A standalone narration page
        // should still be useful without asking for project names/folders.
        if (_workspace is null)
        {
            await GenerateChatterboxAsync(false);
            return;
        }

        if (!ReviewApplicableTakesBeforeGenerate())
            return;

        await GenerateChaptersAsync(false);
    }

    private async Task GenerateSingleNarrationWithPronunciationReviewAsync()
    {
        if (!await ReviewPotentialPronunciationsBeforeGenerateAsync(_chatterText.Text))
            return;

        await GenerateChatterboxAsync(false);
    }

    /// <summary>
    /// Only text from valid selected chapters, in list order and joined by blank lines, is sent
    /// through the pronunciation preflight. An empty selection shows a message and stops.
    /// </summary>
    private async Task GenerateSelectedChaptersWithPronunciationReviewAsync()
    {
        var chapters = NarrationChapterService.Parse(_chatterText.Text).ToList();
        var indexes = _chapterList.SelectedIndices.Cast<int>()
            .Where(i => i >= 0 && i < chapters.Count)
            .Distinct()
            .OrderBy(i => i)
            .ToArray();

        if (indexes.Length == 0)
        {
            MessageBox.Show(
                this,
                "Select one or more chapters on the left first.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        var selectedText = string.Join(Environment.NewLine + Environment.NewLine, indexes.Select(i => chapters[i].Text));
        if (!await ReviewPotentialPronunciationsBeforeGenerateAsync(selectedText))
            return;

        await GenerateChaptersAsync(true);
    }

    /// <summary>
    /// Returns true when no candidates are found or the dialog closes with OK or Yes. Terms the
    /// user marked as ignored are saved whatever the dialog result, so a cancelled review still
    /// keeps them.
    /// </summary>
    private async Task<bool> ReviewPotentialPronunciationsBeforeGenerateAsync(string text)
    {
        // The pronunciation manager window has a separate settings store. Pick up anything
        // ChatGPT/MCP or that window added before this narration generation starts.
        RefreshPronunciationSettingsFromDisk();

        var projectIgnored = LoadProjectPronunciationReviewIgnored();
        // Global and project ignore lists are merged case-insensitively, so a term ignored at
        // either level is not offered again.
        var ignored = _settings.PronunciationReviewIgnored
            .Concat(projectIgnored)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An empty candidate list skips the dialog entirely and lets generation proceed.
        var candidates = PronunciationPreflightService.FindCandidates(text, _settings.Pronunciations, ignored);
        if (candidates.Count == 0)
            return true;

        var canSaveProjectPreferences = CanPersistProjectPronunciationReview();
        using var form = new PronunciationPreflightForm(
            candidates,
            ReviewPronunciationCandidateAsync,
            CheckPronunciationConsistencyAcrossFullScript,
            canSaveProjectPreferences,
            async terms => await QueuePronunciationResearchBatchAsync(terms, "Generate pronunciation preflight", "", ""),
            GetPronunciationAutoLearnStatus,
            GetPronunciationResearchReviewState,
            ApprovePronunciationResearchReference,
            ApprovePronunciationResearchGuide);

        var result = form.ShowDialog(this);

        if (form.NewlyIgnoredGlobalTerms.Count > 0)
        {
            // Merged into a case-insensitive set, so re-ignoring an existing term adds no
            // duplicate; the list is saved sorted.
            var ignoreSet = new HashSet<string>(_settings.PronunciationReviewIgnored, StringComparer.OrdinalIgnoreCase);
            foreach (var term in form.NewlyIgnoredGlobalTerms)
                ignoreSet.Add(term);
            _settings.PronunciationReviewIgnored = ignoreSet.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            _settings.Save();

            if (_workspace is not null)
            {
                foreach (var term in form.NewlyIgnoredGlobalTerms)
                    ChatGptPronunciationResearchRequestService.CompletePendingForTerm(term, "completed", "User marked this pronunciation fine for all projects.", _workspace.ProjectFile);
            }
        }

        // Project-level ignores are written only when the project can hold them; otherwise they
        // are dropped.
        if (canSaveProjectPreferences && form.NewlyIgnoredProjectTerms.Count > 0)
        {
            var ignoreSet = new HashSet<string>(projectIgnored, StringComparer.OrdinalIgnoreCase);
            foreach (var term in form.NewlyIgnoredProjectTerms)
                ignoreSet.Add(term);

            SaveProjectPronunciationReviewIgnored(ignoreSet);

            if (_workspace is not null)
            {
                foreach (var term in form.NewlyIgnoredProjectTerms)
                    ChatGptPronunciationResearchRequestService.CompletePendingForTerm(term, "completed", "User marked this pronunciation fine for this project.", _workspace.ProjectFile);
            }
        }

        // Settings are re-read on confirmation so the generation that follows uses whatever
        // pronunciation data is now on disk.
        if (result == DialogResult.OK || result == DialogResult.Yes)
            RefreshPronunciationSettingsFromDisk();

        return result == DialogResult.OK || result == DialogResult.Yes;
    }

    /// <summary>
    /// Looks for saved, unapproved takes with existing audio that match the current chapters and
    /// asks whether to review them. Only Cancel returns false; Yes opens the Takes window and No
    /// continues directly.
    /// </summary>
    private bool ReviewApplicableTakesBeforeGenerate()
    {
        var workspace = _workspace;
        if (workspace is null)
            return true;

        var model = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
        var chapters = NarrationChapterService.Parse(_chatterText.Text).ToList();
        // A script with no chapters has no takes to match, so generation proceeds.
        if (chapters.Count == 0)
            return true;

        var takes = NarrationTakeService.Load(workspace);
        var ready = new List<NarrationTakeEntry>();
        foreach (var chapter in chapters)
        {
            // Chapter text is cleaned of performance directives and prepared for the selected
            // model with current pronunciations. Takes are matched against this cleaned form, not
            // against the raw script.
            var cleanTarget = NarrationTextProcessor.PrepareForChatterbox(
                NarrationTextProcessor.RemovePerformanceDirectives(chapter.Text),
                model,
                _settings.Pronunciations);
            if (string.IsNullOrWhiteSpace(cleanTarget))
                continue;

            foreach (var take in takes)
            {
                if (take.Approved
                    || !string.Equals(take.ChapterTitle, chapter.Title, StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(NarrationTakeService.ResolveAudio(workspace, take)))
                {
                    continue;
                }

                // A chapter-scope take qualifies only when its target text is equivalent to the
                // cleaned chapter, no approved chapter take already covers that text, and its
                // subtitle file exists.
                if (string.Equals(take.Scope, "chapter", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(take.TargetText)
                        && EquivalentNarrationText(take.TargetText, cleanTarget)
                        && !takes.Any(x => x.Approved
                            && string.Equals(x.Scope, "chapter", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(x.ChapterTitle, chapter.Title, StringComparison.OrdinalIgnoreCase)
                            && EquivalentNarrationText(x.TargetText, take.TargetText))
                        && !string.IsNullOrWhiteSpace(take.SubtitleFile)
                        && File.Exists(NarrationTakeService.ResolvePath(workspace, take.SubtitleFile)))
                    {
                        ready.Add(take);
                    }
                    continue;
                }

                // A chunk take qualifies when its chunk text matches within the cleaned chapter
                // and no approved take in the same chapter has equivalent chunk text.
                if (!string.IsNullOrWhiteSpace(take.ChunkText)
                    && NarrationTakeService.MatchSelectionToChunk(cleanTarget, take.ChunkText) is not null
                    && !takes.Any(x => x.Approved
                        && !string.IsNullOrWhiteSpace(x.ChunkText)
                        && string.Equals(x.ChapterTitle, chapter.Title, StringComparison.OrdinalIgnoreCase)
                        && EquivalentNarrationText(x.ChunkText, take.ChunkText)))
                {
                    ready.Add(take);
                }
            }
        }

        if (ready.Count == 0)
            return true;

        // Counts distinct parts, not takes: three unapproved takes of the same chunk in the same
        // chapter count as one part.
        var uniqueParts = ready.Select(x => string.Equals(x.Scope, "chapter", StringComparison.OrdinalIgnoreCase)
            ? "chapter:" + x.ChapterTitle + ":" + NormalizeSearch(x.TargetText)
            : "chunk:" + x.ChapterTitle + ":" + NormalizeSearch(x.ChunkText ?? ""))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        var result = MessageBox.Show(
            this,
            $"WELTETEC found {ready.Count} saved, unapproved narration take(s) matching {uniqueParts} part(s) of the current narration.\n\n" +
            "Review them before generating?\n\n" +
            "Yes — open Narration Takes. Choose the version you want and click ‘Use This Take in Generate Narration’. " +
            "When you close the Takes window, generation continues and approved takes are reused exactly.\n\n" +
            "No — ignore the unapproved takes and generate with Neutral for untagged narration plus any explicit performance markers already in the script.\n\n" +
            "Cancel — do not generate yet.",
            "Saved narration takes found",
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question);
        if (result == DialogResult.Cancel)
            return false;
        if (result == DialogResult.Yes)
        {
            // Opens the Takes window with the matching takes passed in; generation continues after
            // it closes.
            OpenTakesDialog(null, ready.Select(x => x.Id));
            return true;
        }
        return true;
    }

}
