/*
 * Defines two mutable record types that implement IEntity: a unit of work carrying priority,
 * approval, retry and timing fields, and a report for one numbered loop with counters and approval
 * state. They refer to each other only through string ids such as LoopReportId and WorkItemId, and
 * nothing here checks that those ids resolve.
 */
using MiviRen.Store;

namespace MiviRen.Host;

public sealed record FactoryWorkItem : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    /// <summary>
    /// Declared nullable but initialized to an empty string, so a freshly built item holds "" here
    /// rather than null.
    /// </summary>
    public string? ProjectId { get; set; } = "";
    public string? ProgramId { get; set; }
    /// <summary>
    /// Trigger and Status have no initializer, so a new item takes each enum's zero value.
    /// </summary>
    public FactoryLoopTrigger Trigger { get; set; }
    public string Title { get; set; } = "";
    public string Brief { get; set; } = "";
    public int Priority { get; set; } = 50;
    public bool RequireApproval { get; set; } = true;
    public FactoryWorkStatus Status { get; set; }
    public bool? AutoMerge { get; set; }
    public int Attempt { get; set; } = 1;
    public string? RetryOfWorkItemId { get; set; }
    public int AutomaticRepairAttempts { get; set; }
    /// <summary>
    /// Record equality compares this list by reference, and a with-expression copy shares the same
    /// list, so a change made through one copy shows in the other.
    /// </summary>
    public List<string> MissionIds { get; set; } = [];
    public string? LoopReportId { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}

public sealed record FactoryLoopReport : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string? ProjectId { get; set; } = "";
    public string? ProgramId { get; set; }
    public string? WorkItemId { get; set; }
    public int LoopNumber { get; set; }
    public string SessionKey { get; set; } = "";
    /// <summary>
    /// Kind and Status are free strings starting as "testing" and "running"; no enum limits their
    /// values.
    /// </summary>
    public string Kind { get; set; } = "testing";
    public FactoryLoopTrigger Trigger { get; set; } = FactoryLoopTrigger.Autonomous;
    public string Goal { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string Status { get; set; } = "running";
    /// <summary>
    /// Without an initializer this takes the enum's zero value, whereas Trigger above is set
    /// explicitly to Autonomous.
    /// </summary>
    public FactoryApprovalStatus ApprovalStatus { get; set; }
    public string? ApprovalNotes { get; set; }
    public int TestsRun { get; set; }
    public int IssuesFound { get; set; }
    public int FilesChanged { get; set; }
    public string? MissionId { get; set; }
    public List<string> MissionIds { get; set; } = [];
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}
