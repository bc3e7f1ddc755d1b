/*
 * Turns the Director model's free-text answer into a DirectorDecision or into an error message the
 * model can act on. Parse takes the JSON text JsonBlock.Extract finds, requires an object with a
 * known type and a non-blank reason, and maps an optional worker role. It then copies the optional
 * string fields and applies per-type rules, and the first check that fails supplies the message
 * used as re-prompt feedback.
 */
using System.Text.Json;

namespace MiviRen.Director;

/// <summary>
/// What the Director's answer turned out to be. On failure, <see cref="Error"/>
/// is plain enough to paste back at the model as the re-prompt feedback.
/// </summary>
public readonly record struct DirectorParseResult(DirectorDecision? Decision, string? Error)
{
    /// <summary>
    /// A result is usable exactly when a decision is present, and Error is then null.
    /// </summary>
    public bool Ok => Decision is not null;

    public static DirectorParseResult Valid(DirectorDecision d) => new(d, null);
    public static DirectorParseResult Invalid(string error) => new(null, error);
}

/// <summary>
/// Turns the Director's raw answer text into a validated
/// <see cref="DirectorDecision"/>. Pure: no engine, no IO, no clock — the hard gate
/// every decision passes before any state changes. Anything unusable is rejected
/// with a reason the Director can correct.
/// </summary>
public static class DirectorDecisionParser
{
    public static DirectorParseResult Parse(string? rawAnswer, string expectedMissionId)
    {
        var json = JsonBlock.Extract(rawAnswer);
        if (json is null)
            return DirectorParseResult.Invalid("No JSON object was found in the answer. Output exactly one JSON object and nothing else.");

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone copies the root out of the document so it stays valid after the using
            // statement disposes doc.
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            return DirectorParseResult.Invalid("The JSON was malformed (" + ex.Message + "). Output one valid JSON object.");
        }

        if (root.ValueKind != JsonValueKind.Object)
            return DirectorParseResult.Invalid("The top-level value must be a JSON object.");

        var typeText = Str(root, "type");
        var type = DirectorDecisions.ParseType(typeText);
        if (type is null)
            return DirectorParseResult.Invalid("\"type\" is missing or not one of the allowed values (plan, assign, review, test, rework, wait, block, ask_user, finalize, cancel). Got: " + Show(typeText) + ".");

        // The whitespace check comes before trimming, so a reason made only of spaces is rejected
        // rather than saved as empty.
        var reason = Str(root, "reason");
        if (string.IsNullOrWhiteSpace(reason))
            return DirectorParseResult.Invalid("\"reason\" is required — one or two plain sentences explaining why this action now.");

        // targetRole: null, omitted, or one of the four worker tokens.
        var targetText = Str(root, "targetRole");
        Models.RoleKind? targetRole = null;
        if (!IsBlankToken(targetText))
        {
            targetRole = DirectorDecisions.ParseWorkerRole(targetText);
            if (targetRole is null)
                return DirectorParseResult.Invalid("\"targetRole\" must be one of scout, builder, reviewer, tester (or null). Got: " + Show(targetText) + ".");
        }

        // MissionId always comes from the caller, so any missionId the model writes is ignored.
        // Optional strings that are blank, null or none are stored as null.
        var decision = new DirectorDecision
        {
            MissionId = expectedMissionId,
            Type = type.Value,
            TaskId = NullIfBlank(Str(root, "taskId")),
            TargetRole = targetRole,
            TargetAgentId = NullIfBlank(Str(root, "targetAgentId")),
            Reason = reason.Trim(),
            Title = NullIfBlank(Str(root, "title")),
            ExpectedOutput = NullIfBlank(Str(root, "expectedOutput")),
            UserMessage = NullIfBlank(Str(root, "userMessage")),
        };

        var problem = ValidateForType(decision);
        return problem is null ? DirectorParseResult.Valid(decision) : DirectorParseResult.Invalid(problem);
    }

    /// <summary>
    /// Only these five rules exist, and other types pass with any targetRole. Rework needs builder
    /// named explicitly, so an omitted role fails, while review and test accept null. For example,
    /// a review with targetRole builder is rejected.
    /// </summary>
    private static string? ValidateForType(DirectorDecision d) => d.Type switch
    {
        DirectorDecisionType.Assign when d.TargetRole is null
            => "An \"assign\" needs \"targetRole\" (the specialist to act).",
        DirectorDecisionType.Rework when d.TargetRole != Models.RoleKind.Builder
            => "A \"rework\" must target the builder (\"targetRole\":\"builder\").",
        DirectorDecisionType.Review when d.TargetRole is not (null or Models.RoleKind.Reviewer)
            => "A \"review\" targets the reviewer; leave targetRole null or set it to \"reviewer\".",
        DirectorDecisionType.Test when d.TargetRole is not (null or Models.RoleKind.Tester)
            => "A \"test\" targets the tester; leave targetRole null or set it to \"tester\".",
        DirectorDecisionType.AskUser when string.IsNullOrWhiteSpace(d.UserMessage)
            => "An \"ask_user\" needs \"userMessage\" — the question to put to the user.",
        _ => null,
    };

    /// <summary>
    /// Returns the string value, or empty for a missing or non-string property, so a JSON null,
    /// number or object counts as absent. A taskId written as the number 42 therefore ends up null.
    /// </summary>
    private static string Str(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? ""
            : "";

    // The fields are nullable, so a model may omit them or write null/none.
    private static bool IsBlankToken(string s)
        => string.IsNullOrWhiteSpace(s)
            || s.Trim().Equals("null", StringComparison.OrdinalIgnoreCase)
            || s.Trim().Equals("none", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims what it keeps, so " T1 " is stored as "T1".
    /// </summary>
    private static string? NullIfBlank(string s) => IsBlankToken(s) ? null : s.Trim();

    /// <summary>
    /// Quotes the model's own value in the error so it can see what it sent, and blanks show as
    /// (empty).
    /// </summary>
    private static string Show(string? s) => string.IsNullOrWhiteSpace(s) ? "(empty)" : "\"" + s + "\"";
}
