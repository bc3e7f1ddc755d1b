/*
 * Works out which command-line agent a model string points to (Grok, Codex or Claude), builds that
 * tool's arguments, runs one prompt through it and returns the reply text. RunJsonTurnAsync is the
 * entry point. It picks the binary and arguments with the detection and argument helpers and runs
 * the process through ProcessRunner. For Codex it retries at most once on a reported reasoning or
 * model failure, then hands stdout to ExtractResultText. There is no shared state, and the binary
 * overrides are read from the environment on each access.
 */
using System.Text.Json;
using MiviRen.Models;

namespace MiviRen.Runtime;

/// <summary>CLI agent helpers: Grok/Codex detection, arg shaping, turn running, binary resolution.</summary>
public static class AgentCli
{
    public static bool IsGrokModel(string model) =>
        (model ?? "").TrimStart().StartsWith("grok", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive after trimming leading space. It matches a "codex" or "gpt-" prefix, or an
    /// o followed by a digit, so "o3" is true and "ox" is false.
    /// </summary>
    public static bool IsCodexModel(string model)
    {
        string m = (model ?? "").TrimStart();
        return m.StartsWith("codex", StringComparison.OrdinalIgnoreCase)
            || m.StartsWith("gpt-", StringComparison.OrdinalIgnoreCase)
            || m.Length >= 2 && (m[0] == 'O' || m[0] == 'o') && char.IsDigit(m[1]);
    }

    /// <summary>
    /// Grok is tested before Codex, and any string that neither test matches gets the fallback,
    /// which is Claude unless the caller passes another provider.
    /// </summary>
    public static AgentProvider ProviderForModel(string model,
        AgentProvider fallback = AgentProvider.Claude)
    {
        if (IsGrokModel(model)) return AgentProvider.Grok;
        if (IsCodexModel(model)) return AgentProvider.OpenAI;
        return fallback;
    }

    /// <summary>Grok CLI binary. Deploy override: set VELLERA_GROK_BIN (e.g. C:\Users\&lt;you&gt;\.grok\bin\grok.exe).</summary>
    public static string GrokBinary =>
        Environment.GetEnvironmentVariable("VELLERA_GROK_BIN") is { Length: > 0 } g ? g : "grok";

    /// <summary>Codex CLI binary. Deploy override: set VELLERA_CODEX_BIN (e.g. npm global codex.cmd path).</summary>
    public static string CodexBinary =>
        Environment.GetEnvironmentVariable("VELLERA_CODEX_BIN") is { Length: > 0 } c ? c : "codex";

    /// <summary>
    /// The first matching substring wins, so a string containing both "fable" and "opus" gives
    /// "fable". Null or blank input returns "" before the final Trim. An unmatched string comes
    /// back trimmed with its original casing.
    /// </summary>
    public static string ClaudeModelAlias(string model)
    {
        string m = (model ?? "").Trim().ToLowerInvariant();
        if (m.Length == 0 || m == "default") return "";
        if (m.Contains("fable")) return "fable";
        if (m.Contains("opus")) return "opus";
        if (m.Contains("sonnet")) return "sonnet";
        if (m.Contains("haiku")) return "haiku";
        return model.Trim();
    }

    public static string GrokModelArg(string model)
    {
        string m = (model ?? "").Trim();
        return m.Length == 0 || m.Equals("default", StringComparison.OrdinalIgnoreCase) ? "" : m;
    }

    public static string CodexModelArg(string model)
    {
        string m = (model ?? "").Trim();
        if (m.Length == 0 || m.Equals("default", StringComparison.OrdinalIgnoreCase)
            || m.Equals("codex-default", StringComparison.OrdinalIgnoreCase))
            return "";
        // Only "codex:"-prefixed strings are parsed. Anything else, such as "gpt-4o", is passed
        // through unchanged.
        if (!m.StartsWith("codex:", StringComparison.OrdinalIgnoreCase)) return m;

        // For "codex:terra:high", m[6..] is "terra:high" and the first segment "terra" maps to its
        // full name. An unknown short name is returned as typed.
        string modelName = m[6..].Split(':', 2)[0].Trim();
        return modelName.ToLowerInvariant() switch
        {
            "sol" => "gpt-5.6-sol",
            "terra" => "gpt-5.6-terra",
            "luna" => "gpt-5.6-luna",
            _ => modelName,
        };
    }

    public static string CodexReasoningArg(string model)
    {
        string m = (model ?? "").Trim();
        if (!m.StartsWith("codex:", StringComparison.OrdinalIgnoreCase)) return "";
        // "codex:terra:high" gives "high", "codex:terra:light" gives "low", and "codex:terra" has
        // no second part, so it gives "".
        string[] parts = m[6..].Split(':', 2);
        if (parts.Length != 2) return "";
        string suffix = parts[1].Trim().ToLowerInvariant();
        return suffix is "light" or "minimal" ? "low" : suffix;
    }

    /// <summary>Run one JSON turn against Grok, Codex, or Claude; returns the model's result text.</summary>
    public static async Task<string> RunJsonTurnAsync(
        string model, string prompt, string workingDir, TimeSpan timeout, CancellationToken ct)
    {
        bool codex = IsCodexModel(model);
        string binary;
        List<string> args;
        if (codex)
        {
            binary = CodexBinary;
            args = BuildCodexJsonArgs(model);
        }
        else if (IsGrokModel(model))
        {
            binary = GrokBinary;
            args = ["-p", "--output-format", "json"];
            string gm = GrokModelArg(model);
            if (gm.Length > 0)
            {
                args.Add("--model");
                args.Add(gm);
            }

            args.Add("--always-approve");
        }
        else
        {
            binary = "claude";
            args = ["-p", "--output-format", "json"];
            string am = ClaudeModelAlias(model);
            if (am.Length > 0)
            {
                args.Add("--model");
                args.Add(am);
            }

            args.Add("--dangerously-skip-permissions");
        }

        ProcessOutcome outcome = await ProcessRunner.RunAsync(
            binary, args, workingDir, prompt, timeout, null, null, ct);
        // Cancellation is surfaced even if the process already returned, so a cancelled turn never
        // yields text.
        ct.ThrowIfCancellationRequested();
        // Both streams are joined because the CLI's error wording may appear in either.
        string failureText = outcome.StdErr + "\n" + outcome.StdOut;
        // The reasoning check runs first, so at most one of the two retries happens. The retry
        // forces effort to "low" in place of the effort from the model suffix.
        if (codex && !outcome.TimedOut
            && CodexCliAgentRuntime.IsUnsupportedReasoningFailure(failureText))
        {
            outcome = await ProcessRunner.RunAsync(
                binary, BuildCodexJsonArgs(model, "low"), workingDir, prompt, timeout,
                null, null, ct);
            ct.ThrowIfCancellationRequested();
        }
        else if (codex && !outcome.TimedOut && CodexModelArg(model).Length > 0
            && CodexCliAgentRuntime.IsUnsupportedModelFailure(failureText))
        {
            // This retry drops --model so the CLI uses its own default. It happens only when a
            // model had actually been passed.
            outcome = await ProcessRunner.RunAsync(
                binary, BuildCodexJsonArgs("codex-default"), workingDir, prompt, timeout,
                null, null, ct);
            ct.ThrowIfCancellationRequested();
        }
        // Timeout is judged on the final outcome, including a retry, and gives "" rather than
        // partial output.
        if (outcome.TimedOut) return "";
        return ExtractResultText(outcome.StdOut);
    }

    /// <summary>
    /// Every call gets the same exec, JSON, ephemeral and read-only sandbox flags. The optional
    /// model and reasoning options follow, and "-" always stays the last argument.
    /// </summary>
    internal static List<string> BuildCodexJsonArgs(string model, string? reasoningOverride = null)
    {
        List<string> args =
        [
            "exec",
            "--json",
            "--ephemeral",
            "--skip-git-repo-check",
            "--sandbox", "read-only",
        ];
        string codexModel = CodexModelArg(model);
        if (codexModel.Length > 0)
        {
            args.Add("--model");
            args.Add(codexModel);
        }

        // A non-null override wins even when the model has a suffix. An empty override suppresses
        // the -c option entirely.
        string reasoning = reasoningOverride ?? CodexReasoningArg(model);
        if (reasoning.Length > 0)
        {
            args.Add("-c");
            args.Add($"model_reasoning_effort={reasoning}");
        }

        args.Add("-");
        return args;
    }

    /// <summary>Extract result text from Grok JSON or Codex JSONL, scanning from the last line; falls back to raw stdout.</summary>
    public static string ExtractResultText(string stdout)
    {
        if (string.IsNullOrWhiteSpace(stdout)) return "";
        string[] lines = stdout.Split('\n');
        // Scanning from the end makes the last qualifying line win, for example the final agent
        // message in a Codex event stream.
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            string t = lines[i].Trim();
            // Lines that do not open with '{' are skipped without attempting a parse.
            if (t.Length == 0 || t[0] != '{') continue;
            try
            {
                using var doc = JsonDocument.Parse(t);
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;

                // Codex event shape: an "item.completed" event whose item is an "agent_message"
                // with string text.
                if (root.TryGetProperty("type", out JsonElement typeEl)
                    && typeEl.ValueKind == JsonValueKind.String
                    && typeEl.GetString() == "item.completed"
                    && root.TryGetProperty("item", out JsonElement item)
                    && item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("type", out JsonElement itemType)
                    && itemType.ValueKind == JsonValueKind.String
                    && itemType.GetString() == "agent_message"
                    && item.TryGetProperty("text", out JsonElement textEl)
                    && textEl.ValueKind == JsonValueKind.String)
                    return textEl.GetString() ?? "";

                // For a single JSON object, the keys are tried in this order and the first string
                // value is returned. Non-string values are ignored.
                foreach (string key in new[] { "result", "response", "output" })
                    if (root.TryGetProperty(key, out JsonElement propEl)
                        && propEl.ValueKind == JsonValueKind.String)
                        return propEl.GetString() ?? "";
            }
            catch (JsonException)
            {
                // not a JSON line
            }
        }

        // If no line yields text, the whole trimmed stdout is returned as is.
        return stdout.Trim();
    }
}
