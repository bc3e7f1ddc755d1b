/*
 * Keeps review gates in the store and writes each change to the swarm event log. Create adds a
 * Pending gate for a mission and records gate.review.created. Submit loads an existing gate by id,
 * overwrites its verdict fields and records an event named after the new status. Lookups by
 * mission return gates in the store's query order.
 */
using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

/// <summary>
/// The review gate: opened for a mission's builder session, and holding the reviewer's explicit
/// verdict with its summary, risks and required changes.
/// </summary>
public sealed class ReviewGateService
{
    private readonly IVelleraStore _store;
    private readonly SwarmEventService _events;

    public ReviewGateService(IVelleraStore store, SwarmEventService events)
    {
        _store = store;
        _events = events;
    }

    public ReviewGate Create(string workspaceId, string launchId, string missionId,
        string? reviewerRoleId, string? builderSessionId)
    {
        // A null reviewer or builder id is stored as an empty string, but the event below gets the
        // reviewer id as passed, null included.
        var gate = new ReviewGate
        {
            Id = Ids.New("rev"),
            WorkspaceId = workspaceId,
            LaunchId = launchId,
            MissionId = missionId,
            ReviewerRoleId = reviewerRoleId ?? "",
            BuilderSessionId = builderSessionId ?? "",
            Status = GateStatus.Pending,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        _store.Add(gate);
        _events.Record("gate.review.created", "Review gate opened.", workspaceId: workspaceId,
            launchId: launchId, missionId: missionId, roleId: reviewerRoleId);
        return gate;
    }

    /// <summary>
    /// Record the verdict. Any status is accepted, and a later Submit overwrites an earlier one.
    /// </summary>
    public ReviewGate Submit(string gateId, GateStatus status, string summary,
        IReadOnlyList<string>? risks, IReadOnlyList<string>? requiredChanges)
    {
        // Require throws InvalidOperationException for an unknown id, so nothing is saved or
        // logged.
        var gate = Require(gateId);
        gate.Status = status;
        gate.Summary = summary;
        // ToList copies the caller's list, and a null list is stored as empty.
        gate.Risks = risks?.ToList() ?? [];
        gate.RequiredChanges = requiredChanges?.ToList() ?? [];
        _store.Update(gate);
        // The event type is built from the status, for example GateStatus.Pending gives
        // "gate.review.pending".
        _events.Record("gate.review." + status.ToString().ToLowerInvariant(),
            $"Review gate {status}.", workspaceId: gate.WorkspaceId, launchId: gate.LaunchId,
            missionId: gate.MissionId, roleId: gate.ReviewerRoleId);
        return gate;
    }

    public IReadOnlyList<ReviewGate> ByTask(string missionId) =>
        _store.Query<ReviewGate>(g => g.MissionId == missionId);

    /// <summary>
    /// The last gate the query returns for the mission, or null when it has none.
    /// </summary>
    public ReviewGate? LatestForTask(string missionId) => ByTask(missionId).LastOrDefault();

    public ReviewGate? Get(string gateId) => _store.Get<ReviewGate>(gateId);

    public ReviewGate Require(string gateId) =>
        Get(gateId) ?? throw new InvalidOperationException($"Review gate '{gateId}' not found.");
}
