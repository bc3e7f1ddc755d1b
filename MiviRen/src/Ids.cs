using System;

namespace MiviRen;

/// <summary>
/// Stable, human-scannable ids ("<prefix>_<12 hex>") for missions / sessions / roles and the other stored records.
/// 48 bits keeps collisions negligible inside a single workspace's lifetime.
/// </summary>
public static class Ids
{
    public static string New(string prefix)
        => $"{prefix}_{Guid.NewGuid():N}"[..(prefix.Length + 1 + 12)];
}
