/*
 * Turns a model setting into `codex exec` arguments, recognises three kinds of Codex failure text
 * and builds retry arguments for them, and reads the JSONL stdout both as a whole and one event at
 * a time. BuildArgs and both recovery builders all go through BuildCodexArgs, and every recovery
 * passes a null resumeId, so a retry starts a fresh thread. ParseCodex folds the whole stdout into
 * the last agent reply, the last turn's usage, the model and the thread id. ExtractStreamEvents
 * maps single item events to short progress notes or text. The private JSON helpers return empty
 * strings instead of throwing on missing or mistyped fields.
 */
using System.Text.Json;

namespace MiviRen.Runtime;

/// <summary>
/// OpenAI's `codex exec --json` harness. One JSONL event per line: `thread.started`,
/// `turn.started`, `item.completed` (agent_message / command_execution / …),
/// `turn.completed` with usage. Resume via `codex exec resume &lt;id&gt;`.
/// </summary>
public sealed class CodexCliAgentRuntime(
    MiviRen.Git.IGitService git,
    IUsageRecorder usage,
    IAgentProgress progress,
    MiviRen.Services.SwarmEventService events)
    : CliAgentRuntime(git, usage, progress, events)
{
    public override MiviRen.Models.RuntimeType Type => MiviRen.Models.RuntimeType.Codex;
    protected override string Binary => AgentCli.CodexBinary;

    protected override List<string> BuildArgs(string model, string? resumeId, bool skipPermissions)
    {
        return BuildCodexArgs(model, resumeId, skipPermissions);
    }

    /// <summary>
    /// Codex starts MCP servers concurrently during startup. A transient Vellera MCP
    /// stream failure can kill rmcp's transport worker and fail the role before its
    /// prompt reaches the model, even though the swarm itself remains available.
    /// Retry once without optional user configuration only for that bootstrap class.
    /// </summary>
    protected override IReadOnlyList<string>? BuildOptionalIntegrationRecoveryArgs(
        string model,
        bool skipPermissions,
        ProcessOutcome outcome)
    {
        // Failure text is searched in stderr and stdout together, joined by a newline so the end
        // of one stream cannot run into the start of the other and form a false match.
        var diagnostic = string.Join(
            '\n',
            outcome.StdErr,
            outcome.StdOut);
        // Only the MCP bootstrap pattern earns a retry, which keeps model and permissions, drops
        // any resume id and adds --ignore-user-config; any other failure returns null, giving no
        // recovery arguments.
        return IsMcpBootstrapFailure(diagnostic)
            ? BuildCodexArgs(model, resumeId: null, skipPermissions, ignoreUserConfig: true)
            : null;
    }

    /// <summary>
    /// Translate a configured model value into Codex CLI invocation flags: a value like
    /// `codex:sol:high` gives the model and the reasoning effort (see
    /// <see cref="AgentCli.CodexModelArg"/> and <see cref="AgentCli.CodexReasoningArg"/>);
    /// any other value is passed as the model name, and `default`/`codex-default` send none.
    /// </summary>
    internal static List<string> BuildCodexArgs(string model, string? resumeId, bool skipPermissions, bool ignoreUserConfig = false, string? reasoningOverride = null)
    {
        // Argument order is exec, optional --ignore-user-config, optional resume, --json, model
        // and reasoning flags, permission flags, the resume id, then "-". For example a call with
        // resume id "t1" and skipPermissions false gives exec resume --json … t1 -, while the same
        // call without an id gives exec --json … --sandbox read-only -.
        var args = new List<string> { "exec" };
        if (ignoreUserConfig)
            args.Add("--ignore-user-config");
        if (!string.IsNullOrWhiteSpace(resumeId))
            args.Add("resume");
        args.Add("--json");

        var modelArg = AgentCli.CodexModelArg(model);
        // An empty result from CodexModelArg means no --model flag is sent at all.
        if (modelArg.Length > 0) { args.Add("--model"); args.Add(modelArg); }
        // A non-null override always wins, even over an effort in the model value, so the reasoning retry can
        // force "low" whatever the configured value is.
        var reasoningArg = reasoningOverride ?? AgentCli.CodexReasoningArg(model);
        // The effort travels as a -c config override such as -c model_reasoning_effort=low; an
        // empty override string is non-null, so it wins and suppresses the effort flag even when
        // the model value carries one.
        if (reasoningArg.Length > 0) { args.Add("-c"); args.Add("model_reasoning_effort=" + reasoningArg); }

        // The read-only sandbox is added only to fresh runs without skipPermissions; a resumed run
        // without skipPermissions gets no permission flag.
        if (skipPermissions) args.Add("--dangerously-bypass-approvals-and-sandbox");
        else if (string.IsNullOrWhiteSpace(resumeId)) { args.Add("--sandbox"); args.Add("read-only"); }

        // The resume id goes after all flags and just before the final "-", which asks Codex to
        // read the prompt from stdin.
        if (!string.IsNullOrWhiteSpace(resumeId))
            args.Add(resumeId!);
        args.Add("-");
        return args;
    }

    /// <summary>
    /// Matches only when the text names the rmcp transport worker, says it quit with a fatal error,
    /// and also shows either a closed transport channel or a failed HTTP request; every check
    /// ignores case, and null or blank text never matches.
    /// </summary>
    internal static bool IsMcpBootstrapFailure(string? diagnostic)
    {
        if (string.IsNullOrWhiteSpace(diagnostic))
            return false;
        return diagnostic.Contains("rmcp::transport::worker", StringComparison.OrdinalIgnoreCase) &&
               diagnostic.Contains("worker quit with fatal", StringComparison.OrdinalIgnoreCase) &&
               (diagnostic.Contains("Transport channel closed", StringComparison.OrdinalIgnoreCase) ||
                diagnostic.Contains("http/request failed", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True for the ChatGPT-account rejection message, or for text that contains both "Model
    /// metadata for" and "not found" anywhere, not necessarily in one sentence.
    /// </summary>
    internal static bool IsUnsupportedModelFailure(string? diagnostic)
    {
        if (string.IsNullOrWhiteSpace(diagnostic))
            return false;
        return diagnostic.Contains("model is not supported when using Codex with a ChatGPT account", StringComparison.OrdinalIgnoreCase) ||
               (diagnostic.Contains("Model metadata for", StringComparison.OrdinalIgnoreCase) &&
                diagnostic.Contains("not found", StringComparison.OrdinalIgnoreCase));
    }

    // `xhigh` is valid in Codex 0.140.0+, but a user's ignored/default config can
    // still resolve the model to `medium`, which only supports none/low/medium/high.
    // A low-effort pass removes both invalid fallback constraints and model-specific
    // pricing paths without forcing any newer subscription model that may not exist.
    internal static bool IsUnsupportedReasoningFailure(string? diagnostic)
    {
        if (string.IsNullOrWhiteSpace(diagnostic))
            return false;
        // Needs both the generic "Unsupported value:" and "Supported values" phrases plus one sign
        // that the rejected value was the reasoning effort, so an unsupported value for some other
        // setting does not trigger the low-effort retry.
        return diagnostic.Contains("Unsupported value:", StringComparison.OrdinalIgnoreCase) &&
            diagnostic.Contains("Supported values", StringComparison.OrdinalIgnoreCase) &&
            (diagnostic.Contains("ReasoningEffortParam", StringComparison.OrdinalIgnoreCase) ||
             diagnostic.Contains("reasoning.effort", StringComparison.OrdinalIgnoreCase) ||
             diagnostic.Contains("model_reasoning_effort", StringComparison.OrdinalIgnoreCase) ||
             diagnostic.Contains("'none', 'low', 'medium', 'high', 'xhigh', and 'max'", StringComparison.OrdinalIgnoreCase));
    }

    protected override IReadOnlyList<string>? BuildModelCompatibilityRecoveryArgs(
        string model,
        bool skipPermissions,
        ProcessOutcome outcome)
    {
        var diagnostic = string.Join(
            '\n',
            outcome.StdErr,
            outcome.StdOut);
        // The reasoning check runs first and applies to any model value, retrying with effort
        // forced to "low".
        if (IsUnsupportedReasoningFailure(diagnostic))
            return BuildCodexArgs(model, resumeId: null, skipPermissions, reasoningOverride: "low");
        // A model fallback is tried only when a --model flag was actually sent; if CodexModelArg
        // gives nothing there is no model to drop, so null is returned.
        if (string.IsNullOrWhiteSpace(AgentCli.CodexModelArg(model)) || !IsUnsupportedModelFailure(diagnostic))
            return null;

        // Retrying as "codex-default" sends no --model flag, and the resume id is dropped here
        // too.
        return BuildCodexArgs("codex-default", resumeId: null, skipPermissions);
    }

    protected override (string Text, TokenUsage Usage, string? Model, string? SessionId) ParseOutput(string stdout)
        => ParseCodex(stdout);

    internal static (string Text, TokenUsage Usage, string? Model, string? SessionId) ParseCodex(string stdout)
    {
        // Blank output yields empty text, zero usage, and empty model and session strings rather
        // than nulls.
        if (string.IsNullOrWhiteSpace(stdout))
            return ("", TokenUsage.Zero, "", "");

        var lastText = ""; string? sessionId = ""; string? model = "";
        var usage = TokenUsage.Zero;

        // Lines are read in order, so later events overwrite earlier ones: the last non-empty
        // agent_message becomes the returned text and the last turn.completed usage replaces,
        // rather than adds to, any earlier one. Lines not starting with '{' and lines that fail to
        // parse are skipped.
        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] != '{') continue;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(line); } catch (JsonException) { continue; }
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;
                var kind = Str(root, "type");

                if (kind == "thread.started")
                {
                    // thread.started overwrites session and model even with empty strings, since
                    // FirstString returns "" when none of the names is present.
                    sessionId = FirstString(root, "thread_id", "threadId", "session_id");
                    model = FirstString(root, "model", "model_name");
                    continue;
                }

                if (kind == "turn.completed")
                {
                    if (root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
                    {
                        // Only input, cached-input and output counts come from the event, placed
                        // in TokenUsage's order so cached input becomes CacheReadTokens; cache
                        // creation and cost stay 0.
                        usage = new TokenUsage(
                            Int(u, "input_tokens"),
                            0,
                            Int(u, "cached_input_tokens"),
                            Int(u, "output_tokens"),
                            0);
                    }
                    var m = FirstString(root, "model", "model_name");
                    // A model here replaces the one from thread.started only when it is non-empty.
                    if (m.Length > 0) model = m;
                    continue;
                }

                // Only agent_message items count toward the answer; command, tool and other items
                // are ignored by this parser.
                if (kind == "item.completed" && TryItem(root, out var item) && Str(item, "type") == "agent_message")
                {
                    var text = Str(item, "text");
                    if (text.Length > 0) lastText = text;
                }
            }
        }
        return (lastText, usage, model, sessionId);
    }

    protected override IEnumerable<StreamEvent> ExtractStreamEvents(JsonElement root)
    {
        var kind = Str(root, "type");
        // Only item.started, item.updated and item.completed events that carry an item object
        // produce anything.
        if ((kind != "item.started" && kind != "item.completed" && kind != "item.updated") || !TryItem(root, out var item))
            yield break;

        var itemKind = Str(item, "type");
        // Agent replies are emitted only on completion, so started or updated copies of the same
        // message are not shown.
        if (itemKind == "agent_message" && kind == "item.completed")
        {
            var text = Str(item, "text");
            if (text.Length > 0) yield return new StreamEvent(false, text);
            yield break;
        }
        // Reasoning text is emitted for any of the three item event kinds, so one reasoning item
        // can surface more than once; "summary" is read only when "text" is empty or absent.
        if (itemKind == "reasoning")
        {
            var thought = FirstString(item, "text", "summary");
            if (thought.Length > 0) yield return new StreamEvent(false, thought);
            yield break;
        }

        // Command, MCP and search items become true-flagged notes when they start; any other item
        // type gives an empty note here, which is dropped.
        if (kind == "item.started")
        {
            var note = itemKind switch
            {
                "command_execution" => "running: " + Clip(Str(item, "command"), 48),
                "mcp_tool_call" => DescribeMcp(item),
                "web_search" => "searching: " + Clip(FirstString(item, "query", "text"), 48),
                _ => ""
            };
            if (note.Length > 0) yield return new StreamEvent(true, note);
        }
        else if (kind == "item.completed" && itemKind == "file_change")
        {
            // File changes are reported on completion instead, and always yield a note because
            // DescribeFileChange falls back to a generic text.
            yield return new StreamEvent(true, DescribeFileChange(item));
        }
    }

    private static string DescribeMcp(JsonElement item)
    {
        var server = FirstString(item, "server", "server_name");
        var tool = FirstString(item, "tool", "tool_name", "name");
        // Empty parts are dropped before joining: server "git" with tool "status" gives "using
        // git.status…", a tool alone gives "using status…", and neither gives "using a tool…".
        var qualified = string.Join(".", new[] { server, tool }.Where(s => s.Length > 0));
        return qualified.Length == 0 ? "using a tool…" : "using " + qualified + "…";
    }

    private static string DescribeFileChange(JsonElement item)
    {
        // Only the first change that has a path is named, even when the item lists several files;
        // an item-level path is the fallback.
        if (item.TryGetProperty("changes", out var changes) && changes.ValueKind == JsonValueKind.Array)
        {
            foreach (var change in changes.EnumerateArray())
            {
                var path = FirstString(change, "path", "file_path");
                if (path.Length > 0) return "editing " + BaseName(path);
            }
        }
        var single = FirstString(item, "path", "file_path");
        return single.Length > 0 ? "editing " + BaseName(single) : "editing files…";
    }

    private static bool TryItem(JsonElement root, out JsonElement item) =>
        root.TryGetProperty("item", out item) && item.ValueKind == JsonValueKind.Object;

    /// <summary>
    /// Returns "" for a non-object, a missing property or a non-string value, so numbers and JSON
    /// nulls read as absent instead of throwing.
    /// </summary>
    private static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Names are tried in order and the first non-empty string wins, letting one call cover several
    /// spellings of a field.
    /// </summary>
    private static string FirstString(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            var s = Str(obj, n);
            if (s.Length > 0) return s;
        }
        return "";
    }

    private static string BaseName(string path)
    {
        // Backslashes are normalised first so Windows paths split too: src\Runtime\A.cs gives
        // "A.cs", a path with no separator comes back unchanged, and one ending in a separator
        // gives an empty name.
        var p = path.Replace('\\', '/');
        var i = p.LastIndexOf('/');
        return i < 0 ? p : p[(i + 1)..];
    }
}
