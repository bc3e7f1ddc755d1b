using MiviRen.Coordination;
using MiviRen.Services;

namespace MiviRen.Host;

/// <summary>
/// Periodically asks each active pull request's own host whether the change has merged or
/// closed elsewhere, and reflects that through the <see cref="SwarmCoordinator"/>.
///
/// <para>
/// Slow on purpose (two minutes): pull requests settle over hours. A failed tick is logged
/// and the loop simply waits for the next one.
/// </para>
/// </summary>
public sealed class PrStatusPoller(
    PullRequestService prs,
    MissionService missions,
    WorkspaceLaunchService launches,
    SwarmCoordinator coordinator,
    ILogger<PrStatusPoller> log) : BackgroundService
{
    /// <summary>
    /// Two minutes between ticks, counted from the end of each poll, so a slow tick delays the next
    /// one.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Thirty seconds, later than the worktree sweep's ten, so missions and pull requests are
    /// loaded first.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Give the rest of the host a beat to land missions/pull requests first.
        try { await Task.Delay(StartupDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // One failed remote query fails the whole tick; the remaining pull requests wait for
            // the next one.
            try { await PollOnceAsync(stoppingToken); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { log.LogDebug(ex, "PR status poll tick failed (ignored)."); }

            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        var active = prs.ActiveRemotePrs();
        if (active.Count == 0) return;

        foreach (var pr in active)
        {
            ct.ThrowIfCancellationRequested();
            var mission = missions.Get(pr.MissionId);
            // The mission's repo path, or else its launch's (a launched mission carries none).
            var repoPath = !string.IsNullOrWhiteSpace(mission?.RepoPath) ? mission.RepoPath
                : mission?.LaunchId is { } launchId ? launches.Get(launchId)?.RepoPath : null;
            // A pull request whose mission or repo path is gone is skipped on every tick, not
            // removed.
            if (string.IsNullOrWhiteSpace(repoPath)) continue; // no repo to ask from

            var observed = await prs.QueryRemoteStateAsync(repoPath, pr, ct);
            // Only Merged and Closed lead to an action; any other state leaves the pull request
            // untouched.
            switch (observed)
            {
                case RemotePrState.Merged:
                    coordinator.ReflectRemotePrMerged(pr.Id);
                    break;
                case RemotePrState.Closed:
                    coordinator.ReflectRemotePrClosed(pr.Id);
                    break;
            }
        }
    }
}
