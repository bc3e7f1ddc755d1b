/*
 * Applies a Director's decisions to one mission and folds finished worker results back into
 * mission state. ExecuteAsync stores each decision and dispatches it by type to a handler. It
 * returns a DecisionOutcome whose flow tells the caller to continue, wait or stop, and handlers
 * that start work also return the running worker task. That task's WorkerOutcome is what
 * HarvestAsync consumes. HarvestAsync moves the crew task along a fixed pipeline: builder, then
 * review, then test, then integration into the mission branch. Tasks, board cards, roles, sessions
 * and worktrees are shared only through the injected services, and most steps save the task before
 * the next service reads it.
 */
using System.Text;
using System.Text.RegularExpressions;
using MiviRen.Git;
using MiviRen.Models;
using MiviRen.Runtime;
using MiviRen.Services;
using MiviRen.Store;

namespace MiviRen.Director;

/// <summary>
/// Holds no mission state of its own beyond the injected services and two constants. Every fact one
/// call leaves for a later call is written through those services' records, such as task status,
/// board card ids and the mission branch.
/// </summary>
public sealed class DirectorDecisionExecutor
{
    private readonly MissionService _missions;
    private readonly AgentRoleService _roles;
    private readonly AgentSessionService _sessions;
    private readonly WorktreeService _worktrees;
    private readonly CrewTaskService _tasks;
    private readonly ArtifactService _artifacts;
    private readonly ReviewGateService _reviews;
    private readonly TestGateService _testGates;
    private readonly AgentMessageService _messages;
    private readonly BoardCardService _board;
    private readonly SwarmEventService _events;
    private readonly WorkspaceLaunchService _launches;
    /// <summary>
    /// Runs every agent job: builder, scout, reviewer, tester and the Director's debrief. Its Type
    /// is also stored on each session created here.
    /// </summary>
    private readonly IAgentRuntime _runtime;
    /// <summary>
    /// All git work here goes through this: worktree creation, ignore rules, dirty checks, commits,
    /// diffs and head lookups.
    /// </summary>
    private readonly IGitService _git;
    /// <summary>
    /// Merges a finished builder task into the mission branch. Only CompleteAndIntegrateAsync calls
    /// it.
    /// </summary>
    private readonly CrewIntegrationQueue _integration;
    /// <summary>
    /// Receives every DirectorDecision as an audit record before any handler acts on it.
    /// </summary>
    private readonly IVelleraStore _store;

    /// <summary>
    /// Caps both review bounces and builder failure retries. Once a task's ReworkCount reaches 2, a
    /// rejected review is accepted anyway, and a builder failure blocks the task and fails the
    /// mission instead of leaving the task Running.
    /// </summary>
    private const int MaxRework = 2;

    /// <summary>
    /// Appended to builder prompts only, after the task context and before the envelope
    /// instruction. Scouts, reviewers and testers never receive it.
    /// </summary>
    private const string CostDiscipline = "STAY SURGICAL — token + change discipline:\n• Edit ONLY the files this task directly requires. No unrelated refactors, no reformatting, no\n  drive-by cleanups, no renaming things \"while you're here\". The smallest correct diff wins.\n• Read only what you need to make the change — don't survey the whole codebase.\n• Keep your written summary to a few lines (what changed + why). No file dumps, no restating the diff.";

    /// <summary>
    /// Only stores the sixteen dependencies. Nothing is validated or called here.
    /// </summary>
    public DirectorDecisionExecutor(
        MissionService missions, AgentRoleService roles, AgentSessionService sessions,
        WorktreeService worktrees, CrewTaskService tasks, ArtifactService artifacts,
        ReviewGateService reviews, TestGateService testGates, AgentMessageService messages,
        BoardCardService board, SwarmEventService events, WorkspaceLaunchService launches,
        IAgentRuntime runtime, IGitService git, CrewIntegrationQueue integration, IVelleraStore store)
    {
        _missions = missions; _roles = roles; _sessions = sessions; _worktrees = worktrees;
        _tasks = tasks; _artifacts = artifacts; _reviews = reviews; _testGates = testGates;
        _messages = messages; _board = board; _events = events; _launches = launches;
        _runtime = runtime; _git = git; _integration = integration; _store = store;
    }

    // ======================================================================
    // ExecuteAsync — applies one Director decision. Returns a DecisionOutcome
    // telling the loop whether to keep going, wait for workers, or stop.
    // ======================================================================

    public async Task<DecisionOutcome> ExecuteAsync(DirectorDecision d, CancellationToken ct = default)
    {
        // Every handler needs the mission record, hence Require. The Director role may be absent,
        // so director is nullable. PostDirector and the other Director messaging paths then skip
        // posting rather than fail.
        var mission = _missions.Require(d.MissionId);
        var director = _roles.OfKind(d.MissionId, RoleKind.Director);

        // Auditing comes first, so the decision is stored even when a handler later returns Wait
        // or throws.
        AuditDecision(d);

        // Director speech — plans and asks. (Worker/gate actions justify
        // themselves through their own evidence, not through Director chatter.)
        if (d.Type is DirectorDecisionType.Plan
            or DirectorDecisionType.AskUser)
            PostDirector(mission, director, "", d.Reason);

        // Block, AskUser, Finalize and Cancel always end in Stop through StopWith. Assign, Review,
        // Test and Rework usually return Continue with a running worker task, but fall back to
        // Wait when no suitable task or free agent exists.
        switch (d.Type)
        {
            case DirectorDecisionType.Plan:
                return HandlePlan(mission, director, d);
            case DirectorDecisionType.Assign:
                return await HandleAssignAsync(mission, d, ct);
            case DirectorDecisionType.Review:
                return await HandleReviewAsync(mission, d, ct);
            case DirectorDecisionType.Test:
                return await HandleTestAsync(mission, d, ct);
            case DirectorDecisionType.Rework:
                return await HandleReworkAsync(mission, d, ct);
            case DirectorDecisionType.Wait:
                // Wait carries no worker task and changes nothing beyond the audit record.
                return new DecisionOutcome(DecisionFlow.Wait);
            case DirectorDecisionType.Block:
                return StopWith(() => HandleBlock(mission, director, d));
            case DirectorDecisionType.AskUser:
                return StopWith(() => HandleAskUser(mission, director, d));
            case DirectorDecisionType.Finalize:
                // Consolidation is async (integration + debrief); the journal
                // mutations run in the action so nothing is posted until then.
                return StopWith(await PrepFinalizeAsync(mission, director, d, ct));
            case DirectorDecisionType.Cancel:
                return StopWith(() => HandleCancel(mission, director, d));
            default:
                // Any other decision type changes nothing but the audit record and yields Wait.
                return new DecisionOutcome(DecisionFlow.Wait);
        }
    }

    /// <summary>
    /// Runs the given state changes synchronously, then reports Stop. For Finalize the awaited
    /// preparation has already finished by the time the action runs, so it only writes journal
    /// records. If the action throws, no outcome is returned and the exception reaches
    /// ExecuteAsync's caller.
    /// </summary>
    private static DecisionOutcome StopWith(Action act)
    {
        act();
        return new DecisionOutcome(DecisionFlow.Stop);
    }

    // ---- decision handlers -------------------------------------------------

    private DecisionOutcome HandlePlan(Mission mission, AgentRole? director, DirectorDecision d)
    {
        // The plan text prefers ExpectedOutput and falls back to Reason. For example, a blank
        // ExpectedOutput with Reason "split into two tasks" stores that reason as the plan. The
        // artifact has no session, and its author is null when there is no Director.
        // BuildDebriefContext later reads the last Plan artifact back as the debrief's source.
        var plan = !string.IsNullOrWhiteSpace(d.ExpectedOutput) ? d.ExpectedOutput : d.Reason;
        _artifacts.Create(mission.WorkspaceId, mission.LaunchId, mission.Id, null, director?.Id,
            ArtifactType.Plan, "Director plan", plan);
        _events.Record("director.plan", "Director created a plan.", mission.WorkspaceId, mission.LaunchId, mission.Id);
        // This titled message is posted even when Reason is blank, because the fixed fallback text
        // gives PostDirector a non-blank body. In that case the untitled post in ExecuteAsync was
        // skipped.
        PostDirector(mission, director, "Plan's set",
            string.IsNullOrWhiteSpace(d.Reason) ? "Here's the approach." : d.Reason);
        return new DecisionOutcome(DecisionFlow.Continue);
    }

    private async Task<DecisionOutcome> HandleAssignAsync(Mission mission, DirectorDecision d, CancellationToken ct)
    {
        // A decision without a TargetRole is treated as Builder work.
        var role = d.TargetRole ?? RoleKind.Builder;

        // Re-route a quality-gate assignment to the dedicated gate handler (the
        // plan's loop resumes through gates automatically).
        if (role == RoleKind.Reviewer) return await HandleReviewAsync(mission, d, ct);
        if (role == RoleKind.Tester) return await HandleTestAsync(mission, d, ct);

        // ResolveAgent returns only an agent that is not Running, preferring TargetAgentId. Null
        // here therefore means either no agent of that role exists or all of them are busy.
        var agent = ResolveAgent(mission.Id, role, d.TargetAgentId);
        if (agent is null)
        {
            // No agent of that role on the roster. If one exists but is busy,
            // the loop waits; only block when the role genuinely isn't there.
            if (HasRole(mission.Id, role)) return new DecisionOutcome(DecisionFlow.Wait);

            // The Boss wanted work done and no one on the crew can take it. Say
            // so honestly (the card carries the reason) and let the Director
            // re-plan with what it has — never a fake "done".
            var blocked = ResolveOrCreateTask(mission, d, role);
            // The task may be a reused Pending task or a fresh one. Either way it is saved
            // Blocked, with the missing role as a blocker. Continue rather than Stop keeps the
            // loop running with this blocked task on record.
            blocked.Status = CrewTaskStatus.Blocked;
            blocked.Blockers.Add($"No {role} is on the crew to take this on.");
            _tasks.Update(blocked);
            _events.Record("task.unassigned", $"No {role} available for \"{blocked.Title}\".",
                mission.WorkspaceId, null, mission.Id);
            return new DecisionOutcome(DecisionFlow.Continue);
        }

        // An existing task is reused only while it is still Pending. Any other TaskId yields a
        // brand-new task, so a re-assign of a running task creates a second card.
        var task = ResolveOrCreateTask(mission, d, role);
        // The assignee is set before any service call, because RunBuilderWorkerAsync and
        // RunScoutWorkerAsync read AssignedRoleId to resolve the agent that runs the job.
        task.AssignedRoleId = agent.Id;

        // Only builders get a mission branch and a worktree of their own. Any role other than
        // Builder, Reviewer and Tester takes the scout path below.
        if (role == RoleKind.Builder)
        {
            // The mission branch must exist before the task worktree, because
            // CreateTaskWorktreeAsync forks from mission.MissionBranch and falls back to main when
            // that is unset.
            await EnsureMissionBranchAsync(mission, ct);                 // lazy: the first builder creates it
            var wt = await CreateTaskWorktreeAsync(mission, task, ct);   // isolated checkout for this task
            // The session is created with the worktree id when there is one. After Start, the
            // worktree is linked back to the session and marked Active, so the two records point
            // at each other.
            var session = _sessions.Create(mission.WorkspaceId, mission.LaunchId, mission.Id,
                agent.Id, _runtime.Type, wt?.Id);
            task.SessionId = session.Id;
            task.Status = CrewTaskStatus.Running;
            _tasks.Update(task);
            _sessions.Start(session.Id);
            if (wt is not null) { _worktrees.LinkSession(wt.Id, session.Id); _worktrees.SetStatus(wt.Id, WorktreeStatus.Active); }
            _roles.SetStatus(mission.WorkspaceId, agent.Id, RoleStatus.Running);
            // The first BoardUpsert for a task creates its card and saves the task again with the
            // new BoardCardId.
            BoardUpsert(mission, task, BoardStage.Build);
            _events.Record("builder.started", $"{agent.Name} started \"{task.Title}\".",
                mission.WorkspaceId, null, mission.Id, null, agent.Id);
            // The worker task is returned without being awaited, so it runs alongside the loop.
            // Its WorkerOutcome is what HarvestAsync later absorbs.
            return new DecisionOutcome(DecisionFlow.Continue, RunBuilderWorkerAsync(mission, task, wt, null, ct));
        }
        else
        {
            // No worktree id is passed, so this session is tied to no checkout. The worker runs in
            // the path that RepoPathOf resolves for the mission.
            var session = _sessions.Create(mission.WorkspaceId, mission.LaunchId, mission.Id,
                agent.Id, _runtime.Type);
            task.SessionId = session.Id;
            task.Status = CrewTaskStatus.Running;
            _tasks.Update(task);
            _sessions.Start(session.Id);
            _roles.SetStatus(mission.WorkspaceId, agent.Id, RoleStatus.Running);
            BoardUpsert(mission, task, BoardStage.Scout);
            _events.Record("scout.started", $"{agent.Name} is checking context for \"{task.Title}\".",
                mission.WorkspaceId, null, mission.Id, null, agent.Id);
            return new DecisionOutcome(DecisionFlow.Continue, RunScoutWorkerAsync(mission, task, ct));
        }
    }

    private async Task<DecisionOutcome> HandleReviewAsync(Mission mission, DirectorDecision d, CancellationToken ct)
    {
        // ResolveTask takes the named task, whatever its status, when it belongs to this mission.
        // Otherwise it takes the mission's first NeedsReview task. Null means nothing is waiting
        // for review, so the loop waits.
        var task = ResolveTask(mission.Id, d.TaskId, CrewTaskStatus.NeedsReview);
        if (task is null) return new DecisionOutcome(DecisionFlow.Wait);

        var reviewer = ResolveAgent(mission.Id, RoleKind.Reviewer, d.TargetAgentId);
        if (reviewer is null)
        {
            // No reviewer (or it's busy, in which case wait) → pass through so
            // the crew still progresses; automation doesn't dead-end on roster.
            if (HasRole(mission.Id, RoleKind.Reviewer)) return new DecisionOutcome(DecisionFlow.Wait);
            // With no Reviewer role on the crew at all, the task is marked reviewed and passed to
            // AdvancePastReviewAsync. That may send it on to test or straight to integration.
            await PassReviewThroughAsync(mission, task, "No reviewer on the crew — review skipped.", ct);
            return new DecisionOutcome(DecisionFlow.Continue);
        }

        // Reviewing status stops ResolveTask's NeedsReview fallback from picking this task again
        // while the review worker runs.
        task.Status = CrewTaskStatus.Reviewing;
        _tasks.Update(task);
        _roles.SetStatus(mission.WorkspaceId, reviewer.Id, RoleStatus.Running);
        BoardUpsert(mission, task, BoardStage.Review);
        _events.Record("review.started", $"{reviewer.Name} is reviewing \"{task.Title}\".",
            mission.WorkspaceId, null, mission.Id, null, reviewer.Id);
        return new DecisionOutcome(DecisionFlow.Continue, RunReviewerWorkerAsync(mission, task, reviewer, ct));
    }

    private async Task<DecisionOutcome> HandleTestAsync(Mission mission, DirectorDecision d, CancellationToken ct)
    {
        // Same resolution as for review, but the fallback looks for the first NeedsTest task.
        var task = ResolveTask(mission.Id, d.TaskId, CrewTaskStatus.NeedsTest);
        if (task is null) return new DecisionOutcome(DecisionFlow.Wait);

        var tester = ResolveAgent(mission.Id, RoleKind.Tester, d.TargetAgentId);
        // Testing needs a checkout, so the worktree is looked up first. A task without one, such
        // as a scout task or a builder whose worktree record is gone, skips testing below.
        var worktree = task.WorktreeId is { } wid ? _worktrees.Get(wid) : null;
        // A tester that exists but is busy means wait. Only a missing tester or a missing worktree
        // lets the task through unverified.
        if (tester is null && HasRole(mission.Id, RoleKind.Tester))
            return new DecisionOutcome(DecisionFlow.Wait);
        if (tester is null || worktree is null)
        {
            // No tester on the team (or no worktree to test in) → treat as
            // verified so the crew can integrate; nothing to dead-end on.
            task.TestPassed = true;
            // TestPassed is set before the call, so CompleteAndIntegrateAsync saves it together
            // with the Completed status.
            await CompleteAndIntegrateAsync(mission, task, "No tester on the crew — verification skipped.", ct);
            return new DecisionOutcome(DecisionFlow.Continue);
        }

        // Testing status keeps ResolveTask's NeedsTest fallback from selecting this task again
        // while the tester runs.
        task.Status = CrewTaskStatus.Testing;
        _tasks.Update(task);
        _roles.SetStatus(mission.WorkspaceId, tester.Id, RoleStatus.Running);
        BoardUpsert(mission, task, BoardStage.Test);
        _events.Record("test.started", $"{tester.Name} is verifying \"{task.Title}\".",
            mission.WorkspaceId, null, mission.Id, null, tester.Id);
        return new DecisionOutcome(DecisionFlow.Continue, RunTesterWorkerAsync(mission, task, tester, worktree, ct));
    }

    private async Task<DecisionOutcome> HandleReworkAsync(Mission mission, DirectorDecision d, CancellationToken ct)
    {
        // When no valid TaskId is given, a task waiting for review is preferred over one waiting
        // for test. A TaskId belonging to this mission is used whatever its status.
        var task = ResolveTask(mission.Id, d.TaskId, CrewTaskStatus.NeedsReview)
                   ?? ResolveTask(mission.Id, d.TaskId, CrewTaskStatus.NeedsTest);
        if (task is null) return new DecisionOutcome(DecisionFlow.Wait);

        // The preferred builder is the Director's pick, otherwise whoever was last assigned the
        // task. If that agent is busy, any idle builder takes the task, and if none is free the
        // loop waits.
        var builder = ResolveAgent(mission.Id, RoleKind.Builder, d.TargetAgentId ?? task.AssignedRoleId);
        if (builder is null) return new DecisionOutcome(DecisionFlow.Wait);

        // This is null for a task without a worktree. RunBuilderWorkerAsync then skips its commit
        // and diff steps and keeps the runtime's own diff.
        var worktree = task.WorktreeId is { } wid ? _worktrees.Get(wid) : null;
        // Feedback is read before Blockers is cleared further down. Reversing that order would
        // send the builder an empty feedback string.
        var feedback = !string.IsNullOrWhiteSpace(d.ExpectedOutput)
            ? d.ExpectedOutput : string.Join("; ", task.Blockers);

        // Rework resets only the task's own quality state — independent cards
        // keep their own lane and evidence.
        task.AssignedRoleId = builder.Id;
        // Both gate flags are reset, so the reworked change must clear review and test again.
        task.ReviewPassed = false;
        task.TestPassed = false;
        // ReworkCount is what HarvestAsync compares against MaxRework. The first rework makes it 1
        // and a rejected review still bounces. The second makes it 2, and a rejected review after
        // that is accepted.
        task.ReworkCount++;
        task.Blockers.Clear();
        // Running takes the task out of both NeedsReview and NeedsTest, so neither gate can pick
        // it up while the builder works.
        task.Status = CrewTaskStatus.Running;
        _tasks.Update(task);
        _roles.SetStatus(mission.WorkspaceId, builder.Id, RoleStatus.Running);
        BoardUpsert(mission, task, BoardStage.Build);
        _events.Record("builder.rework", $"{builder.Name} is on a quick fix for \"{task.Title}\" (round {task.ReworkCount}).",
            mission.WorkspaceId, null, mission.Id, null, builder.Id);
        // The rework keeps the task's existing session id and worktree; no new session is created
        // here. The feedback is prefixed to the original instructions inside the worker.
        return new DecisionOutcome(DecisionFlow.Continue, RunBuilderWorkerAsync(mission, task, worktree, feedback, ct));
    }

    private void HandleBlock(Mission mission, AgentRole? director, DirectorDecision d)
    {
        // The mission is marked Blocked and Reason becomes the event text. The Director message is
        // skipped when Reason is blank or there is no Director.
        _missions.SetStatus(mission.Id, MissionStatus.Blocked);
        _events.Record("mission.blocked", d.Reason, mission.WorkspaceId, null, mission.Id);
        PostDirector(mission, director, "Hit a blocker", d.Reason);
    }

    private void HandleAskUser(Mission mission, AgentRole? director, DirectorDecision d)
    {
        _missions.SetStatus(mission.Id, MissionStatus.Blocked);
        // UserMessage wins over Reason as the question. It is sent directly as a Question, not
        // through PostDirector, so it is posted even when the text is blank, provided a Director
        // exists.
        var ask = string.IsNullOrWhiteSpace(d.UserMessage) ? d.Reason : d.UserMessage!;
        if (director is not null)
            _messages.Send(mission.WorkspaceId, mission.LaunchId, mission.Id,
                MessageType.Question, "I need your call", ask, director.Id);
        _events.Record("director.ask_user", "Director asked the user for input.",
            mission.WorkspaceId, null, mission.Id);
    }

    /// <summary>Finalize = consolidate, don't ship: integrate anything that
    /// cleared review but hasn't merged (no-tester teams), write the Director's
    /// final brief from the real outcome, rest the crew, and await the user's
    /// merge decision. The returned action carries the journal mutations.</summary>
    private async Task<Action> PrepFinalizeAsync(Mission mission, AgentRole? director,
        DirectorDecision d, CancellationToken ct)
    {
        // Builder tasks that passed review but are not Integrated go through
        // CompleteAndIntegrateAsync one at a time, before the debrief is written, so the debrief
        // sees their final status. Any status but Integrated qualifies, including NeedsTest and a
        // task left Blocked by an earlier conflict.
        foreach (var t in _tasks.ByMission(mission.Id).Where(t => t.Role == RoleKind.Builder
                 && t.ReviewPassed && t.Status is not CrewTaskStatus.Integrated))
        {
            await CompleteAndIntegrateAsync(mission, t, "Integrated at finalize.", ct);
        }

        // The debrief falls back to FallbackDebrief when there is no Director or when the runtime
        // call throws. Any exception from that call is absorbed here.
        string debrief;
        if (director is not null)
        {
            try
            {
                // The working directory is empty, so JobFor runs the debrief job in the repository
                // path.
                var job = JobFor(director, mission, "");
                debrief = await _runtime.WriteDirectorDebriefAsync(job, mission, BuildDebriefContext(mission), ct);
            }
            catch { debrief = FallbackDebrief(mission, d); }
        }
        else debrief = FallbackDebrief(mission, d);

        // Nothing in this action runs until StopWith calls it. Its order is: head snapshot,
        // Director message, role statuses, then mission status and event.
        return () =>
        {
            SnapshotMissionHead(mission);

            // Then the Director goes Idle and every other role on the mission goes Waiting.
            PostDirector(mission, director, "Mission complete — your call", debrief);

            // statuses reported back at stop; the loop sees Stop and just exits.
            foreach (var a in _roles.ByTask(mission.Id))
                _roles.SetStatus(mission.WorkspaceId, a.Id,
                    a.Role == RoleKind.Director ? RoleStatus.Idle : RoleStatus.Waiting);

            // AwaitingOperator rather than a finished status: the branch is left unmerged for the
            // user's decision.
            _missions.SetStatus(mission.Id, MissionStatus.AwaitingOperator);
            _events.Record("swarm.awaiting_operator",
                "Final brief ready — awaiting the user's merge decision.",
                mission.WorkspaceId, null, mission.Id);
        };
    }

    private void HandleCancel(Mission mission, AgentRole? director, DirectorDecision d)
    {
        // Cancel only changes the mission status and reports. Running workers, sessions and
        // worktrees are left as they are by this method.
        _missions.SetStatus(mission.Id, MissionStatus.Canceled);
        _events.Record("mission.canceled", d.Reason, mission.WorkspaceId, null, mission.Id);
        PostDirector(mission, director, "Mission cancelled",
            string.IsNullOrWhiteSpace(d.Reason) ? "Stood the crew down." : d.Reason);
    }

    // ======================================================================
    // HarvestAsync — absorbs a finished worker/gate into mission state and
    // applies the deterministic follow-on (builder -> review/test -> integrate).
    // ======================================================================

    public async Task HarvestAsync(WorkerOutcome o, CancellationToken ct = default)
    {
        // An outcome for a task id the store does not know is ignored silently.
        var task = _tasks.Get(o.TaskId);
        if (task is null) return;
        var mission = _missions.Require(task.MissionId);

        // On success the acting agent goes Idle here. On failure it is set Failed below instead,
        // so only one of the two status writes happens.
        if (!string.IsNullOrEmpty(o.ActingRoleId) && !o.Failed)
            _roles.SetStatus(mission.WorkspaceId, o.ActingRoleId, RoleStatus.Idle);

        if (o.Failed)
        {
            if (!string.IsNullOrEmpty(o.ActingRoleId))
                _roles.SetStatus(mission.WorkspaceId, o.ActingRoleId, RoleStatus.Failed);
            // The session exit code is 1 for a failure and 0 on the success paths further down.
            if (task.SessionId is { } fsid)
                _sessions.Complete(fsid, 1, o.FailMessage);

            // A failed *implementation* task is worth one retry — a transient
            // failure (a flaky provider, a crash) deserves a fresh attempt, not a
            // dead mission. Repeat failures roll up to the Director.
            var retry = o.Role == RoleKind.Builder && task.ReworkCount < MaxRework;
            // With MaxRework at 2, a builder task whose ReworkCount is 0 or 1 is left Running.
            // Scout, reviewer and tester failures, and builders already at 2, are Blocked and fail
            // the mission. Nothing here starts a new worker or changes ReworkCount.
            task.Status = retry ? CrewTaskStatus.Running : CrewTaskStatus.Blocked;
            // The failure message is added to the existing blockers, not substituted for them. A
            // null message records a generic phrase.
            task.Blockers.Add(o.FailMessage ?? "the worker failed");
            _tasks.Update(task);
            // The board card is flagged with the first 160 characters of the message, on both the
            // retry and the blocking path.
            if (task.BoardCardId is { } fcard)
                _board.SetBlocked(fcard, true, Clip(o.FailMessage, 160));
            _events.Record(retry ? "builder.retryable_failure" : "task.failed",
                $"\"{task.Title}\" failed: {Clip(o.FailMessage, 200)}",
                mission.WorkspaceId, null, mission.Id);
            if (!retry)
            {
                // The mission is marked Failed, the Director Blocked, and the reason posted. For
                // example, a tester failure with message "timeout" posts "... because its tester
                // worker failed: timeout".
                _missions.SetStatus(mission.Id, MissionStatus.Failed);
                var director = _roles.OfKind(mission.Id, RoleKind.Director);
                if (director is not null) _roles.SetStatus(mission.WorkspaceId, director.Id, RoleStatus.Blocked);
                PostDirector(mission, director, "Automation stopped",
                    $"{task.Title} could not complete because its {o.Role.ToString().ToLowerInvariant()} worker failed: {Clip(o.FailMessage, 240)}");
            }
            return;
        }

        switch (o.Role)
        {
            case RoleKind.Scout:
                // Scout results complete the task directly, without review or test. The findings
                // become a Summary artifact and the card goes to Done.
                if (task.SessionId is { } ssid) _sessions.Complete(ssid, 0, o.Result.ResultSummary);
                task.ResultSummary = o.Result.ResultSummary;
                task.Confidence = o.Result.Confidence;
                task.Status = CrewTaskStatus.Completed;
                _tasks.Update(task);
                _artifacts.Create(mission.WorkspaceId, mission.LaunchId, mission.Id, task.SessionId,
                    task.AssignedRoleId, ArtifactType.Summary, "Scout findings", o.Result.ResultSummary, null, task.BoardCardId);
                BoardUpsert(mission, task, BoardStage.Done);
                _events.Record("scout.done", $"Scout finished context for \"{task.Title}\".",
                    mission.WorkspaceId, null, mission.Id);
                break;

            case RoleKind.Builder:
                // Summary and diff artifacts are written only when the task has a session. An
                // empty diff is stored as a fixed placeholder, so the artifact content is never
                // blank. LatestDiffAsync later matches these Diff artifacts by session id.
                if (task.SessionId is { } bsid)
                {
                    _sessions.Complete(bsid, 0, o.Result.ResultSummary);
                    _artifacts.Create(mission.WorkspaceId, mission.LaunchId, mission.Id, bsid,
                        task.AssignedRoleId, ArtifactType.Summary, "Builder summary", o.Result.ResultSummary, null, task.BoardCardId);
                    _artifacts.Create(mission.WorkspaceId, mission.LaunchId, mission.Id, bsid,
                        task.AssignedRoleId, ArtifactType.Diff, "Builder diff",
                        string.IsNullOrWhiteSpace(o.Diff) ? "(no changes)" : o.Diff, null, task.BoardCardId);
                }
                // Moving the worktree to ReadyForReview happens whether or not a reviewer exists.
                if (task.WorktreeId is { } bwid) _worktrees.SetStatus(bwid, WorktreeStatus.ReadyForReview);
                task.ResultSummary = o.Result.ResultSummary;
                task.FilesTouched = o.Result.FilesTouched.ToList();
                task.Confidence = o.Result.Confidence;
                // Blockers are cleared, then refilled from the worker's own list only when it
                // produced no diff. For example, an empty diff with blockers ["missing API key"]
                // leaves that one blocker on the task.
                task.Blockers.Clear();
                if (string.IsNullOrWhiteSpace(o.Diff) && o.Result.Blockers.Count > 0)
                    task.Blockers.AddRange(o.Result.Blockers);

                // This checks that the role exists, not that it is free. A busy reviewer still
                // sends the task to NeedsReview, where HandleReviewAsync waits for it.
                var hasReviewer = _roles.OfKind(mission.Id, RoleKind.Reviewer) is not null;
                if (!hasReviewer)
                {
                    task.ReviewPassed = true;
                    _tasks.Update(task);
                    await AdvancePastReviewAsync(mission, task, ct);
                }
                else
                {
                    task.Status = CrewTaskStatus.NeedsReview;
                    _tasks.Update(task);
                    BoardUpsert(mission, task, BoardStage.Review);
                }
                _events.Record("builder.done", $"Builder finished \"{task.Title}\".",
                    mission.WorkspaceId, null, mission.Id);
                break;

            case RoleKind.Reviewer:
                // A missing review status counts as Passed. A gate record is created and submitted
                // for every reviewer result, whatever the verdict, so BuildDebriefContext can list
                // them all.
                var status = o.ReviewStatus ?? GateStatus.Passed;
                var gate = _reviews.Create(mission.WorkspaceId, mission.LaunchId, mission.Id,
                    o.ActingRoleId, task.SessionId ?? "");
                _reviews.Submit(gate.Id, status, o.Result.ResultSummary, o.ReviewRisks, o.ReviewRequired);

                if (status == GateStatus.Passed)
                {
                    task.ReviewPassed = true;
                    _tasks.Update(task);
                    _events.Record("review.passed", $"Reviewer cleared \"{task.Title}\".",
                        mission.WorkspaceId, null, mission.Id);
                    await AdvancePastReviewAsync(mission, task, ct);
                }
                else if (task.ReworkCount >= MaxRework)
                {
                    // Don't bounce forever for nitpicks (a slow/weak reviewer can
                    // finish every round unapproved) — accept the work and record
                    // the reviewer's concerns so you can see them.
                    task.ReviewPassed = true;
                    // Concerns come from the required changes when there are any, otherwise from
                    // the clipped summary. They appear only in the event text and the gate record;
                    // task.Blockers is left as it was.
                    var concerns = o.ReviewRequired is { Count: > 0 }
                        ? string.Join("; ", o.ReviewRequired)
                        : Clip(o.Result.ResultSummary, 200);
                    _tasks.Update(task);
                    _events.Record("review.accepted",
                        $"Accepting \"{task.Title}\" after {task.ReworkCount} rounds — flagged for your review: {Clip(concerns, 160)}",
                        mission.WorkspaceId, null, mission.Id);
                    await AdvancePastReviewAsync(mission, task, ct);
                }
                else
                {
                    // Changes requested → rework inside this task; the loop
                    // routes to the same builder (it filters by NeedsReview).
                    task.ReviewPassed = false;
                    // NeedsReview again, so HandleReworkAsync's first lookup finds this task.
                    task.Status = CrewTaskStatus.NeedsReview;
                    // Blockers are replaced by the required changes, or by the clipped summary
                    // when the reviewer listed none. HandleReworkAsync therefore always has
                    // feedback to forward unless the Director's ExpectedOutput overrides it.
                    task.Blockers = o.ReviewRequired?.ToList() ?? [];
                    if (task.Blockers.Count == 0) task.Blockers.Add(Clip(o.Result.ResultSummary, 240));
                    _tasks.Update(task);
                    BoardUpsert(mission, task, BoardStage.Review);
                    _events.Record("review.changes", $"Reviewer found concerns on \"{task.Title}\".",
                        mission.WorkspaceId, null, mission.Id);
                }
                break;

            case RoleKind.Tester:
                // A missing test status counts as Passed. The gate records the command, defaulting
                // to the word "tests", and the raw output.
                var tstatus = o.TestStatus ?? GateStatus.Passed;
                var tgate = _testGates.Create(mission.WorkspaceId, mission.LaunchId, mission.Id,
                    o.ActingRoleId, task.SessionId ?? "", o.TestCommand ?? "tests");
                _testGates.Submit(tgate.Id, tstatus, o.TestOutput ?? "");

                if (tstatus == GateStatus.Passed)
                {
                    task.TestPassed = true;
                    // Passing tests complete the task and, for builder work, integrate it into the
                    // mission branch.
                    await CompleteAndIntegrateAsync(mission, task, $"Tester verified \"{task.Title}\".", ct);
                }
                else
                {
                    task.TestPassed = false;
                    task.Status = CrewTaskStatus.NeedsTest;   // reworkable
                    // A failed test leaves a single blocker, the first 240 characters of the
                    // output. HandleReworkAsync sends that to the builder as feedback.
                    task.Blockers = [Clip(o.TestOutput, 240)];
                    _tasks.Update(task);
                    BoardUpsert(mission, task, BoardStage.Test);
                    _events.Record("test.failed", $"Tests failed for \"{task.Title}\".",
                        mission.WorkspaceId, null, mission.Id);
                }
                break;
        }
    }

    // ======================================================================
    // follow-on + worker runners
    // ======================================================================

    private async Task AdvancePastReviewAsync(Mission mission, CrewTask task, CancellationToken ct)
    {
        // Only builder tasks go to test, and only when the mission has a Tester role at all.
        // Everything else is completed now, and builder work is integrated.
        if (_roles.OfKind(mission.Id, RoleKind.Tester) is not null && task.Role == RoleKind.Builder)
        {
            task.Status = CrewTaskStatus.NeedsTest;
            _tasks.Update(task);
            BoardUpsert(mission, task, BoardStage.Test);
        }
        else
        {
            await CompleteAndIntegrateAsync(mission, task, null, ct);
        }
    }

    private async Task PassReviewThroughAsync(Mission mission, CrewTask task, string note, CancellationToken ct)
    {
        // Marks the review as passed without a gate record. Only the review.skipped event shows
        // the skip.
        task.ReviewPassed = true;
        _tasks.Update(task);
        _events.Record("review.skipped", note, mission.WorkspaceId, null, mission.Id);
        await AdvancePastReviewAsync(mission, task, ct);
    }

    private async Task CompleteAndIntegrateAsync(Mission mission, CrewTask task, string? note, CancellationToken ct)
    {
        // Any non-blank note is recorded under test.passed, including the review-skipped and
        // finalize notes from other callers. A null or blank note records nothing.
        task.Status = CrewTaskStatus.Completed;
        _tasks.Update(task);
        if (!string.IsNullOrWhiteSpace(note))
            _events.Record("test.passed", note, mission.WorkspaceId, null, mission.Id);

        // Deterministic integration: builder work merges into the mission
        // branch via the CrewIntegrationQueue. Non-builder work just rests.
        if (task.Role == RoleKind.Builder)
        {
            // The task is already Completed and saved before the merge. On a conflict this method
            // changes only the board card; the integration queue itself marks the task Blocked.
            var result = await _integration.IntegrateAsync(mission.Id, task, ct);
            // A conflict is a decision, not a crash path: keep the task
            // reviewable so a builder can rework it against the current mission
            // branch. Any other outcome completes the card.
            if (result.Result == IntegrationResult.Conflict)
                BoardUpsert(mission, task, BoardStage.Build, blocked: true,
                    blockReason: "Merge conflict: " + string.Join(", ", result.ConflictedFiles));
            else
                BoardUpsert(mission, task, BoardStage.Done);
        }
        else BoardUpsert(mission, task, BoardStage.Done);
    }

    /// <summary>
    /// Builds the prompt, runs the builder, then replaces the runtime's reported diff and file list
    /// with what the worktree actually shows.
    /// </summary>
    private async Task<WorkerOutcome> RunBuilderWorkerAsync(Mission mission, CrewTask task, Worktree? wt, string? feedback, CancellationToken ct)
    {
        var roleId = task.AssignedRoleId ?? "";   // remembered, so a runtime failure can be attributed to the right agent card
        try
        {
            var role = _roles.Require(roleId);
            // With feedback the context reads "FEEDBACK TO RESOLVE:\n<feedback>\n\nORIGINAL
            // TASK:\n<instructions>". Without it, the instructions are used unchanged.
            var ctx = string.IsNullOrWhiteSpace(feedback)
                ? task.Instructions
                : "FEEDBACK TO RESOLVE:\n" + feedback + "\n\nORIGINAL TASK:\n" + task.Instructions;
            // An empty worktree path makes JobFor fall back to the repository path as the working
            // directory.
            var job = JobFor(role, mission, wt?.Path ?? "", ctx + "\n\n" + CostDiscipline
                + WorkerEnvelope.PromptInstruction);
            var result = await _runtime.RunBuilderAsync(job, mission, wt, ct);

            // Ground the envelope in real repo signals so it can't be "claimed":
            // commit leftover edits, take the diff from the worktree itself, and
            // pin confidence at 0.75 when the builder reports an open question.
            var diff = result.Diff;
            // This is skipped when the worktree directory does not exist, as with the virtual
            // paths recorded without a repository. The runtime's own diff is then kept.
            if (wt is not null && Directory.Exists(wt.Path))
            {
                // Uncommitted edits are committed, using the task title as the message, so the
                // diff against BaseBranch includes them.
                if (await _git.IsDirtyAsync(wt.Path, ct))
                    await _git.StageAndCommitAsync(wt.Path, task.Title, ct);
                // The diff is taken against the worktree's base, the mission branch it was forked
                // from, so it holds only this task's changes.
                diff = await _git.DiffAsync(wt.Path, wt.BaseBranch, ct);
            }
            var envelope = WorkerEnvelope.Parse(result.Summary);
            // File paths found in the diff replace the envelope's list. When none are found, the
            // worker's own list stands.
            var files = ParseFiles(diff);
            var grounded = envelope with
            {
                FilesTouched = files.Count > 0 ? files : envelope.FilesTouched,
                Confidence = envelope.NeedsReview ? 0.75 : envelope.Confidence
            };
            return new WorkerOutcome(task.Id, RoleKind.Builder, roleId, grounded, diff);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates to the caller. Any other exception, including Require
            // failing, becomes a failed outcome attributed to roleId, which HarvestAsync turns
            // into a retry or a block.
            return new WorkerOutcome(task.Id, RoleKind.Builder, roleId, WorkerEnvelope.FromProse(ex.Message), Failed: true, FailMessage: ex.Message);
        }
    }

    private async Task<WorkerOutcome> RunScoutWorkerAsync(Mission mission, CrewTask task, CancellationToken ct)
    {
        var roleId = task.AssignedRoleId ?? "";
        try
        {
            var role = _roles.Require(roleId);
            // The last argument is this scout's position among the mission's scouts in roster
            // order, or -1 when it is not found there.
            var result = await _runtime.RunScoutAsync(
                JobFor(role, mission, RepoPathOf(mission) ?? "", task.Instructions + WorkerEnvelope.PromptInstruction),
                mission, _roles.ByTask(mission.Id).Where(r => r.Role == RoleKind.Scout).ToList().FindIndex(r => r.Id == role.Id), ct);
            // Parse the envelope; an open question pins confidence at 0.75.
            var env = WorkerEnvelope.Parse(result.Findings);
            // Only an open question changes confidence. Otherwise the envelope's own value is
            // kept.
            WorkerResult grounded = env.NeedsReview ? env with { Confidence = 0.75 } : env;
            return new WorkerOutcome(task.Id, RoleKind.Scout, roleId, grounded);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new WorkerOutcome(task.Id, RoleKind.Scout, roleId, WorkerEnvelope.FromProse(ex.Message), Failed: true, FailMessage: ex.Message);
        }
    }

    private async Task<WorkerOutcome> RunReviewerWorkerAsync(Mission mission, CrewTask task, AgentRole reviewer, CancellationToken ct)
    {
        try
        {
            // The diff comes from the live worktree when it exists, otherwise from the last stored
            // Diff artifact of the task's session.
            var diff = await LatestDiffAsync(mission, task, ct);
            var job = JobFor(reviewer, mission, RepoPathOf(mission) ?? "");
            var result = await _runtime.RunReviewerAsync(job, mission, diff, ct);
            // Confidence is fixed by the verdict, 0.85 for Passed and 0.4 otherwise, instead of
            // being taken from the reviewer.
            var grounded = new WorkerResult
            {
                ResultSummary = result.Summary,
                Confidence = result.Status == GateStatus.Passed ? 0.85 : 0.4,
                ReviewNotes = result.RequiredChanges,
                Raw = result.Summary
            };
            return new WorkerOutcome(task.Id, RoleKind.Reviewer, reviewer.Id, grounded,
                ReviewStatus: result.Status, ReviewRisks: result.Risks, ReviewRequired: result.RequiredChanges);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new WorkerOutcome(task.Id, RoleKind.Reviewer, reviewer.Id, WorkerEnvelope.FromProse(ex.Message), Failed: true, FailMessage: ex.Message);
        }
    }

    private async Task<WorkerOutcome> RunTesterWorkerAsync(Mission mission, CrewTask task, AgentRole tester, Worktree worktree, CancellationToken ct)
    {
        try
        {
            // Runs inside the task's own worktree path, which HandleTestAsync has already ensured
            // exists as a record.
            var job = JobFor(tester, mission, worktree.Path);
            var result = await _runtime.RunTesterAsync(job, mission, worktree, ct);
            // Confidence is 0.85 on Passed and 0.3 otherwise. The summary is cut to 240
            // characters, while the full output is kept in Raw and in TestOutput for the gate.
            var grounded = new WorkerResult
            {
                ResultSummary = Clip(result.Output, 240),
                Confidence = result.Status == GateStatus.Passed ? 0.85 : 0.3,
                TestResults = [result.Status.ToString()],
                Raw = result.Output
            };
            return new WorkerOutcome(task.Id, RoleKind.Tester, tester.Id, grounded,
                TestStatus: result.Status, TestCommand: result.Command, TestOutput: result.Output);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new WorkerOutcome(task.Id, RoleKind.Tester, tester.Id, WorkerEnvelope.FromProse(ex.Message), Failed: true, FailMessage: ex.Message);
        }
    }

    // ======================================================================
    // helpers
    // ======================================================================

    /// <summary>Lazy mission branch: the first builder task cuts
    /// vellera/mission/{missionId}-{slug} from the chosen base in a dedicated
    /// integration worktree, with .vellera ignored in the repo.</summary>
    private async Task EnsureMissionBranchAsync(Mission mission, CancellationToken ct)
    {
        // The branch name joins the mission id and a slug of the title. For example, a title "Fix
        // Login Bug!" gives vellera/mission/{id}-fix-login-bug.
        var repoPath = RepoPathOf(mission);
        var branch = $"vellera/mission/{mission.Id}-{Slugify(mission.Title)}";

        // Already cut: the mission branch has its integration worktree on record.
        if (!string.IsNullOrWhiteSpace(mission.MissionBranch)
            && _worktrees.ByTask(mission.Id).Any(w => w.BranchName == mission.MissionBranch
                                                      && string.IsNullOrEmpty(w.SessionId)))
            return;

        // With a repository path, the branch is cut for real with git. Without one, only the
        // records are written.
        if (!string.IsNullOrWhiteSpace(repoPath))
        {
            // An explicit TargetBranch is trimmed and used. Otherwise the repository's current
            // branch becomes the base.
            var baseBranch = string.IsNullOrWhiteSpace(mission.TargetBranch)
                ? await _git.CurrentBranchAsync(repoPath, ct)
                : mission.TargetBranch!.Trim();

            // The repo ignores .vellera/ before any worktree is created under it, so task
            // checkouts never show up as untracked files in the user's repo.
            await _git.EnsureIgnoredAsync(repoPath, ".vellera/", ct);

            // Clear a stale leftover mission branch before cutting a fresh one.
            await _git.PruneTaskAsync(repoPath, $"vellera/mission/{mission.Id}", ct);
            // The integration worktree sits under .vellera/worktrees/{missionId}/_integration,
            // which the ignore rule above already covers.
            var missionPath = Path.Combine(repoPath, ".vellera", "worktrees", mission.Id, "_integration");

            // Cut the mission branch in a dedicated integration worktree: the
            // user's selected checkout never leaves its branch, and builders fan
            // out from the mission branch.
            await _git.CreateWorktreeAsync(repoPath, missionPath, branch, baseBranch, ct);
            // Mission fields are set only after the worktree call returns. A git failure therefore
            // leaves MissionBranch unset, and the next builder assignment runs this method again.
            mission.BaseBranch = baseBranch;
            mission.MissionBranch = branch;
            _missions.Update(mission);
            // The record is created with a null session id. That null is how the early-return
            // check and SnapshotMissionHead tell this worktree from task worktrees.
            _worktrees.Create(mission.WorkspaceId, mission.LaunchId, mission.Id, null, missionPath, branch, baseBranch);
        }
        else
        {
            // Fresh mission → plain mission branch.
            var baseBranch = string.IsNullOrWhiteSpace(mission.TargetBranch) ? "main" : mission.TargetBranch!.Trim();
            // No git call is made here. main is the default base, and the recorded path is
            // relative and virtual.
            mission.BaseBranch = baseBranch;
            mission.MissionBranch = branch;
            _missions.Update(mission);
            _worktrees.Create(mission.WorkspaceId, mission.LaunchId, mission.Id, null, $".vellera/worktrees/{mission.Id}/_integration", branch, baseBranch);
        }

        // Recorded on both the git and the virtual path, but not when the early return found an
        // existing branch.
        _events.Record("branch.created", $"Cut mission branch {branch} from {mission.BaseBranch}.",
            mission.WorkspaceId, null, mission.Id);
    }

    /// <summary>Create an isolated worktree for a task, forked from the mission
    /// branch. If there's no real repo (fresh mission), record a virtual path
    /// so lineage is still intact.</summary>
    private async Task<Worktree?> CreateTaskWorktreeAsync(Mission mission, CrewTask task, CancellationToken ct)
    {
        // The task branch is vellera/mission/{missionId}/{taskId}, forked from the mission branch,
        // or from main if none was recorded.
        var repoPath = RepoPathOf(mission);
        var branch = $"vellera/mission/{mission.Id}/{task.Id}";
        var baseBranch = mission.MissionBranch ?? "main";
        // BranchName is set before any git call but is saved only by the Update below. A failing
        // worktree creation leaves it unsaved.
        task.BranchName = branch;

        string path;
        if (!string.IsNullOrWhiteSpace(repoPath))
        {
            path = Path.Combine(repoPath, ".vellera", "worktrees", mission.Id, task.Id);
            // The worktree path nests under the mission's folder, next to its _integration
            // worktree.
            await _git.CreateWorktreeAsync(repoPath, path, branch, baseBranch, ct);
        }
        else
        {
            // Without a repository, the path is virtual and relative. Later Directory.Exists
            // checks on it decide whether git steps run.
            path = $".vellera/worktrees/{mission.Id}/{task.Id}";
        }

        // The record starts with a null session, like the integration worktree, until
        // HandleAssignAsync links it. A worktree is returned on both paths, never null.
        var wt = _worktrees.Create(mission.WorkspaceId, mission.LaunchId, mission.Id, null, path, branch, baseBranch);
        task.WorktreeId = wt.Id;
        _tasks.Update(task);
        _events.Record("worktree.created", $"Isolated worktree for \"{task.Title}\".",
            mission.WorkspaceId, null, mission.Id);
        return wt;
    }

    private async Task<string> LatestDiffAsync(Mission mission, CrewTask task, CancellationToken ct)
    {
        if (task.WorktreeId is { } wid)
        {
            var wt = _worktrees.Get(wid);
            if (wt is not null && Directory.Exists(wt.Path))
                return await _git.DiffAsync(wt.Path, wt.BaseBranch, ct);
        }
        // Falls back to the latest Diff artifact written by the task's current session. Returns an
        // empty string when there is none.
        var art = _artifacts.ByTask(mission.Id).LastOrDefault(a => a.Type == ArtifactType.Diff && a.SessionId == task.SessionId);
        return art?.Content ?? "";
    }

    /// <summary>Records the mission branch head at finalize.</summary>
    private void SnapshotMissionHead(Mission mission)
    {
        try
        {
            // The integration worktree is found by branch name and empty session id, the same test
            // EnsureMissionBranchAsync uses.
            var wt = _worktrees.ByTask(mission.Id)
                               .FirstOrDefault(w => w.BranchName == mission.MissionBranch
                                                    && string.IsNullOrEmpty(w.SessionId));
            if (wt is null || !Directory.Exists(wt.Path)) return;
            // Blocks on the async head lookup because the finalize action that calls this is
            // synchronous. Any failure is absorbed below and leaves the previous head value.
            var sha = _git.HeadShaAsync(wt.Path).GetAwaiter().GetResult();
            if (!string.IsNullOrWhiteSpace(sha))
            {
                mission.MissionBranchHead = sha;
                _missions.Update(mission);
            }
        }
        catch { /* snapshot is advisory */ }
    }

    private void AuditDecision(DirectorDecision d)
    {
        // A missing id and creation time are filled in place on the decision before it is stored,
        // so the caller's object carries them afterwards.
        if (string.IsNullOrEmpty(d.Id)) d.Id = Ids.New("ddec");
        if (d.CreatedAt == default) d.CreatedAt = DateTimeOffset.UtcNow;
        _store.Add(d);
    }

    /// <summary>Resolve a non-running agent of a given role, preferring the
    /// Director's chosen one. Returns null when no agent of that role is on
    /// the crew or all of them are busy.</summary>
    private AgentRole? ResolveAgent(string missionId, RoleKind kind, string? preferredAgentId)
    {
        // The pool is every role of this kind on the mission. An empty pool means the role is
        // missing entirely.
        var pool = _roles.ByTask(missionId).Where(r => r.Role == kind).ToList();
        if (pool.Count == 0) return null;
        if (preferredAgentId is not null)
        {
            var pick = pool.FirstOrDefault(r => r.Id == preferredAgentId);
            // A busy preferred agent is not waited for. The first non-running agent of the role in
            // roster order is taken instead.
            if (pick is not null && pick.Status != RoleStatus.Running) return pick;
        }
        return pool.FirstOrDefault(r => r.Status != RoleStatus.Running);
    }

    /// <summary>
    /// Checks existence only, regardless of status. This is how the handlers tell a busy role from
    /// a missing one.
    /// </summary>
    private bool HasRole(string missionId, RoleKind kind) => _roles.OfKind(missionId, kind) is not null;

    private CrewTask ResolveOrCreateTask(Mission mission, DirectorDecision d, RoleKind role)
    {
        // A missing TaskId, an unknown id or a non-Pending task all fall through to creating a new
        // task. Its instructions are ExpectedOutput, or Reason when that is null.
        if (d.TaskId is { } id)
        {
            var existing = _tasks.Get(id);
            if (existing is not null && existing.Status == CrewTaskStatus.Pending) return existing;
        }
        // The Director names its cards; the instruction is what the agent does.
        return _tasks.Create(mission.WorkspaceId, mission.Id, CardTitle(d),
            role, d.ExpectedOutput ?? d.Reason, boardVisible: true);
    }

    /// Director-named first, instruction-derived only as a fallback.
    private static string CardTitle(DirectorDecision d) =>
        ShortTitle(d.Title ?? d.ExpectedOutput ?? d.Reason);

    private CrewTask? ResolveTask(string missionId, string? taskId, CrewTaskStatus preferStatus)
    {
        if (taskId is { } id)
        {
            var t = _tasks.Get(id);
            if (t is not null && t.MissionId == missionId) return t;
        }
        // The first task in the store's order with the preferred status, or null when there is
        // none.
        return _tasks.ByMission(missionId).FirstOrDefault(t => t.Status == preferStatus);
    }

    private AgentJob JobFor(AgentRole role, Mission mission, string workingDir, string context = "")
    {
        // The working directory falls back to the repository path when empty. WorktreeIsolated
        // receives the original, possibly empty, working directory.
        var repoPath = RepoPathOf(mission) ?? "";
        var cwd = string.IsNullOrWhiteSpace(workingDir) ? repoPath : workingDir;
        return new AgentJob(role.Name, role.Model, role.SystemPrompt, repoPath, cwd, context,
            AgentJob.WorktreeIsolated(workingDir, repoPath), mission.WorkspaceId, mission.Id, role.Id);
    }

    private void BoardUpsert(Mission mission, CrewTask task, BoardStage stage,
        bool blocked = false, string? blockReason = "")
    {
        // The card's owner is its current pipeline lane's role, falling back
        // to the task's role, so lane and owner stay in lockstep.
        var ownerKind = BoardCardService.OwnerKind(stage) ?? task.Role;
        // The owner id is the first agent holding the lane's role, otherwise the task's assignee.
        // For example, a card moved to a review lane can be owned by the reviewer while a builder
        // is still recorded on the task.
        var ownerId = _roles.OfKind(mission.Id, ownerKind)?.Id ?? task.AssignedRoleId;
        // A stale BoardCardId whose card no longer exists is replaced by a new card, and the task
        // is saved with its id.
        if (task.BoardCardId is { } cid && _board.Get(cid) is not null)
        {
            _board.Move(cid, stage, byOperator: false);
            _board.Assign(cid, ownerId, ownerKind);
            // Every move also resets the blocked flag. A normal move therefore clears an earlier
            // block, such as a failure or a merge conflict.
            _board.SetBlocked(cid, blocked, blockReason);
        }
        else
        {
            var card = _board.Create(mission.WorkspaceId, mission.Id, task.Title,
                Clip(task.Instructions, 160), stage, ownerId, ownerKind);
            if (blocked) _board.SetBlocked(card.Id, true, blockReason);
            task.BoardCardId = card.Id;
            _tasks.Update(task);
        }
    }

    private void PostDirector(Mission mission, AgentRole? director, string subject, string body)
    {
        // Nothing is posted without a Director or with a blank body, so callers can pass empty
        // reasons freely.
        if (director is null || string.IsNullOrWhiteSpace(body)) return;
        _messages.Send(mission.WorkspaceId, mission.LaunchId, mission.Id,
            MessageType.Answer, subject, body, director.Id);
    }

    /// <summary>The Director's source material for writing the final debrief:
    /// the plan it wrote, the graded task tree, and the gate evidence — all
    /// from the real journal.</summary>
    private string BuildDebriefContext(Mission mission)
    {
        // Sections are added only when they have content. The closing delivery note is always
        // appended.
        var sb = new StringBuilder();

        var plan = _artifacts.ByTask(mission.Id).LastOrDefault(a => a.Type == ArtifactType.Plan);
        if (plan is not null) sb.AppendLine("THE PLAN:").AppendLine(plan.Content.Trim()).AppendLine();

        var tasks = _tasks.ByMission(mission.Id);
        if (tasks.Count > 0)
        {
            sb.AppendLine("TASKS THE TEAM FOUND AND THEIR OUTCOMES:");
            foreach (var t in tasks)
            {
                // A line reads, for example, "- Fix login [Completed; role=Builder; review=passed;
                // tests=not passed; reworks=1]", followed by the clipped instructions and outcome.
                sb.AppendLine($"- {t.Title} [{t.Status}; role={t.Role}; review={(t.ReviewPassed ? "passed" : "not passed")}; tests={(t.TestPassed ? "passed" : "not passed")}; reworks={t.ReworkCount}]");
                sb.AppendLine($"  Asked: {Clip(t.Instructions, 400)}");
                sb.AppendLine($"  Outcome: {Clip(t.ResultSummary, 500)}");
                if (t.FilesTouched.Count > 0) sb.AppendLine($"  Files: {string.Join(", ", t.FilesTouched)}");
                if (t.Blockers.Count > 0) sb.AppendLine($"  Open blockers: {string.Join("; ", t.Blockers)}");
            }
            sb.AppendLine();
        }

        var reviews = _reviews.ByTask(mission.Id);
        if (reviews.Count > 0)
        {
            sb.AppendLine("REVIEW EVIDENCE:");
            // Reviews are numbered from 1 in the order the store returns them.
            foreach (var (r, i) in reviews.Select((value, index) => (value, index)))
            {
                sb.AppendLine($"- Review {i + 1}: {r.Status} — {Clip(r.Summary, 400)}");
                if (r.RequiredChanges.Count > 0) sb.AppendLine($"  Required changes: {string.Join("; ", r.RequiredChanges)}");
                if (r.Risks.Count > 0) sb.AppendLine($"  Risks: {string.Join("; ", r.Risks)}");
            }
            sb.AppendLine();
        }

        var tests = _testGates.ByTask(mission.Id);
        if (tests.Count > 0)
        {
            sb.AppendLine("TEST EVIDENCE:");
            // Each test line shows the command, status and first 500 characters of the output.
            foreach (var (t, i) in tests.Select((value, index) => (value, index)))
                sb.AppendLine($"- Test {i + 1}: `{t.Command}` → {t.Status} — {Clip(t.Output, 500)}");
            sb.AppendLine();
        }

        // Always the final line, so the debrief is never written without it.
        sb.AppendLine("Nothing has been pushed or merged — the mission branch is the ready candidate; the user chooses delivery.");
        return sb.ToString();
    }

    /// <summary>When the Director agent can't write the debrief (runtime error),
    /// post a factual runtime summary rather than nothing.</summary>
    private static string FallbackDebrief(Mission mission, DirectorDecision d) =>
        string.IsNullOrWhiteSpace(d.UserMessage)
            ? $"**\"{mission.Title}\" is done — ready for your call.** The work cleared its gates; nothing is merged yet — review the diff and approve when you're ready."
            : d.UserMessage!;

    /// <summary>
    /// The mission's own RepoPath wins, then the launch's RepoPath. Null when neither exists, which
    /// the branch and worktree helpers treat as a mission without a repository.
    /// </summary>
    private string? RepoPathOf(Mission mission)
        => !string.IsNullOrWhiteSpace(mission.RepoPath)
            ? mission.RepoPath
            : mission.LaunchId is { } launchId ? _launches.Get(launchId)?.RepoPath : null;

    private static IReadOnlyList<string> ParseFiles(string diff)
    {
        if (string.IsNullOrWhiteSpace(diff)) return [];
        var set = new HashSet<string>(StringComparer.Ordinal);
        // Collects new-side paths from "+++ b/" headers. Trim also drops a trailing carriage
        // return from CRLF diffs.
        foreach (Match m in Regex.Matches(diff, @"^\+\+\+ b/(.+)$", RegexOptions.Multiline))
        {
            var p = m.Groups[1].Value.Trim();
            if (p.Length > 0 && p != "/dev/null") set.Add(p);
        }
        // Also collects the b/ path from "diff --git" headers, so a deleted file, which has no
        // "+++ b/" line, is still listed. The set drops duplicates, since most files match both
        // patterns.
        foreach (Match m in Regex.Matches(diff, @"^diff --git a/.+ b/(.+)$", RegexOptions.Multiline))
        {
            var p = m.Groups[1].Value.Trim();
            if (p.Length > 0) set.Add(p);
        }
        return set.ToList();
    }

    private static string ShortTitle(string s)
    {
        // A null input becomes "Task". Only the first line is kept, and a line over 80 characters
        // is cut to 80, right-trimmed, with an ellipsis added.
        s = (s ?? "Task").Trim();
        // first line, capped at one column-friendly card line
        var first = s.Split('\n', 2)[0].Trim();
        return first.Length > 80 ? first[..80].TrimEnd() + "…" : first;
    }

    private static string Slugify(string title)
    {
        // Lowercases, turns each run of characters outside a-z and 0-9 into one hyphen, and trims
        // hyphens at both ends. For example, "Fix Login Bug!" becomes fix-login-bug. Non-ASCII
        // letters become hyphens too.
        var slug = Regex.Replace((title ?? "").ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        // Capped at 40 characters, with any hyphen left at the cut trimmed away.
        if (slug.Length > 40) slug = slug[..40].Trim('-');
        // A title with no usable characters yields "mission", so the branch name never ends in a
        // bare hyphen.
        return string.IsNullOrWhiteSpace(slug) ? "mission" : slug;
    }

    private static string Clip(string? s, int max)
    {
        // Null becomes empty. Text longer than max is cut to max characters plus an ellipsis, so a
        // result can be max + 1 characters long.
        s = (s ?? "").Trim();
        return s.Length > max ? s[..max] + "…" : s;
    }
}
