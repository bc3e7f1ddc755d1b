/*
 * Holds one board card as a mutable record implementing IEntity, tying a workspace and mission to
 * a stage, a role assignment, an ordering and integer dependency links, plus closed, blocked,
 * archived and operator-moved flags.
 */
using MiviRen.Store;

namespace MiviRen.Models;

/// <summary>한 실행 요청(미션)의 보드 카드 — 운영자가 재배치하고 플래너가 다시 짜는 계획 조각</summary>
public record BoardCard : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string MissionId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public BoardStage Stage { get; set; }
    public string AssignedRoleId { get; set; } = "";
    public RoleKind? AssignedRoleKind { get; set; }
    public BoardCardOrigin Origin { get; set; }
    public int Order { get; set; }
    public int SeqNo { get; set; }
    /// <summary>
    /// Dependencies are integers, unlike the string Id, so they cannot hold card Ids directly.
    /// </summary>
    public List<int> DependsOn { get; set; } = [];
    public bool Closed { get; set; }
    public bool Blocked { get; set; }
    public string BlockReason { get; set; } = "";
    /// <summary>운영자 수동 이동이면 자동 이동 금지</summary>
    public bool OperatorMoved { get; set; }
    public bool Archived { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
