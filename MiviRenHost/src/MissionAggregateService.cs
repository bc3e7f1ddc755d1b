/*
 * Gathers everything known about one mission from many per-mission services into a single bundle,
 * and builds compact summary rows for listing missions. Build looks up the mission and may
 * reconcile its board cards first. It then queries each service by the mission id and adds derived
 * checks. The checks come from BuildChecks, which combines gate results, approval risk and a diff
 * count from DiffStat. ListCards filters and orders missions, then turns each into a row through
 * Summarize, which uses ChangedFiles to count files.
 */
namespace MiviRen.Host;

using MiviRen;
using MiviRen.Models;
using MiviRen.Services;

/// <summary>Server-side fan-in across mission services for the runtime endpoints.</summary>
public sealed class MissionAggregateService
{
    private readonly MissionService _missions;
    private readonly WorkspaceLaunchService _launches;
    private readonly AgentRoleService _roles;
    private readonly AgentSessionService _sessions;
    private readonly WorktreeService _worktrees;
    private readonly AgentMessageService _messages;
    private readonly SwarmEventService _events;
    private readonly ArtifactService _artifacts;
    private readonly ReviewGateService _reviews;
    private readonly TestGateService _testGates;
    private readonly DecisionService _decisions;
    private readonly UsageService _usage;
    private readonly WorkCardPlanService _plans;
    private readonly ApprovalRequestService _approvals;
    private readonly PullRequestService _pullRequests;
    private readonly BoardCardService _board;
    private readonly CrewTaskService _crewTasks;

    public MissionAggregateService(
        MissionService missions,
        WorkspaceLaunchService launches,
        AgentRoleService roles,
        AgentSessionService sessions,
        WorktreeService worktrees,
        AgentMessageService messages,
        SwarmEventService events,
        ArtifactService artifacts,
        ReviewGateService reviews,
        TestGateService testGates,
        DecisionService decisions,
        UsageService usage,
        WorkCardPlanService plans,
        ApprovalRequestService approvals,
        PullRequestService pullRequests,
        BoardCardService board,
        CrewTaskService crewTasks)
    {
        _missions = missions;
        _launches = launches;
        _roles = roles;
        _sessions = sessions;
        _worktrees = worktrees;
        _messages = messages;
        _events = events;
        _artifacts = artifacts;
        _reviews = reviews;
        _testGates = testGates;
        _decisions = decisions;
        _usage = usage;
        _plans = plans;
        _approvals = approvals;
        _pullRequests = pullRequests;
        _board = board;
        _crewTasks = crewTasks;
    }

    /// <summary>Bundle for <c>GET /missions/{id}</c> and <c>GET /work-cards/{id}</c>.</summary>
    public MissionAggregate? Build(string missionId)
    {
        var mission = _missions.Get(missionId);
        if (mission is null)
        {
            // An unknown id returns null before any other service is queried.
            return null;
        }

        // A mission with no crew tasks has its board cards brought in line with its live state here.
        if (_crewTasks.ByMission(missionId).Count == 0)
        {
            // This runs before the reads below, so the BoardCards in the returned bundle reflect
            // whatever Reconcile changed.
            _board.Reconcile(missionId);
        }
        // Roles are fetched once and reused for both the Roles field and the Pipeline derived from
        // them.
        var roles = _roles.ByTask(missionId);
        return new MissionAggregate(
            Mission: mission,
            Launch: mission.LaunchId is { } id ? _launches.Get(id) : null,
            Roles: roles,
            Sessions: _sessions.ByTask(missionId),
            Worktrees: _worktrees.ByTask(missionId),
            Messages: _messages.ByTask(missionId),
            Events: _events.ByTask(missionId),
            Artifacts: _artifacts.ByTask(missionId),
            ReviewGates: _reviews.ByTask(missionId),
            TestGates: _testGates.ByTask(missionId),
            Decisions: _decisions.ByTask(missionId),
            Usage: _usage.ByTask(missionId),
            Plans: _plans.ByCard(missionId),
            Approvals: _approvals.ByCard(missionId),
            PullRequests: _pullRequests.ByCard(missionId),
            BoardCards: _board.ByCard(missionId),
            CrewTasks: _crewTasks.ByMission(missionId),
            Pipeline: BoardCardService.Pipeline(roles),
            Checks: BuildChecks(missionId));
    }

    private MissionChecks BuildChecks(string missionId)
    {
        // Turns a gate status into the word sent to clients. Null, meaning no gate was recorded,
        // and any status not listed here both give "not_run".
        string GateWord(GateStatus? s) => s switch
        {
            GateStatus.Passed => "passed",
            GateStatus.Failed => "failed",
            GateStatus.NeedsChanges => "needs_changes",
            GateStatus.Skipped => "skipped",
            GateStatus.Pending => "pending",
            _ => "not_run"
        };

        // The check uses only the last entry in each list that ByTask returns.
        var review = _reviews.ByTask(missionId).LastOrDefault();
        var tests = _testGates.ByTask(missionId).LastOrDefault();
        var approvals = _approvals.ByCard(missionId);
        // The highest risk level among approvals wins, so approvals at Low and High give "high".
        // Only when no approval has a level does a review with any listed risks give "low";
        // otherwise the result is "none".
        var risk = approvals.Any(a => a.RiskLevel == RiskLevel.High) ? "high"
            : approvals.Any(a => a.RiskLevel == RiskLevel.Medium) ? "medium"
            : approvals.Any(a => a.RiskLevel == RiskLevel.Low) ? "low"
            : (review?.Risks.Count ?? 0) > 0 ? "low"
            : "none";
        var (changed, added, removed) = DiffStat(missionId);
        return new MissionChecks(GateWord(review?.Status), GateWord(tests?.Status),
            "not_implemented", "not_implemented", risk, changed, added, removed);
    }

    /// <summary>Files touched and lines added/removed, taken from the latest diff artifact.</summary>
    private (int Changed, int Added, int Removed) DiffStat(string missionId)
    {
        // Uses the content of the last Diff artifact. The null-conditional gives null when there
        // is none, which the whitespace check below turns into all zeros.
        var diff = _artifacts.ByTask(missionId).LastOrDefault(a => a.Type == ArtifactType.Diff)?.Content;
        if (string.IsNullOrWhiteSpace(diff))
        {
            return (0, 0, 0);
        }
        // Each "+++" header names one changed file; other "+"/"-" lines count as added/removed.
        int added = 0, removed = 0, files = 0;
        // Splitting on '\n' leaves a trailing '\r' on CRLF lines, which does not affect the prefix
        // checks. Worked example: the lines "--- a/x", "+++ b/x", "+foo", "-bar" and "+baz" give
        // one file, two added lines and one removed line.
        foreach (var line in diff.Split('\n'))
        {
            if (line.StartsWith("+++ "))
            {
                // A "+++ /dev/null" header marks a deleted file, so it does not count as a changed
                // file.
                if (!line.Contains("/dev/null"))
                {
                    files++;
                }
            }
            else if (!line.StartsWith("--- "))
            {
                // The "--- " headers are already excluded, so they are not counted as removed
                // lines. Context lines start with a space and are not counted.
                if (line.StartsWith('+')) added++;
                else if (line.StartsWith('-')) removed++;
            }
        }
        return (files, added, removed);
    }

    /// <summary>Compact list rows for <c>GET /work-cards</c>: latest first.</summary>
    public IReadOnlyList<WorkCardSummary> ListCards(string? workspaceId, string? status, string? repo)
    {
        // A null or empty workspaceId lists missions from every workspace.
        IEnumerable<Mission> all = workspaceId is { Length: > 0 } id ? _missions.ByWorkspace(id) : _missions.All();
        // Underscores are stripped from the status filter, so "review_ready" matches the enum name
        // ReviewReady, ignoring case. A null or empty status or repo applies no filter.
        var items = all
            .Where(m => status is null or { Length: 0 } || string.Equals(m.Status.ToString(), status.Replace("_", ""), StringComparison.OrdinalIgnoreCase))
            .Where(m => repo is null or { Length: 0 } || string.Equals(m.RepoPath, repo, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(m => m.UpdatedAt);
        // ToList runs Summarize once per mission now, so every row is built from the services'
        // state at call time.
        return items.Select(Summarize).ToList();
    }

    private WorkCardSummary Summarize(Mission mission)
    {
        var pending = _approvals.PendingForCard(mission.Id).Count;
        // Adds CostUsd over all usage records, giving zero when there are none.
        var cost = _usage.ByTask(mission.Id).Sum(u => u.CostUsd);
        var changedFiles = ChangedFiles(mission.Id);
        // A card needs review if any approval is still pending, even when its status is neither
        // ReviewReady nor AwaitingOperator.
        var needsReview = pending > 0
            || mission.Status is MissionStatus.ReviewReady or MissionStatus.AwaitingOperator;
        return new WorkCardSummary(mission, _roles.ByTask(mission.Id).Count, pending, changedFiles, cost, needsReview, mission.UpdatedAt);
    }

    /// <summary>
    /// Uses the same artifact choice and the same "+++"/"/dev/null" rule as DiffStat. That keeps a
    /// list row's file count equal to the detail view's Checks value.
    /// </summary>
    private int ChangedFiles(string missionId)
    {
        // Count files referenced by the most recent unified-diff artifact, if any.
        var diff = _artifacts.ByTask(missionId).LastOrDefault(a => a.Type == ArtifactType.Diff)?.Content;
        if (string.IsNullOrWhiteSpace(diff))
        {
            return 0;
        }
        return diff.Split('\n').Count(l => l.StartsWith("+++ ") && !l.Contains("/dev/null"));
    }
}
