/*
 * Part of the main window's layout code. It builds a read-only, formatted workflow guide inside a
 * padded panel and sets fill-based column sizing with wrapping headers on the timeline grid. It
 * also gives the main buttons visual roles, gives the two grids placeholder messages and registers
 * tooltips. Two helpers create menu items that copy a button's enabled state. Those menu items run
 * their action only while that button is enabled, so a menu command can never do more than its
 * button.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleTro;

public sealed partial class MainForm
{
    /// <summary>
    /// Writes the whole guide by inserting formatted text at the RichTextBox caret. Each insertion
    /// leaves the caret just after the new text, so the sections appear in the order the calls are
    /// made. The box is filled before it is added to the panel and returned.
    /// </summary>
    private Control CreateWorkflowGuide()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiDesignSystem.Surface, Padding = new Padding(24) };
        var guide = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = UiDesignSystem.Surface,
            ForeColor = UiDesignSystem.Text,
            Font = new Font("Segoe UI", 10.5F),
            DetectUrls = false,
            WordWrap = true,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            TabStop = false
        };
        // Font and colour must be set before SelectedText is assigned. The inserted run takes
        // whatever selection formatting is current at that moment, so doing it the other way round
        // would style the wrong text.
        void Append(string text, Font font, Color color)
        {
            guide.SelectionFont = font;
            guide.SelectionColor = color;
            guide.SelectedText = text;
        }
        // Uses a literal "• " glyph with the control's own bullet formatting turned off. This lets
        // the glyph have its own colour: warning text for optional entries and neutral dark for
        // all others. The colour is then reset so the body text uses the normal text colour. The
        // 24-pixel indent and the two newlines give each entry a hanging block with a blank line
        // after it.
        void Bullet(string text, bool optional = false)
        {
            guide.SelectionIndent = 24;
            guide.SelectionBullet = false;
            guide.SelectionFont = guide.Font;
            guide.SelectionColor = optional ? UiDesignSystem.WarningText : UiDesignSystem.NeutralDark;
            guide.SelectedText = "• ";
            guide.SelectionColor = UiDesignSystem.Text;
            guide.SelectedText = text + "\n\n";
        }
        void Heading(string text)
        {
            // The heading font exists only for this one call and is disposed when the local
            // function returns.
            using var headingFont = UiDesignSystem.HeadingFont(14F);
            guide.SelectionFont = headingFont;
            guide.SelectionColor = UiDesignSystem.Text;
            guide.SelectedText = text + "\n";
        }
        // The title and subtitle go through Append with fonts that are disposed as soon as their
        // using blocks end, just like the heading font.
        using (var titleFont = UiDesignSystem.HeadingFont(14F))
        {
            Append("A typical Video Studio workflow\r\n", titleFont, UiDesignSystem.Text);
        }
        using (var subtitleFont = new Font("Segoe UI", 10.5F))
        { Append("Follow the stages below from project setup through review and final delivery.\r\n", subtitleFont, UiDesignSystem.TextMuted); }
        // The sections appear in order: preparation, editing, finishing, standalone utilities and
        // automation. Only the utility bullets pass optional = true, so only their glyphs use the
        // warning colour.
        Heading("PREPARE");
        Bullet("1. Use Project → New Project… to create a clean workspace, or open an existing .ftproject (legacy .fcproject is also supported). A new project creates its folder and .ftproject automatically. Then use the Sources tab to add URLs or attach local video/image media; ChatGPT and manual edits work on the same saved project.");
        Bullet("2. For full local production media use Workflow → Download Full Sources. The primary Avalonia editor also offers Scout Sources for Analysis and Download Required Footage so long remote sources do not need to be downloaded in full merely for scene selection. Downloaded footage stays in the project workspace on your PC; cancellation keeps yt-dlp partial files so a later attempt can resume. For age-gated/sign-in-required sources, configure Settings → Download Authentication; WELTETEC retries with your signed-in browser only after a normal download fails.");
        Bullet("3. Run Technical Preflight before rendering to check source/assets, timing and render readiness. It is the only preflight that can block a build. Semantic/director projects need scene analysis before they become render-ready.");
        Heading("REVIEW & EDIT");
        Bullet("4. In Sources, add or edit URLs/local media, rename Source IDs and titles, build an art montage from images on a webpage, or capture a monitor/window/region directly. Source ID renames update timeline references automatically. Downloaded/local media can be watched or opened from the same menu.");
        Bullet("5. Build a Preview, then use Timeline → Watch Full Video / Follow Timeline. The selected row follows playback automatically, including when you seek.");
        Bullet("6. Right-click a video segment and choose Watch Source from This Time to inspect the exact source clip. You can keep several source windows open beside the full-video player.");
        // The speed example follows source consumed = slot length × speed. At 2x, a 5-second
        // segment consumes 5 × 2 = 10 seconds of source.
        Bullet("7. Source time, Duration and Speed are editable. Speed changes how much source footage is consumed without changing the narration slot; for example 2x uses 10 seconds of source to fill a 5-second segment. Duration edits ripple following items by default.");
        Bullet("8. Double-click Source or use Change Source… to pick any downloaded project source. If the project contains ranked source alternatives, Source Alternatives… lets you preview each candidate at its exact timing/speed with the Live Cut Preview audio mix, then choose the one you prefer.");
        Bullet("9. Use Project Audio & Subtitles as the single project build-audio control: narration, SRT, source-audio default/level and BGM normal/ducked levels. Background Music Sections can place different BGM files in independent timeline ranges; the default music bed plays outside those ranges. Timeline right-click → Audio can add a BGM section for the selected range and still provides per-clip Source Audio (Project/On/Off) and BGM (Auto/Normal/Ducked/Muted). Auto can lower all BGM automatically on clips whose source audio is On. Numbered narration WAV/SRT pairs are still assembled automatically when configured.");
        Bullet("10. Live Cut Preview uses the same project defaults and per-clip audio routing as the renderer, so review and final builds agree. Its top-row audio switches are temporary preview masters only. Use Edit Narration for non-destructive pause/remove/replace/speed operations; narration-duration changes can ripple later video timing to keep sync. The attached SRT receives the same timing edits automatically and an upload-ready current SRT is written under Output.");
        Bullet("11. Manual edits auto-save to the currently open project. Safety backups are created under .weltetec\\backups; use Project → Save Project As… first when you want to edit a separate copy.");
        Bullet("12. Review the fast Preview and fix only the sections that actually bother you. Use source alternatives, Earlier/Later, source browsing and targeted Scene Analysis/Fine Scan when a specific shot needs work; ordinary footage does not require semantic approval paperwork. Ripple-only movement can reuse existing segment caches.");
        Heading("FINISH");
        Bullet("13. Build Final 1080p or Final 4K when approved. A current edited SRT is exported under Output whenever an SRT is attached.");
        Bullet("14. Build → Join Finished Videos combines completed sections losslessly when compatible, or normalizes mismatched sections once at high quality. Matching SRT files can be joined at the same time.");
        Bullet("15. Publish → YouTube Publishing Studio stores title/description variants, source credits and thumbnail candidates.");
        Heading("STANDALONE UTILITIES");
        // From here to the end of the utilities section, every bullet is flagged optional so its
        // glyph stands out from the numbered core steps.
        Bullet("Narration Studio: create local Chatterbox narration with voice cloning, pronunciation replacements, expressive Turbo tags, chapter regeneration, SRT creation, GPU acceleration and optional natural pause variation to avoid repetitive fixed-gap cadence.", true);
        Bullet("Workflow → Utilities → Join Subtitle Files: combine standalone SRT sections using audio duration, last subtitle time or manual duration.", true);
        Bullet("Workflow → Utilities → Create Standalone Mixed WAV: optional utility for creating a reusable standalone narration/dialogue + BGM WAV with Smart Music Ducking. Do not use it just to control ordinary project BGM/source-audio levels; those are handled directly by Project Audio & Subtitles plus Timeline → Audio overrides.", true);
        Bullet("AI Upscale Videos: enhance one or many standalone videos to 2160p or 2× their original dimensions. No project is required. Settings can also install Explorer → WELTETEC → AI Upscale for right-click use.", true);
        Bullet("Capture Source: record a monitor, application window or selected screen region with optional system/microphone audio, then add it directly to Sources.", true);
        Bullet("Webpage Images: scan an article/editorial page, preview and select useful images, then build a silent local 1080p art montage source.", true);
        Bullet("Parallel projects: multiple WELTETEC windows can edit/download/render separate project folders and be controlled through MCP at the same time. Every live editor has a stable instance ID; ChatGPT conversations bind to the intended window with an explicit routing lease. One window hosts the shared MCP broker/tunnel lifecycle, but that does not make the other windows local-only. Never open the same project folder in two instances for concurrent editing.", true);
        Heading("OPTIONAL AUTOMATION");
        // This automation bullet is not flagged optional, so its glyph uses the neutral colour
        // even though the text calls the feature optional.
        Bullet("ChatGPT/MCP integration is optional. For normal render-ready changes it uses compact timeline/segment reads and targeted batched edits, while full project/revision tools remain available for structural work. It can also inspect scene-analysis sheets and start local jobs. The same core workflow remains usable completely manually without ChatGPT. Export ChatGPT Handoff is only a portability/recovery aid for future conversations.");
        // The closing note is written in italic at a slightly smaller size and in the muted
        // colour, which sets it apart from the guide steps.
        using (var noteFont = new Font("Segoe UI", 10F, FontStyle.Italic))
        { Append("Use downloaded footage only where you have the right to do so and ensure your published use is appropriately licensed/transformative.", noteFont, UiDesignSystem.TextMuted); }
        // After the last insertion the caret sits at the end of the text. Moving it to the start
        // means the guide opens scrolled to the top rather than at the closing note.
        guide.Select(0, 0);
        panel.Controls.Add(guide);
        return panel;
    }

    /// <summary>
    /// Turns every listed timeline column into a fill column with a minimum width and a relative
    /// weight. Any width the grid has beyond the minimums is shared out in proportion to the
    /// weights. For example, "name" (165) gets about 165 / 62 ≈ 2.7 times the extra width of
    /// "speed" (62).
    /// </summary>
    private void ConfigureTimelineColumnLayout()
    {
        // Each tuple holds a column name, a minimum width in pixels and a fill weight. Changing a
        // column's name in the grid without updating it here means that column quietly keeps its
        // previous sizing.
        foreach (var column in new[]
        {
            ("time",82,78F),("id",96,92F),("name",150,165F),("type",76,70F),("source",128,145F),("choices",72,70F),("sourceTime",98,92F),
            ("duration",84,78F),("speed",66,62F),("overlay",84,82F),("portrait",108,98F),("audio",78,74F)
        })
        {
            var item = _timeline.Columns[column.Item1];
            // The string indexer returns null for a name the grid does not contain, so such an
            // entry is skipped instead of throwing.
            if (item is null) continue;
            item.MinimumWidth = column.Item2;
            item.FillWeight = column.Item3;
            item.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Header wrapping, together with the AutoSize header height set below, lets long
            // captions wrap onto more lines instead of forcing wider columns.
            item.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
        }
        _timeline.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _timeline.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _timeline.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
    }

    /// <summary>
    /// Gives the main buttons visual roles: primary for the main download, preview and build
    /// actions; secondary for supporting actions; destructive for the two cancel buttons. It also
    /// attaches empty-grid messages and registers hover help on the shared tooltip component.
    /// </summary>
    private void ConfigureMainVisualHierarchy()
    {
        // The tooltip component is set up first, before the SetToolTip calls below that all go
        // through this same instance.
        UiDesignSystem.ConfigureToolTip(_toolTips);
        UiDesignSystem.BindStatusLabel(_status);
        UiDesignSystem.SetMuted(_toolsStatus);
        UiDesignSystem.SetRole(_download, UiActionRole.Primary);
        UiDesignSystem.SetRole(_checkSourceAvailability, UiActionRole.Secondary);
        UiDesignSystem.SetRole(_cancelSourceDownload, UiActionRole.Destructive);
        UiDesignSystem.SetRole(_watchLiveTimeline, UiActionRole.Primary);
        UiDesignSystem.SetRole(_watchFullTimeline, UiActionRole.Secondary);
        UiDesignSystem.SetRole(_projectAudio, UiActionRole.Secondary);
        UiDesignSystem.SetRole(_editNarration, UiActionRole.Secondary);
        UiDesignSystem.SetRole(_preview, UiActionRole.Primary);
        UiDesignSystem.SetRole(_portraitPreview, UiActionRole.Primary);
        UiDesignSystem.SetRole(_fullHd, UiActionRole.Primary);
        UiDesignSystem.SetRole(_shortsFullHd, UiActionRole.Primary);
        UiDesignSystem.SetRole(_fourK, UiActionRole.Primary);
        UiDesignSystem.SetRole(_fourKAi, UiActionRole.Primary);
        UiDesignSystem.SetRole(_cancel, UiActionRole.Destructive);
        // Each grid gets its own placeholder text, which names the next step a user would take
        // when that grid has no rows.
        UiDesignSystem.AttachGridEmptyState(_sources, "No sources yet. Add a URL or local media to begin.");
        UiDesignSystem.AttachGridEmptyState(_timeline, "No timeline items yet. Open a render-ready project or complete scene analysis first.");

        _toolTips.SetToolTip(_addSourceUrl, "Add a web video or supported media URL to the current project.");
        _toolTips.SetToolTip(_addLocalSource, "Attach a video or image already stored on this computer.");
        _toolTips.SetToolTip(_checkSourceAvailability, "Quickly check which web sources are reachable before downloading any media.");
        _toolTips.SetToolTip(_download, "Download every available project source. One failed source does not stop the remaining downloads.");
        _toolTips.SetToolTip(_preflight, "Validate project sources, timeline references, build requirements and presentation-risk warnings before rendering.");
        _toolTips.SetToolTip(_presentationReview, "Non-blocking review of title-card density, narration rhythm/speed and audio-bed coverage.");
        _toolTips.SetToolTip(_sceneAnalysis, "Create timestamped source contact sheets. Cancelled/interrupted analysis resumes from saved per-source/window checkpoints.");
        _toolTips.SetToolTip(_narrationStudio, "Create, review and refine project narration with local Chatterbox, takes, pacing and pronunciation tools.");
        _toolTips.SetToolTip(_watchLiveTimeline, "Preview the current edit immediately without rendering a new video file.");
        _toolTips.SetToolTip(_projectAudio, "Configure narration, subtitles, source audio and background music used by project builds.");
        _toolTips.SetToolTip(_editNarration, "Make non-destructive timing and content edits to the narration used by this project.");
        _toolTips.SetToolTip(_autoRefreshLiveTimeline, "Refresh an open Live Cut Preview automatically after Timeline edits.");
        _toolTips.SetToolTip(_rippleTimeline, "When a clip duration changes, shift later timeline items so the edit remains contiguous.");
        _toolTips.SetToolTip(_mainBuildProgress, "Current build progress. Detailed stage, elapsed time and ETA are shown beside it when available.");
        _toolTips.SetToolTip(_fourKAi, "Create a final 4K build using AI-enhanced source imagery. WELTETEC shows frame-level progress and detects stalled workers.");
        _toolTips.SetToolTip(_aiUpscaleVideos, "AI upscale standalone video files without changing the current project.");
    }

    /// <summary>
    /// Creates a menu item that stands in for a button. Its initial enabled state is copied from
    /// the button, and every later change to the button's enabled state is copied onto the item.
    /// When a build disables the button, for example, the menu command is greyed out too.
    /// </summary>
    private static ToolStripMenuItem MenuItem(Button stateButton, string text, string tooltip, Action action)
    {
        var item = new ToolStripMenuItem(text)
        {
            Enabled = stateButton.Enabled,
            ToolTipText = tooltip
        };
        // The enabled state is checked again at click time, so the action never runs while the
        // button is disabled, even if the two states are briefly out of step.
        item.Click += (_, _) => { if (stateButton.Enabled) action(); };
        // This subscription is never removed, so the button holds a reference to the item for as
        // long as the button exists.
        stateButton.EnabledChanged += (_, _) => item.Enabled = stateButton.Enabled;
        return item;
    }

    /// <summary>
    /// Works the same way as MenuItem, but for asynchronous actions. The click handler awaits the
    /// task, so the UI thread returns to the message loop at the first await, and the rest of the
    /// action continues later.
    /// </summary>
    private static ToolStripMenuItem AsyncMenuItem(Button stateButton, string text, string tooltip, Func<Task> action)
    {
        var item = new ToolStripMenuItem(text)
        {
            Enabled = stateButton.Enabled,
            ToolTipText = tooltip
        };
        // The enabled check happens only at the moment of the click. Any guard against a second
        // click while the action is still running has to come from the action itself disabling the
        // button.
        item.Click += async (_, _) => { if (stateButton.Enabled) await action(); };
        stateButton.EnabledChanged += (_, _) => item.Enabled = stateButton.Enabled;
        return item;
    }
}
