/*
 * Immutable records carrying agent outcomes: review and test gate verdicts, attempt summaries with
 * diffs, and routed lead replies.
 */
using MiviRen.Models;

namespace MiviRen.Runtime;

public record ReviewResult(GateStatus Status, string Summary, IReadOnlyList<string> Risks, IReadOnlyList<string> RequiredChanges);

public record TestResult(GateStatus Status, string Command, string Output);

public record AttemptResult(string Summary, string Diff);

public record LeadReply(string Text, DirectorRoute Route, RoleKind? DirectRole = null)
{
    /// <summary>
    /// True only for the Mission route; DirectRole has no effect on it.
    /// </summary>
    public bool ActNow => Route == DirectorRoute.Mission;
}
