using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiviRen.Director;

/// <summary>
/// The bounded digest the Director brain serializes and sends as context for each LLM call. This is the
/// source of the Director's bounded context: it carries the mission, the budget, the roster, the open
/// board cards, the task-DAG summary, the gate status, artifact references, unanswered
/// questions, pending approvals, user messages, and recent events.
///
/// What it deliberately does NOT carry is the ground truth: no per-agent raw transcript, no ledger
/// rows, no artifact content, no event payloads. Those stay in the ledger and the file-system
/// artifacts, and the Director can follow a reference if something genuinely needs it, but by
/// default the context is assembled to bound what the Director sees, not to summarize the ledger.
/// </summary>
public sealed record MissionDigest
{
    /// <summary>
    /// Shared across every call so the options are built once; camel-case, indented output, and
    /// dropping nulls keep the JSON the Director reads stable and omit absent branch refs entirely.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Mission and Budget are required because the digest is meaningless without them; every other
    /// section defaults to empty so serialization never emits null.
    /// </summary>
    public required DigestMission Mission { get; init; }
    public required DigestBudget Budget { get; init; }
    /// <summary>
    /// Collections default to empty arrays rather than null, so they serialize as [] and are not
    /// skipped by the WhenWritingNull rule.
    /// </summary>
    public IReadOnlyList<DigestAgent> Roster { get; init; } = Array.Empty<DigestAgent>();
    public IReadOnlyList<DigestBoardCard> Board { get; init; } = Array.Empty<DigestBoardCard>();
    /// <summary>
    /// Tasks and Gates default to fresh instances, so each appears as an object even when nothing
    /// has populated it.
    /// </summary>
    public DigestTasks Tasks { get; init; } = new();
    public DigestGates Gates { get; init; } = new();
    public IReadOnlyList<DigestArtifact> Artifacts { get; init; } = Array.Empty<DigestArtifact>();
    public IReadOnlyList<string> OpenQuestions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<DigestApproval> PendingApprovals { get; init; } = Array.Empty<DigestApproval>();
    public IReadOnlyList<string> UserMessages { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RecentEvents { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Produces the exact text sent as LLM context; changing JsonOpts changes what the Director sees.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);
}

/// <summary>What the digest carries about the mission: its id, title, objective, status, phase, and branch refs.</summary>
public sealed record DigestMission(
    string Id,
    string Title,
    string Objective,
    string Status,
    string Phase,
    string? BaseBranch = null,
    string? MissionBranch = null);

/// <summary>What the digest carries about the mission's budget: ticks used and the tick limit, wall-clock seconds used and the wall-clock limit, and failed repairs.</summary>
public sealed record DigestBudget(
    int TicksUsed,
    int MaxTicks,
    int WallClockSec,
    int MaxWallClockSec,
    int FailedRepairs);

/// <summary>An agent in the active roster, with its role, name, model, and status.</summary>
public sealed record DigestAgent(string AgentId, string Role, string Name, string Model, string Status);
