using MiviRen.Git;
using MiviRen.Models;
using MiviRen.Presets;
using MiviRen.Services;

namespace MiviRen.Coordination;

/// <summary>Inputs for creating a work card.</summary>
public record CreateWorkCardInput(
    string WorkspaceId,
    string Title,
    string? Brief = null,
    string? RepoPath = null,
    string? TargetBranch = null,
    string? CrewPresetId = null,
    MissionPriority Priority = MissionPriority.Normal,
    LaunchSafety Safety = LaunchSafety.Safe,
    IReadOnlyList<string>? AcceptanceCriteria = null,
    IReadOnlyList<string>? FocusAreas = null,
    IReadOnlyList<TeamMemberSpec>? Team = null,
    bool QuickRun = false,
    IReadOnlyDictionary<string, string>? RoleModels = null,
    OrchestrationStrategy RoutingStrategy = OrchestrationStrategy.Balanced,
    MissionWeight Weight = MissionWeight.Full,
    // The factory work item this card was stamped from, if any.
    string? FactoryWorkItemId = null);

/// <summary>
/// One mission pipeline, shared by every front door. “Create work card” (the
/// agent-team UI) and autonomous-factory intake both funnel through
/// <see cref="CreateAsync"/> — a card may be the only visible object, inside a
/// normal workspace+launch, but there is exactly one way to make one.
/// </summary>
public sealed class WorkCardService
{
    private readonly WorkspaceLauncher _launcher;
    private readonly WorkspaceLaunchService _launches;
    private readonly MissionService _missions;
    private readonly SwarmCoordinator _coordinator;
    private readonly AgentRoleService _roles;
    private readonly AgentMessageService _messages;
    private readonly WorkCardPlanService _plans;
    private readonly ApprovalRequestService _approvals;
    private readonly PullRequestService _pullRequests;
    private readonly SwarmEventService _events;
    private readonly IBackgroundRunner _runner;
    private readonly IGitService _git;

    public WorkCardService(
        WorkspaceLauncher launcher,
        WorkspaceLaunchService launches,
        MissionService missions,
        SwarmCoordinator coordinator,
        AgentRoleService roles,
        AgentMessageService messages,
        WorkCardPlanService plans,
        ApprovalRequestService approvals,
        PullRequestService pullRequests,
        SwarmEventService events,
        IBackgroundRunner runner,
        IGitService git)
    {
        _launcher = launcher;
        _launches = launches;
        _missions = missions;
        _coordinator = coordinator;
        _roles = roles;
        _messages = messages;
        _plans = plans;
        _approvals = approvals;
        _pullRequests = pullRequests;
        _events = events;
        _runner = runner;
        _git = git;
    }
    public async Task<Mission> CreateAsync(CreateWorkCardInput input, CancellationToken ct = default)
{
    var launch = _launcher.CreateLaunch(
        input.WorkspaceId,
        DefaultPresets.Team,
        new MissionInput(input.Title, input.Brief),
        input.Team,
        input.RepoPath);
    // CreateLaunch is called before any git work, so an exception here or later leaves the launch
    // behind without the card fields below.
    var mission = launch.Mission
        ?? throw new InvalidOperationException("Work-card launch did not create a mission.");

    // Resolve the drafted branch to the actual local name ("main" when there is
    // no "master"). A never-validated name would otherwise turn worktree
    // creation into a hard failure for every agent in the team.
    var targetBranch = input.TargetBranch;
    // Branch resolution runs only when a repo path was given. Without one, TargetBranch is stored
    // exactly as supplied, which may be null.
    if (!string.IsNullOrWhiteSpace(input.RepoPath))
    {
        try
        {
            targetBranch = await _git.ResolveBranchAsync(input.RepoPath!, targetBranch, ct);
        }
        catch
        {
            // Not a git checkout (or git unavailable) — keep the provided value.
        }
    }

    mission.Priority = input.Priority;
    mission.RepoPath = input.RepoPath;
    mission.TargetBranch = targetBranch;
    mission.CrewPresetId = input.CrewPresetId;
    mission.Safety = input.Safety;
    // The input lists are copied into new collections, so later changes to the caller's
    // collections do not reach the mission. Null inputs become empty collections, never null.
    mission.AcceptanceCriteria = input.AcceptanceCriteria?.ToList() ?? new();
    mission.FocusAreas = input.FocusAreas?.ToList() ?? new();
    mission.RoleModels = input.RoleModels?.ToDictionary(kv => kv.Key, kv => kv.Value) ?? new();
    mission.RoutingStrategy = input.RoutingStrategy;
    mission.Weight = input.Weight;
    mission.FactoryWorkItemId = input.FactoryWorkItemId;
    _missions.Update(mission);

    _events.Record(
        "card.created",
        $"Work card created: {mission.Title}",
        mission.WorkspaceId,
        mission.LaunchId,
        mission.Id);

    // QuickRun, or a crew preset picked for the card, starts the launch (the crew runs in the
    // background) when it has an id. A mission with no LaunchId is returned in Draft without any
    // error.
    if (input.QuickRun || !string.IsNullOrWhiteSpace(input.CrewPresetId))
    {
        var launchId = mission.LaunchId;
        if (launchId is not null)
            _launcher.StartLaunch(launchId);
    }

    return mission;
}

    /// <summary>
    /// A factory card that should begin immediately: the same launch start as the
    /// UI's quick-run, which runs the crew in the background. Only cards stamped
    /// from a factory work item may use it.
    /// </summary>
    public Mission StartFactoryWork(string missionId)
    {
        var mission = _missions.Require(missionId);
        // This check comes before any status change, so a card with no factory work item fails
        // even if it is already Ready.
        if (mission.FactoryWorkItemId is null)
            throw new InvalidOperationException(
                "Only a factory-owned card may use automatic intake dispatch.");

        // Starting is skipped unless the card is still Draft, so repeated calls are harmless and
        // return the current state.
        if (mission.Status == MissionStatus.Draft && mission.LaunchId is not null)
            _launcher.StartLaunch(mission.LaunchId);

        return _missions.Require(missionId);
    }

    // ===== Directed plan flow: plan → review → approve → execute =====

    /// <summary>
    /// Have the crew produce a plan for review. Ensures the roles exist, then
    /// asks the director for a plan.
    /// </summary>
    public async Task<Mission> PlanAsync(string missionId, CancellationToken ct = default)
    {
        var mission = _missions.Require(missionId);
        // Planning is allowed only from Draft or Planned. Any other status returns the mission as
        // it is, so a background plan request that arrives late cannot re-plan a running or merged
        // card.
        if (mission.Status is not (MissionStatus.Draft or MissionStatus.Planned))
            return mission;

        // Roles are created only when the mission has none, so planning again reuses the existing
        // crew.
        if (_roles.ByTask(missionId).Count == 0)
            _coordinator.CreateSwarmRoles(missionId);

        var director = _roles.OfKind(missionId, RoleKind.Director);

        // Open the conversation with the mission brief addressed to the director.
        if (director is not null && !_messages.ByTask(missionId).Any(m => m.Subject == "Mission"))
        {
            _messages.Send(
                mission.WorkspaceId, mission.LaunchId, missionId,
                MessageType.Question, "Mission",
                string.IsNullOrWhiteSpace(mission.Brief) ? mission.Title : mission.Brief,
                toRoleId: director.Id);
        }

        await _coordinator.CreateDirectorPlanAsync(missionId, "", ct);

        var plan = _plans.Latest(missionId);
        if (director is not null && plan is not null)
        {
            _messages.Send(
                mission.WorkspaceId, mission.LaunchId, missionId,
                MessageType.Answer, "Plan ready for review",
                $"I've drafted a plan: {plan.Objective} Review it and approve when you're happy — or send me revisions.",
                director.Id);
        }

        return _missions.Require(missionId);
    }

    public void PlanInBackground(string missionId)
        => _runner.Run(missionId, ct => PlanAsync(missionId, ct));

    public void RevisePlanInBackground(string missionId, string? notes)
        => _runner.Run(missionId, ct => RevisePlanAsync(missionId, notes, ct));

    /// <summary>Ask the crew to revise a plan that hasn't been approved yet.</summary>
    public async Task<Mission> RevisePlanAsync(string missionId, string? notes, CancellationToken ct = default)
    {
        var mission = _missions.Require(missionId);
        var latest = _plans.Latest(missionId);

        // The previous plan is rejected before re-planning, so Latest then returns the new draft.
        // A card past planning keeps its approved plan, as PlanAsync will not re-plan it.
        if (latest is not null && mission.Status is MissionStatus.Draft or MissionStatus.Planned)
            _plans.Reject(latest.Id);

        if (!string.IsNullOrWhiteSpace(notes))
        {
            _messages.Send(
                mission.WorkspaceId, mission.LaunchId, missionId,
                MessageType.Question, "Message to Director", notes);
        }

        return await PlanAsync(missionId, ct);
    }

    /// <summary>
    /// Approve the plan and let the crew start. Approval gates the plan calls
    /// for are queued up front when the launch is in safe mode.
    /// </summary>
    public Mission ApprovePlan(string missionId, string approvedBy = "operator")
    {
        var mission = _missions.Require(missionId);
        // Only a Planned mission can be approved. Any other status returns the mission unchanged,
        // so a repeat approval does not queue duplicate gates or start a second run.
        if (mission.Status != MissionStatus.Planned)
            return mission;

        var plan = _plans.Latest(missionId);
        // With no plan on record, approval still moves the launch to Running and starts execution.
        // It just queues no gates.
        if (plan is not null)
        {
            _plans.Approve(plan.Id, approvedBy);

            // Gates are queued only in Safe mode. In any other mode the plan's RequiredApprovals
            // are skipped, and the crew starts without them.
            if (mission.Safety == LaunchSafety.Safe)
            {
                foreach (var action in plan.RequiredApprovals)
                {
                    _approvals.Create(
                        mission.WorkspaceId, missionId, mission.LaunchId,
                        "director",
                        InferActionType(action), action,
                        $"The plan calls for: {action}. Approve to allow it.",
                        RiskFor(action));
                }
            }
        }

        // The launch and the mission are set to Running before the background run starts, so a
        // repeat approval already finds the mission past Planned while the coordinator begins
        // executing the plan.
        if (mission.LaunchId is not null)
            _launches.SetStatus(mission.LaunchId, LaunchStatus.Running);
        _missions.SetStatus(missionId, MissionStatus.Running);

        // Execution runs through the background runner keyed by mission id, and ApprovePlan does
        // not wait for it. The mission it returns is re-read right away and may not yet show the
        // run's progress.
        _runner.Run(missionId, ct => _coordinator.RunApprovedPlanAsync(missionId, ct));

        return _missions.Require(missionId);
    }

    /// <summary>Ask the crew to rework something that's already in review.</summary>
    public Task<Mission> RequestChangesAsync(string missionId, string? body, CancellationToken ct = default)
    {
        // A blank body is replaced with a default request, so the director always receives some
        // text.
        var note = string.IsNullOrWhiteSpace(body) ? "Please take another pass and tighten this up." : body;
        return _coordinator.ReplyAsDirectorAsync(missionId, $"Requested changes: {note}", ct);
    }

    /// <summary>Free-form conversation with the director.</summary>
    public Task<Mission> DirectorMessageAsync(string missionId, string body, CancellationToken ct = default)
        => _coordinator.ReplyAsDirectorAsync(missionId, body, ct);

    /// <summary>Final sign-off: merge the crew's work into the target branch.</summary>
    public async Task<Mission> MergeAsync(string missionId, string? reason = null,
        bool squash = true, CancellationToken ct = default,
        string? expectedTargetHead = null, string? expectedSourceHead = null)
    {
        var merged = await _coordinator.SubmitOperatorDecisionAsync(
            missionId, DecisionKind.ApproveMerge, reason, ct, squash,
            expectedTargetHead: expectedTargetHead,
            expectedSourceHead: expectedSourceHead);

        // The pull request record is marked merged only after the coordinator reports Merged, and
        // only if it is not already marked, so a repeat merge does not mark it twice.
        if (merged.Status == MissionStatus.Merged)
        {
            var record = _pullRequests.Latest(missionId);
            if (record is not null && record.Status != PullRequestStatus.Merged)
                _pullRequests.MarkMerged(record.Id);
        }

        return merged;
    }

    // ===== Operator controls =====

    public Task<Mission> DecideAsync(string missionId, DecisionKind decision,
        string? reason = null, CancellationToken ct = default)
        => _coordinator.SubmitOperatorDecisionAsync(missionId, decision, reason, ct);

    public Task<PullRequestRecord> CreatePrAsync(string missionId, CancellationToken ct = default)
        => _coordinator.EnsurePullRequestAsync(missionId, ct);

    public Mission Archive(string missionId) => _missions.Archive(missionId);

    /// <summary>Bulk-archive a workspace's finished work cards.</summary>
    public int ArchiveFinished(string workspaceId) => _missions.ArchiveFinished(workspaceId);

    public ApprovalRequest ResolveApproval(string requestId, bool approved, string resolvedBy = "operator")
        => _approvals.Resolve(requestId, approved, resolvedBy);

    public SwarmEvent AppendEvent(string missionId, string type, string message, string? payloadJson = null)
    {
        var mission = _missions.Require(missionId);
        return _events.Record(
            type, message, mission.WorkspaceId, mission.LaunchId, missionId,
            payloadJson: payloadJson);
    }

    // ===== helpers =====

    private static ApprovalActionType InferActionType(string action)
    {
        var a = action.ToLowerInvariant();
        if (a.Contains("install") || a.Contains("package") || a.Contains("dependency")) return ApprovalActionType.InstallPackage;
        if (a.Contains("push")) return ApprovalActionType.PushBranch;
        // Order matters: an action that matches several keywords takes the first matching type.
        // For example, "install and push the package" becomes InstallPackage, not PushBranch, and
        // "merge the pull request" becomes OpenPr, not MergePr.
        if (a.Contains("pull request") || a.Contains("open a pr") || a.Contains("open pr")) return ApprovalActionType.OpenPr;
        if (a.Contains("merge")) return ApprovalActionType.MergePr;
        if (a.Contains("delete") || a.Contains("remove")) return ApprovalActionType.DeleteFiles;
        // "env" is a plain substring test, so words such as "environment" or "development" also
        // map to AccessSecrets.
        if (a.Contains("secret") || a.Contains("env")) return ApprovalActionType.AccessSecrets;
        // The trailing space in "run " keeps words like "running" or "runtime" from matching, but
        // it also means "run" at the very end of an action does not match.
        if (a.Contains("command") || a.Contains("run ")) return ApprovalActionType.RunCommand;
        if (a.Contains("protected")) return ApprovalActionType.ModifyProtectedFiles;
        return ApprovalActionType.Other;
    }

    private static RiskLevel RiskFor(string action)
    {
        var a = action.ToLowerInvariant();
        // Risk is scored separately from the action type, so the two can disagree. "Open a pull
        // request and merge it" is typed OpenPr but scored High because "merge" appears. Anything
        // with no keyword falls to Low.
        if (a.Contains("merge") || a.Contains("delete") || a.Contains("secret")) return RiskLevel.High;
        if (a.Contains("install") || a.Contains("push") || a.Contains("pull request")) return RiskLevel.Medium;
        return RiskLevel.Low;
    }
}
