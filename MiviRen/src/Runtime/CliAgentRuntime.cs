using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MiviRen.Git;
using MiviRen.Models;
using MiviRen.Services;

namespace MiviRen.Runtime;

/// <summary>
/// Base runtime that drives a coding-agent CLI subprocess (Claude Code, Codex or Grok) through the
/// agent lifecycle. Each stage is a prompted invocation of the CLI in the role's working directory:
/// the planning, recon, review and direct-task prompts ask for read-only work, while the Builder and
/// attempt stages make real changes that are then staged, committed and diffed through the git service.
/// Concrete subclasses supply only the provider-specific argv and output parsing.
/// </summary>
public abstract class CliAgentRuntime : IAgentRuntime
{
    private readonly IGitService _git;
    private readonly IUsageRecorder _usage;
    private readonly IAgentProgress _progress;
    private readonly SwarmEventService _events;
    // Bounds for the per-role caches (last note by role id, session by role id + working directory);
    // without eviction a long-lived server churns workspaces and the maps grow without limit. ~1000 covers many
    // concurrent missions' worth of roles with room to spare — a per-key cache of one entry has no
    // principled TTL, so a coarse cap is the right shape.
    private const int MaxCacheEntries = 1000;

    // Appended to every agent prompt so the crew NARRATES its work as it goes (briefly, in present
    // tense) rather than clamming up until it finishes. Those narrations flow through the progress
    // bus to the operator's live status line and the activity feed, giving LIVE visibility into
    // what each teammate is doing and where they're heading — mid-stage, not just at stage end.
    private const string NarrateHint = """
        AS YOU WORK, narrate like you're pairing out loud — the short sentences you write between your tool
        calls show LIVE to the operator and your teammates. Say what you're looking at and what you'll do
        next, first person, PRESENT TENSE, one tight line at a time ("Found where the two lists live —
        merging them now", "that's wired; checking the remove flow next", "tests are green"). Keep each to
        ONE sentence — no headings, no bullets, no formal "Summary:" voice in these. When your work feeds
        another role, @-mention them by exact name ("@Reviewer ready for you", "@Builder 1 over to you").
        Your final answer (the summary/verdict requested below) is separate — write that normally.
        """;

    // When to spin up subagents. Injected only when the ACTUAL task is big — a cheap size check on the
    // mission brief — into the Scout prompt, so a large, many-angle task can be investigated in
    // parallel, while a small task is handled directly with no extra tokens or latency.
    private const string FanOutHint = """
        GO WIDE IF IT PAYS OFF — this is a big or unfamiliar surface:
        You have the Task tool. When the work splits into independent threads — several areas to map, or
        several angles to check — launch parallel subagents (one tightly-scoped question each) and let
        them run at once rather than doing everything yourself in sequence. Then SYNTHESISE their findings
        into your own answer; don't just paste them.
        IMPORTANT — clean exit: WAIT for every subagent you launch to finish and fold its result in BEFORE
        you end your turn. Never end with a subagent still running. If the task is small, skip all this and
        just do it yourself directly — subagents are only worth it when there's genuine parallel work.
        """;

    protected CliAgentRuntime(IGitService git, IUsageRecorder usage, IAgentProgress progress, SwarmEventService events)
    {
        _git = git; _usage = usage; _progress = progress; _events = events;
    }

    public abstract RuntimeType Type { get; }
    protected abstract string Binary { get; }
    /// <summary>
    /// resumeId is null for a fresh session; subclasses must then start a new conversation.
    /// </summary>
    protected abstract List<string> BuildArgs(string model, string? resumeId, bool skipPermissions);
    /// <summary>
    /// result may be empty; RunAgentAsync treats empty or whitespace as a failed run and starts its
    /// recovery steps.
    /// </summary>
    protected abstract (string Text, TokenUsage Usage, string? Model, string? SessionId) ParseOutput(string stdout);
    protected abstract IEnumerable<StreamEvent> ExtractStreamEvents(JsonElement root);
    /// <summary>
    /// When false, sessions are never looked up or stored and every run starts fresh.
    /// </summary>
    protected virtual bool SupportsResume => true;
    /// <summary>
    /// Return null to skip this recovery; non-null args fully replace BuildArgs for one fresh
    /// retry.
    /// </summary>
    protected virtual IReadOnlyList<string>? BuildOptionalIntegrationRecoveryArgs(string model, bool skipPermissions, ProcessOutcome outcome) => null;
    protected virtual IReadOnlyList<string>? BuildModelCompatibilityRecoveryArgs(string model, bool skipPermissions, ProcessOutcome outcome) => null;
    /// <summary>
    /// Last note per role, used to drop a repeated note; bounded by BoundCache.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _lastNoteByRole = new();
    // Serialises the start of each CLI invocation: the slot is held until the subprocess streams its
    // first line (or finishes), so a login-required response recorded for a role is still visible
    // when that same role's next subprocess starts.
    private readonly SemaphoreSlim _authGate = new(1, 1);
    // Maps "<role>|<working directory>" -> the provider's session id for that role's most recent run, so a
    // role's next invocation RESUMES its prior conversation instead of restarting cold. A reviewer
    // sent back with a fix then arrives with its earlier findings in context and re-checks the new
    // diff rather than redoing the whole review — far fewer tokens, and a coherent dialogue rather
    // than four independent one-shots.
    private readonly ConcurrentDictionary<string, string> _sessionByKey = new();

    public async Task<LeadPlan> CreatePlanAsync(AgentJob job, Mission mission, CancellationToken ct = default)
    {
        var prompt = Compose(job, $"""
            You are the Director of an autonomous engineering crew — a senior tech lead running this like a
            sprint. You have the repository in front of you and, when present, the Scout's recon in the
            CONTEXT above. Produce a tight, concrete SPRINT PLAN for the mission. Plan ONLY — DO NOT modify
            any files.

            Plan like a real sprint lead:
            • GROUND IT in the actual code — name the real files / modules / functions that change, leaning
              on the recon above. No generic "implement the feature" filler.
            • DECOMPOSE into small, independently-shippable tasks — vertical slices, each a single clear
              deliverable a builder can finish and a reviewer can verify. Avoid vague mega-steps.
            • ORDER for flow: foundational/shared work first; mark each task INDEPENDENT (safe to run in
              PARALLEL) or dependent ("after #N"). Maximise parallelism — never block work that needn't be.
            • Surface RISKS / likely BLOCKERS up front (schema/migrations, shared files, external deps, unknowns).
            • State a crisp DEFINITION OF DONE.

            MISSION: {mission.Title}
            {mission.Brief}

            Respond in skimmable markdown, no preamble, no sign-off:
            ## Goal
            one line.
            ## Tasks
            a numbered list — each task: a short imperative title, the real file(s)/area it touches, and a
            trailing "(parallel)" or "(after #N)" to show ordering.
            ## Risks
            bullets, or "none".
            ## Done when
            bullets.
            """);
        var result = await RunAgentAsync(job, prompt, ShortTimeout, ct);
        // An empty plan falls back to a one-line instruction, so the LeadPlan body is never blank.
        return new LeadPlan($"Plan for: {mission.Title}", Fallback(result, $"Plan the implementation of \"{mission.Title}\"."));
    }

    // The Director fans the mission out across N builders. It asks the Director (who has the
    // repo) to carve the work into N parallel-safe lanes up front. Returns exactly N entries.
    public async Task<IReadOnlyList<string>> SplitWorkAsync(AgentJob job, Mission mission, int parts, CancellationToken ct = default)
    {
        // With one lane or fewer no agent is run; the whole brief is the single lane, so the
        // result still has exactly max(parts, 1) entries.
        if (parts <= 1) return new[] { mission.Brief };

        var prompt = Compose(job, $"""
            You are the Director, carving the mission into EXACTLY {parts} parallel lanes for {parts} Builders
            who work AT THE SAME TIME, each in its OWN branch (no Builder sees another's changes; the lanes
            are merged afterward). Use the plan + recon in the CONTEXT above to draw the seams. Each lane must:
            • be INDEPENDENT and self-contained — implementable without another lane's output,
            • own DIFFERENT files/areas so the lanes merge cleanly with minimal conflict,
            • be a coherent vertical slice with one clear deliverable.
            If the work doesn't split cleanly into {parts}, still produce {parts} by cutting the cleanest seams
            you can — by feature, by layer, or by file group — but NEVER let two lanes touch the same files.
            DO NOT modify any files.

            MISSION: {mission.Title}
            {mission.Brief}

            Output ONLY the lanes, one per line as "1) ...", each LEADING with the files/area it owns. No preamble.
            """);
        var result = await RunAgentAsync(job, prompt, ShortTimeout, ct);
        // Extra items beyond parts are dropped; missing ones are padded below, so the caller
        // always receives exactly parts entries.
        var lanes = ParseNumberedList(result).Take(parts).ToList();
        while (lanes.Count < parts) lanes.Add($"Independently take on a distinct, self-contained part of the mission, staying in your own lane: {mission.Title}");
        return lanes;
    }

    // RECON — runs BEFORE the Director's plan — so the Director
    // FORESEES the work against a real map of the codebase instead of planning blind. Several Scouts can
    // run in parallel, each examining a slice; their findings are folded into the full CONTEXT the
    // planner reads. READ-ONLY.
    public async Task<ScoutResult> RunScoutAsync(AgentJob job, Mission mission, int scoutIndex, CancellationToken ct = default)
    {
        var prompt = Compose(job, $"""
            You are Scout {scoutIndex + 1} — recon ahead of the Director's sprint plan. Investigate this
            repository for the mission below and report what the Director needs to PLAN well and what the
            Builder needs to BUILD. DO NOT modify any files — reconnaissance only. Be concrete: cite real
            paths and symbols, not generalities.

            Report (skimmable markdown):
            • **Where it lives** — the actual files/modules/functions this mission touches.
            • **Patterns to follow** — how the codebase already does this kind of thing (so the work fits in).
            • **Integration points** — what this connects to (callers, routes, schemas, config).
            • **Risks / blockers** — migrations, shared/hot files, external deps, anything that could stall it.
            • **Suggested seams** — natural ways to split the work into independent, low-conflict slices.

            MISSION: {mission.Title}
            {mission.Brief}
            {FanOut(mission)}
            {NarrateHint}

            Respond with your findings only.
            """);
        var result = await RunAgentAsync(job, prompt, ShortTimeout, ct);
        return new ScoutResult(Fallback(result, "No notable findings."));
    }

    public async Task<BuilderResult> RunBuilderAsync(AgentJob job, Mission mission, Worktree worktree, CancellationToken ct = default)
    {
        var prompt = Compose(job, $"""
            You are the Builder. Implement the mission below INSIDE your current working directory only
            (an isolated git worktree). Make the actual code changes — create/edit files as needed. Keep
            the change focused and consistent with the codebase. Do not commit; the crew handles git.

            If the context above contains FEEDBACK TO RESOLVE, you have ALREADY made an attempt in this
            same worktree — read the current state of the files and REVISE your previous work to fix that
            feedback specifically, rather than starting over.

            MISSION: {mission.Title}
            {mission.Brief}

            {NarrateHint}

            When done, briefly summarise what you changed and why.
            """);
        var result = await RunAgentAsync(job, prompt, LongTimeout, ct);
        var summary = Fallback(result, $"Implemented \"{mission.Title}\".");

        // Without a repository no git work runs and the diff is empty.
        if (!job.HasRepo) return new BuilderResult(summary, "");

        // A false return means nothing was staged, so no diff is taken and the summary notes that
        // no files changed.
        var committed = await _git.StageAndCommitAsync(worktree.Path, mission.Title, ct);
        if (!committed) return new BuilderResult(summary + "\n\n(No file changes were produced.)", "");

        var diff = await _git.DiffAsync(worktree.Path, worktree.BaseBranch, ct);
        return new BuilderResult(summary, diff);
    }

    public async Task<ReviewResult> RunReviewerAsync(AgentJob job, Mission mission, string builderDiff, CancellationToken ct = default)
    {
        var prompt = Compose(job, $"""
            You are the Reviewer — pragmatic, not pedantic. Review the Builder's change for the mission below.
            You may read files for context, but DO NOT modify anything. PASS it unless there is a REAL problem:
            a correctness bug, a security hole, something that breaks the build, or it plainly doesn't do what
            the mission asked. Do NOT block on style, naming, formatting, test coverage, or nice-to-haves —
            those are NOT blockers, mention them as risks at most. If it works and meets the task, pass it.
            When you do ask for changes, list ONLY the specific must-fix items, tersely — the Builder still has
            the code loaded, so point to the exact fix, don't ask it to redo or re-read everything.

            MISSION: {mission.Title}
            {mission.Brief}

            DIFF UNDER REVIEW:
            ```diff
            {Clip(builderDiff, 10_000)}
            ```
            {NarrateHint}

            End your response with these machine-readable lines:
            VELLERA_REVIEW: pass | needs_changes | fail
            RISKS: <comma-separated, or "none">
            REQUIRED: <comma-separated must-fix changes, or "none">
            """);
        var result = await RunAgentAsync(job, prompt, ShortTimeout, ct);

        // A missing trailer gives NeedsChanges here, so a reply that ignores the format sends the
        // work back rather than passing it.
        var verdict = ParseReviewVerdict(result);
        var risks = ParseList(result, "RISKS:");
        var required = ParseList(result, "REQUIRED:");

        return new ReviewResult(verdict, Fallback(result, "Review complete."), risks, required);
    }

    public async Task<TestResult> RunTesterAsync(AgentJob job, Mission mission, Worktree worktree, CancellationToken ct = default)
    {
        var prompt = Compose(job, $"""
            You are the Tester. In your current working directory (the Builder's worktree), find this
            project's automated test setup and run the tests relevant to the change for the mission below.
            You may run build/test commands. Report what you ran and the outcome.

            MISSION: {mission.Title}
            {mission.Brief}

            {NarrateHint}

            End your response with this machine-readable line:
            VELLERA_TEST: pass | fail
            """);
        var result = await RunAgentAsync(job, prompt, LongTimeout, ct);
        var verdict = ParseTestVerdict(result);
        // A missing VELLERA_TEST trailer is read as a failure.
        return new TestResult(verdict, "tester-selected", Fallback(result, "Tester produced no output."));
    }

    public async Task<AttemptResult> RunAttemptAsync(AgentJob job, Mission mission, Worktree? worktree, int attemptIndex, CancellationToken ct = default)
    {
        var prompt = Compose(job, $"""
            You are an autonomous agent. Implement the mission below inside your current working directory.
            Make the actual changes, then summarise what you did.

            TASK: {mission.Title}
            {mission.Brief}

            {NarrateHint}
            """);
        var result = await RunAgentAsync(job, prompt, LongTimeout, ct);
        var summary = Fallback(result, $"Attempt {attemptIndex + 1} for \"{mission.Title}\".");

        // Either a null worktree or no repository skips git entirely and returns an empty diff.
        if (worktree == null || !job.HasRepo) return new AttemptResult(summary, "");

        // The commit result is not checked here, so the diff below is taken whether or not
        // anything was committed.
        await _git.StageAndCommitAsync(worktree.Path, $"{mission.Title} (attempt {attemptIndex + 1})", ct);
        var diff = await _git.DiffAsync(worktree.Path, worktree.BaseBranch, ct);
        return new AttemptResult(summary, diff);
    }

    // The Director looks at the mission when its crew finishes (reviewed and tested, merge still pending) and writes a real
    // human-readable debrief for the operator — what was built,
    // how it went, and what they should know — instead of the bare stub card.
    public async Task<string> WriteDirectorDebriefAsync(AgentJob job, Mission mission, string context, CancellationToken ct = default)
    {
        var prompt = Compose(job, $"""
            You are the Director, reporting to the operator. The mission is done and awaiting their merge
            decision. Write a proper DEBRIEF in MARKDOWN — it is rendered as a report card, so use
            structure and whitespace, never a wall of text. This is the one message the operator actually
            reads, so it must stand on its own: someone who looked away during the run should understand
            what they asked for, what you did about it, how it went, and what landed — without scrolling
            back. Be thorough but human-digestible; a tight report card, NOT an essay, NOT a terse stub.

            COVER, in order (skip a part only if there is genuinely nothing to say):
            1. THE ASK — restate in one line what the operator actually asked for, in plain words.
            2. THE APPROACH — the plan you set, boiled down to 2-4 bullets. The shape of the work, not
               every sub-task. Reference the real files/areas as `inline code`.
            3. HOW IT WENT — speak honestly to the run: clean first pass, or did the crew have to rework
               it to clear the gates? Note the gates (review / tests) and any bumps worth knowing.
            4. WHAT SHIPPED — the concrete result: the files/areas changed and what behaviour is now
               different. This is the payload — be specific.
            5. YOUR CALL — what's open (the PR), anything to watch, and a crisp suggested next step.

            FORMAT (markdown, skimmable, generous spacing):
            - Open with ONE **bold headline** line stating the outcome (no "Summary:" label, no preamble).
            - Then short sections, each led by a `##` header — e.g. `## What you asked`, `## Approach`,
              `## How it went`, `## What shipped`, `## Your call`. Merge or rename freely; drop any with
              nothing to say. Aim for clarity over hitting every header.
            - Use tight bullet lists; one line per bullet; **bold** the key noun where it sharpens it.
            - Lead the headline with anything risky or unfinished. If it's clean, say so plainly.
            - Reference files, commands, and identifiers as `inline code`. No sign-off, no filler.

            USE A TABLE whenever you're reporting anything tabular — i.e. the same 2-3 fields repeated
            across several rows. It is far more skimmable than a bullet list there. Strong cases:
            - Files / areas touched → columns like `File | Change` (one row per file).
            - Gate or check results → `Check | Result` with the result cell using a status marker.
            - Any before/after, option-vs-option, or measured numbers (counts, timings, sizes) → put the
              numbers in a right-aligned column (`--:`) so they line up.
            Keep tables to 2-4 columns and only the rows that matter; never wrap a single fact in a table.

            Status markers — use these inline so state reads at a glance: `✓` pass/done, `⚠` caution/needs
            attention, `✗` fail/blocked. e.g. a row `Tests | ✓ green` or a bullet `⚠ one part held out`.

            Keep the WHOLE thing tight — a glanceable report card, not an essay. Prose only where a table or
            bullet won't do.

            MISSION: {mission.Title}
            {mission.Brief}

            CREW RESULTS:
            {Clip(context, 8000)}
            """);
        var result = await RunAgentAsync(job, prompt, ShortTimeout, ct);
        // Used only when the Director returns nothing; an empty brief falls back to the title
        // inside the text.
        return Fallback(result, $"**\"{mission.Title}\" is done and clean — ready to merge.**\n\n" +
                                $"## What you asked\n- {Fallback(mission.Brief, mission.Title).Trim()}\n\n" +
                                $"## How it went\n- Cleared review and tests; no blockers flagged.\n\n" +
                                $"## Your call\n- A PR is open and nothing is merged — review the diff and approve when you're ready.");
    }

    // Talk to the operator UI. The Director (with the live mission status as CONTEXT) triages the
    // message into one of three lanes:
    //   • ANSWER  — a question / acknowledgement it can settle in words. No work runs.
    //   • DIRECT  — a SMALL, self-contained, already-scoped request (run the tests, a build, a lint,
    //               `git status`, a quick lookup/read) the crew can settle NOW without a full mission /
    //               worktree / review cycle. Handed to a single specialist (or the Director itself),
    //               which runs it and reports back right away.
    //   • MISSION — real build work (implement / fix / change code); marked as a directive the mission
    //               loop folds in and re-missions the crew to do.
    // Strips the VELLERA_ROUTE trailer from a reply before it's shown to the user, so the machine
    // verdict never leaks into chat. No route = a plain answer.
    public async Task<LeadReply> WriteDirectorReplyAsync(AgentJob job, Mission mission, string context, string userMessage, CancellationToken ct = default)
    {
        var prompt = Compose(job, $"""
            You are the Director coordinating the crew on the mission below. The user sent you a message.
            Reply in the Director's voice: TIGHT and pointed, a sentence or two, no preamble, no sign-off.
            First, TRIAGE what they want into exactly one of three lanes — this decides whether the full
            crew spins up, so be honest about the size of the ask:
            - ANSWER: a question or acknowledgement you can settle in words from the status below. Answer
              it directly. No work runs.
            - DIRECT: a small, self-contained ONE-SHOT the crew can settle right now without a full build —
              running the test suite, a build or lint, `git status`/log, a quick lookup or "what does X do".
              Anything that only READS the code or RUNS a command and needs NO code changes. Hand it to the
              teammate it belongs to (check the roster in the status): a test/build/lint run → the Tester;
              a read-only investigation or "where/what is X" → a Scout; a critique of existing code → a Scout
              or the Reviewer. If no fitting teammate is on the crew, take it yourself. Confirm it's being
              handled now and who's on it.
            - MISSION: real build work — implement a feature, fix a bug, refactor, change code. This needs
              the crew. Confirm you're putting the crew on it NOW; you re-mission the builders with this
              folded in and bring the result back for the user's call. Do NOT say it's merely "logged".
            Never hedge or pad. No closers like "I'll leave that call to you" / "let me know" / "happy to help".

            Then, on the FINAL line(s), append these machine-readable verdicts (they are stripped before display):
            VELLERA_ROUTE: answer | direct | mission
            If — and only if — the route is `direct`, add a SECOND line naming who runs it:
            VELLERA_DIRECT_ROLE: tester | scout | reviewer | self   (self = you, the Director, handle it)

            MISSION: {mission.Title}
            {mission.Brief}

            CURRENT STATUS:
            {Clip(context, 6000)}

            USER MESSAGE:
            {userMessage}
            """);
        var result = await RunAgentAsync(job, prompt, ShortTimeout, ct);
        var route = ParseRouteVerdict(result);
        // The role trailer is only read for the direct route; other routes always carry a null
        // role.
        var directRole = route == DirectorRoute.Direct ? ParseDirectRole(result) : null;
        // Trailers are removed before display; if nothing else remains, the route-specific
        // fallback text is shown.
        var display = StripRouteVerdict(result);
        var fallback = route switch
        {
            DirectorRoute.Direct => "On it — handling that directly now; I'll report back.",
            DirectorRoute.Mission => "On it — putting the crew on that now; I'll bring the result back for your call.",
            _ => "Got it."
        };
        return new LeadReply(Fallback(display, fallback), route, directRole);
    }

    // Runs a small, self-contained request DIRECTLY on one crew member — no worktree, plan, or review —
    // so answers and quick builds come back in seconds instead of riding a full mission cycle. The
    // persona (SystemPrompt) already frames WHO the runner is (Director/Scout/Tester); the prompt just
    // pins the LANE: quick and direct. A handoff that needs real code changes is asked to be
    // flagged back as crew work rather than done ad hoc here.
    public async Task<string> RunDirectTaskAsync(AgentJob job, Mission mission, string request, CancellationToken ct = default)
    {
        var prompt = Compose(job, $"""
            Handle this quick, self-contained request from the operator DIRECTLY — no plan, no worktree,
            just you in this one turn (the persona above is who you are on the crew). Do it now:
            • If it's a QUESTION about the code, investigate (read files, search) and answer concretely,
              citing real paths/symbols.
            • If it's an OPERATIONAL task — run the test suite, a build, a lint, `git status` — RUN the
              command(s) and report the real outcome (what you ran, pass/fail, the key numbers/errors).
            You may read files and run read-only / inspection commands. DO NOT modify, create, or delete
            any files — if the request actually needs code changes, DON'T attempt them here; say so and
            suggest running it as crew work instead.

            REQUEST:
            {request}

            {NarrateHint}

            Report back conversationally and tight, like a teammate — lead with the result.
            """);
        var result = await RunAgentAsync(job, prompt, LongTimeout, ct);
        return Fallback(result, "Done — though I didn't get anything back to report.");
    }

    private async Task<string> RunAgentAsync(AgentJob job, string prompt, TimeSpan timeout, CancellationToken ct)
    {
        // An empty WorkingDir means the job runs in the repository root; this cwd is also half of
        // the resume key.
        var cwd = string.IsNullOrWhiteSpace(job.WorkingDir) ? job.RepoPath : job.WorkingDir;
        // Resume this role's prior conversation when we have one — the Reviewer reanalyzes rather than
        // restarts, the Scout deepens, the Director refines the plan. Keyed per role+working directory so
        // a retry/round picks up where that role left off.
        var resumeKey = job.RoleId + "|" + cwd;

        // No need to restate who/where here — Compose() already opens the prompt with the role
        // persona + crew CONTEXT.
        _progress.Report(job.WorkspaceId, job.RoleId, "thinking…");

        // Resume only when the provider supports it and the role has an id; a role with no id
        // never looks up or stores a session, so it always starts cold.
        var resumeId = SupportsResume && !string.IsNullOrWhiteSpace(job.RoleId) && _sessionByKey.TryGetValue(resumeKey, out var prior) ? prior : null;
        var outcome = await RunOnceAsync(job, prompt, timeout, cwd, resumeId, ct);
        // Checked after every run so a cancelled run surfaces as cancellation rather than being
        // read as empty output and triggering the retry paths below.
        ct.ThrowIfCancellationRequested();
        var (result, usage, model, sessionId) = ParseOutput(outcome.StdOut);

        // A resume against a session the provider no longer has (expired / cleaned up) yields no
        // parseable output — retry once fresh so the role still produces an answer.
        if (resumeId != null && !outcome.TimedOut && string.IsNullOrWhiteSpace(result))
        {
            // The stale session is dropped before retrying, so a later call does not try to resume
            // it again.
            _sessionByKey.TryRemove(resumeKey, out _);
            outcome = await RunOnceAsync(job, prompt, timeout, cwd, null, ct);
            ct.ThrowIfCancellationRequested();
            (result, usage, model, sessionId) = ParseOutput(outcome.StdOut);
        }
        if (!outcome.TimedOut && string.IsNullOrWhiteSpace(result))
        {
            // Subclasses return null when they see nothing to recover from; the base class then
            // skips this retry.
            var modelRecovery = BuildModelCompatibilityRecoveryArgs(job.Model, job.SkipPermissions, outcome);
            if (modelRecovery is not null)
            {
                _events.Record("agent.model_fallback", $"{job.RoleName} could not use the selected model; retrying with the configured Codex default.",
                    job.WorkspaceId, missionId: job.MissionId, roleId: job.RoleId);
                // Recovery args replace BuildArgs entirely and carry no resume id, so this retry
                // always starts a new session.
                outcome = await RunOnceAsync(job, prompt, timeout, cwd, null, ct, modelRecovery);
                ct.ThrowIfCancellationRequested();
                (result, usage, model, sessionId) = ParseOutput(outcome.StdOut);
            }
        }
        if (!outcome.TimedOut && string.IsNullOrWhiteSpace(result))
        {
            var recovery = BuildOptionalIntegrationRecoveryArgs(job.Model, job.SkipPermissions, outcome);
            if (recovery is not null)
            {
                _events.Record("agent.recovering", $"{job.RoleName} is retrying without an unavailable optional integration.",
                    job.WorkspaceId, missionId: job.MissionId, roleId: job.RoleId);
                outcome = await RunOnceAsync(job, prompt, timeout, cwd, null, ct, recovery);
                ct.ThrowIfCancellationRequested();
                (result, usage, model, sessionId) = ParseOutput(outcome.StdOut);
            }
        }

        // An empty note clears the live status line for this role, whichever branch follows.
        _progress.Report(job.WorkspaceId, job.RoleId, "");

        // A timeout throws before usage is recorded or a session is remembered, so a timed-out run
        // leaves the session map as it was.
        if (outcome.TimedOut) throw new AgentTurnException($"{job.RoleName} timed out after {timeout.TotalMinutes:0} minutes.");

        // Usage is recorded even when the result is empty and the method is about to throw; the
        // model the CLI reported wins over the requested one when present.
        _usage.Record(job.WorkspaceId, job.MissionId, job.RoleName, string.IsNullOrWhiteSpace(model) ? job.Model : model, usage);

        // Remember this role's session so its next invocation resumes the conversation.
        if (SupportsResume && !string.IsNullOrWhiteSpace(job.RoleId) && !string.IsNullOrWhiteSpace(sessionId))
        {
            // Only a non-empty session id overwrites the stored one, so a run that reports none
            // keeps the earlier session for the next resume.
            _sessionByKey[resumeKey] = sessionId;
            BoundCache(_sessionByKey, resumeKey);
        }

        // Trimmed here, so every stage method receives either trimmed text or an exception, never
        // an empty string.
        if (!string.IsNullOrWhiteSpace(result)) return result.Trim();

        // No model response — surface the CLI's actual error so the operator sees the real
        // reason (bad model name, rate limit, auth, …) instead of a blank, empty "failed".
        throw new AgentTurnException($"{job.RoleName} failed: {FailureDetail(outcome)}");
    }

    /// <summary>
    /// Pulls a human-readable failure reason out of a CLI subprocess that produced no result. Prefers
    /// a "message" found in JSON output lines (stdout first, then stderr, latest line first), falling
    /// back to the raw stderr, then stdout; as a last resort reports the exit code.
    /// </summary>
    internal static string FailureDetail(ProcessOutcome outcome)
    {
        // Stdout lines are scanned newest first, then stderr lines newest first, so the last JSON
        // error the CLI printed wins over earlier progress lines.
        foreach (var line in outcome.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries).Reverse()
                                .Concat(outcome.StdErr.Split('\n', StringSplitOptions.RemoveEmptyEntries).Reverse()))
        {
            var message = MessageFromJson(line.Trim());

            // A blank message keeps the scan going instead of returning an empty reason.
            if (!string.IsNullOrWhiteSpace(message))
                return Clip(message, 600);
        }

        // With no JSON message, stderr is preferred over stdout; both are capped at 600
        // characters.
        var plainText = string.IsNullOrWhiteSpace(outcome.StdErr) ? outcome.StdOut : outcome.StdErr;
        if (!string.IsNullOrWhiteSpace(plainText))
            return Clip(plainText.Trim(), 600);

        // Last resort when both streams are empty or whitespace.
        return $"the CLI exited with code {outcome.ExitCode} without producing a result";
    }

    private static string? MessageFromJson(string text)
    {
        // Cheap pre-check: only text starting with '{' is parsed, so plain lines and JSON arrays
        // never reach the parser.
        if (string.IsNullOrWhiteSpace(text) || text[0] != '{') return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            return MessageFromElement(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Defensively finds a human message wherever provider JSON puts it: top-level
    /// {"message":"..."}, nested objects/arrays, or JSON-encoded inner message text.
    /// </summary>
    private static string? MessageFromElement(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
            {
                var value = message.GetString() ?? "";
                // A "message" value can itself be a JSON object in a string; it is unwrapped once
                // more, otherwise the raw string is used. An empty string comes back as "" and
                // callers treat it as missing.
                return MessageFromJson(value) ?? value;
            }

            // With no top-level string "message", children are searched depth first in property
            // order and the first non-empty hit wins.
            foreach (var child in element.EnumerateObject())
            {
                var value = MessageFromElement(child.Value);
                if (value is not null && value.Length > 0)
                    return value;
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                var value = MessageFromElement(child);
                if (value is not null && value.Length > 0)
                    return value;
            }
        }

        return null;
    }

    private async Task<ProcessOutcome> RunOnceAsync(AgentJob job, string prompt, TimeSpan timeout, string cwd, string? resumeId, CancellationToken ct, IReadOnlyList<string>? argsOverride = null)
    {
        var args = argsOverride ?? BuildArgs(job.Model, resumeId, job.SkipPermissions);
        // The gate is taken before the subprocess starts and given back on the first streamed line
        // or when the run ends, whichever comes first, so CLI start-ups run one at a time while
        // the long body of each run still overlaps with others.
        await _authGate.WaitAsync(ct);
        // Flag read by ReleaseGate; 1 means this call still owns the semaphore slot.
        var gateHeld = 1;
        void ReleaseGate()
        {
            // Interlocked.Exchange lets only the first caller see 1, so the slot is released
            // exactly once even though every stream line and the finally block all call
            // ReleaseGate. A second Release on a SemaphoreSlim capped at 1 would throw
            // SemaphoreFullException.
            if (Interlocked.Exchange(ref gateHeld, 0) == 1)
                _authGate.Release();
        }

        try
        {
            return await ProcessRunner.RunAsync(
                Binary,
                args,
                cwd,
                prompt,
                timeout,
                job.Environment,
                line =>
                {
                    // Release before handling the line, so the next invocation can start as soon
                    // as this one is producing output rather than after parsing.
                    ReleaseGate();
                    HandleStreamLine(job, line);
                },
                ct,
                redirectStandardError: true);
        }
        finally
        {
            // Covers runs that end, time out or throw before streaming any line; without this the
            // gate would stay held and every later invocation would wait forever.
            ReleaseGate();
        }
    }

    private void HandleStreamLine(AgentJob job, string line)
    {
        // Lines that are blank or do not start with '{' are skipped before parsing, which avoids
        // an exception per plain-text line.
        line = line.Trim();
        if (line.Length == 0 || line[0] != '{') return;

        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // A JSON value that is not an object (a number or string on its own) carries no
            // events.
            if (root.ValueKind != JsonValueKind.Object) return;

            foreach (var (isTool, text) in ExtractStreamEvents(root))
            {
                if (isTool)
                {
                    // Tool events with empty text are dropped entirely, neither shown nor
                    // recorded.
                    if (!string.IsNullOrEmpty(text))
                    {
                        _progress.Report(job.WorkspaceId, job.RoleId, text);
                        // Record the tool call too, into the same job/role-filterable persisted event
                        // store the activity feed reads.
                        _events.Record("agent.tool", text, job.WorkspaceId, missionId: job.MissionId, roleId: job.RoleId);
                    }
                    continue;
                }

                // Assistant prose narration — the agent's short in-progress commentary (it's told to:
                // see NarrateHint). It streams to the live status line and is also recorded as an
                // event, skipping a note identical to the role's previous one.
                var note = CondenseNote(text);
                if (note.Length == 0) continue;

                // The dedup key is the role id alone (null maps to ""), so two consecutive
                // identical notes from the same role are reported once.
                var roleKey = job.RoleId ?? "";
                // Only an exact repeat of the immediately previous note is skipped; the same note
                // after a different one is reported again.
                if (_lastNoteByRole.TryGetValue(roleKey, out var prev) && prev == note) continue;

                _lastNoteByRole[roleKey] = note;
                // Called after every write so the map stays at or under MaxCacheEntries while the
                // key just written survives.
                BoundCache(_lastNoteByRole, roleKey);
                _events.Record("agent.note", note, job.WorkspaceId, missionId: job.MissionId, roleId: job.RoleId);
                _progress.Report(job.WorkspaceId, job.RoleId, note);
            }
        }
        catch (JsonException)
        {
            // Non-JSON line (stderr noise, etc.) — safe to ignore.
        }
    }

    /// <summary>
    /// Collapses assistant prose into one clean status line for the live status strip:
    /// collapses whitespace and newlines, drops trivial fragments, clips overly long text.
    /// </summary>
    private static string CondenseNote(string? text)
    {
        // Null, empty or whitespace text yields "", which callers treat as "no note".
        if (string.IsNullOrWhiteSpace(text)) return "";

        // Collapse whitespace (including newlines) into single spaces.
        var oneLine = Regex.Replace(text.Trim(), @"\s+", " ");

        // Ignore clipped/trivial fragments the model emits between steps.
        if (oneLine.Length < 12) return "";

        // Example: a 300-character line becomes its first 280 characters, trailing spaces trimmed,
        // plus "…".
        const int maxLength = 280;
        return oneLine.Length <= maxLength ? oneLine : oneLine[..maxLength].TrimEnd() + "…";
    }

    /// <summary>A protocol-neutral view of one assistant stream event: either a tool call being made
    /// (isTool) or plain text. The CLIs speak similar events but NEST them differently, so each
    /// provider's ExtractStreamEvents builds these from its own stream JSON.</summary>
    protected readonly record struct StreamEvent(bool IsTool, string Text);

    /// <summary>
    /// A missing or non-numeric property counts as 0. GetInt32 throws FormatException for a number
    /// that does not fit in an int.
    /// </summary>
    protected static int Int(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    // Stage prompts open with the agent persona (SystemPrompt) framed as who the agent is in
    // this crew, then the crew CONTEXT block (only when it has content), then the role TASK.
    private static string Compose(AgentJob job, string instructions)
    {
        // Order matters: persona, then crew context, then the stage instructions, so the task text
        // is always last in the prompt.
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(job.SystemPrompt)) sb.AppendLine(job.SystemPrompt.Trim()).AppendLine();
        // Crew context is capped at 8000 characters before the stage instructions are added; stage
        // prompts clip their own inserts separately.
        if (!string.IsNullOrWhiteSpace(job.Context)) sb.AppendLine("CONTEXT FROM THE CREW:").AppendLine(Clip(job.Context.Trim(), 8000)).AppendLine();
        sb.Append(instructions.Trim());
        return sb.ToString();
    }

    internal static GateStatus ParseReviewVerdict(string? text)
    {
        // The first matching trailer in the text wins, case-insensitively.
        var m = Regex.Match(text ?? "", @"VELLERA_REVIEW:\s*(pass|needs_changes|fail)", RegexOptions.IgnoreCase);
        // A reply with no review trailer counts as NeedsChanges, so a missing verdict never passes
        // the gate.
        if (!m.Success) return GateStatus.NeedsChanges;
        return m.Groups[1].Value.ToLowerInvariant() switch
        {
            "fail" => GateStatus.Failed,
            "needs_changes" => GateStatus.NeedsChanges,
            _ => GateStatus.Passed
        };
    }

    internal static GateStatus ParseTestVerdict(string? text)
    {
        var m = Regex.Match(text ?? "", @"VELLERA_TEST:\s*(pass|fail)", RegexOptions.IgnoreCase);
        // A reply with no test trailer counts as Failed.
        if (!m.Success) return GateStatus.Failed;
        return m.Groups[1].Value.Equals("fail", StringComparison.OrdinalIgnoreCase) ? GateStatus.Failed : GateStatus.Passed;
    }

    private static DirectorRoute ParseRouteVerdict(string? text)
    {
        var m = Regex.Match(text ?? "", @"VELLERA_ROUTE:\s*(answer|direct|mission)", RegexOptions.IgnoreCase);
        // A reply with no route trailer is treated as a plain answer, so no work is started.
        if (!m.Success) return DirectorRoute.Answer;
        return m.Groups[1].Value.ToLowerInvariant() switch
        {
            "mission" => DirectorRoute.Mission,
            "direct" => DirectorRoute.Direct,
            _ => DirectorRoute.Answer
        };
    }

    /// <summary>Which crew role a DIRECT-route reply names via its VELLERA_DIRECT_ROLE trailer, or null
    /// when absent, unrecognised, or "self" (the Director handles it).</summary>
    private static RoleKind? ParseDirectRole(string? text)
    {
        var m = Regex.Match(text ?? "", @"VELLERA_DIRECT_ROLE:\s*(tester|scout|reviewer|self)", RegexOptions.IgnoreCase);
        // "self" and a missing trailer both give null, which callers read as the Director handling
        // the request itself.
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() switch
        {
            "tester" => RoleKind.Tester,
            "scout" => RoleKind.Scout,
            "reviewer" => RoleKind.Reviewer,
            _ => null
        } : null;
    }

    /// <summary>Removes both machine-readable trailers (route AND direct role) the
    /// Director appends, so neither leaks into the chat bubble.</summary>
    private static string StripRouteVerdict(string? text) =>
        Regex.Replace(text ?? "", @"(?im)^\s*VELLERA_(ROUTE|DIRECT_ROLE):\s*\S+\s*$", "").Trim();

    /// <summary>
    /// Newlines on both sides keep the hint on its own lines inside the Scout prompt; small
    /// missions get an empty string and no extra tokens.
    /// </summary>
    private static string FanOut(Mission mission) => IsLargeMission(mission) ? "\n" + FanOutHint + "\n" : "";

    /// <summary>
    /// Cheap, deterministic check that a mission is genuinely big enough to justify subagent fan-out
    /// (extra latency and tokens): a long brief that also mentions a sweeping change.
    /// </summary>
    private static bool IsLargeMission(Mission mission)
    {
        // Brief and title are checked together; the 1200-character threshold counts both plus the
        // joining space, after trimming.
        var text = (mission.Brief + " " + mission.Title).Trim();
        var normal = text.ToLowerInvariant();
        string[] markers = ["migrate", "migration", "rewrite", "across the codebase", "throughout the codebase",
            "every file", "all files", "repo-wide", "repository-wide", "codebase-wide"];
        // Both conditions are needed: a 2000-character brief with no marker, or a short brief
        // saying "migrate", stays small.
        return text.Length >= 1200 && markers.Any(normal.Contains);
    }

    // Pull "N) text" / "N. text" / "- text" lines out of a response, in order.
    private static IReadOnlyList<string> ParseNumberedList(string? text)
    {
        var items = new List<string>();
        foreach (var line in (text ?? "").Split('\n'))
        {
            // Accepts "1) x", "2. x", "- x" and "* x"; a marker followed by only spaces is
            // skipped, as are lines without a space after the marker.
            var m = Regex.Match(line.Trim(), @"^\s*(?:\d+[\.\)]|[-*])\s+(.*)$");
            if (m.Success && m.Groups[1].Value.Trim().Length > 0) items.Add(m.Groups[1].Value.Trim());
        }
        return items;
    }

    // Pulls an item list following a marker like "RISKS:" or "REQUIRED:" — comma-separated,
    // or "none" for an empty list.
    private static IReadOnlyList<string> ParseList(string text, string marker)
    {
        // Without Singleline, ".+" stops at the end of the line, so only the rest of the first
        // line after the first occurrence of the marker is read.
        var match = Regex.Match(text, $"{Regex.Escape(marker)}\\s*(.+)", RegexOptions.IgnoreCase);
        if (!match.Success) return Array.Empty<string>();
        var value = match.Groups[1].Value.Trim();
        // "none" in any case, or nothing after the marker, gives an empty list; otherwise entries
        // are split on commas, trimmed, and empty ones dropped.
        if (value.Equals("none", StringComparison.OrdinalIgnoreCase) || value.Length == 0) return Array.Empty<string>();
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Any whitespace-only text, including null, falls back; real text is always returned trimmed.
    /// </summary>
    private static string Fallback(string? text, string fallback) => string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();

    /// <summary>
    /// The "…(truncated)" marker is added after cutting, so the result can be up to max plus the
    /// marker's length. Null comes back as "".
    /// </summary>
    protected static string Clip(string s, int max) => !string.IsNullOrEmpty(s) && s.Length > max ? s[..max] + "\n…(truncated)" : (s ?? "");

    /// <summary>
    /// Keeps a per-key in-memory cache from growing forever: once it exceeds
    /// <see cref="MaxCacheEntries"/>, entries other than the one just written are dropped until it is
    /// back under the cap. Without this, a busy server creating many workspaces would leak an entry
    /// per role (or role and working directory) indefinitely.
    /// </summary>
    private static void BoundCache<TKey, TVal>(ConcurrentDictionary<TKey, TVal> map, TKey keep) where TKey : notnull
    {
        // Only runs the sweep when the cap is exceeded; at exactly MaxCacheEntries nothing is
        // removed.
        if (map.Count <= MaxCacheEntries) return;

        // Enumerating a ConcurrentDictionary while removing from it does not throw; the snapshot
        // may miss concurrent writes, so the count is re-checked each step. Example: at 1001
        // entries one key other than keep is removed and the loop stops at 1000.
        foreach (var key in map.Keys)
        {
            if (map.Count <= MaxCacheEntries) break;
            // The key just written is never evicted, so the entry the caller needs right now
            // always survives the sweep.
            if (!EqualityComparer<TKey>.Default.Equals(key, keep)) map.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Used for stages that run tools or write code (Builder, Tester, attempts, direct tasks).
    /// </summary>
    private static readonly TimeSpan LongTimeout = TimeSpan.FromMinutes(20);
    /// <summary>
    /// Used for read-only and text-only stages (planning, splitting, recon, review, debrief, chat).
    /// </summary>
    private static readonly TimeSpan ShortTimeout = TimeSpan.FromMinutes(8);
}
