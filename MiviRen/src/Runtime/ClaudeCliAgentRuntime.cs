using System.Text.Json;
using MiviRen.Git;
using MiviRen.Models;
using MiviRen.Services;

namespace MiviRen.Runtime;

/// <summary>LLM runtime for the Claude Code CLI. See <see cref="CliAgentRuntime"/> for the shared machinery.</summary>
public sealed class ClaudeCliAgentRuntime : CliAgentRuntime
{
    public ClaudeCliAgentRuntime(IGitService git, IUsageRecorder usage, IAgentProgress progress, SwarmEventService events)
        : base(git, usage, progress, events) { }

    public override RuntimeType Type => RuntimeType.ClaudeCode;
    protected override string Binary => "claude";

    protected override List<string> BuildArgs(string model, string? resumeId, bool skipPermissions)
    {
        var args = new List<string> { "-p", "--output-format", "stream-json", "--verbose" };
        var m = AgentCli.ClaudeModelAlias(model);
        if (m.Length > 0) { args.Add("--model"); args.Add(m); }
        if (!string.IsNullOrWhiteSpace(resumeId)) { args.Add("--resume"); args.Add(resumeId!); }
        if (skipPermissions) args.Add("--dangerously-skip-permissions");
        return args;
    }

    protected override (string Text, TokenUsage Usage, string Model, string SessionId) ParseOutput(string stdout) => ParseClaude(stdout);

    protected override IEnumerable<StreamEvent> ExtractStreamEvents(JsonElement root)
    {
        // Only lines whose "type" is "assistant" yield events; a missing or non-string type skips
        // the line.
        if ((root.TryGetProperty("type", out var t) ? t.GetString() : null) != "assistant")
            yield break;                                  // only assistant messages carry tool use and text

        if (!root.TryGetProperty("message", out var msg) || !msg.TryGetProperty("content", out var content))
            yield break;
        // Content that is a string rather than an array of blocks yields nothing, so no card line
        // comes from it.
        if (content.ValueKind != JsonValueKind.Array) yield break;

        foreach (var block in content.EnumerateArray())
        {
            var kind = block.TryGetProperty("type", out var k) ? k.GetString() : null;
            // Tool-use blocks become progress events flagged true; text blocks are flagged false,
            // and other block kinds are dropped.
            if (kind == "tool_use")
                yield return new StreamEvent(true, DescribeTool(block));
            else if (kind == "text")
            {
                // A text block with a missing or non-string "text" still yields an event, with
                // empty text.
                var text = block.TryGetProperty("text", out var tx) && tx.ValueKind == JsonValueKind.String ? tx.GetString() ?? "" : "";
                yield return new StreamEvent(false, text);
            }
        }
    }

    /// <summary>A human-readable one-liner for a Claude `tool_use` block — what the card shows while
    /// the agent works. Unknown tools fall back to their own name.</summary>
    private static string DescribeTool(JsonElement toolUse)
    {
        // Keeps only the file name so the card line stays short: "src\\App\\Main.cs" becomes
        // "Main.cs"; a path with no separator is returned whole.
        static string BaseName(string p) { p = p.Replace('\\', '/'); var i = p.LastIndexOf('/'); return i < 0 ? p : p[(i + 1)..]; }

        var name = toolUse.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        // When input is absent or not an object, it stays default (Undefined), and Str returns ""
        // for every key.
        var input = toolUse.TryGetProperty("input", out var inp) && inp.ValueKind == JsonValueKind.Object ? inp : default;
        string Str(string key) => input.ValueKind == JsonValueKind.Object && input.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        return name switch
        {
            "Read" => "reading " + BaseName(Str("file_path")),
            "Edit" or "MultiEdit" or "Write" or "NotebookEdit" => "editing " + BaseName(Str("file_path")),
            "Bash" => "running: " + Clip(Str("command"), 48),
            "Grep" => "searching \"" + Clip(Str("pattern"), 32) + "\"",
            "Glob" => "scanning " + Clip(Str("pattern"), 32),
            "TodoWrite" => "planning…",
            "WebSearch" or "WebFetch" => "searching the web",
            "Task" => "fanning out a sub-agent…",
            "" => "working…",
            _ => name.ToLowerInvariant() + "…",
        };
    }

    /// <summary>
    /// Turn Claude's stdout into its transcript, token usage, model and native session id.
    /// Scans the lines from the last one backwards for a JSON result object rather than assuming
    /// the whole output is JSON. If no result object is found, the trimmed stdout is returned as
    /// the transcript with zero usage and empty model and session id.
    /// </summary>
    internal static (string Transcript, TokenUsage Usage, string Model, string SessionId) ParseClaude(string stdout)
    {
        // Blank or whitespace-only stdout gives an empty transcript rather than falling through to
        // the raw-stdout fallback.
        if (string.IsNullOrWhiteSpace(stdout)) return ("", TokenUsage.Zero, "", "");

        var lines = stdout.Split('\n');
        // Walks backwards so the last result object wins, even when earlier lines are stream
        // events or non-JSON noise.
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var raw = lines[i].Trim();
            // Skipping lines that don't start with '{' avoids a parse attempt, and its exception,
            // on plain text.
            if (raw.Length == 0 || raw[0] != '{') continue;
            try
            {
                using var d = JsonDocument.Parse(raw);
                var r = d.RootElement;
                if (r.ValueKind != JsonValueKind.Object) continue;

                var type = r.TryGetProperty("type", out var tProp) ? tProp.GetString() : null;
                // A line counts as a result if its type is "result", or if it has no type but has
                // a "result" property; any other typed object is skipped.
                if (type != "result" && !(type is null && r.TryGetProperty("result", out _))) continue;

                return ExtractResultObject(r);
            }
            catch (JsonException) { continue; }
        }
        return (stdout.Trim(), TokenUsage.Zero, "", ""); // no result object → keep raw stdout so we know something was returned
    }

    private static (string Transcript, TokenUsage Usage, string Model, string SessionId) ExtractResultObject(JsonElement root)
    {
        var transcript = root.TryGetProperty("result", out var rProp) && rProp.ValueKind == JsonValueKind.String ? rProp.GetString() ?? "" : "";
        // Cost defaults to 0 when missing or not a number; it is kept in the usage only when a
        // "usage" object exists.
        var totalCost = root.TryGetProperty("total_cost_usd", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDouble() : 0d;
        var sessionId = root.TryGetProperty("session_id", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() ?? "" : "";

        var usage = TokenUsage.Zero;
        if (root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
        {
            // Missing token fields go through Int; a result without "usage" keeps zero usage even
            // when it reports a cost.
            usage = new TokenUsage(
                Int(u, "input_tokens"),
                Int(u, "cache_creation_input_tokens"),
                Int(u, "cache_read_input_tokens"),
                Int(u, "output_tokens"),
                totalCost);
        }

        // model = the name in modelUsage with the largest costUSD (-1 start + strict > so a $0-cost
        // model still wins when there are no paid models; first key wins ties).
        var model = "";
        double best = -1;
        if (root.TryGetProperty("modelUsage", out var mus) && mus.ValueKind == JsonValueKind.Object)
        {
            foreach (var entry in mus.EnumerateObject())
            {
                // A model entry with no numeric costUSD counts as 0, so it can still win when no
                // entry reports a cost.
                var cost = entry.Value.TryGetProperty("costUSD", out var cProp) && cProp.ValueKind == JsonValueKind.Number ? cProp.GetDouble() : 0d;
                if (cost > best) { best = cost; model = entry.Name; }
            }
        }

        return (transcript, usage, model, sessionId);
    }
}
