/*
 * Session entity tied to a workspace, launch, mission and role, recording runtime type, status, an
 * optional worktree, start and end times, exit code and summary.
 */
using MiviRen.Store;

namespace MiviRen.Models;

public record AgentSession : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string LaunchId { get; set; } = "";
    public string MissionId { get; set; } = "";
    public string RoleId { get; set; } = "";
    /// <summary>
    /// A new session is Mock unless an initializer sets another runtime type.
    /// </summary>
    public RuntimeType RuntimeType { get; set; } = RuntimeType.Mock;
    public string? WorktreeId { get; set; }
    public SessionStatus Status { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public int? ExitCode { get; set; }
    public string? Summary { get; set; }
}
