/*
 * Positional records carry request data with defaults, so callers can omit trailing arguments;
 * none holds behavior or shared state.
 */
namespace MiviRen.Host;

public record FactoryReportRequest(
    string Kind,
    string Goal,
    string Summary,
    string Status = "complete",
    int TestsRun = 0,
    int IssuesFound = 0,
    int FilesChanged = 0,
    string? MissionId = null);

public record FactoryKnowledgeRequest(
    string Title,
    string Content,
    string? Source = null,
    string[]? Tags = null,
    string Kind = "note",
    bool Verified = true);

public record FactoryRoutingRequest(
    string Role,
    string Model,
    string? Reason = null);

/// <summary>
/// Nullable AutoMerge lets a request leave the setting unset, which is distinct from an explicit
/// false.
/// </summary>
public record FactoryIntakeRequest(
    string Message,
    string? CrewMode = null,
    string? Title = null,
    int Priority = 10,
    string? ProgramKind = null,
    bool? AutoMerge = null);

/// <summary>
/// The default CadenceSeconds of 1800 equals 30 minutes.
/// </summary>
public record FactoryProgramRequest(
    bool Enabled,
    int CadenceSeconds = 1800,
    bool RequireApproval = true,
    string? Prompt = null,
    string? CrewMode = null,
    int? Priority = null);
