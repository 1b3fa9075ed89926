using System.ComponentModel;
using Avalonia.Media;

namespace WelleTro.UI;

/// <summary>
/// One row of the Sources grid. ApplySourceProgress replaces a row with a new instance instead of
/// changing it, so the properties need no change notification.
/// </summary>
internal sealed class SourceRow
{
    public string Id { get; init; } = "";
    public string DisplayId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Url { get; init; } = "";
    public string Resolution { get; init; } = "";
    public string Status { get; init; } = "";
    public string Credit { get; init; } = "";
    public string? LocalFile { get; init; }
}

/// <summary>
/// One row of the Timeline grid. IsPlaying changes while playback follows the timeline, so it and
/// the values derived from it raise PropertyChanged.
/// </summary>
internal sealed class TimelineRow : INotifyPropertyChanged
{
    private bool _isPlaying;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; init; } = "";
    public double TimelineStart { get; init; }
    public double Duration { get; init; }
    public string Type { get; init; } = "";
    public string Name { get; init; } = "";
    public string SourceId { get; init; } = "";
    public string SourceDisplay { get; init; } = "";
    public string McpChanges { get; init; } = "";
    public string Quality { get; init; } = "";
    public bool QualityBelowMinimum { get; init; }
    public bool QualityApproved { get; init; }
    public double SourceStart { get; init; }
    public double Speed { get; init; }
    public string Choices { get; init; } = "";
    public string PortraitFocus { get; init; } = "";
    public string SourceAudio { get; init; } = "";
    public string MusicMode { get; init; } = "";
    public string Transition { get; init; } = "";
    public string Overlay { get; init; } = "";

    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            if (_isPlaying == value) return;
            _isPlaying = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaying)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SourceDisplayMarked)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowBackground)));
        }
    }

    public string StartDisplay => TimelineTimingWindow.FormatTime(TimelineStart);
    public string SourceStartDisplay => string.IsNullOrWhiteSpace(SourceId) ? "—" : TimelineTimingWindow.FormatTime(SourceStart);
    public string DurationDisplay => TimelineTimingWindow.FormatTime(Duration);
    public string SpeedDisplay => (Speed <= 0 ? 1 : Speed).ToString("0.###") + "×";
    public string OverlayDisplay => Overlay;
    public string SourceDisplayMarked => IsPlaying ? "▶ " + SourceDisplay : SourceDisplay;

    /// <summary>
    /// A below-minimum source stays red after it is accepted; only the tint behind it fades.
    /// </summary>
    public IBrush QualityForeground => QualityBelowMinimum ? new SolidColorBrush(Color.FromRgb(178, 34, 34)) : new SolidColorBrush(Color.FromRgb(40, 44, 52));
    public IBrush QualityBackground => !QualityBelowMinimum ? Brushes.Transparent
        : QualityApproved ? new SolidColorBrush(Color.FromArgb(18, 200, 40, 40)) : new SolidColorBrush(Color.FromArgb(46, 200, 40, 40));

    /// <summary>
    /// The playing row wins over the MCP change highlight, so the playhead stays visible on rows
    /// that ChatGPT just changed.
    /// </summary>
    public IBrush RowBackground => IsPlaying ? new SolidColorBrush(Color.FromArgb(60, 45, 125, 210))
        : !string.IsNullOrWhiteSpace(McpChanges) ? new SolidColorBrush(Color.FromArgb(48, 240, 190, 40))
        : Brushes.Transparent;
}

/// <summary>
/// Which sources a Scene Analysis package covers; it picks the suggested file name and title.
/// </summary>
internal enum SceneAnalysisScope
{
    AllRegistered,
    Timeline,
    Selected
}
