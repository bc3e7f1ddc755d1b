using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MiviRen.Git;
using MiviRen.Models;
using MiviRen.Services;

namespace MiviRen.Coordination;

/// <summary>What an observation found about a lane's work.</summary>
public record SoloLaneObservation(SoloLaneStatus Status, bool IsDirty, int ChangedFiles, int CommitsAhead, string BaseBranch);

/// <summary>
/// The lane a terminal was provisioned into. Lanes whose repo is not a git repo get none, and all
/// three values are null.
/// </summary>
public record SoloProvisionResult(string? LaneId, string? WorktreePath, string? AttemptBranch);

/// <summary>
/// Owns each provisioned terminal's isolated worktree/branch lane.
/// 1:1 with a terminal: a fresh worktree per terminal. Persisted to the catalog; reconciled at startup.
/// </summary>
public sealed class SoloLaneCoordinator
{
    private const string BranchPrefix = "vellera/solo"; // vellera/solo/<workspaceShort>/<terminalShort>
    // The only branch families this coordinator may ever delete. Removing a worktree is gated by
    // what is on disk, but a branch delete is permanent — ref names outside these namespaces wait for
    // an operator, so an unrecognized naming scheme stays safe rather than wrong.
    private static readonly string[] OwnedPrefixes = { "vellera/solo/", "vellera/crew/", "vellera/mission/" };

    private readonly SoloLaneService _lanes;
    private readonly IGitService _git;
    private readonly SwarmEventService _events;
    /// <summary>
    /// Entries are added per lane id and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _laneLocks = new(StringComparer.Ordinal);

    public SoloLaneCoordinator(SoloLaneService lanes, IGitService git, SwarmEventService events)
    {
        _lanes = lanes;
        _git = git;
        _events = events;
    }

    /// <summary>
    /// The personal worktree forest under %LOCALAPPDATA%\MiviRen, unless the VELLERA_SOLO_WORKTREES
    /// environment variable names another root.
    /// </summary>
    private static string WorktreeRoot => Environment.GetEnvironmentVariable("VELLERA_SOLO_WORKTREES")
        is { Length: > 0 } overridden
        ? overridden
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MiviRen", "solo-worktrees");

    /// <summary>
    /// True for any branch this coordinator provisioned under a current or prior solo/crew/mission scheme.
    /// Teardown only ever deletes such a branch, never one the lane merged into (the operator's own ref).
    /// </summary>
    public static bool IsVelleraOwned(string? branch) =>
        !string.IsNullOrWhiteSpace(branch)
        && (OwnedPrefixes.Any(p => branch.StartsWith(p, StringComparison.Ordinal))
            || LegacyOwnedBranch.IsMatch(branch));

    /// <summary>One lock per lane, so concurrent observations of the same lane do not overlap.</summary>
    private SemaphoreSlim LaneLock(string laneId) => _laneLocks.GetOrAdd(laneId, _ => new SemaphoreSlim(1, 1));

    public async Task<SoloProvisionResult> ProvisionAsync(string workspaceId, string terminalId,
        string? repoPath, string? baseBranch, string? checkCommand, bool isAgentLane, CancellationToken ct = default,
        string? slotId = null, bool resume = false)
    {
        // An existing lane is reused only while its worktree directory exists. Otherwise a new
        // lane is provisioned for the terminal.
        var existing = _lanes.ByTerminal(terminalId);
        if (existing is not null && Directory.Exists(existing.WorktreePath))
            return new SoloProvisionResult(existing.Id, existing.WorktreePath, existing.AttemptBranch);

        // A repo path that is not a git repo yields an all-null result, and nothing is created.
        if (!await _git.IsRepoAsync(repoPath!, ct))
            return new SoloProvisionResult(null, null, null);

        // Without an explicit base, the lane branches from whatever is currently checked out in
        // the repo.
        var baseRef = string.IsNullOrWhiteSpace(baseBranch)
            ? await _git.CurrentBranchAsync(repoPath!, ct)
            : baseBranch.Trim();

        var ws = Short(workspaceId);
        if (resume && !string.IsNullOrWhiteSpace(slotId))
        {
            // A surviving slot keeps its lane and reattaches: a successor terminal repoints the one
            // lane the slot owns rather than forking a second.
            var slot = Short(slotId!);
            var slotBranch = $"{BranchPrefix}/{ws}/{slot}";
            var slotPath = Path.Combine(WorktreeRoot, ws, slot);
            var prior = _lanes.BySlot(workspaceId, slotId!);
            if (prior is not null)
            {
                // The terminal id is repointed before saving. A missing worktree is recreated at
                // the recorded path and branch, not the freshly computed slot path.
                prior.TerminalId = terminalId;
                if (!Directory.Exists(prior.WorktreePath))
                    await _git.CreateOrAttachWorktreeAsync(repoPath!, prior.WorktreePath, prior.AttemptBranch, baseRef, ct);
                _lanes.Save(prior);
                return new SoloProvisionResult(prior.Id, prior.WorktreePath, prior.AttemptBranch);
            }

            await _git.CreateOrAttachWorktreeAsync(repoPath!, slotPath, slotBranch, baseRef, ct);
            var lane = _lanes.Create(workspaceId, terminalId, repoPath!, baseRef, slotBranch, slotPath, isAgentLane, checkCommand, slotId);
            return new SoloProvisionResult(lane.Id, lane.WorktreePath, lane.AttemptBranch);
        }

        // Terminals whose ids share their last 12 alphanumerics map to the same branch and path.
        var term = Short(terminalId);
        var attemptBranch = $"{BranchPrefix}/{ws}/{term}";
        var worktreePath = Path.Combine(WorktreeRoot, ws, term);

        // Pruned explicitly: if the branch is still held by a worktree whose row is gone — an orphan
        // across an upgrade — the create below fails loudly rather than silently forking a second
        // shared-state worktree.
        await _git.PruneTaskAsync(repoPath!, attemptBranch, ct);
        await _git.CreateWorktreeAsync(repoPath!, worktreePath, attemptBranch, baseRef, ct);

        var fresh = _lanes.Create(workspaceId, terminalId, repoPath!, baseRef, attemptBranch, worktreePath, isAgentLane, checkCommand);
        return new SoloProvisionResult(fresh.Id, fresh.WorktreePath, fresh.AttemptBranch);
    }

    /// <summary>Refresh cached git facts without aggressively re-checkpointing (used for UI polling).</summary>
    public async Task<SoloLaneObservation> ObserveLaneAsync(string laneId, CancellationToken ct = default)
    {
        var laneLock = LaneLock(laneId);
        await laneLock.WaitAsync(ct);
        try
        {
            var lane = _lanes.Require(laneId);
            var wt = lane.WorktreePath;
            if (!Directory.Exists(wt))
                return new SoloLaneObservation(lane.Status, false, 0, 0, lane.BaseBranch);

            var changed = await _git.ChangedPathsAsync(wt, ct);
            var dirty = changed.Count > 0;
            var ahead = await _git.CommitsAheadAsync(wt, lane.BaseBranch, ct);
            // Uncommitted paths or commits ahead of base both count as changes. Example: clean
            // with 2 commits ahead gives Dirty; a lane with neither reads as Created.
            lane.HasChanges = dirty || ahead > 0;
            _lanes.SetStatus(lane, lane.HasChanges ? SoloLaneStatus.Dirty : SoloLaneStatus.Created);
            return new SoloLaneObservation(lane.Status, dirty, changed.Count, ahead, lane.BaseBranch);
        }
        finally
        {
            laneLock.Release();
        }
    }

    public async Task<string> DiffAsync(string laneId, CancellationToken ct = default)
    {
        var lane = _lanes.Require(laneId);
        return await _git.DiffAsync(lane.WorktreePath, lane.BaseBranch, ct);
    }

    /// <summary>Discard this one agent's work — removes its worktree and deletes only its worktree branch (never another agent's).</summary>
    public async Task DiscardAsync(string laneId, CancellationToken ct = default)
    {
        var lane = _lanes.Get(laneId);
        if (lane is null) return;
        // The worktree goes first because git refuses to delete a branch that a worktree still has
        // checked out.
        await _git.RemoveWorktreeAsync(lane.RepoPath, lane.WorktreePath, ct);
        await DeleteOwnedBranchAsync(lane.RepoPath, lane.AttemptBranch, ct);
        lane.BranchDisposition = BranchDisposition.Delete;
        _lanes.SetStatus(lane, SoloLaneStatus.Discarded);
    }

    /// <summary>Remove the worktree directory but keep the committable branch for export — no branch writes on disk.</summary>
    public async Task KeepBranchAsync(string laneId, CancellationToken ct = default)
    {
        var lane = _lanes.Get(laneId);
        if (lane is null) return;
        await _git.RemoveWorktreeAsync(lane.RepoPath, lane.WorktreePath, ct);
        lane.BranchDisposition = BranchDisposition.Keep;
        // A kept branch must not be treated as disposable later.
        lane.SafeToDelete = false;
        _lanes.SetStatus(lane, SoloLaneStatus.Archived);
    }

    /// <summary>
    /// Archive one terminal's lane on close, choosing disposition by what the lane proves, not by
    /// whether an operator acted. A merge left mid-flight is aborted first, so the repo is never left
    /// in a sticky state. Outcomes: dirty or diverged work is checkpointed and its branch kept
    /// (Archived); a clean, never-diverged lane loses its worktree and branch (Deleted). When the
    /// worktree is already gone, the branch survives (Archived) unless the lane merged or its
    /// disposition licensed deletion.
    /// </summary>
    public async Task TeardownTerminalAsync(string terminalId, CancellationToken ct = default)
    {
        var lane = _lanes.ByTerminal(terminalId);
        if (lane is null) return;
        await TeardownLaneAsync(lane, ct);
    }

    /// <summary>Tear down every live lane of a closing workspace, independent of disk-catalog terminal IDs.</summary>
    public async Task TeardownWorkspaceAsync(string workspaceId, CancellationToken ct = default)
    {
        foreach (var lane in _lanes.ByWorkspace(workspaceId))
            await TeardownLaneAsync(lane, ct);
    }

    private async Task TeardownLaneAsync(SoloLane lane, CancellationToken ct)
    {
        // When false, the lane's branch is deleted (if owned) and the lane marked Deleted.
        var preserve = false;
        if (Directory.Exists(lane.WorktreePath))
        {
            // Aborted before the dirtiness check, so conflict markers from a half-done merge are
            // never committed as a checkpoint.
            if (await _git.MergeInProgressAsync(lane.WorktreePath, ct))
                await _git.AbortMergeAsync(lane.WorktreePath, ct);

            var dirty = await _git.IsDirtyAsync(lane.WorktreePath, ct);
            var ahead = await _git.CommitsAheadAsync(lane.WorktreePath, lane.BaseBranch, ct) > 0;
            // Either uncommitted files or any commit beyond base preserves the branch.
            if (dirty || ahead)
            {
                // Work on close keeps the branch as a committable ref, after a checkpoint commit if dirty.
                if (dirty)
                    await _git.StageAndCommitAsync(lane.WorktreePath, "vellera(solo): checkpoint (terminal closed)", ct);
                preserve = true;
            }
        }
        else
            preserve = !lane.Merged && lane.BranchDisposition != BranchDisposition.Delete;

        // Called even when the directory is gone, so that git's worktree record is cleared too.
        await _git.RemoveWorktreeAsync(lane.RepoPath, lane.WorktreePath, ct);
        if (preserve)
        {
            lane.BranchDisposition = BranchDisposition.Keep;
            _lanes.SetStatus(lane, SoloLaneStatus.Archived);
        }
        else
        {
            await DeleteOwnedBranchAsync(lane.RepoPath, lane.AttemptBranch, ct);
            lane.BranchDisposition = BranchDisposition.Delete;
            _lanes.SetStatus(lane, SoloLaneStatus.Deleted);
        }
    }

    /// <summary>
    /// Startup sweep: reclaims non-terminal lanes whose terminal (or slot) is no longer live
    /// ("runtime dies before catalog refresh" orphans). Called with the terminal IDs still live
    /// per workspace.
    /// </summary>
    public async Task<int> ReconcileAsync(IReadOnlyDictionary<string, HashSet<string>> live, CancellationToken ct = default)
    {
        var reclaimed = 0;
        foreach (var lane in _lanes.AllLive())
        {
            var present = live.TryGetValue(lane.WorkspaceId, out var set);
            // A lane survives when its terminal id or its slot id is in its workspace's live set.
            // A workspace missing from the map has all its live lanes torn down.
            if (!(present && set is not null && (set.Contains(lane.TerminalId)
                || (!string.IsNullOrEmpty(lane.SlotId) && set.Contains(lane.SlotId!)))))
            {
                await TeardownLaneAsync(lane, ct);
                // Counts lanes torn down, whether their branch was kept or deleted.
                reclaimed++;
            }
        }

        return reclaimed;
    }

    /// <summary>
    /// Removes a dead branch only when its name sits in a Vellera-owned solo/crew/mission namespace.
    /// A branch the lane merged into (operator-side ref, or a legacy lane's shared mission branch) is
    /// touched never: deleting either would take another terminal's work with it.
    /// </summary>
    private async Task DeleteOwnedBranchAsync(string repoPath, string branch, CancellationToken ct)
    {
        // Names outside the owned namespaces are skipped silently, with no error.
        if (!IsVelleraOwned(branch))
            return;

        await _git.DeleteBranchAsync(repoPath, branch, ct);
    }

    private static string Short(string id)
    {
        // Normalized, never hashed: worktree paths and branch names must stay readable, greppable,
        // and stable across runs.
        var cleaned = new string((id ?? "").Where(char.IsLetterOrDigit).ToArray());
        // Example: "ab-cd" becomes "abcd". An id with no letters or digits becomes "x", so a path
        // segment is never empty.
        if (cleaned.Length == 0) cleaned = "x";
        // Keep the tail (most distinct for a uuid); the head (uuid timestamp prefix) is shared run-to-run.
        return cleaned.Length > 12 ? cleaned[^12..] : cleaned;
    }

    // Accepts an optional tail after a - or / separator: release-era mission lanes carried per-task ids in
    // their branch names (…_<shortWs>/<taskShort>), so archived prefix refs and stale worktree records
    // must still match. The owned-prefix check remains the primary gate; this only keeps legacy refs
    // within the same shape rather than widening to arbitrary namespaces.
    private static readonly Regex LegacyOwnedBranch = new(
        "^vellera/[a-z]+_[0-9a-f]{12}(?:[-/].*)?$", RegexOptions.Compiled);
}
