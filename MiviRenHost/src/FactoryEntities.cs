namespace MiviRen.Host;

/// <summary>
/// One spec: a single feature or bugfix a workspace agent carries from brief to
/// merged change. The factory reads this row only — GitHub stays the source of
/// truth for issues and pull requests; this table holds the agent's own ledger.
/// </summary>
public sealed record FactorySpec : MiviRen.Store.IEntity
{
    /// <summary>
    /// Every string field defaults to "" rather than null, so readers can compare and render
    /// without null checks.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// The spec keeps its own WorkspaceId, so workspace-level lookups need not go through the
    /// project row.
    /// </summary>
    public string WorkspaceId { get; set; } = "";
    /// <summary>
    /// A spec always belongs to a real project row — the factory layers itself
    /// on top of the existing project layer and never invents a parallel one.
    /// </summary>
    public string ProjectId { get; set; } = "";
    /// <summary>
    /// Per-project running number. <c>WS-3 #7</c> is "spec #7 of WS-3".
    /// </summary>
    public int Number { get; set; }
    /// <summary>
    /// Title is the short label shown in lists; Brief carries the full request the agent plans
    /// from.
    /// </summary>
    public string Title { get; set; } = "";
    public string Brief { get; set; } = "";
    /// <summary>
    /// Lower number = more urgent; the scheduler serves the lowest first. The
    /// default sits in the middle so a human can jump the queue or defer work.
    /// </summary>
    public int Priority { get; set; } = 2;
    /// <summary>
    /// Per-spec autonomy override; null inherits the level of the project's dark policy.
    /// </summary>
    public AutonomyLevel? Autonomy { get; set; }
    public SpecStage Stage { get; set; }
    /// <summary>
    /// Step is the position inside the current Stage; StepAttempts counts runs against it and is
    /// reset whenever it changes.
    /// </summary>
    public SpecStep Step { get; set; }
    /// <summary>
    /// Why the spec is stopped short of done. Non-None exactly when
    /// <c>Stage == NeedsYou</c>; the dashboard renders the reason verbatim, so the
    /// agent always leaves an actionable one (what it needs and who owes it).
    /// </summary>
    public EscalationKind Escalation { get; set; }
    /// <summary>The agent's note on why this moment needs a human.</summary>
    public string Reason { get; set; } = "";
    /// <summary>Where the work came from: <c>vellera</c> brief or <c>github</c> issue.</summary>
    public string Source { get; set; } = "vellera";
    /// <summary>Source-system key (the GitHub issue number, formatted). Empty for briefs.</summary>
    public string SourceRef { get; set; } = "";
    /// <summary>Source-system URL (the GitHub issue's www URL). Empty for briefs.</summary>
    public string SourceUrl { get; set; } = "";
    /// <summary>The agent's self-reviewed plan (target, goal, approach, tests, risks).</summary>
    public string PlanText { get; set; } = "";
    /// <summary>The builder's wrap-up summary, read by the validator and the pulse.</summary>
    public string BuildSummary { get; set; } = "";
    /// <summary>The validator's written verdict (review notes), shown on the dashboard.</summary>
    public string ValidatorVerdict { get; set; } = "";
    /// <summary>
    /// The validator's own deterministic-gate exit code (-1 = never run). The
    /// factory re-runs the project gate itself and never trusts this alone.
    /// </summary>
    public int GateExitCode { get; set; } = -1;
    /// <summary>Tail of the validator's own run of the project gate command.</summary>
    public string GateOutput { get; set; } = "";
    /// <summary>
    /// Exact checkout the validator verified, recorded by the factory operator
    /// before worker-model review and re-checked at merge. The gate may create
    /// ignored files; tracked-tree drift or a HEAD move invalidates validation.
    /// </summary>
    public string ValidatedHead { get; set; } = "";
    /// <summary>Project gate accepted locally for the verified checkout.</summary>
    public string ValidatedGateCommand { get; set; } = "";
    /// <summary>Remote target checked at official merge time for that verified HEAD.</summary>
    public string ValidatedTargetHead { get; set; } = "";
    /// <summary>The spec's work branch, named when the build starts ("" = not yet built).</summary>
    public string Branch { get; set; } = "";
    /// <summary>Git worktree the build ran in; removed when the spec ships if the project
    /// deletes branches automatically.</summary>
    public string WorktreePath { get; set; } = "";
    /// <summary>Files touched in the last build pass (pulse + balance).</summary>
    public int ChangedFiles { get; set; }
    /// <summary>Agent runs spent on the current step (reset on every step change).</summary>
    public int StepAttempts { get; set; }
    /// <summary>How many validation rejections happened; each opens one fix::build cycle.</summary>
    public int FixRounds { get; set; }
    /// <summary>
    /// Cumulative across every agent run for this spec, unlike StepAttempts, which resets on each
    /// step change.
    /// </summary>
    public long TokensSpent { get; set; }
    /// <summary>
    /// Accumulates alongside TokensSpent; as a binary double, long-running totals can pick up small
    /// rounding drift.
    /// </summary>
    public double CostUsd { get; set; }
    /// <summary>Model of the last spend (dashboard pulse).</summary>
    public string LastModel { get; set; } = "";
    /// <summary>
    /// CreatedAt and UpdatedAt are non-nullable, so the store must set them; left unset they hold
    /// DateTimeOffset's default value.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// Null until an agent first picks the spec up; CreatedAt marks when the row was queued, so the
    /// gap between them is queue wait.
    /// </summary>
    public DateTimeOffset? StartedAt { get; set; }
    /// <summary>Merged into the target branch (the end of the spec's factory journey).</summary>
    public DateTimeOffset? ShippedAt { get; set; }
    /// <summary>Deployed and healthy; terminal happy state.</summary>
    public DateTimeOffset? DeployedAt { get; set; }
}

/// <summary>
/// One row of a spec's live log: each agent start, run, model switch, validator
/// verdict, PR number, shipping notes, deploy/rollback, terminal outcomes.
/// </summary>
public sealed record FactorySpecEvent : MiviRen.Store.IEntity
{
    public string Id { get; set; } = "";
    /// <summary>
    /// ProjectId is stored on each event as well as SpecId, so a project's events can be read
    /// without a join through the spec table.
    /// </summary>
    public string ProjectId { get; set; } = "";
    public string SpecId { get; set; } = "";
    /// <summary>Per-spec monotonic order; the spec page renders oldest first.</summary>
    public int Sequence { get; set; }
    /// <summary>info | step | gate | escalation | error</summary>
    public string Level { get; set; } = "info";
    /// <summary>
    /// Message is shown to people as written, so it should read on its own without the spec row
    /// beside it.
    /// </summary>
    public string Message { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}
