/*
 * Holds one crew member's task as a mutable record implementing IEntity: its mission, role, status
 * and string dependency lists, the reported result with review and test flags and a rework count,
 * and the worktree, session, branch and board card it is linked to.
 */
using MiviRen.Store;

namespace MiviRen.Models;

/// <summary>편성원 한 명의 작업</summary>
public record CrewTask : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string MissionId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Instructions { get; set; } = "";
    public RoleKind Role { get; set; }
    public string AssignedRoleId { get; set; } = "";
    public CrewTaskStatus Status { get; set; }
    public List<string> DependsOn { get; set; } = [];
    public List<string> BlockedBy { get; set; } = [];
    public bool Independent { get; set; }
    public string ResultSummary { get; set; } = "";
    /// <summary>
    /// Null means no confidence was reported, as distinct from a value of zero.
    /// </summary>
    public double? Confidence { get; set; }
    public List<string> FilesTouched { get; set; } = [];
    public List<string> Blockers { get; set; } = [];
    public bool ReviewPassed { get; set; }
    public bool TestPassed { get; set; }
    public int ReworkCount { get; set; }
    public string WorktreeId { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string BoardCardId { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
