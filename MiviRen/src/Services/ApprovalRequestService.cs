/*
 * Keeps approval requests that need an operator's decision. Create stores a Pending request with a
 * fresh "appr" id and the current time, then records "approval.requested". Resolve sets the
 * request to Approved or Denied, stamps who resolved it and when, and records a matching event.
 * PendingForCard lists the requests still waiting for a decision.
 */
using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

public sealed class ApprovalRequestService(IVelleraStore store, SwarmEventService events)
{
    public ApprovalRequest Create(string workspaceId, string missionId, string launchId,
        string? requestedBy, ApprovalActionType actionType, string title, string description,
        RiskLevel riskLevel = RiskLevel.Low, string? payloadJson = null)
    {
        var request = new ApprovalRequest
        {
            Id = Ids.New("appr"),
            WorkspaceId = workspaceId,
            MissionId = missionId,
            LaunchId = launchId,
            RequestedBy = requestedBy,
            ActionType = actionType,
            Title = title,
            Description = description,
            RiskLevel = riskLevel,
            PayloadJson = payloadJson,
            Status = ApprovalStatus.Pending,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        store.Add(request);
        events.Record("approval.requested", "Approval needed: " + title,
            workspaceId: workspaceId, launchId: launchId, missionId: missionId);
        return request;
    }

    /// <summary>
    /// No check that the request is still Pending: resolving twice replaces the earlier outcome,
    /// time and resolver. For example, Resolve(id, false, null) sets Denied with resolver
    /// "operator" and records "approval.denied" with text "Denied: " plus the title.
    /// </summary>
    public ApprovalRequest Resolve(string requestId, bool approved, string? resolvedBy)
    {
        var request = Require(requestId);
        request.Status = approved ? ApprovalStatus.Approved : ApprovalStatus.Denied;
        request.ResolvedAt = DateTimeOffset.UtcNow;
        request.ResolvedBy = resolvedBy ?? "operator";
        store.Update(request);
        events.Record(approved ? "approval.approved" : "approval.denied",
            (approved ? "Approved" : "Denied") + ": " + request.Title,
            workspaceId: request.WorkspaceId, launchId: request.LaunchId, missionId: request.MissionId);
        return request;
    }

    /// <summary>
    /// Both card queries filter by MissionId; PendingForCard also requires Status to be Pending.
    /// </summary>
    public IReadOnlyList<ApprovalRequest> ByCard(string missionId) =>
        store.Query<ApprovalRequest>(a => a.MissionId == missionId);

    public IReadOnlyList<ApprovalRequest> PendingForCard(string missionId) =>
        store.Query<ApprovalRequest>(a => a.MissionId == missionId && a.Status == ApprovalStatus.Pending);

    public ApprovalRequest? Get(string requestId) => store.Get<ApprovalRequest>(requestId);

    public ApprovalRequest Require(string requestId) =>
        Get(requestId) ?? throw new InvalidOperationException($"Approval request '{requestId}' not found.");
}
