/*
 * Records one lane as a storable entity: its repository, base branch, attempt branch and worktree
 * path, its progress flags, cleanup choices and recovery count.
 */
namespace MiviRen.Models;

public record SoloLane : MiviRen.Store.IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string TerminalId { get; set; } = "";
    public string SlotId { get; set; } = "";
    public string RepoPath { get; set; } = "";
    public string BaseBranch { get; set; } = "";
    public string AttemptBranch { get; set; } = "";
    public string WorktreePath { get; set; } = "";
    public bool IsAgentLane { get; set; }
    /// <summary>
    /// Unlike the string ids, which default to empty, the check command stays null until one is
    /// set.
    /// </summary>
    public string? CheckCommand { get; set; }
    public SoloLaneStatus Status { get; set; }
    public bool HasChanges { get; set; }
    public bool Committed { get; set; }
    public bool Merged { get; set; }
    public bool SafeToDelete { get; set; }
    /// <summary>
    /// Branch disposition defaults to Delete and transcript retention to true unless the creator
    /// sets them.
    /// </summary>
    public BranchDisposition BranchDisposition { get; set; } = BranchDisposition.Delete;
    public bool RetainTranscript { get; set; } = true;
    public int RecoveryAttempt { get; set; }
    public string? LastFailure { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
