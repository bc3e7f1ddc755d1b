/*
 * Tracks each agent session through its lifecycle and records an event at each step. Create stores
 * a Pending session tied to a launch, mission, role and optional worktree. Start moves it to
 * Running and stamps StartedAt. Complete sets it to Complete with EndedAt, the exit code and a
 * summary. Each step writes the session back to the store and records a matching "session.*" event
 * that carries the session's ids.
 */
using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

public sealed class AgentSessionService(IVelleraStore store, SwarmEventService events)
{
    public AgentSession Create(string workspaceId, string launchId, string missionId, string roleId,
        RuntimeType runtimeType, string? worktreeId = null)
    {
        var session = new AgentSession
        {
            Id = Ids.New("sess"),
            WorkspaceId = workspaceId,
            LaunchId = launchId,
            MissionId = missionId,
            RoleId = roleId,
            RuntimeType = runtimeType,
            WorktreeId = worktreeId,
            Status = SessionStatus.Pending,
        };
        store.Add(session);
        events.Record("session.created", "Agent session created.", workspaceId: workspaceId, launchId: launchId, missionId: missionId, sessionId: session.Id, roleId: roleId);
        return session;
    }

    /// <summary>
    /// No status check comes first, so calling Start again replaces StartedAt with the new time.
    /// </summary>
    public AgentSession Start(string sessionId)
    {
        var session = Require(sessionId);
        session.Status = SessionStatus.Running;
        session.StartedAt = DateTimeOffset.UtcNow;
        store.Update(session);
        events.Record("session.started", "Agent session started.",
            workspaceId: session.WorkspaceId, launchId: session.LaunchId, missionId: session.MissionId,
            sessionId: session.Id, roleId: session.RoleId);
        return session;
    }

    /// <summary>
    /// exitCode and summary are stored as given, including null. Complete does not need an earlier
    /// Start, so StartedAt is left as it was.
    /// </summary>
    public AgentSession Complete(string sessionId, int? exitCode, string? summary)
    {
        var session = Require(sessionId);
        session.Status = SessionStatus.Complete;
        session.EndedAt = DateTimeOffset.UtcNow;
        session.ExitCode = exitCode;
        session.Summary = summary;
        store.Update(session);
        events.Record("session.complete", "Agent session complete.",
            workspaceId: session.WorkspaceId, launchId: session.LaunchId, missionId: session.MissionId,
            sessionId: session.Id, roleId: session.RoleId);
        return session;
    }

    public IReadOnlyList<AgentSession> ByTask(string missionId) =>
        store.Query<AgentSession>(s => s.MissionId == missionId);

    public AgentSession? Get(string sessionId) => store.Get<AgentSession>(sessionId);

    public AgentSession Require(string sessionId) =>
        Get(sessionId) ?? throw new InvalidOperationException($"Session '{sessionId}' not found.");
}
