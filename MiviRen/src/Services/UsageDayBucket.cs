using System.Text.Json;
using MiviRen.Models;

namespace MiviRen.Services
{
    /// <summary>
    /// One usage bucket: a (day, model) pair with the four token counters and its cost.
    /// </summary>
    public sealed record UsageDayBucket(
        string Day,
        string Model,
        long InputTokens,
        long OutputTokens,
        long CacheCreationTokens,
        long CacheReadTokens,
        double CostUsd);
}
