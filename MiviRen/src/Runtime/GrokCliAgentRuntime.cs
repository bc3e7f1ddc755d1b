/*
 * Runs the grok CLI headless with streaming JSON output, turning its line events into progress
 * notes and its stdout into a final answer with usage. BuildArgs never passes a resume id, and
 * SupportsResume reports false. ExtractStreamEvents handles one parsed event at a time, either an
 * assistant message with typed content blocks or a flat tool or text event. ParseGrok scans the
 * whole output from the end for a terminal result and, failing that, rebuilds the answer from the
 * same text shapes through TextBlocks.
 */
using System.Text.Json;

namespace MiviRen.Runtime;

/// <summary>
/// xAI's `grok` coding-agent harness. `-p` (print/headless) equals `-p ""` with the
/// prompt on stdin. `--output-format streaming-json` emits one JSON object per line
/// with a `type` discriminator. `--output-format json` emits a final `result` object.
/// `--always-approve` pre-authorizes tools (needed for MCP access in headless runs
/// and skips other permission prompts). This harness has no native resume; the
/// returned stdout also carries MCP observations/thinking beside the final answer.
/// </summary>
public sealed class GrokCliAgentRuntime(
    MiviRen.Git.IGitService git,
    IUsageRecorder usage,
    IAgentProgress progress,
    MiviRen.Services.SwarmEventService events)
    : CliAgentRuntime(git, usage, progress, events)
{
    public override MiviRen.Models.RuntimeType Type => MiviRen.Models.RuntimeType.Grok;
    protected override string Binary => AgentCli.GrokBinary;
    protected override bool SupportsResume => false;

    protected override List<string> BuildArgs(string model, string? resumeId, bool skipPermissions)
    {
        // resumeId is ignored, and with skipPermissions false no approval or sandbox flag is
        // added.
        var args = new List<string> { "-p", "--output-format", "streaming-json" };
        var grokModel = AgentCli.GrokModelArg(model);
        // An empty result from GrokModelArg means no --model flag is sent.
        if (grokModel.Length > 0) { args.Add("--model"); args.Add(grokModel); }
        if (skipPermissions) args.Add("--always-approve");
        return args;
    }

    protected override (string Text, TokenUsage Usage, string? Model, string? SessionId) ParseOutput(string stdout)
        => ParseGrok(stdout);

    protected override IEnumerable<StreamEvent> ExtractStreamEvents(JsonElement root)
    {
        // A missing or non-string type becomes "", which matches none of the branches below and
        // yields nothing.
        var kind = root.TryGetProperty("type", out var tv) && tv.ValueKind == JsonValueKind.String ? tv.GetString() ?? "" : "";

        if (kind == "assistant" && root.TryGetProperty("message", out var msg)
            && msg.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            // Blocks are reported in order: tool_use and tool_call blocks as true-flagged notes,
            // text blocks as false-flagged text, and other block types are skipped.
            foreach (var b in content.EnumerateArray())
            {
                var t = b.TryGetProperty("type", out var bt) ? bt.GetString() : null;
                if (t == "tool_use" || t == "tool_call")
                    yield return new StreamEvent(true, DescribeTool(b));
                else if (t == "text")
                    yield return new StreamEvent(false, Str(b, "text"));
            }
            // An assistant message is handled entirely through its blocks, so it never also
            // reaches the flat checks below.
            yield break;
        }

        // Flat events accept three type names for tool calls and three for text.
        if (kind == "tool_use" || kind == "tool_call" || kind == "tool")
            yield return new StreamEvent(true, DescribeTool(root));
        else if (kind == "text" || kind == "message" || kind == "assistant_message")
        {
            var text = Str(root, "text");
            // content is used only when it is a plain string; array content reads as empty through
            // Str and emits nothing.
            if (text.Length == 0) text = Str(root, "content");
            if (text.Length > 0) yield return new StreamEvent(false, text);
        }
    }

    private static string DescribeTool(JsonElement tool)
    {
        // The tool name is the first non-empty of name, tool_name and tool; with none the note is
        // a generic "working…".
        var name = Str(tool, "name");
        if (name.Length == 0) name = Str(tool, "tool_name");
        if (name.Length == 0) name = Str(tool, "tool");
        if (name.Length == 0) return "working…";
        // Arguments come from an input object, else an arguments object; default leaves a
        // JsonElement of kind Undefined, so the check below skips it.
        var input = tool.TryGetProperty("input", out var i) && i.ValueKind == JsonValueKind.Object ? i
                  : tool.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.Object ? a : default;
        if (input.ValueKind == JsonValueKind.Object)
        {
            // Keys are tried in this fixed order and only the first non-empty string is shown, so
            // an input with both path and command shows the path; name "Read" with input
            // {file_path: "a.cs"} gives "read: " followed by the clipped path.
            foreach (var key in new[] { "file_path", "path", "command", "pattern", "query", "url" })
            {
                var v = Str(input, key);
                if (v.Length > 0) return name.ToLowerInvariant() + ": " + Clip(v, 48);
            }
        }
        // Without a usable argument only the lowercased name and an ellipsis remain.
        return name.ToLowerInvariant() + "…";
    }

    /// <summary>
    /// Prefer a terminal `result`/`response` event; otherwise concatenate text parts
    /// from assistant streaming-json events. Model ids and usage vary across harness
    /// versions, so accounting is best-effort and never affects agent success.
    /// </summary>
    internal static (string Text, TokenUsage Usage, string? Model, string? SessionId) ParseGrok(string stdout)
    {
        if (string.IsNullOrWhiteSpace(stdout))
            return ("", TokenUsage.Zero, "", "");

        var lines = stdout.Split('\n');
        // Walking backwards means the last qualifying event wins when several are present.
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line[0] != '{') continue;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(line); } catch (JsonException) { continue; }
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;
                var kind = root.TryGetProperty("type", out var tv) && tv.ValueKind == JsonValueKind.String ? tv.GetString() : null;
                var text = FirstString(root, "result", "response", "output", "final_output");
                // An object qualifies if its type is "result" or it has any of the four answer
                // fields; a result event with none of those fields returns empty text rather than
                // falling back to text blocks.
                if (kind != "result" && text.Length == 0) continue;
                return (text, ParseUsage(root), Str(root, "model"), FirstString(root, "session_id", "sessionId", "conversation_id"));
            }
        }
        // With no qualifying event the answer is every text block joined by newlines and trimmed,
        // with zero usage and empty model and session.
        return (string.Join("\n", TextBlocks(lines)).Trim(), TokenUsage.Zero, "", "");
    }

    private static TokenUsage ParseUsage(JsonElement root)
    {
        double cost = 0;
        // The first numeric cost field found wins; a cost given as a string is ignored.
        foreach (var name in new[] { "total_cost_usd", "cost_usd", "total_cost" })
        {
            if (root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number) { cost = v.GetDouble(); break; }
        }
        if (!root.TryGetProperty("usage", out var u) || u.ValueKind != JsonValueKind.Object)
            return cost == 0 ? TokenUsage.Zero : new TokenUsage(0, 0, 0, 0, cost);
        // Each count accepts two or three field names, so prompt_tokens and completion_tokens fill
        // input and output just as input_tokens and output_tokens would.
        var input = FirstInt(u, "input_tokens", "prompt_tokens");
        var output = FirstInt(u, "output_tokens", "completion_tokens");
        var cacheRead = FirstInt(u, "cache_read_input_tokens", "cached_tokens", "cache_read_tokens");
        var cacheCreation = Int(u, "cache_creation_input_tokens");
        return new TokenUsage(input, cacheCreation, cacheRead, output, cost);
    }

    private static IEnumerable<string> TextBlocks(string[] lines)
    {
        // Lines are visited in order and yielded lazily, collecting the same text shapes
        // ExtractStreamEvents emits as text while skipping tool blocks.
        foreach (var raw in lines)
        {
            var trimmed = raw.Trim();
            if (trimmed.Length == 0 || trimmed[0] != '{') continue;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(trimmed); } catch (JsonException) { continue; }
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;
                var kind = root.TryGetProperty("type", out var tv) && tv.ValueKind == JsonValueKind.String ? tv.GetString() : "";
                if (kind == "assistant" && root.TryGetProperty("message", out var msg)
                    && msg.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
                {
                    foreach (var part in content.EnumerateArray())
                        if ((part.TryGetProperty("type", out var pt) ? pt.GetString() : null) == "text")
                        {
                            var text = Str(part, "text");
                            if (text.Length > 0) yield return text;
                        }
                }
                else if (kind == "text" || kind == "message" || kind == "assistant_message")
                {
                    var text = Str(root, "text");
                    if (text.Length == 0) text = Str(root, "content");
                    if (text.Length > 0) yield return text;
                }
            }
        }
    }

    private static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
    private static string FirstString(JsonElement obj, params string[] names)
    {
        foreach (var n in names) { var s = Str(obj, n); if (s.Length > 0) return s; }
        return "";
    }
    private static int FirstInt(JsonElement obj, params string[] names)
    {
        // Zero counts as absent, so an explicit 0 under the first name falls through to the next
        // name.
        foreach (var n in names) { var v = Int(obj, n); if (v != 0) return v; }
        return 0;
    }
}
