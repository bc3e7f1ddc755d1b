/*
 * Runs as a hosted background service that puts back orphaned claims once, then ticks every five
 * seconds until the host stops. Each tick first completes retirements whose missions are no longer
 * live. Then, for each project from AssistProjects, it follows Running and AwaitingApproval work
 * items against their missions' statuses, stops a draining project once nothing is live, and for a
 * running project under its usage limit may queue a due autonomous program before dispatching
 * every claimable item as a work card. RetireProjectAsync is the public entry that divests a
 * project, cancels its work and records a FactoryRetirement that later ticks can complete.
 * Failures are logged per project and per item, so one failure does not stop the loop.
 */
using MiviRen;
using MiviRen.Coordination;
using MiviRen.Git;
using MiviRen.Models;
using MiviRen.Services;
using MiviRen.Store;

namespace MiviRen.Host;

/// <summary>
/// Works the loop factory: every tick it follows each running loop's work cards to their end,
/// drains and schedules projects, and dispatches queued work items as work cards. It also finishes
/// retirements and is the place a project is retired from.
/// </summary>
public sealed class FactorySupervisor : BackgroundService
{
    /// <summary>
    /// Shared reason text for canceled queued items, canceled live items and the Cancel decisions
    /// sent to their missions.
    /// </summary>
    const string RetiredReason = "Factory retired by operator.";
    /// <summary>A blocked mission is sent back to its crew this many times before the loop fails.</summary>
    const int MaxRepairAttempts = 1;

    readonly FactoryService _factory;
    readonly WorkCardService _cards;
    readonly MissionService _missions;
    readonly SwarmCoordinator _coordinator;
    readonly IBackgroundRunner _runner;
    readonly IGitService _git;
    readonly IVelleraStore _store;
    readonly ILogger<FactorySupervisor> _log;

    public FactorySupervisor(FactoryService factory, WorkCardService cards, MissionService missions, SwarmCoordinator coordinator,
        IBackgroundRunner runner, IGitService git, IVelleraStore store, ILogger<FactorySupervisor> log)
    {
        _factory = factory; _cards = cards; _missions = missions; _coordinator = coordinator;
        _runner = runner; _git = git; _store = store; _log = log;
    }

    /// <summary>
    /// Reconciliation runs once, before the first tick; if it throws, the error is logged and the
    /// loop still starts.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Items claimed but never dispatched by a previous process go back to the queue.
        try { ReconcileOrphans(); }
        catch (Exception ex) { _log.LogError(ex, "Factory startup reconciliation failed"); }

        while (!stoppingToken.IsCancellationRequested)
        {
            // The delay comes before the tick, so the first tick happens five seconds after start;
            // a stop during the delay ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
            catch (OperationCanceledException) { break; }
            // A cancellation ends the loop only when the host is stopping; any other exception is
            // logged and the next tick still runs.
            try { await TickAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogError(ex, "Factory supervisor tick failed"); }
        }
    }

    /// <summary>
    /// A Running item with at least one mission id is left alone here, because FollowAsync tracks
    /// it through its missions.
    /// </summary>
    void ReconcileOrphans()
    {
        foreach (var item in _store.Query<FactoryWorkItem>(w => w.Status == FactoryWorkStatus.Running && w.MissionIds.Count == 0))
        {
            item.Status = FactoryWorkStatus.Queued;
            item.StartedAt = null;
            item.UpdatedAt = DateTimeOffset.UtcNow;
            _store.Update(item);
        }
    }

    /// <summary>
    /// FinishRetirements runs before any project is ticked. A failing project is logged and the
    /// rest still tick, while a host stop is rethrown to ExecuteAsync.
    /// </summary>
    async Task TickAsync(CancellationToken ct)
    {
        FinishRetirements();
        foreach (var project in _factory.AssistProjects())
        {
            ct.ThrowIfCancellationRequested();
            try { await TickProjectAsync(project.Id, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { _log.LogError(ex, "Factory tick failed for project {ProjectId}", project.Id); }
        }
    }

    /// <summary>
    /// Work items are followed first so their results are in place before this project is drained
    /// or dispatched. activity keeps the last non-null line from following, and any dispatch below
    /// overwrites it.
    /// </summary>
    async Task TickProjectAsync(string projectId, CancellationToken ct)
    {
        _factory.StampTick(projectId);
        string? activity = null;
        var followed = _factory.Require(projectId);
        foreach (var item in _factory.WorkItems(projectId)
                     .Where(w => w.Status is FactoryWorkStatus.Running or FactoryWorkStatus.AwaitingApproval))
        {
            try { activity = await FollowAsync(followed, item, ct) ?? activity; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { _log.LogError(ex, "Factory could not follow work item {WorkItemId}", item.Id); }
        }

        // Project and items are read again because following may have completed items, which
        // changes the live count used below.
        var project = _factory.Require(projectId);
        var items = _factory.WorkItems(projectId);
        var live = items.Count(w => w.Status is FactoryWorkStatus.Running or FactoryWorkStatus.AwaitingApproval);
        // A draining project stops only when no item is Running or AwaitingApproval. Queued items
        // are not dispatched, because this returns before claiming.
        if (project.State == FactoryState.Draining && live == 0)
        {
            _factory.SetState(projectId, FactoryState.Stopped);
            return;
        }
        // A project that is not Running ends its tick here without a new activity line.
        if (project.State != FactoryState.Running) return;
        // Live items were still followed above, so crews keep being merged or failed; only new
        // autonomous runs and dispatches pause.
        if (_factory.Usage(projectId).LimitReached)
        {
            _factory.SetActivity(projectId, "paused — usage limit reached");
            return;
        }

        // An idle project with autonomy on queues the first enabled program whose cadence is due.
        if (project.AutonomousWhenIdle && live == 0 && !items.Any(w => w.Status == FactoryWorkStatus.Queued))
        {
            var now = DateTimeOffset.UtcNow;
            // A program with no work items is due at once. Otherwise it is due when the newest
            // item's CreatedAt, in any status, is at least CadenceSeconds old. For example, with
            // cadence 3600 and the last item created at 10:00, it is due from 11:00. Only the
            // first due program is queued per tick.
            var due = _factory.Programs(projectId).Where(p => p.Enabled).FirstOrDefault(p =>
                _store.Query<FactoryWorkItem>(w => w.ProgramId == p.Id).Select(w => (DateTimeOffset?)w.CreatedAt).Max() is not { } last
                || now - last >= TimeSpan.FromSeconds(p.CadenceSeconds));
            if (due is not null) _factory.QueueAutonomousRun(due);
        }

        // Claims repeat until ClaimNext returns null or the host stops, and the activity line
        // becomes the last dispatch's line.
        while (!ct.IsCancellationRequested && _factory.ClaimNext(projectId) is { } claimed)
            activity = await DispatchAsync(project, claimed, ct);

        // The fallback line is used only when nothing was followed or dispatched with a line.
        _factory.SetActivity(projectId, activity ?? "waiting for work");
    }

    /// <summary>
    /// Brings one Running or AwaitingApproval item in line with its missions. Returns the activity
    /// line while its crew still works.
    /// </summary>
    async Task<string?> FollowAsync(FactoryProject project, FactoryWorkItem item, CancellationToken ct)
    {
        // An item with no attached mission yet has nothing to follow and gives no activity line.
        if (item.MissionIds.Count == 0) return null;
        var loop = item.LoopReportId is null ? null : _factory.Report(item.LoopReportId);
        // A single missing mission record fails the whole item.
        var missions = item.MissionIds.Select(id => _missions.Get(id)).ToList();
        if (missions.Any(m => m is null))
        {
            _factory.CompleteWork(item.Id, FactoryWorkStatus.Failed, "Mission record missing.",
                "A work card of this loop no longer exists.");
            return null;
        }

        // Checks run in a fixed order: in progress, blocked, failed or rejected, canceled, then
        // all merged. So a loop with one blocked and one running mission shows the running status
        // and gets no repair until that mission stops.
        var running = missions.FirstOrDefault(m => m!.Status is MissionStatus.Draft or MissionStatus.Planned
            or MissionStatus.Running or MissionStatus.ReviewReady or MissionStatus.TestReady or MissionStatus.Approved);
        if (running is not null)
            return $"loop {loop?.LoopNumber}: {item.Title} — {running.Status.ToString().ToLowerInvariant()}";

        if (missions.FirstOrDefault(m => m!.Status == MissionStatus.Blocked) is { } blocked)
        {
            // With MaxRepairAttempts at 1, the first block sends a Rerun and counts it. A later
            // block, seen with the count at 1, fails the item.
            if (item.AutomaticRepairAttempts < MaxRepairAttempts)
            {
                await _cards.DecideAsync(blocked.Id, DecisionKind.Rerun, "Factory automatic repair", ct);
                _factory.CountRepairAttempt(item.Id);
                return $"loop {loop?.LoopNumber}: {item.Title} — repairing";
            }
            _factory.CompleteWork(item.Id, FactoryWorkStatus.Failed, "Needs operator: mission blocked",
                $"Work card {blocked.Id} stayed blocked after {item.AutomaticRepairAttempts} automatic repair attempt(s).");
            return null;
        }
        if (missions.FirstOrDefault(m => m!.Status is MissionStatus.Failed or MissionStatus.Rejected) is { } failed)
        {
            _factory.CompleteWork(item.Id, FactoryWorkStatus.Failed, $"Mission {failed.Status.ToString().ToLowerInvariant()}",
                failed.DeliveryError ?? $"Work card {failed.Id} ended {failed.Status.ToString().ToLowerInvariant()}.");
            return null;
        }
        if (missions.Any(m => m!.Status == MissionStatus.Canceled))
        {
            _factory.CompleteWork(item.Id, FactoryWorkStatus.Canceled, "Mission canceled", "A work card of this loop was canceled.");
            return null;
        }
        if (missions.All(m => m!.Status == MissionStatus.Merged))
        {
            _factory.CompleteWork(item.Id, FactoryWorkStatus.Completed, "Merged", "Every work card of this loop was merged.");
            return null;
        }

        // What is left is a crew that finished and waits on the operator. An item already awaiting
        // approval is decided through its report.
        var waiting = $"loop {loop?.LoopNumber}: {item.Title} — awaiting approval";
        // An item already awaiting approval only reports the waiting line; its decision comes
        // through its report.
        if (item.Status != FactoryWorkStatus.Running) return waiting;
        if (item.RequireApproval)
        {
            _factory.MarkAwaitingApproval(item.Id);
            return waiting;
        }
        // The item's AutoMerge overrides the project's when set, and LightsOut forces auto-merge
        // regardless. For example, an item with AutoMerge false in a LightsOut project is still
        // merged.
        if ((item.AutoMerge ?? project.AutoMerge) || project.LightsOut)
        {
            await AutoMergeAsync(project, item, loop?.LoopNumber, missions!, ct);
            return null;
        }
        _factory.CompleteWork(item.Id, FactoryWorkStatus.Completed, "Ready — land it from the card",
            "The crew finished; the change waits on its work card for the operator to merge or open a PR.");
        return null;
    }

    /// <summary>
    /// Unmerged missions are delivered one by one, and the first failure stops the rest; missions
    /// merged before it stay merged. The check runs at the candidate's expected source head, and
    /// the merge receives that head and the expected target head. A host stop lets the exception
    /// escape instead of failing the item.
    /// </summary>
    async Task AutoMergeAsync(FactoryProject project, FactoryWorkItem item, int? loopNumber, IReadOnlyList<Mission> missions, CancellationToken ct)
    {
        try
        {
            foreach (var mission in missions.Where(m => m.Status != MissionStatus.Merged))
            {
                var candidate = await _coordinator.AutomaticDeliveryCandidateAsync(mission.Id, ct);
                if (project.AutoRunTests && !string.IsNullOrWhiteSpace(project.CheckCommand))
                {
                    var (exit, output) = await FactoryVerification.RunAsync(project.Id, project.RepoPath,
                        candidate.ExpectedSourceHead, project.CheckCommand, _git, ct);
                    // A non-zero exit fails the item with the check output as detail, and neither
                    // this mission nor any later one is merged.
                    if (exit != 0)
                    {
                        _factory.CompleteWork(item.Id, FactoryWorkStatus.Failed, $"Checks failed (exit {exit})", output);
                        return;
                    }
                }
                var merged = await _cards.MergeAsync(mission.Id, $"Factory auto-merge (loop {loopNumber})", squash: true, ct,
                    candidate.ExpectedTargetHead, candidate.ExpectedSourceHead);
                // The returned mission status decides success; anything but Merged fails the item
                // with its delivery error or a status line.
                if (merged.Status != MissionStatus.Merged)
                {
                    _factory.CompleteWork(item.Id, FactoryWorkStatus.Failed, "Automatic merge failed",
                        merged.DeliveryError ?? $"Work card {mission.Id} ended {merged.Status.ToString().ToLowerInvariant()}.");
                    return;
                }
            }
            _factory.CompleteWork(item.Id, FactoryWorkStatus.Completed, "Merged automatically",
                "The crew's change passed its gates and was merged into the target branch.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _factory.CompleteWork(item.Id, FactoryWorkStatus.Failed, "Automatic merge failed", ex.Message);
        }
    }

    /// <summary>Starts a claimed item as a factory work card. Returns the activity line.</summary>
    async Task<string> DispatchAsync(FactoryProject project, FactoryWorkItem item, CancellationToken ct)
    {
        // The loop report is opened before the card is created, so a failed dispatch still has a
        // report and a loop number in its activity line. An item with no program, or a kind other
        // than Test or Improvement, gets the "operator" report kind.
        var program = item.ProgramId is null ? null : _store.Get<FactoryLoopProgram>(item.ProgramId);
        var report = _factory.OpenLoopReport(item, program?.Kind switch
        {
            FactoryProgramKind.Test => "testing",
            FactoryProgramKind.Improvement => "improvement",
            _ => "operator",
        });
        try
        {
            // With no program, the crew mode is "full", which Crew maps to the default roster.
            var crewMode = program?.CrewMode ?? "full";
            var roleModels = new Dictionary<string, string>();
            // A role is pinned only when ResolveModel returns a non-empty model; otherwise it is
            // left to the routing strategy.
            foreach (var role in new[] { "director", "scout", "builder", "reviewer", "tester" })
            {
                var model = _factory.ResolveModel(project, role);
                if (model.Length > 0) roleModels[role] = model;
            }
            var mission = await _cards.CreateAsync(new CreateWorkCardInput(
                project.WorkspaceId,
                item.Title,
                item.Brief,
                project.RepoPath,
                string.IsNullOrWhiteSpace(project.TargetBranch) ? null : project.TargetBranch,
                Team: Crew(crewMode),
                RoleModels: roleModels,
                RoutingStrategy: FactoryService.StrategyOf(project.RoutingStrategy),
                Weight: crewMode == "single" ? MissionWeight.Light : MissionWeight.Full,
                FactoryWorkItemId: item.Id), ct);
            // The mission is attached before the card starts, so later ticks follow this item
            // through FollowAsync.
            _factory.AttachMission(item.Id, mission.Id);
            _cards.StartFactoryWork(mission.Id);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Any failure other than a host stop marks the item Failed with the exception message.
            _factory.CompleteWork(item.Id, FactoryWorkStatus.Failed, $"Dispatch failed: {ex.Message}", ex.Message);
        }
        return $"loop {report.LoopNumber}: {item.Title} — starting";
    }

    /// <summary>"single" runs one builder, "full" the default roster, "custom:a,b" the named roles.</summary>
    static IReadOnlyList<TeamMemberSpec>? Crew(string crewMode)
    {
        // Any mode other than "single" or "custom:" gives null, the default roster. Example:
        // "custom:builder, reviewer,," yields builder and reviewer, and names RoleOf can't map are
        // dropped. A custom list with no valid roles also falls back to null.
        if (crewMode == "single") return [new TeamMemberSpec(RoleKind.Builder)];
        if (!crewMode.StartsWith("custom:")) return null;
        var team = crewMode["custom:".Length..]
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(FactoryService.RoleOf)
            .Where(r => r is not null)
            .Select(r => new TeamMemberSpec(r!.Value))
            .ToList();
        return team.Count > 0 ? team : null;
    }

    // ---------- retirement ----------

    /// <summary>
    /// The honest off-switch: takes the project's standing rights away, cancels its work (and the
    /// workspace's missions when asked) and records a retirement. Nothing is deleted: work items,
    /// reports, knowledge, branches and worktrees stay.
    /// </summary>
    public async Task<FactoryRetirement> RetireProjectAsync(string projectId, bool includeWorkspaceMissions, CancellationToken ct)
    {
        var project = _factory.Require(projectId);
        // Dark projects are refused before anything changes.
        if (project.Kind == FactoryKind.Dark)
            throw new InvalidOperationException("Dark factory lines are stopped by disarming, not retired.");

        // Divesting comes first, before the retirement record and any cancellation.
        _factory.Divest(projectId);
        // Recorded before anything is canceled, so dark shifts in this workspace wait at once.
        var retirement = _store.Query<FactoryRetirement>(r => r.ProjectId == projectId && r.CompletedAt is null).FirstOrDefault()
            ?? _store.Add(new FactoryRetirement
            {
                Id = Ids.New("retire"),
                WorkspaceId = project.WorkspaceId,
                ProjectId = projectId,
                RequestedAt = DateTimeOffset.UtcNow,
            });
        // The flag is only ever OR'd in, so repeating a retirement can widen it to workspace
        // missions but never narrow it. A still-open retirement is reused, so repeat calls add to
        // it.
        retirement.IncludeWorkspaceMissions |= includeWorkspaceMissions;

        var missionIds = new List<string>();
        var canceled = 0;
        // Queued items have no missions; they are only canceled and counted.
        foreach (var item in _factory.WorkItems(projectId, FactoryWorkStatus.Queued))
        {
            _factory.CancelQueuedWork(item.Id, RetiredReason);
            canceled++;
        }
        foreach (var item in _factory.WorkItems(projectId)
                     .Where(w => w.Status is FactoryWorkStatus.Running or FactoryWorkStatus.AwaitingApproval))
        {
            // Every mission of a live item is asked to cancel and kept for the wait and for
            // AnyLive.
            foreach (var missionId in item.MissionIds)
            {
                await CancelMissionAsync(missionId, ct);
                missionIds.Add(missionId);
            }
            _factory.CompleteWork(item.Id, FactoryWorkStatus.Canceled, RetiredReason,
                "The factory was retired; its missions were asked to stop. Branches, worktrees and logs were preserved.");
            canceled++;
        }
        if (includeWorkspaceMissions)
        {
            foreach (var mission in _missions.ByWorkspace(project.WorkspaceId))
            {
                // Missions already collected and standby missions are skipped. Blocked and
                // AwaitingOperator missions are canceled here too, though AnyLive does not count
                // those statuses as live.
                if (missionIds.Contains(mission.Id) || SwarmCoordinator.IsStandby(mission)) continue;
                if (mission.Status is not (MissionStatus.Draft or MissionStatus.Planned or MissionStatus.Running
                    or MissionStatus.ReviewReady or MissionStatus.TestReady or MissionStatus.Blocked or MissionStatus.AwaitingOperator))
                    continue;
                await CancelMissionAsync(mission.Id, ct);
                missionIds.Add(mission.Id);
            }
        }

        // Wait a bounded time for the runs to stop; whatever is still stopping is finished by a tick.
        var stopped = true;
        // One ten-second budget covers all missions together. The linked source still ends the
        // wait if the caller cancels, and that case propagates instead of setting stopped to
        // false.
        using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            wait.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                foreach (var id in missionIds)
                {
                    await WaitStoppedAsync(id, wait.Token);
                    // Each mission is waited for under its own runner key and under the same id
                    // with the ":direct" suffix.
                    await WaitStoppedAsync(id + ":direct", wait.Token);
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { stopped = false; }
        }

        // Counts add onto a reused retirement, and Union drops mission ids it already held.
        retirement.CanceledWorkItems += canceled;
        retirement.MissionIds = retirement.MissionIds.Union(missionIds).ToList();
        retirement.Summary = $"Retired: {retirement.CanceledWorkItems} work item(s) canceled, {retirement.MissionIds.Count} mission(s) stopped. Nothing was deleted.";
        // The retirement completes now only if every wait finished in time and no mission is
        // Planned, Running, ReviewReady or TestReady. Otherwise FinishRetirements completes it on
        // a later tick.
        if (stopped && !AnyLive(retirement)) retirement.CompletedAt = DateTimeOffset.UtcNow;
        _factory.SetActivity(projectId, "retired");
        return _store.Update(retirement);
    }

    /// <summary>
    /// Errors are logged at debug level and swallowed unless the caller's token is canceled, in
    /// which case they propagate.
    /// </summary>
    async Task CancelMissionAsync(string missionId, CancellationToken ct)
    {
        // A mission that already ended refuses the decision; that is fine here.
        try { await _cards.DecideAsync(missionId, DecisionKind.Cancel, RetiredReason, ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested) { _log.LogDebug(ex, "Retirement cancel of {MissionId} failed", missionId); }
    }

    /// <summary>
    /// Errors a run ended with are swallowed, but OperationCanceledException passes through so the
    /// shared timeout reaches RetireProjectAsync.
    /// </summary>
    async Task WaitStoppedAsync(string key, CancellationToken ct)
    {
        try { await _runner.CancelAndWaitAsync(key, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { /* the run ended with its own error */ }
    }

    /// <summary>
    /// Every open retirement in the store is checked, whatever its project, and stamped complete
    /// once none of its missions is live.
    /// </summary>
    void FinishRetirements()
    {
        foreach (var retirement in _store.Query<FactoryRetirement>(r => r.CompletedAt is null))
        {
            if (AnyLive(retirement)) continue;
            retirement.CompletedAt = DateTimeOffset.UtcNow;
            _store.Update(retirement);
        }
    }

    /// <summary>
    /// A mission whose record no longer exists counts as not live, and so do Draft, Blocked and
    /// AwaitingOperator missions.
    /// </summary>
    bool AnyLive(FactoryRetirement retirement) =>
        retirement.MissionIds.Any(id => _missions.Get(id)?.Status is MissionStatus.Planned or MissionStatus.Running
            or MissionStatus.ReviewReady or MissionStatus.TestReady);
}
