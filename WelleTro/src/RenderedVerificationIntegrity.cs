/*
 * Computes SHA-256 hex fingerprints of the timeline fields that shape a rendered segment or a
 * single layout panel, and of a preview file's name, size and write time. The IsCurrent overloads
 * accept a stored verification only if it is verified, used the pixel review method, and its
 * stored fingerprint equals one recomputed from the current item or panel. Any edit to a hashed
 * field therefore invalidates it. IsExactPreviewMatch checks the stored preview fingerprint
 * against the file now on disk.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// Binds rendered-media verification to the timeline parameters that
/// determine the rendered pixels.
/// </summary>
public static class RenderedVerificationIntegrity
{
    /// <summary>
    /// Stored ReviewMethod must equal this, ignoring case.
    /// </summary>
    public const string PixelReviewMethod = "encoded_pixel_visual";

    /// <summary>
    /// The fields and their order define the serialized JSON, so adding, removing or reordering one
    /// changes every fingerprint and invalidates all stored segment verifications; unlisted fields
    /// never affect it.
    /// </summary>
    public static string SegmentFingerprint(FcTimelineItem item) => Hash(JsonSerializer.Serialize(new
    {
        item.Type,
        item.TimelineStart,
        item.Duration,
        item.SourceId,
        item.SourceStart,
        item.Asset,
        item.Text,
        item.Background,
        item.Speed,
        item.Fit,
        item.PortraitFocusX,
        item.Motion,
        item.Transition,
        item.TransitionDuration,
        item.Overlay,
        // The arrangement sits inside the panel entry, so an item without panels keeps its hash.
        PanelLayout = item.PanelLayout is null ? null : new
        {
            item.PanelLayout.Layout,
            Panels = item.PanelLayout.Panels.Select(
                p => new { p.SourceId, p.SourceStart, p.SourceDuration, p.Speed, p.FocusX, p.Label, p.HighlightStart, p.HighlightEnd }).ToArray()
        }
    }, FcJson.Options));

    /// <summary>
    /// Parent timing, layout and panel index are included, so moving the parent or reordering
    /// panels invalidates a panel's verification even when its own source fields are unchanged.
    /// </summary>
    public static string PanelFingerprint(FcTimelineItem parent, FcPanelSource panel, int panelIndex) =>
        Hash(JsonSerializer.Serialize(new
        {
            parent.TimelineStart,
            parent.Duration,
            Layout = parent.PanelLayout?.Layout,
            PanelIndex = panelIndex,
            panel.SourceId,
            panel.SourceStart,
            panel.SourceDuration,
            panel.Speed,
            panel.FocusX,
            panel.Label,
            panel.HighlightStart,
            panel.HighlightEnd
        }, FcJson.Options));

    /// <summary>
    /// Fast identity for the exact preview file. Name, size, and modified UTC
    /// ticks are enough to reject a regenerated file that shares a path while
    /// avoiding a full content hash.
    /// </summary>
    public static string PreviewFingerprint(string preview)
    {
        // FileInfo.Length throws for a missing file, which is why IsExactPreviewMatch checks
        // existence first.
        var info = new FileInfo(Path.GetFullPath(preview));
        return Hash($"{info.Name}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
    }

    public static bool IsCurrent(
        FcRenderedVerification? verification,
        FcTimelineItem item,
        string latestPreview)
    {
        // Null verification, or Verified null or false, counts as not current.
        if (verification?.Verified != true) return false;
        if (!string.Equals(verification.ReviewMethod,
                PixelReviewMethod, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // A blank stored fingerprint is rejected rather than compared.
        if (string.IsNullOrWhiteSpace(verification.SegmentFingerprint) ||
            !string.Equals(verification.SegmentFingerprint,
                SegmentFingerprint(item), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return true;
    }

    public static bool IsCurrent(
        FcRenderedVerification? verification,
        FcTimelineItem parent,
        FcPanelSource panel,
        int panelIndex,
        string latestPreview)
    {
        if (verification?.Verified != true) return false;
        if (!string.Equals(verification.ReviewMethod,
                PixelReviewMethod, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Panel verifications keep their panel hash in the SegmentFingerprint field.
        if (string.IsNullOrWhiteSpace(verification.SegmentFingerprint) ||
            !string.Equals(verification.SegmentFingerprint,
                PanelFingerprint(parent, panel, panelIndex), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return true;
    }

    public static bool IsExactPreviewMatch(
        FcRenderedVerification? verification,
        string? latestPreview)
    {
        if (verification?.Verified != true) return false;
        if (string.IsNullOrWhiteSpace(latestPreview) || !File.Exists(latestPreview)) return false;
        if (string.IsNullOrWhiteSpace(verification.PreviewFingerprint)) return false;
        return string.Equals(
            verification.PreviewFingerprint,
            PreviewFingerprint(latestPreview),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 uppercase hex characters; comparisons elsewhere ignore
    /// case.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
