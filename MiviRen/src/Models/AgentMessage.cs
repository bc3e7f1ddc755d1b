/*
 * Message entity with a workspace id, optional launch, mission, sender and receiver links, a type,
 * a status, a subject, a body and artifact references.
 */
using MiviRen.Store;

namespace MiviRen.Models;

public record AgentMessage : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string? LaunchId { get; set; }
    public string? MissionId { get; set; }
    public string? FromRoleId { get; set; }
    public string? ToRoleId { get; set; }
    public string? FromSessionId { get; set; }
    public string? ToSessionId { get; set; }
    public MessageType Type { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>
    /// Record equality compares this list by reference, not by its contents.
    /// </summary>
    public List<string> ArtifactRefs { get; set; } = [];
    public MessageStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
