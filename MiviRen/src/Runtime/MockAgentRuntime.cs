/*
 * Answers every runtime call with canned text instead of calling a model. Each public method posts
 * a progress note through Begin, builds a fixed result from the mission's title, brief or status,
 * then calls End to clear the note and book a fixed usage. Only the builder and attempt calls
 * touch disk, both through ChangeAsync, which writes or extends one file in the worktree, commits
 * it through the git service and returns git's diff. Reviews and tests always pass, with the
 * marker lines and fenced JSON envelope the crew parses, so a mission can run through to its
 * debrief.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MiviRen.Git;
using MiviRen.Models;

namespace MiviRen.Runtime;

/// <summary>
/// The in-process scripted runtime (VELLERA_RUNTIME=mock): no agent CLI, deterministic answers in
/// the shapes the crew parses, and real file changes committed through git so a mission runs to
/// its end.
/// </summary>
public sealed class MockAgentRuntime(IGitService git, IAgentProgress progress, IUsageRecorder usage) : IAgentRuntime
{
    // A fixed, non-empty usage per call so the usage ledger shows mock runs.
    private static readonly TokenUsage CallUsage = new(100, 0, 0, 50, 0);
    // A relative file name in the mission text, e.g. "Create GREETING.md with a hello line".
    private static readonly Regex NamedFile = new(@"(?<![\w./-])([A-Za-z0-9_][\w-]*(?:/[\w-]+)*\.[A-Za-z][A-Za-z0-9]{1,7})(?![\w/-])");
    /// <summary>
    /// Matches a request to run or rerun tests, a build or lint, or a mention of git status; the
    /// Director reply sends these straight to the Tester. Example: "please rerun the tests"
    /// matches, while "build a parser" does not, because "run" must come before the target word.
    /// </summary>
    private static readonly Regex DirectAsk = new(@"\b(re)?run\b.*\b(tests?|build|lint)\b|\bgit status\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Anchored at the start, so only a message opening with one of these words matches; "so what
    /// now" does not, though any message ending in '?' still counts as a question in the reply.
    /// </summary>
    private static readonly Regex QuestionStart = new(@"^(what|why|how|who|when|where|is|are|can|could|does|do)\b", RegexOptions.IgnoreCase);

    public RuntimeType Type => RuntimeType.Mock;

    public Task<LeadPlan> CreatePlanAsync(AgentJob job, Mission mission, CancellationToken ct = default)
    {
        Begin(job, "Drafting the plan…");
        var plan = new LeadPlan($"Plan for: {mission.Title}",
            $"## Goal\n{mission.Title}\n\n" +
            $"## Tasks\n1. Implement {mission.Title} (parallel)\n\n" +
            "## Risks\n- none\n\n" +
            $"## Done when\n- {mission.Title} is in place, reviewed and tested");
        End(job, mission);
        return Task.FromResult(plan);
    }

    public Task<IReadOnlyList<string>> SplitWorkAsync(AgentJob job, Mission mission, int parts, CancellationToken ct = default)
    {
        // With one part or fewer, the brief is the only lane, and Begin and End are skipped, so no
        // note or usage is booked. Example: parts = 3 gives "Part 1 of 3: …" through "Part 3 of 3:
        // …".
        if (parts <= 1) return Task.FromResult<IReadOnlyList<string>>([mission.Brief]);
        Begin(job, "Splitting the work…");
        IReadOnlyList<string> lanes = Enumerable.Range(1, parts)
            .Select(i => $"Part {i} of {parts}: {mission.Title}")
            .ToList();
        End(job, mission);
        return Task.FromResult(lanes);
    }

    public Task<ScoutResult> RunScoutAsync(AgentJob job, Mission mission, int scoutIndex, CancellationToken ct = default)
    {
        Begin(job, "Mapping the repository…");
        // scoutIndex is zero-based, so index 0 is reported as Scout 1.
        var summary = $"Scout {scoutIndex + 1} mapped the ground for {mission.Title}; no blockers found.";
        var findings = $"**Where it lives** — the repository root.\n**Risks / blockers** — none.\n\n{Envelope(summary, [])}";
        End(job, mission);
        return Task.FromResult(new ScoutResult(findings));
    }

    public async Task<BuilderResult> RunBuilderAsync(AgentJob job, Mission mission, Worktree worktree, CancellationToken ct = default)
    {
        Begin(job, "Making the change…");
        var (file, diff) = await ChangeAsync(job, mission, worktree, mission.Title, ct);
        var summary = $"Wrote {file} for the mission.";
        End(job, mission);
        return new BuilderResult(summary + "\n\n" + Envelope(summary, [file]), diff);
    }

    public Task<ReviewResult> RunReviewerAsync(AgentJob job, Mission mission, string builderDiff, CancellationToken ct = default)
    {
        Begin(job, "Reviewing the diff…");
        // Always passes, with the VELLERA_REVIEW, RISKS and REQUIRED lines in the text and empty
        // lists for the other fields.
        var result = new ReviewResult(GateStatus.Passed,
            "The change does what the mission asks.\nVELLERA_REVIEW: pass\nRISKS: none\nREQUIRED: none", [], []);
        End(job, mission);
        return Task.FromResult(result);
    }

    public Task<TestResult> RunTesterAsync(AgentJob job, Mission mission, Worktree worktree, CancellationToken ct = default)
    {
        Begin(job, "Running the tests…");
        var result = new TestResult(GateStatus.Passed, "mock test", "All mock checks passed.\nVELLERA_TEST: pass");
        End(job, mission);
        return Task.FromResult(result);
    }

    public async Task<AttemptResult> RunAttemptAsync(AgentJob job, Mission mission, Worktree? worktree, int attemptIndex, CancellationToken ct = default)
    {
        Begin(job, "Working on the attempt…");
        var summary = $"Attempt {attemptIndex + 1} for \"{mission.Title}\".";
        var diff = "";
        // With no worktree or no repository, the attempt returns only its summary and an empty
        // diff, and nothing is written.
        if (worktree is not null && job.HasRepo)
        {
            var (file, changed) = await ChangeAsync(job, mission, worktree, $"{mission.Title} (attempt {attemptIndex + 1})", ct);
            summary = $"Attempt {attemptIndex + 1}: wrote {file}.";
            diff = changed;
        }
        End(job, mission);
        return new AttemptResult(summary, diff);
    }

    public Task<string> WriteDirectorDebriefAsync(AgentJob job, Mission mission, string context, CancellationToken ct = default)
    {
        Begin(job, "Writing the debrief…");
        // Falls back to the title when the brief is null, empty or whitespace.
        var brief = string.IsNullOrWhiteSpace(mission.Brief) ? mission.Title : mission.Brief.Trim();
        var debrief = $"**\"{mission.Title}\" is done and clean — ready to merge.**\n\n" +
                      $"## What you asked\n- {brief}\n\n" +
                      "## How it went\n\n| Check | Result |\n|---|---|\n| Review | ✓ pass |\n| Tests | ✓ pass |\n\n" +
                      "## Your call\n- Review the diff and merge when you're ready.";
        End(job, mission);
        return Task.FromResult(debrief);
    }

    public Task<LeadReply> WriteDirectorReplyAsync(AgentJob job, Mission mission, string context, string userMessage, CancellationToken ct = default)
    {
        Begin(job, "Reading your message…");
        // A null message becomes empty; it matches neither pattern and does not end in '?', so it
        // routes to Mission.
        var message = (userMessage ?? "").Trim();
        LeadReply reply;
        // Direct asks are checked first, so "can you rerun the tests?" goes to the Tester rather
        // than being answered as a question.
        if (DirectAsk.IsMatch(message))
            reply = new LeadReply("On it — the Tester is running that now; I'll report back.", DirectorRoute.Direct, RoleKind.Tester);
        else if (message.EndsWith('?') || QuestionStart.IsMatch(message))
            reply = new LeadReply($"\"{mission.Title}\" is {mission.Status}; nothing needs to run for that.", DirectorRoute.Answer);
        else
            reply = new LeadReply("On it — putting the crew on that now; I'll bring the result back for your call.", DirectorRoute.Mission);
        End(job, mission);
        return Task.FromResult(reply);
    }

    public Task<string> RunDirectTaskAsync(AgentJob job, Mission mission, string request, CancellationToken ct = default)
    {
        Begin(job, "Handling the request…");
        var report = $"Done (mock): {request.Trim()}";
        End(job, mission);
        return Task.FromResult(report);
    }

    /// <summary>
    /// Writes the mission's file in the worktree, commits it and returns the real diff; with no
    /// repository on disk, a synthetic diff of the same file.
    /// </summary>
    private async Task<(string File, string Diff)> ChangeAsync(AgentJob job, Mission mission, Worktree worktree, string commitMessage, CancellationToken ct)
    {
        // Title and brief are searched together and the first match wins. Example: "Create
        // GREETING.md with a hello line" yields GREETING.md.
        var named = NamedFile.Match(mission.Title + "\n" + mission.Brief);
        // The crew passes no worktree, or a virtual path, when the mission has no repository.
        if (!job.HasRepo || worktree is null || !Directory.Exists(worktree.Path))
        {
            // With no repository the fallback name is keyed on the mission id, and the diff is a
            // one-line new-file patch with the title as a heading; nothing is written or
            // committed.
            var virtualFile = named.Success ? named.Groups[1].Value : $"vellera-mock/{mission.Id}.md";
            return (virtualFile, $"diff --git a/{virtualFile} b/{virtualFile}\nnew file mode 100644\n--- /dev/null\n+++ b/{virtualFile}\n@@ -0,0 +1 @@\n+# {mission.Title}\n");
        }

        // The integrator's turn: keep both sides of every conflict by dropping the marker lines.
        if (await git.MergeInProgressAsync(worktree.Path, ct))
            foreach (var conflicted in await git.ConflictedFilesAsync(worktree.Path, ct))
            {
                var path = Path.Combine(worktree.Path, conflicted);
                // Conflicted paths are relative to the worktree; a listed file that is absent on
                // disk is skipped.
                if (!File.Exists(path)) continue;
                // Only lines matching the git service's conflict-marker pattern are dropped, so
                // the lines from both sides stay in file order.
                var kept = (await File.ReadAllLinesAsync(path, ct))
                    .Where(l => !GitService.ConflictMarker.IsMatch(l));
                await File.WriteAllLinesAsync(path, kept, ct);
            }

        // The trailing separator is trimmed first, so a worktree path ending in '/' still yields
        // its folder name rather than an empty one.
        var file = named.Success ? named.Groups[1].Value : $"vellera-mock/{Path.GetFileName(Path.TrimEndingDirectorySeparator(worktree.Path))}.md";
        var full = Path.Combine(worktree.Path, file);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        if (File.Exists(full))
        {
            // Rework always yields a new diff.
            var text = await File.ReadAllTextAsync(full, ct);
            // Counts the existing "revision " lines to number the next one. Example: a file
            // holding only the heading and brief gets "revision 1"; one that already has "revision
            // 1" gets "revision 2".
            var revision = text.Split('\n').Count(l => l.StartsWith("revision ", StringComparison.Ordinal)) + 1;
            // A newline is added first when the file does not end with one, so the revision line
            // starts on its own line.
            await File.AppendAllTextAsync(full, (text.Length > 0 && !text.EndsWith('\n') ? "\n" : "") + $"revision {revision}\n", ct);
        }
        else
            await File.WriteAllTextAsync(full, $"# {mission.Title}\n\n{mission.Brief.Trim()}\n", ct);

        // The returned diff comes from git against the worktree's base branch after the commit,
        // not from the text written here.
        await git.StageAndCommitAsync(worktree.Path, commitMessage, ct);
        return (file, await git.DiffAsync(worktree.Path, worktree.BaseBranch, ct));
    }

    /// <summary>
    /// Confidence is fixed at 0.9 and every list is empty except filesTouched; builder results list
    /// the written file, while scout results list none.
    /// </summary>
    private static string Envelope(string summary, IReadOnlyList<string> files) =>
        "```json\n" + JsonSerializer.Serialize(new
        {
            resultSummary = summary,
            confidence = 0.9,
            artifacts = Array.Empty<string>(),
            blockers = Array.Empty<string>(),
            filesTouched = files,
            reviewNotes = Array.Empty<string>(),
            testResults = Array.Empty<string>(),
        }) + "\n```";

    private void Begin(AgentJob job, string note) => progress.Report(job.WorkspaceId, job.RoleId ?? "", note);

    /// <summary>Clears the live status line and books the call, as the CLI runtimes do.</summary>
    private void End(AgentJob job, Mission mission)
    {
        progress.Report(job.WorkspaceId, job.RoleId ?? "", "");
        // Usage is booked under the mission's own id when the job carries none, and is tagged with
        // the model label "mock".
        usage.Record(job.WorkspaceId, job.MissionId ?? mission.Id, job.RoleName, "mock", CallUsage);
    }
}
