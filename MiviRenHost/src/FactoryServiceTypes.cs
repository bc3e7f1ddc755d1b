using MiviRen.Store;

namespace MiviRen.Host;

/// <summary>A loop report posted from outside a work item (an operator or an agent).</summary>
public sealed record FactoryLoopReportInput(
    string Kind,
    string Goal,
    string Summary,
    string Status,
    int TestsRun,
    int IssuesFound,
    int FilesChanged,
    string? MissionId);

/// <summary>One knowledge entry to add to a project.</summary>
public sealed record FactoryKnowledgeInput(
    string Title,
    string Content,
    string? Source,
    IReadOnlyList<string>? Tags,
    string Kind,
    bool Verified);

/// <summary>
/// A loop-factory retirement. While CompletedAt is null the workspace's previous agents are still
/// stopping, which keeps dark shifts from starting in that workspace.
/// </summary>
public sealed record FactoryRetirement : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public bool IncludeWorkspaceMissions { get; set; }
    public int CanceledWorkItems { get; set; }
    public List<string> MissionIds { get; set; } = [];
    public string Summary { get; set; } = "";
    public DateTimeOffset RequestedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}

/// <summary>One piece of project knowledge: an operator note, or a file read from a local source.</summary>
public sealed record FactoryKnowledge : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    /// <summary>Where it came from; for a local source, the file path relative to the source.</summary>
    public string? Source { get; set; }
    public List<string> Tags { get; set; } = [];
    public string Kind { get; set; } = "note";
    public bool Verified { get; set; }
    /// <summary>Set when the entry was read from a <see cref="FactoryKnowledgeSource"/>.</summary>
    public string? SourceId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>A directed, labelled connection between two knowledge entries of one project.</summary>
public sealed record FactoryKnowledgeEdge : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string FromKnowledgeId { get; set; } = "";
    public string ToKnowledgeId { get; set; } = "";
    public string Relation { get; set; } = "related_to";
    public string? Evidence { get; set; }
    public double Confidence { get; set; } = 1.0;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>A local file or folder of text files whose contents are kept as project knowledge.</summary>
public sealed record FactoryKnowledgeSource : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Absolute path of the file or folder.</summary>
    public string Path { get; set; } = "";
    public bool Recursive { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public int DocumentCount { get; set; }
    public DateTimeOffset? LastRefreshedAt { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>A per-role model pin for one project; Id is "{projectId}:{role}".</summary>
public sealed record FactoryRoutingRule : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>"auto" or blank defers to the project's routing strategy.</summary>
    public string Model { get; set; } = "";
    public string? Reason { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>One line of a factory loop's log.</summary>
public sealed record FactoryLoopEvent : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string? ReportId { get; set; }
    public string? WorkItemId { get; set; }
    public string? MissionId { get; set; }
    public int Sequence { get; set; }
    public string Level { get; set; } = "info";
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed record FactoryKnowledgeGraph(
    IReadOnlyList<FactoryKnowledge> Nodes,
    IReadOnlyList<FactoryKnowledgeEdge> Edges);

/// <summary>Spend of a project's loops against its limits; a null remaining amount means no limit.</summary>
public sealed record FactoryUsageSummary(
    string ProjectId,
    long Tokens,
    double CostUsd,
    long LimitTokens,
    double LimitUsd,
    long? RemainingTokens,
    double? RemainingUsd,
    bool LimitReached,
    IReadOnlyList<FactoryModelUsage> ByModel);

public sealed record FactoryModelUsage(string Model, long Tokens, double CostUsd);
