/*
 * Describes a named, reusable launch configuration in a workspace, with a mode, optional layout
 * and runtime defaults and feature flags, storable as an IEntity.
 */
namespace MiviRen.Models;

using MiviRen.Store;

public record LaunchPreset : IEntity
{
    /// <summary>
    /// Defaults to an empty string rather than null until a value is assigned.
    /// </summary>
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public LaunchMode Mode { get; set; }
    public string? TerminalLayout { get; set; }
    public string? AgentRuntimeDefaults { get; set; }
    public bool CreatesTask { get; set; }
    public bool UsesSwarmCoordinator { get; set; }
    public bool CreatesWorktrees { get; set; }
    public bool RequiresHumanApproval { get; set; }
    public string? RoleTemplateJson { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
