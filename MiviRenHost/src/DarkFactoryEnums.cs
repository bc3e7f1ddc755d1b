/*
 * Declares the host's factory enumerations, covering autonomy, delivery, escalation, approval,
 * work, factory state and trigger kinds; every member sets its number explicitly, so reordering
 * members does not change their values.
 */
namespace MiviRen.Host;

public enum AutonomyLevel
{
    L3 = 0,
    L4 = 1,
    L4Plus = 2,
}

public enum DeliveryMode
{
    Merge = 0,
    Deploy = 1,
}

public enum EscalationKind
{
    /// <summary>
    /// Being zero, None is what a default-initialized EscalationKind holds.
    /// </summary>
    None = 0,
    ApprovePlan = 1,
    ApproveMerge = 2,
    Perimeter = 3,
    StepFailed = 4,
    SplitSuggested = 5,
    Stuck = 6,
    Paused = 7,
}

public enum FactoryApprovalStatus
{
    NotRequired = 0,
    Pending = 1,
    Approved = 2,
    Rejected = 3,
}

public enum FactoryKind
{
    Assist = 0,
    Dark = 1,
}

public enum FactoryLoopTrigger
{
    Operator = 0,
    Autonomous = 1,
    Incident = 2,
}

public enum FactoryProgramKind
{
    Test = 0,
    Improvement = 1,
}

public enum FactoryState
{
    /// <summary>
    /// Being zero, Stopped is what a default-initialized FactoryState holds.
    /// </summary>
    Stopped = 0,
    Running = 1,
    Draining = 2,
}

public enum FactoryWorkStatus
{
    Queued = 0,
    Running = 1,
    AwaitingApproval = 2,
    Completed = 3,
    Failed = 4,
    Canceled = 5,
}

public enum ShiftTrigger
{
    Scheduled = 0,
    Manual = 1,
    Rehearsal = 2,
}
