using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

/// <summary>
/// Solo worktree lanes. A lane is live until it is Archived, Discarded or Deleted.
/// </summary>
public sealed class SoloLaneService(IVelleraStore store)
{
    public SoloLane Create(string workspaceId, string terminalId, string repoPath, string baseBranch,
        string attemptBranch, string worktreePath, bool isAgentLane, string? checkCommand, string? slotId = null)
    {
        var now = DateTimeOffset.UtcNow;
        var lane = new SoloLane
        {
            Id = Ids.New("lane"),
            WorkspaceId = workspaceId,
            TerminalId = terminalId,
            SlotId = slotId ?? "",
            RepoPath = repoPath,
            BaseBranch = baseBranch,
            AttemptBranch = attemptBranch,
            WorktreePath = worktreePath,
            IsAgentLane = isAgentLane,
            CheckCommand = string.IsNullOrWhiteSpace(checkCommand) ? null : checkCommand,
            Status = SoloLaneStatus.Created,
            CreatedAt = now,
            UpdatedAt = now,
        };
        return store.Add(lane);
    }

    public SoloLane Save(SoloLane lane)
    {
        lane.UpdatedAt = DateTimeOffset.UtcNow;
        return store.Update(lane);
    }

    /// <summary>
    /// Saves the passed lane with its new status, so field changes the caller made on it are kept.
    /// </summary>
    public SoloLane SetStatus(SoloLane lane, SoloLaneStatus status)
    {
        lane.Status = status;
        return Save(lane);
    }

    /// <summary>The terminal's latest live lane.</summary>
    public SoloLane? ByTerminal(string terminalId) =>
        store.Query<SoloLane>(l => l.TerminalId == terminalId && IsLive(l)).LastOrDefault();

    /// <summary>The slot's latest live lane in the workspace.</summary>
    public SoloLane? BySlot(string workspaceId, string slotId) =>
        store.Query<SoloLane>(l => l.WorkspaceId == workspaceId && l.SlotId == slotId && IsLive(l)).LastOrDefault();

    /// <summary>The workspace's live lanes.</summary>
    public IReadOnlyList<SoloLane> ByWorkspace(string workspaceId) =>
        store.Query<SoloLane>(l => l.WorkspaceId == workspaceId && IsLive(l));

    public IReadOnlyList<SoloLane> AllLive() => store.Query<SoloLane>(IsLive);

    public SoloLane? Get(string laneId) => store.Get<SoloLane>(laneId);

    public SoloLane Require(string laneId) =>
        Get(laneId) ?? throw new InvalidOperationException($"Solo lane '{laneId}' not found.");

    private static bool IsLive(SoloLane lane) =>
        lane.Status is not (SoloLaneStatus.Archived or SoloLaneStatus.Discarded or SoloLaneStatus.Deleted);
}
