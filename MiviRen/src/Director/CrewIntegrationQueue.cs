using System.Collections.Concurrent;
using MiviRen.Git;
using MiviRen.Models;
using MiviRen.Services;

namespace MiviRen.Director;

/// <summary>The outcome of one integration attempt, as the crew loop wants to see it.</summary>
public sealed record IntegrationOutcome(
    IntegrationResult Result, string Detail, IReadOnlyList<string> ConflictedFiles)
{
    /// <summary>
    /// NoChanges counts as success because the branch's work is already on the mission branch.
    /// </summary>
    public bool Ok => Result is IntegrationResult.Integrated or IntegrationResult.NoChanges;
}

/// <summary>
/// Merges reviewed builder branches into a mission's integration worktree.
/// <para>
/// The mission branch is the crew's working trunk: each reviewed build lands on it as soon as
/// it is ready, so later work reads one source of truth.
/// </para>
/// <para>
/// <b>Per-mission gate</b>: one semaphore per mission, so merges into the same mission run one
/// at a time.
/// </para>
/// </summary>
public sealed class CrewIntegrationQueue
{
    /// <summary>
    /// Static, so the gate holds across every queue instance in the process; entries are never
    /// removed, one semaphore per mission id ever seen.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new();

    private readonly MissionService _missions;
    private readonly WorkspaceLaunchService _launches;
    private readonly WorktreeService _worktrees;
    private readonly CrewTaskService _tasks;
    private readonly IGitService _git;
    private readonly SwarmEventService _events;

    public CrewIntegrationQueue(
        MissionService missions, WorkspaceLaunchService launches, WorktreeService worktrees,
        CrewTaskService tasks, IGitService git, SwarmEventService events)
    {
        _missions = missions;
        _launches = launches;
        _worktrees = worktrees;
        _tasks = tasks;
        _git = git;
        _events = events;
    }

    /// <summary>Merge one task's builder branch into the mission's integration worktree.
    /// A branch with nothing left to merge comes back as <c>NoChanges</c>.</summary>
    public async Task<IntegrationOutcome> IntegrateAsync(
        string missionId, CrewTask task, CancellationToken ct = default)
    {
        var mission = _missions.Require(missionId);
        // Checked before the gate is taken, so skipped tasks never wait behind a running merge.
        if (task.Role != RoleKind.Builder || string.IsNullOrWhiteSpace(task.BranchName))
            return new(IntegrationResult.Skipped, "not an integrable build task", Array.Empty<string>());
        if (!task.ReviewPassed)
            return new(IntegrationResult.Skipped, "review gate not cleared", Array.Empty<string>());

        var repo = RepoPathOf(mission);
        var integration = IntegrationWorktree(mission);
        // A missing repository or worktree is reported as Skipped, not Conflict, so the task is
        // not blocked.
        if (string.IsNullOrWhiteSpace(repo) || integration is null || !Directory.Exists(integration.Path))
            return new(IntegrationResult.Skipped, "no repository/integration worktree on disk", Array.Empty<string>());

        // GetOrAdd may build a spare semaphore under contention, but only the stored one is
        // returned, so all callers share one gate.
        var gate = _gates.GetOrAdd(missionId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            var outcome = await _git.MergeIntoWorktreeAsync(integration.Path, task.BranchName!, ct);
            if (outcome.Conflicted)
            {
                // Conflicted files are read before the abort, since aborting clears the conflict
                // state they come from.
                var conflicted = await _git.ConflictedFilesAsync(integration.Path, ct);
                // Aborting leaves the integration worktree clean so the next queued merge does not
                // start on a half-merged tree.
                await _git.AbortMergeAsync(integration.Path, ct);
                task.Status = CrewTaskStatus.Blocked;
                task.Blockers.Add($"Merge conflict integrating into {mission.MissionBranch}: "
                                  + string.Join(", ", conflicted));
                _tasks.Update(task);
                // A conflict blocks the whole mission, not only the task, because later work would
                // build on a trunk lacking this change.
                _missions.SetStatus(missionId, MissionStatus.Blocked);
                _events.Record("integration.conflict",
                    $"Couldn't merge \"{task.Title}\" into the mission branch — conflict in {conflicted.Count} file(s).",
                    mission.WorkspaceId, mission.LaunchId, missionId);
                return new(IntegrationResult.Conflict, outcome.Detail, conflicted);
            }

            // Set before the no-op check: an already-merged branch still counts as integrated.
            task.Status = CrewTaskStatus.Integrated;
            _tasks.Update(task);
            if (!outcome.Merged)
            {
                _events.Record("integration.noop",
                    $"\"{task.Title}\" had nothing to integrate (already up to date).",
                    mission.WorkspaceId, mission.LaunchId, missionId);
                return new(IntegrationResult.NoChanges, outcome.Detail, Array.Empty<string>());
            }

            _events.Record("integration.merged",
                $"Integrated \"{task.Title}\" into the mission branch.",
                mission.WorkspaceId, mission.LaunchId, missionId);
            return new(IntegrationResult.Integrated, outcome.Detail, Array.Empty<string>());
        }
        finally { gate.Release(); }
    }

    /// <summary>The mission's own integration worktree — the one created on the mission
    /// branch (no builder session attached). Never a builder worktree: those are isolated
    /// per-task and must not absorb other tasks' work.</summary>
    private Worktree? IntegrationWorktree(Mission mission)
        => _worktrees.ByTask(mission.Id).FirstOrDefault(w => w.BranchName == mission.MissionBranch
                                                             && string.IsNullOrEmpty(w.SessionId));

    /// <summary>The mission's repository path; when the mission carries none, the one of its
    /// launch.</summary>
    private string? RepoPathOf(Mission mission)
        => !string.IsNullOrWhiteSpace(mission.RepoPath)
            ? mission.RepoPath
            : mission.LaunchId is { } launchId ? _launches.Get(launchId)?.RepoPath : null;
}
