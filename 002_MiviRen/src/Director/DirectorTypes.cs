using MiviRen.Common;
using MiviRen.Models;
using MiviRen.Services;

namespace MiviRen.Director;

/// <summary>
/// The eleven kinds of step a brain may ask the engine to take, one per decision.
/// </summary>
public enum DirectorDecisionType { SpawnAgent, AssignTask, RequestReview, RequestRework, RequestTest, RequestFix, Synthesize, AskUser, Pause, Complete, Fail }

public sealed class DirectorOwnership
{
    public IReadOnlyList<string> AllowedPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ForbiddenPaths { get; init; } = Array.Empty<string>();
    public bool ReadOnly { get; init; }
}

/// <summary>
/// A single step chosen by the brain. MissionId and CreatedAt are settable so the caller can stamp
/// them after the decision is made.
/// </summary>
public sealed class DirectorDecision
{
    /// <summary>
    /// Each decision gets its own id, e.g. "dec_" followed by 32 hex digits, since format "N" drops
    /// the dashes.
    /// </summary>
    public string DecisionId { get; init; } = "dec_" + Guid.NewGuid().ToString("N");
    public string MissionId { get; set; } = "";
    public DirectorDecisionType Type { get; init; }
    public string? Reason { get; init; }
    public RoleKind? TargetRole { get; init; }
    public string? TaskId { get; init; }
    public string? TargetAgentId { get; init; }
    public string? ExpectedOutput { get; init; }
    public DirectorOwnership? Ownership { get; init; }
    public string? UserMessage { get; init; }
    public IReadOnlyList<string> RequiredApprovals { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to the creation time in UTC; the mock brain only overwrites it when it is still the
    /// default value.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// One decision, one engine step.
/// </summary>
public interface IDirectorBrain
{
    Task<DirectorDecision> DecideAsync(MissionDigest digest, CancellationToken ct = default);
}

public sealed record DigestApproval(string Id, string Action, string Risk, string Title);
