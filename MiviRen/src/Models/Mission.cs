using System.Text.Json.Serialization;
using MiviRen.Store;

namespace MiviRen.Models;

/// <summary>
/// Persisted mission record; every string and list property starts non-null except LaunchId and the
/// optional repo fields, so readers can skip null checks on them.
/// </summary>
public record Mission : IEntity
{
    /// <summary>Stable mission identifier ("mission_" plus 12 hex digits, assigned at creation).</summary>
    public string Id { get; set; } = "";

    /// <summary>Workspace this mission belongs to. Missions are workspace-scoped.</summary>
    public string WorkspaceId { get; set; } = "";

    /// <summary>
    /// The workspace launch this mission is tracked against. Required — all agent
    /// execution goes through launches, never direct runtime control.
    /// </summary>
    public string LaunchId { get; set; } = null!;

    /// <summary>
    /// Defaults to empty rather than null, so a mission created without a title still serializes
    /// and stores as an empty string.
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// Free-text task description handed to the crew; empty when none was given.
    /// </summary>
    public string Brief { get; set; } = "";

    /// <summary>
    /// No initializer, so a new mission starts at the enum's zero member until a status is set
    /// explicitly.
    /// </summary>
    public MissionStatus Status { get; set; }

    /// <summary>
    /// Left at default(DateTimeOffset) unless the creator sets it; nothing here stamps the time.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Not updated automatically on property writes; whoever changes the mission must set it.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Archiving is a flag, not a delete, so archived missions keep their id and links.
    /// </summary>
    public bool Archived { get; set; } = false;

    /// <summary>
    /// Normal unless the creator picks another level.
    /// </summary>
    public MissionPriority Priority { get; set; } = MissionPriority.Normal;

    /// <summary>
    /// Who or what created this mission. Examples: "operator", "marshal-agent",
    /// crew-preset id, or <c>marshal:&lt;sourceProjectionId&gt;</c> for
    /// idempotent derivation from a marshal decision projection. Never used as
    /// the scheduler/orchestration key (that is the launch).
    /// </summary>
    public string CreatedBy { get; set; } = "operator";

    /// <summary>
    /// Optional back-reference to a Factory work item when this mission is its
    /// delivery pass. Encodes a weak one-to-one link between a Factory item and an
    /// Orchestration mission without changing the stable Factory model. The item's
    /// canonical state remains intact; the mission is the execution surface.
    /// Null when this mission was created ad hoc (not derived from a work item).
    /// </summary>
    public string? FactoryWorkItemId { get; set; }

    /// <summary>
    /// Absolute path to the local git repository ("workspace") the delivery agent
    /// works in. Required when this mission drives a Factory delivery pass — the
    /// agent really reads and writes files here, so a delivery is a true git diff
    /// on a branch, not a release signal. Null for ad-hoc missions that don't
    /// modify any repo.
    /// </summary>
    public string? RepoPath { get; set; }

    /// <summary>
    /// Upstream base branch allowed for this mission's isolated work branch
    /// (e.g. "main"). The agent is confined to a fresh mission/* branch derived
    /// from this base — default execution is production-safe. Null for non-repo
    /// missions or when the operator opts out of strict main-base execution.
    /// </summary>
    public string? TargetBranch { get; set; }

    /// <summary>
    /// The branch the mission branch was cut from (e.g. "main" or "develop"): TargetBranch when
    /// set, otherwise the repo's current branch, or "main" with no repo. Recorded when the
    /// mission branch is created.
    /// </summary>
    public string? BaseBranch { get; set; }

    /// <summary>
    /// Server-generated mission/* branch for this mission's work.
    /// </summary>
    public string? MissionBranch { get; set; }

    /// <summary>
    /// Current mission branch HEAD after the last delivery checkpoint.
    /// </summary>
    public string? MissionBranchHead { get; set; }

    /// <summary>
    /// Which crew generated this mission (e.g. "ship", "elite", "opus-titan").
    /// Null = default routing.
    /// </summary>
    public string? CrewPresetId { get; set; }

    /// <summary>
    /// Per-role model overrides. Keys: the lower-cased role kind (e.g. "builder"), Value: model spec.
    /// </summary>
    public Dictionary<string, string> RoleModels { get; set; } = new();

    /// <summary>
    /// Routing strategy for this mission.
    /// </summary>
    public OrchestrationStrategy RoutingStrategy { get; set; }

    /// <summary>Workload size; model routing reads it when picking the Builder's model.</summary>
    public MissionWeight Weight { get; set; }

    /// <summary>Safe or SkipPermissions; only Safe queues the plan's required approvals.</summary>
    public LaunchSafety Safety { get; set; }

    /// <summary>
    /// Empty list means no stated criteria; the list is never null for a freshly built mission.
    /// </summary>
    public List<string> AcceptanceCriteria { get; set; } = new();

    /// <summary>
    /// Same empty-not-null rule as AcceptanceCriteria.
    /// </summary>
    public List<string> FocusAreas { get; set; } = new();

    /// <summary>
    /// Null while delivery has not failed; holds the failure text otherwise.
    /// </summary>
    public string? DeliveryError { get; set; }
}
