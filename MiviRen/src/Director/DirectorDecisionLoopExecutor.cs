/*
 * Drives one mission's Director in ticks: each tick builds a digest of mission state with the tick
 * and wall-clock budget, asks the brain for a decision, lets two recovery policies rewrite it, and
 * hands the result to the decision executor, which may start a worker task. Worker tasks wait in
 * an in-flight list, and a wait decision blocks until one finishes so its outcome can be passed to
 * HarvestAsync. The loop fails the mission on a tick or time limit, on a third empty wait, or when
 * the state fingerprint stops changing, and it drains workers before it does. RunAsync wraps the
 * loop and turns cancellation or an unexpected exception into a Canceled or Failed status.
 */
using MiviRen.Models;
using MiviRen.Services;

namespace MiviRen.Director;

/// <summary>
/// Runs the Director loop to completion — decide, dispatch, harvest, tick, repeat.
/// The loop ends when the Director stops, or when an execution limit, repeated
/// waits with no worker in flight, or a lack of progress fail the mission.
/// A <see cref="ResumeAsync"/> call continues after a user reply. The Director
/// brain, worker runner, review, and test gates are all injectable.
/// </summary>
public sealed class DirectorDecisionLoopExecutor
{
    private readonly IDirectorBrain _brain;
    private readonly MissionDigestBuilder _digestBuilder;
    private readonly DirectorDecisionExecutor _executor;
    private readonly MissionService _missions;
    private readonly AgentRoleService _roles;
    private readonly CrewTaskService _tasks;
    private readonly ReviewGateService _reviews;
    private readonly TestGateService _testGates;
    private readonly AgentMessageService _messages;
    private readonly SwarmEventService _events;
    private readonly CrewOptions _options;

    public DirectorDecisionLoopExecutor(
        IDirectorBrain brain,
        MissionDigestBuilder digestBuilder,
        DirectorDecisionExecutor executor,
        MissionService missions,
        AgentRoleService roles,
        CrewTaskService tasks,
        ReviewGateService reviews,
        TestGateService testGates,
        AgentMessageService messages,
        SwarmEventService events,
        CrewOptions options)
    {
        _brain = brain;
        _digestBuilder = digestBuilder;
        _executor = executor;
        _missions = missions;
        _roles = roles;
        _tasks = tasks;
        _reviews = reviews;
        _testGates = testGates;
        _messages = messages;
        _events = events;
        _options = options;
    }

    /// <summary>
    /// Marks the mission Running before the loop starts. Only cancellation and unexpected
    /// exceptions are mapped to a status here, and a normal return leaves whatever status the loop
    /// or executor set.
    /// </summary>
    public async Task RunAsync(string missionId, CancellationToken ct = default)
    {
        var mission = _missions.Require(missionId);
        _missions.SetStatus(missionId, MissionStatus.Running);
        _events.Record("swarm.started", "Director loop started.", mission.WorkspaceId, mission.LaunchId, missionId);

        try
        {
            await LoopAsync(missionId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException that escapes the loop marks the mission Canceled
            // rather than Failed and frees the roles, and it sends no message to the user.
            _missions.SetStatus(missionId, MissionStatus.Canceled);
            StopRunningRoles(missionId);
            _events.Record("swarm.canceled", "Crew stopped by the operator.", mission.WorkspaceId, null, missionId);
        }
        catch (Exception ex)
        {
            // Any other exception fails the mission. This includes one rethrown when a faulted
            // worker task is awaited in the wait branch. The Director's note, sent only if a
            // Director role exists, cuts the error text to 240 characters.
            _events.Record("swarm.failed", "Director loop failed: " + ex.Message, mission.WorkspaceId, null, missionId);
            _missions.SetStatus(missionId, MissionStatus.Failed);
            StopRunningRoles(missionId);
            var director = _roles.OfKind(missionId, RoleKind.Director);
            if (director is not null)
            {
                _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId,
                    MessageType.Answer, "Hit a snag",
                    $"Something broke while I was running this: {Clip(ex.Message, 240)}. I've paused — check the event log.",
                    fromRoleId: director.Id);
            }
        }
    }

    /// <summary>Continue a parked mission after the user's reply (delivered by the caller).</summary>
    public Task ResumeAsync(string missionId, string userReply, CancellationToken ct = default)
    {
        var mission = _missions.Require(missionId);
        _events.Record("user.replied", "User replied — resuming the crew. " + Clip(userReply, 120), mission.WorkspaceId, null, missionId);
        // RunAsync starts LoopAsync afresh, so the tick count, stopwatch, empty-wait count and
        // no-progress history all restart on every resume, and the limits apply per run.
        return RunAsync(missionId, ct);
    }

    private async Task LoopAsync(string missionId, CancellationToken ct)
    {
        // Holds workers started by earlier decisions that have not been harvested yet. The wait
        // branch removes one at a time, and each exit path drains the rest.
        var inflight = new List<Task<WorkerOutcome>>();
        var noProgress = new NoProgressDetector(_options.NoProgressThreshold);
        var emptyWaitRecoveries = 0;
        int ticks = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // Limits are checked before the brain is asked. With MaxTicks 40, ticks reaches 40
            // after forty executed decisions, and the next pass fails before deciding. Workers are
            // drained first so none outlive the failure.
            if (ticks >= _options.MaxTicks || sw.Elapsed.TotalSeconds >= _options.MaxWallClockSec)
            {
                await DrainAsync(inflight).ConfigureAwait(false);
                FailInternal(missionId, $"Mission stopped after reaching its configured execution limit ({ticks}/{_options.MaxTicks} ticks, {_options.MaxWallClockSec}s maximum). No operator decision was requested because this is an internal automation limit.");
                return;
            }

            // Elapsed seconds are truncated for the digest, so 12.9s is reported as 12.
            var budget = new DigestBudget(ticks, _options.MaxTicks, (int)sw.Elapsed.TotalSeconds, _options.MaxWallClockSec, 0);
            var digest = _digestBuilder.Build(missionId, budget);

            var decision = await _brain.DecideAsync(digest, ct).ConfigureAwait(false);
            // The gate-failure policy runs first, and the idle policy sees its output along with
            // whether any worker is in flight. A rewrite is detected only by the policy returning
            // a different object, which the ReferenceEquals checks below turn into events.
            var guarded = DirectorRecoveryPolicy.KeepActionableGateFailureMoving(digest, decision);
            var recovered = DirectorRecoveryPolicy.KeepIdleCrewMoving(digest, guarded, hasInFlightWork: inflight.Count > 0);
            if (!ReferenceEquals(guarded, decision))
            {
                var current = _missions.Require(missionId);
                _events.Record(
                    "director.recovered_gate_failure",
                    "Director kept actionable gate feedback moving with an automatic Builder repair.",
                    current.WorkspaceId,
                    current.LaunchId,
                    missionId);
            }
            if (!ReferenceEquals(recovered, guarded))
            {
                var current = _missions.Require(missionId);
                _events.Record(
                    "director.recovered_idle_wait",
                    "Director replaced an idle wait with the next autonomous mission action.",
                    current.WorkspaceId,
                    current.LaunchId,
                    missionId);
            }
            // The tick is counted after deciding and before executing, so a decision that ends in
            // the empty-wait continue still uses up a tick.
            ticks++;

            var step = await _executor.ExecuteAsync(recovered, ct).ConfigureAwait(false);
            if (step.Worker is not null) inflight.Add(step.Worker);

            switch (step.Flow)
            {
                case DecisionFlow.Stop:
                    await DrainAsync(inflight).ConfigureAwait(false);
                    return;

                case DecisionFlow.Wait when inflight.Count == 0:
                    // Nothing in flight and the Director chose to wait. This is not
                    // a user decision; it means the current state was not reconciled
                    // into the next autonomous transition. Recover a bounded number
                    // of times from fresh mission state, then fail internally.
                    emptyWaitRecoveries++;
                    _events.Record(
                        "director.recovering",
                        "Director found no active work; refreshing the mission state.",
                        _missions.Require(missionId).WorkspaceId,
                        null,
                        missionId);
                    // The counter is reset only when a wait finds workers in flight, so other
                    // decisions in between do not clear it. The first and second empty waits tick
                    // again, and the third fails the mission. The continue also skips the
                    // no-progress check for that tick.
                    if (emptyWaitRecoveries < 3) continue;
                    FailInternal(
                        missionId,
                        "Mission stopped because the Director repeatedly returned wait while no crew work was active and no autonomous state transition was available.");
                    return;

                case DecisionFlow.Wait:
                {
                    // Hold until the first worker hands back, then tick again.
                    emptyWaitRecoveries = 0;
                    var finished = await Task.WhenAny(inflight).ConfigureAwait(false);
                    inflight.Remove(finished);
                    // Awaiting the finished task yields its WorkerOutcome, or rethrows if the
                    // worker faulted, which ends the loop through RunAsync's general catch.
                    await _executor.HarvestAsync(await finished.ConfigureAwait(false), ct).ConfigureAwait(false);
                    // Harvesting can fail the mission, so stop without ticking again, once the
                    // other workers have handed back.
                    if (_missions.Require(missionId).Status == MissionStatus.Failed)
                    {
                        await DrainAsync(inflight).ConfigureAwait(false);
                        return;
                    }
                    break;
                }

                default: // Continue
                    break;
            }

            // Runs after each Continue and after a wait that harvested without failing.
            // NoProgressDetector counts only repeats after the first sighting, so with a threshold
            // of 3 the same fingerprint must come back on four consecutive checks before the
            // mission fails.
            if (noProgress.Stuck(StateFingerprint(missionId)))
            {
                await DrainAsync(inflight).ConfigureAwait(false);
                FailInternal(missionId, $"Mission stopped because its state did not change across {_options.NoProgressThreshold} consecutive Director ticks.");
                return;
            }
        }
    }

    /// <summary>
    /// Combines the mission status, each task's id and status sorted by id for a stable order, and
    /// the review and test record counts, shaped like status|id:status,id:status|rN|tN. A status
    /// change, a new task or a new gate record changes the string, but message traffic alone does
    /// not. The status part is empty if Get returns null.
    /// </summary>
    private string StateFingerprint(string missionId)
    {
        var m = _missions.Get(missionId);
        var tasks = string.Join(",", _tasks.ByMission(missionId).OrderBy(t => t.Id).Select(t => $"{t.Id}:{t.Status}"));
        int reviews = _reviews.ByTask(missionId).Count;
        int tests = _testGates.ByTask(missionId).Count;
        return $"{m?.Status}|{tasks}|r{reviews}|t{tests}";
    }

    private void Escalate(string missionId, string message)
    {
        var mission = _missions.Require(missionId);
        var director = _roles.OfKind(missionId, RoleKind.Director);
        if (director is not null)
        {
            _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId,
                MessageType.Question, "I need your call", message, fromRoleId: director.Id);
        }
        _missions.SetStatus(missionId, MissionStatus.Blocked);
        _events.Record("director.escalated", "Director escalated to the user.", mission.WorkspaceId, null, missionId);
    }

    /// <summary>
    /// Roles are released first. The Director then posts an Answer rather than a Question, so the
    /// user is informed but not asked to decide, and the mission ends Failed.
    /// </summary>
    private void FailInternal(string missionId, string message)
    {
        var mission = _missions.Require(missionId);
        StopRunningRoles(missionId);
        var director = _roles.OfKind(missionId, RoleKind.Director);
        if (director is not null)
        {
            _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId,
                MessageType.Answer, "Automation stopped", message, fromRoleId: director.Id);
        }
        _missions.SetStatus(missionId, MissionStatus.Failed);
        _events.Record("director.internal_failure", message, mission.WorkspaceId, null, missionId);
    }

    /// <summary>Stop whatever the crew is still doing so a terminated mission can't leak in-flight work.</summary>
    private void StopRunningRoles(string missionId)
    {
        var mission = _missions.Require(missionId);
        // The Director is closed as Complete and every other running or waiting role goes back
        // to Idle, since stopping isn't a failure.
        // Roles already finished keep their status.
        foreach (var r in _roles.ByTask(missionId).Where(r => r.Status is RoleStatus.Running or RoleStatus.Waiting))
            _roles.SetStatus(mission.WorkspaceId, r.Id, r.Role == RoleKind.Director ? RoleStatus.Complete : RoleStatus.Idle);
    }

    /// <summary>
    /// Waits for the remaining workers and discards their outcomes without harvesting them. Any
    /// worker exception is swallowed so the draining cannot replace the loop's own reason for
    /// stopping.
    /// </summary>
    private static async Task DrainAsync(List<Task<WorkerOutcome>> inflight)
    {
        if (inflight.Count == 0) return;
        try { await Task.WhenAll(inflight).ConfigureAwait(false); } catch { /* drained */ }
        inflight.Clear();
    }


    /// <summary>
    /// Null becomes empty and the text is trimmed before it is measured. A 300-character message
    /// with max 240 returns its first 240 characters plus an ellipsis.
    /// </summary>
    private static string Clip(string s, int max)
    {
        s = (s ?? "").Trim();
        return s.Length <= max ? s : s[..max] + "…";
    }
}
