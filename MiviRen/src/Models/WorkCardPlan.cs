/*
 * Describes a mission's plan: objective, steps, acceptance criteria, risks, role assignments,
 * expected files and required approvals, with a strategy and status; every list starts empty
 * rather than null.
 */
using System.Text.Json.Serialization;
using MiviRen.Store;

namespace MiviRen.Models;

public record WorkCardPlan : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string MissionId { get; set; } = "";
    public string Objective { get; set; } = "";
    public List<string> Steps { get; set; } = [];
    public List<string> AcceptanceCriteria { get; set; } = [];
    public List<string> Risks { get; set; } = [];
    public List<RoleAssignment> AssignedRoles { get; set; } = [];
    public List<string> ExpectedFiles { get; set; } = [];
    public List<string> RequiredApprovals { get; set; } = [];
    public string Strategy { get; set; } = "";
    public PlanStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Both approval fields are nullable, so an unapproved plan can have no time or approver.
    /// </summary>
    public DateTimeOffset? ApprovedAt { get; set; }
    public string? ApprovedBy { get; set; }
}

/// <summary>
/// The converter makes Role read and write as its enum name in JSON instead of a number.
/// </summary>
public record RoleAssignment(
    [property: JsonConverter(typeof(JsonStringEnumConverter))] RoleKind Role,
    string Name,
    string Responsibility
);
