/*
 * Stores operator decisions, emits a "decision.recorded" event for each one, and answers lookups
 * by mission id.
 */
using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

/// <summary>
/// The journal of operator decisions. Each decision is recorded before it is acted on.
/// </summary>
public sealed class DecisionService(IVelleraStore store, SwarmEventService events)
{
    public Decision Record(string workspaceId, string? launchId, string missionId, DecisionKind kind, string? reason)
    {
        var decision = new Decision
        {
            Id = Ids.New("dec"),
            WorkspaceId = workspaceId,
            LaunchId = launchId,
            MissionId = missionId,
            Kind = kind,
            Reason = reason,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        // The decision is stored first and the event recorded after it, both carrying the same
        // workspace, launch and mission ids.
        store.Add(decision);
        events.Record("decision.recorded", $"Operator decision: {kind}",
            workspaceId: workspaceId, launchId: launchId, missionId: missionId);
        return decision;
    }

    /// <summary>
    /// True when at least one decision of that kind exists for the mission.
    /// </summary>
    public bool HasDecision(string missionId, DecisionKind kind) =>
        store.Query<Decision>(d => d.MissionId == missionId && d.Kind == kind).Count > 0;

    /// <summary>
    /// Filters by mission id and returns decisions of every kind.
    /// </summary>
    public IReadOnlyList<Decision> ByTask(string missionId) =>
        store.Query<Decision>(d => d.MissionId == missionId);
}
