/*
 * Builds a node-and-edge graph of a mission's crew from the services' current data. Build loads
 * the mission, roles, sessions and usage, then adds a fixed "user" node, the director with an edge
 * from the user, each other role with an edge from the director, edges drawn from role-to-role
 * messages, and a node for the latest pull request. NodeForRole works out each role node's cost
 * and runtime. Three switch helpers turn role statuses and message types into the graph's string
 * labels.
 */
using MiviRen.Models;
using MiviRen.Services;

namespace MiviRen.Host;

/// <summary>
/// Assembles the crew graph for a mission from sessions, roles, messages, and usage — the same live
/// data everywhere. Runtime is the role's total session time: start of its first session to the end of its last.
/// </summary>
public sealed class CrewGraphService(
    MissionService missions,
    AgentRoleService roles,
    AgentSessionService sessions,
    AgentMessageService messages,
    UsageService usage,
    PullRequestService pullRequests)
{
    /// <summary>
    /// The graph for a mission, or null when the mission doesn't exist.
    /// </summary>
    public CrewGraph? Build(string missionId)
    {
        var mission = missions.Get(missionId);
        if (mission is null) return null;

        var allRoles = roles.ByTask(missionId);
        var allSessions = sessions.ByTask(missionId);
        // Costs are summed per role name, not role id, so roles sharing a name share one total.
        // For example, usage rows of 0.5 and 0.25 for "coder" give 0.75.
        var costByRole = usage.ByTask(missionId)
            .GroupBy(u => u.RoleName)
            .ToDictionary(g => g.Key, g => g.Sum(u => u.CostUsd));

        var nodes = new List<GraphNode> { new("user", "user", "You") };
        var edges = new List<GraphEdge>();

        // Only the first Director becomes the director node, and the loop below skips every
        // Director, so any further Director gets no node.
        var director = allRoles.FirstOrDefault(r => r.Role == RoleKind.Director);
        if (director is not null)
        {
            nodes.Add(NodeForRole(director, allSessions, costByRole, isDirector: true));
            edges.Add(new GraphEdge("e_user_director", "user", director.Id, "assigned", "mission", "done"));
        }

        foreach (var role in allRoles.Where(r => r.Role != RoleKind.Director))
        {
            nodes.Add(NodeForRole(role, allSessions, costByRole, isDirector: false));
            if (director is not null)
                edges.Add(new GraphEdge("e_dir_" + role.Id, director.Id, role.Id, "assigned",
                    role.Role.ToString().ToLowerInvariant(), EdgeStatus(role.Status)));
        }

        // Messages between crew members become edges — the team's actual conversation.
        var roleIds = allRoles.Select(r => r.Id).ToHashSet();
        // Messages whose sender or receiver is not one of this mission's roles are dropped, so no
        // edge points at a missing node. Each (from, to, type) triple keeps only its last message
        // in the order ByTask returns. Two ReviewRequest messages from A to B yield one edge.
        var latestPerPair = messages.ByTask(missionId)
            .Where(m => m.FromRoleId is not null && m.ToRoleId is not null
                        && roleIds.Contains(m.FromRoleId) && roleIds.Contains(m.ToRoleId))
            .GroupBy(m => (m.FromRoleId, m.ToRoleId, m.Type))
            .Select(g => g.Last())
            .ToList();
        foreach (var message in latestPerPair)
        {
            var edgeType = EdgeTypeFor(message.Type);
            // Message types that EdgeTypeFor does not map produce no edge.
            if (edgeType is null) continue;
            edges.Add(new GraphEdge("e_msg_" + message.Id,
                message.FromRoleId!, message.ToRoleId!, edgeType, message.Subject, "done",
                MessageId: message.Id));
        }

        // The latest PR, as the delivery end of the graph.
        if (pullRequests.Latest(missionId) is { } pr)
        {
            // The node id "pr" is fixed, so the graph holds at most one pull request node.
            nodes.Add(new GraphNode("pr", "pr", pr.Status == PullRequestStatus.Merged ? "Merged" : "Pull Request",
                Status: pr.Status == PullRequestStatus.Merged ? "complete" : "waiting",
                PrUrl: pr.PrUrl));
            if (director is not null)
                edges.Add(new GraphEdge("e_dir_pr", director.Id, "pr", "created_pr", "PR",
                    pr.Status == PullRequestStatus.Merged ? "done" : "active"));
        }

        return new CrewGraph(nodes, edges);
    }

    private static GraphNode NodeForRole(
        AgentRole role,
        IReadOnlyList<AgentSession> sessions,
        IReadOnlyDictionary<string, double> costByRole,
        bool isDirector)
    {
        var roleSessions = sessions.Where(s => s.RoleId == role.Id).ToList();
        double? runtime = null;
        // DefaultIfEmpty makes Min and Max return the default value instead of throwing when no
        // session has a timestamp.
        var start = roleSessions.Where(s => s.StartedAt is not null).Select(s => s.StartedAt!.Value).DefaultIfEmpty()
            .Min();
        var end = roleSessions.Where(s => s.EndedAt is not null).Select(s => s.EndedAt!.Value).DefaultIfEmpty()
            .Max();
        // Runtime stays null unless both bounds exist and the end is after the start. A first
        // start at 10:00 and a last end at 10:30 give 1800 seconds.
        if (start != default && end != default && end > start)
            runtime = (end - start).TotalSeconds;
        // A role with no usage rows keeps a cost of 0.
        costByRole.TryGetValue(role.Name, out var cost);
        return new GraphNode(role.Id, isDirector ? "director" : "agent", role.Name,
            role.Role.ToString().ToLowerInvariant(), NodeStatus(role.Status),
            cost, runtime, role.Activity, role.CurrentSessionId);
    }

    /// <summary>
    /// Waiting and Blocked share the "waiting" label, and statuses not listed fall back to "idle".
    /// </summary>
    private static string NodeStatus(RoleStatus status) => status switch
    {
        RoleStatus.Idle => "idle",
        RoleStatus.Assigned => "thinking",
        RoleStatus.Running => "running",
        RoleStatus.Waiting => "waiting",
        RoleStatus.Blocked => "waiting",
        RoleStatus.Complete => "complete",
        RoleStatus.Failed => "failed",
        _ => "idle"
    };

    /// <summary>
    /// Idle, Waiting, Blocked and Failed roles all get a "pending" edge.
    /// </summary>
    private static string EdgeStatus(RoleStatus status) => status switch
    {
        RoleStatus.Assigned or RoleStatus.Running => "active",
        RoleStatus.Complete => "done",
        RoleStatus.Blocked or RoleStatus.Failed => "pending",
        _ => "pending"
    };

    /// <summary>
    /// A null result tells Build to skip that message.
    /// </summary>
    private static string? EdgeTypeFor(MessageType type) => type switch
    {
        MessageType.PatchReady => "handoff",
        MessageType.ReviewRequest or MessageType.ReviewResult => "reviewed",
        MessageType.TestRequest or MessageType.TestResult => "tested",
        MessageType.Blocker => "blocked",
        MessageType.Decision => "approved",
        _ => null
    };
}
