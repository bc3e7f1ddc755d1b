/*
 * Immutable records pair a decision's flow with an optional pending worker task, and carry a
 * worker's result with optional diff, review, test and failure details.
 */
using MiviRen.Models;

namespace MiviRen.Director;

public sealed record DecisionOutcome(DecisionFlow Flow, Task<WorkerOutcome>? Worker = null);

/// <summary>
/// Every parameter after Result is optional: Failed defaults to false and all others to null.
/// </summary>
public sealed record WorkerOutcome(
    string TaskId,
    RoleKind Role,
    string ActingRoleId,
    WorkerResult Result,
    string? Diff = null,
    GateStatus? ReviewStatus = null,
    IReadOnlyList<string>? ReviewRisks = null,
    IReadOnlyList<string>? ReviewRequired = null,
    GateStatus? TestStatus = null,
    string? TestCommand = null,
    string? TestOutput = null,
    bool Failed = false,
    string? FailMessage = null);
