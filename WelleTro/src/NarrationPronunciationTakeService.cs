namespace WelleTro;

/// <summary>
/// Saved pronunciation audio of the global dictionary: a Natural Guide (the runtime compares its
/// own rendering against it) or an Exact Audio lock (the runtime splices it in). The audio is
/// copied into the settings folder, so a rule keeps working when its test take is deleted.
/// </summary>
public static class NarrationPronunciationTakeService
{
    public static string StorageDirectory => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "pronunciation-takes");

    public static bool HasValidLock(NarrationPronunciationEntry entry) =>
        !string.IsNullOrWhiteSpace(entry.LockedTakeId) && !string.IsNullOrWhiteSpace(entry.LockedAudioPath) && File.Exists(entry.LockedAudioPath);

    public static bool HasValidGuide(NarrationPronunciationEntry entry) =>
        !string.IsNullOrWhiteSpace(entry.GuideTakeId) && !string.IsNullOrWhiteSpace(entry.GuideAudioPath) && File.Exists(entry.GuideAudioPath);

    /// <summary>
    /// Makes the audio the entry's Natural Guide. Any earlier guide or lock of the entry is
    /// replaced, so the rule has one kind of saved audio.
    /// </summary>
    public static void SaveNaturalGuide(NarrationPronunciationEntry entry, string audioPath)
    {
        var (id, stored) = Store(entry, audioPath);
        var previous = SavedAudio(entry);
        entry.GuideTakeId = id;
        entry.GuideAudioPath = stored;
        entry.LockedTakeId = null;
        entry.LockedAudioPath = null;
        DeleteStored(previous);
    }

    /// <summary>
    /// Makes the audio the entry's Exact Audio lock, replacing any earlier guide or lock.
    /// </summary>
    public static void LockExactTake(NarrationPronunciationEntry entry, string audioPath)
    {
        var (id, stored) = Store(entry, audioPath);
        var previous = SavedAudio(entry);
        entry.LockedTakeId = id;
        entry.LockedAudioPath = stored;
        entry.GuideTakeId = null;
        entry.GuideAudioPath = null;
        DeleteStored(previous);
    }

    public static void ClearAudioTake(NarrationPronunciationEntry entry)
    {
        var previous = SavedAudio(entry);
        entry.GuideTakeId = null;
        entry.GuideAudioPath = null;
        entry.LockedTakeId = null;
        entry.LockedAudioPath = null;
        DeleteStored(previous);
    }

    /// <summary>
    /// Deletes the stored audio that the old rules referenced and the new rules no longer do.
    /// </summary>
    public static void CleanupRemovedLocks(IEnumerable<NarrationPronunciationEntry> before, IEnumerable<NarrationPronunciationEntry> after)
    {
        var kept = new HashSet<string>(after.SelectMany(SavedAudio), StringComparer.OrdinalIgnoreCase);
        DeleteStored(before.SelectMany(SavedAudio).Where(x => !kept.Contains(x)).ToList());
    }

    /// <summary>
    /// The takes the runtime needs for the markers that the text processor writes: a valid lock as
    /// exact audio, otherwise a valid guide.
    /// </summary>
    public static IReadOnlyList<ChatterboxRuntimeService.ChatterboxPronunciationTake> RuntimeTakes(IEnumerable<NarrationPronunciationEntry> pronunciations)
    {
        var takes = new List<ChatterboxRuntimeService.ChatterboxPronunciationTake>();
        foreach (var entry in pronunciations ?? [])
        {
            if (HasValidLock(entry)) takes.Add(new(entry.LockedTakeId!.Trim(), entry.LockedAudioPath!, "exact"));
            else if (HasValidGuide(entry)) takes.Add(new(entry.GuideTakeId!.Trim(), entry.GuideAudioPath!, "guide"));
        }
        return takes;
    }

    private static (string Id, string Path) Store(NarrationPronunciationEntry entry, string audioPath)
    {
        if (string.IsNullOrWhiteSpace(audioPath) || !File.Exists(audioPath))
            throw new FileNotFoundException("The pronunciation take audio was not found.", audioPath);
        Directory.CreateDirectory(StorageDirectory);
        var id = Guid.NewGuid().ToString("N");
        var extension = Path.GetExtension(audioPath);
        var stored = Path.Combine(StorageDirectory, FcHash.SafeFileName(entry.Written) + "_" + id + (string.IsNullOrEmpty(extension) ? ".wav" : extension));
        File.Copy(audioPath, stored, true);
        return (id, stored);
    }

    private static IEnumerable<string> SavedAudio(NarrationPronunciationEntry entry) =>
        new[] { entry.GuideAudioPath, entry.LockedAudioPath }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => Path.GetFullPath(x!));

    /// <summary>
    /// Only files inside the take store are deleted; a path that points elsewhere belongs to the
    /// user.
    /// </summary>
    private static void DeleteStored(IEnumerable<string> paths)
    {
        var root = Path.GetFullPath(StorageDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var path in paths.ToList())
        {
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
