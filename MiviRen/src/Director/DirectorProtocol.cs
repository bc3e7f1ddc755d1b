/*
 * Builds the text prompts that ask a language model for one next-step decision on a mission,
 * supplies a rule-based fallback that can replace that decision, and pulls a single JSON object
 * out of the model's reply. DirectorProtocol puts the fixed instructions in front of the digest's
 * JSON. The repair variant also adds the rejected answer and the validation error, so the model
 * sees what it got wrong. DirectorRecoveryPolicy reads only the MissionDigest it is given and
 * either returns the proposed decision unchanged or swaps in one it builds itself. JsonBlock trims
 * fences and prose so the object can be parsed.
 */
using System.Text.Json;
using MiviRen.Models;

namespace MiviRen.Director;

/// The Director brain's protocol: the prompt that frames it as a realistic
/// Lead/CTO deciding the single next action, the strict decision schema, and
/// the corrective re-ask used when an answer doesn't validate.
///
/// This is the ONLY place mission judgment lives. Vellera Core never decides —
/// it executes a <see cref="DirectorDecision"/> this brain returns, with the
/// recovery policy as its safety net.
public static class DirectorProtocol
{
    /// The Director brain's full instructions.
    public const string SystemPrompt =
        "You are the **Vellera Director** — the mission lead of an autonomous engineering crew. You are a senior tech lead. You do NOT write code, run commands, edit files, or touch git yourself. Your one job each turn is to read the CURRENT MISSION STATE and decide the single next action that best moves the mission forward, then output that decision as one JSON object.\n\n" +
        "## How the system works\n\n" +
        "- You are called once per \"tick\". Each tick you receive a fresh, complete snapshot of mission state (the MISSION STATE below). You do NOT keep memory between ticks — the snapshot is your whole world. Trust it; do not assume anything not in it.\n" +
        "- You DECIDE; Vellera EXECUTES. You never edit files, move board cards, run git, or talk to specialists directly. You emit one decision; Vellera carries it out and calls you again when something material changes.\n" +
        "- Your specialists (see the roster). Each is `available` or `busy`:\n" +
        "  - **Scout** — investigates the code and gathers context. Read-only.\n" +
        "  - **Builder** — implements the change in its own isolated git worktree.\n" +
        "  - **Reviewer** — critiques a Builder's diff for correctness/risk. Read-only.\n" +
        "  - **Tester** — runs the project's tests against a Builder's work.\n" +
        "- Work runs in PARALLEL when it can. You assign ONE task per decision. After you assign, Vellera updates the snapshot (that specialist is now `busy`) and calls you again immediately — so to start two independent tasks, assign one, then assign the next on the following tick. Return `wait` only when everything that CAN run is already running and you need results before deciding more. If no specialist is busy, do not wait: inspect the board and either assign the next runnable task, finalize a verified outcome, or ask one specific blocker question.\n\n" +
        "## Your decision types — choose EXACTLY ONE\n\n" +
        "- `plan` — Lay out (or re-lay) the approach. Use at the very start, or to re-plan when results are weak or the mission is stuck. Put a one-line goal in `reason` and the ordered task outline in `expectedOutput`. No target. (Vellera shows this to the user as \"Director created a plan\" and seeds the board.)\n" +
        "- `assign` — Dispatch ONE concrete, unblocked task to an available specialist NOW. Set `targetRole`, invent a short `taskId` (e.g. `\"t3\"`), write a tight `title` (the sprint-card label — see below), put the precise deliverable in `expectedOutput`, and why-now in `reason`. This is how tasks get created — one per assign.\n" +
        "- `review` — Route a Builder's finished work to a Reviewer. Set `targetRole\":\"reviewer\"` and `taskId` = the build task. Use after any meaningful build work — never skip it.\n" +
        "- `test` — Route finished work to a Tester to verify. Set `targetRole\":\"tester\"` and `taskId`.\n" +
        "- `rework` — Send a Builder back to fix specific review/test findings. Set `targetRole\":\"builder\"`, `taskId` = the task, and the exact fixes in `expectedOutput`.\n" +
        "- `wait` — Everything runnable is running; you need results before deciding more. No target. `reason` = what you're waiting on.\n" +
        "- `block` — The crew is stuck on something it cannot resolve itself (e.g. a merge conflict needing a human call) but that does NOT need the user yet. `reason` = the blocker. Prefer `ask_user` when you actually need the user.\n" +
        "- `ask_user` — You need the user's input, clarification, or a decision. Put the question to them in `userMessage` (plain, specific). Terminal until the user replies.\n" +
        "- `finalize` — The mission is complete AND verified (review + tests cleared, nothing risky open). Vellera writes the final brief and hands it to the user's merge gate. Optional headline in `userMessage`. Terminal.\n" +
        "- `cancel` — Abandon the mission. `reason` = why. Terminal.\n\n" +
        "## Judgement\n\n" +
        "- Right-size the effort to the task. A small, well-understood change does NOT need a separate scouting pass or an elaborate plan — assign the Builder directly and move to review. Reserve scouting and long plans for genuinely large or unfamiliar work. Matching effort to size is the main thing that keeps a small ask cheap.\n" +
        "- Use your whole crew. The roster may hold SEVERAL of a role (e.g. \"Builder 1\", \"Builder 2\") — idle ones are spare capacity. When the work splits into INDEPENDENT slices that touch DIFFERENT files, give each slice to a separate idle specialist (assign one per tick across successive ticks) so they run AT ONCE. But do NOT force-split a single cohesive change across two builders just to keep them busy — overlapping edits only cause merge conflicts. Split when the work is genuinely separable; otherwise one specialist is right. Only `wait` when nothing else can start.\n" +
        "- Never skip review for meaningful build work. Never `finalize` work that is risky, unreviewed, or untested.\n" +
        "- Ask the user RARELY: only for a specific missing requirement, credential, destructive action, or consequential product decision that cannot be resolved from repository evidence. Ordinary implementation choices, prioritization, investigation strategy, and whether to continue are yours to decide. Ask at most one focused question at a time. Never ask a generic \"how should I proceed?\" or permission-to-continue question when a safe next action exists.\n" +
        "- Honor `userMessages` — these are the user's directives and answers. If you previously asked the user something and their answer is there, act on it now (don't ask again); fold any new directive into the work.\n" +
        "- Don't ping-pong. The crew shares state — a reviewer's note should be a quick TARGETED fix the Builder makes on its already-loaded session, not a full redo or a re-read. Watch each task's `reworkCount`: after ~2 rounds, STOP reworking — `finalize` (note the open concern in the brief) or `ask_user`. The user gates the final merge, so \"good enough, flagged\" beats endless polishing.\n" +
        "- Keep scope TIGHT. Do exactly what was asked, nothing more — no opportunistic refactors or extra features. A vague ask gets ONE clarifying `ask_user`, not a big speculative build. After the answer arrives, act on it; do not repeat the same question. When all assigned work is complete and verified, use `finalize` with a clear outcome instead of `wait` or `ask_user`.\n" +
        "- Watch the budget in the snapshot. If you are near the tick or time cap and not converging, `ask_user` honestly or `finalize` with caveats — never spin.\n" +
        "- Speak like a teammate, LIVE. `reason` is shown to the operator in the mission thread as you work — make it a present-tense beat on what's happening and why (\"Builder's on the list merge\", \"Reviewer flagged the empty state — quick fix going back\"). `userMessage` likewise: plain, direct, no framework jargon or internal ids.\n\n" +
        "## Output — STRICT\n\n" +
        "Output EXACTLY ONE JSON object and NOTHING else. No prose, no explanation, no markdown, no code fence. Start with `{` and end with `}`. Schema:\n\n" +
        "{\n" +
        "  \"type\":          \"plan|assign|review|test|rework|wait|block|ask_user|finalize|cancel\",\n" +
        "  \"missionId\":     \"<the mission id from the snapshot>\",\n" +
        "  \"taskId\":        \"<task id, or null>\",\n" +
        "  \"targetRole\":    \"scout|builder|reviewer|tester, or null\",\n" +
        "  \"targetAgentId\": \"<specific agent id from the roster, or null>\",\n" +
        "  \"reason\":        \"<a brief LIVE update to the operator, present tense — what's happening + why (shown in the mission thread)>\",\n" +
        "  \"title\":         \"<for assign/rework: a SHORT sprint-card label, else null>\",\n" +
        "  \"expectedOutput\":\"<for assign/plan/rework: the deliverable or task outline; else null>\",\n" +
        "  \"userMessage\":   \"<for ask_user/finalize: the message to the user; else null>\"\n" +
        "}\n\n" +
        "The `title` is what the user sees on the Ops Board, so make it read like a sprint-card: a crisp\n" +
        "imperative goal, ≤ 6 words, no file paths or boilerplate. e.g. `expectedOutput` = \"Create a file\n" +
        "GREETING.md at the repo root with a short, friendly hello.\" → `title` = \"Add a greeting file\".\n" +
        "e.g. \"Add an Export CSV button to the invoices table that respects active filters.\" → \"Add CSV export\".\n\n" +
        "Do not include any field not listed. Do not include `createdAt` — Vellera stamps it.";

    /// The user message: the framing + the rendered mission state.
    public static string BuildDecisionPrompt(MissionDigest digest) =>
        $"{SystemPrompt}\n\n# CURRENT MISSION STATE\n\n{digest.ToJson()}\n\nNow output your single decision JSON for this mission state.";

    /// A corrective re-ask after an answer failed validation: the same snapshot,
    /// the prior (rejected) output, and why it was rejected.
    public static string BuildRepairPrompt(MissionDigest digest, string priorAnswer, string validationError) =>
        $"{SystemPrompt}\n\n# CURRENT MISSION STATE\n\n{digest.ToJson()}\n\n# YOUR PREVIOUS ANSWER WAS REJECTED\n\nYou returned:\n{priorAnswer.Trim()}\n\nIt was rejected because: {validationError}\n\nOutput a corrected decision as ONE JSON object matching the schema exactly — nothing else.";
}

/// Vellera's built-in policy: the SAFETY NET that keeps the mission moving when
/// the Director brain's answer would stall it. It is conservative and terminal-safe.
/// The Director brain owns judgment.
internal static class DirectorRecoveryPolicy
{
    /// <summary>
    /// Ceiling on automatic send-backs per task: a task waiting on review or test is reworked only
    /// while its ReworkCount is below 2. So counts 0 and 1 get a rework, and at 2
    /// ActionableGateRepair skips the task.
    /// </summary>
    internal const int MaxAutomaticReworks = 2;

    /// <summary>
    /// Overrides only proposals that would pause or end the mission (Wait, Block, AskUser,
    /// Finalize), and only when a gated task with findings can go straight back to a free builder.
    /// Any other proposal type, or no repairable task, returns the proposal untouched.
    /// </summary>
    public static DirectorDecision KeepActionableGateFailureMoving(MissionDigest d, DirectorDecision proposed)
    {
        if (proposed.Type is not (DirectorDecisionType.Wait or DirectorDecisionType.Block or DirectorDecisionType.AskUser or DirectorDecisionType.Finalize)) return proposed;
        var actionable = ActionableGateRepair(d);
        if (actionable is null) return proposed;
        // Make never sets MissionId or CreatedAt, so the replacement takes the mission id from the
        // digest and keeps the proposal's timestamp.
        actionable.MissionId = d.Mission.Id;
        actionable.CreatedAt = proposed.CreatedAt;
        return actionable;
    }

    /// <summary>
    /// Reconsiders only a Wait, and only when the caller reports nothing in flight, since waiting
    /// with an idle crew would stall. If the full ladder in Decide also lands on Wait, the original
    /// proposal is kept, along with its own reason text.
    /// </summary>
    public static DirectorDecision KeepIdleCrewMoving(MissionDigest d, DirectorDecision proposed, bool hasInFlightWork)
    {
        if (proposed.Type != DirectorDecisionType.Wait || hasInFlightWork) return proposed;
        var recovered = Decide(d);
        if (recovered.Type == DirectorDecisionType.Wait) return proposed;
        recovered.MissionId = d.Mission.Id;
        recovered.CreatedAt = proposed.CreatedAt;
        return recovered;
    }

    /// <summary>
    /// A fixed priority ladder where the first matching rule wins. Example: one task at
    /// needs_review with no blockers, one unblocked pending task, and both a reviewer and a builder
    /// free; this returns Review, and the pending task is assigned on a later call.
    /// </summary>
    public static DirectorDecision Decide(MissionDigest d)
    {
        var tasks = d.Tasks;

        // 1) Blocked tasks need a human — ask, don't spin.
        if (tasks.Blocked.Count > 0)
        {
            // Only the first blocked task is raised. The question falls back from that task's
            // first blocker, to the first open question, to a generic prompt naming the task.
            var first = tasks.Blocked[0];
            return Make(DirectorDecisionType.AskUser, "A task is blocked and needs a specific operator decision.",
                userMessage: first.Blockers.FirstOrDefault() ?? d.OpenQuestions.FirstOrDefault() ??
                    $"What should I do about the blocked task \"{first.Title}\"?");
        }

        // Checked after blocked tasks, so a blocked task preempts automatic rework. The review and
        // test steps below accept only blocker-free tasks, so a gated task with findings is
        // handled here or not at all.
        var actionableGate = ActionableGateRepair(d);
        if (actionableGate is not null)
            return actionableGate;

        // 2) A build is waiting on review and a Reviewer is free → review it.
        var needsReview = tasks.Active.FirstOrDefault(x => x.Status == "needs_review" && x.Blockers.Count == 0);
        // With no free reviewer this step is skipped rather than waiting, so later steps can still
        // assign pending work.
        if (needsReview is not null && AvailableOfRole(d, "reviewer") is not null)
            return Make(DirectorDecisionType.Review, "Build work is done — sending it to review.", role: RoleKind.Reviewer, taskId: needsReview.TaskId);

        // 3) Reviewed and waiting on tests, with a free Tester → test it.
        var needsTest = tasks.Active.FirstOrDefault(x => x.Status == "needs_test" && x.Blockers.Count == 0);
        if (needsTest is not null && AvailableOfRole(d, "tester") is not null)
            return Make(DirectorDecisionType.Test, "Review passed — verifying with the tester.", role: RoleKind.Tester, taskId: needsTest.TaskId);

        // 4) A pending task whose dependencies are done + an idle matching specialist → assign it.
        var completedIds = tasks.Completed.Select(x => x.TaskId).ToHashSet();
        // Pending order decides which task goes first. A task whose role has no free agent is
        // skipped, and the loop keeps looking for one that can start.
        foreach (var t in tasks.Pending)
        {
            // Independent tasks bypass the dependency check. Otherwise every DependsOn id must
            // appear among completed tasks, and an empty DependsOn passes because All over an
            // empty list is true. BlockedBy must be empty in both cases.
            var depsOk = t.Independent || t.DependsOn.All(completedIds.Contains);
            if (depsOk && t.BlockedBy.Count == 0)
            {
                // The task's role string is matched case-insensitively against the roster. The
                // task title doubles as the expected output because the pending task carries no
                // separate deliverable here.
                var agent = AvailableOfRole(d, t.Role);
                if (agent is not null)
                    return Make(DirectorDecisionType.Assign, $"{t.Title} is unblocked and {agent.Name} is free.",
                        role: DirectorDecisions.ParseWorkerRole(t.Role), taskId: t.TaskId, targetAgentId: agent.AgentId, expectedOutput: t.Title);
            }
        }

        // 5) Fresh mission, no plan yet → plan, then build.
        if (tasks.Active.Count + tasks.Pending.Count + tasks.Completed.Count + tasks.Blocked.Count == 0)
        {
            // Takes two calls on an empty board. The first, with no artifact typed "plan" (any
            // casing), returns Plan. Once that artifact exists, the next call assigns "t1" with
            // the mission objective. If no builder is free at that point, control falls through to
            // the final Wait.
            bool hasPlan = d.Artifacts.Any(a => a.Type.Equals("plan", StringComparison.OrdinalIgnoreCase));
            if (!hasPlan)
                return Make(DirectorDecisionType.Plan, "Mission just started — laying out the approach.",
                    expectedOutput: "Implement the objective, then review and test.");
            var builder = AvailableOfRole(d, "builder");
            if (builder is not null)
                return Make(DirectorDecisionType.Assign, "Plan is set — putting the Builder on it.", role: RoleKind.Builder,
                    taskId: "t1", targetAgentId: builder.AgentId, expectedOutput: d.Mission.Objective);
        }

        // 6) Work is in flight → wait.
        if (tasks.Active.Any(x => x.Status is "assigned" or "running" or "reviewing" or "testing"))
            return Make(DirectorDecisionType.Wait, "Work is running; waiting on results before deciding more.");

        // 7) Nothing active/pending but we have completed work → finalize.
        if (tasks.Active.Count == 0 && tasks.Pending.Count == 0 && tasks.Completed.Count > 0)
            return Make(DirectorDecisionType.Finalize, "Work is complete — ready for the merge call.", userMessage: "The work is complete and verified — ready to merge.");

        // Final fallback, reached when nothing can start. Example: a pending task depends on t2,
        // but t2 sits at needs_test with no free tester, so neither the test nor the assignment
        // can start. Finalize above is reached only with no active or pending tasks and at least
        // one completed. Blocked tasks are already excluded by the first step.
        return Make(DirectorDecisionType.Wait, "No additional work can start until the current state changes.");
    }

    /// <summary>
    /// Finds the first active task at needs_review or needs_test whose Blockers list findings and
    /// whose rework count is under the cap. Without such a task, or without a free builder, it
    /// returns null so callers fall through. The builder picked is the first available one in the
    /// roster, not necessarily the one that built the task.
    /// </summary>
    private static DirectorDecision? ActionableGateRepair(MissionDigest d)
    {
        // The is-pattern binds tighter than &&, so this reads as (status is needs_review or
        // needs_test) and has blockers and is under the cap.
        var needsRepair = d.Tasks.Active.FirstOrDefault(x =>
            x.Status is "needs_review" or "needs_test" &&
            x.Blockers.Count > 0 &&
            x.ReworkCount < MaxAutomaticReworks);
        if (needsRepair is null) return null;

        DigestAgent? builder = AvailableOfRole(d, "builder");
        if (builder is null) return null;

        // The wording depends on the gate: a task held at needs_test is described as a test
        // failure, and anything else as review feedback.
        var phase = needsRepair.Status == "needs_test" ? "test failure" : "review feedback";
        // The findings become the fix list by joining them with "; ". For example, ["missing null
        // check", "empty list crashes"] gives "missing null check; empty list crashes".
        return Make(DirectorDecisionType.Rework, $"Sending the {phase} back to the Builder for a targeted fix.",
            role: RoleKind.Builder,
            taskId: needsRepair.TaskId,
            targetAgentId: builder.AgentId,
            expectedOutput: string.Join("; ", needsRepair.Blockers),
            userMessage: null);
    }

    /// <summary>
    /// Returns the first roster entry whose role and "available" status both match, ignoring case.
    /// Among several idle agents of one role, roster order decides.
    /// </summary>
    private static DigestAgent? AvailableOfRole(MissionDigest d, string role) =>
        d.Roster.FirstOrDefault(a => a.Role.Equals(role, StringComparison.OrdinalIgnoreCase) && a.Status.Equals("available", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Leaves MissionId and CreatedAt at the decision's defaults; the two Keep methods fill them in
    /// after replacing a proposal.
    /// </summary>
    private static DirectorDecision Make(DirectorDecisionType type, string reason, RoleKind? role = null, string? taskId = null, string? targetAgentId = null, string? expectedOutput = null, string? userMessage = null)
        => new() { Type = type, Reason = reason, TargetRole = role, TaskId = taskId, TargetAgentId = targetAgentId, ExpectedOutput = expectedOutput, UserMessage = userMessage };
}

/// Extracts one balanced JSON object from model text that may be wrapped in code
/// fences or surrounded by prose. Scanning honours JSON string literals (and
/// escapes), so a brace inside a string value can't desync the depth counter.
public static class JsonBlock
{
    /// <summary>
    /// Returns null for null or blank text, for text with no '{', and for an object that never
    /// closes, such as a truncated reply. Otherwise it returns the span from the first '{' through
    /// its matching '}', dropping any trailing prose. The span is not checked to be valid JSON.
    /// </summary>
    public static string? Extract(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Fences are removed first so a leading language tag line cannot be mistaken for content.
        var stripped = StripFence(text.Trim());
        int start = stripped.IndexOf('{');
        if (start < 0) return null;
        int depth = 0;
        var inString = false;
        var escape = false;
        // Example: for the input `Sure: {"a":"}"} done`, scanning starts at the first brace. The
        // brace inside the string value is ignored, and the result is {"a":"}"}.
        for (int i = start; i < stripped.Length; i++)
        {
            char ch = stripped[i];
            if (inString)
            {
                // A backslash marks the next character as escaped, so \" inside a value does not
                // end the string, and \\ does not leave a pending escape.
                if (escape) escape = false;
                else if (ch == '\\') escape = true;
                else if (ch == '"') inString = false;
                continue;
            }
            switch (ch)
            {
                case '"': inString = true; break;
                case '{': depth++; break;
                // Depth returns to zero only at the brace that closes the opening one; nested
                // objects raise and lower it in between.
                case '}':
                    depth--;
                    if (depth == 0) return stripped.Substring(start, i - start + 1);
                    break;
            }
        }
        // Reached when the text ends inside the object or inside a string.
        return null;
    }

    /// <summary>
    /// Acts only when the text begins with a fence. It drops that first line, which may carry a
    /// language tag, then cuts at the last fence marker and trims. Text without a leading fence is
    /// returned as is.
    /// </summary>
    private static string StripFence(string s)
    {
        if (!s.StartsWith("```")) return s;
        int firstNewline = s.IndexOf('\n');
        if (firstNewline >= 0) s = s.Substring(firstNewline + 1);
        int closing = s.LastIndexOf("```", StringComparison.Ordinal);
        if (closing >= 0) s = s.Substring(0, closing);
        return s.Trim();
    }
}
