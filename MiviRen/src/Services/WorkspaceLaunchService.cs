/*
 * Creates and updates launch records in the store and logs a launch event for each write. Create
 * copies the preset's Id and Mode into a new record with Created status. SetStatus later moves the
 * record on, stamping start and end times from the status it is given.
 */
using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services
{
    /// <summary>
    /// Launch records: one row per click of Launch in a workspace. Records the chosen preset
    /// and mode, plus the start and end timestamps. Pure persistence.
    /// </summary>
    public sealed class WorkspaceLaunchService
    {
        private readonly IVelleraStore _store;
        private readonly SwarmEventService _events;

        public WorkspaceLaunchService(IVelleraStore store, SwarmEventService events)
        {
            _store = store;
            _events = events;
        }

        /// <summary>
        /// Blank or whitespace-only teamJson and repoPath are stored as null rather than as empty
        /// text.
        /// </summary>
        public WorkspaceLaunch Create(string workspaceId, LaunchPreset preset, string? teamJson = null, string? repoPath = null)
        {
            var launch = new WorkspaceLaunch
            {
                Id = Ids.New("lnch"),
                WorkspaceId = workspaceId,
                PresetId = preset.Id,
                Mode = preset.Mode,
                Status = LaunchStatus.Created,
                CreatedAt = DateTimeOffset.UtcNow,
                TeamJson = string.IsNullOrWhiteSpace(teamJson) ? null : teamJson,
                RepoPath = string.IsNullOrWhiteSpace(repoPath) ? null : repoPath,
            };
            _store.Add(launch);
            _events.Record("launch.created", $"Launch created in {preset.Mode} mode ({preset.Name}).",
                workspaceId, launch.Id, null, null, null, null);
            return launch;
        }

        /// <summary>
        /// StartedAt is set only on the first move to Running, so a repeat Running keeps the
        /// original start. EndedAt is set on every Completed, Failed or Canceled call and
        /// overwritten by a later one. No transition is checked, and an event is recorded even when
        /// the status is unchanged.
        /// </summary>
        public WorkspaceLaunch SetStatus(string launchId, LaunchStatus status)
        {
            var launch = Require(launchId);
            launch.Status = status;
            if (status == LaunchStatus.Running && launch.StartedAt is null) launch.StartedAt = DateTimeOffset.UtcNow;
            if (status is LaunchStatus.Completed or LaunchStatus.Failed or LaunchStatus.Canceled)
                launch.EndedAt = DateTimeOffset.UtcNow;
            _store.Update(launch);
            _events.Record("launch.status", $"Launch is now {status}.",
                launch.WorkspaceId, launch.Id, null, null, null, null);
            return launch;
        }

        public WorkspaceLaunch? Get(string launchId) => _store.Get<WorkspaceLaunch>(launchId);
        public WorkspaceLaunch Require(string launchId) => Get(launchId) ?? throw new InvalidOperationException($"Launch '{launchId}' not found.");
    }
}
