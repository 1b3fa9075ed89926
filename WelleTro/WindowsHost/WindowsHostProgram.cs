using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace WelleTro;

/// <summary>
/// The Windows helper's start. The desktop program runs it as --licence-check, as the shared MCP
/// broker (--background-host), as a tool host for one command (--tool), and Explorer runs its
/// verbs (--thumbnail-composer-explorer, --ai-upscale-explorer, --normalize-narration-explorer).
/// Every mode but the check itself runs only while the licence check passes.
/// </summary>
internal static class WindowsHostProgram
{
    [STAThread]
    private static int Main(string[] args)
    {
        var licensed = new WeltetecLicenseService().GetStatus().IsLicensed;
        if (args.Contains("--licence-check", StringComparer.OrdinalIgnoreCase)) return licensed ? 0 : 1;
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (!licensed)
        {
            Application.Run(new LicenseForm());
            return 1;
        }

        var options = ParseOptions(args, out var paths, out var arguments);
        if (options.TryGetValue("--background-host", out _))
            return RunHost(options, arguments, command: null);
        if (options.TryGetValue("--tool", out var command))
            return RunHost(options, arguments, command);
        if (options.ContainsKey("--thumbnail-composer-explorer"))
        {
            var composerDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WelleTro", "Thumbnail Composer");
            Directory.CreateDirectory(composerDir);
            var workspace = new Workspace(Path.Combine(composerDir, "ThumbnailComposer.ftproject"));
            Application.Run(new YouTubePublishingForm(workspace, new ToolLocator(), FileLog("thumbnail-composer"), thumbnailComposerOnly: true, initialImage: paths.FirstOrDefault()));
            return 0;
        }
        if (options.ContainsKey("--ai-upscale-explorer"))
        {
            // Explorer starts one process per selected file; the first collects the others' paths.
            var videos = ExplorerInvocationBatcher.Collect("ai-upscale", paths);
            if (videos.Count > 0) Application.Run(new AiVideoUpscaleForm(videos, new ToolLocator()));
            return 0;
        }
        if (options.ContainsKey("--normalize-narration-explorer"))
            return NormalizeNarration(paths);
        Application.Run(new MainForm(paths.FirstOrDefault()));
        return 0;
    }

    /// <summary>
    /// Options are "--name value" pairs (flags without a value map to ""), every "--arg key=value"
    /// goes into the argument map and anything else is a file path.
    /// </summary>
    private static Dictionary<string, string> ParseOptions(string[] args, out List<string> paths, out Dictionary<string, string> arguments)
    {
        var flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "--background-host", "--thumbnail-composer-explorer", "--ai-upscale-explorer", "--normalize-narration-explorer" };
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        arguments = new Dictionary<string, string>(StringComparer.Ordinal);
        paths = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (flags.Contains(args[i])) options[args[i]] = "";
            else if (args[i].Equals("--arg", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                var pair = args[++i];
                var equals = pair.IndexOf('=');
                if (equals > 0) arguments[pair[..equals]] = pair[(equals + 1)..];
            }
            else if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length) options[args[i]] = args[++i];
            else paths.Add(args[i]);
        }
        return options;
    }

    /// <summary>
    /// Runs a hidden MainForm for the owner window: as its MCP broker (no command) or to run one
    /// tool command, whose diagnostics and timeline playback go to standard output. The host ends
    /// when its owner process ends, and a tool host also when its command and windows are done.
    /// </summary>
    private static int RunHost(Dictionary<string, string> options, Dictionary<string, string> arguments, string? command)
    {
        var ownerPid = options.TryGetValue("--owner-pid", out var pidText) && int.TryParse(pidText, out var pid) ? pid : 0;
        var ownerInstanceId = options.GetValueOrDefault("--owner-instance-id", "");
        if (command is null) BridgeInstanceCoordinator.InitializeBridgeChild(ownerPid, ownerInstanceId);
        else BridgeInstanceCoordinator.InitializeCompanion(ownerPid, ownerInstanceId);
        using var form = new MainForm(options.GetValueOrDefault("--project"), externalToolHostMode: true)
        {
            ShowInTaskbar = false,
            WindowState = FormWindowState.Minimized,
            Opacity = 0
        };
        var exitCode = 0;
        form.ExternalTimelinePlaybackChanged += (seconds, itemId) =>
            Console.Out.WriteLine("WELTETEC_TIMELINE_PLAYBACK|1|" + seconds.ToString("0.###", CultureInfo.InvariantCulture) + "|" + itemId);
        form.Shown += async (_, _) =>
        {
            _ = WatchOwnerAsync(ownerPid, form);
            if (command is null) return;
            try
            {
                await form.ExecuteExternalCommandAsync(command, options.GetValueOrDefault("--item"), arguments);
            }
            catch (Exception ex)
            {
                exitCode = 1;
                Console.Out.WriteLine("WELTETEC_DIAGNOSTIC|" + Convert.ToBase64String(Encoding.UTF8.GetBytes("ERROR: " + ex.Message)));
                CrashLogService.Write("Tool host command " + command, ex);
            }
            while (!form.IsDisposed && form.HasExternalActivity) await Task.Delay(500);
            if (!form.IsDisposed) form.Close();
        };
        Application.Run(form);
        Console.Out.Flush();
        return exitCode;
    }

    private static async Task WatchOwnerAsync(int ownerPid, Form form)
    {
        try
        {
            using var owner = Process.GetProcessById(ownerPid);
            await owner.WaitForExitAsync();
        }
        catch (ArgumentException)
        {
            // The owner is already gone.
        }
        if (!form.IsDisposed) form.Close();
    }

    /// <summary>
    /// Levels each selected WAV after a timestamped backup beside it: cue by cue when an SRT of the
    /// same name lies beside it, else as one file.
    /// </summary>
    private static int NormalizeNarration(IEnumerable<string> paths)
    {
        var log = FileLog("narration-normalize");
        var loudness = new NarrationLoudnessService(new ToolLocator(), log);
        var lines = new List<string>();
        foreach (var wav in paths.Select(x => Path.GetFullPath(x.Trim('"'))).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(wav) || !wav.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var backup = Path.Combine(Path.GetDirectoryName(wav)!, $"{Path.GetFileNameWithoutExtension(wav)}_BEFORE_NORMALIZE_{DateTime.Now:yyyyMMdd_HHmmss}.wav");
                File.Copy(wav, backup, overwrite: false);
                var srt = Path.ChangeExtension(wav, ".srt");
                var bySentence = File.Exists(srt);
                var changed = bySentence
                    ? loudness.NormalizeSrtCuesInPlaceAsync(wav, srt, CancellationToken.None).GetAwaiter().GetResult()
                    : loudness.NormalizeWholeFileInPlaceAsync(wav, CancellationToken.None).GetAwaiter().GetResult();
                if (changed) NarrationLoudnessService.WriteMarker(wav);
                lines.Add($"{Path.GetFileName(wav)}: {(changed ? bySentence ? "levelled sentence by sentence" : "normalized as one file" : "unchanged (see the log)")}; backup {Path.GetFileName(backup)}");
            }
            catch (Exception ex)
            {
                lines.Add($"{Path.GetFileName(wav)}: failed — {ex.Message}");
                log("ERROR: " + wav + ": " + ex.Message);
            }
        }
        if (lines.Count == 0) lines.Add("No WAV files were selected.");
        MessageBox.Show(string.Join(Environment.NewLine, lines), "WelleTro — Normalize Narration Volume", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    private static Action<string> FileLog(string name)
    {
        var path = Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "logs", name + ".log");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return message =>
        {
            try { File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}"); }
            catch (IOException) { }
        };
    }
}
