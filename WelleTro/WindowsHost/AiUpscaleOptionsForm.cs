/*
 * Shows a dialog for choosing one of three AI upscale profiles before an AI 4K build, with a
 * description of the chosen profile and the Real-ESRGAN tool status. The combo box index drives
 * both SelectedProfile and the description text, which UpdateDescription refreshes at construction
 * and on every selection change. Resize and Shown events recompute label width limits so long
 * texts wrap inside the window.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelleTro;

public sealed class AiUpscaleOptionsForm : ProfessionalForm
{
    /// <summary>
    /// The mapping follows the order of items added to the combo box; reordering those items needs
    /// the same change here, and any unknown index falls back to best quality.
    /// </summary>
    public AiUpscaleProfile SelectedProfile => _profile.SelectedIndex switch
    { 1 => AiUpscaleProfile.GameFidelity, 2 => AiUpscaleProfile.AnimeSprite, _ => AiUpscaleProfile.General };

    /// <summary>
    /// DropDownList blocks typed text, so the index is either one of the added items or -1 before
    /// one is chosen, and -1 maps to General.
    /// </summary>
    private readonly ComboBox _profile = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly Label _description = new() { AutoSize = true, Dock = DockStyle.Fill };
    private readonly Label _toolStatus = new() { AutoSize = true, Dock = DockStyle.Fill };

    /// <summary>
    /// The tool path is read only here, so the status text and OK button do not change if tools are
    /// installed while the dialog is open.
    /// </summary>
    public AiUpscaleOptionsForm(ToolLocator tools)
    {
        Text = "WelleTro — AI 4K Upscale"; AppInfo.ApplyAppIcon(this); AutoScaleMode = AutoScaleMode.Dpi;
        Width = 700; Height = 430; MinimumSize = new(620, 390); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.Sizable;
        // The first row takes all remaining height for the content, and the second auto-sizes to
        // fit the button strip at the bottom.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new(14) };
        root.RowStyles.Add(new(SizeType.Percent, 100)); root.RowStyles.Add(new(SizeType.AutoSize)); Controls.Add(root);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, AutoScroll = true, Padding = new(0, 0, 0, 8) };
        // Four auto-sized rows hold the intro, heading, combo box and description, and the fifth
        // fills the leftover height for the tool status; AutoScroll lets a small window scroll
        // this content.
        for (int i = 0; i < 4; i++) body.RowStyles.Add(new(SizeType.AutoSize)); body.RowStyles.Add(new(SizeType.Percent, 100)); root.Controls.Add(body, 0, 0);
        var intro = new Label { AutoSize = true, Dock = DockStyle.Top, Text = "AI 4K enhances source footage with Real-ESRGAN frame by frame, then renders overlays, title cards and other graphics natively at 3840×2160. Standard Build 4K uses conventional FFmpeg scaling and is the much faster option. AI 4K can still take hours on long footage." };
        body.Controls.Add(intro, 0, 0);
        body.Controls.Add(new Label { Text = "AI mode:", AutoSize = true, Font = new(Font, FontStyle.Bold), Padding = new(0, 12, 0, 4) }, 0, 1);
        // Items are added before SelectedIndex is set, because setting index 0 on an empty list
        // would throw.
        _profile.Items.AddRange(new object[] { "Best Quality", "Game – Fidelity / UI Safe", "Fast 2D / Anime" }); _profile.SelectedIndex = 0; body.Controls.Add(_profile, 0, 2);
        body.Controls.Add(_description, 0, 3);
        _toolStatus.Text = tools.RealEsrganPath == null ? "AI upscaler: not installed. Run Settings → Setup / Update Tools before building." : "AI upscaler: ready (Real-ESRGAN NCNN/Vulkan). Fast Anime uses frame-budgeted chunks and can deepen NCNN load/process/save workers on higher-VRAM NVIDIA GPUs, with automatic conservative retry. Tile size remains automatic; 4K encoding uses NVIDIA NVENC when available.";
        body.Controls.Add(_toolStatus, 0, 4);

        // Right-to-left flow places the first button added at the far right, so the order in which
        // buttons are added decides their visual order.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new(0, 8, 0, 0) };
        // Building is disabled while no Real-ESRGAN path is found, matching the status text.
        var ok = new Button { Text = "Build AI 4K", AutoSize = true, DialogResult = DialogResult.OK, Enabled = tools.RealEsrganPath != null };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Help sets no DialogResult, so clicking it opens the help section and leaves the dialog
        // open.
        var help = new Button { Text = "Help", AutoSize = true }; help.Click += (_, _) => HelpDocumentService.OpenGeneralHelpSection(this, "rendering");
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel); buttons.Controls.Add(help); root.Controls.Add(buttons, 0, 1);
        // These map Enter and Escape to the buttons, and the buttons' DialogResult values close
        // the dialog with OK or Cancel.
        AcceptButton = ok; CancelButton = cancel;
        _profile.SelectedIndexChanged += (_, _) => UpdateDescription();
        // Label widths are capped so AutoSize labels wrap instead of widening the scrolling body.
        Resize += (_, _) => ApplyResponsiveWidths(intro); Shown += (_, _) => ApplyResponsiveWidths(intro);
        // Called once here so the first profile's description shows before any change event fires.
        UpdateDescription();
    }

    private void UpdateDescription()
    {
        // Switching on SelectedProfile rather than the raw index keeps the description in step
        // with the returned profile, so index -1 also shows the Best Quality text.
        _description.Text = SelectedProfile switch
        {
            AiUpscaleProfile.AnimeSprite => "Fast 2D / Anime uses realesr-animevideov3. It is optimized for animation, sprites and other 2D game footage. WELTETEC uses a lower-overhead frame-budgeted pipeline and safely increases worker depth on suitable high-VRAM NVIDIA GPUs.",
            AiUpscaleProfile.GameFidelity => "Game – Fidelity / UI Safe is the recommended mode for PSP/PS2-era and other low-resolution game footage. WELTETEC enhances detail with x4plus, separately Lanczos-upscales the original source, detects strong high-frequency text/UI edges, and restores deterministic source pixels around those edges before final timeline scaling. This greatly reduces AI-warped fonts/HUDs while retaining enhancement in the image interior.",
            _ => "Best Quality uses realesrgan-x4plus. Use it when maximum general-purpose detail matters more than processing time, especially for 3D or mixed footage."
        };
    }

    private void ApplyResponsiveWidths(Label intro)
    {
        // The 50 pixels leave room for padding and a vertical scrollbar; for example, a 700-pixel
        // client gives 650, and the width never goes below 360.
        int width = Math.Max(360, ClientSize.Width - 50);
        // A maximum height of 0 means no height limit, so each label grows downward as its text
        // wraps.
        intro.MaximumSize = new(width, 0); _description.MaximumSize = new(width, 0); _toolStatus.MaximumSize = new(width, 0);
    }
}
