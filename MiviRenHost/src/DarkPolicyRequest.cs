/*
 * Declares two immutable request records: a policy record whose members are all nullable, and an
 * arming record with two required flags.
 */
using MiviRen;

namespace MiviRen.Host;

/// <summary>
/// Every member is nullable; the last seven default to null, so positional construction may omit
/// them, but earlier ones must still be passed, even as null.
/// </summary>
public sealed record DarkPolicyRequest(
    List<string>? Perimeter,
    bool? TriageMayReject,
    AutonomyLevel? Autonomy,
    int? CadenceSeconds,
    bool? WindowEnabled,
    int? WindowStartMinutes,
    int? WindowEndMinutes,
    int? JobsPerShift,
    List<string>? PriorityLadder,
    bool? FinishInFlightFirst,
    long? ShiftBudgetTokens,
    double? ShiftBudgetUsd,
    int? MaxConsecutiveFailedShifts,
    int? MaxNeedsYou,
    bool? StopOnPerimeterViolation,
    List<FactoryCheckSpec>? Checks,
    string? GateCommand,
    string? Posture,
    List<FactoryStepRoute>? StepRoutes,
    DeliveryMode? DeliveryMode,
    string? DeployCommand,
    bool? Rehearsal,
    bool? ContinuousExecution = null,
    bool? SelfPromptEnabled = null,
    string? SelfPromptGoal = null,
    int? SelfPromptMaxPerDay = null,
    int? SelfPromptIntervalMinutes = null,
    long? UsageLimitTokens = null,
    double? UsageLimitUsd = null
);

/// <summary>
/// Both flags are plain bools, so each must be given true or false.
/// </summary>
public sealed record DarkArmRequest(
    bool Armed,
    bool Force
);
