/*
 * Declares immutable positional records that carry input data for missions, team members,
 * launches, messages, decisions, cleanup and role additions. Optional parameters default to null
 * or false, so callers can leave them out and supply only the required leading values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MiviRen.Models;

namespace MiviRen.Host;

public record MissionInputDto(string Title, string? Brief = null);
/// <summary>
/// Leaving out Provider selects AgentProvider.Claude, while the name, model and both prompts stay
/// null.
/// </summary>
public record TeamMemberDto(
    RoleKind Role,
    string? Name = null,
    AgentProvider Provider = AgentProvider.Claude,
    string? Model = null,
    string? SystemPrompt = null,
    string? Prompt = null);
public record CreateLaunchRequest(
    string WorkspaceId,
    string PresetId,
    MissionInputDto? Mission = null,
    IReadOnlyList<TeamMemberDto>? Team = null,
    string? RepoPath = null);
public record MessageRequest(string Body);
public record DecisionRequest(DecisionKind Decision, string? Reason = null, bool? Squash = null, string? Message = null);
public record CleanupRequest(bool RoleWorktrees = false, bool RoleBranches = false, bool MissionWorktree = false, bool MissionBranch = false, bool ConfirmedDirty = false);
public record AddRoleRequest(RoleKind Role);
