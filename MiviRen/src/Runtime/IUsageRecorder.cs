/*
 * Records token usage per workspace, mission, role name and model.
 */
namespace MiviRen.Runtime;

public interface IUsageRecorder
{
    void Record(string workspaceId, string missionId, string roleName, string model, TokenUsage usage);
}
