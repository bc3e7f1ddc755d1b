/*
 * Records one model call's token counts and cost, tagged with workspace, mission, role and model,
 * as an entity the store can keep.
 */
using MiviRen.Store;

namespace MiviRen.Models;

public record UsageRecord : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string MissionId { get; set; } = "";
    public string RoleName { get; set; } = "";
    public string Model { get; set; } = "";
    public int InputTokens { get; set; }
    public int CacheCreationTokens { get; set; }
    public int CacheReadTokens { get; set; }
    public int OutputTokens { get; set; }
    /// <summary>
    /// A double in US dollars, so summed costs may carry rounding.
    /// </summary>
    public double CostUsd { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
