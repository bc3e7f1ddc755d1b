namespace MiviRen.Host;

using MiviRen.Store;

/// <summary>
/// Standing approval envelope for a project's Factory Dark runs. The human opts in
/// ONCE: grants autonomous Factory Dark for this project, up to a level, within a
/// perimeter, until a stop rule fires. While a policy is ARMED, <see cref="DarkFactorySupervisor"/>
/// auto-opens Factory Dark sessions — no per-run confirmation. Nothing armed can bypass
/// the perimeter or the gate checks.
/// </summary>
public sealed record FactoryDarkPolicy : IEntity
{
    /// <summary>Identity: the project id.</summary>
    public string Id { get; set; } = "";

    /// <summary>Owning workspace.</summary>
    public string WorkspaceId { get; set; } = "";

    /// <summary>Owning project.</summary>
    public string ProjectId { get; set; } = "";

    // === Wizard-step state (Setup + Delivery). Each step remembers that the
    // human reviewed it, so its defaults are not re-applied on later entries. ===

    /// <summary>Setup step has been reviewed at least once. Once true, this step does
    /// not re-apply its default values on later entries.</summary>
    public bool SetupDefaultsApplied { get; set; }

    /// <summary>Delivery step has been reviewed at least once. Once true, this step does
    /// not re-apply its default values on later entries.</summary>
    public bool DeliveryDefaultsApplied { get; set; }

    /// <summary>One-line plain summary of the last setup command.</summary>
    public string SetupSummary { get; set; } = "";

    /// <summary>Short description of where the effective gate command came from.
    /// Display-only; the authoritative value is <see cref="GateCommand"/>.</summary>
    public string GateSource { get; set; } = "";

    /// <summary>Plain-language default guidance, keyed by guidance file name.</summary>
    public Dictionary<string, string> DefaultGuidance { get; set; } = new();

    // === Spec perimeter — bounds what a factory spec may touch ===

    /// <summary>Repo-relative glob patterns a spec may not touch.</summary>
    public List<string> Perimeter { get; set; } = new();

    /// <summary>Whether the triage lane may REJECT an invalid spec. Default true;
    /// a human can turn it off to fall back to gate-only blocking.</summary>
    public bool TriageMayReject { get; set; } = true;

    /// <summary>Highest <see cref="AutonomyLevel"/> this policy grants.</summary>
    public AutonomyLevel Autonomy { get; set; } = AutonomyLevel.L4;

    // === Shift cadence — continuous autonomous scheduling, human-gated ===

    /// <summary>Background shift cadence in seconds. Default 1800 (30 min).</summary>
    public int CadenceSeconds { get; set; } = 1800;

    /// <summary>True when a daily local-time window gates autonomous shifts.
    /// False = run any time (still subject to the stop rules and the perimeter).</summary>
    public bool WindowEnabled { get; set; }

    /// <summary>Window START, as minutes since local midnight (0..1439). Eight PM = 1200.</summary>
    public int WindowStartMinutes { get; set; } = 20 * 60;

    /// <summary>Window END. Equal to start means all day; start > end crosses midnight.</summary>
    public int WindowEndMinutes { get; set; } = 7 * 60;

    /// <summary>How many independent items ONE shift may take on. Default 2.</summary>
    public int JobsPerShift { get; set; } = 2;

    /// <summary>Ordered category ladder for picking the work of a shift.</summary>
    public List<string> PriorityLadder { get; set; } = new() { "fix", "check", "build", "triage" };

    /// <summary>Default true — fix and check jobs for specs already in flight come before the
    /// rest of the ladder.</summary>
    public bool FinishInFlightFirst { get; set; } = true;

    /// <summary>True = a shift keeps walking its current spec through the next jobs instead
    /// of stopping after one job per slot. Default true.</summary>
    public bool ContinuousExecution { get; set; } = true;

    // === Self-prompting execution loop: the factory may generate its next task
    // from a human-set goal, within the ceilings below. Opt-in per policy. ===

    /// <summary>Opt-in. False (default) preserves exact prior behavior.</summary>
    public bool SelfPromptEnabled { get; set; }

    /// <summary>The human's standing goal the factory may turn into backlog items.</summary>
    public string SelfPromptGoal { get; set; } = "";

    /// <summary>Cap on self-generated specs per day. Default 3.</summary>
    public int SelfPromptMaxPerDay { get; set; } = 3;

    /// <summary>Minimum minutes between self-generated specs. Default 60.</summary>
    public int SelfPromptIntervalMinutes { get; set; } = 60;

    /// <summary>Last self-prompt generation; null before the first one.</summary>
    public DateTimeOffset? LastSelfPromptAt { get; set; }

    /// <summary>Cumulative tokens spent on self-prompting under this policy.</summary>
    public long SelfPromptTokensSpent { get; set; }

    /// <summary>Cumulative USD spent on self-prompting under this policy.</summary>
    public double SelfPromptCostUsd { get; set; }

    // === Work and stop requests ===

    /// <summary>When new work was last requested; null when never.</summary>
    public System.DateTimeOffset? WorkRequestedAt { get; set; }

    /// <summary>When a stop was last requested; null when never.</summary>
    public System.DateTimeOffset? StopRequestedAt { get; set; }

    /// <summary>Per-shift token ceiling; 0 = none. Enforced alongside
    /// <see cref="ShiftBudgetUsd"/>.</summary>
    public long ShiftBudgetTokens { get; set; }

    /// <summary>Per-shift USD ceiling; 0 = none. Enforced alongside ShiftBudgetTokens.</summary>
    public double ShiftBudgetUsd { get; set; }

    // === Stop rules — the operator is never trapped in a runaway loop ===

    /// <summary>Stop after N consecutive failed shifts. Default 3.</summary>
    public int MaxConsecutiveFailedShifts { get; set; } = 3;

    /// <summary>Stop once N specs are waiting on the human. Default 5.</summary>
    public int MaxNeedsYou { get; set; } = 5;

    /// <summary>Stop the moment work touches a protected perimeter path. Default true.</summary>
    public bool StopOnPerimeterViolation { get; set; } = true;

    // === Checkpoint settings ===

    /// <summary>Checkpoint checks list.</summary>
    public List<FactoryCheckSpec> Checks { get; set; } = new();

    /// <summary>Deterministic shift gate command; empty = no gate command.</summary>
    public string GateCommand { get; set; } = "";

    /// <summary>When the saved gate last passed; null = not proven.</summary>
    public System.DateTimeOffset? GateProvenAt { get; set; }

    /// <summary>Exit code recorded by the last gate proof; pass ONLY when exactly 0.
    /// -1 = not proven.</summary>
    public int GateProvenExitCode { get; set; } = -1;

    /// <summary>Output of the last gate proof.</summary>
    public string GateProvenOutput { get; set; } = "";

    /// <summary>Git HEAD observed at proof time (empty when unknown).</summary>
    public string GateProvenHead { get; set; } = "";

    /// <summary>Git branch observed at proof time (empty when unknown / detached).</summary>
    public string GateProvenBranch { get; set; } = "";

    // === Posture & provider plan ===

    /// <summary>Building posture. Default "balanced".</summary>
    public string Posture { get; set; } = "balanced";

    /// <summary>Optional per-step provider routes.</summary>
    public List<FactoryStepRoute> StepRoutes { get; set; } = new();

    // === Delivery destination ===

    /// <summary>Where finished work goes.</summary>
    public DeliveryMode DeliveryMode { get; set; }

    /// <summary>Deploy command for the delivery step.</summary>
    public string DeployCommand { get; set; } = "";

    /// <summary>True while the policy is armed.</summary>
    public bool Armed { get; set; }

    /// <summary>True when the policy was armed with readiness checks failing (a forced arm).
    /// Default false.</summary>
    public bool ForceArmed { get; set; }

    /// <summary>Run the loop end to end but never merge or deploy; validated work stays on
    /// its branch. Default false.</summary>
    public bool Rehearsal { get; set; }

    // === Shift scheduling state ===

    /// <summary>Per-project counter for spec numbers (#1, #2, ...).</summary>
    public int NextSpecNumber { get; set; } = 1;

    /// <summary>Monotonic shift counter.</summary>
    public int NextShiftNumber { get; set; } = 1;

    /// <summary>When the last shift was dispatched; null before the first one.</summary>
    public System.DateTimeOffset? LastShiftAt { get; set; }

    /// <summary>Consecutive failed shifts.</summary>
    public int ConsecutiveFailedShifts { get; set; }

    /// <summary>Set when a stop rule fires. Empty = running/ready.</summary>
    public string? StoppedReason { get; set; } = "";

    /// <summary>When the policy was last written.</summary>
    public System.DateTimeOffset UpdatedAt { get; set; }
}
