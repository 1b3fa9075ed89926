/*
 * Runs external programs for the three public entry points, each of which funnels into
 * ExecuteAsync with a different line handler and capture choice. ExecuteAsync starts the process,
 * adds it to the static ActiveProcesses set, reads standard output and error through events, and
 * waits for exit. It removes the process from the set in a finally block. ActiveProcesses is
 * shared by every runner instance and by outside callers of RegisterOwnedProcess, so
 * KillAllActiveProcessTrees reaches all of them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;

namespace WelleTro;

public sealed record ProcessRunResult(int ExitCode, string Output);

/// <summary>
/// Runs an external program with its arguments passed one by one (no shell quoting), sends its
/// output lines to the log, and kills the whole process tree when the run is cancelled. Every
/// process it starts, and every process registered by other code, can be stopped at once with
/// KillAllActiveProcessTrees.
/// </summary>
public sealed class ProcessRunner
{
    /// <summary>
    /// Used as a concurrent set; the byte value carries no meaning. Static, so every instance and
    /// thread shares it.
    /// </summary>
    private static readonly ConcurrentDictionary<Process, byte> ActiveProcesses = new();
    private readonly Action<string> _log;

    public ProcessRunner(Action<string>? log)
    {
        // A null log becomes a no-op, so later calls need no null check.
        _log = log ?? (_ => { });
    }

    public static void RegisterOwnedProcess(Process process) => ActiveProcesses.TryAdd(process, 0);

    public static void UnregisterOwnedProcess(Process process) => ActiveProcesses.TryRemove(process, out _);

    public static void KillAllActiveProcessTrees()
    {
        // Iterates over a snapshot, so entries can be removed inside the loop. A failed kill is
        // ignored, and the entry is still removed.
        foreach (var process in ActiveProcesses.Keys.ToArray())
        {
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch { }
            ActiveProcesses.TryRemove(process, out _);
        }
    }

    /// <summary>
    /// Returns the exit code. Output lines go to <paramref name="log"/> when given and to the
    /// runner's log unless <paramref name="quietConsole"/>; a non-zero exit is reported with the
    /// last output lines unless <paramref name="allowFailure"/>.
    /// </summary>
    public async Task<int> RunAsync(
        string? fileName,
        IEnumerable<string> arguments,
        CancellationToken ct = default,
        Action<string>? log = null,
        bool allowFailure = false,
        bool quietConsole = false)
    {
        var tail = new Queue<string>();
        var result = await ExecuteAsync(fileName, arguments, ct, line =>
        {
            log?.Invoke(line);
            if (!quietConsole) _log(line);
            tail.Enqueue(line);
            if (tail.Count > 12) tail.Dequeue();
        }, captureOutput: false, showCommand: false, idle: false).ConfigureAwait(false);
        if (result.ExitCode != 0 && !allowFailure)
        {
            _log($"ERROR: {Path.GetFileName(fileName)} exited with code {result.ExitCode}.");
            // With quietConsole the runner log has not seen any output yet, so the kept tail is
            // replayed after the error line. Otherwise those lines were already logged.
            if (quietConsole)
                foreach (var line in tail) _log(line);
        }
        return result.ExitCode;
    }

    /// <summary>
    /// Returns the exit code with the combined standard output and error text.
    /// </summary>
    public Task<ProcessRunResult> RunWithResultAsync(
        string? fileName,
        IEnumerable<string> arguments,
        CancellationToken ct = default,
        bool streamOutput = true,
        bool captureOutput = true,
        Action<string>? outputLineCallback = null,
        bool idle = false,
        bool showCommand = false)
        => ExecuteAsync(fileName, arguments, ct, line =>
        {
            outputLineCallback?.Invoke(line);
            if (streamOutput) _log(line);
        }, captureOutput, showCommand, idle);

    /// <summary>
    /// Returns the standard output text only, whatever the exit code.
    /// </summary>
    public async Task<string> CaptureAsync(string? fileName, IEnumerable<string> arguments, CancellationToken ct = default)
    {
        var output = new StringBuilder();
        // No line handler and no combined capture; only stdout lines reach the builder, and the
        // exit code is discarded.
        await ExecuteAsync(fileName, arguments, ct, null, captureOutput: false, showCommand: false, idle: false, stdoutOnly: output).ConfigureAwait(false);
        return output.ToString();
    }

    private async Task<ProcessRunResult> ExecuteAsync(
        string? fileName,
        IEnumerable<string> arguments,
        CancellationToken ct,
        Action<string>? onLine,
        bool captureOutput,
        bool showCommand,
        bool idle,
        StringBuilder? stdoutOnly = null)
    {
        // A blank program path throws before anything starts.
        if (string.IsNullOrWhiteSpace(fileName)) throw new InvalidOperationException("The program to run was not found. Use Setup / Update Tools first.");
        ct.ThrowIfCancellationRequested();
        var info = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // The quoting is for display only; arguments reach the process unquoted through
        // ArgumentList.
        if (showCommand) _log("> " + Path.GetFileName(fileName) + " " + string.Join(" ", info.ArgumentList.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));

        var output = new StringBuilder();
        var gate = new object();
        void Receive(string? line, bool isStdout)
        {
            if (line is null) return;
            // Stdout and stderr events can arrive on different threads. The lock keeps builder
            // appends and the onLine callback from running concurrently.
            lock (gate)
            {
                if (captureOutput) output.AppendLine(line);
                if (isStdout) stdoutOnly?.AppendLine(line);
                onLine?.Invoke(line);
            }
        }

        using var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) => Receive(e.Data, true);
        process.ErrorDataReceived += (_, e) => Receive(e.Data, false);
        process.Start();
        // Registered right after Start, so KillAllActiveProcessTrees can stop it during the run.
        RegisterOwnedProcess(process);
        try
        {
            if (idle)
            {
                try { process.PriorityClass = ProcessPriorityClass.Idle; } catch { }
            }
            // Closing stdin gives a child that reads input end-of-file instead of a wait.
            process.StandardInput.Close();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using (ct.Register(() =>
            {
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            }))
            {
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            }
            ct.ThrowIfCancellationRequested();
            // The output text is empty unless captureOutput was set.
            return new ProcessRunResult(process.ExitCode, output.ToString());
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the set never keeps a finished
            // process.
            UnregisterOwnedProcess(process);
        }
    }
}
