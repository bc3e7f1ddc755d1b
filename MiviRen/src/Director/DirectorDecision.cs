using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Director;

/// <summary>One Director decision for a mission tick.</summary>
public record DirectorDecision : IEntity
{
    /// <summary>Identifier of this decision.</summary>
    public string Id { get; set; } = "";
    /// <summary>Mission this decision belongs to.</summary>
    public string MissionId { get; set; } = "";
    /// <summary>What the Director wants the crew to do.</summary>
    public DirectorDecisionType Type { get; set; }
    /// <summary>For Assign/Rework: the specific crew task id the brief is bound to.</summary>
    public string? TaskId { get; set; }
    /// <summary>Role the task runs on (Scout/Builder/Reviewer/Tester).</summary>
    public RoleKind? TargetRole { get; set; }
    /// <summary>Explicit crew agent pick, or null to let the supervisor's policy choose.</summary>
    public string? TargetAgentId { get; set; }
    /// <summary>Why this step, in plain words.</summary>
    public string Reason { get; set; } = "";
    /// <summary>Human title for the task the Director is creating.</summary>
    public string? Title { get; set; }
    /// <summary>Success criteria the worker is held to.</summary>
    public string? ExpectedOutput { get; set; }
    /// <summary>For AskUser: the exact question to surface.</summary>
    public string? UserMessage { get; set; }
    /// <summary>Tick timestamp, for trace correlation.</summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>True for decisions that end the mission's run: AskUser, Finalize, Cancel.</summary>
    public bool IsTerminal => Type is DirectorDecisionType.AskUser or DirectorDecisionType.Finalize
        or DirectorDecisionType.Cancel;

    /// <summary>True for terminal decisions and for Wait/Block.</summary>
    public bool StopsTicking => IsTerminal || Type is DirectorDecisionType.Wait or DirectorDecisionType.Block;
}

/// <summary>Maps raw model / tool text to Director decision values, or <c>null</c>, never a
/// synthetic default.</summary>
public static class DirectorDecisions
{
    /// <summary>Maps raw text → <see cref="DirectorDecisionType"/>, ignoring case, spaces, dashes
    /// and underscores, plus a few tolerant aliases. Returns null for empty/unknown input; the
    /// caller decides the response — this never silently invents a type.</summary>
    public static DirectorDecisionType? ParseType(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Separators are dropped after lowercasing, so "Ask-User", "ask_user" and "ASK USER" all
        // normalise to "askuser".
        var norm = new string(raw.Trim().ToLowerInvariant().Where(c => c is not ' ' and not '-' and not '_').ToArray());
        // Unrecognised words yield null, leaving the caller to treat the answer as invalid rather
        // than guess a type.
        return norm switch
        {
            "plan" => DirectorDecisionType.Plan,
            "assign" => DirectorDecisionType.Assign,
            "review" => DirectorDecisionType.Review,
            "test" => DirectorDecisionType.Test,
            "rework" => DirectorDecisionType.Rework,
            "wait" => DirectorDecisionType.Wait,
            "block" or "blocked" => DirectorDecisionType.Block,
            "askuser" => DirectorDecisionType.AskUser,
            "finalize" or "finalise" => DirectorDecisionType.Finalize,
            "cancel" => DirectorDecisionType.Cancel,
            _ => null,
        };
    }

    /// <summary>Worker role for <see cref="DirectorDecision.TargetRole"/>: one of the four
    /// worker kinds. Returns null for empty/unknown rather than defaulting to a worker.</summary>
    public static RoleKind? ParseWorkerRole(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Unlike ParseType, only case and outer whitespace are ignored here; "Builder" matches but
        // "build" or "test-er" give null.
        return raw.Trim().ToLowerInvariant() switch
        {
            "scout" => RoleKind.Scout,
            "builder" => RoleKind.Builder,
            "reviewer" => RoleKind.Reviewer,
            "tester" => RoleKind.Tester,
            _ => null,
        };
    }
}
