using MiviRen.Store;

namespace MiviRen.Models;

/// <summary>
/// One launch in a workspace: the preset and mode it ran with, its status and its start and end
/// times. TeamJson and RepoPath are null when none was given.
/// </summary>
public record WorkspaceLaunch : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string PresetId { get; set; } = "";
    public LaunchMode Mode { get; set; }
    public LaunchStatus Status { get; set; }
    public string? TeamJson { get; set; }
    public string? RepoPath { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
}
