/*
 * Plain data shapes: a mutable shift record stored through the IEntity contract from
 * MiviRen.Store, plus immutable request records for registering a project, filing a spec and
 * recording a decision's notes.
 */
using MiviRen.Store;

namespace MiviRen.Host;

/// <summary>A Shift in persisted/API form.</summary>
public sealed record FactoryShift : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public int Number { get; set; }
    public ShiftTrigger Trigger { get; set; }
    public bool RequiresArmed { get; set; }
    /// <summary>
    /// A newly constructed shift reports "running" until Status is assigned something else.
    /// </summary>
    public string Status { get; set; } = "running";
    public int JobsStarted { get; set; }
    public int JobsCompleted { get; set; }
    public long TokensSpent { get; set; }
    public double CostUsd { get; set; }
    public List<string> Actions { get; set; } = new();
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// Stays null until a completion time is assigned.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; set; }
}

/// <summary>Request to register an existing repo as a Dark Factory project.</summary>
public sealed record DarkProjectCreateRequest(
    string WorkspaceId, string Name, string RepoPath, string TargetBranch, string Posture);

/// <summary>
/// Autonomy may be omitted by callers; both it and Priority are nullable, so "not given" stays
/// distinct from any set value.
/// </summary>
public sealed record DarkSpecFileRequest(string Title, string Brief, int? Priority, AutonomyLevel? Autonomy = null);

public sealed record DarkSpecDecisionRequest(string Notes);
