/*
 * Shared status, type and mode enumerations used by stored records and by the launcher. Members
 * take implicit values from zero in declared order, so inserting or reordering members changes any
 * numeric value already stored or serialized.
 */
using System.Text.Json.Serialization;

namespace MiviRen.Models;

public enum AgentProvider
{
    Claude,
    /// <summary>
    /// With System.Text.Json string enum conversion, this member is written and read as "openai"
    /// rather than by its member name.
    /// </summary>
    [JsonStringEnumMemberName("openai")]
    OpenAI,
    Google,
    Custom,
    Grok,
}

public enum ApprovalActionType
{
    InstallPackage,
    ModifyProtectedFiles,
    RunCommand,
    PushBranch,
    OpenPr,
    MergePr,
    DeleteFiles,
    AccessSecrets,
    Other,
}

public enum ApprovalStatus
{
    Pending,
    Approved,
    Denied,
    Expired,
}

/// <summary>
/// Each launcher attempt stores one Summary and one Diff artifact.
/// </summary>
public enum ArtifactType
{
    Plan,
    Summary,
    Diff,
    TestOutput,
    ReviewReport,
    FileReference,
    CommandOutput,
    LaunchConfig,
}

public enum BoardCardOrigin
{
    Director,
    Operator,
    Crew,
}

public enum BoardStage
{
    Backlog,
    Scout,
    Build,
    Review,
    Test,
    Done,
}

public enum BranchDisposition
{
    Keep,
    Archive,
    Delete,
}

public enum CrewTaskStatus
{
    Pending,
    Assigned,
    Running,
    Blocked,
    NeedsReview,
    Reviewing,
    NeedsTest,
    Testing,
    Completed,
    Integrated,
    Failed,
    Skipped,
}

public enum DecisionKind
{
    ApproveMerge,
    RequestChanges,
    DiscardAttempt,
    Rerun,
    Cancel,
    SkipTests,
}

public enum GateStatus
{
    Pending,
    Passed,
    Failed,
    NeedsChanges,
    Skipped,
}

/// <summary>
/// In the launcher only SoloAgent, ParallelAttempts, Swarm and Review schedule work and require a
/// mission; Simple and Custom are marked Running with nothing run.
/// </summary>
public enum LaunchMode
{
    Simple,
    SoloAgent,
    ParallelAttempts,
    Swarm,
    Review,
    Custom,
}

public enum LaunchSafety
{
    Safe,
    SkipPermissions,
}

public enum LaunchStatus
{
    Created,
    Starting,
    Running,
    Paused,
    Completed,
    Failed,
    Canceled,
}

public enum MessageStatus
{
    Unread,
    Read,
    Handled,
    Archived,
}

public enum MessageType
{
    Assignment,
    Question,
    Answer,
    Blocker,
    ReviewRequest,
    ReviewResult,
    TestRequest,
    TestResult,
    PatchReady,
    Decision,
    System,
}

public enum MissionPriority
{
    Low,
    Normal,
    High,
    Urgent,
}

/// <summary>
/// The launcher moves a mission to Running when its work starts and to AwaitingOperator after solo
/// or parallel attempts finish.
/// </summary>
public enum MissionStatus
{
    Draft,
    Planned,
    Running,
    Blocked,
    ReviewReady,
    TestReady,
    AwaitingOperator,
    Approved,
    Rejected,
    Merged,
    Failed,
    Canceled,
}

public enum MissionWeight
{
    Full,
    Light,
}

public enum OrchestrationStrategy
{
    Balanced,
    Economy,
    Quality,
}

public enum PlanStatus
{
    Draft,
    Approved,
    Rejected,
}

public enum PullRequestStatus
{
    Manual,
    Draft,
    Open,
    Merged,
    Closed,
}

public enum RiskLevel
{
    Low,
    Medium,
    High,
}

public enum RoleKind
{
    Director,
    Scout,
    Builder,
    Reviewer,
    Tester,
}

public enum RoleStatus
{
    Idle,
    Assigned,
    Running,
    Waiting,
    Blocked,
    Complete,
    Failed,
}

public enum RuntimeType
{
    Terminal,
    ClaudeCode,
    Codex,
    Mock,
    Grok,
}

public enum SessionStatus
{
    Pending,
    Running,
    Paused,
    Complete,
    Failed,
    Killed,
}

public enum SoloLaneStatus
{
    Created,
    Running,
    Dirty,
    Finished,
    MergePending,
    Merged,
    Archived,
    Failed,
    NeedsAttention,
    Discarded,
    Deleted,
}

/// <summary>
/// A worktree built for an attempt is set to ReadyForReview once that attempt's artifacts are
/// stored.
/// </summary>
public enum WorktreeStatus
{
    Created,
    Active,
    Dirty,
    ReadyForReview,
    Merged,
    Discarded,
    Failed,
}
