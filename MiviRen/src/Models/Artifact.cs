/*
 * Represents one artifact as a mutable record implementing IEntity. Among its links only
 * WorkspaceId is non-nullable; the launch, mission, session, role and board card references are
 * optional, and Path is nullable.
 */
using System;
using MiviRen.Store;

namespace MiviRen.Models;

public record Artifact : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string? LaunchId { get; set; }
    public string? MissionId { get; set; }
    public string? SessionId { get; set; }
    public string? RoleId { get; set; }
    public string? BoardCardId { get; set; }
    public ArtifactType Type { get; set; }
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public string? Path { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
