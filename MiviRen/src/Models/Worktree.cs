using MiviRen.Store;

namespace MiviRen.Models;

/// <summary>
/// A git worktree a crew member works in. LaunchId, MissionId and SessionId stay null when the
/// worktree was created without them; an empty SessionId marks the mission's integration worktree.
/// </summary>
public record Worktree : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string? LaunchId { get; set; }
    public string? MissionId { get; set; }
    public string? SessionId { get; set; }
    public string Path { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string BaseBranch { get; set; } = "";
    public WorktreeStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
