/*
 * Stores one review outcome as a storable entity: a gate status and summary, tied by string ids to
 * a workspace, launch, mission, reviewer role and builder session.
 */
namespace MiviRen.Models;

public record ReviewGate : MiviRen.Store.IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string LaunchId { get; set; } = "";
    public string MissionId { get; set; } = "";
    public string ReviewerRoleId { get; set; } = "";
    public string BuilderSessionId { get; set; } = "";
    public GateStatus Status { get; set; }
    public string Summary { get; set; } = "";
    /// <summary>
    /// Both lists start empty, not null, so a new gate can take items at once.
    /// </summary>
    public List<string> Risks { get; set; } = [];
    public List<string> RequiredChanges { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
}
