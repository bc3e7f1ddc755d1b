/*
 * Tests GitService against a real repository made per test under a unique temp root; the
 * constructor creates branch main with a local identity and one commit of a.txt, and Dispose
 * deletes the whole root. Each test shapes history through the private Git helper, which runs the
 * git command line directly, then checks GitService's answers against what git reports. The tests
 * cover worktrees, staging and commits, merges inside a worktree and into the main checkout,
 * pruning of vellera branches, branch and commit resolution, exclude entries and operator commits.
 */
using MiviRen.Git;
using MiviRen.Runtime;

namespace MiviRen.Tests;

/// <summary>GitService against a real temporary repository (branch main, one commit of a.txt).</summary>
public sealed class GitServiceTests : IDisposable
{
    /// <summary>
    /// xunit creates a new instance per test, so the guid gives every test its own root and
    /// repository.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "gitsvc-" + Guid.NewGuid().ToString("N"));
    private readonly string _repo;
    private readonly GitService _git = new();

    public GitServiceTests()
    {
        _repo = Path.Combine(_root, "repo");
        Directory.CreateDirectory(_repo);
        // -b main fixes the first branch name regardless of git's configured default;
        // ResolveBranchAsync checks depend on it.
        Git(_repo, "init", "-q", "-b", "main");
        // A repository-local identity lets commits succeed where no global one is configured.
        Git(_repo, "config", "user.email", "test@example.com");
        Git(_repo, "config", "user.name", "Test");
        Write(_repo, "a.txt", "one\n");
        Git(_repo, "add", "-A");
        Git(_repo, "commit", "-q", "-m", "init");
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a locked leftover file doesn't fail an otherwise
        // passing test.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task Worktree_create_commit_diff_and_attach()
    {
        var wt = Path.Combine(_root, "wt", "b1");
        // The worktree gets a new branch from main; with no changes, StageAndCommitAsync returns
        // false.
        await _git.CreateWorktreeAsync(_repo, wt, "vellera/mission_0123456789ab-b1", "main");
        Assert.False(await _git.StageAndCommitAsync(wt, "nothing"));

        Write(wt, "b.txt", "two\n");
        Assert.True(await _git.IsDirtyAsync(wt));
        Assert.Equal(new[] { "b.txt" }, await _git.ChangedPathsAsync(wt));
        Assert.True(await _git.StageAndCommitAsync(wt, "add b"));
        Assert.False(await _git.IsDirtyAsync(wt));
        // The single "add b" commit puts the branch one commit ahead of main.
        Assert.Equal(1, await _git.CommitsAheadAsync(wt, "main"));
        var diff = await _git.DiffAsync(wt, "main");
        Assert.Contains("diff --git a/b.txt b/b.txt", diff);
        Assert.Contains("+two", diff);
        Assert.Equal(Git(wt, "rev-parse", "HEAD"), await _git.HeadShaAsync(wt));

        // The branch exists now: a plain create fails loudly, attach reuses it.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _git.CreateWorktreeAsync(_repo, Path.Combine(_root, "wt", "again"), "vellera/mission_0123456789ab-b1", "main"));
        // Removing the worktree deletes its directory but keeps the branch, which the attach calls
        // then reuse; the second attach on an existing worktree must not throw.
        await _git.RemoveWorktreeAsync(_repo, wt);
        Assert.False(Directory.Exists(wt));
        await _git.CreateOrAttachWorktreeAsync(_repo, wt, "vellera/mission_0123456789ab-b1", "main");
        await _git.CreateOrAttachWorktreeAsync(_repo, wt, "vellera/mission_0123456789ab-b1", "main");
        Assert.Equal("two\n", File.ReadAllText(Path.Combine(wt, "b.txt")));
    }

    [Fact]
    public async Task MergeIntoWorktree_merges_reports_up_to_date_and_leaves_conflicts_in_progress()
    {
        var wt = Path.Combine(_root, "wt", "int");
        // The integration worktree starts from main; the feature branch is then made in the main
        // checkout, which stays on feature.
        await _git.CreateWorktreeAsync(_repo, wt, "integration", "main");
        Git(_repo, "checkout", "-q", "-b", "feature");
        Write(_repo, "c.txt", "feature\n");
        Git(_repo, "add", "-A");
        Git(_repo, "commit", "-q", "-m", "feature");

        var merged = await _git.MergeIntoWorktreeAsync(wt, "feature");
        Assert.True(merged.Merged);
        Assert.True(File.Exists(Path.Combine(wt, "c.txt")));
        // A repeated merge counts as merged, not conflicted, and carries git's "Already up to
        // date." text.
        Assert.Equal(new MergeOutcome(true, false, "Already up to date."), await _git.MergeIntoWorktreeAsync(wt, "feature"));

        // a.txt now differs on both sides: committed on feature in the main checkout, and on
        // integration in the worktree.
        Write(_repo, "a.txt", "feature side\n");
        Git(_repo, "commit", "-q", "-am", "feature a");
        Write(wt, "a.txt", "integration side\n");
        Assert.True(await _git.StageAndCommitAsync(wt, "integration a"));
        var conflict = await _git.MergeIntoWorktreeAsync(wt, "feature");
        Assert.False(conflict.Merged);
        Assert.True(conflict.Conflicted);
        Assert.True(await _git.MergeInProgressAsync(wt));
        Assert.Equal(new[] { "a.txt" }, await _git.ConflictedFilesAsync(wt));
        // Conflict markers are never committed.
        Assert.False(await _git.StageAndCommitAsync(wt, "resolve"));

        // Aborting clears the merge state and returns the worktree to its last commit.
        await _git.AbortMergeAsync(wt);
        Assert.False(await _git.MergeInProgressAsync(wt));
        Assert.False(await _git.IsDirtyAsync(wt));
    }

    [Fact]
    public async Task MergeAsync_refuses_moved_heads_then_merges_and_counts_up_to_date_as_merged()
    {
        Git(_repo, "checkout", "-q", "-b", "work");
        Write(_repo, "w.txt", "work\n");
        Git(_repo, "add", "-A");
        Git(_repo, "commit", "-q", "-m", "work");
        var source = Git(_repo, "rev-parse", "HEAD");
        Git(_repo, "checkout", "-q", "main");
        var target = Git(_repo, "rev-parse", "HEAD");

        // The expected target head is the source sha, which doesn't match main, so the merge is
        // refused without being marked conflicted.
        var movedTarget = await _git.MergeAsync(_repo, "work", default, true, "ship", "main", expectedTargetHead: source, expectedSourceHead: source);
        Assert.False(movedTarget.Merged);
        Assert.False(movedTarget.Conflicted);
        // Here the expected source head is main's sha, which doesn't match work; HEAD stays at
        // main's commit.
        var movedSource = await _git.MergeAsync(_repo, "work", default, true, "ship", "main", expectedTargetHead: target, expectedSourceHead: target);
        Assert.False(movedSource.Merged);
        Assert.Equal(target, Git(_repo, "rev-parse", "HEAD"));

        // With both heads matching, the merge lands as one commit whose subject is the given
        // message "ship".
        var ok = await _git.MergeAsync(_repo, "work", default, true, "ship", "main", target, source);
        Assert.True(ok.Merged, ok.Detail);
        Assert.Equal("ship", Git(_repo, "log", "-1", "--format=%s"));
        Assert.True(File.Exists(Path.Combine(_repo, "w.txt")));
        // Squashing the same branch again stages nothing: already merged.
        var again = await _git.MergeAsync(_repo, "work", default, true, null, "main");
        Assert.True(again.Merged);
        Assert.Contains("up to date", again.Detail);
    }

    [Fact]
    public async Task MergeAsync_conflict_keeps_target_clean()
    {
        Git(_repo, "checkout", "-q", "-b", "work");
        Write(_repo, "a.txt", "work side\n");
        Git(_repo, "commit", "-q", "-am", "work");
        Git(_repo, "checkout", "-q", "main");
        Write(_repo, "a.txt", "main side\n");
        Git(_repo, "commit", "-q", "-am", "main");
        // work and main each changed a.txt differently, so merging work into main must conflict.
        var head = Git(_repo, "rev-parse", "HEAD");

        var outcome = await _git.MergeAsync(_repo, "work", expectedBranch: "main");
        Assert.Equal((false, true), (outcome.Merged, outcome.Conflicted));
        Assert.Contains("a.txt", outcome.Detail);
        // HEAD unchanged and a clean tree show the conflicted merge was backed out in the main
        // checkout.
        Assert.Equal(head, Git(_repo, "rev-parse", "HEAD"));
        Assert.False(await _git.IsDirtyAsync(_repo));
    }

    [Fact]
    public async Task PruneTask_removes_only_the_prefix_and_task_ids_skip_solo_and_factory()
    {
        var lane = Path.Combine(_root, "wt", "lane");
        // The worktree branch and the first two plain branches below share the mission id prefix;
        // mission_00000000000a0 differs only by a trailing character.
        await _git.CreateWorktreeAsync(_repo, lane, "vellera/mission/mission_00000000000a/task_1", "main");
        Git(_repo, "branch", "vellera/mission/mission_00000000000a-slug");
        Git(_repo, "branch", "vellera/mission/mission_00000000000a0-slug");
        Git(_repo, "branch", "vellera/task_abcdefabcdef/attempt-1");
        Git(_repo, "branch", "vellera/solo/ws/term");
        Git(_repo, "branch", "vellera/factory/spec-1");

        // Two ids result: mission_00000000000a appears on two branches but is listed once, and the
        // solo and factory branches add none.
        Assert.Equal(new[] { "mission_00000000000a", "task_abcdefabcdef" },
            (await _git.ListVelleraTaskIdsAsync(_repo)).Order());

        // The lane worktree is removed, and so are branches continuing the prefix with / or -,
        // while the ...a0-slug branch survives.
        await _git.PruneTaskAsync(_repo, "vellera/mission/mission_00000000000a");
        Assert.False(Directory.Exists(lane));
        var left = Git(_repo, "for-each-ref", "--format=%(refname:short)", "refs/heads/vellera/").Split('\n');
        Assert.Equal(new[] { "vellera/factory/spec-1", "vellera/mission/mission_00000000000a0-slug", "vellera/solo/ws/term", "vellera/task_abcdefabcdef/attempt-1" },
            left.Order());
    }

    [Fact]
    public async Task Branch_resolution_ignore_file_and_operator_commit()
    {
        // An empty name and master, which doesn't exist here, both resolve to main; feature-x,
        // also absent, is returned unchanged.
        Assert.Equal("main", await _git.ResolveBranchAsync(_repo, ""));
        Assert.Equal("main", await _git.ResolveBranchAsync(_repo, "master"));
        Assert.Equal("feature-x", await _git.ResolveBranchAsync(_repo, "feature-x"));
        // A full sha for an existing ref, and an empty string rather than an exception for a
        // missing one.
        Assert.Equal(Git(_repo, "rev-parse", "HEAD"), await _git.ResolveCommitAsync(_repo, "refs/heads/main"));
        Assert.Equal("", await _git.ResolveCommitAsync(_repo, "refs/heads/nope"));

        // Called twice to show the exclude entry isn't duplicated; files under .vellera/ then
        // leave the repository clean.
        await _git.EnsureIgnoredAsync(_repo, ".vellera/");
        await _git.EnsureIgnoredAsync(_repo, ".vellera/");
        Write(_repo, ".vellera/x.txt", "x");
        Assert.False(await _git.IsDirtyAsync(_repo));
        Assert.Single(File.ReadAllLines(Path.Combine(_repo, ".git", "info", "exclude")), l => l == ".vellera/");

        // Nothing to commit gives null instead of a sha.
        Assert.Null(await _git.CommitAllAsOperatorAsync(_repo, "nothing"));
        Write(_repo, "new.txt", "fresh\n");
        // The untracked new.txt appears in the patch, yet the next check shows the index was left
        // empty.
        Assert.Contains("+fresh", await _git.UncommittedPatchAsync(_repo, 10_000));
        Assert.Equal("", Git(_repo, "diff", "--cached", "--name-only"));
        var sha = await _git.CommitAllAsOperatorAsync(_repo, "operator commit");
        // The returned value is the short sha of the new commit.
        Assert.Equal(Git(_repo, "rev-parse", "--short", "HEAD"), sha);
        // Subjects come newest first.
        Assert.Equal(new[] { "operator commit", "init" }, await _git.RecentSubjectsAsync(_repo, 5));
        Assert.Equal("", await _git.UncommittedPatchAsync(_repo, 10_000));
    }

    private static void Write(string dir, string relative, string text)
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static string Git(string dir, params string[] args)
    {
        // Runs git synchronously, fails the test with stderr when git fails, and trims stdout so
        // shas and names compare exactly.
        var o = ProcessRunner.RunAsync("git", args, dir).GetAwaiter().GetResult();
        Assert.True(o.Ok, o.StdErr);
        return o.StdOut.Trim();
    }
}
