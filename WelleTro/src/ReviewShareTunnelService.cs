/*
 * Starts one tunnel client per local port, or reuses it, and returns the public address it prints.
 * One semaphore lets only one call run at a time, so two calls for the same port cannot launch two
 * clients. The dictionary keeps each live process with its address, and a later call reuses it
 * while the process has not exited. Standard output and standard error feed one completion source:
 * the first URL on either stream completes it, and the process exiting cancels it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>
/// Public phone/browser share of the local review server through the tunnel client that the
/// ChatGPT integration settings name. The client is started as "share --url http://127.0.0.1:PORT"
/// and announces the public address on its output; one client runs per port for the life of
/// the program. Null means no public share could be started, and the local/LAN review stays usable.
/// </summary>
public static class ReviewShareTunnelService
{
    private static readonly Regex PublicUrlRegex = new(@"https?://[^\s""'<>]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Written only after an address was announced; an entry whose process has exited is
    /// overwritten by the next successful start for that port.
    /// </summary>
    private static readonly ConcurrentDictionary<int, (Process Process, string Url)> Running = new();
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<string?> EnsureStartedAsync(int port, CancellationToken ct)
    {
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (Running.TryGetValue(port, out var running) && !running.Process.HasExited) return running.Url;
            var client = ChatGptIntegrationSettings.Load().TunnelClientPath;
            if (string.IsNullOrWhiteSpace(client) || !File.Exists(client))
            {
                McpBridgeRuntime.Log("Review public share unavailable: no tunnel client is configured in the ChatGPT integration settings.");
                return null;
            }
            var info = new ProcessStartInfo(client) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var arg in new[] { "share", "--url", $"http://127.0.0.1:{port}" }) info.ArgumentList.Add(arg);
            var process = Process.Start(info) ?? throw new InvalidOperationException("The tunnel client did not start.");
            ProcessRunner.RegisterOwnedProcess(process);
            // RunContinuationsAsynchronously keeps the awaiting code below from running inline on
            // the output-reader thread that completes this source.
            var announced = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Read(string? line)
            {
                if (line is null) return;
                McpBridgeRuntime.Log("[review share] " + line);
                var match = PublicUrlRegex.Match(line);
                // Trailing slashes, periods and commas are trimmed because a URL printed inside a
                // sentence often ends with them; TrySetResult keeps only the first address seen.
                if (match.Success) announced.TrySetResult(match.Value.TrimEnd('/', '.', ','));
            }
            process.OutputDataReceived += (_, e) => Read(e.Data);
            process.ErrorDataReceived += (_, e) => Read(e.Data);
            process.Exited += (_, _) => announced.TrySetCanceled();
            // Exited is raised only with this flag set; without it a client that quits early would
            // hold the wait below for the full timeout.
            process.EnableRaisingEvents = true;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                // The wait ends on the announced URL, after 45 seconds, on the client exiting, or
                // on caller cancellation.
                var url = await announced.Task.WaitAsync(TimeSpan.FromSeconds(45), ct).ConfigureAwait(false);
                Running[port] = (process, url);
                return url;
            }
            catch (Exception ex) when (ex is TimeoutException or TaskCanceledException)
            {
                McpBridgeRuntime.Log("Review public share unavailable: the tunnel client announced no public address.");
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
                ProcessRunner.UnregisterOwnedProcess(process);
                // After the client is killed and unregistered, a caller cancellation propagates; a
                // timeout or early exit returns null so only the public share is missing.
                ct.ThrowIfCancellationRequested();
                return null;
            }
        }
        finally
        {
            Gate.Release();
        }
    }
}
