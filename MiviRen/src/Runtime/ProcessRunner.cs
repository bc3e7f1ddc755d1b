using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace MiviRen.Runtime;

/// <summary>What one finished (or timed-out) child process left behind.</summary>
public sealed record ProcessOutcome(int ExitCode, string StdOut, string StdErr, bool TimedOut)
{
    public bool Ok => ExitCode == 0 && !TimedOut;
}

/// <summary>An agent turn that timed out or came back without a result.</summary>
public class AgentTurnException(string message) : Exception(message);

/// <summary>
/// Starts a program with an argument list (no shell), feeds it stdin, streams its output lines
/// and owns its process tree: a timeout or a cancel kills the whole tree.
/// </summary>
public static class ProcessRunner
{
    public static async Task<ProcessOutcome> RunAsync(
        string fileName,
        IReadOnlyList<string> args,
        string? workingDir = null,
        string? stdin = null,
        TimeSpan? timeout = null,
        IReadOnlyDictionary<string, string>? environment = null,
        Action<string>? onLine = null,
        CancellationToken cancellationToken = default,
        bool redirectStandardError = true)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var psi = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = redirectStandardError,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = redirectStandardError ? Encoding.UTF8 : null,
            CreateNoWindow = true,
        };
        if (!string.IsNullOrWhiteSpace(workingDir)) psi.WorkingDirectory = workingDir;
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        if (environment is not null)
            foreach (var (key, value) in environment) psi.Environment[key] = value;

        using var process = new Process { StartInfo = psi };
        try
        {
            process.Start();
        }
        catch (Win32Exception ex)
        {
            // A missing binary or working directory is a failed run, not a crash.
            return new ProcessOutcome(-1, "", ex.Message, false);
        }

        // onLine is called from both stream readers; the lock keeps the callback single-threaded.
        var lineGate = new object();
        var stdoutLines = new List<string>();
        var stderrLines = new List<string>();
        var stdoutTask = ReadLinesAsync(process.StandardOutput, stdoutLines, onLine, lineGate);
        var stderrTask = redirectStandardError
            ? ReadLinesAsync(process.StandardError, stderrLines, onLine, lineGate)
            : Task.CompletedTask;
        var stdinTask = Task.Run(() => WriteStdinAsync(process.StandardInput, stdin));

        using var timeoutCts = timeout is { } t ? new CancellationTokenSource(t) : new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);
        try
        {
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
            await Task.WhenAll(stdoutTask, stderrTask).WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            KillTree(process);
            await DrainAsync(stdoutTask, stderrTask, stdinTask).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException(cancellationToken);
            return new ProcessOutcome(-1, Joined(stdoutLines), Joined(stderrLines), true);
        }

        await DrainAsync(stdinTask).ConfigureAwait(false);
        return new ProcessOutcome(process.ExitCode, Joined(stdoutLines), Joined(stderrLines), false);
    }

    private static async Task ReadLinesAsync(StreamReader reader, List<string> lines, Action<string>? onLine, object lineGate)
    {
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            lock (lines) lines.Add(line);
            if (onLine is not null)
                lock (lineGate) onLine(line);
        }
    }

    private static async Task WriteStdinAsync(StreamWriter writer, string? text)
    {
        try
        {
            if (!string.IsNullOrEmpty(text))
            {
                await writer.WriteAsync(text).ConfigureAwait(false);
                await writer.FlushAsync().ConfigureAwait(false);
            }
            writer.Close();
        }
        catch (IOException)
        {
            // The child exited (or closed its stdin) before reading everything.
        }
    }

    private static void KillTree(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Already exited.
        }
    }

    /// <summary>Gives the readers a moment to reach EOF after a kill, so partial output survives.</summary>
    private static async Task DrainAsync(params Task[] tasks)
    {
        try
        {
            await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch
        {
            // Whatever was read so far is kept.
        }
    }

    private static string Joined(List<string> lines)
    {
        lock (lines) return string.Join("\n", lines);
    }
}
