/*
 * Forwards every runtime call unchanged to one of three CLI runtimes, chosen by the job's model
 * through For. The choice is made again on each call, so jobs for the same mission can go to
 * different providers. Nothing is cached or shared between calls. The arguments and cancellation
 * token pass through as they are, and the chosen runtime's task is returned directly.
 */
using MiviRen.Models;

namespace MiviRen.Runtime;

/// <summary>
/// Sends each call to the CLI runtime of the job's model: grok* to Grok, codex/gpt-/o&lt;digit&gt; to
/// Codex, everything else to Claude (the same rule as <see cref="AgentCli.ProviderForModel"/>).
/// </summary>
public sealed class ProviderRoutingAgentRuntime(
    ClaudeCliAgentRuntime claude,
    GrokCliAgentRuntime grok,
    CodexCliAgentRuntime codex) : IAgentRuntime
{
    /// <summary>Read before any job exists, so it names the default provider.</summary>
    public RuntimeType Type => claude.Type;

    /// <summary>
    /// These methods await nothing themselves, so results, exceptions and cancellation all come
    /// from the chosen runtime's task.
    /// </summary>
    public Task<LeadPlan> CreatePlanAsync(AgentJob job, Mission mission, CancellationToken ct = default) =>
        For(job).CreatePlanAsync(job, mission, ct);

    public Task<IReadOnlyList<string>> SplitWorkAsync(AgentJob job, Mission mission, int parts, CancellationToken ct = default) =>
        For(job).SplitWorkAsync(job, mission, parts, ct);

    public Task<ScoutResult> RunScoutAsync(AgentJob job, Mission mission, int scoutIndex, CancellationToken ct = default) =>
        For(job).RunScoutAsync(job, mission, scoutIndex, ct);

    public Task<BuilderResult> RunBuilderAsync(AgentJob job, Mission mission, Worktree worktree, CancellationToken ct = default) =>
        For(job).RunBuilderAsync(job, mission, worktree, ct);

    public Task<ReviewResult> RunReviewerAsync(AgentJob job, Mission mission, string builderDiff, CancellationToken ct = default) =>
        For(job).RunReviewerAsync(job, mission, builderDiff, ct);

    public Task<TestResult> RunTesterAsync(AgentJob job, Mission mission, Worktree worktree, CancellationToken ct = default) =>
        For(job).RunTesterAsync(job, mission, worktree, ct);

    public Task<AttemptResult> RunAttemptAsync(AgentJob job, Mission mission, Worktree? worktree, int attemptIndex, CancellationToken ct = default) =>
        For(job).RunAttemptAsync(job, mission, worktree, attemptIndex, ct);

    public Task<string> WriteDirectorDebriefAsync(AgentJob job, Mission mission, string context, CancellationToken ct = default) =>
        For(job).WriteDirectorDebriefAsync(job, mission, context, ct);

    public Task<LeadReply> WriteDirectorReplyAsync(AgentJob job, Mission mission, string context, string userMessage, CancellationToken ct = default) =>
        For(job).WriteDirectorReplyAsync(job, mission, context, userMessage, ct);

    public Task<string> RunDirectTaskAsync(AgentJob job, Mission mission, string request, CancellationToken ct = default) =>
        For(job).RunDirectTaskAsync(job, mission, request, ct);

    /// <summary>
    /// Grok and OpenAI are the only providers mapped by name; any other value from ProviderForModel
    /// falls to the Claude runtime.
    /// </summary>
    private IAgentRuntime For(AgentJob job) => AgentCli.ProviderForModel(job.Model) switch
    {
        AgentProvider.Grok => grok,
        AgentProvider.OpenAI => codex,
        _ => claude,
    };
}
