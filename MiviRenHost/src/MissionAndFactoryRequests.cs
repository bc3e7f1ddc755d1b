/*
 * Immutable positional records carrying the inputs for merging a card, appending an event,
 * resolving an approval, configuring a factory project and setting factory state; optional members
 * default to null, so callers can leave them out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiviRen.Host;

public record MergeCardRequest(string? Reason = null, bool? Squash = null);

public record AppendEventRequest(string Type, string Message, string? PayloadJson = null);

public record ResolveApprovalRequest(string? ResolvedBy = null);

/// <summary>
/// Usage limits default to zero, both concurrency settings to one, the bug batch size to ten, and
/// every boolean switch to false.
/// </summary>
public record FactoryProjectRequest(
    string WorkspaceId,
    string ProjectId,
    string Name,
    string RepoPath,
    string? TargetBranch = null,
    string? FactoryBranchPrefix = null,
    string? RoutingStrategy = null,
    long UsageLimitTokens = 0,
    double UsageLimitUsd = 0,
    string? CheckCommand = null,
    bool AutonomousWhenIdle = false,
    int MaxConcurrentLoops = 1,
    string[]? ExcludedModels = null,
    bool LightsOut = false,
    bool AutoMerge = false,
    bool AutoDeleteBranches = false,
    int BugBatchSize = 10,
    int BugFixConcurrency = 1,
    bool AutoRunTests = false
);

public record FactoryStateRequest(FactoryState State);
