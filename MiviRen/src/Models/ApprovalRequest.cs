/*
 * Represents one approval request as a mutable record implementing IEntity. It links to a
 * workspace, a mission and optionally a launch by string id, and the time and name of whoever
 * resolved it are nullable.
 */
using System;
using MiviRen.Store;

namespace MiviRen.Models;

public record ApprovalRequest : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string MissionId { get; set; } = "";
    public string? LaunchId { get; set; }
    public string RequestedBy { get; set; } = "";
    public ApprovalActionType ActionType { get; set; } = ApprovalActionType.Other;
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public RiskLevel RiskLevel { get; set; }
    public string? PayloadJson { get; set; }
    /// <summary>
    /// Status has no initializer, so a new request holds the enum's zero value until it is
    /// assigned.
    /// </summary>
    public ApprovalStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
    public string? ResolvedBy { get; set; }
}
