/*
 * Bundles one mission and every related collection into a single immutable value, alongside a
 * summary of its check results; neither record holds logic of its own.
 */
using System.Collections.Generic;

namespace MiviRen.Host;

/// <summary>
/// The five outcomes are free-form strings, and the three change counts are plain ints with no
/// range enforced.
/// </summary>
public record MissionChecks(
    string Review,
    string Test,
    string Build,
    string Lint,
    string Risk,
    int FilesChanged,
    int Additions,
    int Deletions);

/// <summary>
/// Launch is the only nullable member. Record equality compares each list by reference, so equal
/// contents in different list instances still compare unequal.
/// </summary>
public record MissionAggregate(
    Models.Mission Mission,
    Models.WorkspaceLaunch? Launch,
    IReadOnlyList<Models.AgentRole>    Roles,
    IReadOnlyList<Models.AgentSession> Sessions,
    IReadOnlyList<Models.Worktree>     Worktrees,
    IReadOnlyList<Models.AgentMessage> Messages,
    IReadOnlyList<Models.SwarmEvent>   Events,
    IReadOnlyList<Models.Artifact>     Artifacts,
    IReadOnlyList<Models.ReviewGate>   ReviewGates,
    IReadOnlyList<Models.TestGate>     TestGates,
    IReadOnlyList<Models.Decision>     Decisions,
    IReadOnlyList<Models.UsageRecord>  Usage,
    IReadOnlyList<Models.WorkCardPlan> Plans,
    IReadOnlyList<Models.ApprovalRequest> Approvals,
    IReadOnlyList<Models.PullRequestRecord> PullRequests,
    IReadOnlyList<Models.BoardCard> BoardCards,
    IReadOnlyList<Models.CrewTask> CrewTasks,
    IReadOnlyList<Models.BoardStage> Pipeline,
    MissionChecks Checks);
