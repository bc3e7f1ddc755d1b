/*
 * Immutable records that describe a digest: board cards, tasks grouped by state, review and test
 * gates, and artifacts. Collection properties start as empty lists when an initializer leaves them
 * unset.
 */
namespace MiviRen.Director;

public sealed record DigestBoardCard(
    string CardId,
    string Title,
    string Stage,
    string AssignedRole,
    bool Blocked);

/// <summary>
/// The four lists are independent, and nothing here stops one task from appearing in more than one
/// of them.
/// </summary>
public sealed record DigestTasks
{
    public IReadOnlyList<DigestTask> Active { get; init; } = [];
    public IReadOnlyList<DigestTask> Pending { get; init; } = [];
    public IReadOnlyList<DigestTask> Completed { get; init; } = [];
    public IReadOnlyList<DigestTask> Blocked { get; init; } = [];
}

public sealed record DigestTask
{
    /// <summary>
    /// Object initializers must set TaskId, Title and Role; the other properties are optional.
    /// </summary>
    public required string TaskId { get; init; }
    public required string Title { get; init; }
    public required string Role { get; init; }
    public string? Status { get; init; }
    public IReadOnlyList<string> DependsOn { get; init; } = [];
    public IReadOnlyList<string> BlockedBy { get; init; } = [];
    public bool Independent { get; init; }
    public string? ResultSummary { get; init; }
    /// <summary>
    /// Null means no confidence was given, which is different from zero. No range is enforced.
    /// </summary>
    public double? Confidence { get; init; }
    public IReadOnlyList<string> FilesTouched { get; init; } = [];
    public IReadOnlyList<string> Blockers { get; init; } = [];
    public int ReworkCount { get; init; }
}

public sealed record DigestGates
{
    public IReadOnlyList<DigestGate> Review { get; init; } = [];
    public IReadOnlyList<DigestGate> Test { get; init; } = [];
}

public sealed record DigestGate(
    string TaskId,
    string Status,
    string Summary,
    IReadOnlyList<string> RequiredChanges);

public sealed record DigestArtifact(
    string Type,
    string Title,
    string Summary);
