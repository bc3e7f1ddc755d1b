using MiviRen.Models;

namespace MiviRen.Runtime;

/// <summary>
/// Tokens a single agent call consumed. <see cref="CacheReadTokens"/> is the part that kills usage
/// budgets: a growing system prompt re-reads the whole persona on every call, so cumulative
/// usage scales with calls x context growth rather than with output. Keeping cache-create
/// and cache-read separate is what makes a system-prompt growth regression visible.
/// </summary>
public record TokenUsage(int InputTokens, int CacheCreationTokens, int CacheReadTokens, int OutputTokens, double CostUsd)
{
    /// <summary>
    /// Shared instance for "nothing reported"; records compare by value, so a fresh all-zero
    /// instance also equals it.
    /// </summary>
    public static readonly TokenUsage Zero = new(0, 0, 0, 0, 0);

    /// <returns>True when every count and the cost are zero, as when a harness reported no usage.</returns>
    public bool IsEmpty => InputTokens == 0 && CacheCreationTokens == 0 && CacheReadTokens == 0 && OutputTokens == 0 && CostUsd == 0;
}
