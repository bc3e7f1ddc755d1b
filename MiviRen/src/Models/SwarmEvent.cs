/*
 * Holds one logged event as a storable entity, linked by string ids to a workspace, launch,
 * mission, session and role.
 */
namespace MiviRen.Models;

public record SwarmEvent : MiviRen.Store.IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string LaunchId { get; set; } = "";
    public string MissionId { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string RoleId { get; set; } = "";
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// The payload is kept as raw JSON text and is empty when unset.
    /// </summary>
    public string PayloadJson { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}
