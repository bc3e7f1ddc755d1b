using MiviRen.Models;
using MiviRen.Director;
using MiviRen.Git;
using MiviRen.Runtime;
using MiviRen.Services;
using System.Text.Json;

namespace MiviRen.Coordination;

/// <summary>
/// The crew's orchestration brain — the "standup" model. The Director stays on the line as a
/// conversational lead the operator talks to (or works for); the named roles (Scout, Builder,
/// Reviewer, Tester) report in on the message bus. A bare greeting gets a real answer on the
/// spot (no roles spawned); a constraint or one-off question gets routed to the right hand;
/// only a substantive change kicks off the full spec-and-build crew. Every step lands in the
/// message bus, artifacts, lifecycle events, worktrees, roles, and gates — the operator sees
/// the conversation live and steps in anytime.
/// </summary>
public sealed class SwarmCoordinator
{
    private readonly MissionService _missions;
    private readonly WorkspaceLaunchService _launches;
    private readonly LaunchPresetService _presets;
    private readonly AgentRoleService _roles;
    private readonly AgentSessionService _sessions;
    private readonly WorktreeService _worktrees;
    private readonly AgentMessageService _messages;
    private readonly ArtifactService _artifacts;
    private readonly ReviewGateService _reviews;
    private readonly TestGateService _testGates;
    private readonly DecisionService _decisions;
    private readonly SwarmEventService _events;
    private readonly IAgentRuntime _runtime;
    private readonly IGitService _git;
    private readonly IBackgroundRunner _runner;
    private readonly WorkCardPlanService _plans;
    private readonly PullRequestService _pullRequests;
    private readonly BoardCardService? _board;
    private readonly MiviRen.Director.DirectorDecisionLoopExecutor? _directorLoop;
    private readonly MiviRen.Director.CrewOptions? _crewOptions;

    /// <summary>Flag — when armed, the Director's Decision Loop owns the flow (see DirectorDecisionLoopExecutor).</summary>
    private bool UseDirectorLoop => _crewOptions?.UseDirectorDecisionLoop == true && _directorLoop is not null;

    /// <summary>
    /// Run the build → review → test cycle at most this many times per start. A "round" is one
    /// build (the first, or a rework after review/test feedback); reworking happens in place in
    /// the same worktree so fixes accumulate rather than starting over. If the gates still aren't
    /// green after this many rounds the crew stops and reports back instead of spinning — "done"
    /// stays a real quality bar, with a hard cap so it can't loop forever.
    /// </summary>
    public const int MaxBuildRounds = 2;

    public SwarmCoordinator(
        MissionService missions,
        WorkspaceLaunchService launches,
        LaunchPresetService presets,
        AgentRoleService roles,
        AgentSessionService sessions,
        WorktreeService worktrees,
        AgentMessageService messages,
        ArtifactService artifacts,
        ReviewGateService reviews,
        TestGateService testGates,
        DecisionService decisions,
        SwarmEventService events,
        IAgentRuntime runtime,
        IGitService git,
        IBackgroundRunner runner,
        WorkCardPlanService plans,
        PullRequestService pullRequests,
        BoardCardService? board = null,
        MiviRen.Director.DirectorDecisionLoopExecutor? directorLoop = null,
        MiviRen.Director.CrewOptions? crewOptions = null)
    {
        _missions = missions;
        _launches = launches;
        _presets = presets;
        _roles = roles;
        _sessions = sessions;
        _worktrees = worktrees;
        _messages = messages;
        _artifacts = artifacts;
        _reviews = reviews;
        _testGates = testGates;
        _decisions = decisions;
        _events = events;
        _runtime = runtime;
        _git = git;
        _runner = runner;
        _plans = plans;
        _pullRequests = pullRequests;
        _board = board;
        _directorLoop = directorLoop;
        _crewOptions = crewOptions;
    }

    /// <summary>
    /// Assemble the crew and bring them online in standby — no mission yet. The Director says
    /// hello, the named roles report in one by one, and the operator sees a live crew waiting
    /// for direction. Called when a warmed workspace is opened (a bounded grand entrance).
    /// </summary>
    public void EnterStandby(string missionId)
    {
        var task = _missions.Require(missionId);
        var roles = CreateSwarmRoles(missionId);
        var director = RequireRole(missionId, RoleKind.Director);
        var crew = roles.Where(r => r.Role != RoleKind.Director).ToList();
        // With no one besides the Director, the opener says "a lean crew".
        var names = crew.Count > 0 ? string.Join(", ", crew.Select(r => r.Name)) : "a lean crew";

        foreach (var r in crew)
        {
            _messages.Send(task.WorkspaceId, task.LaunchId, missionId, MessageType.Answer,
                "Reporting in", AckInLine(r.Role), fromRoleId: r.Id, toRoleId: director.Id);
        }

        var opener = $"**Crew's online and standing by.** ⚡\n\n" +
                     $"On deck: {names} — all reporting in, ready to roll.\n\n" +
                     $"## What are we taking on?\n" +
                     $"Point me at it — a **feature** to build, a **bug** to squash, a refactor, a " +
                     $"quick tweak, or just a **question** about the code — and I'll shape it into a " +
                     $"plan, file the board, and put the crew on it. Drop follow-ups any time and I'll " +
                     $"fold them in.";
        PostDirector(task, director, "We're online", opener);
        _events.Record("swarm.standby", "Crew assembled and acked in; awaiting the operator's mission.",
            task.WorkspaceId, task.LaunchId, missionId);
    }

    private static string AckInLine(RoleKind role) => role switch
    {
        RoleKind.Scout => "Scout online.",
        RoleKind.Builder => "Builder online.",
        RoleKind.Reviewer => "Reviewer online.",
        RoleKind.Tester => "Tester online.",
        _ => "Online."
    };

    /// <summary>
    /// The operator's opening message. Instead of launching a spec-and-build crew for whatever
    /// was typed, the Director (already crewed and waiting) decides how to answer: a bare
    /// greeting gets a real answer on the spot, a constraint or one-off question gets routed to
    /// the right hand, and only a substantive change starts the full crew. The mission prompt
    /// is already recorded on the message bus, so the routing read it. Returns immediately; the
    /// decision runs in the background and streams to the operator.
    /// </summary>
    public Task SubmitBriefAndStartAsync(string missionId, string brief)
    {
        var mission = _missions.Require(missionId);
        var director = _roles.OfKind(missionId, RoleKind.Director);
        _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Question, "Mission", brief.Trim(), toRoleId: director?.Id);

        // The method returns at once. Routing and any crew run continue under the runner's key for
        // this mission, which Cancel targets.
        _runner.Run(missionId, ct => RouteOpeningAsync(missionId, brief, ct));
        return Task.CompletedTask;
    }

    private async Task RouteOpeningAsync(string missionId, string brief, CancellationToken ct = default)
    {
        var mission = _missions.Require(missionId);
        var director = RequireRole(missionId, RoleKind.Director);

        LeadReply reply;
        try
        {
            _roles.SetStatus(mission.WorkspaceId, director.Id, RoleStatus.Running);
            var statusContext = BuildStatusContext(missionId);
            // The status context is sent twice: folded into the job and passed as its own
            // argument.
            reply = await _runtime.WriteDirectorReplyAsync(JobFor(director, mission, "", statusContext), mission,
                statusContext, brief, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // If the reply fails for any reason, the default is to start the full mission.
            reply = new LeadReply("On it — standing the crew up for that now.", DirectorRoute.Mission);
        }

        if (reply.Route == DirectorRoute.Mission)
        {
            // The brief and title are stored before starting, because StartMissionAsync reads them
            // for the worktree slug and the Director's lines.
            mission.Brief = brief.Trim();
            mission.Title = Headline(brief);
            _missions.Update(mission);
            await StartMissionAsync(missionId, ct);
            return;
        }

        PostDirector(mission, director, "Re: your message", reply.Text);

        if (reply.Route == DirectorRoute.Direct)
        {
            // Hand the operator's own ask straight to a specialist — no plan, no board churn.
            await RunDirectAsync(missionId, director, brief, reply.DirectRole, ct);
        }
        else
        {
            _roles.SetStatus(mission.WorkspaceId, director.Id, RoleStatus.Idle);
        }
    }

    /// <summary>
    /// A one-off ask handed straight to a specialist — no plan, no board cards, no gates.
    /// Testing asks land on the tester (who has the shell to actually run things); read-only
    /// asks land on the scout; anything else, or if the target isn't crewed, the Director takes
    /// it itself. The Director stays the voice: it announces the handoff and reports back what
    /// came of it.
    /// </summary>
    private async Task RunDirectAsync(string missionId, AgentRole director, string request, RoleKind? preferredRole = null, CancellationToken ct = default)
    {
        var mission = _missions.Require(missionId);
        // If the preferred role isn't crewed, or none was named, the Director runs it itself.
        var executor = (preferredRole is { } wanted ? _roles.OfKind(missionId, wanted) : null) ?? director;
        var delegated = executor.Id != director.Id;

        if (delegated)
        {
            _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Assignment,
                "Over to you", $"@{executor.Name} can you handle this directly and report back? — {Digest(request, 100)}",
                fromRoleId: director.Id, toRoleId: executor.Id);
            _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Answer,
                "On it", DirectAck(executor.Role),
                fromRoleId: executor.Id, toRoleId: director.Id);
        }

        _roles.SetStatus(mission.WorkspaceId, executor.Id, RoleStatus.Running);
        string report;
        try
        {
            report = await _runtime.RunDirectTaskAsync(JobFor(executor, mission, ""), mission, request, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            report = $"Hit a snag running that: {Trim(ex.Message, 200)}.";
        }

        _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Answer,
            "Done", report, fromRoleId: executor.Id);

        if (delegated) _roles.SetStatus(mission.WorkspaceId, executor.Id, RoleStatus.Complete);
        var cur = _missions.Require(missionId);
        // A Draft mission (still on standby) returns the Director to Idle. Otherwise it goes back
        // to Waiting on the line.
        _roles.SetStatus(mission.WorkspaceId, director.Id, cur.Status == MissionStatus.Draft ? RoleStatus.Idle : RoleStatus.Waiting);
    }

    private static string DirectAck(RoleKind role) => role switch
    {
        RoleKind.Tester => "On it — running that now; I'll report what passes and what doesn't.",
        RoleKind.Scout => "On it — digging into that now; I'll report what I find.",
        RoleKind.Reviewer => "Sure — taking a look now; I'll flag anything that matters.",
        _ => "On it — I'll report back."
    };
    /// <summary>
    /// True while the crew is still on standby — activated, but no mission submitted yet. Such a
    /// task is excluded from the board so the standby warmup's throwaway work doesn't leak onto
    /// the operator's Pipeline as a fake mission.
    /// </summary>
    public static bool IsStandby(Mission mission) =>
        mission.Status == MissionStatus.Draft && string.IsNullOrWhiteSpace(mission.Brief);

    public async Task<Mission> StartMissionAsync(string missionId, CancellationToken ct = default)
    {
        var task = _missions.Require(missionId);
        try
        {
            _events.Record("swarm.started", "Swarm coordinator started.", task.WorkspaceId, task.LaunchId, missionId);
            _missions.SetStatus(missionId, MissionStatus.Running);

            // The crew assembles from the launch's team: a custom team's roster or the
            // baseline Director + Builder + Reviewer + Tester.
            CreateSwarmRoles(missionId);
            var director = RequireRole(missionId, RoleKind.Director);

            // Record the operator's mission request and have the Director pick it up — the
            // Director posts its own call on the line, just like a human lead would.
            if (_messages.ByTask(missionId).Count == 0)
            {
                _messages.Send(task.WorkspaceId, task.LaunchId, missionId, MessageType.Question,
                    "Mission", string.IsNullOrWhiteSpace(task.Brief) ? task.Title : task.Brief,
                    toRoleId: director.Id);
            }

            // Git gate FIRST — before anyone announces they're "on it" or starts a planning/recon
            // call. A crew works by committing its changes onto a branch, so it cannot run in a
            // folder that isn't a git repository; this is caught immediately, zero model turns
            // spent, and reported plainly. Only a configured repo path is gated.
            var repoPath = ResolveLaunch(task)?.RepoPath;
            // With no repo path configured, the mission runs without the git check and without
            // real worktrees.
            if (!string.IsNullOrWhiteSpace(repoPath) && !await _git.IsRepoAsync(repoPath, ct))
            {
                _events.Record("swarm.failed", "Not a git repository: " + repoPath,
                    task.WorkspaceId, task.LaunchId, missionId);
                _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Blocked);
                PostDirector(task, director, "Can't start — not a git repository", $"This folder isn't a git repository, and a crew works by committing its changes to a branch — so I can't run here without one. Run `git init` in {repoPath} and make at least one commit, then start the crew again. Nothing ran, so this cost nothing.");
                _missions.SetStatus(missionId, MissionStatus.Failed);
                return _missions.Require(missionId);
            }

            // Only the Director is online at kickoff — every named crew hand goes Running only
            // when it's actually handed work.
            _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Running);

            if (UseDirectorLoop)
            {
                // The Director's Decision Loop owns the flow from here.
                await _directorLoop!.RunAsync(missionId, ct);
                return _missions.Require(missionId);
            }

            // Recon pass: if a Scout was assembled, send them in to map the codebase first and
            // hand the Director real findings to plan against. No Scout on the crew → straight
            // to the plan, unchanged.
            var hasScout = _roles.ByTask(missionId).Any(r => r.Role == RoleKind.Scout);
            PostDirector(task, director,
                hasScout ? "Sizing it up" : "On it",
                hasScout
                    ? $"Before I plan \"{task.Title}\" — sending the scout in to map the codebase so the plan fits the real ground."
                    : $"Reading \"{task.Title}\", planning the approach.");
            var scoutFindings = await RunScoutsAsync(missionId, ct);

            var plan = await CreateDirectorPlanAsync(missionId, scoutFindings, ct);

            var latestPlan = _plans.Latest(missionId);
            // A plan still in Draft is auto-approved so the board's plan snapshot matches the crew
            // that is about to build.
            if (latestPlan is not null && latestPlan.Status == PlanStatus.Draft)
                _plans.Approve(latestPlan.Id, "auto (gate skipped)");

            PostDirector(task, director, "Plan's set", PlanLine(plan.Content));
            _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Waiting);

            var context = BuildContext(plan.Content, scoutFindings);
            await FinishAsync(missionId, director, context, ct);

            return _missions.Require(missionId);
        }
        catch (OperationCanceledException)
        {
            // A cancellation returns the crew to Idle without changing the mission status.
            // SubmitOperatorDecisionAsync sets Canceled.
            MarkCrewStopped(_missions.Require(missionId));
            return _missions.Require(missionId);
        }
        catch (Exception ex)
        {
            _events.Record("swarm.failed", "Crew run failed: " + ex.Message, task.WorkspaceId, task.LaunchId, missionId);
            _missions.SetStatus(missionId, MissionStatus.Failed);
            // Only active hands are marked. The Director becomes Blocked and everyone else Failed.
            foreach (var role in _roles.ByTask(missionId))
                if (role.Status is RoleStatus.Running or RoleStatus.Assigned or RoleStatus.Waiting)
                    _roles.SetStatus(task.WorkspaceId, role.Id, role.Role == RoleKind.Director ? RoleStatus.Blocked : RoleStatus.Failed);
            var directorRole = _roles.OfKind(missionId, RoleKind.Director);
            if (directorRole is not null)
                PostDirector(task, directorRole, "Hit a snag",
                    $"Something broke: {Trim(ex.Message, 300)}. Paused — check the event log.");
            return _missions.Require(missionId);
        }
    }

    /// <summary>
    /// Runs the whole crew off a plan the operator already approved (the hold-for-approval flow):
    /// a Scout recon pass if one was seated, then the Builder + review/test gate loop
    /// (<see cref="FinishAsync"/>). The plan artifact this mission began with becomes the
    /// context — no re-planning.
    /// </summary>
    public async Task<Mission> RunApprovedPlanAsync(string missionId, CancellationToken ct = default)
    {
        var task = _missions.Require(missionId);
        try
        {
            _events.Record("swarm.started", "Crew started from an approved plan.", task.WorkspaceId, task.LaunchId, missionId);
            _missions.SetStatus(missionId, MissionStatus.Running);

            // Unlike StartMissionAsync, the roster is created only when none exists.
            if (_roles.ByTask(missionId).Count == 0)
                CreateSwarmRoles(missionId);
            var director = RequireRole(missionId, RoleKind.Director);

            // Git gate — same check as StartMissionAsync's, before the plan is announced as
            // moving. Only runs when a repo path is configured.
            var repoPath = ResolveLaunch(task)?.RepoPath;
            if (!string.IsNullOrWhiteSpace(repoPath) && !await _git.IsRepoAsync(repoPath, ct))
            {
                _events.Record("swarm.failed", "Not a git repository: " + repoPath,
                    task.WorkspaceId, task.LaunchId, missionId);
                _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Blocked);
                PostDirector(task, director, "Can't start — not a git repository", $"This folder isn't a git repository, and a crew works by committing to a branch — so I can't run here. Run `git init` in {repoPath} and make at least one commit, then approve again. Nothing ran, so this cost nothing.");
                _missions.SetStatus(missionId, MissionStatus.Failed);
                return _missions.Require(missionId);
            }

            _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Running);

            if (UseDirectorLoop)
            {
                // The Director's Decision Loop takes the approved plan from here.
                await _directorLoop!.RunAsync(missionId, ct);
                return _missions.Require(missionId);
            }

            PostDirector(task, director, "Plan approved — moving", "Plan's approved. Kicking the crew off now.");
            _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Waiting);

            // The latest plan artifact is reused as-is. If none exists, the build runs without
            // plan context.
            var plan = _artifacts.ByTask(missionId).LastOrDefault(a => a.Type == ArtifactType.Plan);
            var scoutFindings = await RunScoutsAsync(missionId, ct);

            var context = BuildContext(plan?.Content ?? "", scoutFindings);
            await FinishAsync(missionId, director, context, ct);

            return _missions.Require(missionId);
        }
        catch (OperationCanceledException)
        {
            MarkCrewStopped(_missions.Require(missionId));
            return _missions.Require(missionId);
        }
        catch (Exception ex)
        {
            _events.Record("swarm.failed", "Crew run failed: " + ex.Message, task.WorkspaceId, task.LaunchId, missionId);
            _missions.SetStatus(missionId, MissionStatus.Failed);
            foreach (var role in _roles.ByTask(missionId))
                if (role.Status is RoleStatus.Running or RoleStatus.Assigned or RoleStatus.Waiting)
                    _roles.SetStatus(task.WorkspaceId, role.Id, role.Role == RoleKind.Director ? RoleStatus.Blocked : RoleStatus.Failed);
            var directorRole = _roles.OfKind(missionId, RoleKind.Director);
            if (directorRole is not null)
                PostDirector(task, directorRole, "Hit a snag",
                    $"Something broke: {Trim(ex.Message, 300)}. Paused — check the event log.");
            return _missions.Require(missionId);
        }
    }

    private async Task FinishAsync(string missionId, AgentRole director, string context, CancellationToken ct)
    {
        var task = _missions.Require(missionId);
        // With no Builder the loop is skipped, and a synthetic result reports 0 rounds and
        // converged. Readiness is still evaluated from whatever gates already exist.
        var loop = _roles.OfKind(missionId, RoleKind.Builder) is null
            ? new BuildLoopResult("", "no reviewer ran: no builder on this crew", "no tester on this crew", 0, true)
            : await RunBuildLoopAsync(missionId, director, context, ct);

        // Ship-ready: the gates are satisfied and the Director debriefs the operator, who owns
        // the delivery call from here.
        if (EvaluateReadiness(missionId))
        {
            // Record the exact candidate the operator is about to approve, so a later delivery
            // can check it is still acting on the commit that was reviewed.
            var repoPath = ResolveLaunch(task)?.RepoPath;
            if (!string.IsNullOrWhiteSpace(repoPath))
            {
                var integrationForDebrief = IntegrationWorktree(task);
                if (integrationForDebrief is not null && Directory.Exists(integrationForDebrief.Path))
                {
                    var headSha = await _git.HeadShaAsync(integrationForDebrief.Path, ct);
                    // An empty SHA leaves any previously recorded head in place rather than
                    // clearing it.
                    if (!string.IsNullOrWhiteSpace(headSha))
                    {
                        var current = _missions.Require(missionId);
                        current.MissionBranchHead = headSha;
                        _missions.Update(current);
                    }
                }
            }

            var plan = _artifacts.ByTask(missionId).LastOrDefault(a => a.Type == ArtifactType.Plan)?.Content ?? "";
            var debrief = await _runtime.WriteDirectorDebriefAsync(
                JobFor(director, task, ""), task, BuildDebriefContext(loop, plan), ct);
            PostDirector(task, director, "Mission complete — your call", debrief);
            _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Waiting);
        }
    }

    /// <summary>The facts the readiness debrief is written from.</summary>
    private static string BuildDebriefContext(BuildLoopResult loop, string plan)
    {
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(plan))
            sb.AppendLine("THE PLAN YOU SET:").AppendLine(plan.Trim()).AppendLine();
        if (!string.IsNullOrWhiteSpace(loop.BuilderSummary))
            sb.AppendLine("WHAT THE CREW PRODUCED:").AppendLine(loop.BuilderSummary.Trim()).AppendLine();

        var gatesPassed = new List<string>();
        // The review gate is inferred from the line prefix that RunBuildLoopAsync uses when a
        // reviewer is absent. Tests count as green only on a Passed line, since skipped tests
        // also reach readiness.
        if (!loop.ReviewLine.StartsWith("no reviewer", StringComparison.OrdinalIgnoreCase)) gatesPassed.Add("review passed");
        if (loop.TestLine == nameof(GateStatus.Passed)) gatesPassed.Add("tests green");
        sb.AppendLine("GATES: " + (gatesPassed.Count > 0 ? string.Join(", ", gatesPassed) : "no review/test gates on this crew") + ".");
        // Rounds of 0 (no builder) and 1 both read as "clean".
        sb.AppendLine(loop.Rounds <= 1 ? "HOW IT WENT: clean — cleared the gates on the first build pass, no rework."
            : $"HOW IT WENT: needed {loop.Rounds} build rounds — the crew reworked it to clear the gates.");

        sb.AppendLine("Nothing has been pushed or merged — the mission branch is the ready candidate, and the operator chooses delivery (create a PR, or merge into the base branch).");
        return sb.ToString();
    }

    /// <summary>
    /// The build → review → test cycle. Reviews and tests *gate*: a gate failure sends the
    /// builder back to rework in the same worktree, and the loop runs again — up to
    /// <see cref="MaxBuildRounds"/>. So "done" means the change passed review and the tests are
    /// green, and the task doesn't finish until it does (or stops after the cap, reporting back).
    /// </summary>
    private async Task<BuildLoopResult> RunBuildLoopAsync(string missionId, AgentRole director, string context, CancellationToken ct)
    {
        var mission = _missions.Require(missionId);
        var builders = _roles.ByTask(missionId).Where(r => r.Role == RoleKind.Builder).ToList();
        var builder = builders[0];
        var reviewer = _roles.OfKind(missionId, RoleKind.Reviewer);
        var tester = _roles.OfKind(missionId, RoleKind.Tester);
        // The mission's first worktree is reused when one exists, so reruns build on the existing
        // branch rather than creating a new one.
        var worktree = _worktrees.ByTask(missionId).FirstOrDefault()
                       ?? await CreateBuilderWorktreeAsync(missionId, builder.Id, ct);

        // Several named builders split the work: each runs in its OWN worktree, concurrently,
        // and those branches get integrated back into the mission branch. A single builder
        // takes the sequential path below.
        var subtasks = builders.Count > 1
            ? await _runtime.SplitWorkAsync(JobFor(director, mission, "", context), mission, builders.Count, ct)
            : null;

        string builderSummary = "";
        string reviewLine = reviewer is null ? "no reviewer on this crew" : "pending";
        string testLine = tester is null ? "no tester on this crew" : "pending";
        string feedback = "";
        int round = 0;

        // round is incremented before use, so rounds are numbered from 1 to MaxBuildRounds. With
        // MaxBuildRounds = 2 there is at most one rework.
        while (round < MaxBuildRounds)
        {
            round++;
            AgentSession gateSession; BuilderResult build;

            // The parallel split runs only on round 1. Every rework goes through the sequential
            // path with builders[0], in the single integration worktree that received the merged
            // parts.
            if (round == 1 && subtasks is not null)
            {
                // First round, sub-tasked build: each builder in its own worktree, in parallel.
                (builderSummary, gateSession, build) =
                    await RunParallelBuildAsync(missionId, director, builders, subtasks, worktree, context, ct);
            }
            else
            {
                // Sequential build round: the first (single-builder missions), or a rework
                // after gate feedback — SAME worktree, so the fix accumulates rather than
                // starting over.
                if (round == 1)
                    AssignBuilder(missionId);
                else
                    _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Answer,
                        $"Reworking (round {round})", "Got the feedback — circling back to fix those up.",
                        fromRoleId: builder.Id, toRoleId: director.Id);
                var session = StartBuilderSession(missionId, builder.Id, worktree.Id);
                // Rework rounds append the previous round's feedback to the original context.
                // Round 2 therefore sees the review or test complaints that caused it.
                var buildContext = round == 1
                    ? context
                    : $"{context}\n\nFEEDBACK TO RESOLVE (round {round}, SAME worktree — revise the integrated result to fix these):\n{feedback}";
                _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Answer,
                    "Working", BuildHeartbeat(mission, null),
                    fromRoleId: builder.Id, toRoleId: director.Id);
                build = await _runtime.RunBuilderAsync(
                    JobFor(builder, mission, worktree.Path, buildContext),
                    mission, worktree, ct);
                builderSummary = build.Summary;
                MarkBuilderPatchReady(session.Id, build.Summary, build.Diff);
                gateSession = session;
            }

            // Feedback is reset each round, so a later rework only sees the most recent round's
            // failures.
            feedback = "";
            var reviewPassed = true;

            // Gate 1 — review. A failure is rework material, not a merge.
            if (reviewer is not null)
            {
                RequestReview(missionId, gateSession.Id);
                // Give the reviewer the builder's own summary (what was done and why), not just the diff.
                var verifyContext = context + "\n\nBUILDER'S OWN SUMMARY OF THE CHANGE:\n" + Trim(builderSummary, 1500);
                var review = await RunReviewerWithRecoveryAsync(
                    missionId, reviewer, mission, worktree.Path, verifyContext, build.Diff, ct);
                SubmitReview(missionId, review);
                reviewLine = $"{review.Status}: {Trim(review.Summary, 280)}";
                reviewPassed = review.Status == GateStatus.Passed;
                if (!reviewPassed)
                {
                    feedback += $"REVIEW ({review.Status}): {ReviewFeedback(review)}\n";
                    _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Blocker,
                        "Changes needed", $"@{builder.Name} a couple of things before this can merge — {Trim(ReviewFeedback(review), 140)}",
                        fromRoleId: reviewer.Id, toRoleId: builder.Id);
                }
            }

            // Gate 2 — tests. Only meaningful on a change that cleared review.
            var testPassed = true;
            // Tests run only on a change that passed review. A failed review leaves testLine at
            // its previous value.
            if (reviewPassed && tester is not null)
            {
                RequestTests(missionId, gateSession.Id);
                var test = await RunTesterWithRecoveryAsync(missionId, tester, mission, worktree.Path, context, worktree, ct);
                SubmitTestResult(missionId, test);
                testLine = $"{test.Status}";
                // Like the review gate above and readiness, only exactly Passed counts as passing.
                testPassed = test.Status == GateStatus.Passed;
                if (!testPassed)
                {
                    feedback += "TEST FAILURE:\n" + Trim(test.Output, 1500) + "\n";
                    _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Blocker,
                        "Tests failing", $"@{builder.Name} tests came back red — {Digest(test.Output, 120)}",
                        fromRoleId: tester.Id, toRoleId: builder.Id);
                }
            }

            if (reviewPassed && testPassed)
                return new BuildLoopResult(builderSummary, reviewLine, testLine, round, true);

            // The "couldn't get it green" notice is posted only after the last allowed round has
            // failed.
            if (round >= MaxBuildRounds)
                PostDirector(mission, director, "Couldn't get it green — your call",
                    $"{MaxBuildRounds} rounds, still not clearing the gates. Paused, nothing merged.");
        }

        // Reached only when every round failed a gate. Converged = false, and the Rounds value
        // equals MaxBuildRounds.
        return new BuildLoopResult(builderSummary, reviewLine, testLine, round, false);
    }

    /// <summary>
    /// RunReviewerWithRecoveryAsync's tester counterpart — same "transient failure recovers,
    /// ongoing failure must show as a real failure" contract: an unavailable tester is retried
    /// once, then reported as a failed gate rather than escaping as an exception.
    /// </summary>
    private async Task<TestResult> RunTesterWithRecoveryAsync(
        string missionId,
        AgentRole tester,
        Mission mission,
        string repoPath,
        string context,
        Worktree worktree,
        CancellationToken ct)
    {
        Exception? lastInfrastructureFailure = null;
        // Exactly two attempts. A caller cancellation (ct signalled) matches neither catch filter,
        // so it propagates instead of being turned into a failed gate. An
        // OperationCanceledException raised while ct is not signalled is treated as a provider
        // timeout and retried.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                return await _runtime.RunTesterAsync(
                    JobFor(tester, mission, repoPath, context),
                    mission, worktree, ct);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                lastInfrastructureFailure = new TimeoutException("Tester provider timed out.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastInfrastructureFailure = ex;
            }

            _events.Record(
                "test.recovery",
                $"Tester attempt {attempt}/2 was unavailable: {Trim(lastInfrastructureFailure?.Message, 320)}. " +
                (attempt == 1
                    ? "Retrying the same verification."
                    : "The gate remains blocked for an honest result."),
                mission.WorkspaceId,
                mission.LaunchId,
                missionId,
                roleId: tester.Id);
        }

        // A tester that stays unavailable is reported as Failed, which blocks the mission like a
        // red suite would.
        return new TestResult(
            GateStatus.Failed,
            "tester-unavailable",
            "Tester was unavailable after two bounded attempts: " + Trim(lastInfrastructureFailure?.Message, 500));
    }

    /// <summary>
    /// Reviewer gates should mark a provider/process interruption "blocked" only after the same
    /// review has been retried and is still unavailable. They must not fabricate a passing
    /// verdict, and an exception here must never bypass the durable gate/session persistence below.
    /// </summary>
    private async Task<ReviewResult> RunReviewerWithRecoveryAsync(
        string missionId,
        AgentRole reviewer,
        Mission mission,
        string repoPath,
        string context,
        string diff,
        CancellationToken ct)
    {
        Exception? lastInfrastructureFailure = null;
        // Same two-attempt contract as the tester. Only a caller-requested cancellation escapes;
        // any other exception, including a provider-side cancellation, is retried once and then
        // becomes a Failed review.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                return await _runtime.RunReviewerAsync(
                    JobFor(reviewer, mission, repoPath, context),
                    mission, diff, ct);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                lastInfrastructureFailure = new TimeoutException("Reviewer provider timed out.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastInfrastructureFailure = ex;
            }

            _events.Record(
                "review.recovery",
                $"Reviewer attempt {attempt}/2 was unavailable: {Trim(lastInfrastructureFailure?.Message, 320)}. " +
                (attempt == 1
                    ? "Retrying the same review."
                    : "The gate remains blocked for an honest result."),
                mission.WorkspaceId,
                mission.LaunchId,
                missionId,
                roleId: reviewer.Id);
        }

        // After both attempts fail, this synthesizes a Failed verdict with non-empty required
        // changes. The gate loop then records it and treats it as rework feedback, never as a
        // pass.
        return new ReviewResult(
            GateStatus.Failed,
            "Reviewer was unavailable after two bounded attempts: " + Trim(lastInfrastructureFailure?.Message, 500),
            new[] { "Automated review could not be completed." },
            new[] { "Retry the review when the provider is available." });
    }

    /// <summary>Waits for every parallel builder to finish.</summary>
    private static async Task WaitForBuildersAsync(Task buildAll, Mission mission, AgentRole director, int total, CancellationToken ct)
        => await buildAll;

    /// <summary>
    /// Parallel-builder build round: each builder works its own named sub-task in its OWN
    /// worktree (branched off the mission's base) with its own live chat; when all are done their
    /// branches are merged into the integration worktree — a real merge conflict hands off to a
    /// builder resolving it into a coherent result and surfaces that plainly to the operator.
    /// Returns the same shape a single Builder round would, so the gate loop in
    /// <see cref="RunBuildLoopAsync"/> is unchanged.
    /// </summary>
    private async Task<(string Summary, AgentSession GateSession, BuilderResult Result)> RunParallelBuildAsync(
        string missionId, AgentRole director, IReadOnlyList<AgentRole> builders, IReadOnlyList<string> subtasks,
        Worktree integration, string context, CancellationToken ct)
    {
        var mission = _missions.Require(missionId);
        var repoPath = ResolveLaunch(mission)?.RepoPath;
        var hasRepo = !string.IsNullOrWhiteSpace(repoPath);
        var worktrees = new List<Worktree>();

        // Worktrees are created one at a time before any builder starts, so concurrent git
        // worktree adds never race on the same repository.
        for (var i = 0; i < builders.Count; i++)
            worktrees.Add(await CreateBuilderSubWorktreeAsync(missionId, i, integration.BaseBranch, ct));

        // Results and sessions are written by index from concurrent lambdas. Fixed-size arrays
        // avoid shared List mutation, and each slot is owned by one builder.
        var results = new BuilderResult?[builders.Count];
        var sessions = new AgentSession[builders.Count];

        await WaitForBuildersAsync(Task.WhenAll(builders.Select(async (builder, i) =>
        {
            var wt = worktrees[i];
            _roles.SetStatus(mission.WorkspaceId, builder.Id, RoleStatus.Assigned);
            _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Assignment,
                $"Part {i + 1}/{builders.Count}",
                $"@{builder.Name} you take part {i + 1} — your own branch, we'll all work in parallel.",
                fromRoleId: director.Id, toRoleId: builder.Id);
            _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Answer,
                "Ack", $"Got it — I'll take part {i + 1} and keep to my own branch.",
                fromRoleId: builder.Id, toRoleId: director.Id);

            var session = StartBuilderSession(missionId, builder.Id, wt.Id);
            sessions[i] = session;
            var partContext = $"{context}\n\nYOUR PART ({i + 1} of {builders.Count}) — you're working " +
                              $"in PARALLEL with the other builders, each in a separate branch. Stay strictly " +
                              $"in your lane; touch only what part {i + 1} needs so the parts integrate cleanly:\n" +
                              subtasks[i];
            // Announce this builder's own part when it actually starts.
            _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Answer,
                $"Working — part {i + 1}",
                BuildHeartbeat(mission, subtasks[i]),
                fromRoleId: builder.Id, toRoleId: director.Id);
            var result = await _runtime.RunBuilderAsync(JobFor(builder, mission, wt.Path, partContext), mission, wt, ct);
            results[i] = result;

            // Each part leaves its branch on a real git commit of its OWN; an empty summary
            // still commits under the mission title so the part's work is never lost.
            if (hasRepo) await _git.StageAndCommitAsync(wt.Path, string.IsNullOrWhiteSpace(result.Summary)
                ? $"{mission.Title} (part {i + 1})"
                : Trim(result.Summary, 72), ct);

            CompleteBuilderPart(session, builder, result, i + 1, builders.Count, director);
        })), mission, director, builders.Count, ct);

        // Integrate every part's branch into the integration worktree. A merge conflict is
        // handed to a builder to resolve into one coherent result rather than failing the
        // mission; if conflicts remain after that, the merge is aborted and reported.
        var conflictsResolved = 0;
        // builders[0] both resolves merge conflicts and owns the integration session that the
        // review and test gates are attached to.
        var integrator = builders[0];
        var integrationSession = StartBuilderSession(missionId, integrator.Id, integration.Id);
        // Parts are merged in builder order, so a conflict for part i is resolved against parts
        // 1..i-1 already integrated.
        if (hasRepo)
        {
            for (var i = 0; i < builders.Count; i++)
            {
                var wt = worktrees[i];
                var merge = await _git.MergeIntoWorktreeAsync(integration.Path, wt.BranchName, ct);
                // Only a conflicted merge is handed to the integrator. Other outcomes move on to
                // the next part.
                if (!merge.Merged && merge.Conflicted)
                {
                    var conflictedFiles = await _git.ConflictedFilesAsync(integration.Path, ct);
                    _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Blocker,
                        "Merge conflict",
                        $"@{integrator.Name} the branches clash in {string.Join(", ", conflictedFiles)} — can you reconcile that?",
                        fromRoleId: director.Id, toRoleId: integrator.Id);

                    var resolveContext = $"{context}\n\nINTEGRATION CONFLICT: merging {builders[i].Name}'s branch into the integration branch left git conflict markers in these files:\n" +
                                         $"{string.Join("\n", conflictedFiles)}\n" +
                                         $"Resolve every conflict so the combined change is coherent — keep BOTH sides' intent, don't wholesale-revert either. Leave no conflict markers.";
                    await _runtime.RunBuilderAsync(JobFor(integrator, mission, integration.Path, resolveContext), mission, integration, ct);
                    await _git.StageAndCommitAsync(integration.Path, "Integrate " + builders[i].Name + "'s work", ct);

                    // Never trust "resolved" without checking that git is actually clean.
                    if ((await _git.ConflictedFilesAsync(integration.Path, ct)).Count > 0)
                    {
                        await _git.AbortMergeAsync(integration.Path, ct);
                        PostDirector(mission, director, "Integration snag",
                            "Couldn't reconcile one part — held it out, flagged it. The rest is in.");
                    }
                    else
                    {
                        conflictsResolved++;
                    }
                }
            }
        }

        string integratedDiff;
        if (hasRepo)
        {
            // The gated diff is the integration worktree against its base branch, which covers
            // every merged part.
            integratedDiff = await _git.DiffAsync(integration.Path, integration.BaseBranch, ct);
            // The per-builder worktrees were only needed as integration inputs.
            foreach (var wt in worktrees)
            {
                // Per-builder worktrees are removed as soon as their branches are merged in. Their
                // branches are not deleted here.
                _worktrees.SetStatus(wt.Id, WorktreeStatus.Merged);
                await _git.RemoveWorktreeAsync(repoPath!, wt.Path, ct);
            }
        }
        else
        {
            // With no repository there is nothing to merge, so the parts' diffs are concatenated
            // in builder order. Null results from builders that never finished are skipped.
            integratedDiff = string.Join("\n", results.Where(r => r is not null).Select(r => r!.Diff));
        }

        // Example: 2 builders and 1 resolved conflict give "Integrated 2 parallel builders (1
        // conflict(s) resolved):" followed by one bullet per builder.
        var summary = $"Integrated {builders.Count} parallel builders" + (conflictsResolved > 0 ? $" ({conflictsResolved} conflict(s) resolved)" : "") + ":\n" +
                      string.Join("\n", builders.Zip(results, (b, r) => $"• {b.Name}: {Trim(r?.Summary, 200)}"));
        MarkBuilderPatchReady(integrationSession.Id, summary, integratedDiff);
        return (summary, integrationSession, new BuilderResult(summary, integratedDiff));
    }

    private async Task<Worktree> CreateBuilderSubWorktreeAsync(string missionId, int index, string baseBranch, CancellationToken ct)
    {
        var mission = _missions.Require(missionId);
        var repoPath = ResolveLaunch(mission)?.RepoPath;
        var branch = BuilderBranchOf(mission, index);
        string path;
        if (!string.IsNullOrWhiteSpace(repoPath))
        {
            // Sub-worktrees sit next to the mission worktree with a 1-based suffix. Mission "m1",
            // index 0 gives ".vellera/worktrees/m1-b1".
            path = Path.Combine(repoPath, ".vellera", "worktrees", $"{missionId}-b{index + 1}");
            await _git.CreateOrAttachWorktreeAsync(repoPath, path, branch, baseBranch, ct);
        }
        else
            path = $".vellera/worktrees/{missionId}-b{index + 1}";

        return _worktrees.Create(mission.WorkspaceId, mission.LaunchId, missionId, sessionId: null, path, branch, baseBranch);
    }

    private void CompleteBuilderPart(AgentSession session, AgentRole builder, BuilderResult build,
        int part, int total, AgentRole director)
    {
        var mission = _missions.Require(session.MissionId);
        var summary = _artifacts.Create(mission.WorkspaceId, mission.LaunchId, mission.Id,
            session.Id, session.RoleId, ArtifactType.Summary, $"{builder.Name} — part {part}/{total}", build.Summary);
        if (!string.IsNullOrWhiteSpace(build.Diff))
            _artifacts.Create(mission.WorkspaceId, mission.LaunchId, mission.Id,
                session.Id, session.RoleId, ArtifactType.Diff, $"{builder.Name} — part {part}/{total} diff", build.Diff);
        _sessions.Complete(session.Id, exitCode: 0, summary: build.Summary);
        _roles.SetStatus(mission.WorkspaceId, builder.Id, RoleStatus.Complete);
        _messages.Send(mission.WorkspaceId, mission.LaunchId, mission.Id, MessageType.Answer,
            $"Part {part} done", $"Part {part}'s wrapped — {Digest(build.Summary, 100)}",
            fromRoleId: builder.Id, toRoleId: director.Id, artifactRefs: new[] { summary.Id });
    }

    /// <summary>
    /// Re-run the crew on an existing task with the latest context — picks up agent-message
    /// follow-ups, the current repo state, and any plan/scout artifacts already filed. Unlike a
    /// fresh launch this doesn't re-plan or re-recruit: the task's plan artifact is the context.
    /// </summary>
    public async Task<Mission> RerunAsync(string missionId, CancellationToken ct = default)
    {
        var task = _missions.Require(missionId);
        try
        {
            var director = RequireRole(missionId, RoleKind.Director);
            _events.Record("swarm.rerun", "Crew re-run requested.", task.WorkspaceId, task.LaunchId, missionId);
            _missions.SetStatus(missionId, MissionStatus.Running);
            _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Running);
            PostDirector(task, director, "Picking it back up", "On it — re-running with your latest notes.");
            _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Waiting);

            var context = RebuildContext(missionId);
            await FinishAsync(missionId, director, context, ct); // build → review → test gate loop
            return _missions.Require(missionId);
        }
        catch (OperationCanceledException)
        {
            MarkCrewStopped(_missions.Require(missionId));
            return _missions.Require(missionId);
        }
        catch (Exception ex)
        {
            _events.Record("swarm.failed", "Crew re-run failed: " + ex.Message, task.WorkspaceId, task.LaunchId, missionId);
            _missions.SetStatus(missionId, MissionStatus.Failed);
            return _missions.Require(missionId);
        }
    }

    private string RebuildContext(string missionId)
    {
        var artifacts = _artifacts.ByTask(missionId);
        var plan = artifacts.LastOrDefault(a => a.Type == ArtifactType.Plan)?.Content ?? "";
        var findings = string.Join("\n", artifacts
            .Where(a => a.Type == ArtifactType.Summary && a.Title.Contains("findings", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Content));
        return BuildContext(plan, findings);
    }

    // ----- Converse & follow-up ------------------------------------------------

    /// <summary>
    /// The operator talks to the Director. Decides whether the message is a real kickoff, a
    /// status question, or just an answer-me-now, then acts accordingly — with no assumptions:
    /// a mission is only (re)launched when the message actually asks for work to be done.
    /// </summary>
    public async Task<Mission> ReplyAsDirectorAsync(string missionId, string userMessage, CancellationToken ct = default)
    {
        var task = _missions.Require(missionId);
        var director = _roles.OfKind(missionId, RoleKind.Director);
        _messages.Send(task.WorkspaceId, task.LaunchId, missionId, MessageType.Question, "Message to Director", userMessage, toRoleId: director?.Id);
        // A mission already delivered isn't reworked in place — asking for more is a NEW piece
        // of work, so answer plainly without rerunning.
        if (IsDelivered(task.Status))
        {
            if (director is not null)
                _messages.Send(task.WorkspaceId, task.LaunchId, missionId, MessageType.Answer,
                    "Mission already delivered",
                    "This mission already shipped — start a new mission for further changes.",
                    fromRoleId: director.Id);
            return _missions.Require(missionId);
        }

        // The Director's Decision Loop takes the operator's message in the background.
        if (UseDirectorLoop)
        {
            _runner.Run(missionId, token =>
                _directorLoop!.ResumeAsync(missionId, userMessage, token));
            return _missions.Require(missionId);
        }

        if (director is null)
            return _missions.Require(missionId);

        var prior = director.Status;
        _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Running);

        var statusContext = BuildStatusContext(missionId);
        LeadReply reply;
        try
        {
            reply = await _runtime.WriteDirectorReplyAsync(JobFor(director, task, "", statusContext), task, statusContext, userMessage, ct);
        }
        catch
        {
            reply = new LeadReply("Got it — I'll fold that into the plan and pass it to the crew. I'll report back as the work lands.", DirectorRoute.Mission);
        }

        _messages.Send(task.WorkspaceId, task.LaunchId, missionId, MessageType.Answer, "Re: your message", reply.Text, fromRoleId: director.Id);

        if (reply.Route == DirectorRoute.Direct)
        {
            // Direct asks run under their own runner key so they don't replace a crew run on the
            // main key, and Cancel stops both.
            _runner.Run(missionId + ":direct", token => RunDirectAsync(missionId, director, userMessage, reply.DirectRole, token));
            return _missions.Require(missionId);
        }

        if (reply.Route == DirectorRoute.Mission)
        {
            // A change request is logged as a board follow-up too.
            _board?.AddFollowUp(task, userMessage);

            // A change request reruns only from Blocked or AwaitingOperator. Otherwise it stays a
            // board follow-up until a run picks up the directive.
            if (IsRerunnable(_missions.Require(missionId).Status))
            {
                _runner.Run(missionId, token => RerunAsync(missionId, token));
                return _missions.Require(missionId);
            }
        }

        _roles.SetStatus(task.WorkspaceId, director.Id, RestPosture(_missions.Require(missionId), prior));
        return _missions.Require(missionId);
    }

    /// <summary>Tasks stopped at a gate or waiting on the operator — a change request re-runs
    /// the crew for these.</summary>
    private static bool IsRerunnable(MissionStatus status)
        => status is MissionStatus.Blocked or MissionStatus.AwaitingOperator;

    /// <summary>A mission whose outcome is settled — approved, merged, rejected, failed, or
    /// canceled. A message about a mission in this state is a new piece of work, not a reason
    /// to mutate what already concluded — <see cref="ReplyAsDirectorAsync"/> answers it
    /// plainly instead of re-running.</summary>
    private static bool IsDelivered(MissionStatus status)
        => status is MissionStatus.Approved or MissionStatus.Merged or MissionStatus.Rejected
            or MissionStatus.Failed or MissionStatus.Canceled;

    // ----- Per-phase steps ------------------------------------------------------

    /// <summary>
    /// Create the swarm roster: Director, Builder, optionally Scout/Reviewer/Tester.
    /// Returns existing roles without duplicating.
    /// </summary>
    public IReadOnlyList<AgentRole> CreateSwarmRoles(string missionId)
    {
        var task = _missions.Require(missionId);
        // Idempotent: an existing roster is returned unchanged, even if the team spec has changed
        // since.
        if (_roles.ByTask(missionId).Count > 0)
            return _roles.ByTask(missionId);

        // The model resolves per role (an explicit model on the spec, else the mission's
        // routing); the provider is chosen from the model.
        var team = ResolveTeam(task);
        // counts and seen give duplicates 1-based names. Two unnamed builders become "Builder 1"
        // and "Builder 2", while a lone one stays "Builder".
        var counts = team.GroupBy(s => s.Role).ToDictionary(g => g.Key, g => g.Count());
        var seen = new Dictionary<RoleKind, int>();
        var created = new List<AgentRole>();
        foreach (var spec in team)
        {
            var (defaultName, defaultPrompt) = DefaultRole(spec.Role);
            // A missing key yields 0, so the first of each kind gets index 0.
            seen.TryGetValue(spec.Role, out var index);
            seen[spec.Role] = index + 1;
            var name = !string.IsNullOrWhiteSpace(spec.Name) ? spec.Name!
                : counts[spec.Role] > 1 ? $"{defaultName} {index + 1}" : defaultName;
            // A spec prompt is appended to the role's default prompt and never replaces it.
            var prompt = string.IsNullOrWhiteSpace(spec.SystemPrompt) ? defaultPrompt : defaultPrompt + "\n\n" + spec.SystemPrompt!.Trim();
            // "auto" (any case) or a blank model defers to mission routing.
            var model = string.IsNullOrWhiteSpace(spec.Model) || string.Equals(spec.Model, OrchestrationModelRouter.Auto, StringComparison.OrdinalIgnoreCase)
                ? ModelFor(task, spec.Provider, spec.Role)
                : spec.Model!;
            var provider = AgentCli.ProviderForModel(model, spec.Provider);
            created.Add(_roles.Create(task.WorkspaceId, missionId, spec.Role, name, prompt, provider, model));
        }
        return created;
    }

    /// <summary>Add one more crew member of <paramref name="role"/> mid-mission. The new role is
    /// named after its kind with a running number suffix ("Builder 2") and seeded with that
    /// kind's default system prompt. It posts a standup ack line so it actually appears on the
    /// live discussion, like every other hand.
    /// </summary>
    public AgentRole AddCrewMember(string missionId, RoleKind role)
    {
        var task = _missions.Require(missionId);
        if (role == RoleKind.Director)
            throw new InvalidOperationException("The Director is a singleton — you can't add another.");

        var director = _roles.OfKind(missionId, RoleKind.Director);
        var existingOfKind = _roles.ByTask(missionId).Count(r => r.Role == role);
        var (baseName, prompt) = DefaultRole(role);
        // Numbering counts the roles of this kind that exist now. One existing Builder gives
        // "Builder 2".
        var name = existingOfKind == 0 ? baseName : $"{baseName} {existingOfKind + 1}";

        var model = ModelFor(task, AgentProvider.Claude, role);
        var provider = AgentCli.ProviderForModel(model, AgentProvider.Claude);
        var created = _roles.Create(task.WorkspaceId, missionId, role, name, prompt, provider, model);

        if (director is not null)
        {
            _messages.Send(task.WorkspaceId, task.LaunchId, missionId, MessageType.Answer,
                "Reporting in", AckInLine(role), fromRoleId: created.Id, toRoleId: director.Id);
            PostDirector(task, director, "New crew member", $"**{name}** just joined the crew.");
        }
        _events.Record("role.added", $"{name} added to the crew by the operator.", task.WorkspaceId, task.LaunchId, missionId);
        return created;
    }

    /// <summary>Release one crew member mid-mission — removes their roster row entirely. The
    /// Director (the crew's voice) can't be released, and a hand that's mid-task can't be
    /// pulled.</summary>
    public void RemoveCrewMember(string missionId, string roleId)
    {
        var task = _missions.Require(missionId);
        var member = _roles.Require(roleId);
        if (member.MissionId != missionId)
            throw new InvalidOperationException("That crew member isn't on this mission.");
        if (member.Role == RoleKind.Director)
            throw new InvalidOperationException("The Director can't be ended — it's the crew's coordinator.");
        // Running or Assigned hands can't be removed. Waiting or Idle ones can.
        if (member.Status is RoleStatus.Running or RoleStatus.Assigned)
            throw new InvalidOperationException($"{member.Name} is mid-task — let it finish (or pause the crew) before ending it.");

        _roles.Remove(task.WorkspaceId, roleId);
        var director = _roles.OfKind(missionId, RoleKind.Director);
        if (director is not null)
            PostDirector(task, director, "Crew member stood down", $"**{member.Name}** has left the crew.");
    }

    /// <summary>
    /// Scouts gather context first — before the Director writes the plan — so the plan is
    /// grounded in the actual codebase rather than guessed at. Multiple Scouts each cover a
    /// different angle of the work in parallel; every finding is filed as an artifact the
    /// Director and Builder then read. They're optional: if the launch didn't assemble a Scout,
    /// this is a no-op and the mission runs on the lean crew.
    /// </summary>
    public async Task<string> RunScoutsAsync(string missionId, CancellationToken ct = default)
    {
        var task = _missions.Require(missionId);
        var director = RequireRole(missionId, RoleKind.Director);
        var builder = _roles.OfKind(missionId, RoleKind.Builder);
        var scouts = _roles.ByTask(missionId).Where(r => r.Role == RoleKind.Scout).ToList();
        if (scouts.Count == 0) return "";

        var plan = _artifacts.ByTask(missionId).LastOrDefault(a => a.Type == ArtifactType.Plan);
        var planGist = plan is null ? "" : Digest(plan.Content, 110);
        var findings = new string[scouts.Count];

        // Findings are stored by scout index, so the joined output follows roster order regardless
        // of which scout finishes first.
        await Task.WhenAll(scouts.Select(async (scout, i) =>
        {
            _messages.Send(task.WorkspaceId, task.LaunchId, missionId, MessageType.Assignment,
                "Scout the ground", $"@{scout.Name} before we build — can you scope out the codebase and see how this fits together? Flag anything we should watch for.",
                fromRoleId: director.Id, toRoleId: scout.Id);
            _roles.SetStatus(task.WorkspaceId, scout.Id, RoleStatus.Running);
            _messages.Send(task.WorkspaceId, task.LaunchId, missionId, MessageType.Answer,
                "On it", string.IsNullOrWhiteSpace(planGist)
                    ? "Got it. I'll map out the relevant code, see how it's wired up, and note any landmines before the build kicks off. Digging in now."
                    : $"Got it — so we're after: {planGist} I'll trace how that's wired today, check what we can reuse, and flag the risky spots. Digging in now.",
                fromRoleId: scout.Id, toRoleId: director.Id);

            var result = await _runtime.RunScoutAsync(JobFor(scout, task, ""), task, i, ct);
            findings[i] = $"--- {scout.Name} findings ---\n{result.Findings}\n";

            var artifact = _artifacts.Create(task.WorkspaceId, task.LaunchId, missionId, null, scout.Id,
                ArtifactType.Summary, scout.Name + " findings", result.Findings);
            _messages.Send(task.WorkspaceId, task.LaunchId, missionId, MessageType.Answer,
                "Recon", "Finished scoping it out — my findings are filed.",
                fromRoleId: scout.Id, toRoleId: director.Id, artifactRefs: new[] { artifact.Id });
            if (builder is not null)
                _messages.Send(task.WorkspaceId, task.LaunchId, missionId, MessageType.Answer, "Context",
                    $"@{builder.Name} recon's done — there's context ready for you to build on.",
                    fromRoleId: scout.Id, toRoleId: builder.Id);
            _roles.SetStatus(task.WorkspaceId, scout.Id, RoleStatus.Complete);
        }));

        // Slots for scouts whose run threw stay null and join as empty. An exception still fails
        // the whole WhenAll.
        return string.Join("\n", findings);
    }

    public async Task<Artifact> CreateDirectorPlanAsync(string missionId, string recon = "", CancellationToken ct = default)
    {
        var task = _missions.Require(missionId);
        var director = RequireRole(missionId, RoleKind.Director);
        _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Running);
        var plan = await _runtime.CreatePlanAsync(JobFor(director, task, "", recon), task, ct);
        var artifact = _artifacts.Create(task.WorkspaceId, task.LaunchId, missionId, null, director.Id,
            ArtifactType.Plan, plan.Title, plan.Content);
        // Planned is set before the board is materialized, so the card tree reflects a planned
        // mission.
        _missions.SetStatus(missionId, MissionStatus.Planned);

        // The plan is the single source for the card tree: parse and persist the
        // operator-approvable snapshot alongside the artifact, then materialize it on the board.
        var selected = _plans.CreateFromArtifact(task, artifact, _roles.ByTask(missionId));
        _board?.MaterializeFromPlan(task, selected, _roles.ByTask(missionId));

        _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Waiting);
        return artifact;
    }

    /// <summary>Hand implementation to the Builder (no separate Coder role).</summary>
    public AgentRole AssignBuilder(string missionId)
    {
        var task = _missions.Require(missionId);
        var director = RequireRole(missionId, RoleKind.Director);
        var builder = RequireRole(missionId, RoleKind.Builder);
        _roles.SetStatus(task.WorkspaceId, builder.Id, RoleStatus.Assigned);
        _messages.Send(task.WorkspaceId, task.LaunchId, missionId, MessageType.Assignment,
            "Build", $"@{builder.Name} you're up — let's get this built. Work in your branch and ping me when it's ready.", fromRoleId: director.Id, toRoleId: builder.Id);
        _messages.Send(task.WorkspaceId, task.LaunchId, missionId, MessageType.Answer,
            "Ack", "On it — I'll work through the plan, make the changes in my branch, and hand it over for review when it's solid.", fromRoleId: builder.Id, toRoleId: director.Id);
        return builder;
    }

    public async Task<Worktree> CreateBuilderWorktreeAsync(string missionId, string builderRoleId, CancellationToken ct = default)
    {
        var mission = _missions.Require(missionId);
        var repoPath = ResolveLaunch(mission)?.RepoPath;
        // Mission branch name: "vellera/mission/<id>-<slug>", for example
        // "vellera/mission/m1-fix-login-bug".
        var branch = "vellera/mission/" + missionId + "-" + Slugify(mission.Title);
        string path;
        string baseBranch;

        if (!string.IsNullOrWhiteSpace(repoPath))
        {
            // A configured target branch overrides the current checkout as the base.
            baseBranch = string.IsNullOrWhiteSpace(mission.TargetBranch) ? await _git.CurrentBranchAsync(repoPath, ct) : mission.TargetBranch.Trim();
            // Worktrees live inside the repo under .vellera/, so that folder is added to the
            // ignore rules to keep them out of the repo's own status and diffs.
            await _git.EnsureIgnoredAsync(repoPath, ".vellera/", ct);
            // Clear anything left behind by a prior worktree for this mission so it can't block
            // this new add.
            await _git.PruneTaskAsync(repoPath, "vellera/mission/" + missionId, ct);
            path = Path.Combine(repoPath, ".vellera", "worktrees", missionId);
            await _git.CreateWorktreeAsync(repoPath, path, branch, baseBranch, ct);
        }
        else
        {
            // With no repo, nothing touches disk. "main" is only a recorded name.
            baseBranch = string.IsNullOrWhiteSpace(mission.TargetBranch) ? "main" : mission.TargetBranch.Trim();
            path = ".vellera/worktrees/" + missionId;
        }

        // Record the base/mission branch names back onto the task so delivery can reference
        // them without re-deriving them.
        mission.BaseBranch = baseBranch;
        mission.MissionBranch = branch;
        _missions.Update(mission);

        return _worktrees.Create(mission.WorkspaceId, mission.LaunchId, missionId, sessionId: null, path, branch, baseBranch);
    }

    public AgentSession StartBuilderSession(string missionId, string builderRoleId, string worktreeId)
    {
        var mission = _missions.Require(missionId);
        // A builder session is refused without a persisted worktree record, so every builder run
        // is tied to an isolated checkout.
        if (string.IsNullOrWhiteSpace(worktreeId) || _worktrees.Get(worktreeId) is null)
            throw new InvalidOperationException("A swarm Builder cannot start without an assigned worktree.");

        var session = _sessions.Create(mission.WorkspaceId, mission.LaunchId, missionId, builderRoleId,
            _runtime.Type, worktreeId);
        _worktrees.LinkSession(worktreeId, session.Id);
        _worktrees.SetStatus(worktreeId, WorktreeStatus.Active);
        _roles.SetSession(builderRoleId, session.Id);
        _roles.SetStatus(mission.WorkspaceId, builderRoleId, RoleStatus.Running);
        _sessions.Start(session.Id);
        return session;
    }

    public void MarkBuilderPatchReady(string builderSessionId, string summary, string diff)
    {
        var session = _sessions.Require(builderSessionId);
        var missionId = session.MissionId;
        var mission = _missions.Require(missionId);
        var summaryArtifact = _artifacts.Create(mission.WorkspaceId, mission.LaunchId, missionId,
            session.Id, session.RoleId, ArtifactType.Summary, "Builder summary", summary);
        // An empty diff is stored as "(no changes)" so the artifact never has empty content.
        _artifacts.Create(mission.WorkspaceId, mission.LaunchId, missionId,
            session.Id, session.RoleId, ArtifactType.Diff, "Builder diff", string.IsNullOrWhiteSpace(diff) ? "(no changes)" : diff);
        _sessions.Complete(session.Id, exitCode: 0, summary: summary);
        if (session.WorktreeId is not null)
            _worktrees.SetStatus(session.WorktreeId, WorktreeStatus.ReadyForReview);
        if (session.RoleId is not null)
            _roles.SetStatus(mission.WorkspaceId, session.RoleId, RoleStatus.Complete);

        var director = RequireRole(missionId, RoleKind.Director);
        _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.PatchReady,
            "Patch ready", "Change is ready — handing it over for review (full write-up's attached).",
            fromRoleId: session.RoleId, toRoleId: director.Id, fromSessionId: session.Id, artifactRefs: new[] { summaryArtifact.Id });
        // ReviewReady is set even when no reviewer exists. EvaluateReadiness later moves it on.
        _missions.SetStatus(missionId, MissionStatus.ReviewReady);
    }

    /// <summary>Director asks the Reviewer to look at the change in the Builder's worktree.</summary>
    public ReviewGate RequestReview(string missionId, string builderSessionId)
    {
        var mission = _missions.Require(missionId);
        var director = RequireRole(missionId, RoleKind.Director);
        var reviewer = RequireRole(missionId, RoleKind.Reviewer);
        var builder = RequireRole(missionId, RoleKind.Builder);
        _roles.SetStatus(mission.WorkspaceId, reviewer.Id, RoleStatus.Running);
        _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.ReviewRequest,
            "Review", $"@{reviewer.Name} mind taking a look at this when you get a sec?", fromRoleId: director.Id, toRoleId: reviewer.Id);
        _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Answer,
            "On it", $"Sure thing @{builder.Name} — I'll read through the diff, check it's correct and safe, and flag anything that needs another pass. Looking now.", fromRoleId: reviewer.Id, toRoleId: director.Id);
        return _reviews.Create(mission.WorkspaceId, mission.LaunchId, missionId, reviewer.Id, builderSessionId);
    }

    public ReviewGate SubmitReview(string missionId, ReviewResult result)
    {
        var mission = _missions.Require(missionId);
        var reviewer = RequireRole(missionId, RoleKind.Reviewer);
        // Always submits against the most recent gate, so RequestReview must have been called for
        // this round.
        var gate = _reviews.LatestForTask(missionId)
                   ?? throw new InvalidOperationException("No review gate to submit. Call RequestReview first.");

        var report = _artifacts.Create(mission.WorkspaceId, mission.LaunchId, missionId,
            null, reviewer.Id, ArtifactType.ReviewReport, "Review report", result.Summary);
        _reviews.Submit(gate.Id, result.Status, result.Summary, result.Risks, result.RequiredChanges);

        _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.ReviewResult,
            $"Review {result.Status}",
            result.Status == GateStatus.Passed
                ? "Took a look — this is clean, no blockers from me. Good to go."
                : result.Status == GateStatus.Failed
                    ? "Reviewed it — can't sign off on this yet, I've flagged the blockers."
                    : "Reviewed it — a few things to tighten up before this lands (details attached).",
            fromRoleId: reviewer.Id, artifactRefs: new[] { report.Id });
        _roles.SetStatus(mission.WorkspaceId, reviewer.Id,
            result.Status == GateStatus.Passed ? RoleStatus.Complete : RoleStatus.Failed);

        // Any non-Passed status blocks the mission. A passing review on a later round does not
        // unblock it here; EvaluateReadiness does.
        if (result.Status != GateStatus.Passed)
        {
            _missions.SetStatus(missionId, MissionStatus.Blocked);
        }

        return gate;
    }

    public TestGate RequestTests(string missionId, string builderSessionId)
    {
        var mission = _missions.Require(missionId);
        var director = RequireRole(missionId, RoleKind.Director);
        var tester = RequireRole(missionId, RoleKind.Tester);
        _ = RequireRole(missionId, RoleKind.Builder);
        _roles.SetStatus(mission.WorkspaceId, tester.Id, RoleStatus.Running);
        _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.TestRequest,
            "Test", $"@{tester.Name} can you run the suite against this?", fromRoleId: director.Id, toRoleId: tester.Id);
        _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.Answer,
            "Ack", "Sure — I'll track down the project's test suite and run it end to end, then report back what passed and what didn't. Kicking it off now.",
            fromRoleId: tester.Id, toRoleId: director.Id);
        _missions.SetStatus(missionId, MissionStatus.TestReady);
        return _testGates.Create(mission.WorkspaceId, mission.LaunchId, missionId, tester.Id, builderSessionId, "tester-selected");
    }

    public TestGate SubmitTestResult(string missionId, TestResult result)
    {
        var mission = _missions.Require(missionId);
        var tester = RequireRole(missionId, RoleKind.Tester);
        var gate = _testGates.LatestForTask(missionId)
                   ?? throw new InvalidOperationException("No test gate to submit. Call RequestTests first.");

        var output = _artifacts.Create(mission.WorkspaceId, mission.LaunchId, missionId, null, tester.Id,
            ArtifactType.TestOutput, "Test output", result.Output);
        _testGates.Submit(gate.Id, result.Status, result.Output);

        _messages.Send(mission.WorkspaceId, mission.LaunchId, missionId, MessageType.TestResult,
            $"Tests {result.Status}",
            result.Status == GateStatus.Failed
                ? "Heads up — the suite's failing, full output's attached."
                : "All tests are passing — green across the board.",
            fromRoleId: tester.Id, artifactRefs: new[] { output.Id });
        _roles.SetStatus(mission.WorkspaceId, tester.Id,
            result.Status == GateStatus.Failed ? RoleStatus.Failed : RoleStatus.Complete);

        // Only Failed blocks, matching the pass rule in the gate loop.
        if (result.Status == GateStatus.Failed)
            _missions.SetStatus(missionId, MissionStatus.Blocked);

        return gate;
    }

    public bool EvaluateReadiness(string missionId)
    {
        var task = _missions.Require(missionId);
        var review = _reviews.LatestForTask(missionId);
        var tests = _testGates.LatestForTask(missionId);

        // A missing gate counts as satisfied, so a crew with no reviewer or no tester can still
        // reach AwaitingOperator.
        var reviewOk = review is null || review.Status == GateStatus.Passed;
        // A recorded SkipTests decision overrides a failing or pending test gate, but it never
        // overrides the review gate.
        var testsOk = (tests is null || tests.Status == GateStatus.Passed) ||
                      _decisions.HasDecision(missionId, DecisionKind.SkipTests);

        // This is the only place in this class that moves a mission to AwaitingOperator on the
        // success path. ApproveMerge requires that status.
        if (reviewOk && testsOk)
        {
            _missions.SetStatus(missionId, MissionStatus.AwaitingOperator);
            _events.Record("swarm.awaiting_operator", "Review + tests satisfied; awaiting operator decision.",
                task.WorkspaceId, task.LaunchId, missionId);
        }

        return reviewOk && testsOk;
    }

    /// <summary>
    /// Why automatic delivery can't proceed, or null when it can: it needs a real repository,
    /// the verified integration worktree on the mission branch with its recorded commit, no
    /// uncommitted changes, and a HEAD that hasn't moved since verification.
    /// </summary>
    public async Task<string?> AutomaticDeliveryProblemAsync(string missionId, CancellationToken ct = default)
    {
        var mission = _missions.Require(missionId);
        var repoPath = ResolveLaunch(mission)?.RepoPath ?? mission.RepoPath;
        // Checks run from cheapest to most specific: repository, then integration record and
        // recorded head, then a clean worktree, then an unmoved HEAD. The first problem found is
        // returned.
        if (string.IsNullOrWhiteSpace(repoPath) || !await _git.IsRepoAsync(repoPath, ct))
            return "Automatic delivery requires a real repository.";

        var integration = IntegrationWorktree(mission);
        if (integration is null || !Directory.Exists(integration.Path) ||
            integration.BranchName != mission.MissionBranch || string.IsNullOrWhiteSpace(mission.MissionBranchHead))
        {
            return "The verified integration branch or its recorded commit is missing. Run verification again before delivery.";
        }

        if (await _git.IsDirtyAsync(integration.Path, ct))
            return "The integration worktree changed after verification. Commit and verify the new candidate before delivery.";

        var currentHead = await _git.HeadShaAsync(integration.Path, ct);
        // SHAs are compared ordinally. Any commit after verification blocks delivery until review
        // and tests run again.
        if (!string.Equals(currentHead, mission.MissionBranchHead, StringComparison.Ordinal))
            return "The integration branch moved after verification. Run review and tests on the current commit before delivery.";

        return null;
    }

    public async Task<(string WorktreePath, string ExpectedTargetHead, string ExpectedSourceHead)> AutomaticDeliveryCandidateAsync(string missionId, CancellationToken ct = default)
    {
        var problem = await AutomaticDeliveryProblemAsync(missionId, ct);
        if (problem is not null) throw new InvalidOperationException(problem);

        var mission = _missions.Require(missionId);
        var repoPath = ResolveLaunch(mission)?.RepoPath ?? mission.RepoPath;
        // The target's HEAD is captured now so the merge can refuse to proceed if the target moves
        // before it runs. The target is the branch the merge lands on: the integration's base, or
        // the checked-out one.
        var integration = IntegrationWorktree(mission)!;
        var expectedTargetHead = string.IsNullOrWhiteSpace(integration.BaseBranch) ? await _git.HeadShaAsync(repoPath, ct)
            : await _git.ResolveCommitAsync(repoPath, "refs/heads/" + integration.BaseBranch.Trim(), ct);
        if (string.IsNullOrWhiteSpace(expectedTargetHead)) throw new InvalidOperationException("Cannot resolve the delivery target commit.");
        return (integration.Path, expectedTargetHead, mission.MissionBranchHead!);
    }

    public async Task<PullRequestRecord> EnsurePullRequestAsync(string missionId, CancellationToken ct = default)
    {
        ClearDeliveryError(missionId);
        var existing = _pullRequests.Latest(missionId);
        // A PR that isn't Closed (open, branch-ready or merged) is returned as-is, so repeated
        // requests never open a duplicate.
        if (existing is not null && existing.Status is not Models.PullRequestStatus.Closed) return existing;

        var mission = _missions.Require(missionId);
        var repoPath = ResolveLaunch(mission)?.RepoPath ?? mission.RepoPath;

        var integration = IntegrationWorktree(mission);
        var branch = integration?.BranchName ?? MissionBranchOf(mission);
        // Target fallback order: explicit target, then the recorded base, then the worktree's
        // base, then "main".
        var target = mission.TargetBranch ?? mission.BaseBranch ?? integration?.BaseBranch ?? "main";
        // PR body fallback order: the latest builder summary, then the plan objective, then the
        // brief, then the title.
        var body = _artifacts.ByTask(missionId).LastOrDefault(a => a.Type == ArtifactType.Summary && a.Title == "Builder summary")?.Content
                ?? _plans.Latest(missionId)?.Objective ?? mission.Brief ?? mission.Title;

        _events.Record("swarm.delivery.pr.requested",
            $"Operator requested PR: {branch} → {target}.", mission.WorkspaceId, mission.LaunchId, missionId);
        var pr = await _pullRequests.CreateAsync(mission.WorkspaceId, missionId, mission.LaunchId, repoPath,
            branch, target, mission.Title, body, ct);
        _events.Record(pr.Status == PullRequestStatus.Open ? "swarm.delivery.pr.opened" : "swarm.delivery.pr.branch_ready",
            pr.Status == PullRequestStatus.Open
                ? $"PR opened ({branch} → {target}): {pr.PrUrl}"
                : $"Mission branch {branch} ready for a PR into {target} (no remote/gh to push automatically).",
            mission.WorkspaceId, mission.LaunchId, missionId);

        var director = _roles.OfKind(missionId, RoleKind.Director);
        if (director is not null)
        {
            PostDirector(mission, director, pr.Status == PullRequestStatus.Open ? "PR opened" : "Mission branch ready",
                pr.Status == PullRequestStatus.Open
                    ? $"Pushed `{branch}` and opened a pull request against `{target}`: {pr.PrUrl}"
                    : $"The mission branch `{branch}` is ready locally — push it and open a PR against `{target}` when you're ready (no remote/`gh` available to do it automatically). Nothing has left this machine.");
        }
        return pr;
    }

    /// <summary>Marks this mission's most recent PR Closed when it hasn't already merged or been
    /// closed — "Request changes"/"Discard" from the gate card, so the PR the operator rejected
    /// doesn't keep showing as open. Returns the closed PR, or null if there was nothing to close.</summary>
    private PullRequestRecord? CloseUnmergedPr(string missionId)
    {
        var pr = _pullRequests.Latest(missionId);
        // Merged and already-closed PRs are left untouched. Null means nothing was closed.
        return pr is null || pr.Status is Models.PullRequestStatus.Merged or Models.PullRequestStatus.Closed
            ? null
            : _pullRequests.MarkClosed(pr.Id);
    }

    /// <summary>
    /// Reflects a PR observed merged on GitHub: marks the PR record merged and the mission
    /// Merged, and the Director tells the operator. No-op on an unknown PR or one already merged.
    /// </summary>
    public Mission? ReflectRemotePrMerged(string prId)
    {
        var record = _pullRequests.Get(prId);
        // Idempotent: a repeat notice for an already merged PR changes nothing and returns null.
        if (record is null || record.Status == PullRequestStatus.Merged) return null;

        _pullRequests.MarkMerged(record.Id);
        var task = _missions.Require(record.MissionId);
        if (task.Status != MissionStatus.Merged) _missions.SetStatus(task.Id, MissionStatus.Merged);

        var director = _roles.OfKind(task.Id, RoleKind.Director);
        if (director is not null)
        {
            _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Complete);
            PostDirector(task, director, "Merged on GitHub ✓",
                $"Your pull request for \"{task.Title}\" was merged on GitHub — marking this card done. Pull `{record.TargetBranch}` locally to get the change.");
        }
        return _missions.Require(task.Id);
    }

    /// <summary>Reflects a PR closed on GitHub without merging: marks the PR record closed, blocks
    /// an in-flight mission, and the Director asks the operator what's next. No-op on an unknown
    /// PR or one already merged or closed.
    /// </summary>
    public Mission? ReflectRemotePrClosed(string prId)
    {
        var record = _pullRequests.Get(prId);
        // Idempotent: only an open or branch-ready PR is closed and reflected.
        if (record is null || record.Status is PullRequestStatus.Merged or PullRequestStatus.Closed) return null;

        _pullRequests.MarkClosed(record.Id);
        var task = _missions.Require(record.MissionId);
        if (task.Status is MissionStatus.Running or MissionStatus.ReviewReady or MissionStatus.TestReady
            or MissionStatus.Blocked or MissionStatus.AwaitingOperator && task.Status != MissionStatus.Blocked)
            _missions.SetStatus(task.Id, MissionStatus.Blocked);

        var director = _roles.OfKind(task.Id, RoleKind.Director);
        if (director is not null)
        {
            _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Waiting);
            PostDirector(task, director, "PR closed on GitHub",
                $"Heads up — the pull request for \"{task.Title}\" was closed on GitHub without merging. Nothing landed; the branch `{record.Branch}` is still here. Tell me what's next — revise the approach, re-run, or drop it.");
        }
        return _missions.Require(task.Id);
    }

    // ----- Operator decision + delivery ----------------------------------------

    public async Task<Mission> SubmitOperatorDecisionAsync(string missionId, DecisionKind decision, string? reason = null,
        CancellationToken ct = default, bool squash = true, string? message = null, string? expectedTargetHead = null, string? expectedSourceHead = null)
    {
        var task = _missions.Require(missionId);
        // Every decision is recorded before it is acted on, including ones that throw or do
        // nothing. EvaluateReadiness relies on the recorded SkipTests.
        _decisions.Record(task.WorkspaceId, task.LaunchId, missionId, decision, reason);

        var director = _roles.OfKind(missionId, RoleKind.Director);

        switch (decision)
        {
            case DecisionKind.ApproveMerge:
                // Merge is only allowed after the gates have put the mission at AwaitingOperator.
                if (task.Status != MissionStatus.AwaitingOperator)
                    throw new InvalidOperationException("Cannot approve merge: mission is not awaiting operator (review/test gates not satisfied).");
                await ApproveAndMergeAsync(task, director, squash, message, ct, expectedTargetHead, expectedSourceHead); break;
            case DecisionKind.RequestChanges:
                _missions.SetStatus(missionId, MissionStatus.Blocked);
                var closedPr = CloseUnmergedPr(missionId);
                if (director is not null)
                {
                    _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Waiting);
                    PostDirector(task, director, "Sent back", closedPr is null
                        ? "Sent back, nothing merged. Tell me what to change for another pass."
                        : $"Closed the PR without merging — nothing landed. The branch `{closedPr.Branch}` is intact, so tell me what to change and I'll take another pass.");
                }
                break;
            case DecisionKind.DiscardAttempt:
                _events.Record("swarm.delivery.discarded", $"Operator discarded the mission; removing Vellera-owned worktrees/branches under {MissionPrefixOf(task)}.", task.WorkspaceId, task.LaunchId, missionId);
                var closedOnDiscard = CloseUnmergedPr(missionId);
                await DiscardWorktreesAsync(task, ct);
                _missions.SetStatus(missionId, MissionStatus.Rejected);
                if (director is not null)
                {
                    _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Waiting);
                    PostDirector(task, director, "Discarded", closedOnDiscard is null
                        ? "Discarded — nothing merged, branch's gone. Point me at a fresh take whenever."
                        : "Closed the PR and discarded the attempt — nothing merged, branch's gone. Point me at a fresh take whenever.");
                }
                break;
            case DecisionKind.Rerun:
                // A rerun only runs from Blocked or AwaitingOperator. In any other state the
                // decision is recorded but nothing starts.
                if (IsRerunnable(task.Status))
                    _runner.Run(missionId, token => RerunAsync(missionId, token));
                break;
            case DecisionKind.Cancel:
                // Both runner keys are cancelled, because direct one-off asks run under
                // "<id>:direct" separately from the main crew run.
                _runner.Cancel(missionId);
                _runner.Cancel(missionId + ":direct");
                // Missions already Approved, Merged, Rejected, Failed or Canceled, or
                // AwaitingOperator, keep their status. Only in-flight states become Canceled.
                if (task.Status is MissionStatus.Draft or MissionStatus.Planned
                    or MissionStatus.Running or MissionStatus.ReviewReady or MissionStatus.TestReady or MissionStatus.Blocked)
                    _missions.SetStatus(missionId, MissionStatus.Canceled);
                MarkCrewStopped(task);
                if (director is not null)
                {
                    _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Idle);
                    PostDirector(task, director, "Stopped", "Stopped the crew — nothing else will run. Tell me what's next whenever you're ready.");
                }
                break;
            case DecisionKind.SkipTests:
                // Re-evaluating right after recording SkipTests lets a test-blocked mission reach
                // AwaitingOperator immediately.
                EvaluateReadiness(missionId); break;
        }

        return _missions.Require(missionId);
    }

    /// <summary>
    /// Merges the mission's integration branch into its target, then removes the mission's
    /// worktrees and branches. A failed merge leaves everything intact and records the error
    /// for the operator; a failed cleanup after a successful merge is only logged.
    /// </summary>
    private async Task ApproveAndMergeAsync(Mission task, AgentRole? director, bool squash, string? message, CancellationToken ct,
        string? expectedTargetHead = null, string? expectedSourceHead = null)
    {
        // Approved is set first. A failed merge then goes through SetDeliveryError, which puts the
        // mission back at AwaitingOperator so the operator can retry.
        _missions.SetStatus(task.Id, MissionStatus.Approved);

        var repoPath = ResolveLaunch(task)?.RepoPath;
        var worktrees = _worktrees.ByTask(task.Id);
        var integration = IntegrationWorktree(task);
        // The merge target prefers the integration worktree's base over the mission's recorded
        // branches.
        var target = integration?.BaseBranch ?? task.BaseBranch ?? task.TargetBranch ?? "base";
        _events.Record("swarm.delivery.merge.requested",
            $"Operator requested merge: {integration?.BranchName ?? MissionBranchOf(task)} → {target} " +
            $"(strategy={(squash ? "squash" : "no-ff")}, protected={IsProtectedBranch(target)}).",
            task.WorkspaceId, task.LaunchId, task.Id);

        ClearDeliveryError(task.Id);

        if (!string.IsNullOrWhiteSpace(repoPath))
        {
            if (integration is null)
            {
                _events.Record("swarm.delivery.merge.failed", "Cannot merge: the mission integration worktree record is missing. No branch was merged or removed.", task.WorkspaceId, task.LaunchId, task.Id);
                SetDeliveryError(task.Id, "Cannot merge: the mission integration worktree record is missing. No branch was merged or removed.");
                return;
            }
            if (integration is not null)
            {
                // The commit carries the caller's message, falling back to one built from the
                // mission.
                var commitMessage = string.IsNullOrWhiteSpace(message) ? DeliveryCommitMessage(task) : message.Trim();
                // The expected heads let the merge refuse if either branch moved after the
                // operator saw the candidate.
                var merge = await _git.MergeAsync(repoPath, integration.BranchName, ct, squash, commitMessage, target, expectedTargetHead, expectedSourceHead);
                if (!merge.Merged)
                {
                    _events.Record("swarm.delivery.merge.failed", merge.Detail, task.WorkspaceId, task.LaunchId, task.Id);
                    SetDeliveryError(task.Id, merge.Detail);
                    if (director is not null)
                        PostDirector(task, director, "Couldn't merge", merge.Detail +
                            $" The mission branch `{integration.BranchName}` is intact — fix it and merge again, or choose another option.");
                    return;
                }
                _missions.SetStatus(task.Id, MissionStatus.Merged);
                // Cleanup only AFTER a successful merge. Failure here is non-fatal: the change
                // is already landed, and the cleanup can be retried.
                try
                {
                    // Non-integration worktrees are removed first and the integration worktree
                    // last. The branch prune then sweeps everything under the mission prefix.
                    foreach (var wt in worktrees.Where(w => w.Id != integration.Id))
                    {
                        _worktrees.SetStatus(wt.Id, WorktreeStatus.Merged);
                        await _git.RemoveWorktreeAsync(repoPath, wt.Path, ct);
                    }
                    _worktrees.SetStatus(integration.Id, WorktreeStatus.Merged);
                    await _git.RemoveWorktreeAsync(repoPath, integration.Path, ct);
                    await _git.PruneTaskAsync(repoPath, MissionPrefixOf(task), ct);
                }
                catch (Exception ex)
                {
                    _events.Record("swarm.delivery.cleanup.failed",
                        $"The mission merged successfully; leftover worktree cleanup can be retried: {ex.Message}",
                        task.WorkspaceId, task.LaunchId, task.Id);
                }
            }
        }
        else
        {
            // With no repository, worktree records are only marked Merged. Nothing is removed from
            // disk.
            foreach (var wt in worktrees)
                _worktrees.SetStatus(wt.Id, WorktreeStatus.Merged);
        }

        _missions.SetStatus(task.Id, MissionStatus.Merged);
        _events.Record("swarm.delivery.merged",
            $"Operator merged: {integration?.BranchName ?? task.Id} → {target} (strategy={(squash ? "squash" : "no-ff")}).",
            task.WorkspaceId, task.LaunchId, task.Id);
        if (director is not null)
        {
            _roles.SetStatus(task.WorkspaceId, director.Id, RoleStatus.Complete);
            PostDirector(task, director, "Merged ✓", $"Merged \"{task.Title}\" into the base branch.");
        }
    }

    private async Task DiscardWorktreesAsync(Mission task, CancellationToken ct)
    {
        var repoPath = ResolveLaunch(task)?.RepoPath;
        foreach (var wt in _worktrees.ByTask(task.Id))
        {
            _worktrees.SetStatus(wt.Id, WorktreeStatus.Discarded);
            if (!string.IsNullOrWhiteSpace(repoPath))
                await _git.RemoveWorktreeAsync(repoPath, wt.Path, ct);
        }
        if (!string.IsNullOrWhiteSpace(repoPath))
            await _git.PruneTaskAsync(repoPath, MissionPrefixOf(task), ct);
    }

    /// <summary>
    /// Operator-initiated "Clean up": deletes the selected leftover mission/role worktrees and
    /// their Vellera-owned branches. Never a protected branch; skips — does not silently delete —
    /// a worktree with uncommitted changes unless the operator confirmed it.
    /// </summary>
    public async Task<CleanupResult> CleanupAsync(string missionId, CleanupOptions opts, bool confirmedDirty = false, CancellationToken ct = default)
    {
        var task = _missions.Require(missionId);
        var repoPath = ResolveLaunch(task)?.RepoPath;
        var removed = new List<string>(); var skipped = new List<string>(); var errors = new List<string>();
        _events.Record("swarm.delivery.cleanup.requested", $"Cleanup requested for {MissionPrefixOf(task)} (roleWorktrees={opts.RoleWorktrees}, roleBranches={opts.RoleBranches}, missionWorktree={opts.MissionWorktree}, missionBranch={opts.MissionBranch}).", task.WorkspaceId, task.LaunchId, missionId);
        if (string.IsNullOrWhiteSpace(repoPath)) { _events.Record("swarm.delivery.cleanup.succeeded", "No repo on disk — nothing to clean.", task.WorkspaceId, task.LaunchId, missionId); return new CleanupResult(removed, skipped, errors); }

        var integration = IntegrationWorktree(task);

        async Task TryRemove(Worktree wt)
        {
            try
            {
                // Warn before deleting uncommitted work.
                if (Directory.Exists(wt.Path) && !confirmedDirty && await _git.IsDirtyAsync(wt.Path, ct))
                { skipped.Add($"worktree {wt.BranchName} (uncommitted changes — confirm to delete)"); return; }
                await _git.RemoveWorktreeAsync(repoPath!, wt.Path, ct);
                _worktrees.SetStatus(wt.Id, WorktreeStatus.Discarded);
                removed.Add($"worktree {wt.BranchName}");
            }
            catch (Exception ex) { errors.Add($"worktree {wt.BranchName}: {Trim(ex.Message, 120)}"); }
        }

        async Task TryDropBranch(string branch)
        {
            // Only branches under "vellera/" are deleted, and never a protected name even with
            // that prefix.
            if (!IsVelleraOwned(branch) || IsProtectedBranch(branch)) { skipped.Add($"branch {branch} (not a Vellera-owned temp branch)"); return; }
            try { await _git.DeleteBranchAsync(repoPath!, branch, ct); removed.Add($"branch {branch}"); }
            catch (Exception ex) { errors.Add($"branch {branch}: {Trim(ex.Message, 120)}"); }
        }

        // Role worktrees/branches (everything but the integration worktree).
        var worktrees = _worktrees.ByTask(missionId);
        // With no integration worktree, every worktree counts as a role worktree.
        foreach (var wt in worktrees.Where(w => integration is null || w.Id != integration.Id))
        {
            if (opts.RoleWorktrees) await TryRemove(wt);
            if (opts.RoleBranches) await TryDropBranch(wt.BranchName);
        }
        // Mission worktree + its branch (the worktree goes FIRST so the branch can go too).
        if (integration is not null)
        {
            if (opts.MissionWorktree) await TryRemove(integration);
            if (opts.MissionBranch) await TryDropBranch(integration.BranchName);
        }
        // A run with skips but no errors is logged as succeeded.
        _events.Record(errors.Count == 0 ? "swarm.delivery.cleanup.succeeded" : "swarm.delivery.cleanup.failed", $"Cleanup of {MissionPrefixOf(task)}: removed {removed.Count}, skipped {skipped.Count}, errors {errors.Count}.", task.WorkspaceId, task.LaunchId, missionId);
        return new CleanupResult(removed, skipped, errors);
    }

    /// <summary>
    /// Records a failed delivery on the mission and parks it at AwaitingOperator, so the
    /// operator sees the failure where the delivery choice is made.
    /// </summary>
    private void SetDeliveryError(string missionId, string detail)
    {
        var task = _missions.Require(missionId);
        task.DeliveryError = detail;
        // Status is assigned directly and saved together with the error in one update, rather than
        // through SetStatus.
        task.Status = MissionStatus.AwaitingOperator;
        _missions.Update(task);
    }

    private void ClearDeliveryError(string missionId)
    {
        var task = _missions.Require(missionId);
        // No write happens when there is no error to clear.
        if (task.DeliveryError is null) return;

        task.DeliveryError = null;
        _missions.Update(task);
    }

    /// <summary>The operator keeps the mission branch as-is — nothing merged or deleted.</summary>
    public Mission KeepMissionBranch(string missionId)
    {
        var task = _missions.Require(missionId);
        ClearDeliveryError(missionId);
        _events.Record("swarm.delivery.kept", $"Operator kept the mission branch {MissionBranchOf(task)} (nothing merged or deleted).",
            task.WorkspaceId, task.LaunchId, missionId);
        var director = _roles.OfKind(missionId, RoleKind.Director);
        if (director is not null)
            PostDirector(task, director, "Mission branch kept",
                $"Keeping `{MissionBranchOf(task)}` as-is — nothing merged or deleted. It's here whenever you want to create a PR, merge, or clean up.");
        return _missions.Require(missionId);
    }

    /// <summary>The delivery commit message when the operator didn't write one: the mission title
    /// as the subject, then what changed, why, and how it was verified.</summary>
    private string DeliveryCommitMessage(Mission mission)
    {
        var subject = string.IsNullOrWhiteSpace(mission.Title) ? "Deliver mission" : mission.Title.Trim();
        var lines = new List<string>();

        var changed = _artifacts.ByTask(mission.Id)
            .Where(a => a.Type == ArtifactType.Summary && a.Title.Equals("Builder summary", StringComparison.OrdinalIgnoreCase))
            .LastOrDefault()?.Content;
        if (string.IsNullOrWhiteSpace(changed))
        {
            // Card titles are a fallback only when there is no builder summary. Archived cards,
            // blank titles and titles equal to the subject are dropped, and duplicates are removed
            // case-insensitively.
            var cardTitles = (_board?.ByCard(mission.Id) ?? Enumerable.Empty<BoardCard>())
                .Where(c => !c.Archived)
                .Select(c => c.Title.Trim())
                .Where(t => t.Length > 0 && !string.Equals(t, subject, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            changed = string.Join("; ", cardTitles);
        }
        if (!string.IsNullOrWhiteSpace(changed))
            lines.Add("- What changed: " + CommitLine(changed));

        var why = string.IsNullOrWhiteSpace(mission.Brief) ? null : CommitLine(mission.Brief);
        if (!string.IsNullOrWhiteSpace(why) && !string.Equals(why, subject, StringComparison.OrdinalIgnoreCase))
            lines.Add("- Why: " + why);

        var verification = new List<string>();
        var review = _reviews.LatestForTask(mission.Id);
        if (review is not null)
            verification.Add("review " + review.Status.ToString().ToLowerInvariant().Replace('_', ' '));
        var tests = _testGates.LatestForTask(mission.Id);
        if (tests is not null)
            verification.Add("tests " + tests.Status.ToString().ToLowerInvariant().Replace('_', ' '));
        if (verification.Count > 0)
            lines.Add("- Verification: " + string.Join("; ", verification) + ".");

        // This guarantees the body is never empty.
        if (lines.Count == 0)
            lines.Add("- What changed: " + subject);

        return subject + "\n\n" + string.Join("\n", lines);
    }

    /// <summary>Collapses all whitespace (newlines included) to single spaces.</summary>
    private static string CommitLine(string value) =>
        string.Join(" ", value.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)).Trim();

    // ----- Helpers --------------------------------------------------------------

    private void PostDirector(Mission task, AgentRole director, string subject, string body)
    {
        _messages.Send(task.WorkspaceId, task.LaunchId, task.Id, MessageType.Answer,
            subject, body, fromRoleId: director.Id);
    }

    /// <summary>
    /// Cancel interrupts whatever agent hand is mid-task: anyone Running/Waiting/Assigned
    /// stops (cooperatively — the runtime throws on cancel) and lands back in Idle rather than
    /// being marked Failed/Blocked, since stopping on demand isn't a failure.
    /// </summary>
    private void MarkCrewStopped(Mission task)
    {
        foreach (var r in _roles.ByTask(task.Id))
            if (r.Status is RoleStatus.Running or RoleStatus.Waiting or RoleStatus.Assigned)
                _roles.SetStatus(task.WorkspaceId, r.Id, RoleStatus.Idle);
    }

    /// <summary>Where the Director's status settles once a message is handled: approved or merged
    /// tasks go to Complete, rejected, failed or canceled ones to Idle, Draft and Planned ones keep
    /// the prior status; everything else goes back to waiting on the line.</summary>
    private static RoleStatus RestPosture(Mission task, RoleStatus prior) =>
        task.Status switch
        {
            MissionStatus.Approved or MissionStatus.Merged => RoleStatus.Complete,
            MissionStatus.Rejected or MissionStatus.Failed or MissionStatus.Canceled =>
                RoleStatus.Idle,
            MissionStatus.Draft or MissionStatus.Planned => prior,
            _ => RoleStatus.Waiting
        };

    private AgentJob JobFor(AgentRole role, Mission task, string workingDir, string context = "")
    {
        var repoPath = ResolveLaunch(task)?.RepoPath ?? "";
        // An empty working directory means the agent runs in the repo root.
        var dir = string.IsNullOrWhiteSpace(workingDir) ? repoPath : workingDir;
        // Fold in the operator's directives posted since kickoff, so a re-run honors agent
        // messages as real instructions rather than answering with generic status filler.
        var directives = GatherDirectives(task.Id);
        // Directives are appended after the caller's context. TrimStart only matters when the
        // context was empty.
        var fullContext = string.IsNullOrWhiteSpace(directives)
            ? context
            : (context + "\n\nUSER DIRECTIVES (the operator added these after kickoff — honor them):\n" + directives).TrimStart();
        // A tester's own web host binds to loopback on a free port.
        IReadOnlyDictionary<string, string>? extraEnv = role.Role == RoleKind.Tester
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["ASPNETCORE_URLS"] = "http://127.0.0.1:0" }
            : null;
        return new AgentJob(role.Name, role.Model, role.SystemPrompt, repoPath, dir, fullContext,
            AgentJob.WorktreeIsolated(workingDir, repoPath), task.WorkspaceId, task.Id, role.Id, extraEnv);
    }

    /// <summary>The operator's own follow-ups posted to the Director (plain user messages with no
    /// sending role), as context lines for an in-flight/re-run crew.</summary>
    private string GatherDirectives(string missionId)
    {
        var lines = _messages.ByTask(missionId)
            .Where(m => m.FromRoleId is null && m.Type == MessageType.Question && m.Subject == "Message to Director")
            .Select(m => "- " + m.Body.Trim())
            .Where(s => s.Length > 2)
            .ToList();
        return string.Join("\n", lines);
    }

    private static string BuildContext(string plan, string scoutFindings)
    {
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(plan)) sb.AppendLine("PLAN:").AppendLine(plan).AppendLine();
        if (!string.IsNullOrWhiteSpace(scoutFindings)) sb.AppendLine("SCOUT FINDINGS:").AppendLine(scoutFindings);
        return sb.ToString();
    }

    /// <summary>Live progress facts the Director's reply uses instead of guessing: task status,
    /// crew, gate results, and the latest build summary.</summary>
    private string BuildStatusContext(string missionId)
    {
        var task = _missions.Require(missionId);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Task status: {task.Status}.");
        var roles = _roles.ByTask(missionId);
        sb.AppendLine("Crew: " + string.Join(", ", roles.Select(r => $"{r.Name} ({r.Status})")));
        var gate = _reviews.LatestForTask(missionId);
        if (gate is not null) sb.AppendLine($"Review gate: {gate.Status}.");
        var tests = _testGates.LatestForTask(missionId);
        if (tests is not null) sb.AppendLine($"Test gate: {tests.Status}.");
        var lastBuild = _artifacts.ByTask(missionId).LastOrDefault(a => a.Type == ArtifactType.Summary && a.Title == "Builder summary");
        if (lastBuild is not null) sb.AppendLine($"Latest build: {Trim(lastBuild.Content, 600)}");
        return sb.ToString();
    }

    private static string PlanLine(string plan) => string.IsNullOrWhiteSpace(plan)
        ? "**Plan's set** — crew's moving. Breakdown's on the board."
        : $"**Plan's set** — here's the approach:\n\n{plan.Trim()}\n\nFull breakdown's on the board.";

    private static string ReviewFeedback(ReviewResult r)
    {
        // Required changes take precedence. Without them, risks are appended to the summary.
        // Otherwise the summary is used alone, up to 400 characters.
        if (r.RequiredChanges.Count > 0) return string.Join("; ", r.RequiredChanges);
        if (r.Risks.Count > 0) return Trim(r.Summary, 300) + " (watch: " + string.Join("; ", r.Risks) + ")";
        return Trim(r.Summary, 400);
    }

    private static string Trim(string? s, int max)
    {
        s = (s ?? "").Trim();
        // Truncation keeps the first max characters and adds an ellipsis, so the result can be max
        // + 1 long. With max = 5, "abcdefgh" becomes "abcde…". Null becomes "".
        return s.Length <= max ? s : s[..max] + "…";
    }

    /// <summary>Derive a short, clean title from an operator prompt — its first line / first
    /// sentence — so the board, sidebar, and mission card don't show a whole paragraph.</summary>
    private static string Headline(string text)
    {
        var t = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // The headline is cut at the first ". " only when it falls within the first 70 characters.
        // A stop at index 0 is ignored.
        var stop = t.IndexOf(". ", StringComparison.Ordinal);
        if (stop > 0 && stop < 70) t = t[..stop];
        // Over 70 characters the headline becomes the first 67 plus an ellipsis, for 68 in total.
        return t.Length > 70 ? t[..67].TrimEnd() + "…" : t;
    }

    /// <summary>
    /// The builder's in-flight progress line — a fixed, honest marker.
    /// </summary>
    private static string BuildHeartbeat(Mission task, string? scope) =>
        "Heads-down on this…";

    /// <summary>An agent's output flattened to one line, trimmed — for one-line progress updates.</summary>
    private static string Digest(string? s, int max)
    {
        // All non-empty lines are joined with spaces, with leading list and heading markers
        // stripped. For example, "# Title\n- item" becomes "Title item".
        var joined = string.Join(" ", (s ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim().TrimStart('-', '*', '#', ' ')).Where(l => l.Length > 0));
        // Empty or whitespace-only output gets a fixed fallback line instead of an empty message.
        return string.IsNullOrWhiteSpace(joined) ? "Notes are in my findings." : Trim(joined, max);
    }

    private AgentRole RequireRole(string missionId, RoleKind kind) =>
        _roles.OfKind(missionId, kind)
        ?? throw new InvalidOperationException($"Task '{missionId}' has no {kind} role. Call CreateSwarmRoles first.");

    /// <summary>The launch's saved team, or the built-in baseline (a Director, a Builder, a
    /// Reviewer, and a Tester, named and prompted from the preset's role templates where given)
    /// when the launch carries none. A saved team always gets exactly one Director up front.</summary>
    private IReadOnlyList<TeamMemberSpec> ResolveTeam(Mission mission)
    {
        var saved = TeamSpecJson.Parse(ResolveLaunch(mission)?.TeamJson);
        // A saved team is used as given, except that it is forced to lead with exactly one
        // Director.
        if (saved.Count > 0) return EnsureLead(saved);

        var templates = ResolveRoleTemplates(mission);
        var roles = new List<TeamMemberSpec>();
        // The baseline crew has no Scout, so RunScoutsAsync is a no-op for it.
        foreach (var kind in new[] { RoleKind.Director, RoleKind.Builder, RoleKind.Reviewer, RoleKind.Tester })
        {
            var (name, prompt) = templates.TryGetValue(kind, out var playbook) ? playbook : DefaultRole(kind);
            var model = ModelFor(mission, AgentProvider.Claude, kind);
            var provider = AgentCli.ProviderForModel(model, AgentProvider.Claude);
            roles.Add(new TeamMemberSpec(kind, name, provider, model, prompt));
        }
        return roles;
    }

    /// <summary>Puts the team's first Director (or a default one) first and drops any other
    /// Director.</summary>
    private static IReadOnlyList<TeamMemberSpec> EnsureLead(IReadOnlyList<TeamMemberSpec> team)
    {
        // The first Director in the team wins and later ones are dropped. With none, a default
        // Director is added with no name, model or prompt, so those resolve later.
        var lead = team.FirstOrDefault(m => m.Role == RoleKind.Director)
                   ?? new TeamMemberSpec(RoleKind.Director, null, AgentProvider.Claude, null, null);
        return new[] { lead }.Concat(team.Where(m => m.Role != RoleKind.Director)).ToList();
    }

    private WorkspaceLaunch? ResolveLaunch(Mission mission) =>
        mission.LaunchId is null ? null : _launches.Get(mission.LaunchId);

    /// <summary>Role names and prompts from the launch preset's role templates; a malformed
    /// template set is ignored.</summary>
    private Dictionary<RoleKind, (string Name, string Prompt)> ResolveRoleTemplates(Mission mission)
    {
        var templates = new Dictionary<RoleKind, (string Name, string Prompt)>();
        var json = ResolvePreset(mission)?.RoleTemplateJson;
        if (string.IsNullOrWhiteSpace(json)) return templates;

        try
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            foreach (var dto in JsonSerializer.Deserialize<List<RoleTemplateDto>>(json, options) ?? new List<RoleTemplateDto>())
            {
                // Unknown roles are skipped. If a role appears twice, the later template
                // overwrites the earlier one.
                if (TryParseKind(dto.Role, out var kind))
                    templates[kind] = (dto.Name ?? kind.ToString(), dto.SystemPrompt ?? "");
            }
        }
        catch (JsonException)
        {
        }
        return templates;
    }

    private LaunchPreset? ResolvePreset(Mission mission)
    {
        if (mission.LaunchId is null) return null;
        var launch = _launches.Get(mission.LaunchId);
        return launch is null ? null : _presets.Get(launch.PresetId);
    }

    private static bool TryParseKind(string? role, out RoleKind kind)
    {
        // Matching ignores case and surrounding whitespace. Null or unknown values return false.
        switch (role?.Trim().ToLowerInvariant())
        {
            case "director": kind = RoleKind.Director; return true;
            case "scout": kind = RoleKind.Scout; return true;
            case "builder": kind = RoleKind.Builder; return true;
            case "reviewer": kind = RoleKind.Reviewer; return true;
            case "tester": kind = RoleKind.Tester; return true;
            default: kind = default; return false;
        }
    }

    private static (string Name, string Prompt) DefaultRole(RoleKind kind) => kind switch
    {
        RoleKind.Director => ("Director", "You are the Director. Plan, assign, and coordinate. You never merge."),
        RoleKind.Scout => ("Scout", "You are a Scout. Investigate the codebase and gather context for the Builder. You report findings; you do not modify code."),
        RoleKind.Builder => ("Builder", "You are the Builder. Implement the plan in your worktree and produce a diff."),
        RoleKind.Reviewer => ("Reviewer", "You are the Reviewer. Inspect the diff and record a structured review."),
        RoleKind.Tester => ("Tester", "You are the Tester. Run the tests and report pass/fail."),
        _ => (kind.ToString(), "")
    };

    internal static string ModelFor(Mission mission, AgentProvider provider, RoleKind kind) =>
        OrchestrationModelRouter.Resolve(
            mission.RoleModels,
            mission.RoutingStrategy,
            mission.Weight,
            provider,
            kind);

    /// <summary>
    /// Missions with no recorded branch fall back to "vellera/&lt;id&gt;".
    /// </summary>
    private static string MissionBranchOf(Mission m) =>
        !string.IsNullOrWhiteSpace(m.MissionBranch) ? m.MissionBranch! : "vellera/" + m.Id;

    /// <summary>
    /// Builder branches follow the same scheme as the mission branch. For index 0 that is
    /// "vellera/mission/&lt;id&gt;-builder-1", or "vellera/&lt;id&gt;-b1" without a recorded
    /// branch.
    /// </summary>
    private static string BuilderBranchOf(Mission m, int index) =>
        !string.IsNullOrWhiteSpace(m.MissionBranch)
            ? $"vellera/mission/{m.Id}-builder-{index + 1}"
            : $"vellera/{m.Id}-b{index + 1}";

    /// <summary>
    /// The prefix covers the mission branch and every builder branch, so a prune under it removes
    /// them all.
    /// </summary>
    private static string MissionPrefixOf(Mission m) =>
        !string.IsNullOrWhiteSpace(m.MissionBranch) ? "vellera/mission/" + m.Id : "vellera/" + m.Id;

    private Worktree? IntegrationWorktree(Mission m)
    {
        var wts = _worktrees.ByTask(m.Id);
        var name = MissionBranchOf(m);
        // The branch-name match wins. Otherwise the first worktree is returned, which can be a
        // builder sub-worktree.
        return wts.FirstOrDefault(w => w.BranchName == name) ?? wts.FirstOrDefault();
    }

    public static bool IsVelleraOwned(string? branch) => !string.IsNullOrWhiteSpace(branch) && branch.StartsWith("vellera/", StringComparison.Ordinal);

    /// <summary>Branches the cleanup path will never delete: `main`, `master`, `develop`, and the
    /// release/hotfix families. Comparison is exact (after trimming whitespace) for the named
    /// branches — `mains`/`maintenance` are not `main`.</summary>
    public static bool IsProtectedBranch(string? branch)
    {
        if (string.IsNullOrWhiteSpace(branch)) return false;
        var b = branch.Trim();
        // Named branches match exactly and case-sensitively. The release/ and hotfix/ prefixes
        // match ignoring case.
        if (b == "main" || b == "master" || b == "develop") return true;
        if (b.StartsWith("release/", StringComparison.OrdinalIgnoreCase)) return true;
        return b.StartsWith("hotfix/", StringComparison.OrdinalIgnoreCase);
    }

    private static string Slugify(string title)
    {
        var sb = new System.Text.StringBuilder();
        var lastDash = false;
        foreach (var ch in (title ?? "").ToLowerInvariant())
        {
            // Each run of non-alphanumeric characters becomes one dash. "Fix Login Bug!" becomes
            // "fix-login-bug".
            if (char.IsLetterOrDigit(ch)) { sb.Append(ch); lastDash = false; }
            else if (!lastDash) { sb.Append('-'); lastDash = true; }
        }
        var slug = sb.ToString().Trim('-');
        // Capped at 32 characters, and re-trimmed so the cut never ends on a dash.
        if (slug.Length > 32) slug = slug[..32].Trim('-');
        // A title with no letters or digits gives "mission".
        return slug.Length == 0 ? "mission" : slug;
    }

    private sealed record BuildLoopResult(string BuilderSummary, string ReviewLine, string TestLine, int Rounds, bool Converged);

    public record CleanupOptions(bool RoleWorktrees, bool RoleBranches, bool MissionWorktree, bool MissionBranch);

    public record CleanupResult(IReadOnlyList<string> Removed, IReadOnlyList<string> Skipped, IReadOnlyList<string> Errors);

    private sealed record RoleTemplateDto(string? Role, string? Name, string? SystemPrompt);
}
