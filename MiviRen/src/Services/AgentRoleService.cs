/*
 * Creates agent roles for a mission and keeps their status, session and activity in the shared
 * store. Create starts each role as Idle with a fresh "role" id. SetStatus, SetSession and
 * SetActivity each change one field and write the role back. Only Create, SetStatus and Remove
 * record events. Get returns null for an unknown id, while Require throws.
 */
using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

public sealed class AgentRoleService(IVelleraStore store, SwarmEventService events)
{
    public AgentRole Create(string workspaceId, string missionId, RoleKind role,
        string name, string systemPrompt, AgentProvider provider = AgentProvider.Claude, string model = "")
    {
        var agentRole = new AgentRole
        {
            Id = Ids.New("role"),
            MissionId = missionId,
            Role = role,
            Name = name,
            Status = RoleStatus.Idle,
            SystemPrompt = systemPrompt,
            Provider = provider,
            Model = model,
        };
        store.Add(agentRole);
        events.Record("role.created", name + " role created.",
            workspaceId: workspaceId, missionId: missionId, roleId: agentRole.Id);
        return agentRole;
    }

    public AgentRole SetStatus(string workspaceId, string roleId, RoleStatus status)
    {
        // Require throws for an unknown id before the store is updated or an event is recorded;
        // the event text uses the role's stored name and mission.
        var role = Require(roleId);
        role.Status = status;
        store.Update(role);
        events.Record("role.status", $"{role.Name} is now {status}.",
            workspaceId: workspaceId, missionId: role.MissionId, roleId: role.Id);
        return role;
    }

    public AgentRole SetSession(string roleId, string sessionId)
    {
        var role = Require(roleId);
        role.CurrentSessionId = sessionId;
        return store.Update(role);
    }

    /// <summary>Records a progress slug ("Editing auth.cs") for the role; a blank one clears it.</summary>
    public void SetActivity(string roleId, string? activity)
    {
        // Unlike the other setters, this uses Get, so an unknown role id does nothing: it does not
        // throw and records no event.
        var role = Get(roleId);
        if (role is null) return;
        role.Activity = string.IsNullOrWhiteSpace(activity) ? null : activity;
        store.Update(role);
    }

    public bool Remove(string workspaceId, string roleId)
    {
        // The role is read before removal so its name and mission are still there for the event.
        // False means either an unknown id or a store that reported nothing removed.
        var role = Get(roleId);
        if (role is null) return false;
        var removed = store.Remove<AgentRole>(roleId);
        if (removed)
            events.Record("role.removed", role.Name + " removed from the crew.",
                workspaceId: workspaceId, missionId: role.MissionId, roleId: roleId);
        return removed;
    }

    public IReadOnlyList<AgentRole> ByTask(string missionId) =>
        store.Query<AgentRole>(r => r.MissionId == missionId);

    /// <summary>
    /// If a mission has several roles of the same kind, this returns the first one the store's
    /// query yields.
    /// </summary>
    public AgentRole? OfKind(string missionId, RoleKind kind) =>
        store.Query<AgentRole>(r => r.MissionId == missionId && r.Role == kind).FirstOrDefault();

    public AgentRole? Get(string roleId) => store.Get<AgentRole>(roleId);

    public AgentRole Require(string roleId) =>
        Get(roleId) ?? throw new InvalidOperationException($"Role '{roleId}' not found.");
}
