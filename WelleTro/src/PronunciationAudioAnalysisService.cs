/*
 * Finds where a target word sits inside a sentence's audio cue, turns an audio window into a
 * sequence of spectral feature frames, and scores how alike two such sequences are.
 * EstimateWordWindow first places the word by each word's share of weighted length. It then moves
 * each edge towards a nearby quiet point and falls back to the proportional estimate when the
 * moved edges look implausible. BuildSignature reads the window as mono, resamples it to 16 kHz,
 * trims quiet edges and builds per-frame band features. Compare aligns two signatures with dynamic
 * time warping and adds a duration penalty. The only shared state is read-only constants, and
 * methods that read audio open the file again on each call.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace WelleTro;

public static class PronunciationAudioAnalysisService
{
    /// <summary>
    /// Signatures are resampled to this rate so the fixed 400 and 200 sample frame sizes in
    /// BuildSignature always mean 25 ms and 12.5 ms.
    /// </summary>
    private const int TargetSampleRate = 16000;

    /// <summary>
    /// A word is a run of letters or digits that may be joined by a straight or curly apostrophe or
    /// a hyphen, so "don't" and "well-known" each count as one word.
    /// </summary>
    private static readonly Regex WordRegex = new Regex(@"[\p{L}\p{N}]+(?:['’\-][\p{L}\p{N}]+)*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Centre frequencies of the Goertzel bands; each feature frame holds one value per band plus
    /// an energy value and a zero-crossing rate.
    /// </summary>
    private static readonly double[] FeatureFrequencies =
        [250d, 400d, 650d, 950d, 1350d, 1900d, 2700d, 3800d, 5200d, 6800d];

    public static TimeSpan GetAudioDuration(string path)
    {
        using var reader = new NAudio.Wave.AudioFileReader(path);
        return reader.TotalTime;
    }

    /// <summary>
    /// Throws unless the audio file exists and both cue times are set. The returned window is
    /// absolute within the file and stays inside the cue, which may have been widened to 250 ms.
    /// </summary>
    public static PronunciationWordWindow EstimateWordWindow(PronunciationOccurrence occurrence)
    {
        var audioPath = occurrence.AudioPath;
        if (string.IsNullOrWhiteSpace(audioPath) || !File.Exists(audioPath) ||
            occurrence.AudioStart is not TimeSpan cueStart || occurrence.AudioEnd is not TimeSpan cueEnd)
            throw new InvalidOperationException("Generated sentence audio is not available for this occurrence.");

        if (cueEnd <= cueStart)
            cueEnd = cueStart + TimeSpan.FromMilliseconds(250);

        var cueSeconds = Math.Max(0.12d, (cueEnd - cueStart).TotalSeconds);
        var sentence = occurrence.SentenceText ?? string.Empty;
        // Target offsets are converted from the source text into positions within the sentence,
        // clamped to the sentence length, and given a length of at least one character.
        var localTargetStart = Math.Clamp(occurrence.TargetStart - occurrence.SentenceStart, 0, sentence.Length);
        var localTargetEnd = Math.Clamp(localTargetStart + Math.Max(1, occurrence.TargetLength), 0, sentence.Length);

        var words = WordRegex.Matches(sentence).Cast<Match>().ToArray();
        double startFraction, endFraction;
        // With no regex words, the fraction comes from character positions; for example, a target
        // at characters 5 to 10 of a 20-character sentence gives 0.25 to 0.5.
        if (words.Length == 0)
        {
            startFraction = sentence.Length == 0 ? 0 : localTargetStart / (double)sentence.Length;
            endFraction = sentence.Length == 0 ? 1 : localTargetEnd / (double)sentence.Length;
        }
        else
        {
            const double exponent = 0.72d;
            // Longer words get more time, but sublinearly: a 1-character word weighs 1 and an
            // 8-character word about 4.47.
            var weights = words.Select(x => Math.Max(1d, Math.Pow(Math.Max(1, x.Length), exponent))).ToArray();
            var totalWeight = Math.Max(1d, weights.Sum());
            var matchedIndexes = Enumerable.Range(0, words.Length)
                .Where(i => words[i].Index < localTargetEnd && words[i].Index + words[i].Length > localTargetStart)
                .ToArray();
            // When no word overlaps the target, for example a target on punctuation, the word
            // whose start is closest is used. Ties go to the earlier word because OrderBy is
            // stable.
            if (matchedIndexes.Length == 0)
            {
                var nearest = Enumerable.Range(0, words.Length).OrderBy(i => Math.Abs(words[i].Index - localTargetStart)).First();
                matchedIndexes = [nearest];
            }
            var first = matchedIndexes.Min();
            var last = matchedIndexes.Max();
            startFraction = weights.Take(first).Sum() / totalWeight;
            endFraction = weights.Take(last + 1).Sum() / totalWeight;
        }

        // The start is kept below 98% and the span is at least 3%, so there is always something to
        // refine.
        startFraction = Math.Clamp(startFraction, 0d, 0.98d);
        endFraction = Math.Clamp(Math.Max(startFraction + 0.03d, endFraction), 0.02d, 1d);

        var slice = ReadMonoSlice(audioPath, cueStart, cueEnd);
        // Below 32 samples there is too little audio to search for quiet points, so only the
        // proportional estimate is padded.
        if (slice.Samples.Length < 32)
        {
            var paddedStart = cueStart + TimeSpan.FromSeconds(cueSeconds * startFraction);
            var paddedEnd = cueStart + TimeSpan.FromSeconds(cueSeconds * endFraction);
            return ExpandAndClamp(paddedStart, paddedEnd, cueStart, cueEnd, 0.04, 0.07, 0.12);
        }

        var estimatedStartSeconds = cueSeconds * startFraction;
        var estimatedEndSeconds = cueSeconds * endFraction;
        var estimatedDuration = Math.Max(0.12d, estimatedEndSeconds - estimatedStartSeconds);
        var estimatedCenter = (estimatedStartSeconds + estimatedEndSeconds) / 2d;
        // Each edge may move at most 55 ms inwards but 0.16 to 0.38 s outwards. The start is
        // searched mostly earlier and the end mostly later, so refinement tends to widen the
        // window.
        var boundarySearch = Math.Min(0.055d, estimatedDuration * 0.18d);
        var maximumBoundaryMovement = Math.Clamp(estimatedDuration * 0.85d, 0.16d, 0.38d);

        var refinedStart = FindQuietBoundary(slice.Samples, slice.SampleRate, estimatedStartSeconds,
            searchBefore: maximumBoundaryMovement, searchAfter: boundarySearch);
        var refinedEnd = FindQuietBoundary(slice.Samples, slice.SampleRate, estimatedEndSeconds,
            searchBefore: boundarySearch, searchAfter: maximumBoundaryMovement);
        var refinedDuration = refinedEnd - refinedStart;
        var refinedCenter = (refinedStart + refinedEnd) / 2d;

        // Checks on the refined edges, with worked numbers for an estimate of 0.5 to 0.8 s: the
        // start must stay at or below 0.605 and the end at or above 0.695. The centre must also
        // stay within 0.566 to 0.734, and the duration must not exceed 0.67 s.
        var maximumCenterDrift = Math.Max(0.06d, estimatedDuration * 0.28d);
        var minimumOutwardMovement = Math.Min(0.05d, estimatedDuration * 0.15d);
        var fallbackPastBoundary = refinedStart > estimatedCenter - minimumOutwardMovement ||
            refinedEnd < estimatedCenter + minimumOutwardMovement;
        var fallbackEstimate = Math.Abs(refinedCenter - estimatedCenter) > maximumCenterDrift ||
            refinedDuration > estimatedDuration * 1.9d + 0.10d;
        // A window under 70 ms, or one that fails any check, reverts to the proportional estimate
        // with a 120 ms minimum.
        if (refinedEnd <= refinedStart + 0.07d || fallbackPastBoundary || fallbackEstimate)
        {
            refinedStart = estimatedStartSeconds;
            refinedEnd = Math.Max(estimatedEndSeconds, estimatedStartSeconds + 0.12d);
        }

        var start = cueStart + TimeSpan.FromSeconds(refinedStart);
        var end = cueStart + TimeSpan.FromSeconds(refinedEnd);
        // Confidence is measured on the unpadded refined edges, relative to the slice start. It
        // replaces the fixed 0.5 that ExpandAndClamp sets.
        var confidence = BoundaryConfidence(slice.Samples, slice.SampleRate, refinedStart, refinedEnd);
        return ExpandAndClamp(start, end, cueStart, cueEnd, 0.035, 0.06, 0.12) with { BoundaryConfidence = confidence };
    }

    /// <summary>
    /// Pads the window, clamps it into the cue, and then stretches it to the minimum around its
    /// centre. When the stretch crosses a cue edge, the window is shifted back rather than shrunk.
    /// </summary>
    private static PronunciationWordWindow ExpandAndClamp(TimeSpan start, TimeSpan end, TimeSpan cueStart, TimeSpan cueEnd,
        double before, double after, double minimumSeconds)
    {
        start -= TimeSpan.FromSeconds(before);
        end += TimeSpan.FromSeconds(after);
        if (start < cueStart) start = cueStart;
        if (end > cueEnd) end = cueEnd;
        if ((end - start).TotalSeconds < minimumSeconds)
        {
            // The Math.Max guards against a negative span when clamping has pushed the end before
            // the start.
            var centre = start + TimeSpan.FromTicks(Math.Max(0L, (end - start).Ticks / 2L));
            start = centre - TimeSpan.FromSeconds(minimumSeconds / 2d);
            end = centre + TimeSpan.FromSeconds(minimumSeconds / 2d);
            if (start < cueStart) { end += cueStart - start; start = cueStart; }
            if (end > cueEnd) { start -= end - cueEnd; end = cueEnd; }
            // Only a cue shorter than the minimum reaches this clamp, and then the window becomes
            // the whole cue.
            if (start < cueStart) start = cueStart;
        }
        return new PronunciationWordWindow(start, end, 0.5d);
    }

    /// <summary>
    /// Scans candidate positions in steps of a quarter of an 18 ms window and picks the one with
    /// the lowest RMS, penalised by distance from the expected point. The result is in seconds from
    /// the slice start. At 44.1 kHz, the window is 793 samples and the step is 198.
    /// </summary>
    private static double FindQuietBoundary(float[] samples, int sampleRate, double expectedSeconds, double searchBefore, double searchAfter)
    {
        var expectedIndex = Math.Clamp((int)Math.Round(expectedSeconds * sampleRate), 0, Math.Max(0, samples.Length - 1));
        var firstIndex = Math.Max(0, expectedIndex - (int)(searchBefore * sampleRate));
        var lastIndex = Math.Min(samples.Length - 1, expectedIndex + (int)(searchAfter * sampleRate));
        var windowSize = Math.Max(16, (int)(0.018d * sampleRate));
        var step = Math.Max(4, windowSize / 4);
        // Offsets are divided by the longer search side, so the farthest candidate on that side
        // gets 1.
        var maximumOffset = Math.Max(1, Math.Max(expectedIndex - firstIndex, lastIndex - expectedIndex));
        var best = expectedIndex;
        var bestScore = double.MaxValue;

        for (var i = firstIndex; i <= lastIndex; i += step)
        {
            var rms = WindowRms(samples, i - windowSize / 2, windowSize);
            var normalisedOffset = Math.Abs(i - expectedIndex) / (double)maximumOffset;
            // Keep the boundary near the acoustic estimate. A quieter pause somewhere else is not
            // necessarily a better word border and should not reduce the window back towards zero.
            var score = rms * (1d + 0.45d * normalisedOffset) + normalisedOffset * 0.006d;
            // Strict less-than keeps the earliest candidate among equal scores.
            if (score < bestScore)
            {
                bestScore = score;
                best = i;
            }
        }

        return best / (double)sampleRate;
    }

    /// <summary>
    /// Compares the RMS of 20 ms windows just inside each edge with a 20 ms window in the middle.
    /// For example, edge RMS 0.01 against a middle of 0.1 gives 0.9. A silent middle gives 0.35,
    /// and other results are clamped to 0.2 to 0.95.
    /// </summary>
    private static double BoundaryConfidence(float[] samples, int sampleRate, double startSeconds, double endSeconds)
    {
        var windowSize = Math.Max(16, (int)(0.020d * sampleRate));
        var startIndex = (int)(startSeconds * sampleRate);
        var endIndex = (int)(endSeconds * sampleRate);
        var boundaryRms = (WindowRms(samples, startIndex, windowSize) + WindowRms(samples, endIndex - windowSize, windowSize)) / 2d;
        var innerIndex = Math.Clamp((startIndex + endIndex) / 2 - windowSize / 2, 0, Math.Max(0, samples.Length - windowSize));
        var innerRms = WindowRms(samples, innerIndex, windowSize);
        if (innerRms <= 0.000001d)
            return 0.35d;
        return Math.Clamp(1d - (boundaryRms / (innerRms + 0.000001d)), 0.2d, 0.95d);
    }

    /// <summary>
    /// The start is clamped into the array and the count is cut at the end. Windows that reach past
    /// either edge measure the nearest available samples, and an empty array gives 0.
    /// </summary>
    private static double WindowRms(float[] samples, int start, int count)
    {
        if (samples.Length == 0)
            return 0d;
        start = Math.Clamp(start, 0, samples.Length - 1);
        var end = Math.Min(samples.Length, start + Math.Max(1, count));
        double sum = 0;
        for (var i = start; i < end; i++)
            sum += samples[i] * samples[i];
        return Math.Sqrt(sum / Math.Max(1, end - start));
    }

    /// <summary>
    /// Throws FileNotFoundException when the audio is missing. The duration returned is measured
    /// after trimming, so leading and trailing quiet does not count.
    /// </summary>
    public static PronunciationAcousticSignature BuildSignature(PronunciationOccurrence occurrence,
        PronunciationWordWindow window)
    {
        var audioPath = occurrence.AudioPath;
        if (string.IsNullOrWhiteSpace(audioPath) || !File.Exists(audioPath))
            throw new FileNotFoundException("Generated narration audio was not found.", audioPath);

        var source = ReadMonoSlice(audioPath, window.Start, window.End);
        var resampled = ResampleLinear(source.Samples, source.SampleRate, TargetSampleRate);
        resampled = TrimLowEnergy(resampled, TargetSampleRate);
        // Anything shorter than 10 ms (160 samples) yields no frames, which Compare reports as
        // "Could not analyse".
        if (resampled.Length < TargetSampleRate / 100)
            return new PronunciationAcousticSignature([], resampled.Length / (double)TargetSampleRate);

        const int frameSize = 400;   // 25 ms at 16 kHz
        const int hopSize = 200;     // 12.5 ms
        var frames = new List<double[]>();
        for (var offset = 0; offset < resampled.Length; offset += hopSize)
        {
            var count = Math.Min(frameSize, resampled.Length - offset);
            // The last partial frame is kept and zero-padded if it has at least 120 samples.
            if (count < frameSize * 3 / 10)
                break;
            var frame = new float[frameSize];
            Array.Copy(resampled, offset, frame, 0, count);
            ApplyHann(frame);
            frames.Add(BuildFrameFeatures(frame, TargetSampleRate));
        }

        return new PronunciationAcousticSignature(frames.ToArray(), resampled.Length / (double)TargetSampleRate);
    }

    public static PronunciationAcousticComparison Compare(PronunciationAcousticSignature reference,
        PronunciationAcousticSignature candidate)
    {
        if (reference.Frames.Length == 0 || candidate.Frames.Length == 0)
            return new PronunciationAcousticComparison(0, "Could not analyse", true);

        var frameDistance = DynamicTimeWarpingDistance(reference.Frames, candidate.Frames);
        // The penalty is 0.28 times the absolute log of the duration ratio, capped at 0.65; a
        // candidate twice as long adds 0.194.
        var ratio = Math.Max(0.01d, candidate.DurationSeconds) / Math.Max(0.01d, reference.DurationSeconds);
        var durationPenalty = Math.Min(0.65d, Math.Abs(Math.Log(ratio)) * 0.28d);
        var combinedDistance = frameDistance * 4.5d + durationPenalty;
        // Example: a frame distance of 0.02 with equal durations gives a combined distance of 0.09
        // and a score of about 80. Scores of 70 and 58 correspond to combined distances of about
        // 0.146 and 0.222.
        var score = Math.Clamp(100d * Math.Exp(-2.45d * combinedDistance), 0d, 100d);

        // The boolean is true for both lower bands and false only at 70 or above.
        if (score < 58d)
            return new PronunciationAcousticComparison(score, $"Review — {score:0}% similar", true);
        if (score < 70d)
            return new PronunciationAcousticComparison(score, $"Possible difference — {score:0}%", true);
        return new PronunciationAcousticComparison(score, $"Likely similar — {score:0}%", false);
    }

    private sealed record AudioSlice(float[] Samples, int SampleRate);

    /// <summary>
    /// Reads interleaved float samples from start to end and averages the channels into mono. A
    /// negative start reads from zero, and an empty or reversed span reads 120 ms. Near the end of
    /// the file, the result can be shorter than requested.
    /// </summary>
    private static AudioSlice ReadMonoSlice(string path, TimeSpan start, TimeSpan end)
    {
        using var reader = new NAudio.Wave.AudioFileReader(path);
        var sampleRate = reader.WaveFormat.SampleRate;
        var channels = Math.Max(1, reader.WaveFormat.Channels);
        var safeStart = start < TimeSpan.Zero ? TimeSpan.Zero : start;
        var safeEnd = end <= safeStart ? safeStart + TimeSpan.FromMilliseconds(120) : end;
        reader.CurrentTime = safeStart;
        var needed = Math.Max(1, (int)Math.Ceiling((safeEnd - safeStart).TotalSeconds * sampleRate));
        var interleaved = new float[Math.Max(channels, needed * channels)];
        var read = 0;
        while (read < interleaved.Length)
        {
            var count = reader.Read(interleaved.AsSpan(read, interleaved.Length - read));
            if (count <= 0) break;
            read += count;
        }
        // Integer division drops any incomplete trailing frame.
        var frames = read / channels;
        var mono = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            double value = 0;
            for (var c = 0; c < channels; c++)
                value += interleaved[i * channels + c];
            mono[i] = (float)(value / channels);
        }
        return new AudioSlice(mono, sampleRate);
    }

    /// <summary>
    /// When no resampling is needed, the input array itself is returned. For example, going from
    /// 44.1 kHz to 16 kHz turns 4410 samples into 1600, each interpolated between two neighbours
    /// spaced 2.756 input samples apart.
    /// </summary>
    private static float[] ResampleLinear(float[] input, int sourceRate, int targetRate)
    {
        if (input.Length == 0 || sourceRate <= 0 || targetRate <= 0 || sourceRate == targetRate)
            return input;

        var outputLength = Math.Max(1, (int)Math.Round(input.Length * (targetRate / (double)sourceRate)));
        var output = new float[outputLength];
        var ratio = sourceRate / (double)targetRate;
        for (var i = 0; i < outputLength; i++)
        {
            var position = i * ratio;
            var left = Math.Clamp((int)position, 0, input.Length - 1);
            var right = Math.Min(input.Length - 1, left + 1);
            var fraction = position - left;
            output[i] = (float)(input[left] + (input[right] - input[left]) * fraction);
        }
        return output;
    }

    /// <summary>
    /// Keeps the span from the first to the last 20 ms window whose RMS reaches the larger of
    /// 0.0035 and 10% of the peak, plus 25 ms before it and 35 ms after it. Input under 64 samples,
    /// a silent peak, or a span of 80 samples or fewer is returned unchanged.
    /// </summary>
    private static float[] TrimLowEnergy(float[] input, int sampleRate)
    {
        if (input.Length < 64) return input;
        var window = Math.Max(32, (int)(sampleRate * 0.020d));
        var hop = Math.Max(16, window / 2);
        var frames = new List<(int Start, double Rms)>();
        for (var i = 0; i < input.Length; i += hop)
            frames.Add((i, WindowRms(input, i, window)));
        var max = frames.Count == 0 ? 0 : frames.Max(x => x.Rms);
        if (max <= 0.00001d) return input;
        var threshold = Math.Max(0.0035d, max * 0.10d);
        var first = frames.FirstOrDefault(x => x.Rms >= threshold).Start;
        var lastFrame = frames.LastOrDefault(x => x.Rms >= threshold);
        var last = Math.Min(input.Length, lastFrame.Start + window);
        if (last <= first + 80) return input;
        first = Math.Max(0, first - (int)(sampleRate * 0.025d));
        last = Math.Min(input.Length, last + (int)(sampleRate * 0.035d));
        return input[first..last];
    }

    /// <summary>
    /// Tapers both ends of the frame to zero so the band powers are not smeared by the frame's hard
    /// edges.
    /// </summary>
    private static void ApplyHann(float[] frame)
    {
        if (frame.Length <= 1) return;
        for (var i = 0; i < frame.Length; i++)
            frame[i] *= (float)(0.5 - 0.5 * Math.Cos((2 * Math.PI * i) / (frame.Length - 1)));
    }

    /// <summary>
    /// Builds ten band values that sum to 1, then an RMS value scaled by 8 and capped at 1, then
    /// the zero-crossing rate. Bands are capped at 45% of the sample rate, which at 16 kHz leaves
    /// all ten unchanged.
    /// </summary>
    private static double[] BuildFrameFeatures(float[] frame, int sampleRate)
    {
        var features = new double[FeatureFrequencies.Length + 2];
        var energies = new double[FeatureFrequencies.Length];
        double totalEnergy = 0;
        for (var i = 0; i < FeatureFrequencies.Length; i++)
        {
            var frequency = Math.Min(FeatureFrequencies[i], sampleRate * 0.45d);
            var power = GoertzelPower(frame, sampleRate, frequency);
            energies[i] = Math.Log10(1e-10 + power);
        }

        // Shift log values so one dominant bin cannot overpower the similarity calculation.
        var max = energies.Max();
        // Each band becomes exp of its log difference from the loudest band, floored at -20, so
        // the loudest band gives 1. A band 2 units lower gives about 0.135.
        for (var i = 0; i < energies.Length; i++)
        {
            var value = Math.Exp(Math.Clamp(energies[i] - max, -20d, 0d));
            energies[i] = value;
            totalEnergy += value;
        }
        // Dividing by the total removes overall loudness, so only the spectral shape is compared
        // here.
        for (var i = 0; i < energies.Length; i++)
            features[i] = energies[i] / Math.Max(1e-9, totalEnergy);

        double energy = 0;
        var crossings = 0;
        for (var i = 0; i < frame.Length; i++)
        {
            energy += frame[i] * frame[i];
            if (i > 0 && Math.Sign(frame[i]) != Math.Sign(frame[i - 1]))
                crossings++;
        }
        features[^2] = Math.Clamp(Math.Sqrt(energy / Math.Max(1, frame.Length)) * 8d, 0d, 1d);
        features[^1] = crossings / (double)Math.Max(1, frame.Length - 1);
        return features;
    }

    /// <summary>
    /// Runs the Goertzel recurrence over the frame and returns the squared magnitude at one
    /// frequency. It is floored at zero against rounding.
    /// </summary>
    private static double GoertzelPower(float[] samples, int sampleRate, double frequency)
    {
        var omega = 2 * Math.PI * frequency / sampleRate;
        var coefficient = 2 * Math.Cos(omega);
        double q0 = 0, q1 = 0, q2 = 0;
        foreach (var sample in samples)
        {
            q0 = sample + coefficient * q1 - q2;
            q2 = q1;
            q1 = q0;
        }
        return Math.Max(0, q1 * q1 + q2 * q2 - coefficient * q1 * q2);
    }

    /// <summary>
    /// Uses two rolling rows of the cost matrix. Only the corner cell starts at zero, so every path
    /// begins at the first frames of both sequences. The total cost is divided by rows plus columns
    /// so that longer sequences are not scored worse for length alone.
    /// </summary>
    private static double DynamicTimeWarpingDistance(double[][] a, double[][] b)
    {
        var rows = a.Length;
        var cols = b.Length;
        var previous = Enumerable.Repeat(double.PositiveInfinity, cols + 1).ToArray();
        var current = new double[cols + 1];
        previous[0] = 0;
        for (var i = 1; i <= rows; i++)
        {
            Array.Fill(current, double.PositiveInfinity);
            for (var j = 1; j <= cols; j++)
            {
                var cost = FeatureDistance(a[i - 1], b[j - 1]);
                current[j] = cost + Math.Min(previous[j], Math.Min(current[j - 1], previous[j - 1]));
            }
            (previous, current) = (current, previous);
        }
        return previous[cols] / Math.Max(1, rows + cols);
    }

    /// <summary>
    /// Returns the weighted root-mean-square difference over the features both frames share.
    /// </summary>
    private static double FeatureDistance(double[] a, double[] b)
    {
        var length = Math.Min(a.Length, b.Length);
        double sum = 0;
        for (var i = 0; i < length; i++)
        {
            // Energy and zero-crossing features are deliberately de-emphasised.
            var weight = i >= length - 2 ? 0.35d : 1d;
            var difference = a[i] - b[i];
            sum += weight * difference * difference;
        }
        return Math.Sqrt(sum / Math.Max(1, length));
    }
}
