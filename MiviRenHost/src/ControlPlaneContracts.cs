/*
 * Positional records that carry data between parts of the program: a per-mission summary card, a
 * retire request, and a graph of nodes and edges.
 */
using MiviRen.Models;

namespace MiviRen.Host;

public record WorkCardSummary(
    Mission Mission,
    int RoleCount,
    int PendingApprovals,
    int ChangedFiles,
    double Cost,
    bool NeedsYou,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Leaving out IncludeWorkspaceMissions makes it false.
/// </summary>
public sealed record FactoryRetireRequest(
    bool IncludeWorkspaceMissions = false);

/// <summary>
/// Only Id, Type and Label are required; other fields default to empty strings, zero or null.
/// </summary>
public record GraphNode(
    string Id,
    string Type,
    string Label,
    string Role = "",
    string Status = "",
    double Cost = 0,
    double? DurationSeconds = null,
    string Summary = "",
    string? TaskId = null,
    string? PrUrl = null);

public record GraphEdge(
    string Id,
    string Source,
    string Target,
    string Type,
    string Label,
    string Status,
    string? EventId = null,
    string? MessageId = null);

/// <summary>
/// Nodes and edges are kept as separate read-only lists.
/// </summary>
public record CrewGraph(
    IReadOnlyList<GraphNode> Nodes,
    IReadOnlyList<GraphEdge> Edges);
