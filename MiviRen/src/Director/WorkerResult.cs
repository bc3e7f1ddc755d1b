using System.Text.Json;

namespace MiviRen.Director;

/// <summary>
/// A worker's report back to the Director about a dispatched mission.
/// Until this existed the Director only ever saw the
/// worker's full chat transcript; this is the structured result that hands-off
/// reporting and worker guarantees are built on.
///
/// A worker that complies ends its answer with a fenced JSON block in the shape
/// <c>WorkerEnvelope.PromptInstruction</c> asks for. A worker that ignores the
/// instruction still completed — <see cref="WorkerEnvelope.Parse"/> then
/// synthesises a low-confidence result from its prose so the mission moves
/// forward instead of waiting on a report that will never arrive.
/// </summary>
public sealed record WorkerResult
{
    /// <summary>What the worker found/did and the outcome — the hand-off text.</summary>
    public string ResultSummary { get; init; } = "";

    /// <summary>0.0–1.0, the worker's own reading of how trustworthy the result is.</summary>
    public double Confidence { get; init; }

    /// <summary>
    /// These five lists are never null: an envelope that omits a field or gives a non-array leaves
    /// it empty, and blank entries are dropped, so callers can enumerate without checks.
    /// </summary>
    public IReadOnlyList<string> Artifacts { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Blockers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FilesTouched { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ReviewNotes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TestResults { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Null rather than blank when the worker gave nothing usable, so a presence check is enough.
    /// </summary>
    public string? RecommendedNextAction { get; init; }

    /// <summary>True when the envelope was missing or malformed and this result was
    /// synthesised from the worker's prose — a caller should review it before
    /// trusting it on a high-stakes claim.</summary>
    public bool NeedsReview { get; init; }

    /// <summary>The worker's full answer, verbatim — preserved for audit.</summary>
    public string Raw { get; init; } = "";
}
