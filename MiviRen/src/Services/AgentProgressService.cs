/*
 * Passes progress text to the role's activity, skipping blank role ids; the workspace id is not
 * used.
 */
using MiviRen.Runtime;

namespace MiviRen.Services;

public sealed class AgentProgressService(AgentRoleService roles) : IAgentProgress
{
    public void Report(string workspaceId, string roleId, string activity)
    {
        if (!string.IsNullOrWhiteSpace(roleId))
            roles.SetActivity(roleId, activity);
    }
}
