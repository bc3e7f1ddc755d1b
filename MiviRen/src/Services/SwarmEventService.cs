using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

/// <summary>
/// The event log every service writes to. Ids that are not given are stored as empty strings.
/// </summary>
public sealed class SwarmEventService(IVelleraStore store)
{
    public SwarmEvent Record(string type, string message,
        string? workspaceId = null, string? launchId = null, string? missionId = null,
        string? sessionId = null, string? roleId = null, string? payloadJson = null)
    {
        var e = new SwarmEvent
        {
            Id = Ids.New("evt"),
            WorkspaceId = workspaceId ?? "",
            LaunchId = launchId ?? "",
            MissionId = missionId ?? "",
            SessionId = sessionId ?? "",
            RoleId = roleId ?? "",
            Type = type,
            Message = message,
            PayloadJson = payloadJson ?? "",
            CreatedAt = DateTimeOffset.UtcNow,
        };
        store.Add(e);
        return e;
    }

    /// <summary>A mission's events, oldest first (the store keeps insertion order).</summary>
    public IReadOnlyList<SwarmEvent> ByTask(string missionId) =>
        store.Query<SwarmEvent>(e => e.MissionId == missionId);
}
