/*
 * Reports whether a newer release exists and opens web links for the user. CheckAsync reads the
 * feed URL from the assembly's metadata. With no feed it returns a "not configured" result and
 * makes no network call. Otherwise it downloads the feed JSON and compares its version with the
 * compiled-in CurrentVersion. UpdateAvailable and a download link are returned only when the
 * feed's version is strictly greater. Every check shares one HttpClient with a 20-second timeout.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// Configured is false only when the build carries no feed URL. DownloadUrl can be non-null only on
/// an available update, and is still null when the feed omits download_url.
/// </summary>
public sealed record WeltetecUpdateCheckResult(bool Configured, bool UpdateAvailable, string Message, string? DownloadUrl);

/// <summary>
/// Checks the update feed that the build names (assembly metadata "WeltetecUpdateFeed", set with
/// -p:WeltetecUpdateFeed=URL). The feed is JSON: {"version":"1.2.3","download_url":"https://..."}.
/// Without a feed the check answers "not configured".
/// </summary>
public static class WeltetecUpdateManager
{
    public const string CurrentVersion = "1.0.14";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static string? FeedUrl => typeof(WeltetecUpdateManager).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(x => x.Key == "WeltetecUpdateFeed")?.Value;

    public static async Task<WeltetecUpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        var feed = FeedUrl;
        if (string.IsNullOrWhiteSpace(feed))
            return new WeltetecUpdateCheckResult(false, false, $"Update checks are not configured in this build of WelleTro {CurrentVersion}.", null);
        using var document = JsonDocument.Parse(await Http.GetStringAsync(feed, ct).ConfigureAwait(false));
        var latest = document.RootElement.GetProperty("version").GetString() ?? "";
        var downloadUrl = document.RootElement.TryGetProperty("download_url", out var url) ? url.GetString() : null;
        if (!Version.TryParse(latest, out var latestVersion))
            throw new InvalidDataException("The update feed names no valid version.");
        // The comparison is numeric per part, so a feed of 1.0.9 counts as older than 1.0.14,
        // although plain string order would rank it newer.
        return latestVersion > Version.Parse(CurrentVersion)
            ? new WeltetecUpdateCheckResult(true, true, $"WelleTro {latest} is available (installed: {CurrentVersion}).", downloadUrl)
            : new WeltetecUpdateCheckResult(true, false, $"WelleTro {CurrentVersion} is up to date.", null);
    }

    /// <summary>Opens an http(s) link in the user's browser; anything else is ignored.</summary>
    public static void OpenExternalLink(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return;
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }
}
