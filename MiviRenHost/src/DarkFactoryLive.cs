using System.Collections.Concurrent;
using System.Text.Json;

namespace MiviRen.Host;

/// <summary>
/// Live mind-window for running spec jobs. Each running job gets a small ring buffer that the CLI-stdout
/// callback feeds. We record the job start, the current step, and a humanized view of what the model is
/// doing — "▸ editing src/…/Page.cs", "▸ running: dotnet test …" — parsed from the <c>stream-json</c> the
/// <c>claude</c> CLI emits (see <see cref="HumanizeCliLine"/>). Seeding the window with a start marker gives a
/// non-empty panel the instant a run begins, so a long turn reads as live work, not a frozen decision.
///
/// Purely in-memory, hence lost on restart — fine, it's a transient live view over jobs that don't survive a
/// restart either.
/// </summary>
public sealed class DarkFactoryLive
{
    private const int MaxLines = 400;
    private readonly ConcurrentDictionary<string, Run> _runs = new();

    private sealed class Run
    {
        public readonly ConcurrentQueue<string> Lines = new();
        public bool Running;
        public string Step = "";
        public DateTimeOffset StartedAt;
        public DateTimeOffset LastLineAt;
    }

    public sealed record LiveInfo(string SpecId, string Step, bool Running, DateTimeOffset StartedAt, DateTimeOffset LastLineAt);
    public sealed record LiveSnapshot(string SpecId, string Step, bool Running, DateTimeOffset StartedAt, DateTimeOffset LastLineAt, IReadOnlyList<string> Lines);

    /// <summary>A job (run/apply/gate/ship) started: open a fresh window and seed it with a start marker so
    /// the panel is never empty.</summary>
    public void StartJob(string specId, string kind)
    {
        var run = new Run { Step = kind, Running = true, StartedAt = DateTimeOffset.UtcNow, LastLineAt = DateTimeOffset.UtcNow };
        run.Lines.Enqueue($"── {kind} job started ──");
        // Replacing the entry gives a restarted spec a fresh window. A writer still holding the
        // old Run keeps appending to an object that is no longer shown.
        _runs[specId] = run;
    }

    /// <summary>A new orchestrator step began (e.g. implementer, then "making green"): label it in the panel.</summary>
    public void BeginStep(string specId, string step)
    {
        // A step may begin without StartJob having run first. The window is then created here,
        // with no start marker and with Running set below.
        var run = _runs.GetOrAdd(specId, _ => new Run { StartedAt = DateTimeOffset.UtcNow });
        run.Step = step;
        run.Running = true;
        run.LastLineAt = DateTimeOffset.UtcNow;
        Append(specId, $"── {step} ──");
    }

    public void Append(string specId, string line)
    {
        // Lines for a spec with no open window are dropped rather than opening one. Blank output
        // never takes up a buffer slot.
        if (string.IsNullOrWhiteSpace(line) || !_runs.TryGetValue(specId, out var run)) return;
        run.LastLineAt = DateTimeOffset.UtcNow;
        // Each stored line is capped at 500 characters plus an ellipsis, so one huge output line
        // cannot dominate the 400-line buffer.
        run.Lines.Enqueue(line.Length <= 500 ? line : line[..500] + "…");
        while (run.Lines.Count > MaxLines) run.Lines.TryDequeue(out _);
    }

    public void EndJob(string specId, string outcome)
    {
        // Ending an unknown spec does nothing. A finished run keeps its window, so its snapshot
        // and last step stay readable until StartJob replaces it.
        if (!_runs.TryGetValue(specId, out var run)) return;
        run.Lines.Enqueue($"── done: {outcome} ──");
        run.Running = false;
        run.LastLineAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Is a job currently running for this spec?</summary>
    public bool IsRunning(string specId) => _runs.TryGetValue(specId, out var run) && run.Running;

    public LiveSnapshot Snapshot(string specId) =>
        _runs.TryGetValue(specId, out var run)
            ? new LiveSnapshot(specId, run.Step, run.Running, run.StartedAt, run.LastLineAt, run.Lines.ToArray())
            : new LiveSnapshot(specId, "", false, default, default, Array.Empty<string>());

    /// <summary>Compact per-spec summary for a given set of ids (the caller's full view), dodging a heavy list route.</summary>
    public IReadOnlyList<LiveInfo> Infos(IEnumerable<string> specIds) =>
        specIds.Select(id => _runs.TryGetValue(id, out var run)
            ? new LiveInfo(id, run.Step, run.Running, run.StartedAt, run.LastLineAt) : null)
            .Where(x => x is not null).Cast<LiveInfo>().ToList();

    /// <summary>
    /// Translate one raw <c>stream-json</c> line from the <c>claude</c> CLI into something a human can read, or
    /// drop it (null). The CLI emits a <c>system/init</c> marker, <c>assistant</c> messages carrying the model's
    /// <c>text</c>/<c>tool_use</c> blocks, tool <c>user</c> events, and a final <c>result</c> — the model's
    /// <c>text</c> can be re-prompt noise and tool I/O floods the view, so map only the meaningful bits: tool
    /// calls (a human-readable description of the file/command), a trimmed message line, and the terminal
    /// "turn complete." Non-JSON lines (the plain-text mock executor) pass through.
    /// </summary>
    public static string? HumanizeCliLine(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return null;
        // Only a leading '{' marks a line as JSON; anything else is returned trimmed but
        // unchanged.
        if (line[0] != '{') return line; // plain text (mock executor / non-stream output) shows as-is

        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // A valid JSON array or scalar that is not an object is dropped.
            if (root.ValueKind != JsonValueKind.Object) return null;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;

            switch (type)
            {
                case "system":
                    return root.TryGetProperty("model", out var m) && m.GetString() is { Length: > 0 } model ? $"· session started · {model}" : null;

                case "assistant":
                    if (!root.TryGetProperty("message", out var message) || !message.TryGetProperty("content", out var content) ||
                        content.ValueKind != JsonValueKind.Array) return null;
                    foreach (var block in content.EnumerateArray())
                    {
                        var blockType = block.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;
                        // Only the first tool call or qualifying text block in a message is shown.
                        // A tool call wins if it comes before the text.
                        if (blockType == "tool_use") return "▸ " + DescribeTool(block);
                        if (blockType == "text" && block.TryGetProperty("text", out var text))
                        {
                            var s = (text.GetString() ?? "").Trim().Replace('\n', ' ');
                            // Text shorter than 12 characters is skipped so the next block can be
                            // tried. For example, "Done." is ignored, while a 300-character reply
                            // is cut to 240 characters plus an ellipsis.
                            if (s.Length >= 12) return s.Length <= 240 ? s : s[..240] + "…"; // clip the always-visible line
                        }
                    }
                    return null;

                case "result":
                    return "✓ turn complete";

                default:
                    return null; // user (tool results), stream_event, and other bookkeeping
            }
        }
        catch (JsonException) { return line; }
    }

    /// <summary>
    /// One of Claude's tool calls → a short, plain description of what's happening, e.g. "▸ editing src/Foo.cs",
    /// "▸ running: dotnet test MiviRen.Host.sln …", "▸ searching \"pattern\"". Unknown tools drop through to a
    /// lower-cased name so a new harness tool still shows something. Paths are trimmed to their file name.
    /// </summary>
    private static string DescribeTool(JsonElement toolUse)
    {
        var name = toolUse.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        // A missing or non-object input leaves a default element, and Str then yields "" for every
        // key instead of throwing.
        var input = toolUse.TryGetProperty("input", out var i) && i.ValueKind == JsonValueKind.Object ? i : default;
        string Str(string key) => input.ValueKind == JsonValueKind.Object && input.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        // Both separators are normalized, so "src\\Forge\\X.cs" and "src/Forge/X.cs" both become
        // "X.cs". A trailing slash yields "".
        static string BaseName(string path) { var fwd = path.Replace('\\', '/'); var cut = fwd.LastIndexOf('/'); return cut < 0 ? fwd : fwd[(cut + 1)..]; }
        static string Clip(string s, int max) => s.Length <= max ? s : s[..max] + "…";

        return name switch
        {
            "Read"          => $"reading {BaseName(Str("file_path"))}",
            "Edit" or "MultiEdit" or "Write" or "NotebookEdit" => $"editing {BaseName(Str("file_path"))}",
            "Bash"          => $"running: {Clip(Str("command"), 80)}",
            "Grep"          => $"searching \"{Clip(Str("pattern"), 40)}\"",
            "Glob"          => $"scanning {Clip(Str("pattern"), 40)}",
            "TodoWrite"     => "planning…",
            "Task"          => "fanning out a sub-agent…",
            ""              => "working…",
            _               => $"{name.ToLowerInvariant()}…",
        };
    }
}
