/*
 * Stores messages between agent roles or sessions of a mission in the shared store and reads them
 * back. Send builds each new message as Unread, with a fresh "msg" id and the current UTC time. It
 * adds the message to the store, then records a "message.sent" event tied to the sender role.
 * SetStatus and the queries work on the messages Send stored.
 */
using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

public sealed class AgentMessageService(IVelleraStore store, SwarmEventService events)
{
    public AgentMessage Send(string workspaceId, string launchId, string missionId,
        MessageType type, string subject, string body,
        string? fromRoleId = null, string? toRoleId = null,
        string? fromSessionId = null, string? toSessionId = null,
        IEnumerable<string>? artifactRefs = null)
    {
        // ToList copies artifactRefs into a new list, so a null sequence becomes an empty list and
        // later changes to the caller's sequence do not reach the message.
        var message = new AgentMessage
        {
            Id = Ids.New("msg"),
            WorkspaceId = workspaceId,
            LaunchId = launchId,
            MissionId = missionId,
            FromRoleId = fromRoleId,
            ToRoleId = toRoleId,
            FromSessionId = fromSessionId,
            ToSessionId = toSessionId,
            Type = type,
            Subject = subject,
            Body = body,
            ArtifactRefs = artifactRefs?.ToList() ?? [],
            Status = MessageStatus.Unread,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        store.Add(message);
        // The event comes after the store add, so if Add throws, no event is recorded.
        events.Record("message.sent", $"{type} message: {subject}", workspaceId: workspaceId, launchId: launchId, missionId: missionId, roleId: fromRoleId);
        return message;
    }

    /// <summary>
    /// A missing id throws through Require before anything changes; unlike Send, no event is
    /// recorded for a status change.
    /// </summary>
    public AgentMessage SetStatus(string messageId, MessageStatus status)
    {
        var message = Require(messageId);
        message.Status = status;
        return store.Update(message);
    }

    public IReadOnlyList<AgentMessage> ByTask(string missionId) =>
        store.Query<AgentMessage>(m => m.MissionId == missionId);

    /// <summary>
    /// Matching is exact equality; a null roleId matches messages whose role field is null.
    /// </summary>
    public IReadOnlyList<AgentMessage> ToRole(string roleId) =>
        store.Query<AgentMessage>(m => m.ToRoleId == roleId);

    public IReadOnlyList<AgentMessage> FromRole(string roleId) =>
        store.Query<AgentMessage>(m => m.FromRoleId == roleId);

    public IReadOnlyList<AgentMessage> OfType(string missionId, MessageType type) =>
        store.Query<AgentMessage>(m => m.MissionId == missionId && m.Type == type);

    public AgentMessage? Get(string messageId) => store.Get<AgentMessage>(messageId);

    public AgentMessage Require(string messageId) =>
        Get(messageId) ?? throw new InvalidOperationException($"Message '{messageId}' not found.");
}
