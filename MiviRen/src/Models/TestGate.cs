/*
 * Holds one gate record that ties a command, its captured output and a status to a workspace,
 * launch, mission, tester role and builder session.
 */
using MiviRen.Store;

namespace MiviRen.Models;

public record TestGate : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string LaunchId { get; set; } = "";
    public string MissionId { get; set; } = "";
    public string TesterRoleId { get; set; } = "";
    public string BuilderSessionId { get; set; } = "";
    public GateStatus Status { get; set; }
    public string Command { get; set; } = "";
    public string Output { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}
