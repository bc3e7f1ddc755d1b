/*
 * Stores token counts and cost per workspace, task, role and model, and reads them back either per
 * task or summed into per-day, per-model totals. Record drops usage that reports itself empty, and
 * DailyBuckets rescans every stored record on each call.
 */
using MiviRen.Models;
using MiviRen.Runtime;
using MiviRen.Store;

namespace MiviRen.Services;

/// <summary>
/// Per-task / role / model token-cost ledger, plus the runtime's
/// <see cref="IUsageRecorder"/> sink.
/// </summary>
public sealed class UsageService : IUsageRecorder
{
    private readonly IVelleraStore _store;

    public UsageService(IVelleraStore store)
    {
        _store = store;
    }

    public void Record(string workspaceId, string? missionId, string roleName, string? model, TokenUsage usage)
    {
        // Empty usage returns before anything is written, so it adds no row.
        if (usage.IsEmpty) return;
        _store.Add(new UsageRecord
        {
            Id = Ids.New("use"),
            WorkspaceId = workspaceId,
            MissionId = missionId,
            RoleName = roleName,
            Model = model,
            InputTokens = usage.InputTokens,
            CacheCreationTokens = usage.CacheCreationTokens,
            CacheReadTokens = usage.CacheReadTokens,
            OutputTokens = usage.OutputTokens,
            CostUsd = usage.CostUsd,
            CreatedAt = DateTimeOffset.UtcNow,
        });
    }

    public IReadOnlyList<UsageRecord> ByTask(string missionId) =>
        _store.Query<UsageRecord>(u => u.MissionId == missionId);

    /// <summary>
    /// Usage bucketed per UTC day and model over the trailing <paramref name="days"/>,
    /// oldest first.
    /// </summary>
    public IReadOnlyList<UsageDayBucket> DailyBuckets(int days)
    {
        // Clamps the window: 0 or negative becomes 1 day, anything above 400 becomes 400.
        var span = Math.Clamp(days, 1, 400);
        // Inclusive start day: with span 7 the window is today plus the six days before it.
        var first = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-(span - 1));
        var acc = new Dictionary<(string Day, string Model), long[]>(); // in, out, cacheCreate, cacheRead
        var cost = new Dictionary<(string Day, string Model), double>();
        foreach (var u in _store.All<UsageRecord>())
        {
            var day = DateOnly.FromDateTime(u.CreatedAt.UtcDateTime);
            if (day < first) continue;
            // Null or blank models are grouped under "unknown", and the yyyy-MM-dd day text sorts
            // in date order.
            var key = (day.ToString("yyyy-MM-dd"), string.IsNullOrWhiteSpace(u.Model) ? "unknown" : u.Model!);
            if (!acc.TryGetValue(key, out var v)) { v = new long[4]; acc[key] = v; }
            v[0] += u.InputTokens;
            v[1] += u.OutputTokens;
            v[2] += u.CacheCreationTokens;
            v[3] += u.CacheReadTokens;
            // Cost uses a second dictionary with the same keys as acc, so cost[kv.Key] below
            // always exists.
            cost[key] = cost.GetValueOrDefault(key) + u.CostUsd;
        }
        // Sorts by day only, which gives oldest first.
        return acc
            .Select(kv => new UsageDayBucket(kv.Key.Day, kv.Key.Model,
                kv.Value[0], kv.Value[1], kv.Value[2], kv.Value[3], cost[kv.Key]))
            .OrderBy(b => b.Day)
            .ToList();
    }
}
