/*
 * Keeps worktree records in the store: a path, branch and base branch tied to a workspace and
 * optionally to a launch, mission and session. Create and SetStatus each write the record and log
 * a worktree event carrying those links. LinkSession attaches a session without logging. ByTask
 * lists the worktrees stored under a mission id.
 */
using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services
{
    /// <summary>
    /// Persisted worktree records. This service records the metadata of each worktree and
    /// surfaces worktrees against the mission they belong to.
    /// </summary>
    public sealed class WorktreeService
    {
        private readonly IVelleraStore _store;
        private readonly SwarmEventService _events;
        public WorktreeService(IVelleraStore store, SwarmEventService events)
        {
            _store = store;
            _events = events;
        }

        /// <summary>
        /// Only builds and stores the record with Created status. launchId, missionId and sessionId
        /// may be null and are passed to the event as given.
        /// </summary>
        public Worktree Create(string workspaceId, string? launchId, string? missionId, string? sessionId,
            string path, string branchName, string baseBranch)
        {
            var wt = new Worktree
            {
                Id = Ids.New("wt"),
                WorkspaceId = workspaceId,
                LaunchId = launchId,
                MissionId = missionId,
                SessionId = sessionId,
                Path = path,
                BranchName = branchName,
                BaseBranch = baseBranch,
                Status = WorktreeStatus.Created,
                CreatedAt = DateTimeOffset.UtcNow,
            };
            _store.Add(wt);
            _events.Record("worktree.created", $"Worktree created on branch {branchName}.",
                workspaceId, launchId, missionId, sessionId, null, null);
            return wt;
        }

        /// <summary>
        /// Requires an existing id; any status may follow any other.
        /// </summary>
        public Worktree SetStatus(string worktreeId, WorktreeStatus status)
        {
            var wt = Require(worktreeId);
            wt.Status = status;
            _store.Update(wt);
            _events.Record("worktree.status", $"Worktree is now {status}.",
                wt.WorkspaceId, wt.LaunchId, wt.MissionId, wt.SessionId, null, null);
            return wt;
        }

        /// <summary>
        /// Unlike SetStatus this records no event, and it returns what the store's Update returns.
        /// </summary>
        public Worktree LinkSession(string worktreeId, string sessionId)
        {
            var wt = Require(worktreeId);
            wt.SessionId = sessionId;
            return _store.Update(wt);
        }

        public IReadOnlyList<Worktree> ByTask(string missionId) =>
            _store.Query<Worktree>(w => w.MissionId == missionId);

        public Worktree? Get(string worktreeId) => _store.Get<Worktree>(worktreeId);
        public Worktree Require(string worktreeId) => Get(worktreeId) ?? throw new InvalidOperationException($"Worktree '{worktreeId}' not found.");
    }
}
