/*
 * Role entity within a mission, holding its kind, name, status, system prompt, provider and model,
 * plus an optional current session and activity.
 */
using MiviRen.Store;

namespace MiviRen.Models;

public record AgentRole : IEntity
{
    public string Id { get; set; } = "";
    public string MissionId { get; set; } = "";
    public RoleKind Role { get; set; }
    public string Name { get; set; } = "";
    public RoleStatus Status { get; set; }
    public string SystemPrompt { get; set; } = "";
    public string? CurrentSessionId { get; set; }
    public AgentProvider Provider { get; set; }
    public string Model { get; set; } = "";
    public string? Activity { get; set; }
}
