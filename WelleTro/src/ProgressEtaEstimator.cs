/*
 * Estimates the time left in a progress phase from the recently observed rate of progress. Callers
 * feed Observe with a completion fraction and elapsed time. Samples are queued and trimmed to a
 * 45-second window, and the rate between the oldest and newest sample projects the remainder,
 * smoothed against the previous estimate. A change of normalized stage category, or a fraction
 * moving backwards, restarts sampling. Reset also forgets the category, while ResetAt keeps it.
 */
namespace WelleTro;

// Observed-speed ETA state for one rolling progress phase.
public sealed class ProgressEtaEstimator
{
    /// <summary>
    /// Held in arrival order, so Peek gives the oldest sample and Last the newest.
    /// </summary>
    private readonly Queue<(TimeSpan Elapsed, double Fraction)> _samples = new();
    private readonly TimeSpan _sampleWindow = TimeSpan.FromSeconds(45);
    private string _category = "";
    private TimeSpan? _lastEta;
    private double _lastSeenFraction;

    public void Reset()
    {
        _samples.Clear();
        _lastEta = null;
        _lastSeenFraction = 0;
        _category = "";
    }

    /// <summary>
    /// Seeds the queue with a single sample so later observations measure speed from this point
    /// onward.
    /// </summary>
    public void ResetAt(double fraction, TimeSpan elapsed)
    {
        _samples.Clear();
        _lastEta = null;
        _lastSeenFraction = Math.Clamp(fraction, 0, 1);
        _samples.Enqueue((elapsed, _lastSeenFraction));
    }

    /// <summary>
    /// Returns true only when the stage maps to a known category that differs from the current one.
    /// Stages that map to an empty category never restart sampling.
    /// </summary>
    public bool BeginPhase(string? stage, double fraction, TimeSpan elapsed)
    {
        var category = NormalizeCategory(stage);
        if (string.IsNullOrWhiteSpace(category)) return false;
        if (string.Equals(_category, category, StringComparison.Ordinal)) return false;
        ResetAt(fraction, elapsed);
        _category = category;
        return true;
    }

    public TimeSpan? Observe(double fraction, TimeSpan elapsed, bool measured, string? category = null)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        _lastSeenFraction = Math.Max(_lastSeenFraction, fraction);
        // Checked before the measured flag, so a finished phase reports zero even for unmeasured
        // updates.
        if (fraction >= 0.999999) return TimeSpan.Zero;
        if (!measured) return null;
        // A fresh phase holds only its seed sample, so there is nothing to estimate yet.
        if (BeginPhase(category, fraction, elapsed)) return null;
        if (_samples.Count == 0)
        {
            _samples.Enqueue((elapsed, fraction));
            return null;
        }

        var last = _samples.Last();
        // The small tolerance ignores rounding jitter, while a real drop is treated as restarted
        // progress.
        if (fraction + 0.000001 < last.Fraction)
        {
            ResetAt(fraction, elapsed);
            return null;
        }
        // Throttles sampling so that rapid updates do not crowd the window with near-duplicate
        // points.
        if (elapsed - last.Elapsed >= TimeSpan.FromMilliseconds(350) || fraction - last.Fraction >= 0.001)
            _samples.Enqueue((elapsed, fraction));
        // At least two samples are always kept, even when they are older than the window.
        while (_samples.Count > 2 && elapsed - _samples.Peek().Elapsed > _sampleWindow)
            _samples.Dequeue();
        if (_samples.Count < 3) return null;

        var first = _samples.Peek();
        var current = _samples.Last();
        var elapsedDelta = (current.Elapsed - first.Elapsed).TotalSeconds;
        var fractionDelta = current.Fraction - first.Fraction;
        // Requires a span of at least 4 seconds and 0.3% of progress, so short bursts do not
        // produce wild estimates.
        if (elapsedDelta < 4 || fractionDelta < 0.003) return null;
        var speed = fractionDelta / elapsedDelta;
        if (!double.IsFinite(speed) || speed <= 0.0000001) return null;
        // For example, progress from 0.2 to 0.3 over 10 seconds gives a speed of 0.01 per second,
        // so at 0.3 the remainder is 0.7 / 0.01 = 70 seconds.
        var remainingSeconds = (1 - fraction) / speed;
        if (!double.IsFinite(remainingSeconds) || remainingSeconds < 0 || remainingSeconds > TimeSpan.FromDays(7).TotalSeconds)
            return null;
        var eta = TimeSpan.FromSeconds(remainingSeconds);
        if (_lastEta is { } previous)
        {
            // For example, a previous estimate of 100 s and a new one of 70 s blend to 35 + 45.5 =
            // 80.5 s.
            var blended = previous.TotalSeconds * 0.35 + eta.TotalSeconds * 0.65;
            eta = TimeSpan.FromSeconds(Math.Max(0, blended));
        }
        _lastEta = eta;
        return eta;
    }

    public static string NormalizeCategory(string? stage)
    {
        stage = (stage ?? "").Trim();
        if (stage.StartsWith("Preparing AI segment", StringComparison.OrdinalIgnoreCase)) return "ai-prepare";
        if (stage.StartsWith("Extracting source frames", StringComparison.OrdinalIgnoreCase)) return "ai-extract";
        if (stage.Equals("Extracting frames", StringComparison.OrdinalIgnoreCase)) return "standalone-ai-extract";
        if (stage.StartsWith("AI upscaling", StringComparison.OrdinalIgnoreCase)) return "ai-upscale";
        if (stage.StartsWith("Encoding AI segment", StringComparison.OrdinalIgnoreCase)) return "ai-encode";
        if (stage.Equals("Encoding chunk", StringComparison.OrdinalIgnoreCase)) return "standalone-ai-encode";
        if (stage.StartsWith("Rendering segment", StringComparison.OrdinalIgnoreCase)) return "segment-render";
        if (stage.StartsWith("Joining rendered", StringComparison.OrdinalIgnoreCase)) return "join";
        if (stage.Equals("Joining video chunks", StringComparison.OrdinalIgnoreCase)) return "standalone-ai-join";
        if (stage.StartsWith("Preparing project audio", StringComparison.OrdinalIgnoreCase)) return "audio-prepare";
        if (stage.StartsWith("Mixing project audio", StringComparison.OrdinalIgnoreCase)) return "audio-mux";
        if (stage.Equals("Restoring audio and metadata", StringComparison.OrdinalIgnoreCase)) return "standalone-ai-audio";
        if (stage.StartsWith("Finalising video", StringComparison.OrdinalIgnoreCase)) return "finalize";
        // Unrecognized stages yield an empty string, which BeginPhase treats as no phase change.
        return "";
    }
}
