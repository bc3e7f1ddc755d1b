using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

/// <summary>
/// The Director loop's crew tasks. Callers record their own events.
/// </summary>
public sealed class CrewTaskService(IVelleraStore store)
{
    /// <summary>
    /// New tasks start Pending. The board card is created later by the executor, so
    /// <paramref name="boardVisible"/> is not stored.
    /// </summary>
    public CrewTask Create(string workspaceId, string missionId, string title, RoleKind role,
        string instructions, bool boardVisible = false)
    {
        var now = DateTimeOffset.UtcNow;
        var task = new CrewTask
        {
            Id = Ids.New("task"),
            WorkspaceId = workspaceId,
            MissionId = missionId,
            Title = title,
            Instructions = instructions,
            Role = role,
            Status = CrewTaskStatus.Pending,
            CreatedAt = now,
            UpdatedAt = now,
        };
        return store.Add(task);
    }

    public CrewTask Update(CrewTask task)
    {
        task.UpdatedAt = DateTimeOffset.UtcNow;
        return store.Update(task);
    }

    /// <summary>A mission's tasks in creation order.</summary>
    public IReadOnlyList<CrewTask> ByMission(string missionId) =>
        store.Query<CrewTask>(t => t.MissionId == missionId);

    public CrewTask? Get(string taskId) => store.Get<CrewTask>(taskId);
}
