using System.Text.Json;

namespace MiviRen.Director;

/// <summary>
/// Asks a worker to end its answer with a structured <see cref="WorkerResult"/>, and
/// reads one back — or copes when none comes.
/// </summary>
public static class WorkerEnvelope
{
    /// <summary>
    /// The camelCase keys here must match the names TryParse reads; renaming one side alone
    /// silently yields empty fields.
    /// </summary>
    public const string PromptInstruction =
        "END your answer with a single fenced JSON block — and nothing after it — " +
        "summarising your result in this exact shape:\n" +
        "```json\n" +
        "{\n" +
        "  \"resultSummary\": \"<2-4 sentences: what you found/did and the outcome>\",\n" +
        "  \"confidence\": 0.0,\n" +
        "  \"artifacts\": [],\n" +
        "  \"blockers\": [],\n" +
        "  \"filesTouched\": [],\n" +
        "  \"reviewNotes\": [],\n" +
        "  \"testResults\": [],\n" +
        "  \"recommendedNextAction\": \"<one short suggestion, or omit>\"\n" +
        "}\n" +
        "```\n" +
        "`confidence` is 0.0–1.0. Use `blockers` for anything that stopped you or that " +
        "you need resolved. Leave arrays empty if not applicable. Write your normal " +
        "narration ABOVE the block; put the block LAST.";

    /// <summary>Parses the worker's answer. Returns false (with <paramref name="error"/>) when
    /// the block is missing or malformed — callers normally want <see cref="Parse"/>.</summary>
    public static bool TryParse(string? answer, out WorkerResult? result, out string? error)
    {
        result = null;
        string? json = JsonBlock.Extract(answer);
        if (json is null) { error = "No JSON block was found. End with one fenced ```json block in the required shape."; return false; }

        JsonElement root;
        // Clone lets the element outlive the disposed document; without it reading root after the
        // using block would fail.
        try { using (JsonDocument doc = JsonDocument.Parse(json)) root = doc.RootElement.Clone(); }
        catch (JsonException ex) { error = "The JSON block was malformed (" + ex.Message + ")."; return false; }
        if (root.ValueKind != JsonValueKind.Object) { error = "The JSON block must be an object."; return false; }

        string? summary = Str(root, "resultSummary");
        // A missing or blank summary rejects the whole envelope, so Parse falls back to prose
        // instead of filing an empty hand-off.
        if (string.IsNullOrWhiteSpace(summary)) { error = "\"resultSummary\" is required."; return false; }

        result = new WorkerResult
        {
            ResultSummary = summary.Trim(),
            Confidence = Clamp01(Num(root, "confidence")),
            Artifacts = Arr(root, "artifacts"),
            Blockers = Arr(root, "blockers"),
            FilesTouched = Arr(root, "filesTouched"),
            ReviewNotes = Arr(root, "reviewNotes"),
            TestResults = Arr(root, "testResults"),
            RecommendedNextAction = NullIfBlank(Str(root, "recommendedNextAction")),
            Raw = (answer ?? "").Trim(),
        };
        error = null;
        return true;
    }

    /// <summary>
    /// Parses the worker's answer, degrading to a prose-derived result when the envelope is
    /// missing. A worker that completed its task but ignored the JSON instruction still should
    /// not stall the mission — the report is synthesised and flagged for review.
    /// </summary>
    public static WorkerResult Parse(string? answer)
    {
        // The parse error is discarded here; only TryParse callers see why the envelope failed.
        if (TryParse(answer, out WorkerResult? parsed, out _) && parsed is not null) return parsed;
        return FromProse(answer);
    }

    /// <summary>The prose-only fallback: the answer itself becomes the summary, at low confidence,
    /// flagged for review. Exposed so a failure path can still file *something* rather than nothing.</summary>
    public static WorkerResult FromProse(string? answer)
    {
        string text = (answer ?? "").Trim();
        return new WorkerResult
        {
            ResultSummary = text.Length <= 600 ? text : text[..600].TrimEnd() + "…",
            Confidence = 0,
            NeedsReview = true,
            Raw = text,
        };
    }

    /// <summary>
    /// A non-string value, such as a number, reads as empty rather than throwing.
    /// </summary>
    private static string Str(JsonElement o, string n)
        => o.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static double Num(JsonElement o, string n)
        => o.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    private static IReadOnlyList<string> Arr(JsonElement o, string n)
    {
        if (!o.TryGetProperty(n, out JsonElement v) || v.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        var list = new List<string>();
        foreach (JsonElement e in v.EnumerateArray())
        {
            // Non-string items keep their JSON text, so a number 3 becomes "3" instead of being
            // lost.
            string s = e.ValueKind == JsonValueKind.String ? e.GetString()! : e.ToString();
            if (!string.IsNullOrWhiteSpace(s)) list.Add(s.Trim());
        }
        return list;
    }

    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
