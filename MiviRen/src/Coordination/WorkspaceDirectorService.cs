using System.Linq;
using System.Text;
using System.Text.Json;
using MiviRen.Models;
using MiviRen.Runtime;

namespace MiviRen.Coordination;

/// <summary>
/// One proposed mission from the Director's intake. <c>Title</c> is the short card name; <c>Brief</c> is the concrete work statement the crew
/// actually executes (it can be longer and is what lands as the first USER message). <c>Crew</c> is the Director's judgement of how much
/// formation this work needs: <c>"light"</c> = a bare builder with no review/test gates (small, well-scoped work), <c>"full"</c> = the whole
/// Director-led team (broad, risky, hard-to-verify-by-eye work).
/// </summary>
public record IntakeMission(string Title, string Brief, string Crew = "full");

/// <summary>One prior turn of the conversation, fed back to the Director so a short reply like "do it/yes/go" can be resolved against what was just discussed.</summary>
public record IntakeTurn(string Role, string Text);

/// <summary>
/// The Director's decision about the talk that just arrived. Typically one or zero missions: a clear request of separable deliverables becomes
/// several; a small talk / question / clarifying reply becomes zero and the reply text is what the operator sees. <c>Reply</c> is the Director's
/// own words back (an acknowledgement for work, the actual answer for chat, a question for clarify) — it is THE reply, not a duplicate of status.
/// </summary>
public record IntakeResult(string Reply, IReadOnlyList<string> MissionIds);

/// <summary>
/// Turns a conversational ask into started mission(s). It does NOT answer the work itself — it asks a short-lived model to judge what the
/// talk is (work to kick off / chat to answer / something to clarify) and, for work, to decompose it into separable missions with names,
/// briefs and a crew size each; then it creates every work card and starts each mission. The Operator loop intake calls this before
/// replying, so the operator only decides scope in conversation.
/// </summary>
public sealed class WorkspaceDirectorService
{
    // Analysis/decomposition runs run OUTSIDE any doer worktree, so give the model a neutral cwd of its own rather than the system temp
    // root or the user's home — keeping it away from anything the operator might point an agent tool at.
    private static readonly string NeutralDir = EnsureNeutralDir();

    private static string EnsureNeutralDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vellera-intake");
        // If the directory can't be created, the model runs from the temp root itself rather than
        // failing the static initialiser.
        try { Directory.CreateDirectory(dir); } catch { return Path.GetTempPath(); }
        return dir;
    }

    private readonly WorkCardService _cards;
    private readonly TimeSpan _timeout;
    private const int MaxMissions = 6;

    // The crew for mission(s) the Director judges "light": a Director (so the card still starts and coordinates) plus exactly one builder —
    // no reviewer and no tester. A small, well-scoped change doesn't need two gates signing it off. Broad / risky / multi-file work is "full"
    // and gets the whole standard team regardless.
    private static readonly IReadOnlyList<TeamMemberSpec> LightTeam = new[]
    {
        new TeamMemberSpec(RoleKind.Director),
        new TeamMemberSpec(RoleKind.Builder),
    };

    public WorkspaceDirectorService(WorkCardService cards, TimeSpan? timeout = null)
    {
        _cards = cards;
        _timeout = timeout ?? TimeSpan.FromMinutes(3);
    }

    /// <summary>
    /// Interpret the operator's talk: WORK (split into missions and start them) or CHAT / a clarifying question (no work — answer in words).
    /// <paramref name="repoPath"/> may be null when no repo is bound yet; then no work mission is started (a repo is required to do work),
    /// only a chat/clarify reply comes back.
    /// </summary>
    public async Task<IntakeResult> IntakeAsync(string workspaceId, string message, string? repoPath,
        IReadOnlyList<IntakeTurn>? history = null, IReadOnlyDictionary<string, string?>? roleModels = null,
        string? crewMode = null, OrchestrationStrategy routingStrategy = OrchestrationStrategy.Balanced, CancellationToken ct = default)
    {
        var trimmed = (message ?? "").Trim();
        // An empty or whitespace-only message, or a null one, never reaches the model.
        if (trimmed.Length == 0) return new IntakeResult("Tell me what you'd like the crew to work on.", Array.Empty<string>());

        // The Director's model is always resolved as a full-weight Director, whatever crew the
        // missions later get.
        var plan = await PlanMissionsAsync(trimmed, history, DirectorModelFrom(roleModels, routingStrategy), ct);

        // The Director decided this is conversation, not work — hand back its reply and start nothing.
        if (plan.Missions.Count == 0) return new IntakeResult(plan.Reply, Array.Empty<string>());
        // No repo is bound to work in, so nothing starts and the reply must not say it did.
        if (repoPath is null) return new IntakeResult("No repository is bound yet — pick one and I'll get the crew on it.", Array.Empty<string>());

        // Normalise the crew choice: "light" forces a bare builder, "full" the standard team, "auto" lets the Director's judgement stand.
        var mode = (crewMode ?? "auto").Trim().ToLowerInvariant();
        var ids = new List<string>();
        foreach (var m in plan.Missions)
        {
            // A missing title is derived from the whole message, and a missing brief falls back to
            // the message text.
            var title = Clamp(string.IsNullOrWhiteSpace(m.Title) ? TitleFrom(trimmed) : m.Title.Trim(), 120);
            var brief = string.IsNullOrWhiteSpace(m.Brief) ? trimmed : m.Brief.Trim();
            // An explicit crewMode wins in both directions: "light" makes every mission light, and
            // "full" makes every mission full. Any other value, including "auto" and unknown
            // strings, defers to the Director's per-mission choice.
            var asLight = mode == "light" || (mode != "full" && m.Crew == "light");
            var card = await _cards.CreateAsync(new CreateWorkCardInput(
                workspaceId, title, brief, repoPath,
                Priority: MissionPriority.Normal,
                Safety: LaunchSafety.Safe,
                Team: asLight ? LightTeam : null,
                QuickRun: true,
                RoleModels: roleModels,
                RoutingStrategy: routingStrategy,
                Weight: asLight ? MissionWeight.Light : MissionWeight.Full), ct);
            // Cards are created one at a time. If a later CreateAsync throws, earlier cards
            // already exist but their ids are not returned.
            ids.Add(card.Id);
        }

        return new IntakeResult(plan.Reply, ids);
    }

    /// <summary>
    /// AgentProvider.Claude is passed as the provider for this resolution.
    /// </summary>
    private static string DirectorModelFrom(IReadOnlyDictionary<string, string?>? roleModels, OrchestrationStrategy routingStrategy)
        => OrchestrationModelRouter.Resolve(roleModels, routingStrategy, MissionWeight.Full, AgentProvider.Claude, RoleKind.Director);

    // What the Director decided the talk is.
    private record Plan(string Reply, IReadOnlyList<IntakeMission> Missions);

    private async Task<Plan> PlanMissionsAsync(string message, IReadOnlyList<IntakeTurn>? history, string? modelOverride, CancellationToken ct)
    {
        var prompt = BuildPrompt(message, history);

        string answer;
        try
        {
            answer = await RunModelJsonAsync(prompt, modelOverride, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a fallback mission, so a cancelled
            // intake never starts work.
            throw;
        }
        catch
        {
            // The model couldn't be reached or didn't produce a turn — never leave the message unanswered. Fall back to a single mission
            // built straight from the message, so the loop always has something to start.
            return FallbackPlan();
        }

        // Every unusable answer (empty, no JSON object, a non-object root, malformed JSON) falls
        // back to one full-crew mission built from the message. Failure to interpret therefore
        // starts work rather than staying silent.
        if (string.IsNullOrWhiteSpace(answer)) return FallbackPlan();

        try
        {
            var json = ExtractJsonObject(answer);
            if (json is null) return FallbackPlan();

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return FallbackPlan();

            // Only "work" creates missions. "chat" / "clarify" / anything we don't recognise is a conversational turn — no work is started.
            var intent = root.TryGetProperty("intent", out var intentEl) && intentEl.ValueKind == JsonValueKind.String
                ? (intentEl.GetString() ?? "").Trim().ToLowerInvariant()
                : "";
            var reply = root.TryGetProperty("reply", out var replyEl) && replyEl.ValueKind == JsonValueKind.String ? (replyEl.GetString() ?? "") : "";

            var list = new List<IntakeMission>();
            if (root.TryGetProperty("missions", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var title = item.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? (t.GetString() ?? "") : "";
                    var brief = item.TryGetProperty("brief", out var b) && b.ValueKind == JsonValueKind.String ? (b.GetString() ?? "") : "";
                    var crew = item.TryGetProperty("crew", out var cr) && cr.ValueKind == JsonValueKind.String ? (cr.GetString() ?? "").Trim().ToLowerInvariant() : "";
                    // An entry with neither a title nor a brief is dropped without counting toward
                    // the cap. An entry with only one of them is kept, and IntakeAsync fills the
                    // missing part from the message.
                    if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(brief)) continue;
                    // Any crew value other than "light", including a missing or misspelled one,
                    // becomes "full", so an unclear answer always errs toward the gated team.
                    list.Add(new IntakeMission(title, brief, crew == "light" ? "light" : "full"));
                    // The cap applies after filtering, so at most MaxMissions usable missions
                    // survive however many the model returns.
                    if (list.Count >= MaxMissions) break;
                }
            }

            // Chat / clarify → answer in words, start nothing.
            if (intent == "chat" || intent == "clarify")
                return Conversation(string.IsNullOrWhiteSpace(reply) ? (intent == "clarify" ? "Did you want me to start a mission for that?" : "Got it.") : reply);

            // Work (or an unrecognised intent that still produced missions) → start them.
            if (list.Count == 0)
                return Conversation(string.IsNullOrWhiteSpace(reply) ? "Want me to start a mission for that, or are we just talking?" : reply);
            // This branch is reached both for "work" and for an unrecognised intent that still
            // produced missions.
            if (string.IsNullOrWhiteSpace(reply))
                reply = list.Count == 1 ? "On it — spinning up a mission." : $"On it — spinning up {list.Count} missions.";
            return new Plan(reply, list);
        }
        catch (JsonException)
        {
            // Malformed JSON from the model — don't leave the message unanswered.
            return FallbackPlan();
        }

        // A single full-crew mission built straight from the message.
        Plan FallbackPlan()
            => new Plan("On it — spinning up a mission for that.", new[] { new IntakeMission(TitleFrom(message), message, "full") });

        // A conversational turn: the reply only, no missions.
        static Plan Conversation(string reply) => new Plan(reply, Array.Empty<IntakeMission>());
    }

    // The operator's message (plus a short window of prior conversation) is embedded verbatim inside a quoted block. The history lets a short
    // reply (e.g. "yes, go ahead") be resolved against what was just proposed instead of being treated as a fresh request.
    private static string BuildPrompt(string message, IReadOnlyList<IntakeTurn>? history)
        => "You are the Director of an autonomous software crew, talking with the operator in their code repository's workspace. " +
           "Read the conversation and their latest message, then decide what it is:\n" +
           "\n" +
           "- WORK: a concrete request to add, change, fix, build, remove, refactor, or investigate something in the code. Turn it into one or more concrete missions the crew runs IN PARALLEL.\n" +
           "- CHAT: small talk, thanks, an acknowledgement, or a question you can answer in a sentence or two WITHOUT touching the code. Reply in words; create NO mission.\n" +
           "- CLARIFY: it sounds like they MIGHT want work done, but it's too vague or you're not sure enough to safely kick one off. Ask ONE short question (e.g. \"Did you want me to remove the midnight theme?\"). Create NO mission.\n" +
           "\n" +
           "When you're genuinely on the fence between WORK and CHAT, prefer CLARIFY — ask before spinning up a mission.\n" +
           "\n" +
           "Rules for WORK:\n" +
           "- Split into SEPARATE missions only when the pieces are genuinely independent deliverables. Keep tightly-coupled work as ONE mission. Prefer few, well-scoped missions; never more than " + MaxMissions + ".\n" +
           "- Each mission needs a short imperative title (max ~8 words) and a brief of 1-3 sentences that restates the concrete work in your own words.\n" +
           "- Size each mission's crew: \"light\" (one builder, no review/test gates — FAST) for a small, well-scoped change like a copy tweak, a config change, a one-file fix, or a small addition; " +
           "\"full\" (builder + reviewer + tester) for anything broad, risky, multi-file, security-sensitive, or hard to verify by eye. Most everyday asks are light — reserve full for work that earns its gates.\n" +
           "\n" +
           HistoryBlock(history) +
           "Operator's latest message:\n\"\"\"\n" + message + "\n\"\"\"\n\n" +
           "Respond with ONLY a JSON object — no prose, no markdown, no code fences:\n" +
           "{\"intent\": \"work\" | \"chat\" | \"clarify\", \"reply\": \"<one or two sentences to the operator>\", " +
           "\"missions\": [{\"title\": \"...\", \"brief\": \"...\", \"crew\": \"light\" | \"full\"}]}\n" +
           "Use an empty missions array for chat or clarify.";

    // A flat, length-capped transcript window. Only the last few turns matter (enough to resolve "yes/do it/that one"), and each is capped
    // so the window stays small.
    private static string HistoryBlock(IReadOnlyList<IntakeTurn>? history)
    {
        if (history is null || history.Count == 0) return "";
        const int MaxTurns = 8, TurnCap = 400;
        // Only the last MaxTurns turns are kept. For 11 turns, Skip(3) keeps turns 3 through 10.
        // Empty turns are dropped after windowing, so fewer than MaxTurns lines can appear.
        var window = history.Count <= MaxTurns ? history : history.Skip(history.Count - MaxTurns);
        var sb = new StringBuilder("Recent conversation so far:\n");
        foreach (var turn in window)
        {
            var text = (turn.Text ?? "").Trim();
            if (text.Length == 0) continue;
            // Any role other than "director" (compared case-insensitively), including a null role,
            // is labelled Operator.
            var who = string.Equals(turn.Role, "director", StringComparison.OrdinalIgnoreCase) ? "Director" : "Operator";
            sb.Append(who).Append(": ").Append(Clamp(text, TurnCap)).Append('\n');
        }
        // The trailing blank line separates the history from the "latest message" block in the
        // prompt.
        return sb.Append('\n').ToString();
    }

    // One JSON-answer turn through the agent CLI, run from the neutral directory.
    private Task<string> RunModelJsonAsync(string prompt, string? modelOverride, CancellationToken ct)
        => AgentCli.RunJsonTurnAsync(modelOverride, prompt, NeutralDir, _timeout, ct);

    // The model sometimes wraps JSON in a fence or leads in with a remark; pull the outermost object.
    private static string? ExtractJsonObject(string answer)
    {
        var t = answer.Trim();
        // A fenced answer loses its opening line (which may carry a language tag such as "json")
        // and a closing fence, if one is there, before the braces are searched.
        if (t.StartsWith("```"))
        {
            var nl = t.IndexOf('\n');
            if (nl >= 0) t = t[(nl + 1)..];
            if (t.EndsWith("```")) t = t[..^3];
            t = t.Trim();
        }
        var start = t.IndexOf('{');
        var end = t.LastIndexOf('}');
        // Finding no '{', or a last '}' that is not after the first, yields null, which the caller
        // turns into the fallback mission. With a lead-in remark before the JSON, everything from
        // the first '{' to the last '}' is kept, so "Sure: {\"intent\":\"chat\"} ok" gives
        // {"intent":"chat"}.
        return start < 0 || end <= start ? null : t[start..(end + 1)];
    }

    private static string TitleFrom(string message)
    {
        // Blank lines are skipped, so the first non-empty line is used. FirstOrDefault is null
        // only when the message is nothing but newlines.
        var firstLine = message.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? message.Trim();
        var end = firstLine.IndexOf('.');
        // The cut is made at the first period only when it comes after index 12, so a short
        // leading fragment such as "e.g." or "v1.2" doesn't truncate the title to a few
        // characters.
        if (end > 12) firstLine = firstLine[..end];
        firstLine = firstLine.Trim().TrimEnd('.', ',', ';', ':');
        // The title is capped at 80 here. IntakeAsync clamps model-supplied titles at 120.
        return Clamp(firstLine.Length == 0 ? "New mission" : firstLine, 80);
    }

    /// <summary>
    /// A clamped result is the first n characters, right-trimmed, plus an ellipsis, so it can be up
    /// to n+1 characters long. For example, Clamp("abcdef", 3) gives "abc…".
    /// </summary>
    private static string Clamp(string s, int n) => s.Length <= n ? s : s[..n].TrimEnd() + "…";
}
