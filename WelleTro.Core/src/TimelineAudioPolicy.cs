/*
 * Decides how each timeline clip's audio is mixed: whether a clip's own source audio plays and
 * what volume the project music gets under it. Mode strings are trimmed and lowercased, and
 * anything missing or unrecognized falls back to "project" or "auto", which defer to project-wide
 * flags. ResolveMusicVolume applies project gating, clamped volumes and the clip's music mode, and
 * calls SourceAudioEnabled for auto ducking. The Describe methods build labels from the same
 * normalized modes.
 */
using System;
using System.Linq;

namespace WelleTro;

/// <summary>
/// Centralizes clip-level audio semantics so build, preview, background audition and export
/// resolve the same effective WAV mix.
/// </summary>
public static class TimelineAudioPolicy
{
    public const string SourceProject = "project";
    public const string SourceOn = "on";
    public const string SourceOff = "off";

    public const string MusicAuto = "auto";
    public const string MusicNormal = "normal";
    public const string MusicDuck = "duck";
    public const string MusicMute = "mute";

    public static bool IsValidSourceMode(string? value)
    {
        // Blank input counts as valid because normalization maps it to the project default rather
        // than rejecting it.
        if (string.IsNullOrWhiteSpace(value)) return true;
        var normalized = value.Trim().ToLowerInvariant();
        return normalized is SourceProject or SourceOn or SourceOff;
    }

    public static bool IsValidMusicMode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        var normalized = value.Trim().ToLowerInvariant();
        return normalized is MusicAuto or MusicNormal or MusicDuck or MusicMute;
    }

    public static string NormalizeSourceMode(string? value)
    {
        // Unknown values collapse to the default: " ON " becomes "on", but "loud" becomes
        // "project".
        var normalized = (value ?? SourceProject).Trim().ToLowerInvariant();
        return normalized is SourceOn or SourceOff ? normalized : SourceProject;
    }

    public static string NormalizeMusicMode(string? value)
    {
        var normalized = (value ?? MusicAuto).Trim().ToLowerInvariant();
        return normalized is MusicNormal or MusicDuck or MusicMute ? normalized : MusicAuto;
    }

    public static bool SourceAudioEnabled(FcProject project, FcTimelineItem item)
    {
        // Only video items carry source audio, so any other type is off whatever its mode says.
        if (!item.Type.Equals("video", StringComparison.OrdinalIgnoreCase)) return false;

        return NormalizeSourceMode(item.SourceAudioMode) switch
        {
            SourceOn => true,
            SourceOff => false,
            _ => project.MixSourceAudio
        };
    }

    /// <summary>
    /// Sections of 0.0005 s or less are treated as empty and do not count as enabled audio.
    /// </summary>
    public static bool HasAnyEnabledSourceAudio(FcProject project)
        => project.SourceAudioSections.Any(x => x.Duration > 0.0005)
            || project.Timeline.Any(x => SourceAudioEnabled(project, x));

    public static bool HasConfiguredMusic(FcProject project)
        => !string.IsNullOrWhiteSpace(project.Music) || project.MusicSections.Count > 0;

    public static double ResolveMusicVolume(FcProject project, FcTimelineItem? item)
    {
        // Music is silent when project mixing is off or when neither a music track nor music
        // sections exist.
        if (!project.MixProjectMusic || (string.IsNullOrWhiteSpace(project.Music) && project.MusicSections.Count == 0))
        {
            return 0;
        }

        // Stored volumes are clamped to 0–1, so a stored 1.4 plays at 1.
        var normalVolume = Math.Clamp(project.MusicVolume, 0, 1);
        var duckedVolume = Math.Clamp(project.MusicDuckVolume, 0, 1);

        // Leaving Timeline selected is a valid makeup state. The unplaced-music panel preferences
        // remain authoritative until the user explicitly selects a timeline element.
        if (item is null)
        {
            return normalVolume;
        }

        // In auto mode with auto-duck on, a video clip whose mode is "project" under
        // MixSourceAudio=true gets the ducked volume.
        return NormalizeMusicMode(item.MusicMode) switch
        {
            MusicNormal => normalVolume,
            MusicDuck => duckedVolume,
            MusicMute => 0,
            _ => project.AutoDuckMusicUnderSourceAudio && SourceAudioEnabled(project, item)
                ? duckedVolume
                : normalVolume
        };
    }

    public static string DescribeSourceMode(FcProject project, FcTimelineItem item)
    {
        return NormalizeSourceMode(item.SourceAudioMode) switch
        {
            SourceOn => "On",
            SourceOff => "Off",
            _ => project.MixSourceAudio ? "Project default (On)" : "Project default (Off)"
        };
    }

    public static string DescribeMusicMode(FcProject project, FcTimelineItem item)
    {
        return NormalizeMusicMode(item.MusicMode) switch
        {
            MusicNormal => $"Normal ({project.MusicVolume:P0})",
            MusicDuck => $"Ducked ({project.MusicDuckVolume:P0})",
            MusicMute => "Muted",
            _ => project.AutoDuckMusicUnderSourceAudio ? "Auto (duck when source audio is On)" : "Auto (normal)"
        };
    }
}
