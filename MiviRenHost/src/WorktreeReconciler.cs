using MiviRen.Models;
using MiviRen.Services;
using MiviRen.Store;

namespace MiviRen.Host;

/// <summary>
/// The worktree janitor: on boot and then every <see cref="Interval"/>, any <c>vellera/{task}</c>
/// worktree that no live mission claims (its mission finished, or its record vanished) is pruned. Lanes owned by
/// the Dark Factory itself are never touched (see <see cref="IsDarkFactoryLane"/>).
/// </summary>
public sealed class WorktreeReconciler : BackgroundService
{
    // Give the rest of the host a beat to land runs/workspaces first; this is best-effort
    // hygiene, not something the factory or its schedule depends on.
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(10);
    // Between sweeps, counted from the end of each one: missions finished while the host runs lose
    // their worktrees and branches without waiting for a restart.
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);

    private readonly IVelleraStore _store;
    private readonly MissionService _missions;
    private readonly MiviRen.Git.IGitService _git;
    private readonly SwarmEventService _events;
    private readonly ILogger<WorktreeReconciler> _log;

    public WorktreeReconciler(
        IVelleraStore store, MissionService missions, MiviRen.Git.IGitService git,
        SwarmEventService events, ILogger<WorktreeReconciler> log)
    {
        _store = store; _missions = missions; _git = git; _events = events; _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A cancel during the startup delay ends the service quietly instead of faulting the host;
        // after the startup sweep the same sweep repeats every Interval (the retention prune).
        try { await Task.Delay(StartupDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Any other failure is only logged at debug level, so a broken repository never stops the
            // host from starting.
            try { await SweepAsync(stoppingToken); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.LogDebug(ex, "Worktree reconciliation sweep failed (ignored)."); }

            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task SweepAsync(CancellationToken ct)
    {
        var pruned = 0;
        foreach (var repo in KnownRepos())
        {
            // Cancellation is checked between repos and between lanes so shutdown is not held up
            // by a long sweep.
            if (ct.IsCancellationRequested) return;
            // Known repo paths can point at folders that are gone or are no longer git
            // repositories; those are skipped, not treated as errors.
            if (!await _git.IsRepoAsync(repo, ct)) continue;

            foreach (var taskId in await _git.ListVelleraTaskIdsAsync(repo, ct))
            {
                if (ct.IsCancellationRequested) return;
                // Dark lanes have no mission record, so without this check they would look
                // orphaned and be pruned.
                if (IsDarkFactoryLane(taskId)) continue; // dark/* lanes are never reaped here
                var mission = _missions.Get(taskId);
                // A lane is pruned only when its mission is missing or in a finished state; any
                // other status, including ones added later, keeps it.
                if (mission is not null && !IsFinished(mission.Status)) continue; // still live — hands off

                // Both the mission branch form and the plain task form are pruned, because a task
                // may have left a worktree under either name.
                await _git.PruneTaskAsync(repo, $"vellera/mission/{taskId}", ct);
                await _git.PruneTaskAsync(repo, $"vellera/{taskId}", ct);
                pruned++;
                _events.Record("worktree.reconciled",
                    mission is null
                        ? $"Pruned orphaned crew lane {taskId} (no mission record)."
                        : $"Pruned finished crew lane {taskId} ({mission.Status}).",
                    workspaceId: mission?.WorkspaceId ?? "", missionId: mission is null ? null : taskId);
            }
        }

        if (pruned > 0) _log.LogInformation("Worktree reconciler pruned {Count} leftover crew lane(s).", pruned);
    }

    private IEnumerable<string> KnownRepos()
    {
        // Case-insensitive, so the same repo reached through launches and through worktree paths
        // is swept once.
        var repos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var repo in _store.All<WorkspaceLaunch>().Select(w => w.RepoPath).Where(p => !string.IsNullOrWhiteSpace(p)))
            repos.Add(repo);
        foreach (var worktreePath in _store.All<Worktree>().Select(w => w.Path))
            if (RepoRootOf(worktreePath) is { } derived) repos.Add(derived);
        return repos;
    }

    /// <summary>
    /// Derived straight off the worktree's own path: everything before the
    /// <c>/.vellera/worktrees/</c> segment is the repository root.
    /// </summary>
    private static string? RepoRootOf(string? worktreePath)
    {
        if (string.IsNullOrWhiteSpace(worktreePath)) return null;
        var normalized = worktreePath.Replace('\\', '/');
        const string marker = "/.vellera/worktrees/";
        var index = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        // An index of 0 means no root precedes the marker, so it is rejected. Example:
        // "C:\r\.vellera\worktrees\t1" gives "C:/r".
        return index <= 0 ? null : normalized[..index];
    }

    private static bool IsFinished(MissionStatus status) =>
        status is MissionStatus.Merged or MissionStatus.Failed or MissionStatus.Canceled or MissionStatus.Rejected;

    /// <summary>
    /// True for a lane owned by the Dark Factory machine itself rather than a
    /// crew/job mission: the singleton factory lane (<c>dark</c>) and every
    /// per-work-order lane (<c>dark/{workOrderId}</c>). Skipped by
    /// <see cref="SweepAsync"/> outright.
    /// </summary>
    internal static bool IsDarkFactoryLane(string taskId) =>
        taskId == "dark" || taskId.StartsWith("dark/", StringComparison.Ordinal);
}
