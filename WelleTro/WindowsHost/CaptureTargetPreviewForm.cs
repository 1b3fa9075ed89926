/*
 * Shows a resizable preview window that asks a caller-supplied provider for a frame every 500 ms
 * and displays its bitmap zoomed on black, with title and info text above it. Polling starts only
 * once the form is shown, and the first frame is fetched at that moment. Optional previous/next
 * callbacks add a bottom bar, and each button runs its callback and then refreshes at once. The
 * form takes over each bitmap it displays: a newer frame disposes the prior one, and closing stops
 * the timer and disposes the last.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelleTro;

/// <summary>
/// A null Image means the target cannot be previewed right now; any other bitmap is kept and later
/// disposed by the form.
/// </summary>
public sealed record CapturePreviewFrame(
    string Title,
    string Info,
    Bitmap Image);

public sealed class CaptureTargetPreviewForm : ProfessionalForm
{
    private readonly Func<CapturePreviewFrame> _frameProvider;
    private readonly Action? _previous;
    private readonly Action? _next;
    private readonly PictureBox _picture = new()
    {
        Dock = DockStyle.Fill,
        SizeMode = PictureBoxSizeMode.Zoom,
        BackColor = Color.Black
    };
    private readonly Label _info = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        Padding = new Padding(10, 8, 10, 8)
    };
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so RefreshFrame can update controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new()
    {
        Interval = 500
    };
    /// <summary>
    /// The bitmap on screen, kept so it can be disposed only after its replacement is assigned to
    /// the picture box.
    /// </summary>
    private Bitmap? _current;

    public CaptureTargetPreviewForm(
        Func<CapturePreviewFrame> frameProvider,
        Action? previous = null,
        Action? next = null)
    {
        _frameProvider = frameProvider;
        _previous = previous;
        _next = next;
        Text = "Capture Preview";
        AppInfo.ApplyAppIcon(this);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        Width = 900;
        Height = 620;
        MinimumSize = new Size(560, 400);

        Controls.Add(_picture);
        Controls.Add(_info);

        // The bar is built only when at least one callback exists; a missing callback leaves its
        // button disabled.
        if (_previous is not null || _next is not null)
        {
            var navigation = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(10, 8, 10, 8),
                WrapContents = false
            };
            var previousButton = new Button
            {
                Text = "◀ Previous",
                AutoSize = true,
                Enabled = _previous is not null
            };
            var nextButton = new Button
            {
                Text = "Next ▶",
                AutoSize = true,
                Enabled = _next is not null
            };
            var refreshButton = new Button
            {
                Text = "Refresh Now",
                AutoSize = true
            };
            // The callback runs first so the refresh that follows asks the provider for the newly
            // selected target.
            previousButton.Click += (_, _) =>
            {
                _previous?.Invoke();
                RefreshFrame();
            };
            nextButton.Click += (_, _) =>
            {
                _next?.Invoke();
                RefreshFrame();
            };
            refreshButton.Click += (_, _) => RefreshFrame();
            navigation.Controls.Add(previousButton);
            navigation.Controls.Add(nextButton);
            navigation.Controls.Add(refreshButton);
            Controls.Add(navigation);
            // Sending the bar to the back makes docking reserve its bottom strip before the
            // fill-docked picture is sized.
            navigation.SendToBack();
        }

        Shown += (_, _) =>
        {
            RefreshFrame();
            _timer.Start();
        };
        _timer.Tick += (_, _) => RefreshFrame();
        // The timer is stopped before disposal so no tick can swap images afterwards, and the
        // picture box drops its reference before the bitmap is disposed.
        FormClosed += (_, _) =>
        {
            _timer.Stop();
            var old = _current;
            _current = null;
            _picture.Image = null;
            old?.Dispose();
        };
    }

    /// <summary>
    /// Any exception from the provider is shown in the info label rather than escaping a timer tick
    /// or click handler; the last good image stays visible.
    /// </summary>
    private void RefreshFrame()
    {
        try
        {
            var frame = _frameProvider();
            Text = string.IsNullOrWhiteSpace(frame.Title)
                ? "Capture Preview"
                : "Capture Preview — " + frame.Title;
            // The note about automatic refresh is added only when Info is non-blank; otherwise the
            // label shows just the title.
            _info.Text = string.IsNullOrWhiteSpace(frame.Info)
                ? frame.Title
                : frame.Title + "\r\n" + frame.Info +
                  "\r\nPreview refreshes automatically and is only for identifying the target before recording.";

            // Returning here leaves the previous bitmap on screen while the label reports that the
            // target is unavailable.
            if (frame.Image is null)
            {
                _info.Text += "\r\nThe selected target is not currently available for preview.";
                return;
            }

            var old = _current;
            _current = frame.Image;
            _picture.Image = frame.Image;
            old?.Dispose();
        }
        catch (Exception ex)
        {
            _info.Text = "Could not refresh the capture preview: " + ex.Message;
        }
    }
}
