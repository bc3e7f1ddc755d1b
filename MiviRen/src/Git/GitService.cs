/*
 * Runs the git executable for worktree, branch, commit, diff and merge work, one ProcessRunner
 * call per git command, each through the private Git helper with a two-minute timeout, a fixed
 * environment and core.quotepath off. Worktrees are created or attached before work,
 * StageAndCommitAsync and DiffAsync read a worktree's changes, and MergeAsync or
 * MergeIntoWorktreeAsync combine branches, with AbortMergeAsync dropping a merge left in progress.
 * Failures either throw InvalidOperationException through Require or come back as an empty value
 * or a MergeOutcome carrying a reason. The class holds no instance state, so each call reads the
 * repository afresh.
 */
using System.Text.RegularExpressions;
using MiviRen.Runtime;

namespace MiviRen.Git;

/// <summary>
/// <see cref="IGitService"/> over the real <c>git</c> executable, one <see cref="ProcessRunner"/>
/// call per git command.
/// </summary>
public sealed class GitService : IGitService
{
    private static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// GIT_TERMINAL_PROMPT=0 makes git fail rather than wait for credentials, and LC_ALL=C keeps
    /// its messages untranslated, so the text Reason returns does not depend on the user's locale.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> GitEnv = new Dictionary<string, string>
    {
        ["GIT_TERMINAL_PROMPT"] = "0",
        ["LC_ALL"] = "C",
    };
    /// <summary>
    /// Matches a line that starts with exactly seven &lt;, = or &gt; characters followed by
    /// whitespace or the line end; Multiline lets ^ match at every line, so
    /// "&lt;&lt;&lt;&lt;&lt;&lt;&lt; HEAD" matches while a line of eight = signs does not.
    /// </summary>
    internal static readonly Regex ConflictMarker = new(@"^(<{7}|={7}|>{7})(\s|$)", RegexOptions.Multiline);
    /// <summary>
    /// Captures the id from a local branch name: "vellera/mission/abc_0123456789ab-fix" and
    /// "vellera/abc_0123456789ab" both yield "abc_0123456789ab"; the id needs lowercase letters, an
    /// underscore and twelve lowercase hex digits, and any suffix must begin with - or /.
    /// </summary>
    private static readonly Regex TaskBranch = new(@"^vellera/(?:mission/)?([a-z]+_[0-9a-f]{12})(?:[-/].*)?$");

    public async Task<bool> IsRepoAsync(string repoPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(repoPath) || !Directory.Exists(repoPath)) return false;
        var o = await Git(repoPath, ct, "rev-parse", "--is-inside-work-tree");
        // Outside a work tree, or when git fails, the output is not "true", so only a checked-out
        // work tree counts.
        return o.Ok && o.StdOut.Trim() == "true";
    }

    public async Task<string> CurrentBranchAsync(string repoPath, CancellationToken ct = default)
    {
        // With --quiet a detached HEAD makes symbolic-ref fail without an error message, and
        // --short turns refs/heads/main into main.
        var symbolic = await Git(repoPath, ct, "symbolic-ref", "--quiet", "--short", "HEAD");
        if (symbolic.Ok && symbolic.StdOut.Trim().Length > 0) return symbolic.StdOut.Trim();
        // Detached HEAD: the commit itself is the closest thing to a branch.
        var sha = await Git(repoPath, ct, "rev-parse", "HEAD");
        if (sha.Ok && sha.StdOut.Trim().Length > 0) return sha.StdOut.Trim();
        throw new InvalidOperationException($"Could not read the current branch of {repoPath}: {Reason(sha)}");
    }

    public async Task<string> ResolveBranchAsync(string repoPath, string requestedBranch, CancellationToken ct = default)
    {
        var requested = (requestedBranch ?? "").Trim();
        if (requested.Length == 0) return await CurrentBranchAsync(repoPath, ct);
        if (await BranchExistsAsync(repoPath, requested, ct)) return requested;
        // Only main and master get a fallback: asking for "main" where only "master" exists
        // returns "master", and when neither exists the current branch is used; any other missing
        // name is returned unchanged.
        if (requested is "main" or "master")
        {
            var other = requested == "main" ? "master" : "main";
            return await BranchExistsAsync(repoPath, other, ct) ? other : await CurrentBranchAsync(repoPath, ct);
        }
        return requested;
    }

    public async Task CreateWorktreeAsync(string repoPath, string worktreePath, string branch, string baseRef, CancellationToken ct = default)
    {
        CreateParent(worktreePath);
        // Prune drops registrations of worktrees whose directories are gone, so a stale entry for
        // this path does not block the add; its own result is ignored.
        await Git(repoPath, ct, "worktree", "prune");
        // -b creates the branch at baseRef, so this throws when the branch already exists;
        // CreateOrAttachWorktreeAsync reuses an existing one.
        Require(await Git(repoPath, ct, "worktree", "add", "-b", branch, worktreePath, baseRef),
            $"Could not create worktree {worktreePath} on {branch}");
    }

    public async Task CreateOrAttachWorktreeAsync(string repoPath, string worktreePath, string branch, string baseRef, CancellationToken ct = default)
    {
        // An existing directory that git already lists as a worktree makes the call a no-op, so
        // repeated calls for the same path change nothing.
        if (Directory.Exists(worktreePath)
            && (await ListWorktreesAsync(repoPath, ct)).Any(w => SamePath(w.Path, worktreePath)))
            return;
        CreateParent(worktreePath);
        await Git(repoPath, ct, "worktree", "prune");
        // An existing branch is checked out with its commits and baseRef is then ignored;
        // otherwise a new branch starts at baseRef.
        var add = await BranchExistsAsync(repoPath, branch, ct)
            ? await Git(repoPath, ct, "worktree", "add", worktreePath, branch)
            : await Git(repoPath, ct, "worktree", "add", "-b", branch, worktreePath, baseRef);
        Require(add, $"Could not attach worktree {worktreePath} to {branch}");
    }

    public async Task<bool> StageAndCommitAsync(string worktreePath, string message, CancellationToken ct = default)
    {
        // Read before staging, because git add -A below resolves the unmerged entries that
        // ConflictedFilesAsync reads.
        var merging = await MergeInProgressAsync(worktreePath, ct);
        if (merging)
        {
            // A merge is only concluded once every conflicted file is free of markers.
            foreach (var file in await ConflictedFilesAsync(worktreePath, ct))
            {
                var full = Path.Combine(worktreePath, file);
                // A deleted conflicted file is skipped; any file still holding a marker line
                // returns false with nothing staged and the merge still in progress.
                if (File.Exists(full) && ConflictMarker.IsMatch(await File.ReadAllTextAsync(full, ct)))
                    return false;
            }
        }

        Require(await Git(worktreePath, ct, "add", "-A"), "Could not stage changes");
        var staged = await Git(worktreePath, ct, "diff", "--cached", "--quiet");
        // diff --cached --quiet exits 0 when nothing is staged; during a merge the commit runs
        // anyway, since committing is what concludes the merge.
        if (staged.ExitCode == 0 && !merging) return false;

        var text = string.IsNullOrWhiteSpace(message) ? "vellera: checkpoint" : message;
        Require(await Git(worktreePath, ct, [.. await IdentityAsync(worktreePath, ct), "commit", "-m", text]),
            "Could not commit");
        return true;
    }

    public async Task<string> DiffAsync(string worktreePath, string baseRef, CancellationToken ct = default)
    {
        var mergeBase = await Git(worktreePath, ct, "merge-base", baseRef, "HEAD");
        // Diffing from the merge base shows only this branch's changes; commits added to baseRef
        // after the split would otherwise appear as reversed edits.
        var from = mergeBase.Ok && mergeBase.StdOut.Trim().Length > 0 ? mergeBase.StdOut.Trim() : baseRef;
        return await DiffWithUntrackedAsync(worktreePath, from, ct);
    }

    public async Task<MergeOutcome> MergeAsync(string repoPath, string branch, CancellationToken ct = default, bool squash = false, string? message = null, string? expectedBranch = null, string? expectedTargetHead = null, string? expectedSourceHead = null)
    {
        // A detached HEAD yields a sha here, which then fails the refs/heads lookup below as a
        // missing target.
        var target = string.IsNullOrWhiteSpace(expectedBranch) ? await CurrentBranchAsync(repoPath, ct) : expectedBranch.Trim();
        // Every later git step merges this commit id rather than the branch name, so a branch that
        // moves mid-merge cannot change what is merged.
        var sourceHead = await ResolveCommitAsync(repoPath, branch, ct);
        if (sourceHead.Length == 0) return new MergeOutcome(false, false, $"Branch {branch} was not found.");
        // Null skips each expected-head comparison; any other value must equal the resolved commit
        // exactly, so an empty string always fails.
        if (expectedSourceHead is not null && expectedSourceHead != sourceHead)
            return new MergeOutcome(false, false, $"{branch} moved since it was verified (expected {Short(expectedSourceHead)}, now {Short(sourceHead)}). Verify it again before merging.");
        var targetHead = await ResolveCommitAsync(repoPath, "refs/heads/" + target, ct);
        if (targetHead.Length == 0) return new MergeOutcome(false, false, $"Target branch {target} was not found.");
        if (expectedTargetHead is not null && expectedTargetHead != targetHead)
            return new MergeOutcome(false, false, $"{target} moved since the merge was prepared (expected {Short(expectedTargetHead)}, now {Short(targetHead)}). Review the new target before merging.");

        // A source already reachable from the target head needs no merge and reports success
        // without a new commit.
        if ((await Git(repoPath, ct, "merge-base", "--is-ancestor", sourceHead, targetHead)).ExitCode == 0)
            return new MergeOutcome(true, false, $"{branch} is already up to date with {target}.");

        // Merge where the target is checked out; if it is checked out nowhere, in a throwaway worktree.
        var checkout = (await ListWorktreesAsync(repoPath, ct)).FirstOrDefault(w => w.Branch == "refs/heads/" + target)?.Path;
        string? scratch = null;
        // git will not check out a branch another worktree already holds, so an existing checkout
        // of the target is used; scratch stays null then and the finally block removes nothing.
        if (checkout is null)
        {
            scratch = Path.Combine(Path.GetTempPath(), "vellera-merge-" + Guid.NewGuid().ToString("N"));
            var add = await Git(repoPath, ct, "worktree", "add", scratch, target);
            if (!add.Ok) return new MergeOutcome(false, false, $"Could not check out {target} to merge into: {Reason(add)}");
            checkout = scratch;
        }
        else
        {
            // Only tracked changes block the merge; untracked files are excluded, and a failed
            // status call also blocks.
            var status = await Git(checkout, ct, "status", "--porcelain", "--untracked-files=no");
            if (!status.Ok || status.StdOut.Trim().Length > 0)
                return new MergeOutcome(false, false, $"The {target} checkout at {checkout} has uncommitted changes. Commit or stash them before merging.");
        }

        try
        {
            var text = string.IsNullOrWhiteSpace(message) ? $"Merge {branch} into {target}" : message;
            var identity = await IdentityAsync(checkout, ct);
            // --squash stages the combined changes without committing, hence the separate commit
            // below; --no-ff records a merge commit even when a fast-forward would do.
            var merge = squash
                ? await Git(checkout, ct, [.. identity, "merge", "--squash", sourceHead])
                : await Git(checkout, ct, [.. identity, "merge", "--no-ff", "-m", text, sourceHead]);
            if (!merge.Ok)
            {
                var conflicted = await ConflictedFilesAsync(checkout, ct);
                // Conflicted files are read before reset --merge clears them; only conflicts set
                // the second MergeOutcome flag.
                await Git(checkout, ct, "reset", "--merge");
                return conflicted.Count > 0
                    ? new MergeOutcome(false, true, "Conflict in: " + string.Join(", ", conflicted))
                    : new MergeOutcome(false, false, $"Merging {branch} into {target} failed: {Reason(merge)}");
            }
            if (squash)
            {
                // A squash that stages nothing adds no change to the target and is reported as up
                // to date instead of making an empty commit.
                if ((await Git(checkout, ct, "diff", "--cached", "--quiet")).ExitCode == 0)
                    return new MergeOutcome(true, false, $"{branch} is already up to date with {target}.");
                var commit = await Git(checkout, ct, [.. identity, "commit", "-m", text]);
                if (!commit.Ok)
                {
                    await Git(checkout, ct, "reset", "--merge");
                    return new MergeOutcome(false, false, $"Committing the squash of {branch} failed: {Reason(commit)}");
                }
            }
            return new MergeOutcome(true, false, $"Merged {branch} into {target} ({Short(await HeadShaAsync(checkout, ct))}).");
        }
        finally
        {
            // Cleanup uses CancellationToken.None so a cancelled merge still removes its scratch
            // worktree; --force removes it despite leftover changes, and results are ignored.
            if (scratch is not null)
            {
                await Git(repoPath, CancellationToken.None, "worktree", "remove", "--force", scratch);
                await Git(repoPath, CancellationToken.None, "worktree", "prune");
            }
        }
    }

    public async Task<string> HeadShaAsync(string worktreePath, CancellationToken ct = default)
    {
        var o = await Git(worktreePath, ct, "rev-parse", "HEAD");
        return o.Ok ? o.StdOut.Trim() : "";
    }

    public async Task<string> ResolveCommitAsync(string repoPath, string reference, CancellationToken ct = default)
    {
        // --end-of-options stops a reference beginning with - from being read as an option, and
        // ^{commit} peels a tag to its commit and rejects non-commits; a missing reference becomes
        // "".
        var o = await Git(repoPath, ct, "rev-parse", "--verify", "--quiet", "--end-of-options", reference + "^{commit}");
        return o.Ok ? o.StdOut.Trim() : "";
    }

    public async Task<MergeOutcome> MergeIntoWorktreeAsync(string worktreePath, string branch, CancellationToken ct = default)
    {
        // Same shortcut as MergeAsync, but branch is merged into whatever this worktree has
        // checked out.
        if ((await Git(worktreePath, ct, "merge-base", "--is-ancestor", branch, "HEAD")).ExitCode == 0)
            return new MergeOutcome(true, false, "Already up to date.");
        var merge = await Git(worktreePath, ct, [.. await IdentityAsync(worktreePath, ct), "merge", "--no-ff", "--no-edit", branch]);
        if (merge.Ok) return new MergeOutcome(true, false, $"Merged {branch}.");
        // A conflict leaves the merge in progress for the caller to resolve or abort.
        var conflicted = await ConflictedFilesAsync(worktreePath, ct);
        // StageAndCommitAsync concludes such a merge once no conflicted file holds a marker, and
        // AbortMergeAsync discards it.
        return conflicted.Count > 0
            ? new MergeOutcome(false, true, "Conflict in: " + string.Join(", ", conflicted))
            : new MergeOutcome(false, false, Reason(merge));
    }

    public async Task AbortMergeAsync(string worktreePath, CancellationToken ct = default)
    {
        // No-op without MERGE_HEAD; if merge --abort fails, reset --merge is tried and its result
        // ignored.
        if (!await MergeInProgressAsync(worktreePath, ct)) return;
        if (!(await Git(worktreePath, ct, "merge", "--abort")).Ok)
            await Git(worktreePath, ct, "reset", "--merge");
    }

    public async Task<IReadOnlyList<string>> ConflictedFilesAsync(string worktreePath, CancellationToken ct = default)
    {
        // --diff-filter=U lists only unmerged paths and -z separates them with NUL, so names
        // containing spaces or newlines survive the split; a failed call reads as no conflict.
        var o = await Git(worktreePath, ct, "diff", "--name-only", "--diff-filter=U", "-z");
        return o.Ok ? o.StdOut.Split('\0', StringSplitOptions.RemoveEmptyEntries).Distinct().ToList() : [];
    }

    public async Task<bool> IsDirtyAsync(string worktreePath, CancellationToken ct = default)
    {
        // A missing worktree counts as clean, while a failed status call inside an existing one
        // counts as dirty.
        if (!Directory.Exists(worktreePath)) return false;
        var o = await Git(worktreePath, ct, "status", "--porcelain", "--untracked-files=normal");
        return !o.Ok || o.StdOut.Trim().Length > 0;
    }

    public async Task<IReadOnlyList<string>> ChangedPathsAsync(string worktreePath, CancellationToken ct = default)
    {
        var o = await Git(worktreePath, ct, "status", "--porcelain=v1", "-z", "--untracked-files=all");
        if (!o.Ok) return [];
        var entries = o.StdOut.Split('\0', StringSplitOptions.RemoveEmptyEntries);
        var paths = new List<string>();
        // With -z a rename or copy lists the new path first, so "R  b.txt" followed by "a.txt"
        // adds b.txt and skips a.txt.
        for (var i = 0; i < entries.Length; i++)
        {
            // Two status letters and a space come first, so "?? a.txt" yields "a.txt";
            // untracked-files=all lists each file inside new directories.
            if (entries[i].Length < 4) continue;
            paths.Add(entries[i][3..]);
            // A rename or copy is followed by its source path, which is skipped.
            if (entries[i][0] is 'R' or 'C') i++;
        }
        return paths;
    }

    public async Task<int> CommitsAheadAsync(string worktreePath, string baseRef, CancellationToken ct = default)
    {
        // base..HEAD counts commits reachable from HEAD but not from baseRef; failure or
        // unparsable output gives 0.
        var o = await Git(worktreePath, ct, "rev-list", "--count", baseRef + "..HEAD");
        return o.Ok && int.TryParse(o.StdOut.Trim(), out var n) ? n : 0;
    }

    public async Task<bool> MergeInProgressAsync(string worktreePath, CancellationToken ct = default) =>
        (await Git(worktreePath, ct, "rev-parse", "-q", "--verify", "MERGE_HEAD")).Ok;

    public async Task ResetWorktreeToAsync(string worktreePath, string reference, CancellationToken ct = default)
    {
        // reset --hard discards tracked changes and moves the branch; clean -fd removes untracked
        // files and directories, but ignored files stay because -x is not given.
        Require(await Git(worktreePath, ct, "reset", "--hard", reference), $"Could not reset to {reference}");
        Require(await Git(worktreePath, ct, "clean", "-fd"), "Could not clean the worktree");
    }

    public async Task DeleteBranchAsync(string repoPath, string branch, CancellationToken ct = default)
    {
        // -D deletes the branch even when its commits are merged nowhere.
        if (!await BranchExistsAsync(repoPath, branch, ct)) return;
        Require(await Git(repoPath, ct, "branch", "-D", branch), $"Could not delete branch {branch}");
    }

    public async Task RemoveWorktreeAsync(string repoPath, string worktreePath, CancellationToken ct = default)
    {
        // Passing --force twice lets git remove even a locked worktree; an unlisted directory, or
        // one git fails to remove, is deleted from disk directly.
        var registered = (await ListWorktreesAsync(repoPath, ct)).Any(w => SamePath(w.Path, worktreePath));
        if (!registered || !(await Git(repoPath, ct, "worktree", "remove", "--force", "--force", worktreePath)).Ok)
            DeleteDirectory(worktreePath);
        // Prune drops the registration of a directory deleted by hand, and a directory that still
        // exists becomes an IOException.
        await Git(repoPath, ct, "worktree", "prune");
        if (Directory.Exists(worktreePath))
            throw new IOException($"Could not remove worktree {worktreePath}.");
    }

    public async Task PruneTaskAsync(string repoPath, string branchPrefix, CancellationToken ct = default)
    {
        // With prefix "t", the names "t", "t-2" and "t/a" are owned but "t2" is not.
        bool Owned(string b) => b == branchPrefix || b.StartsWith(branchPrefix + "-", StringComparison.Ordinal)
                                                  || b.StartsWith(branchPrefix + "/", StringComparison.Ordinal);

        // The first entry is the main worktree, which is never removed.
        foreach (var wt in (await ListWorktreesAsync(repoPath, ct)).Skip(1))
        {
            // Detached worktrees have no branch and are skipped; the full ref is cut to its short
            // name before the check.
            if (wt.Branch is null || !Owned(wt.Branch["refs/heads/".Length..])) continue;
            if (!(await Git(repoPath, ct, "worktree", "remove", "--force", "--force", wt.Path)).Ok)
                DeleteDirectory(wt.Path);
        }
        await Git(repoPath, ct, "worktree", "prune");
        // Deletion results are ignored, so a branch git refuses to delete remains without an
        // error.
        foreach (var branch in (await LocalBranchesAsync(repoPath, ct)).Where(Owned))
            await Git(repoPath, ct, "branch", "-D", branch);
    }

    public async Task<IReadOnlyList<string>> ListVelleraTaskIdsAsync(string repoPath, CancellationToken ct = default) =>
        (await LocalBranchesAsync(repoPath, ct))
            .Select(b => TaskBranch.Match(b))
            .Where(m => m.Success)
            .Select(m => m.Groups[1].Value)
            .Distinct()
            .ToList();

    public async Task EnsureIgnoredAsync(string repoPath, string entry, CancellationToken ct = default)
    {
        // info/exclude lives in the common git dir, so linked worktrees share it and the
        // checkout never shows a changed .gitignore.
        var o = Require(await Git(repoPath, ct, "rev-parse", "--git-path", "info/exclude"), "Could not locate info/exclude");
        // --git-path may print a path relative to repoPath or an absolute one; Path.Combine keeps
        // an absolute second part as is, so both resolve.
        var exclude = Path.GetFullPath(Path.Combine(repoPath, o.StdOut.Trim()));
        var existing = File.Exists(exclude) ? await File.ReadAllTextAsync(exclude, ct) : "";
        // Lines match after trimming, exactly and case-sensitively, so an entry already present is
        // never added twice.
        if (existing.Split('\n').Any(l => l.Trim() == entry.Trim())) return;
        Directory.CreateDirectory(Path.GetDirectoryName(exclude)!);
        // A file not ending in a newline gets one first, so "a" plus entry "b" becomes "a", "b",
        // each on its own line.
        var separator = existing.Length > 0 && !existing.EndsWith('\n') ? "\n" : "";
        await File.AppendAllTextAsync(exclude, separator + entry.Trim() + "\n", ct);
    }

    public async Task<string> UncommittedPatchAsync(string repoPath, int maxChars, CancellationToken ct = default)
    {
        var head = await Git(repoPath, ct, "rev-parse", "--verify", "--quiet", "HEAD");
        // With no commits HEAD does not verify, so the diff starts from the tree id git computes
        // for empty input and every file appears as added.
        var from = head.Ok
            ? "HEAD"
            : (await ProcessRunner.RunAsync("git", ["hash-object", "-t", "tree", "--stdin"], repoPath, "", CallTimeout, GitEnv, null, ct)).StdOut.Trim();
        var diff = await DiffWithUntrackedAsync(repoPath, from, ct);
        // Cut at maxChars with no marker, so a long patch can end mid-line.
        return diff.Length <= maxChars ? diff : diff[..maxChars];
    }

    public async Task<IReadOnlyList<string>> RecentSubjectsAsync(string repoPath, int count, CancellationToken ct = default)
    {
        // Empty lines are dropped, so fewer than count subjects may return; a failed log gives an
        // empty list.
        var o = await Git(repoPath, ct, "log", "-n", count.ToString(), "--format=%s");
        return o.Ok ? o.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries) : [];
    }

    public async Task<string?> CommitAllAsOperatorAsync(string repoPath, string message, CancellationToken ct = default)
    {
        Require(await Git(repoPath, ct, "add", "-A"), "Could not stage changes");
        if ((await Git(repoPath, ct, "diff", "--cached", "--quiet")).ExitCode == 0) return null;
        // The operator's own identity: no fallback author is supplied here.
        Require(await Git(repoPath, ct, "commit", "-m", message), "Commit failed");
        // Returns the new commit's short sha; with no configured identity the commit above fails
        // and Require throws.
        return Require(await Git(repoPath, ct, "rev-parse", "--short", "HEAD"), "Could not read the new commit").StdOut.Trim();
    }

    // ── internals ─────────────────────────────────────────────────────────────

    private sealed record WorktreeEntry(string Path, string? Branch);

    private static Task<ProcessOutcome> Git(string dir, CancellationToken ct, params string[] args) =>
        Git(dir, GitEnv, ct, args);

    /// <summary>
    /// core.quotepath=off prints non-ASCII paths as they are rather than as octal escapes, so
    /// parsed paths match names on disk; -c must come before the subcommand.
    /// </summary>
    private static Task<ProcessOutcome> Git(string dir, IReadOnlyDictionary<string, string> env, CancellationToken ct, params string[] args) =>
        ProcessRunner.RunAsync("git", ["-c", "core.quotepath=off", .. args], dir, null, CallTimeout, env, null, ct);

    // Staging into a copy of the index brings untracked (not ignored) files into the diff without
    // touching the real index.
    private static async Task<string> DiffWithUntrackedAsync(string repoPath, string from, CancellationToken ct)
    {
        // The index may live outside repoPath, as in a linked worktree, so git is asked where it
        // is.
        var index = await Git(repoPath, ct, "rev-parse", "--git-path", "index");
        if (!index.Ok) return "";
        var realIndex = Path.GetFullPath(Path.Combine(repoPath, index.StdOut.Trim()));
        var tempIndex = Path.Combine(Path.GetTempPath(), "vellera-index-" + Guid.NewGuid().ToString("N"));
        try
        {
            if (File.Exists(realIndex)) File.Copy(realIndex, tempIndex);
            // GIT_INDEX_FILE applies only to the two calls given this env; with no real index the
            // copy starts absent and git creates it.
            var env = new Dictionary<string, string>(GitEnv) { ["GIT_INDEX_FILE"] = tempIndex };
            if (!(await Git(repoPath, env, ct, "add", "-A")).Ok) return "";
            var diff = await Git(repoPath, env, ct, "diff", "--cached", "--no-color", "--no-ext-diff", from);
            return diff.Ok ? diff.StdOut : "";
        }
        finally
        {
            // File.Delete does not throw for a missing file, so this also works when no copy was
            // made.
            File.Delete(tempIndex);
        }
    }

    /// <summary>
    /// Returns the outcome on success so callers can read its output, as EnsureIgnoredAsync and
    /// CommitAllAsOperatorAsync do.
    /// </summary>
    private static ProcessOutcome Require(ProcessOutcome o, string what) =>
        o.Ok ? o : throw new InvalidOperationException($"{what}: {Reason(o)}");

    /// <summary>
    /// A timeout wins; otherwise stderr and stdout are joined and trimmed, and the exit code
    /// appears only when both are empty.
    /// </summary>
    private static string Reason(ProcessOutcome o) =>
        o.TimedOut ? "git timed out."
        : (o.StdErr + "\n" + o.StdOut).Trim() is { Length: > 0 } text ? text : $"git exited with code {o.ExitCode}.";

    private static string Short(string sha) => sha.Length > 7 ? sha[..7] : sha;

    /// <summary>Helper commits fall back to a Vellera author only when the repo has no identity.</summary>
    private static async Task<string[]> IdentityAsync(string dir, CancellationToken ct)
    {
        // git config exits non-zero when user.email is unset; only the email is checked, not the
        // name.
        var email = await Git(dir, ct, "config", "user.email");
        return email.Ok && email.StdOut.Trim().Length > 0
            ? []
            : ["-c", "user.name=Vellera", "-c", "user.email=vellera@localhost"];
    }

    /// <summary>
    /// --verify needs the exact full ref, so only a local branch of that name matches, not a tag or
    /// remote branch.
    /// </summary>
    private async Task<bool> BranchExistsAsync(string repoPath, string branch, CancellationToken ct) =>
        (await Git(repoPath, ct, "show-ref", "--verify", "--quiet", "refs/heads/" + branch)).Ok;

    private static async Task<IReadOnlyList<string>> LocalBranchesAsync(string repoPath, CancellationToken ct)
    {
        // "refs/heads/feature/a" becomes "feature/a".
        var o = await Git(repoPath, ct, "for-each-ref", "--format=%(refname)", "refs/heads/");
        return o.Ok
            ? o.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(r => r["refs/heads/".Length..]).ToList()
            : [];
    }

    private static async Task<IReadOnlyList<WorktreeEntry>> ListWorktreesAsync(string repoPath, CancellationToken ct)
    {
        var o = await Git(repoPath, ct, "worktree", "list", "--porcelain");
        var list = new List<WorktreeEntry>();
        if (!o.Ok) return list;
        string? path = null, branch = null;
        // Porcelain output gives one block per worktree ended by a blank line; the appended empty
        // line flushes a final block with no trailing blank line, and a detached block leaves
        // Branch null.
        foreach (var line in o.StdOut.Split('\n').Append(""))
        {
            if (line.StartsWith("worktree ", StringComparison.Ordinal)) path = line["worktree ".Length..];
            else if (line.StartsWith("branch ", StringComparison.Ordinal)) branch = line["branch ".Length..];
            else if (line.Length == 0 && path is not null)
            {
                list.Add(new WorktreeEntry(path, branch));
                path = null;
                branch = null;
            }
        }
        return list;
    }

    /// <summary>
    /// Ordinal comparison of full paths without trailing separators: "wt/" equals "wt", but paths
    /// differing only in case do not match.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.Ordinal);

    private static void CreateParent(string path)
    {
        // Only the parent is created; git makes the worktree directory itself.
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
    }

    private static void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Left on disk; callers that need it gone check afterwards.
        }
    }
}
