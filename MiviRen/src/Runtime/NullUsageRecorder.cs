namespace MiviRen.Runtime;

/// <summary>
/// <see cref="IUsageRecorder"/> that records nothing.
/// </summary>
public sealed class NullUsageRecorder : IUsageRecorder
{
    /// <summary>
    /// Discards every record.
    /// </summary>
    public void Record(string workspaceId, string missionId, string roleName, string model, TokenUsage usage)
    {
    }
}
