/*
 * Contract for the agent backend. Type reports which runtime it is. Its methods take an AgentJob
 * and a Mission, plus role-specific inputs such as a worktree, a diff or a message, and return
 * plans, results or text. The launcher calls only Type and RunAttemptAsync.
 */
using MiviRen.Models;

namespace MiviRen.Runtime;

public interface IAgentRuntime
{
    RuntimeType Type { get; }

    Task<LeadPlan> CreatePlanAsync(AgentJob job, Mission mission, CancellationToken ct = default);

    Task<IReadOnlyList<string>> SplitWorkAsync(AgentJob job, Mission mission, int parts, CancellationToken ct = default);

    Task<ScoutResult> RunScoutAsync(AgentJob job, Mission mission, int scoutIndex, CancellationToken ct = default);

    Task<BuilderResult> RunBuilderAsync(AgentJob job, Mission mission, Worktree worktree, CancellationToken ct = default);

    Task<ReviewResult> RunReviewerAsync(AgentJob job, Mission mission, string builderDiff, CancellationToken ct = default);

    Task<TestResult> RunTesterAsync(AgentJob job, Mission mission, Worktree worktree, CancellationToken ct = default);

    /// <summary>
    /// The worktree may be null; the launcher passes index 0 for a solo run and 0 to
    /// ParallelAttemptCount-1 for parallel attempts.
    /// </summary>
    Task<AttemptResult> RunAttemptAsync(AgentJob job, Mission mission, Worktree? worktree, int attemptIndex, CancellationToken ct = default);

    Task<string> WriteDirectorDebriefAsync(AgentJob job, Mission mission, string context, CancellationToken ct = default);

    Task<LeadReply> WriteDirectorReplyAsync(AgentJob job, Mission mission, string context, string userMessage, CancellationToken ct = default);

    Task<string> RunDirectTaskAsync(AgentJob job, Mission mission, string request, CancellationToken ct = default);
}
