using System.Globalization;
using System.Text;

namespace WelleTro;

/// <summary>
/// Appends unexpected failures to a per-user diagnostics log, one block an entry. Writing never
/// throws: diagnostics must not become a second failure.
/// </summary>
public static class CrashLogService
{
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "logs", "crash.log");

    public static void Write(string context, Exception exception) => Append(context, exception.ToString());

    public static void WriteMessage(string context, string message) => Append(context, message);

    /// <summary>
    /// How many entries the log holds and when the newest was written; no entry text, so it can be
    /// shared in a support report.
    /// </summary>
    public static string GetSummary()
    {
        try
        {
            if (!File.Exists(LogPath)) return "No diagnostic entries recorded.";
            var stamps = File.ReadLines(LogPath).Where(l => l.StartsWith("=== ", StringComparison.Ordinal)).ToList();
            if (stamps.Count == 0) return "No diagnostic entries recorded.";
            var last = stamps[^1][4..].Split(' ', 2)[0];
            return string.Create(CultureInfo.InvariantCulture, $"{stamps.Count} diagnostic entr{(stamps.Count == 1 ? "y" : "ies")}; latest {last}.");
        }
        catch (Exception ex)
        {
            return "Diagnostics log could not be read: " + ex.GetType().Name;
        }
    }

    private static void Append(string context, string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"=== {DateTimeOffset.Now:O} {context}{Environment.NewLine}{text}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch { }
    }
}
