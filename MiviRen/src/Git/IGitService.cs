/*
 * Asynchronous git operations on a repository or one of its worktrees, each taking an optional
 * cancellation token. The launcher uses CurrentBranchAsync to pick a base branch, then
 * EnsureIgnoredAsync and CreateWorktreeAsync to make attempt worktrees inside the repository. The
 * other members cover committing, diffing, merging, conflict inspection, resets, branch and
 * worktree removal, and reading recent history.
 */
namespace MiviRen.Git;

public interface IGitService
{
    Task<bool> IsRepoAsync(string repoPath, CancellationToken ct = default);

    Task<string> CurrentBranchAsync(string repoPath, CancellationToken ct = default);

    Task<string> ResolveBranchAsync(string repoPath, string requestedBranch, CancellationToken ct = default);

    /// <summary>
    /// The launcher passes the checked-out branch as baseRef and a new branch name such as
    /// vellera/&lt;missionId&gt;/attempt-0.
    /// </summary>
    Task CreateWorktreeAsync(string repoPath, string worktreePath, string branch, string baseRef, CancellationToken ct = default);

    Task CreateOrAttachWorktreeAsync(string repoPath, string worktreePath, string branch, string baseRef, CancellationToken ct = default);

    Task<bool> StageAndCommitAsync(string worktreePath, string message, CancellationToken ct = default);

    Task<string> DiffAsync(string worktreePath, string baseRef, CancellationToken ct = default);

    /// <summary>
    /// Only repoPath and branch are required; squash defaults to false, and the message and the
    /// three expected values default to null.
    /// </summary>
    Task<MergeOutcome> MergeAsync(string repoPath, string branch, CancellationToken ct = default, bool squash = false, string? message = null, string? expectedBranch = null, string? expectedTargetHead = null, string? expectedSourceHead = null);

    Task<string> HeadShaAsync(string worktreePath, CancellationToken ct = default);

    Task<string> ResolveCommitAsync(string repoPath, string reference, CancellationToken ct = default);

    Task<MergeOutcome> MergeIntoWorktreeAsync(string worktreePath, string branch, CancellationToken ct = default);

    Task AbortMergeAsync(string worktreePath, CancellationToken ct = default);

    Task<IReadOnlyList<string>> ConflictedFilesAsync(string worktreePath, CancellationToken ct = default);

    Task<bool> IsDirtyAsync(string worktreePath, CancellationToken ct = default);

    Task<IReadOnlyList<string>> ChangedPathsAsync(string worktreePath, CancellationToken ct = default);

    Task<int> CommitsAheadAsync(string worktreePath, string baseRef, CancellationToken ct = default);

    Task<bool> MergeInProgressAsync(string worktreePath, CancellationToken ct = default);

    Task ResetWorktreeToAsync(string worktreePath, string reference, CancellationToken ct = default);

    Task DeleteBranchAsync(string repoPath, string branch, CancellationToken ct = default);

    Task RemoveWorktreeAsync(string repoPath, string worktreePath, CancellationToken ct = default);

    /// <summary>
    /// Clears worktrees and branches under the given prefix, such as "vellera/&lt;missionId&gt;".
    /// </summary>
    Task PruneTaskAsync(string repoPath, string branchPrefix, CancellationToken ct = default);

    Task<IReadOnlyList<string>> ListVelleraTaskIdsAsync(string repoPath, CancellationToken ct = default);

    /// <summary>
    /// The launcher calls this with ".vellera/" before creating worktrees inside the repository.
    /// </summary>
    Task EnsureIgnoredAsync(string repoPath, string entry, CancellationToken ct = default);

    Task<string> UncommittedPatchAsync(string repoPath, int maxChars, CancellationToken ct = default);

    Task<IReadOnlyList<string>> RecentSubjectsAsync(string repoPath, int count, CancellationToken ct = default);

    Task<string?> CommitAllAsOperatorAsync(string repoPath, string message, CancellationToken ct = default);
}
