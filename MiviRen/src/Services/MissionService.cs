using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

/// <summary>
/// Missions (work cards): creation, status and archiving. Any status may follow any other; the
/// callers hold the transition logic.
/// </summary>
public sealed class MissionService(IVelleraStore store, SwarmEventService events)
{
    public Mission Create(string workspaceId, string launchId, string title, string brief)
    {
        var now = DateTimeOffset.UtcNow;
        var mission = new Mission
        {
            Id = Ids.New("mission"),
            WorkspaceId = workspaceId,
            LaunchId = launchId,
            Title = title,
            Brief = brief,
            Status = MissionStatus.Draft,
            CreatedAt = now,
            UpdatedAt = now,
        };
        store.Add(mission);
        events.Record("mission.created", $"Mission created: {title}",
            workspaceId: workspaceId, launchId: launchId, missionId: mission.Id);
        return mission;
    }

    public Mission SetStatus(string missionId, MissionStatus status)
    {
        var mission = Require(missionId);
        mission.Status = status;
        Update(mission);
        events.Record("mission.status", $"Mission is now {status}.",
            workspaceId: mission.WorkspaceId, launchId: mission.LaunchId, missionId: mission.Id);
        return mission;
    }

    /// <summary>Saves fields the caller has already changed; no event.</summary>
    public Mission Update(Mission mission)
    {
        mission.UpdatedAt = DateTimeOffset.UtcNow;
        return store.Update(mission);
    }

    /// <summary>
    /// Flags the mission archived and keeps its row. A mission whose run is still in flight is
    /// refused with InvalidOperationException and left untouched.
    /// </summary>
    public Mission Archive(string missionId)
    {
        var mission = Require(missionId);
        if (mission.Status is MissionStatus.Running or MissionStatus.ReviewReady or MissionStatus.TestReady)
            throw new InvalidOperationException($"Mission '{missionId}' is still running — finish or cancel it first.");
        mission.Archived = true;
        Update(mission);
        events.Record("mission.archived", "Mission archived.",
            workspaceId: mission.WorkspaceId, launchId: mission.LaunchId, missionId: mission.Id);
        return mission;
    }

    /// <summary>Archives the workspace's finished missions and returns how many.</summary>
    public int ArchiveFinished(string workspaceId)
    {
        var finished = store.Query<Mission>(m => m.WorkspaceId == workspaceId && !m.Archived
            && m.Status is MissionStatus.Merged or MissionStatus.Rejected or MissionStatus.Failed or MissionStatus.Canceled);
        foreach (var mission in finished)
        {
            mission.Archived = true;
            Update(mission);
        }
        return finished.Count;
    }

    /// <summary>Every mission not archived.</summary>
    public IReadOnlyList<Mission> All() =>
        store.Query<Mission>(m => !m.Archived);

    /// <summary>The workspace's missions that are not archived.</summary>
    public IReadOnlyList<Mission> ByWorkspace(string workspaceId) =>
        store.Query<Mission>(m => m.WorkspaceId == workspaceId && !m.Archived);

    /// <summary>The launch's mission; a launch creates at most one.</summary>
    public Mission? ByLaunch(string launchId) =>
        store.Query<Mission>(m => m.LaunchId == launchId).FirstOrDefault();

    public Mission? Get(string missionId) => store.Get<Mission>(missionId);

    public Mission Require(string missionId) =>
        Get(missionId) ?? throw new InvalidOperationException($"Mission '{missionId}' not found.");
}
