using System.Text.RegularExpressions;
using MiviRen.Models;
using MiviRen.Services;

namespace MiviRen.Director;

/// <summary>
/// MissionDigest: the structured status summary handed to the brain. Built
/// on demand from the services — never cached, so it cannot drift from state. Bounded
/// in size: no raw logs, no raw stdout, no whole files, just structured status.
/// </summary>
public sealed class MissionDigestBuilder
{
    private readonly MissionService _missions;
    private readonly AgentRoleService _roles;
    private readonly CrewTaskService _tasks;
    private readonly ReviewGateService _reviews;
    private readonly TestGateService _testGates;
    private readonly ApprovalRequestService _approvals;
    private readonly SwarmEventService _events;
    private readonly BoardCardService _board;
    private readonly ArtifactService _artifacts;
    private readonly AgentMessageService _messages;

    public MissionDigestBuilder(
        MissionService missions, AgentRoleService roles, CrewTaskService tasks,
        ReviewGateService reviews, TestGateService testGates, ApprovalRequestService approvals,
        SwarmEventService events, BoardCardService board, ArtifactService artifacts,
        AgentMessageService messages)
    {
        _missions = missions; _roles = roles; _tasks = tasks; _reviews = reviews; _testGates = testGates;
        _approvals = approvals; _events = events; _board = board; _artifacts = artifacts; _messages = messages;
    }

    public MissionDigest Build(string missionId, DigestBudget budget)
    {
        var mission = _missions.Require(missionId);
        var roles = _roles.ByTask(missionId);
        var tasks = _tasks.ByMission(missionId);

        return new MissionDigest
        {
            Mission = new DigestMission(
                mission.Id, mission.Title,
                string.IsNullOrWhiteSpace(mission.Brief) ? mission.Title : mission.Brief,
                StatusWord(mission.Status), PhaseOf(mission, tasks),
                mission.BaseBranch, mission.MissionBranch),
            Budget = budget,
            Roster = roles.Select(r => new DigestAgent(
                r.Id, r.Role.ToString().ToLowerInvariant(), r.Name, r.Model, AvailabilityOf(r, tasks))).ToList(),
            Board = _board.ByCard(missionId).Where(c => !c.Archived).Select(c =>
                new DigestBoardCard(c.Id, c.Title, c.Stage.ToString(), c.AssignedRoleKind?.ToString().ToLowerInvariant(), c.Blocked)).ToList(),

            Tasks = new DigestTasks
            {
                Active = tasks.Where(t => t.Status is CrewTaskStatus.Assigned or CrewTaskStatus.Running
                                                    or CrewTaskStatus.Reviewing or CrewTaskStatus.Testing
                                                    or CrewTaskStatus.NeedsReview or CrewTaskStatus.NeedsTest).Select(ToDigestTask).ToList(),
                Pending = tasks.Where(t => t.Status == CrewTaskStatus.Pending).Select(ToDigestTask).ToList(),
                Completed = tasks.Where(t => t.Status is CrewTaskStatus.Completed or CrewTaskStatus.Integrated).Select(ToDigestTask).ToList(),
                Blocked = tasks.Where(t => t.Status is CrewTaskStatus.Blocked or CrewTaskStatus.Failed).Select(ToDigestTask).ToList()
            },

            Gates = new DigestGates
            {
                Review = _reviews.ByTask(missionId).Select(g => new DigestGate(
                    TaskIdForSession(tasks, g.BuilderSessionId), GateWord(g.Status), g.Summary, g.RequiredChanges)).ToList(),
                Test = _testGates.ByTask(missionId).Select(g => new DigestGate(
                    TaskIdForSession(tasks, g.BuilderSessionId), GateWord(g.Status), Clip(g.Output, 240), Array.Empty<string>())).ToList()
            },

            Artifacts = BuildArtifacts(missionId),
            OpenQuestions = tasks.Where(t => t.Status == CrewTaskStatus.Blocked).SelectMany(t => t.Blockers).Distinct().ToList(),
            PendingApprovals = _approvals.PendingForCard(missionId).Select(a => new DigestApproval(
                a.Id, a.ActionType.ToString(), a.RiskLevel.ToString(), a.Title)).ToList(),

            UserMessages = _messages.ByTask(missionId)
                .Where(msg => msg.FromRoleId == null && msg.Type == MessageType.Question)
                .TakeLast(4).Select(msg => msg.Body.Trim()).Where(s => s.Length > 0).ToList(),

            RecentEvents = _events.ByTask(missionId)
                .Where(e => e.Type is not ("agent.tool" or "agent.note"))
                .TakeLast(8).Select(e => e.Message).ToList()
        };
    }

    /// <summary>
    /// Only the newest plan and the newest diff are included, clipped to 600 and 200 characters to
    /// keep the digest small.
    /// </summary>
    private IReadOnlyList<DigestArtifact> BuildArtifacts(string missionId)
    {
        var all = _artifacts.ByTask(missionId);
        var list = new List<DigestArtifact>();
        var plan = all.LastOrDefault(a => a.Type == ArtifactType.Plan);
        if (plan != null) list.Add(new DigestArtifact("plan", plan.Title, Clip(plan.Content, 600)));
        var diff = all.LastOrDefault(a => a.Type == ArtifactType.Diff);
        if (diff != null) list.Add(new DigestArtifact("diff", diff.Title, Clip(diff.Content, 200)));
        return list;
    }

    private static DigestTask ToDigestTask(CrewTask t) => new()
    {
        TaskId = t.Id, Title = t.Title, Role = t.Role.ToString().ToLowerInvariant(), Status = Snake(t.Status.ToString()),
        DependsOn = t.DependsOn, BlockedBy = t.BlockedBy, Independent = t.Independent,
        ResultSummary = t.ResultSummary, Confidence = t.Confidence, FilesTouched = t.FilesTouched,
        Blockers = t.Blockers, ReworkCount = t.ReworkCount
    };

    /// <summary>
    /// The director is always shown as available. Other roles are busy only while assigned,
    /// running, reviewing or testing; NeedsReview and NeedsTest leave them available.
    /// </summary>
    private static string AvailabilityOf(AgentRole role, IReadOnlyList<CrewTask> tasks) =>
        role.Role == RoleKind.Director ? "available"
        : tasks.Any(t => t.AssignedRoleId == role.Id
                         && (t.Status is CrewTaskStatus.Assigned or CrewTaskStatus.Running
                                       or CrewTaskStatus.Reviewing or CrewTaskStatus.Testing))
            ? "busy" : "available";

    /// <summary>
    /// Gates are keyed by builder session. A session with no matching task yields an empty task id,
    /// not null.
    /// </summary>
    private static string TaskIdForSession(IReadOnlyList<CrewTask> tasks, string sessionId) =>
        tasks.FirstOrDefault(t => t.SessionId == sessionId)?.Id ?? "";

    /// <summary>Coarse phase of the mission, derived from its status and task states.</summary>
    private static string PhaseOf(Mission mission, IReadOnlyList<CrewTask> tasks)
    {
        // Waiting on the operator overrides every task state.
        if (mission.Status == MissionStatus.AwaitingOperator) return "user_gate";
        if (tasks.Count == 0) return "intake";
        // A blocked task wins over testing or review and reports "build", so blocked work is never
        // hidden behind a later phase.
        if (tasks.Any(t => t.Status == CrewTaskStatus.Blocked)) return "build";
        if (tasks.Any(t => t.Status is CrewTaskStatus.Testing or CrewTaskStatus.NeedsTest)) return "test";
        if (tasks.Any(t => t.Status is CrewTaskStatus.NeedsReview or CrewTaskStatus.Reviewing)) return "review";
        // The `or` belongs to the pattern, so this reads Builder and (Assigned or Running); an
        // assigned or running task of another role does not reach "build" here.
        if (tasks.Any(t => t.Role == RoleKind.Builder && t.Status is CrewTaskStatus.Assigned or CrewTaskStatus.Running)) return "build";
        // Same binding as above: Scout and (Assigned or Running).
        if (tasks.Any(t => t.Role == RoleKind.Scout && t.Status is CrewTaskStatus.Assigned or CrewTaskStatus.Running)) return "scout";
        // Reached only when no task is blocked, testing or reviewing and no builder or scout task
        // is assigned or running; an empty list already returned "intake" above.
        if (tasks.All(t => t.Status is CrewTaskStatus.Completed or CrewTaskStatus.Integrated)) return "synthesize";
        return "build";
    }

    /// <summary>Closed outward-facing vocabulary, distinct from raw MissionStatus.</summary>
    private static string StatusWord(MissionStatus s) => s switch
    {
        MissionStatus.Draft => "inbox",
        MissionStatus.AwaitingOperator => "awaiting_operator",
        MissionStatus.ReviewReady => "review",
        MissionStatus.TestReady => "test",
        _ => s.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Any status not listed, including future ones, is reported as "pending".
    /// </summary>
    private static string GateWord(GateStatus s) => s switch
    {
        GateStatus.Passed => "passed", GateStatus.Failed => "failed", GateStatus.NeedsChanges => "needs_changes",
        GateStatus.Skipped => "skipped", _ => "pending"
    };

    /// <summary>
    /// Trims first, then cuts to max characters and adds an ellipsis. With max 3, "abcdef" becomes
    /// "abc…". Null becomes "".
    /// </summary>
    private static string Clip(string? s, int max)
    {
        var t = (s ?? "").Trim();
        return t.Length <= max ? t : t[..max] + "…";
    }

    /// <summary>
    /// Inserts an underscore before each capital that follows a lowercase letter or digit, e.g.
    /// "NeedsReview" becomes "needs_review".
    /// </summary>
    private static string Snake(string pascal) => Regex.Replace(pascal, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();
}
