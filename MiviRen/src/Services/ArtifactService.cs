/*
 * Stores content that a role's session produced as artifacts, each with a fresh "art" id and
 * creation time. Each one records an "artifact.created" event, and artifacts can be read back by
 * mission or by id.
 */
using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

public sealed class ArtifactService(IVelleraStore store, SwarmEventService events)
{
    public Artifact Create(string workspaceId, string launchId, string missionId, string sessionId,
        string roleId, ArtifactType type, string title, string content,
        string? path = null, string? boardCardId = null)
    {
        // Path and boardCardId are optional and stored as given; the event text joins the type
        // value and the title, as in "<type> artifact: <title>".
        var artifact = new Artifact
        {
            Id = Ids.New("art"),
            WorkspaceId = workspaceId,
            LaunchId = launchId,
            MissionId = missionId,
            SessionId = sessionId,
            RoleId = roleId,
            BoardCardId = boardCardId,
            Type = type,
            Title = title,
            Content = content,
            Path = path,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        store.Add(artifact);
        events.Record("artifact.created", $"{type} artifact: {title}",
            workspaceId: workspaceId, launchId: launchId, missionId: missionId, sessionId: sessionId, roleId: roleId);
        return artifact;
    }

    public IReadOnlyList<Artifact> ByTask(string missionId) =>
        store.Query<Artifact>(a => a.MissionId == missionId);

    public Artifact? Get(string artifactId) => store.Get<Artifact>(artifactId);
}
