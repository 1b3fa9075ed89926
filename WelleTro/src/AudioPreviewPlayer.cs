using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace WelleTro;

/// <summary>
/// Plays one audio file at a time for the narration and pronunciation forms, with pause, resume,
/// seeking and an optional end point. Playback goes through NAudio's WinMM output, so it sounds on
/// Windows only.
/// </summary>
public sealed class AudioPreviewPlayer : IDisposable
{
    private WaveOut? _output;
    private AudioFileReader? _reader;

    public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;
    public bool IsPaused => _output?.PlaybackState == PlaybackState.Paused;

    /// <summary>
    /// True from a Play call until Stop, also after the file has played to its end.
    /// </summary>
    public bool HasActivePlayback => _output is not null && _reader is not null;
    public TimeSpan CurrentTime => _reader?.CurrentTime ?? TimeSpan.Zero;

    /// <summary>
    /// The rate at which the next Play call plays (1.0 is as recorded); another rate shifts the pitch too.
    /// </summary>
    public double Speed { get; set; } = 1.0;

    public void Play(string path) => Start(path, TimeSpan.Zero, null);

    public void PlayFrom(string path, TimeSpan start) => Start(path, start, null);

    public void PlayRange(string path, TimeSpan start, TimeSpan end) => Start(path, start, end);

    public void Pause()
    {
        if (IsPlaying) _output!.Pause();
    }

    public void Resume()
    {
        if (IsPaused) _output!.Play();
    }

    public bool SeekTo(TimeSpan position)
    {
        if (_reader is null) return false;
        _reader.CurrentTime = position < TimeSpan.Zero ? TimeSpan.Zero : position > _reader.TotalTime ? _reader.TotalTime : position;
        return true;
    }

    public bool SeekRelative(TimeSpan offset) => _reader is not null && SeekTo(_reader.CurrentTime + offset);

    public void Stop()
    {
        var output = _output;
        var reader = _reader;
        _output = null;
        _reader = null;
        try { output?.Stop(); } catch { }
        output?.Dispose();
        reader?.Dispose();
    }

    public void Dispose() => Stop();

    private void Start(string path, TimeSpan start, TimeSpan? end)
    {
        Stop();
        var reader = new AudioFileReader(path);
        WaveOut? output = null;
        try
        {
            if (start > TimeSpan.Zero) reader.CurrentTime = start < reader.TotalTime ? start : reader.TotalTime;
            ISampleProvider source = end is { } until && until > start
                ? new OffsetSampleProvider(reader) { Take = until - start }
                : reader;
            output = new WaveOut();
            output.Init(AtSpeed(source, Speed));
            _reader = reader;
            _output = output;
            output.Play();
        }
        catch
        {
            _output = null;
            _reader = null;
            output?.Dispose();
            reader.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Plays the samples faster or slower by labelling them with a scaled sample rate and resampling
    /// that back to the file's rate.
    /// </summary>
    internal static ISampleProvider AtSpeed(ISampleProvider source, double speed) => speed == 1.0 ? source
        : new WdlResamplingSampleProvider(new RelabelledSampleRate(source, (int)Math.Round(source.WaveFormat.SampleRate * speed)), source.WaveFormat.SampleRate);

    private sealed class RelabelledSampleRate(ISampleProvider source, int sampleRate) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, source.WaveFormat.Channels);

        public int Read(Span<float> buffer) => source.Read(buffer);
    }
}
