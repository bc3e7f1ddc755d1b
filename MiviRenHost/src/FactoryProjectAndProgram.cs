using MiviRen.Store;

namespace MiviRen.Host;

/// <summary>
/// One autonomous factory process. Kind tells a loop (assist) factory from a dark line; the cadence and autonomy
/// switches are managed by the lifecycle (off by default so a process never runs away from a fresh import).
/// Projects are the unit of isolation — a factory never calls into another project's tables.
/// </summary>
public sealed record FactoryProject : IEntity
{
    /// <summary>
    /// Empty until the store assigns an identity; a record with an empty Id has not been persisted
    /// yet.
    /// </summary>
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public FactoryKind Kind { get; set; }
    public string Name { get; set; } = "";
    public string RepoPath { get; set; } = "";
    public string TargetBranch { get; set; } = "";
    /// <summary>A dark line creates its spec branches under this prefix (default <c>vellera/factory</c>), so they
    /// stay apart from the user's own branches.</summary>
    public string FactoryBranchPrefix { get; set; } = "vellera/factory";
    /// <summary>
    /// Left null by default; each project has to be given its own check command.
    /// </summary>
    public string CheckCommand { get; set; }
    public FactoryState State { get; set; }
    /// <summary>
    /// Routing strategy applied to tool/agent calls scoped to this project's loops:
    /// <c>cheap_first</c> picks the economy models, <c>strong</c> the quality models and <c>balanced</c> the
    /// balanced mix, each by role. A role's pinned model in the routing rules wins over the strategy.
    /// </summary>
    public string RoutingStrategy { get; set; } = "balanced";
    /// <summary>
    /// Token and dollar caps are independent fields; a project can set one without the other.
    /// </summary>
    public long UsageLimitTokens { get; set; }
    public double UsageLimitUsd { get; set; }
    /// <summary>
    /// Defaults to false, so a freshly imported project stays passive while idle until the user
    /// turns this on.
    /// </summary>
    public bool AutonomousWhenIdle { get; set; }
    public bool AutoRunTests { get; set; }
    /// <summary>
    /// Records whether the safety defaults have already been applied, so they are applied once and
    /// not reapplied over user changes.
    /// </summary>
    public bool SafetyDefaultsApplied { get; set; }
    /// <summary>
    /// Max concurrent factory loops AT ONCE for this project: the supervisor claims no further queued work item
    /// while this many are running.
    /// </summary>
    public int MaxConcurrentLoops { get; set; } = 1;
    /// <summary>
    /// Bug-fix batch size, held to 1..50 (default 10). It is stored with the project; no loop reads it yet.
    /// </summary>
    public int BugBatchSize { get; set; } = 10;
    /// <summary>
    /// Bug-fix concurrency, held to 1..10 (default 1). It is stored with the project; no loop reads it yet.
    /// </summary>
    public int BugFixConcurrency { get; set; } = 1;
    /// <summary>
    /// Model-id prefixes the factory must NEVER select, even when the routing strategy would otherwise pick one.
    /// Matched case-insensitively against the start of a provider's model id (e.g. <c>claude-haiku-4-5</c> covers
    /// <c>claude-haiku-4-5-20251001</c>). Empty (the default) means no model is excluded.
    /// </summary>
    public List<string> ExcludedModels { get; set; } = [];
    /// <summary>
    /// Lights-out switch (default off — "passes CI → merge straight to the target
    /// branch" needs the user's explicit opt-in, not a fresh-import surprise). When ON: a finished loop that needs
    /// no approval has its work cards merged into the <b>target</b> branch (e.g. <c>main</c>), whatever the work
    /// item's own AutoMerge says. When OFF: the work item's AutoMerge, else <see cref="AutoMerge"/>, decides.
    /// </summary>
    public bool LightsOut { get; set; }
    /// <summary>
    /// When true: a finished loop that needs no approval has its work cards merged into the target branch, unless
    /// the work item sets its own AutoMerge. <see cref="LightsOut"/> merges that way whatever this says.
    /// </summary>
    public bool AutoMerge { get; set; }
    /// <summary>
    /// Delete the feature branch on successful merge, so they don't accumulate. Operator-facing toggle.
    /// </summary>
    public bool AutoDeleteBranches { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// Null until the first tick, which lets a never-run project be told apart from one that ran
    /// long ago.
    /// </summary>
    public DateTimeOffset? LastTickAt { get; set; }
    public DateTimeOffset? LastLoopAt { get; set; }
    /// <summary>One-line description of what the factory is doing right now. The control panel shows this prominently so
    /// "is it running?" is answered without expanding the loop-log strip.</summary>
    public string CurrentActivity { get; set; } = "idle";
}

/// <summary>
/// One continuous factory loop. A project has a working set of loops with independent switches and
/// cadences, so different cycles can be steered independently.
/// </summary>
public sealed record FactoryLoopProgram : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    /// <summary>
    /// Ties the loop to one project; loops never reach into another project's tables.
    /// </summary>
    public string ProjectId { get; set; } = "";
    public FactoryProgramKind Kind { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Prompt { get; set; } = "";
    /// <summary>
    /// Off by default, in line with the project switches, so imported loops never start on their
    /// own.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// Default of 1800 seconds means a loop runs at most every 30 minutes unless a project shortens
    /// it.
    /// </summary>
    public int CadenceSeconds { get; set; } = 1800;
    /// <summary>
    /// Defaulting to true keeps a new loop from writing anything until someone loosens it
    /// deliberately.
    /// </summary>
    public bool RequireApproval { get; set; } = true;   // writes need explicit approval unless loosened deliberately
    /// <summary>
    /// How this loop fans out when the supervisor dispatches it: <c>"single"</c> runs the loop as one
    /// builder; <c>"full"</c> (default) runs it through the default multi-agent crew.
    /// <c>"custom:&lt;csv of tags&gt;"</c> composes a crew from role names or tags (see
    /// <see cref="FactoryService.RoleOf"/>); tags that name no role are dropped, and with none left the default
    /// crew runs.
    /// </summary>
    public string CrewMode { get; set; } = "full";
    /// <summary>
    /// Ordering is by descending value, so a loop at 60 is dispatched before one at the default 50.
    /// </summary>
    public int Priority { get; set; } = 50;   // higher runs first
    public DateTimeOffset UpdatedAt { get; set; }
}
