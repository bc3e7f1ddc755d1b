using MiviRen.Coordination;
using MiviRen.Models;

namespace MiviRen.Host;

/// <summary>
/// Optional members default to null or preset enums so a card can be created from only WorkspaceId
/// and Title; omitted priority, safety, routing and weight fall back to Normal, Safe,
/// Balanced and Light.
/// </summary>
public record CreateWorkCardRequest(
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
    IReadOnlyList<TeamMemberDto>? Team = null,
    bool QuickRun = false,
    IReadOnlyDictionary<string, string>? RoleModels = null,
    OrchestrationStrategy RoutingStrategy = OrchestrationStrategy.Balanced,
    MissionWeight Weight = MissionWeight.Light);

/// <summary>
/// History carries earlier intake turns; null means the message starts a fresh conversation.
/// </summary>
public record IntakeRequest(
    string WorkspaceId,
    string Message,
    string? RepoPath = null,
    IReadOnlyList<IntakeTurn>? History = null,
    IReadOnlyDictionary<string, string>? RoleModels = null,
    string? CrewMode = null,
    OrchestrationStrategy RoutingStrategy = OrchestrationStrategy.Balanced);

public record RevisePlanRequest(string? Notes = null);
public record ApprovePlanRequest(string? ApprovedBy = null);
/// <summary>
/// Body is the only required field, unlike the revise and approve requests whose single member may
/// be omitted.
/// </summary>
public record RequestChangesRequest(string Body);
