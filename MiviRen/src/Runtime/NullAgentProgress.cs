using MiviRen.Services;

namespace MiviRen.Runtime;

/// <summary>
/// Test-only <see cref="IAgentProgress"/>: the seam exists so the runtime can stay
/// ignorant of where progress goes (the host wires <see cref="AgentProgressService"/>). Does nothing.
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
