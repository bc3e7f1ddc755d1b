/*
 * Sink for activity updates, identified by workspace id and role id.
 */
namespace MiviRen.Runtime;

public interface IAgentProgress
{
    void Report(string workspaceId, string roleId, string activity);
}
