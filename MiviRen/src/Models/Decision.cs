/*
 * Holds one decision of a given kind in a workspace, optionally tied to a launch or mission,
 * storable as an IEntity.
 */
namespace MiviRen.Models;

using MiviRen.Store;

public record Decision : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string? LaunchId { get; set; }
    public string? MissionId { get; set; }
    public DecisionKind Kind { get; set; }
    public string? Reason { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
