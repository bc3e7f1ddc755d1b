/*
 * Immutable data records for request payloads, readiness results and guidance file contents; they
 * hold no logic and compare by value, field by field.
 */
namespace MiviRen.Host;

public sealed record DarkRunShiftRequest(bool? Rehearsal);
public sealed record DarkShiftStartIntent(DateTimeOffset? StopRequestedAt);
public sealed record DarkHoldoutRequest(string Title, string Content);
public sealed record DarkGuidanceWriteRequest(string File, string Content);
public sealed record ReadinessCheck(string Id, string Label, string Detail, bool Passed, string? FixHint = null);
/// <summary>
/// Ready is stored as given and is not derived from the Passed flags in Checks.
/// </summary>
public sealed record ReadinessReport(IReadOnlyList<ReadinessCheck> Checks, bool Ready);
public sealed record GuidanceFile(string File, bool Exists, string Content, bool IsDefault = false);
