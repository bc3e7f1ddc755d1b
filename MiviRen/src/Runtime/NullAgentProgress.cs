using MiviRen.Services;

namespace MiviRen.Runtime;

/// <summary>
/// Test-only <see cref="IAgentProgress"/>: the seam exists so the runtime can stay
/// ignorant of SignalR, and this is the seam. Does nothing.
/// </summary>
public sealed class NullAgentProgress : IAgentProgress
{
    /// <summary>
    /// Discards every report.
    /// </summary>
    public void Report(string workspaceId, string roleId, string activity)
    {
    }
}
