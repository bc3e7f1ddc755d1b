using System.Collections.Concurrent;
using MiviRen.Models;

namespace MiviRen.Director;

/// <summary>
/// Deterministic test double. Either plays back scripted decisions (useful for
/// driving the whole orchestrator in tests) or falls through to the
/// deterministic recovery policy, so the mock can exercise the real flow.
/// </summary>
public sealed class MockDirectorBrain : IDirectorBrain
{
    /// <summary>
    /// A thread-safe queue, so tests may enqueue while the brain is deciding; decisions play back
    /// in FIFO order.
    /// </summary>
    private readonly ConcurrentQueue<DirectorDecision> _scripted = new();

    /// <summary>
    /// A fixed clock keeps timestamps deterministic across runs.
    /// </summary>
    public DateTimeOffset Clock { get; set; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public MockDirectorBrain Enqueue(DirectorDecision decision)
    {
        _scripted.Enqueue(decision);
        return this;
    }

    public MockDirectorBrain Enqueue(
        DirectorDecisionType type,
        string reason = "scripted",
        RoleKind? targetRole = null,
        string? taskId = null,
        string? targetAgentId = null,
        string? expectedOutput = null,
        string? userMessage = null) => Enqueue(new DirectorDecision
        {
            Type = type,
            Reason = reason,
            TargetRole = targetRole,
            TaskId = taskId,
            TargetAgentId = targetAgentId,
            ExpectedOutput = expectedOutput,
            UserMessage = userMessage
        });

    public Task<DirectorDecision> DecideAsync(MissionDigest digest, CancellationToken ct = default)
    {
        // Once the script is exhausted, each call falls through to the recovery policy, so a test
        // can script only the opening steps.
        DirectorDecision decision = _scripted.TryDequeue(out DirectorDecision? next) && next is not null
            ? next
            : DirectorRecoveryPolicy.Decide(digest);

        // Always stamped with the digest's mission, overwriting whatever a scripted decision
        // carried.
        decision.MissionId = digest.Mission.Id;
        if (decision.CreatedAt == default) decision.CreatedAt = Clock;
        return Task.FromResult(decision);
    }
}
