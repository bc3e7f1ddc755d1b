/*
 * Runs a shell command against one commit in a temporary detached git worktree and returns an exit
 * code with the combined output. A per-project semaphore allows only one run per project at a
 * time. The flow is: take the gate, create the worktree, run the command, then check that the
 * checkout was left unchanged. Cleanup removes the worktree before the gate is released.
 */
using System.Collections.Concurrent;
using MiviRen.Git;
using MiviRen.Runtime;

namespace MiviRen.Host;

internal static class FactoryVerification
{
    /// <summary>
    /// Keyed by project id. Each semaphore admits a single holder, is created on first use and is
    /// kept for later runs.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();

    internal static async Task<(int Exit, string Output)> RunAsync(
        string projectId,
        string repo,
        string head,
        string command,
        IGitService git,
        CancellationToken ct)
    {
        var gate = Gates.GetOrAdd(projectId, _ => new SemaphoreSlim(1, 1));
        // A zero timeout makes this a try-acquire, so a second concurrent run for the same project
        // fails immediately instead of waiting.
        if (!await gate.WaitAsync(0, ct))
            throw new InvalidOperationException("Repository checks are already running. Wait for their result before retrying.");
        var path = Path.Combine(Path.GetTempPath(), $"vellera-verify-{Guid.NewGuid():N}");
        var created = false;
        int exitCode = -1;
        string output = "";
        try
        {
            // Disabling autocrlf and safecrlf for this command keeps files as stored, so
            // line-ending conversion cannot make the fresh checkout look modified.
            var add = await ProcessRunner.RunAsync("git", [
                "-c", "core.autocrlf=false",
                "-c", "core.safecrlf=false",
                "worktree", "add", "--detach", path, head],
                repo,
                cancellationToken: ct);
            if (!add.Ok) throw new InvalidOperationException($"Could not create the verification worktree: {add.StdErr.Trim()}");
            // Set only after the worktree exists, so the finally block never tries to remove a
            // worktree that was never added.
            created = true;
            var result = await DarkFactoryEngine.RunShellAsync(
                command,
                path,
                TimeSpan.FromMinutes(15),
                ct);
            exitCode = result.TimedOut ? 124 : result.ExitCode;
            output = (result.StdOut + "\n" + result.StdErr).Trim();
            // The checks must leave the worktree clean and on the same commit. For example, a
            // command that writes tracked files or commits turns an exit of 0 into 125.
            if (await git.IsDirtyAsync(path, ct) || head != await git.HeadShaAsync(path, ct))
            {
                exitCode = 125;
                output += "\nThe verification checkout changed during the checks. Review the generated or modified files and the command.";
            }
            if (result.TimedOut) output += "\nVerification exceeded the 15-minute limit.";
        }
        finally
        {
            // The nested try releases the gate even if worktree removal throws.
            try
            {
                if (created)
                {
                    // No cancellation token is passed, so cleanup still runs after a cancelled
                    // check. On failure the worktree is kept and its path is reported in the
                    // output instead of throwing.
                    var removed = await ProcessRunner.RunAsync("git", ["worktree", "remove", path], repo);
                    if (!removed.Ok) output += $"\nVerification worktree kept for inspection: {path}\n{removed.StdErr.Trim()}";
                }
            }
            finally { gate.Release(); }
        }
        return (exitCode, output);
    }
}
