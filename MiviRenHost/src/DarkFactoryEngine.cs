using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MiviRen.Git;
using MiviRen.Runtime;

namespace MiviRen.Host;

/// <summary>
/// Dark factory — the unattended shift runner.
///
/// Each shift pulls jobs down a priority ladder and walks every active spec through a
/// FIXED procedure (plan → build → test → independent review → fix until green →
/// merge), with model routing per step, one resumable in-progress slot per
/// repository, token/cost budgets, and arming-scoped stop semantics.
///
/// The three lessons this is built around:
///  1. One spec at a time per repository — overlapping agents collide in the working
///     tree and nothing downstream is deterministic.
///  2. Implementation context must never satisfy review: a different route validates
///     the plan-informed builder's diff with explicit acceptance criteria.
///  3. A deterministic test gate, not either agent's verdict, decides green.
///
/// Every step is durably recorded (stage, step, tokens, cost, gate output, verdict) so
/// a shift that dies at step 2 of 6 resumes, and the operator can watch it happen.
/// The runner is deliberately conservative about anything it cannot do unattended:
/// ambiguity escalates to "needs you" with a concrete next action instead of guessing.
/// Both agent CLIs are invoked headlessly (claude -p / codex exec), with the
/// process-tree timeout from MiviRen.Runtime.
/// </summary>
public sealed class DarkFactoryEngine
{
    private readonly DarkFactoryService _dark;
    private readonly IGitService _git;
    private readonly DarkFactoryLive _live;
    private readonly GitHubConnectionService _github;
    private readonly ILogger<DarkFactoryEngine> _log;

    /// <summary>Test seam: replaces the agent CLI invocation while every durable lifecycle
    /// transition remains realistic. Production leaves this null.</summary>
    internal Func<FactoryStepRoute, string, string, CancellationToken, Task<ProcessOutcome>>? AgentRunnerOverride { get; set; }

    /// <summary>One shift per project at a time; a second trigger is turned away rather
    /// than double-driving the same working tree.</summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _shiftGates = new();

    public DarkFactoryEngine(
        DarkFactoryService dark, IGitService git, DarkFactoryLive live,
        GitHubConnectionService github, ILogger<DarkFactoryEngine> log)
    {
        _dark = dark;
        _git = git;
        _live = live;
        _github = github;
        _log = log;
    }

    /// <summary>Run one shift now. Called by the schedule loop and the Run now button.
    /// Returns the shift that was recorded (outcome "nothing" when the ladder was empty).</summary>
    public async Task<FactoryShift?> RunShiftAsync(
        string projectId, ShiftTrigger trigger, CancellationToken ct = default,
        DarkShiftStartIntent? startIntent = null)
    {
        var gate = _shiftGates.GetOrAdd(projectId, _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(TimeSpan.Zero, ct)) return null; // already running
        try
        {
            var project = _dark.RequireDark(projectId);
            var policy = _dark.RequirePolicy(projectId);
            // A stale schedule callback must see the current arm bit contending with
            // stop; without one, no stop request is the fail-closed absence test.
            if (trigger == ShiftTrigger.Scheduled)
            {
                if (!policy.Armed) return null;
                startIntent ??= new DarkShiftStartIntent(policy.StopRequestedAt);
            }
            // A rehearsal project is a rehearsal no matter which trigger starts it — Run
            // now must not quietly switch shifts on. Normalizing here stamps the record
            // and arms the engine's own no-merge backstop.
            var rehearsal = trigger == ShiftTrigger.Rehearsal || policy.Rehearsal;
            var shift = _dark.BeginShift(
                project, policy, rehearsal ? ShiftTrigger.Rehearsal : trigger, startIntent);
            if (shift is null) return null;

            void RecordAction(string action)
            {
                shift.Actions.Add(action);
                _dark.SaveShift(shift);
            }

            var failed = false;
            try
            {
                var baseBranch = await _git.ResolveBranchAsync(project.RepoPath, project.TargetBranch, ct);
                var discoveryAttempted = false;

                for (var slot = 0; slot < policy.JobsPerShift; slot++)
                {
                    ct.ThrowIfCancellationRequested();
                    policy = _dark.RequirePolicy(projectId);
                    if (StopRequested(policy, shift))
                    {
                        RecordAction("stopped: project disarmed");
                        break;
                    }

                    if (policy.ShiftBudgetTokens > 0 && shift.TokensSpent >= policy.ShiftBudgetTokens)
                    {
                        RecordAction($"stopped: shift token budget reached ({shift.TokensSpent:N0})");
                        break;
                    }
                    if (policy.ShiftBudgetUsd > 0 && shift.CostUsd >= policy.ShiftBudgetUsd)
                    {
                        RecordAction($"stopped: shift USD budget reached (${shift.CostUsd:0.00})");
                        break;
                    }
                    if (TotalBudgetExhausted(project, out var totalWhy))
                    {
                        RecordAction("stopped: " + totalWhy);
                        break;
                    }

                    var next = NextJob(policy);
                    if (next is null && !discoveryAttempted && SelfPromptDue(policy, _dark.Specs(projectId), DateTimeOffset.UtcNow))
                    {
                        discoveryAttempted = true;
                        try { await DiscoverAsync(project, policy, shift, ct); }
                        catch (FactoryPausedException ex)
                        {
                            RecordAction(ex.Message);
                            break;
                        }
                        policy = _dark.RequirePolicy(projectId);
                        next = NextJob(policy);
                    }
                    if (next is null)
                    {
                        if (slot == 0) RecordAction("nothing to do");
                        break;
                    }
                    var (kind, spec) = next.Value;

                    // TRUE one-spec-at-a-time: instead of one slot per STEP (which let the
                    // same spec be build at slot 5 and review at slot 7 — overlap, two
                    // agents in one working tree, the exact failure this engine exists to
                    // prevent), keep walking this spec forward until it lands in a human
                    // queue or continuous execution is off. A spec with no further engine
                    // job (Shipped/Rejected/NeedsYou) ends the loop naturally too.
                    var phase = 0;
                    while (phase < 20)
                    {
                        policy = _dark.RequirePolicy(projectId); // re-read; an operator may arm/disarm mid-spec
                        if (StopRequested(policy, shift)) break;
                        if (BudgetExhausted(project, policy, shift, out var why))
                        {
                            RecordAction("stopped: " + why);
                            break;
                        }
                        var kindNow = JobKind(spec);
                        if (kindNow is null) break;

                        var outcome = await RunJobAsync(kindNow, project, policy, spec, shift, baseBranch, rehearsal, ct);
                        if (!outcome.Ok) failed = true;
                        RecordAction($"{kindNow} #{spec.Number} → {outcome.Line}");

                        // Re-read: the job may have moved the stage (or escalated it), and
                        // a mid-spec shift of CONTINUOUS execution is the operator's way
                        // to end the run, so it is honored here, not only at the top.
                        spec = _dark.RequireSpec(spec.Id);
                        if (!outcome.Ok || !policy.ContinuousExecution || JobKind(spec) is null) break;
                        phase++;
                    }
                }

                shift.Status = failed ? "failed" : "completed";
            }
            catch (OperationCanceledException)
            {
                shift.Status = "failed";
                RecordAction("canceled");
                throw;
            }
            catch (Exception ex)
            {
                shift.Status = "failed";
                RecordAction("shift error: " + Clip(ex.Message, 200));
                _log.LogError(ex, "Dark factory shift failed for project {ProjectId}", projectId);
            }
            finally
            {
                shift.CompletedAt = DateTimeOffset.UtcNow;
                _dark.SaveShift(shift);
                AfterShift(projectId, shift);
            }
            return shift;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>"Check now" from the drawer or the card: run the check job for exactly one
    /// spec, ENTIRELY BY ITSELF — no other specs, no other backlog work, and no continuous
    /// loop. It runs in an ad-hoc, unarmed shift, and it holds the per-project gate so it
    /// never overlaps a running shift.</summary>
    public async Task<string> RunCheckNowAsync(string specId, CancellationToken ct = default)
    {
        var spec = _dark.RequireCheckable(specId);
        var project = _dark.RequireDark(spec.ProjectId);
        var policy = _dark.RequirePolicy(spec.ProjectId);

        // The same one-shift-at-a-time gate RunShiftAsync holds. Without it this could
        // write the same worktree a concurrent scheduled shift is grinding in.
        var gate = _shiftGates.GetOrAdd(spec.ProjectId, _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(TimeSpan.Zero, ct))
        {
            _dark.RecordEvent(spec, "info", "A shift is already running — it will pick this spec up itself");
            return "a shift is already running";
        }
        try
        {
            var shift = _dark.BeginShift(project, policy, ShiftTrigger.Manual);
            try
            {
                var baseBranch = await _git.ResolveBranchAsync(project.RepoPath, project.TargetBranch, ct);
                var (ok, line) = await RunJobAsync("check", project, policy, spec, shift, baseBranch, policy.Rehearsal, ct);
                shift.Status = ok ? "completed" : "failed";
                shift.Actions.Add($"check #{spec.Number} (by hand) → {line}");
                return line;
            }
            catch (Exception ex)
            {
                shift.Status = "failed";
                shift.Actions.Add($"check #{spec.Number} (by hand) → {Clip(ex.Message, 200)}");
                _log.LogError(ex, "Manual dark check failed for spec {SpecId}", specId);
                throw;
            }
            finally
            {
                shift.CompletedAt = DateTimeOffset.UtcNow;
                _dark.SaveShift(shift);
                AfterShift(project.Id, shift);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // BeginShift — or the check itself — has just failed. The caller is awaiting
            // THIS and logging the same thing, but the drawer renders the thread, not the
            // caller's toast — so without this the operator sees buttons that silently do
            // nothing.
            _dark.RecordEvent(spec, "error", "manual check could not start: " + Clip(ex.Message, 1000));
            if (spec.Stage != SpecStage.Shipped)
                _dark.MoveStage(spec, SpecStage.NeedsYou, spec.Step,
                    EscalationKind.StepFailed, Clip(ex.Message, 300));
            _log.LogError(ex, "Manual dark check could not start for spec {SpecId}", specId);
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Execute one step-job, record its side effects, and return an honest line.
    /// Any failure escalates the spec and records an audit event; apart from cancellation,
    /// the exception itself never aborts the whole shift.</summary>
    private async Task<(bool Ok, string Line)> RunJobAsync(
        string kind, FactoryProject project, FactoryDarkPolicy policy, FactorySpec spec,
        FactoryShift shift, string baseBranch, bool rehearsal, CancellationToken ct)
    {
        shift.JobsStarted++;
        _dark.SaveShift(shift);
        _live.StartJob(spec.Id, kind);
        try
        {
            var line = kind switch
            {
                "build"  => await BuildJobAsync(project, policy, spec, shift, baseBranch, ct),
                "check"  => await CheckJobAsync(project, policy, spec, shift, baseBranch, rehearsal, ct),
                "fix"    => await FixJobAsync(project, policy, spec, shift, baseBranch, ct),
                _        => await TriageJobAsync(project, policy, spec, shift, ct)
            };
            shift.JobsCompleted++;
            _dark.SaveShift(shift);
            _live.EndJob(spec.Id, line);
            return (true, line);
        }
        catch (OperationCanceledException)
        {
            _live.EndJob(spec.Id, "interrupted — queued to resume");
            RequeueInterrupted(spec);
            throw;
        }
        catch (FactoryPausedException ex)
        {
            _dark.RecordEvent(spec, "info", ex.Message);
            _live.EndJob(spec.Id, ex.Message);
            RequeueInterrupted(spec);
            return (true, ex.Message);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Dark factory job {Kind} failed for spec {SpecId}", kind, spec.Id);
            _dark.RecordEvent(spec, "error", $"{kind} failed: {Clip(ex.Message, 1000)}");
            // A spec that already reached merge is durable work; a late cleanup/notification
            // failure cannot be laundered into "needs you" and induce a blind re-merge.
            if (spec.Stage != SpecStage.Shipped)
                _dark.MoveStage(spec, SpecStage.NeedsYou, spec.Step,
                    EscalationKind.StepFailed, Clip(ex.Message, 300));
            _live.EndJob(spec.Id, "error: " + Clip(ex.Message, 120));
            return (false, "error: " + Clip(ex.Message, 200));
        }
    }

    private void AfterShift(string projectId, FactoryShift shift)
    {
        _dark.MutatePolicy(projectId, policy =>
        {
            policy.ConsecutiveFailedShifts = shift.Status == "failed"
                ? policy.ConsecutiveFailedShifts + 1 : 0;

            string? autoStop = null;
            if (policy.ConsecutiveFailedShifts >= policy.MaxConsecutiveFailedShifts)
                autoStop = $"{policy.ConsecutiveFailedShifts} consecutive failed shifts";
            var queued = _dark.Specs(projectId, SpecStage.NeedsYou).Count;
            if (queued >= policy.MaxNeedsYou)
                autoStop = $"{queued} specs waiting on you";
            // A project-wide budget is a real stop, not just a per-shift one: once it is
            // exhausted the line disarms instead of recording clean shifts that can do nothing.
            var project = _dark.RequireDark(projectId);
            if (TotalBudgetExhausted(project, out var totalWhy))
                autoStop = totalWhy;

            if (autoStop is not null && policy.Armed)
            {
                policy.Armed = false;
                policy.ForceArmed = false;
                policy.StoppedReason = autoStop;
                shift.Actions.Add("line auto-stopped: " + autoStop);
                _dark.SaveShift(shift);
            }
        });
    }

    /// <summary>Whether the project's overall budget — its own usage cap plus everything
    /// the factory has spent on its specs — has been spent. Lifetime cost is never reset,
    /// so once this is true it stays true and the line cannot come back up on its own.</summary>
    private bool TotalBudgetExhausted(FactoryProject project, out string why)
    {
        project = _dark.RequireDark(project.Id);
        why = "";
        var specs = _dark.Specs(project.Id);
        var policy = _dark.RequirePolicy(project.Id);
        if (project.UsageLimitTokens > 0
            && specs.Sum(s => s.TokensSpent) + policy.SelfPromptTokensSpent >= project.UsageLimitTokens)
        {
            why = "total token budget exhausted";
            return true;
        }
        if (project.UsageLimitUsd > 0
            && specs.Sum(s => s.CostUsd) + policy.SelfPromptCostUsd >= project.UsageLimitUsd)
        {
            why = "total USD budget exhausted";
            return true;
        }
        return false;
    }

    /// <summary>Pick the next job down the priority ladder. "Finish what was started
    /// first" reorders, it does not drop: fixes and checks are the floor.</summary>
    private (string Kind, FactorySpec Spec)? NextJob(FactoryDarkPolicy policy)
    {
        // However the operator arranged the rest of the ladder, unfinished work comes
        // before NEW work — starting things is the one thing the factory must never beat
        // finishing them at.
        IEnumerable<string> order = policy.FinishInFlightFirst
            ? new[] { "fix", "check" }.Concat(policy.PriorityLadder).Distinct()
            : policy.PriorityLadder;

        foreach (var kind in order)
        {
            FactorySpec? spec = kind switch
            {
                "fix"   => _dark.Specs(policy.ProjectId, SpecStage.InProgress)
                              .FirstOrDefault(s => s.Step == SpecStep.Fix),
                "check" => _dark.Specs(policy.ProjectId, SpecStage.NeedsReview).FirstOrDefault(),
                "build" => _dark.Specs(policy.ProjectId, SpecStage.Accepted).FirstOrDefault(),
                "triage" => _dark.Specs(policy.ProjectId, SpecStage.Inbox).FirstOrDefault(),
                _ => null
            };
            if (spec is not null) return (kind, spec);
        }
        return null;
    }

    /// <summary>Which job kind a spec's CURRENT position calls for, or null when the spec
    /// has reached a human/terminal queue. This is what lets one spec be walked forward
    /// to completion instead of being parked one step per shift.</summary>
    internal static string? JobKind(FactorySpec spec) => (spec.Stage, spec.Step) switch
    {
        (SpecStage.Inbox, _) => "triage",
        (SpecStage.Accepted, _) => "build",
        (SpecStage.InProgress, SpecStep.Fix) => "fix",
        (SpecStage.NeedsReview, _) => "check",
        _ => null
    };

    /// <summary>A cancelled or budget-paused job re-enters the ladder on the next shift
    /// rather than sitting in InProgress half-claimed.</summary>
    private void RequeueInterrupted(FactorySpec spec)
    {
        if (spec.Stage == SpecStage.InProgress &&
            spec.Step is SpecStep.Plan or SpecStep.Build or SpecStep.Test)
        {
            _dark.MoveStage(spec, SpecStage.Accepted, spec.Step);
        }
    }

    /// <summary>Disarming is "stop after the current job", but it must not swallow the
    /// stop request that was sent while a shift was already running. The stop timestamp
    /// doubles as the start intent of the scheduled shift that had not claimed it yet.</summary>
    internal static bool StopRequested(FactoryDarkPolicy policy, FactoryShift shift)
        => (shift.RequiresArmed && !policy.Armed)
           || (policy.StopRequestedAt is { } stopAt && stopAt >= shift.StartedAt);

    /// <summary>Whether the shift or project budget is spent. Codex reports no USD cost, so
    /// a USD-only budget cannot bound it and counts as exhausted.</summary>
    private bool BudgetExhausted(FactoryProject project, FactoryDarkPolicy policy, FactoryShift shift, out string why)
    {
        project = _dark.RequireDark(project.Id);
        why = "";
        if (policy.StepRoutes.Any(r => r.Agent == "codex") &&
            project.UsageLimitTokens <= 0 && policy.ShiftBudgetTokens <= 0 &&
            (project.UsageLimitUsd > 0 || policy.ShiftBudgetUsd > 0))
        { why = "Codex does not report USD cost; configure a token budget to bound execution"; return true; }
        if (policy.ShiftBudgetTokens > 0 && shift.TokensSpent >= policy.ShiftBudgetTokens)
        { why = "shift token budget reached"; return true; }
        if (policy.ShiftBudgetUsd > 0 && shift.CostUsd >= policy.ShiftBudgetUsd)
        { why = "shift USD budget reached"; return true; }
        return TotalBudgetExhausted(project, out why);
    }

    // ── Self-prompting discovery ───────────────────────────────────────────

    /// <summary>Whether an armed project should ask its selected model to look for one
    /// high-confidence improvement. Cadence is durable, discovery only runs when no open
    /// work remains, and the daily cap bounds fan-out.</summary>
    internal static bool SelfPromptDue(FactoryDarkPolicy policy, IReadOnlyList<FactorySpec> specs, DateTimeOffset now)
    {
        if (!policy.SelfPromptEnabled) return false;
        if (policy.LastSelfPromptAt is { } last &&
            now - last < TimeSpan.FromMinutes(policy.SelfPromptIntervalMinutes)) return false;
        if (specs.Any(s => s.Stage is not (SpecStage.Shipped or SpecStage.Rejected)))
            return false;
        return specs.Count(s => s.Source == "factory" && s.CreatedAt >= now.AddDays(-1)) < policy.SelfPromptMaxPerDay;
    }

    private async Task DiscoverAsync(
        FactoryProject project, FactoryDarkPolicy policy, FactoryShift shift, CancellationToken ct)
    {
        policy = _dark.MutatePolicy(project.Id, current => current.LastSelfPromptAt = DateTimeOffset.UtcNow);
        var prior = _dark.Specs(project.Id);
        var mission = ReadGuidanceContent(project.Id, "MISSION.md");
        if (string.IsNullOrWhiteSpace(mission) && string.IsNullOrWhiteSpace(policy.SelfPromptGoal))
        {
            shift.Actions.Add("discovery skipped: write a mission or an improvement goal first");
            _dark.SaveShift(shift);
            return;
        }
        const string DiscoveryContract =
            "{\"decision\":\"propose|none\",\"title\":\"short task title\"," +
            "\"brief\":\"bounded implementation and measurable acceptance criteria\"," +
            "\"evidence\":\"concrete file paths and observed behavior supporting the task\"," +
            "\"key\":\"stable-short-identity-for-this-problem\"}";
        var prompt = $"""
Inspect this repository as the discovery agent for a software factory. Do not edit files.
Identify at most ONE small, valuable, verifiable improvement supported by actual code,
failing checks, or an unfinished requirement. Stay inside the mission and operator goal.
Never invent busywork, repeat an existing/rejected task, modify governance, or request deployments.
If no concrete improvement is warranted, return decision none. You may always do nothing.

MISSION:
{Clip(mission, 6000)}
OPERATOR GOAL:
{Clip(policy.SelfPromptGoal, 4000)}
FACTORY RULES:
{Clip(ReadGuidanceContent(project.Id, "FACTORY_RULES.md"), 4000)}
PROTECTED PATHS: {string.Join(", ", policy.Perimeter)}
EXISTING TASKS (do not duplicate):
{string.Join("\n", prior.OrderByDescending(s => s.Number).Take(80).Select(s => $"#{s.Number} [{s.Stage}] {s.Title}"))}

Return a single JSON object, no markdown:
{DiscoveryContract}
""";
        var run = await RunAgentAsync(Route(policy, "triage"), prompt, project.RepoPath,
            ShortStep, new FactorySpec { ProjectId = project.Id }, shift, ct);
        // The long agent invocation belongs to the start epoch. If the operator disarms or
        // changes discovery while it runs, the result is discarded under the normal write
        // guard rather than promoted by a callback with a stale snapshot.
        var current = _dark.RequirePolicy(project.Id);
        if (StopRequested(current, shift) || !current.SelfPromptEnabled
            || current.SelfPromptGoal != policy.SelfPromptGoal)
        {
            shift.Actions.Add("discovery result discarded: operator stopped or changed discovery");
            _dark.SaveShift(shift);
            return;
        }
        DiscoveryCandidate? candidate;
        try { candidate = ParseDiscovery(run.Text); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            shift.Actions.Add("discovery: no decision — " + ex.Message);
            _dark.SaveShift(shift);
            return;
        }
        if (candidate is null) shift.Actions.Add("discovery: no actionable improvement found");
        else if (prior.Any(s => string.Equals(s.Title.Trim(), candidate.Title, StringComparison.OrdinalIgnoreCase) ||
            (s.Source == "factory" && s.SourceRef == candidate.Key)))
            shift.Actions.Add("discovery: skipped duplicate '" + candidate.Title + "'");
        else
        {
            var spec = _dark.FileSpec(project.Id, candidate.Title,
                candidate.Brief + "\n\nDiscovery evidence:\n" + candidate.Evidence,
                priority: null, source: "factory", sourceRef: candidate.Key);
            _dark.RecordEvent(spec, "info", "Self-prompted from the project mission and repository evidence");
            shift.Actions.Add($"discovery filed #{spec.Number}: {spec.Title}");
        }
        _dark.SaveShift(shift);
    }

    /// <summary>Strict structural contract for brainstormed work. Free-form agent prose can
    /// never file a task: absence, missing evidence, or an oversized title is "no decision".</summary>
    internal sealed record DiscoveryCandidate(string Title, string Brief, string Evidence, string Key);
    internal static DiscoveryCandidate? ParseDiscovery(string text)
    {
        using var document = JsonDocument.Parse(text.Trim());
        var root = document.RootElement;
        string Field(string name) => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()?.Trim() ?? "" : "";
        if (Field("decision") == "none") return null;
        var candidate = new DiscoveryCandidate(Field("title"), Field("brief"), Field("evidence"), Field("key"));
        if (Field("decision") != "propose" || candidate.Title.Length is < 4 or > 200
            || candidate.Brief.Length < 20 || candidate.Evidence.Length < 10 || candidate.Key.Length is < 3 or > 160)
            throw new InvalidOperationException("Discovery returned an incomplete task; nothing was filed.");
        return candidate;
    }

    // ── Step: triage ────────────────────────────────────────────────────────

    private async Task<string> TriageJobAsync(
        FactoryProject project, FactoryDarkPolicy policy, FactorySpec spec, FactoryShift shift,
        CancellationToken ct)
    {
        _dark.MoveStage(spec, SpecStage.Inbox, SpecStep.Triage);

        var route = Route(policy, "triage");
        var mission = ReadGuidanceContent(project.Id, "MISSION.md");
        var prompt = $"""
You are the triage step of an autonomous software factory for this repository.
Judge ONE incoming spec against the project's mission. Do not edit any files.

MISSION.md (goals and non-goals — the source of truth for scope):
{Clip(mission, 6000)}

SPEC #{spec.Number}: {spec.Title}
{Clip(spec.Brief, 4000)}

Decide:
- accept — in scope and buildable as one bounded change. Assign a priority.
- reject — out of scope per the mission's non-goals, or already done. {(policy.TriageMayReject ? "" : "(Rejection is disabled for this project — prefer accept or split.)")}
- split — in scope but too large for one autonomous change; it should be split first.

Reply with EXACTLY these lines and nothing else:
DECISION: accept|reject|split
PRIORITY: 1|2|3
REASON: <one sentence>
""";
        var run = await RunAgentAsync(route, prompt, project.RepoPath, ShortStep, spec, shift, ct);

        var decision = Match(run.Text, @"(?m)^DECISION:\s*(accept|reject|split)\s*$")
            ?.ToLowerInvariant();
        if (decision is null)
            throw new InvalidOperationException("Triage did not return an explicit decision; task was not accepted.");
        var priority = int.TryParse(Match(run.Text, @"PRIORITY:\s*([123])"), out var p) ? p : 2;
        var reason = Match(run.Text, @"REASON:\s*(.+)") ?? "";

        if (decision == "reject" && !policy.TriageMayReject)
            decision = "accept";

        switch (decision)
        {
            case "reject":
                _dark.MoveStage(spec, SpecStage.Rejected, SpecStep.None, EscalationKind.None, reason);
                return "rejected — " + Clip(reason, 120);
            case "split":
                _dark.MoveStage(spec, SpecStage.NeedsYou, SpecStep.None, EscalationKind.SplitSuggested, reason);
                return "split suggested — " + Clip(reason, 120);
            default:
                spec.Priority = priority;
                _dark.MoveStage(spec, SpecStage.Accepted, SpecStep.None);
                return $"accepted · P{priority}";
        }
    }

    // ── Step: build (plan → implement) ──────────────────────────────────────

    private async Task<string> BuildJobAsync(
        FactoryProject project, FactoryDarkPolicy policy, FactorySpec spec, FactoryShift shift,
        string baseBranch, CancellationToken ct)
    {
        // One isolated worktree per spec, on its own branch off the target branch.
        if (string.IsNullOrEmpty(spec.Branch))
        {
            spec.Branch = $"{project.FactoryBranchPrefix}/spec-{spec.Number}";
            spec.WorktreePath = WorktreePath(project.Id, spec.Number);
            _dark.SaveSpec(spec);
            await _github.NotifyStartedAsync(spec, ct);
        }
        await _git.CreateOrAttachWorktreeAsync(project.RepoPath, spec.WorktreePath, spec.Branch, baseBranch, ct);

        var rules = ReadGuidanceContent(project.Id, "FACTORY_RULES.md");

        // A failed CLI run may have stored its own error text as "the plan", and a worktree
        // is reused on re-queue — never serve a stored error string back to the builder as
        // if it were a plan.
        if (!string.IsNullOrWhiteSpace(spec.PlanText) && LooksLikeCliError(spec.PlanText, ""))
        {
            _dark.RecordEvent(spec, "info", "Discarded a stored plan that was a CLI error — replanning");
            spec.PlanText = "";
            _dark.SaveSpec(spec);
        }

        // ── Plan (skipped if a plan already exists, e.g. re-queued after a fix) ──
        if (string.IsNullOrWhiteSpace(spec.PlanText))
        {
            _dark.MoveStage(spec, SpecStage.InProgress, SpecStep.Plan);
            var planRoute = Route(policy, "plan");
            var planPrompt = $"""
You are the planning step of an autonomous software factory working in this repository.
Produce a concrete implementation plan for ONE bounded change. Do not edit any files yet.

FACTORY_RULES.md (boundaries for unsupervised work — obey them):
{Clip(rules, 4000)}

SPEC #{spec.Number}: {spec.Title}
{Clip(spec.Brief, 4000)}

Investigate the codebase as needed, then reply with a short plan: the files you will
touch, the change in each, and how it will be verified. Keep it to one coherent slice.
""";
            var plan = await RunAgentAsync(planRoute, planPrompt, spec.WorktreePath, ShortStep, spec, shift, ct);
            spec.PlanText = Clip(plan.Text, 12000);
            _dark.SaveSpec(spec);
            _dark.RecordEvent(spec, "step", "Plan written");

            // At L3 the operator approves plans before anything is built.
            if ((spec.Autonomy ?? policy.Autonomy) == AutonomyLevel.L3)
            {
                _dark.MoveStage(spec, SpecStage.NeedsYou, SpecStep.None, EscalationKind.ApprovePlan,
                    "L3 — approve the plan before it builds");
                return "plan awaiting approval";
            }
        }

        // ── Build ──
        _dark.MoveStage(spec, SpecStage.InProgress, SpecStep.Build);
        var buildRoute = Route(policy, "build");
        var buildPrompt = $"""
You are the build step of an autonomous software factory. Implement the plan below in
this working tree. Edit files directly. Keep the change to one coherent slice; do not
expand scope. Never edit a test to make it pass.

FACTORY_RULES.md (boundaries — obey them):
{Clip(rules, 4000)}

SPEC #{spec.Number}: {spec.Title}
{Clip(spec.Brief, 3000)}

PLAN:
{Clip(spec.PlanText, 8000)}

When you are done, reply with a short summary of what you changed.
""";
        var build = await RunAgentAsync(buildRoute, buildPrompt, spec.WorktreePath, LongStep, spec, shift, ct);
        spec.BuildSummary = Clip(build.Text, 8000);

        var committed = await _git.StageAndCommitAsync(spec.WorktreePath,
            $"factory: spec #{spec.Number} — {spec.Title}", ct);
        if (!committed && await _git.CommitsAheadAsync(spec.WorktreePath, baseBranch, ct) == 0)
        {
            _dark.MoveStage(spec, SpecStage.NeedsYou, SpecStep.None, EscalationKind.StepFailed,
                "The builder produced no changes");
            return "no changes produced";
        }

        // Perimeter: never silently "fix" a violation by branching around it.
        if (await EnforcePerimeterAsync(policy, spec, baseBranch, ct))
            return "PERIMETER violation — escalated";

        // ── Test ──
        _dark.MoveStage(spec, SpecStage.InProgress, SpecStep.Test);
        var checks = policy.Checks.Where(c => c.Enabled && !c.ValidatorOnly && c.Command.Length > 0).ToList();
        foreach (var check in checks)
        {
            var outcome = await RunSpecShellAsync(spec, check.Name, check.Command, spec.WorktreePath,
                CommandStep, ct, shift);
            _dark.RecordEvent(spec, "gate", $"{check.Name}: exit {outcome.ExitCode}{(outcome.TimedOut ? " (timeout)" : "")}");
            if (!outcome.Ok)
            {
                // One bounded repair pass against the failing output, then re-test and
                // only then escalate. An infinite build↔fix loop is the failure mode.
                var repairPrompt = $"""
The {check.Name} check failed in this working tree. Fix ONLY what the failure shows;
never edit a test to make it pass. Never expand scope.

Command: {check.Command}
Output (clipped):
{ClipOutput(outcome.StdOut + "\n" + outcome.StdErr, 6000)}
""";
                await RunAgentAsync(Route(policy, "test"), repairPrompt, spec.WorktreePath, LongStep, spec, shift, ct);
                await _git.StageAndCommitAsync(spec.WorktreePath, $"factory: spec #{spec.Number} — fix {check.Name}", ct);
                var retry = await RunSpecShellAsync(spec, check.Name + " (rerun)", check.Command, spec.WorktreePath,
                    CommandStep, ct, shift);
                if (!retry.Ok)
                {
                    _dark.MoveStage(spec, SpecStage.NeedsYou, SpecStep.None, EscalationKind.StepFailed,
                        check.Name + " still failing after one repair pass");
                    return check.Name + " failing — escalated";
                }
            }
        }

        // ── Perimeter re-check after the repair commits, then into review ──
        if (await EnforcePerimeterAsync(policy, spec, baseBranch, ct))
            return "PERIMETER violation — escalated";

        _dark.MoveStage(spec, SpecStage.NeedsReview, SpecStep.Validate);
        return "built — needs review";
    }

    // ── Step: independent validation ────────────────────────────────────────

    private async Task<string> CheckJobAsync(
        FactoryProject project, FactoryDarkPolicy policy, FactorySpec spec, FactoryShift shift,
        string baseBranch, bool rehearsal, CancellationToken ct)
    {
        if (spec.Step == SpecStep.Merge)
            return await MergeAsync(project, policy, spec, baseBranch, rehearsal, shift, ct);

        if (string.IsNullOrWhiteSpace(policy.GateCommand))
        {
            _dark.MoveStage(spec, SpecStage.NeedsYou, SpecStep.Validate,
                EscalationKind.StepFailed, "Set a deterministic gate command before validation and merge can proceed");
            return "gate required — waiting for configuration";
        }

        // Validation executes a sealed revision in a separate lane. Commands must not mutate
        // the source they are judging; an uncommitted difference is therefore a hard stop
        // rather than something to commit inside the validator lane.
        if (await _git.IsDirtyAsync(spec.WorktreePath, ct))
            throw new InvalidOperationException(
                "The validation lane has uncommitted changes; preserve and inspect them before retrying.");

        // Validate the integrated target, not a builder snapshot. Integration must happen
        // before the perimeter, diff, validator, and gate work so the reviewed tree is the
        // one merge can later publish.
        var targetHead = await RefShaAsync(project.RepoPath, baseBranch, ct);
        var integrated = await _git.MergeIntoWorktreeAsync(spec.WorktreePath, targetHead, ct);
        if (!integrated.Merged)
        {
            if (integrated.Conflicted) await _git.AbortMergeAsync(spec.WorktreePath, ct);
            throw new InvalidOperationException(
                "Cannot integrate the latest target before validation: " + integrated.Detail);
        }
        if (await EnforcePerimeterAsync(policy, spec, baseBranch, ct))
            return "PERIMETER violation — escalated";
        // Fail current-epoch evidence closed while the revision is mutable. If validation
        // is interrupted after this point, a later identical HEAD and gate command must
        // rerun instead of inheriting a prior pass.
        spec.GateExitCode = -1;
        spec.GateOutput = "";
        spec.ValidatedHead = "";
        spec.ValidatedGateCommand = "";
        spec.ValidatedTargetHead = "";
        _dark.SaveSpec(spec);

        // The reviewed revision is fixed before any validator can be influenced by the
        // generator. Any subsequent tree mutation must publish a new revision and therefore
        // forces a fresh diff, validator epoch, gate, and merge decision.
        var reviewHead = await _git.HeadShaAsync(spec.WorktreePath, ct);

        var diff = await _git.DiffAsync(spec.WorktreePath, baseBranch, ct);
        if (string.IsNullOrWhiteSpace(diff))
        {
            _dark.MoveStage(spec, SpecStage.NeedsYou, SpecStep.None, EscalationKind.StepFailed,
                "Nothing to review — the branch has no diff");
            return "empty diff — escalated";
        }

        var route = Route(policy, "validate");
        var holdouts = _dark.Holdouts(project.Id);
        var holdoutText = holdouts.Count == 0
            ? "(none)"
            : string.Join("\n\n", holdouts.Select((h, i) =>
                $"SCENARIO {i + 1} — {h.Title}\n{Clip(h.Content, 2000)}"));
        var prompt = $"""
You are the independent validator of an autonomous software factory. A separate builder
produced the change below. You have NOT seen its plan or notes, and must not look for
them. Review the diff with a critical eye, then check the holdout scenarios against the
actual code in this working tree (read files and run commands as needed to verify).
Do not edit or commit files. Report required changes as findings for a separate fixer.

SPEC #{spec.Number}: {spec.Title}
{Clip(spec.Brief, 3000)}

HOLDOUT SCENARIOS (success criteria written before the work — judge each one):
{holdoutText}

DIFF (clipped):
{Clip(diff, 40000)}

Reply with EXACTLY this shape:
VERDICT: approve|needs_fix
FINDINGS:
<numbered findings; for needs_fix, each finding must be concrete and actionable.
For approve, state what you verified per scenario.>
""";
        var run = await RunAgentAsync(route, prompt, spec.WorktreePath, ValidateStep, spec, shift, ct);
        spec.ValidatorVerdict = Clip(run.Text, 12000);
        _dark.SaveSpec(spec);

        var verdict = Match(run.Text, @"(?m)^VERDICT:\s*(approve|needs_fix)\s*$")?.ToLowerInvariant() ?? "needs_fix";
        _dark.RecordEvent(spec, "step", "Validator verdict: " + verdict);

        if (verdict == "approve")
        {
            foreach (var check in policy.Checks.Where(c =>
                         c.Enabled && c.ValidatorOnly && c.Command.Length > 0 &&
                         c.Kind is not ("deterministic_gate" or "holdouts")))
            {
                var validatorCheck = await RunSpecShellAsync(
                    spec, check.Name, check.Command, spec.WorktreePath, CommandStep, ct, shift);
                _dark.RecordEvent(spec, "gate", $"{check.Name}: exit {validatorCheck.ExitCode}{(validatorCheck.TimedOut ? " (timeout)" : "")}");
                if (!validatorCheck.Ok)
                {
                    verdict = "needs_fix";
                    spec.ValidatorVerdict += "\n\n" + check.Name + " failed:\n" +
                        ClipOutput(validatorCheck.StdOut + "\n" + validatorCheck.StdErr, 4000);
                    _dark.SaveSpec(spec);
                    break;
                }
            }
        }

        // The deterministic gate is what actually decides. An "approve" with a red gate
        // is corrected here — the independent validator is a second opinion, not the
        // authority, and the repo's own test suite is the authority.
        if (verdict == "approve" && !string.IsNullOrWhiteSpace(policy.GateCommand))
        {
            var gate = await RunSpecShellAsync(spec, "deterministic gate", policy.GateCommand, spec.WorktreePath,
                CommandStep, ct, shift);
            spec.GateExitCode = gate.TimedOut ? 124 : gate.ExitCode;
            spec.GateOutput = ClipOutput(gate.StdOut + "\n" + gate.StdErr, 8000);
            _dark.SaveSpec(spec);
            var line = LastMeaningfulLine(spec.GateOutput);
            _dark.RecordEvent(spec, "gate", $"Deterministic gate: exit {spec.GateExitCode}" +
                (gate.Ok || line.Length == 0 ? "" : " — " + line));
            if (!gate.Ok) verdict = "needs_fix";
        }

        if (verdict != "approve")
        {
            _dark.MoveStage(spec, SpecStage.InProgress, SpecStep.Fix);
            return spec.GateExitCode > 0 ? $"gate exit {spec.GateExitCode} — needs fix" : "needs fix";
        }

        // A validator/gate may not smuggle in an edit after its own revision was reviewed.
        // If it did, another epoch is mandatory rather than passing on old evidence.
        if (await _git.IsDirtyAsync(spec.WorktreePath, ct)
            || reviewHead != await _git.HeadShaAsync(spec.WorktreePath, ct))
            throw new InvalidOperationException(
                "Validation changed the reviewed revision; independent review must run again on a clean lane.");

        // Bind merge authority to exact validated evidence.
        spec.ValidatedHead = reviewHead;
        spec.ValidatedGateCommand = policy.GateCommand;
        spec.ValidatedTargetHead = targetHead;
        _dark.SaveSpec(spec);

        // L4Plus merges automatically; rehearsal forces everything short of the merge.
        if ((spec.Autonomy ?? policy.Autonomy) == AutonomyLevel.L4Plus && !rehearsal)
            return await MergeAsync(project, policy, spec, baseBranch, rehearsal, shift, ct);

        _dark.MoveStage(spec, SpecStage.NeedsYou, SpecStep.None, EscalationKind.ApproveMerge,
            rehearsal ? "Rehearsal — validation green; merge stays disabled, the diff is on the branch"
                      : "Validation green — approve the merge");
        return rehearsal ? "green (rehearsal — not merged)" : "green — merge awaiting approval";
    }

    // ── Step: fix ───────────────────────────────────────────────────────────

    private async Task<string> FixJobAsync(
        FactoryProject project, FactoryDarkPolicy policy, FactorySpec spec, FactoryShift shift,
        string baseBranch, CancellationToken ct)
    {
        var route = Route(policy, "fix");
        if (spec.FixRounds >= route.Tries)
        {
            var detail = spec.GateExitCode > 0
                ? $"the deterministic gate is still failing (exit {spec.GateExitCode})"
                : "the validator is still finding issues";
            _dark.MoveStage(spec, SpecStage.NeedsYou, SpecStep.None, EscalationKind.StepFailed,
                $"Not green after {spec.FixRounds} fix round{(spec.FixRounds == 1 ? "" : "s")} — {detail}");
            return "stuck — escalated";
        }
        spec.FixRounds++;
        spec.StepAttempts++;
        _dark.SaveSpec(spec);

        var rules = ReadGuidanceContent(project.Id, "FACTORY_RULES.md");
        var prompt = $"""
You are the fix step of an autonomous software factory. An independent validator reviewed
your team's change and found issues. Address the findings below in this working tree.
Fix ONLY what the findings show; never edit a test to make it pass; never expand scope.

FACTORY_RULES.md (boundaries — obey them):
{Clip(rules, 3000)}

SPEC #{spec.Number}: {spec.Title}

VALIDATOR FINDINGS:
{Clip(spec.ValidatorVerdict, 8000)}
{(spec.GateExitCode > 0 ? $"\nDETERMINISTIC GATE (exit {spec.GateExitCode}) — its exit code, not any verdict, decides the merge:\n{ClipOutput(spec.GateOutput, 4000)}" : "")}

When done, reply with a short summary of what you fixed. If nothing here is actually
broken by this change — a flaky or environmental failure, say — do NOT edit anything;
say so plainly and name the evidence, so the operator gets a real answer instead of
another round.
""";
        var run = await RunAgentAsync(route, prompt, spec.WorktreePath, LongStep, spec, shift, ct);
        spec.BuildSummary = Clip(spec.BuildSummary + "\n\nFix: " + run.Text, 8000);

        var committed = await _git.StageAndCommitAsync(spec.WorktreePath,
            $"factory: spec #{spec.Number} — address review", ct);
        if (!committed)
        {
            _dark.RecordEvent(spec, "info", "The fix step changed nothing — re-validating the branch as it stands");
        }
        if (await EnforcePerimeterAsync(policy, spec, baseBranch, ct))
            return "PERIMETER violation — escalated";

        _dark.MoveStage(spec, SpecStage.NeedsReview, SpecStep.Validate);
        return "fixed — back to review";
    }

    // ── Step: merge ─────────────────────────────────────────────────────────

    private async Task<string> MergeAsync(
        FactoryProject project, FactoryDarkPolicy policy, FactorySpec spec, string baseBranch,
        bool rehearsal, FactoryShift shift, CancellationToken ct)
    {
        // Hard backstop: no project may ever merge on itself under rehearsal. Re-read the
        // policy because a rehearsal/approval-mode change may have landed while the lane
        // was validating.
        policy = _dark.RequirePolicy(project.Id);
        if (rehearsal || policy.Rehearsal)
        {
            _dark.MoveStage(spec, SpecStage.NeedsYou, SpecStep.None, EscalationKind.ApproveMerge,
                "Rehearsal — merge stays disabled");
            return "rehearsal — not merged";
        }

        policy = _dark.RequirePolicy(project.Id);
        // Re-check the merge gate at merge time with the currently reloaded policy —
        // arming/approval changes might have landed during the validation lane.
        if (string.IsNullOrWhiteSpace(policy.GateCommand))
        {
            _dark.MoveStage(spec, SpecStage.NeedsYou, SpecStep.Validate,
                EscalationKind.StepFailed, "A deterministic gate is required before merging");
            return "merge blocked — gate required";
        }

        if (StopRequested(policy, shift))
        {
            _dark.MoveStage(spec, SpecStage.NeedsReview, SpecStep.Validate);
            return "project disarmed — merge deferred";
        }
        if (spec.Step != SpecStep.Merge && (spec.Autonomy ?? policy.Autonomy) != AutonomyLevel.L4Plus)
        {
            _dark.MoveStage(spec, SpecStage.NeedsYou, SpecStep.None, EscalationKind.ApproveMerge,
                "Approval mode changed — approve this merge");
            return "merge awaiting approval";
        }

        // Crash recovery entry: the reviewed tree must have committed all work by validation.
        // Never commit after the independent epoch and merge that unreviewed revision.
        if (await _git.IsDirtyAsync(spec.WorktreePath, ct))
            throw new InvalidOperationException(
                "The reviewed lane changed after validation; cannot merge uncommitted work.");

        var head = await _git.HeadShaAsync(spec.WorktreePath, ct);
        var targetHead = await RefShaAsync(project.RepoPath, baseBranch, ct);
        if (!ValidationCurrent(spec, policy, head, targetHead))
        {
            _dark.MoveStage(spec, SpecStage.NeedsReview, SpecStep.Validate);
            return "revision, target, or gate changed — revalidating before merge";
        }
        if (await EnforcePerimeterAsync(policy, spec, baseBranch, ct))
            return "PERIMETER violation — merge blocked";

        // Serialize the exact revision authorized by the validator in the target lane.
        // The captured pair turns any later HEAD, gate, or target change into fail-closed
        // revalidation instead of a second agent invocation during publication.
        var merge = await _git.MergeAsync(project.RepoPath, spec.Branch,
            expectedTargetHead: spec.ValidatedTargetHead,
            expectedSourceHead: spec.ValidatedHead,
            ct: ct, squash: false,
            message: $"factory: spec #{spec.Number} — {spec.Title}",
            expectedBranch: baseBranch);
        if (!merge.Merged)
        {
            _dark.RecordEvent(spec, "error", "Merge failed: " + Clip(merge.Detail, 500));
            _dark.MoveStage(spec, SpecStage.NeedsYou, SpecStep.Merge, EscalationKind.StepFailed,
                Clip(merge.Detail, 1600));
            return merge.Conflicted ? "merge conflict — escalated" : "merge failed — escalated";
        }
        _dark.RecordEvent(spec, "info", "Merged into " + baseBranch);

        if (project.AutoDeleteBranches)
        {
            try
            {
                await _git.RemoveWorktreeAsync(project.RepoPath, spec.WorktreePath, ct);
                await _git.DeleteBranchAsync(project.RepoPath, spec.Branch, ct);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Cleanup failed for spec {SpecId}", spec.Id);
            }
        }

        _dark.MoveStage(spec, SpecStage.Shipped, SpecStep.None);
        await _github.NotifyShippedAsync(spec, baseBranch, ct);

        // Merged ≠ shipped, but it does not have to mean "and now a human deploys": with a
        // deploy command configured the factory closes the loop itself. A deploy failure
        // does NOT sink the spec — the merge is durable and undoable; the failure is
        // recorded and retryable from the drawer.
        if (policy.DeliveryMode == DeliveryMode.Deploy && !string.IsNullOrWhiteSpace(policy.DeployCommand))
        {
            var deploy = await RunSpecShellAsync(spec, "deploy", policy.DeployCommand, project.RepoPath,
                TimeSpan.FromMinutes(30), ct, shift);
            _dark.RecordEvent(spec, deploy.Ok ? "info" : "error",
                $"Deploy after merge: exit {deploy.ExitCode}{(deploy.TimedOut ? " (timeout)" : "")}\n"
                + ClipOutput(deploy.StdOut + "\n" + deploy.StdErr, 4000));
            if (deploy.Ok)
            {
                spec.DeployedAt = DateTimeOffset.UtcNow;
                _dark.SaveSpec(spec);
                return "merged — deployed";
            }
            return $"merged — deploy exited {deploy.ExitCode} (retry from the drawer)";
        }
        return "merged — shipped";
    }

    /// <summary>A deterministic gate is not transitive between different source revisions
    /// or different mutable target refs. Merge requires exact current evidence.</summary>
    internal static bool ValidationCurrent(FactorySpec spec, FactoryDarkPolicy policy, string head, string targetHead)
        => spec.GateExitCode == 0 && head.Length > 0 && targetHead.Length > 0
           && spec.ValidatedHead == head && spec.ValidatedTargetHead == targetHead && !string.IsNullOrWhiteSpace(policy.GateCommand)
           && spec.ValidatedGateCommand == policy.GateCommand;

    // ── Perimeter ───────────────────────────────────────────────────────────

    /// <summary>Fail closed when a committed diff cannot be read: a Git failure must never
    /// look like a clean PERIMETER check. Uncommitted files are handled separately by the
    /// validator's explicit clean-tree gate.</summary>
    internal static async Task<IReadOnlyList<string>> CommittedPathsAsync(
        string worktree, string baseBranch, CancellationToken ct = default)
    {
        var outcome = await ProcessRunner.RunAsync("git",
            ["diff", "--name-only", "--no-renames", "-z", $"{baseBranch}...HEAD", "--"], worktree, cancellationToken: ct);
        if (!outcome.Ok)
            throw new InvalidOperationException("Could not verify the committed perimeter: " + Clip(outcome.StdErr, 300));
        return outcome.StdOut.Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    private static async Task<string> RefShaAsync(string repo, string reference, CancellationToken ct)
    {
        var o = await ProcessRunner.RunAsync("git", ["rev-parse", "--verify", "--end-of-options", reference],
            repo, cancellationToken: ct);
        if (!o.Ok) throw new InvalidOperationException("Could not resolve target revision: " + Clip(o.StdErr, 300));
        return o.StdOut.Trim();
    }

    /// <summary>Check the committed change set against the perimeter. A violation is a
    /// hard wall: it escalates, and — unless the operator turned that off — it disarms
    /// the line. Returns true when a violation was found.</summary>
    private async Task<bool> EnforcePerimeterAsync(
        FactoryDarkPolicy policy, FactorySpec spec, string baseBranch, CancellationToken ct)
    {
        var paths = await CommittedPathsAsync(spec.WorktreePath, baseBranch, ct);
        spec.ChangedFiles = paths.Count;
        var violations = DarkFactoryService.PerimeterViolations(paths, policy.Perimeter);
        if (violations.Count == 0)
        {
            _dark.SaveSpec(spec);
            return false;
        }

        _dark.MoveStage(spec, SpecStage.NeedsYou, spec.Step, EscalationKind.Perimeter,
            "Protected paths changed: " + string.Join(", ", violations.Take(5)));
        // The policy can change while a validation/gate command is running. Reload under the
        // policy lock and let only this exact project decide the newest perimeter opt-out;
        // passing this outer snapshot back would clear a concurrent arming operation.
        _dark.MutatePolicy(policy.ProjectId, current =>
        {
            if (!current.StopOnPerimeterViolation || !current.Armed) return;
            current.Armed = false;
            current.ForceArmed = false;
            current.StoppedReason = $"perimeter violation on spec #{spec.Number}";
        });
        return true;
    }

    /// <summary>Run the deploy step for a spec that is ALREADY merged — the manual
    /// counterpart to the automatic deploy inside a shift. A failed deploy leaves the spec
    /// shipped: the merge is durable, the failure is evidence, and this is the retry.</summary>
    public async Task<FactorySpec> DeployAsync(string specId, CancellationToken ct = default)
    {
        var spec = _dark.RequireSpec(specId);
        var project = _dark.RequireDark(spec.ProjectId);
        var policy = _dark.RequirePolicy(spec.ProjectId);
        if (spec.Stage != SpecStage.Shipped)
            throw new InvalidOperationException("Only a shipped (merged) spec can deploy.");
        if (string.IsNullOrWhiteSpace(policy.DeployCommand))
            throw new InvalidOperationException("No deploy command is configured.");

        var deploy = await RunShellAsync(policy.DeployCommand, project.RepoPath, TimeSpan.FromMinutes(30), ct);
        _dark.RecordEvent(spec, deploy.Ok ? "info" : "error",
            $"Deploy: exit {deploy.ExitCode}{(deploy.TimedOut ? " (timeout)" : "")}\n"
            + ClipOutput(deploy.StdOut + "\n" + deploy.StdErr, 4000));
        if (!deploy.Ok)
            throw new InvalidOperationException($"Deploy exited {deploy.ExitCode} — see the spec log.");

        spec.DeployedAt = DateTimeOffset.UtcNow;
        return _dark.SaveSpec(spec);
    }

    // ── Agent invocation ────────────────────────────────────────────────────

    internal readonly record struct AgentRun(
        string Text, long Tokens, double CostUsd, string Model, bool Parsed, bool IsError);
    private sealed class FactoryPausedException(string message) : Exception(message);

    /// <summary>One cold CLI invocation for an ad-hoc feature. Engine failures still throw;
    /// callers decide whether a fallback is legitimate.</summary>
    internal async Task<AgentRun> RunOneOffAgentAsync(
        string projectId, string step, string prompt, TimeSpan timeout, CancellationToken ct = default)
    {
        var project = _dark.RequireDark(projectId);
        var policy = _dark.RequirePolicy(projectId);
        var route = Route(policy, step);
        var (binary, args) = route.Agent == "codex"
            ? ("codex", CodexArgs(route.Model))
            : ("claude", ClaudeArgs(route.Model));

        var outcome = await ProcessRunner.RunAsync(binary, args, project.RepoPath, stdin: prompt,
            timeout: timeout, cancellationToken: ct);
        if (outcome.TimedOut) throw new InvalidOperationException($"{binary} timed out after {timeout.TotalMinutes:0}m.");
        var parsed = ParseAgentOutput(outcome, binary);
        if (parsed.IsError || outcome.ExitCode != 0 || string.IsNullOrWhiteSpace(parsed.Text)
            || (!parsed.Parsed && LooksLikeCliError(parsed.Text, outcome.StdErr)))
        {
            var reason = Clip(string.IsNullOrWhiteSpace(parsed.Text) ? outcome.StdErr : parsed.Text, 400);
            var needsAuth = reason.Contains("authenticate", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("OAuth", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("logged in", StringComparison.OrdinalIgnoreCase);
            var hint = needsAuth ? binary == "codex"
                ? " Run `codex login` on this machine, then try again."
                : " Open `claude` and run /login on this machine, then try again."
                : "";
            throw new InvalidOperationException($"{binary} failed (exit {outcome.ExitCode}): {reason}{hint}");
        }
        return parsed;
    }

    private async Task<AgentRun> RunAgentAsync(
        FactoryStepRoute route, string prompt, string cwd, TimeSpan timeout,
        FactorySpec spec, FactoryShift shift, CancellationToken ct)
    {
        // PROJECT GUIDANCE: every step this factory runs leads with the project's CLAUDE.md.
        prompt = "PROJECT GUIDANCE:\n" + Clip(ReadGuidanceContent(spec.ProjectId, "CLAUDE.md"), 6000) + "\n\n" + prompt;

        var (binary, args) = route.Agent == "codex"
            ? ("codex", CodexArgs(route.Model))
            : ("claude", ClaudeArgs(route.Model));

        // Every retryable invocation runs headlessly, with the process tree owned by
        // ProcessRunner.
        var attempts = Math.Clamp(route.Tries, 1, 5);
        var currentPrompt = prompt;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            var livePolicy = _dark.RequirePolicy(spec.ProjectId);
            var project = _dark.RequireDark(spec.ProjectId);
            if (StopRequested(livePolicy, shift))
                throw new FactoryPausedException("Paused: project disarmed");
            if (BudgetExhausted(project, livePolicy, shift, out var why))
                throw new FactoryPausedException("Paused: " + why);
            if (spec.Id.Length > 0) { spec.StepAttempts = attempt; _dark.SaveSpec(spec); _live.BeginStep(spec.Id, $"{route.Step} · attempt {attempt}/{attempts}"); }

            var outcome = AgentRunnerOverride is not null
                ? await AgentRunnerOverride(route, currentPrompt, cwd, ct)
                : await ProcessRunner.RunAsync(binary, args, cwd, currentPrompt, timeout, null,
                line =>
                {
                    if (spec.Id.Length > 0 && DarkFactoryLive.HumanizeCliLine(line) is { } nice)
                        _live.Append(spec.Id, nice);
                }, ct, true);
            var run = ParseAgentOutput(outcome, binary);
            BookUsage(spec, shift, run, route.Model);
            if (!outcome.TimedOut && outcome.ExitCode == 0 && !run.IsError && run.Parsed && !string.IsNullOrWhiteSpace(run.Text))
                return run;

            var diagnostic = outcome.TimedOut ? $"timed out after {timeout.TotalMinutes:0}m"
                : Clip(string.IsNullOrWhiteSpace(run.Text) ? outcome.StdErr : run.Text, 1200);
            if (diagnostic.Length == 0) diagnostic = "returned no usable result";
            if (!run.Parsed) diagnostic = "missing structured completion and usage evidence: " + diagnostic;
            var permanent = LooksLikeCliError(diagnostic, outcome.StdErr)
                            || diagnostic.Contains("login", StringComparison.OrdinalIgnoreCase)
                            || diagnostic.Contains("permission denied", StringComparison.OrdinalIgnoreCase);
            if (attempt >= attempts || permanent)
                throw new InvalidOperationException($"{binary} failed on {route.Step} after {attempt} attempt(s): {diagnostic}");

            if (spec.Id.Length > 0)
                _dark.RecordEvent(spec, "info", $"Recovering {route.Step}, attempt {attempt + 1}: {Clip(diagnostic, 300)}");
            currentPrompt = RecoveryPrompt(prompt, diagnostic, attempt + 1, route.Step == "validate");
            if (AgentRunnerOverride is null)
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(10, attempt * 2)), ct);
        }
        throw new InvalidOperationException("Agent retry budget exhausted.");
    }

    /// <summary>A retry is a recovery from an abnormally interrupted agent process, never a
    /// second opportunity to judge the same evidence or produce an unrelated implementation.</summary>
    internal static string RecoveryPrompt(string original, string diagnostic, int attempt, bool validator) =>
        original + $"""


RECOVERY ATTEMPT {attempt}: the preceding execution did not complete.
Failure evidence:
{ClipOutput(diagnostic, 1600)}
{(validator
  ? "Start an independent review again. Do not edit files or look for the builder's notes."
  : "Inspect the current working tree before acting; earlier edits may exist. Resume the original task, verify them, and avoid repeating completed work. Do not expand scope or weaken checks.")}
""";

    private void BookUsage(FactorySpec spec, FactoryShift shift, AgentRun run, string model)
    {
        spec.TokensSpent += run.Tokens;
        spec.CostUsd += run.CostUsd;
        spec.LastModel = run.Model.Length > 0 ? run.Model : model;
        // Self-prompt discovery has no FactorySpec row yet; book it against project-level
        // control spend (so its budget is enforceable) and the shift record as usual below.
        if (spec.Id.Length > 0) _dark.SaveSpec(spec);
        else _dark.MutatePolicy(spec.ProjectId, policy =>
        {
            policy.SelfPromptTokensSpent += run.Tokens;
            policy.SelfPromptCostUsd += run.CostUsd;
        });
        shift.TokensSpent += run.Tokens;
        shift.CostUsd += run.CostUsd;
        _dark.SaveShift(shift);
    }

    private static List<string> ClaudeArgs(string model)
    {
        var args = new List<string> { "-p", "--output-format", "stream-json", "--verbose" };
        var m = AgentCli.ClaudeModelAlias(model);
        if (m.Length > 0) { args.Add("--model"); args.Add(m); }
        args.Add("--dangerously-skip-permissions");
        return args;
    }

    private static List<string> CodexArgs(string model)
    {
        // A headless engine has no human at the keyboard to approve anything, the prompt
        // arrives on stdin ("-"), and --json emits a JSONL event stream we reduce to a
        // single AgentRun below.
        var args = new List<string> { "exec", "--json" };
        var m = AgentCli.CodexModelArg(model);
        if (m.Length > 0) { args.Add("--model"); args.Add(m); }
        var effort = AgentCli.CodexReasoningArg(model);
        if (effort.Length > 0) { args.Add("-c"); args.Add("model_reasoning_effort=\"" + effort + "\""); }
        args.Add("--dangerously-bypass-approvals-and-sandbox");
        args.Add("-");
        return args;
    }

    /// <summary>Claude streams NDJSON; its final result object carries the text, cost and
    /// usage. Scan from the end for a `type:"result"` object, or an untyped object carrying
    /// `result` or `is_error`. Falls back to the clipped tail output, marked unparsed, when
    /// no result object is found.</summary>
    internal static AgentRun ParseAgentOutput(ProcessOutcome outcome, string binary)
    {
        if (binary == "codex") return ParseCodexOutput(outcome);
        var text = ""; long tokens = 0; double cost = 0; var model = "";
        var sawResult = false; var isError = false;
        var lines = outcome.StdOut.Split('\n');
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line[0] != '{') continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                var obj = doc.RootElement;
                var kind = obj.TryGetProperty("type", out var tk) ? tk.GetString() : null;
                var hasError = obj.TryGetProperty("is_error", out var ie)
                    && ie.ValueKind is JsonValueKind.True or JsonValueKind.False;
                if (kind != "result" && !(kind is null && (obj.TryGetProperty("result", out _) || hasError)))
                    continue;
                sawResult = true;
                isError = hasError && ie.ValueKind == JsonValueKind.True;
                text = obj.TryGetProperty("result", out var rt) && rt.ValueKind == JsonValueKind.String
                    ? rt.GetString() ?? ""
                    : "";
                cost = obj.TryGetProperty("total_cost_usd", out var c) && c.ValueKind == JsonValueKind.Number
                    ? c.GetDouble() : 0;
                tokens = 0;
                JsonElement usage;
                long Int(string name) => usage.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                    ? v.GetInt64() : 0;
                if (obj.TryGetProperty("usage", out usage) && usage.ValueKind == JsonValueKind.Object)
                    tokens = Int("input_tokens") + Int("output_tokens") + Int("cache_creation_input_tokens") + Int("cache_read_input_tokens");
                model = "";
                if (obj.TryGetProperty("modelUsage", out var mu) && mu.ValueKind == JsonValueKind.Object)
                    foreach (var m in mu.EnumerateObject()) { model = m.Name; break; }
                break;
            }
            catch (JsonException) { /* not the result line; keep scanning upward */ }
        }
        if (!sawResult)
        {
            var tail = outcome.StdOut.Trim();
            return new AgentRun(tail.Length <= 12000 ? tail : tail[^12000..], 0, 0, "", false, false);
        }
        return new AgentRun(text, tokens, cost, model, true, isError);
    }

    /// <summary>Codex exec emits a JSONL event stream with `item.completed` events carrying
    /// the agent's message (`item.text`) and usage on `turn.completed`.</summary>
    private static AgentRun ParseCodexOutput(ProcessOutcome outcome)
    {
        var text = ""; var error = ""; long tokens = 0; var sawTurn = false; var parsed = false;
        foreach (var line in outcome.StdOut.Split('\n'))
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var evt = doc.RootElement;
                if (evt.ValueKind != JsonValueKind.Object || !evt.TryGetProperty("type", out var et)) continue;
                parsed = true;
                if (et.GetString() == "item.completed"
                    && evt.TryGetProperty("item", out var item)
                    && item.TryGetProperty("type", out var it) && it.GetString() == "agent_message"
                    && item.TryGetProperty("text", out var tx) && tx.ValueKind == JsonValueKind.String)
                    text = tx.GetString() ?? "";
                if (et.GetString() == "turn.completed")
                {
                    sawTurn = true;
                    if (evt.TryGetProperty("usage", out var usage))
                        foreach (var key in new[] { "input_tokens", "output_tokens" })
                            if (usage.TryGetProperty(key, out var v) && v.TryGetInt64(out var t)) tokens += t;
                }
                if (et.GetString() is "turn.failed" or "error")
                    error = evt.TryGetProperty("error", out var e) ? e.ToString() : evt.TryGetProperty("message", out var m) ? m.ToString() : "Codex turn failed";
            }
            catch (JsonException) { /* not an event line */ }
        }
        if (!parsed) return new AgentRun(ClipOutput(outcome.StdOut.Trim(), 12000), 0, 0, "", false, outcome.ExitCode != 0);
        return new AgentRun(error.Length > 0 ? error : text, tokens, 0, "", true, error.Length > 0 || !sawTurn || text.Length == 0 || outcome.ExitCode != 0);
    }

    /// <summary>The agent CLIs exit 0 on a handled error (stale OAuth, credit balance too
    /// low, “command not found”) and print the failure as their “successful” result text.
    /// Catch the well-known signatures so those never reach a plan, a diff, or a verdict.</summary>
    internal static bool LooksLikeCliError(string text, string stderr)
    {
        var haystack = (text.Length <= 500 ? text : "") + "\n" + stderr;
        return haystack.Contains("Failed to authenticate", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("OAuth session expired", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("not logged in", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("is not recognized as an internal or external command", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("command not found", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Run a project shell command (gate, check) through the platform shell, in
    /// the tree it is meant to judge, with the timeout and tree-kill the runner owns.</summary>
    public static Task<ProcessOutcome> RunShellAsync(
        string command, string cwd, TimeSpan timeout, CancellationToken ct = default,
        Action<string>? onLine = null)
    {
        // Platform shell semantics belong here because RunAsync deliberately has no
        // string-command convenience. Existing quoted commands and redirections remain
        // executable on both supported platforms without a fake shell process in caller code.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return ProcessRunner.RunAsync("/bin/sh", ["-c", command], cwd, null, timeout, null, onLine, ct, true);
        return ProcessRunner.RunAsync("cmd.exe", ["/d", "/s", "/c", command], cwd, null, timeout, null, onLine, ct, true);
    }

    /// <summary>RunShellAsync wired to the live ledger: every output line from the command
    /// lands on the spec's log as it happens, so a long-running check is distinguishable
    /// from a hung one. A run the operator has already stopped is not started.</summary>
    private Task<ProcessOutcome> RunSpecShellAsync(
        FactorySpec spec, string label, string command, string cwd, TimeSpan timeout,
        CancellationToken ct, FactoryShift? shift)
    {
        if (StopRequested(_dark.RequirePolicy(spec.ProjectId), shift!))
            throw new FactoryPausedException("Paused: operator stopped this run");
        _live.BeginStep(spec.Id, label);
        return RunShellAsync(command, cwd, timeout, ct,
            line => _live.Append(spec.Id, line));
    }

    /// <summary>The route for a step, falling back to this posture's default.</summary>
    private static FactoryStepRoute Route(FactoryDarkPolicy policy, string step) =>
        policy.StepRoutes.FirstOrDefault(r => r.Step == step)
        ?? DarkFactoryService.DefaultRoutes(policy.Posture).First(r => r.Step == step);

    /// <summary>Outside every tracked repository, keyed by project and spec number.</summary>
    private static string WorktreePath(string projectId, int specNumber) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "MiviRen", "dark-worktrees", projectId, $"spec-{specNumber}");

    /// <summary>Guidance content the operator wrote inside MiviRen, if present.</summary>
    private string ReadGuidanceContent(string projectId, string file) =>
        _dark.ReadGuidance(projectId).FirstOrDefault(g => g.File == file)?.Content ?? "";

    private static string? Match(string text, string pattern)
    {
        var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    private static string Clip(string? s, int max) =>
        string.IsNullOrEmpty(s) ? "" : s.Length > max ? s[..max] + "…" : s;

    /// <summary>The last non-empty, non-framing line of command output, for the event line.</summary>
    internal static string LastMeaningfulLine(string? output)
    {
        var lines = (output ?? "").Split('\n');
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            // Compiler warning lines are not a build result; skip them with framing lines.
            var line = lines[i].Trim();
            if (line.Length < 3 || line[0] is '…' ||
                line.Contains(": warning ", StringComparison.OrdinalIgnoreCase)) continue;
            return Clip(line, 200);
        }
        return "";
    }

    internal static string ClipOutput(string? s, int max)
    {
        if (string.IsNullOrEmpty(s) || s.Length <= max) return s ?? "";
        var head = Math.Max(1, max / 4);
        var tail = max - head;
        return s[..head] + "\n… [" + (s.Length - max).ToString("N0") + " characters trimmed from the middle] …\n" + s[^tail..];
    }

    // Tight enough that a hung CLI cannot park the line overnight: a real step against a
    // real tree rarely takes more than a few minutes, so eight is generous and a
    // never-returning one gets killed.
    private static readonly TimeSpan ShortStep = TimeSpan.FromMinutes(8);
    private static readonly TimeSpan LongStep = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan ValidateStep = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan CommandStep = TimeSpan.FromMinutes(15);
}
