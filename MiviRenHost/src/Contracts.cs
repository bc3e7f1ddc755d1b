namespace MiviRen.Host;

/// <summary>
/// POST /solo/lanes request body for creating an isolated git
/// worktree for a terminal. The workspace id, terminal id and repo path
/// are positional; every other field is optional.
/// </summary>
public record ProvisionLaneRequest(
    string WorkspaceId,
    string TerminalId,
    string RepoPath,
    string? BaseBranch = null,
    string? CheckCommand = null,
    bool IsAgentLane = true,
    string? SlotId = null,
    bool Resume = false);

/// <summary>
/// POST /solo/reconcile request body: the live view of workspaces,
/// their terminals and their slots.
/// </summary>
public record ReconcileRequest(IReadOnlyList<ReconcileWorkspace> Live);

/// <summary>
/// One entry of the live view in a reconcile request. TerminalIds is required, but SlotIds may be
/// left out and then stays null rather than becoming an empty list, so readers must check for null.
/// </summary>
public record ReconcileWorkspace(
    string WorkspaceId,
    IReadOnlyList<string> TerminalIds,
    IReadOnlyList<string>? SlotIds = null);
