using MiviRen.Models;

namespace MiviRen.Coordination;

/// <summary>A new mission to launch for a project/branch worktree.</summary>
public record MissionInput(string Title, string? Brief = null);
