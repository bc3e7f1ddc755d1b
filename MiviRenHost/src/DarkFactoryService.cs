using MiviRen;
using MiviRen.Git;
using MiviRen.Store;
using System.Text.RegularExpressions;

namespace MiviRen.Host;

/// <summary>
/// The Dark Factory control plane: contract-gated specs, a safety policy, and the triage→validate
/// pipeline.
/// </summary>
public sealed class DarkFactoryService
{
    private readonly IVelleraStore _store;
    private readonly IGitService _git;
    private readonly object _gate = new();

    public DarkFactoryService(IVelleraStore store, IGitService git)
    {
        _store = store;
        _git = git;
    }

    // ---------- projects & policy ----------

    public (FactoryProject Project, FactoryDarkPolicy Policy) CreateProject(string workspaceId, string projectId, string name, string repoPath, string targetBranch, string posture)
    {
        // Idempotent: you can land on a workspace with a dark project you didn't start here
        // (opening /dark after a refresh); that must land on the dashboard, not error.
        var project = _store.Get<FactoryProject>(projectId);
        if (project is null)
        {
            project = _store.Add(new FactoryProject
            {
                Id = projectId,
                WorkspaceId = workspaceId,
                Kind = FactoryKind.Dark,
                Name = name,
                RepoPath = repoPath,
                TargetBranch = string.IsNullOrWhiteSpace(targetBranch) ? "" : targetBranch.Trim(),
                FactoryBranchPrefix = "vellera/dark/" + projectId,
                SafetyDefaultsApplied = true,
                UpdatedAt = DateTimeOffset.UtcNow,
            });
        }
        else if (project.Kind != FactoryKind.Dark)
        {
            // An id already used by an assist project is never converted into a dark one.
            throw new InvalidOperationException("This project already exists as an assist factory.");
        }

        var policy = GetOrCreatePolicy(project, posture);
        // Re-read rather than reusing the local, because applying setup defaults may have updated
        // the stored project.
        return (RequireDark(projectId), policy);
    }

    public FactoryProject RequireDark(string projectId)
    {
        var project = _store.Get<FactoryProject>(projectId)
            ?? throw new KeyNotFoundException($"Unknown factory project '{projectId}'.");
        if (project.Kind != FactoryKind.Dark)
            throw new InvalidOperationException($"Project '{projectId}' is not a dark factory.");
        return project;
    }

    /// <summary>The single policy, created at project creation with fail-closed defaults.</summary>
    public FactoryDarkPolicy GetOrCreatePolicy(FactoryProject project, string? posture = null)
    {
        // Checking and adding under one lock keeps two concurrent first opens from creating two
        // policies for the same project.
        lock (_gate)
        {
            var existing = _store.Get<FactoryDarkPolicy>(project.Id);
            if (existing is not null) return ApplySetupDefaults(project, existing);

            var policy = new FactoryDarkPolicy
            {
                Id = project.Id,
                WorkspaceId = project.WorkspaceId,
                ProjectId = project.Id,
                Perimeter =
                [
                    // The factory never governs itself: these paths are protected by default.
                    "CLAUDE.md", "FACTORY_RULES.md", "MISSION.md", ".github/workflows/**", "deploy/**",
                ],
                Posture = NormalizePosture(posture),
                StepRoutes = DefaultRoutes(NormalizePosture(posture)),
                Checks = DefaultChecks(),
                DeliveryDefaultsApplied = true,
                UpdatedAt = DateTimeOffset.UtcNow,
            };
            return ApplySetupDefaults(project, _store.Add(policy));
        }
    }

    /// Idempotently detects governance defaults the first time the dashboard is open.
    private FactoryDarkPolicy ApplySetupDefaults(FactoryProject project, FactoryDarkPolicy policy)
    {
        if (!policy.DeliveryDefaultsApplied)
        {
            // Deploy without a deploy command would fail on delivery, so it is lowered to merge.
            if (policy.DeliveryMode == DeliveryMode.Deploy && string.IsNullOrWhiteSpace(policy.DeployCommand))
            {
                policy.DeliveryMode = DeliveryMode.Merge;
                policy.SetupSummary = "Defaults repaired: delivery stops at merged code until a deploy command is configured.";
            }
            policy.DeliveryDefaultsApplied = true;
            policy.UpdatedAt = DateTimeOffset.UtcNow;
            _store.Update(policy);
        }
        // Delivery repair above runs on every call until its flag is set; the gate detection and
        // seeding below run at most once per policy.
        if (policy.SetupDefaultsApplied) return policy;

        var gate = DarkFactorySetup.DetectGate(project.RepoPath);
        // A detected gate fills in only an empty command; an existing command is kept and
        // attributed to the operator.
        if (string.IsNullOrWhiteSpace(policy.GateCommand))
        {
            policy.GateCommand = gate.Command;
            policy.GateSource = gate.Source;
            policy.GateProvenAt = null; policy.GateProvenExitCode = -1;
            policy.GateProvenOutput = ""; // a stale failure from a previous gate must not leak forward
            // Default protected surface is repo-specific: the detected gate may name a path
            // that only the owning factory may change.
            if (gate.ProtectedPath is { } protectedPath
                && !policy.Perimeter.Contains(protectedPath, StringComparer.OrdinalIgnoreCase))
                policy.Perimeter.Add(protectedPath);
        }
        else if (string.IsNullOrWhiteSpace(policy.GateSource))
        {
            policy.GateSource = "operator";
        }
        // Apply safe cost limits only once: never rewrite operator-entered budget
        // preferences on later dashboard reads.
        if (project.UsageLimitTokens <= 0 && policy.ShiftBudgetTokens <= 0)
        {
            policy.ShiftBudgetTokens = DarkFactorySetup.DefaultShiftTokens;
            project.UsageLimitTokens = DarkFactorySetup.DefaultTotalTokens;
            project.UpdatedAt = DateTimeOffset.UtcNow;
            _store.Update(project);
        }
        // Every factory ships the same governance + holdout kit: without it the fixer and
        // the validator are flying blind — no mission to defend, no sealed scenario to beat.
        foreach (var (file, content) in DarkFactorySetup.Guidance(project.Name))
            policy.DefaultGuidance.TryAdd(file, content);
        // Starter holdouts are added only to a project that has none, so deleted or edited
        // scenarios are not recreated while others remain.
        if (Holdouts(project.Id).Count == 0)
            foreach (var (title, content) in DarkFactorySetup.Holdouts())
                AddHoldout(project.Id, title, content);
        policy.SetupSummary = string.IsNullOrWhiteSpace(policy.GateCommand)
            ? gate.Summary
            : policy.GateSource == "operator"
                ? "Existing gate and settings preserved. Starter validation and guidance are ready to customize."
                : gate.Summary;
        policy.SetupDefaultsApplied = true;
        policy.UpdatedAt = DateTimeOffset.UtcNow;
        return _store.Update(policy);
    }

    public FactoryDarkPolicy RequirePolicy(string projectId) =>
        _store.Get<FactoryDarkPolicy>(projectId)
        ?? throw new KeyNotFoundException($"No dark policy for project '{projectId}'.");

    public FactoryDarkPolicy SavePolicy(FactoryDarkPolicy policy)
    {
        lock (_gate)
        {
            var current = RequirePolicy(policy.ProjectId);
            // Kill switch: a late client snapshot may not undo a stop. Disarm is a
            // control-plane write; a save still carrying the armed snapshot may not re-arm.
            // Only an explicit arm (SetArmedAsync → MutatePolicy) re-arms after a stop.
            if (current.StopRequestedAt is { } definitiveStop
                && (policy.StopRequestedAt is null || definitiveStop > policy.StopRequestedAt))
            {
                policy.StopRequestedAt = definitiveStop;
                policy.Armed = current.Armed;
                policy.ForceArmed = current.ForceArmed;
            }
            // Never let a stale client snapshot rewind spend or sequence numbers.
            policy.SelfPromptTokensSpent = Math.Max(policy.SelfPromptTokensSpent, current.SelfPromptTokensSpent);
            policy.SelfPromptCostUsd = Math.Max(policy.SelfPromptCostUsd, current.SelfPromptCostUsd);
            policy.NextSpecNumber = Math.Max(policy.NextSpecNumber, current.NextSpecNumber);
            policy.NextShiftNumber = Math.Max(policy.NextShiftNumber, current.NextShiftNumber);
            // Preserve every worker control-plane signal. Settings snapshots merge as
            // acknowledgements; queue/shift/self-prompt writers own these timestamps.
            policy.WorkRequestedAt = Later(policy.WorkRequestedAt, current.WorkRequestedAt);
            policy.LastSelfPromptAt = Later(policy.LastSelfPromptAt, current.LastSelfPromptAt);
            policy.LastShiftAt = Later(policy.LastShiftAt, current.LastShiftAt);
            policy.UpdatedAt = DateTimeOffset.UtcNow;
            return _store.Update(policy);
        }
    }

    /// Preserves the newer signal; Arm/stop writers still overwrite explicitly.
    private static DateTimeOffset? Later(DateTimeOffset? left, DateTimeOffset? right) =>
        left is null || right is not null && right > left ? right : left;

    internal FactoryDarkPolicy MutatePolicy(string projectId, Action<FactoryDarkPolicy> mutation)
    {
        lock (_gate)
        {
            var policy = RequirePolicy(projectId);
            mutation(policy);
            policy.UpdatedAt = DateTimeOffset.UtcNow;
            return _store.Update(policy);
        }
    }
    public FactoryDarkPolicy UpdatePolicy(string projectId, DarkPolicyRequest req) =>
        MutatePolicy(projectId, policy =>
        {
            var delivery = req.DeliveryMode ?? policy.DeliveryMode;
            var deployCommand = (req.DeployCommand ?? policy.DeployCommand).Trim();
            // Only a request that touches delivery settings is checked, so an unrelated update to
            // a policy already in deploy mode without a command is not refused here.
            if ((req.DeliveryMode is not null || req.DeployCommand is not null)
                && delivery == DeliveryMode.Deploy
                && deployCommand.Length == 0)
            {
                throw new InvalidOperationException(
                    "Enter a deploy command before enabling automatic deployment, or choose stop at merged code.");
            }

            // Usage limits live on the project (one "use this project up to X" meter;
            // Assist uses the same field). Zero removes the ceiling — never a negative.
            if (req.UsageLimitTokens is not null || req.UsageLimitUsd is not null)
            {
                var proj = RequireDark(projectId);
                if (req.UsageLimitTokens is { } t) proj.UsageLimitTokens = Math.Max(0, t);
                // A NaN or infinite dollar limit becomes 0, which removes the ceiling rather than
                // storing a value that cannot be compared.
                if (req.UsageLimitUsd is { } u) proj.UsageLimitUsd = double.IsFinite(u) ? Math.Max(0, u) : 0;
                proj.UpdatedAt = DateTimeOffset.UtcNow;
                _store.Update(proj);
            }

            if (req.Perimeter is not null) policy.Perimeter = req.Perimeter.Select(g => g.Trim()).Where(g => g.Length > 0).ToList();
            if (req.TriageMayReject is { } t2) policy.TriageMayReject = t2;
            if (req.Autonomy is { } a) policy.Autonomy = a;
            // Cadence is clamped to between 5 minutes and one day.
            if (req.CadenceSeconds is { } c) policy.CadenceSeconds = Math.Clamp(c, 300, 86400);
            if (req.WindowEnabled is { } w) policy.WindowEnabled = w;
            // Window bounds are minutes of the day, 0 to 1439.
            if (req.WindowStartMinutes is { } ws) policy.WindowStartMinutes = Math.Clamp(ws, 0, 24 * 60 - 1);
            if (req.WindowEndMinutes is { } we) policy.WindowEndMinutes = Math.Clamp(we, 0, 24 * 60 - 1);
            if (req.JobsPerShift is { } jobs) policy.JobsPerShift = Math.Clamp(jobs, 1, 6);
            // An empty ladder leaves the current one unchanged. Unknown entries and duplicates are
            // dropped, then missing steps are appended in fix, check, build, triage order.
            // Example: ["Build", "x", "build"] becomes build, fix, check, triage.
            if (req.PriorityLadder is { Count: > 0 } ladder)
            {
                var wanted = new[] { "fix", "check", "build", "triage" };
                var cleaned = ladder.Select(l => l.Trim().ToLowerInvariant())
                                    .Where(l => l == "fix" || l == "check" || l == "build" || l == "triage")
                                    .Distinct().ToList();
                foreach (var w2 in wanted) if (!cleaned.Contains(w2)) cleaned.Add(w2);
                policy.PriorityLadder = cleaned;
            }
            if (req.FinishInFlightFirst is { } f) policy.FinishInFlightFirst = f;
            if (req.ContinuousExecution is { } continuous) policy.ContinuousExecution = continuous;
            if (req.SelfPromptEnabled is { } sp) policy.SelfPromptEnabled = sp;
            if (req.SelfPromptGoal is not null) policy.SelfPromptGoal = req.SelfPromptGoal.Trim();
            if (req.SelfPromptMaxPerDay is { } spd) policy.SelfPromptMaxPerDay = Math.Clamp(spd, 1, 20);
            if (req.SelfPromptIntervalMinutes is { } spi) policy.SelfPromptIntervalMinutes = Math.Clamp(spi, 5, 24 * 60);
            if (req.ShiftBudgetTokens is { } sbt) policy.ShiftBudgetTokens = Math.Max(0, sbt);
            if (req.ShiftBudgetUsd is { } sbu) policy.ShiftBudgetUsd = Math.Max(0, sbu);
            if (req.MaxConsecutiveFailedShifts is { } mcf) policy.MaxConsecutiveFailedShifts = Math.Clamp(mcf, 1, 20);
            if (req.MaxNeedsYou is { } mny) policy.MaxNeedsYou = Math.Clamp(mny, 1, 50);
            if (req.StopOnPerimeterViolation is { } sopv) policy.StopOnPerimeterViolation = sopv;
            if (req.Checks is not null) policy.Checks = NormalizeChecks(req.Checks);
            if (req.GateCommand is not null)
            {
                // Only an actual change to the trimmed command discards the earlier proof and
                // marks the gate as operator-chosen; resending the same command keeps both.
                if (!string.Equals(policy.GateCommand, req.GateCommand.Trim(), StringComparison.Ordinal))
                {
                    policy.GateProvenAt = null;
                    policy.GateProvenExitCode = -1;
                    policy.GateProvenOutput = "";
                    policy.GateProvenHead = "";
                    policy.GateProvenBranch = "";
                    policy.GateSource = "operator";
                }
                policy.GateCommand = req.GateCommand.Trim();
                if (policy.GateSource == "operator")
                    policy.SetupSummary = policy.GateCommand.Length == 0
                        ? "Set this repository's test or build command in Settings."
                        : "Custom verification command selected. Run verifies it before starting the factory.";
            }
            if (req.Posture is not null)
            {
                policy.Posture = NormalizePosture(req.Posture);
                // Choosing custom keeps the existing routes; any named posture replaces them with
                // that posture's defaults.
                if (policy.Posture != "custom") policy.StepRoutes = DefaultRoutes(policy.Posture);
            }
            // Runs after the posture line, so explicit routes win and force the posture to custom
            // even when both arrive together.
            if (req.StepRoutes is not null) { policy.StepRoutes = NormalizeRoutes(req.StepRoutes); policy.Posture = "custom"; }
            if (req.DeliveryMode is { } dm) policy.DeliveryMode = dm;
            if (req.DeployCommand is not null) policy.DeployCommand = req.DeployCommand.Trim();
            if (req.Rehearsal is { } rh) policy.Rehearsal = rh;
        });

    public FactorySpec FileSpec(string projectId, string title, string brief, int? priority, string source = "vellera", string sourceRef = "", string sourceUrl = "", AutonomyLevel? autonomy = null)
    {
        var project = RequireDark(projectId);
        if (string.IsNullOrWhiteSpace(title)) throw new InvalidOperationException("A task needs a title.");
        FactorySpec? spec;
        lock (_gate)
        {
            var policy = RequirePolicy(projectId);
            spec = _store.Add(new FactorySpec
            {
                Id = Ids.New("spec"),
                WorkspaceId = project.WorkspaceId,
                ProjectId = projectId,
                Number = policy.NextSpecNumber,
                Title = title.Trim(),
                Brief = brief.Trim(),
                Priority = Math.Clamp(priority ?? 2, 1, 3),
                Autonomy = autonomy,
                Stage = SpecStage.Inbox,
                Source = string.IsNullOrWhiteSpace(source) ? "vellera" : source.Trim(),
                SourceRef = sourceRef.Trim(),
                SourceUrl = sourceUrl.Trim(),
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow,
            });
            // The number is read and incremented under the same lock, so two filings never share a
            // spec number.
            policy.NextSpecNumber++;
            policy.WorkRequestedAt = DateTimeOffset.UtcNow;   // fresh work wakes the worker
            _store.Update(policy);
        }
        RecordEvent(spec, "info", $"Filed: {spec.Title}");
        return spec;
    }

    /// A spec previously filed for this external item (idempotent filing on poll ticks).
    public FactorySpec? SpecBySource(string projectId, string source, string sourceRef) =>
        _store.Query<FactorySpec>(s => s.ProjectId == projectId && s.Source == source && s.SourceRef == sourceRef).FirstOrDefault();

    public IReadOnlyList<FactorySpec> Specs(string projectId, SpecStage? stage = null) =>
        _store.Query<FactorySpec>(s => s.ProjectId == projectId && (stage is null || s.Stage == stage))
              .OrderBy(s => s.Priority).ThenBy(s => s.Number).ToList();

    public FactorySpec RequireSpec(string specId) =>
        _store.Get<FactorySpec>(specId) ?? throw new KeyNotFoundException($"Unknown spec '{specId}'.");

    public FactorySpec SaveSpec(FactorySpec spec)
    {
        spec.UpdatedAt = DateTimeOffset.UtcNow;
        return _store.Update(spec);
    }

    public FactorySpec MoveStage(FactorySpec spec, SpecStage stage, SpecStep step = SpecStep.None,
        EscalationKind escalation = EscalationKind.None, string reason = "")
    {
        spec.Stage = stage;
        spec.Step = step;
        spec.Escalation = escalation;
        spec.Reason = reason;
        // Every stage move resets the attempt counter for the new step.
        spec.StepAttempts = 0;
        // StartedAt records only the first entry into progress; later re-entries keep the original
        // time.
        if (stage == SpecStage.InProgress && spec.StartedAt is null) spec.StartedAt = DateTimeOffset.UtcNow;
        if (stage == SpecStage.Shipped) spec.ShippedAt = DateTimeOffset.UtcNow;
        // NeedsYou is a first-class inbox stage; the chronicle entry is how a human sees
        // *why* it stopped without reading the agent session.
        var level = stage == SpecStage.NeedsYou ? "escalation" : "info";
        var note = stage switch
        {
            SpecStage.NeedsYou => $"Needs you: {Wire(escalation)}" + (reason.Length > 0 ? $" — {reason}" : ""),
            SpecStage.Rejected => "Rejected" + (reason.Length > 0 ? $": {reason}" : ""),
            _ => $"→ {Wire(stage)}" + (step != SpecStep.None ? $" · {Wire(step)}" : ""),
        };
        RecordEvent(spec, level, note);
        return SaveSpec(spec);
    }

    /// The operator answers a specific human-judgment pause. Approval resumes ONLY that
    /// decision; it never silently promotes code to merge or shipped. Rejection is terminal.
    public FactorySpec ResolveEscalation(string specId, bool approved, string? notes)
    {
        var spec = RequireSpec(specId);
        if (spec.Stage != SpecStage.NeedsYou) throw new InvalidOperationException("This spec is not waiting on you.");
        var kind = spec.Escalation;
        RecordEvent(spec, "info", $"Operator {(approved ? "approved" : "declined")} {Wire(kind)}{(string.IsNullOrWhiteSpace(notes) ? "" : ": " + notes.Trim())}");
        if (!approved)
            return MoveStage(spec, SpecStage.Rejected, reason: notes?.Trim() ?? $"Declined at {Wire(kind)}");

        var step = spec.Step;
        // The chronicle is written after each substep. If the process stopped between Merge
        // and its Shipped write, proceeding through the same ratified gate is the safe retry
        // (including an empty-diff shipment); execution failures do not inherit that status.
        if (kind == EscalationKind.StepFailed && step == SpecStep.None
            && spec.GateExitCode == 0 && spec.ValidatedHead.Length > 0)
            step = SpecStep.Merge;
        // Approval gives the resumed work a fresh set of fix rounds.
        spec.FixRounds = 0;
        if (!string.IsNullOrWhiteSpace(notes))
            spec.Brief += "\n\nOperator direction: " + notes.Trim();
        // Waking the worker is done before the stage move so the resumed spec is picked up.
        MutatePolicy(spec.ProjectId, policy => policy.WorkRequestedAt = DateTimeOffset.UtcNow);
        return kind switch
        {
            EscalationKind.ApprovePlan => MoveStage(spec, SpecStage.Accepted, SpecStep.Build),
            EscalationKind.ApproveMerge => MoveStage(spec, SpecStage.NeedsReview, SpecStep.Merge),
            // Approve resumes from the active state's own step (defaulting to its first).
            EscalationKind.Paused => MoveStage(spec, ResumeStage(step), step),
            EscalationKind.StepFailed when step == SpecStep.Triage
                => MoveStage(spec, SpecStage.Inbox, SpecStep.Triage),
            // The lane is preserved (NeedsReview/Merge): approve means "re-run the merge",
            // because approving already-merged work must NOT push it a second time.
            EscalationKind.StepFailed when step == SpecStep.Merge && string.IsNullOrWhiteSpace(notes)
                => MoveStage(spec, SpecStage.NeedsReview, SpecStep.Merge),
            // One ratification covers validation and its retry merge. Notes are new product
            // direction, so the work is validated again before merging.
            EscalationKind.StepFailed when step is SpecStep.Validate or SpecStep.Merge
                => MoveStage(spec, SpecStage.NeedsReview, SpecStep.Validate),
            // Perimeter/Stuck/SplitSuggested mean the fixer touched governed files, used
            // its whole budget, or the feature is too big for one lane. Approving restarts
            // the build from a fresh lane with fresh eyes.
            _ => MoveStage(spec, SpecStage.Accepted, SpecStep.None),
        };
    }

    /// Operator hold: a spec the factory is actively working on pauses in Needs you (re-enter
    /// in place, like a pause) so scope/route/manual changes can be made without a race.
    public FactorySpec HoldSpec(string specId, string notes)
    {
        var spec = RequireSpec(specId);
        // Inbox, rejected, shipped and already-held specs cannot be held.
        if (spec.Stage is not (SpecStage.Accepted or SpecStage.InProgress or SpecStage.NeedsReview))
            throw new InvalidOperationException("Only a spec the factory is working on can be held.");
        var reason = string.IsNullOrWhiteSpace(notes) ? "Held by you — approve to put it back on the line" : notes.Trim();
        // The current step is kept so approving the pause resumes exactly where work stopped.
        return MoveStage(spec, SpecStage.NeedsYou, spec.Step, EscalationKind.Paused, reason);
    }

    /// Verifies that a spec an operator asks to re-check is in review and has a lane.
    public FactorySpec RequireCheckable(string specId)
    {
        var spec = RequireSpec(specId);
        if (spec.Stage != SpecStage.NeedsReview) throw new InvalidOperationException("Only a spec in needs review can be re-checked.");
        if (string.IsNullOrWhiteSpace(spec.WorktreePath)) throw new InvalidOperationException("This spec has no lane yet — nothing to check.");
        return spec;
    }

    /// Approve-back-in-place for an in-progress stage = re-enter that stage.
    private static SpecStage ResumeStage(SpecStep step) => step switch
    {
        SpecStep.Validate or SpecStep.Merge => SpecStage.NeedsReview,
        SpecStep.Fix => SpecStage.InProgress,
        _ => SpecStage.Accepted,
    };

    public FactorySpec RejectSpec(string specId, string reason)
    {
        var spec = RequireSpec(specId);
        return MoveStage(spec, SpecStage.Rejected, reason: reason?.Trim() ?? "Rejected by operator");
    }

    public void RecordEvent(FactorySpec spec, string level, string message)
    {
        lock (_gate)
        {
            // The sequence is the count of existing events, taken under the lock so concurrent
            // writers do not both get the same number.
            var next = _store.Query<FactorySpecEvent>(e => e.SpecId == spec.Id).Count;
            _store.Add(new FactorySpecEvent
            {
                Id = Ids.New("spec_event"),
                ProjectId = spec.ProjectId,
                SpecId = spec.Id,
                Sequence = next,
                Level = level,
                Message = message.Length <= 4000 ? message : message[..4000] + "…",
                CreatedAt = DateTimeOffset.UtcNow,
            });
        }
    }

    public IReadOnlyList<FactorySpecEvent> SpecEvents(string specId) =>
        _store.Query<FactorySpecEvent>(e => e.SpecId == specId).OrderBy(e => e.Sequence).ToList();

    // ---------- holdouts ----------

    public IReadOnlyList<FactoryHoldout> Holdouts(string projectId) =>
        _store.Query<FactoryHoldout>(h => h.ProjectId == projectId);

    public FactoryHoldout AddHoldout(string projectId, string title, string content)
    {
        RequireDark(projectId);
        return _store.Add(new FactoryHoldout
        {
            Id = Ids.New("holdout"),
            ProjectId = projectId,
            Title = title.Trim(),
            Content = content.Trim(),
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow,
        });
    }

    public FactoryHoldout UpdateHoldout(string holdoutId, string title, string content)
    {
        var holdout = _store.Get<FactoryHoldout>(holdoutId)
            ?? throw new KeyNotFoundException($"Unknown holdout '{holdoutId}'.");
        holdout.Title = title.Trim();
        holdout.Content = content.Trim();
        holdout.UpdatedAt = DateTimeOffset.UtcNow;
        return _store.Update(holdout);
    }

    public bool RemoveHoldout(string holdoutId) => _store.Remove<FactoryHoldout>(holdoutId);

    // ---------- governance files ----------

    /// The file set the planner/fixer read and the operator edits. Reported absent too, so
    /// the shop can show the gap instead of pretending it exists.
    public static readonly string[] GuidanceFiles = ["CLAUDE.md", "FACTORY_RULES.md", "MISSION.md"];

    public IReadOnlyList<GuidanceFile> ReadGuidance(string projectId)
    {
        var project = RequireDark(projectId);
        var policy = RequirePolicy(projectId);
        return GuidanceFiles.Select(f =>
        {
            var path = Path.Combine(project.RepoPath, f);
            var exists = File.Exists(path);
            var content = "";
            if (exists) { try { content = File.ReadAllText(path); } catch { /* unreadable */ } }
            // Not on disk: show the attached default (FACTORY_RULES.md arrives this way).
            var unsaved = !exists && policy.DefaultGuidance.ContainsKey(f);
            if (unsaved) content = policy.DefaultGuidance[f];
            return new GuidanceFile(f, exists, content, unsaved);
        }).ToList();
    }

    /// The file exists in the project → write it. Otherwise the content is kept as an
    /// attached default, used verbatim unless the file is later created.
    public GuidanceFile WriteGuidance(string projectId, string file, string content)
    {
        var project = RequireDark(projectId);
        if (!GuidanceFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException($"'{file}' is not a governance file.");
        // The canonical casing from the list is used for both the path and the default key, so
        // claude.md and CLAUDE.MD style inputs map to one entry.
        var canonical = GuidanceFiles.First(f => string.Equals(f, file, StringComparison.OrdinalIgnoreCase));
        var path = Path.Combine(project.RepoPath, canonical);
        // Only an existing file is written; this never creates a new governance file in the
        // repository.
        if (File.Exists(path))
        {
            File.WriteAllText(path, content);
            return new GuidanceFile(canonical, true, content, false);
        }
        MutatePolicy(projectId, policy => policy.DefaultGuidance[canonical] = content);
        return new GuidanceFile(canonical, false, content, true);
    }

    /// Changed paths (repo-relative, forward slashes) that match any perimeter pattern.
    public static IReadOnlyList<string> PerimeterViolations(IEnumerable<string> changedPaths, IReadOnlyList<string> perimeter)
    {
        var regexes = perimeter.Select(GlobToRegex).ToList();
        return changedPaths
            .Select(p => p.Replace('\\', '/').TrimStart('/'))
            .Where(p => regexes.Any(r => r.IsMatch(p)))
            .Distinct()
            .ToList();
    }

    /// `**` = any segments, `*` = any chars within a segment.
    internal static Regex GlobToRegex(string glob)
    {
        var pattern = glob.Replace('\\', '/').TrimStart('/');
        var rx = Regex.Escape(pattern)
                      .Replace("\\*\\*/", "(?:.*/)?")   // **/ matches zero or more directories
                      .Replace("\\*\\*", ".*")
                      .Replace("\\*", "[^/]*");
        return new Regex("^" + rx + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    // ---------- readiness ----------

    public async Task<ReadinessReport> ReadinessAsync(string projectId, CancellationToken ct = default)
    {
        var project = RequireDark(projectId);
        var policy = RequirePolicy(projectId);
        var checks = new List<ReadinessCheck>();

        // Previous workspace agents may still be stopping after the move to Dark Factory.
        if (RetirementPending(project.WorkspaceId))
            checks.Add(new("retirement", "Previous workspace agents have stopped",
                "Finishing the move to Dark Factory; existing agents are still stopping.",
                false, "Wait for existing agents to stop"));

        var isRepo = await _git.IsRepoAsync(project.RepoPath, ct);
        // Dirtiness is only queried for a repository; a non-repo is reported as clean.
        var dirty = isRepo && await _git.IsDirtyAsync(project.RepoPath, ct);
        // Audit the branch verification will run against — the target checkout may sit on a
        // different one (verification uses disposable snapshots, never the working tree).
        var branch = isRepo ? await _git.ResolveBranchAsync(project.RepoPath, project.TargetBranch, ct) : "";
        // An empty head means the branch has no commit, and then the gate proof below can never
        // count as current.
        var head = isRepo ? await _git.ResolveCommitAsync(project.RepoPath, "refs/heads/" + branch, ct) : "";
        checks.Add(new("repo", "Repository is ready for isolated work",
            !isRepo ? "not a git repository"
                : head.Length == 0 ? $"Target branch '{branch}' has no commit. Create an initial commit or choose an existing branch."
                : branch + " · checks and tasks use separate worktrees" + (dirty ? " · local edits are excluded; merging waits for a clean checkout" : ""),
            isRepo && head.Length > 0, !isRepo ? "Pick a git repository" : head.Length == 0 || dirty ? "Review local changes" : null));

        var guidance = ReadGuidance(projectId);
        var missing = guidance.Where(f => string.IsNullOrWhiteSpace(f.Content)).Select(f => f.File).ToList();
        checks.Add(new("guidance", "Project guidance is ready",
            missing.Count == 0 ? string.Join(" · ", guidance.Select(f => f.File + (f.IsDefault ? " (factory default)" : "")))
                               : "missing: " + string.Join(", ", missing),
            missing.Count == 0, missing.Count == 0 ? null : "Edit project guidance"));

        checks.Add(new("perimeter", "The perimeter lists at least one path",
            $"{policy.Perimeter.Count} glob{(policy.Perimeter.Count == 1 ? "" : "s")} protected",
            policy.Perimeter.Count > 0, policy.Perimeter.Count > 0 ? null : "Add protected paths"));

        // A proof only counts for the CURRENT command at THIS repository revision and branch:
        // editing the command, switching branches or committing new work invalidates it — nobody
        // stakes a run on a stale signature. The host also re-proves before arming/starting.
        var gateProven = !string.IsNullOrWhiteSpace(policy.GateCommand)
            && policy.GateProvenAt is not null && policy.GateProvenExitCode == 0
            && head.Length > 0 && policy.GateProvenHead == head
            && policy.GateProvenBranch == branch;
        checks.Add(new("gate", "The deterministic gate exits 0 on a clean checkout",
            !string.IsNullOrWhiteSpace(policy.GateCommand)
                ? (gateProven ? $"proven {policy.GateProvenAt:u}"
                   : policy.GateProvenAt is null ? "not run yet — run it now to prove it"
                   : policy.GateProvenExitCode == 0 ? "Target revision changed — verification will run again when you start"
                   : $"last run exited {policy.GateProvenExitCode}")
                : policy.SetupSummary.Length > 0 ? policy.SetupSummary : "no gate command set",
            gateProven, gateProven ? null : (!string.IsNullOrWhiteSpace(policy.GateCommand) ? "Run it" : "Set a gate command")));

        var holdoutCount = Holdouts(projectId).Count;
        checks.Add(new("holdouts", "At least one holdout scenario is sealed",
            $"{holdoutCount} scenario{(holdoutCount == 1 ? "" : "s")} sealed",
            holdoutCount > 0, holdoutCount > 0 ? null : "Write one"));

        checks.Add(new("sessions", "Build and validate steps run in separate sessions", "locked", true));

        // Codex reports tokens, not cost: once any limit is set, a Codex route needs a token limit.
        var anyLimit = project.UsageLimitTokens > 0 || project.UsageLimitUsd > 0
                       || policy.ShiftBudgetTokens > 0 || policy.ShiftBudgetUsd > 0;
        var hasCodex = policy.StepRoutes.Any(r => r.Agent == "codex");
        // A Codex route with only dollar limits would have no enforceable cap, which fails the
        // budget check.
        var codexTokenless = anyLimit && hasCodex && project.UsageLimitTokens <= 0
                             && policy.ShiftBudgetTokens <= 0;
        checks.Add(new("budget", "Budget settings are valid",
            codexTokenless ? "Codex reports tokens, not USD cost — a token limit is required"
                : anyLimit ? DescribeBudget(project, policy) : "no limits at all",
            !codexTokenless,
            codexTokenless ? "Set a token budget or remove all limits" : null));

        var canDeploy = !string.IsNullOrWhiteSpace(policy.DeployCommand);
        // Merge mode is ready on its own; deploy mode needs a command.
        var deliveryReady = policy.DeliveryMode == DeliveryMode.Merge || canDeploy;

        checks.Add(new("delivery", "Delivery is decided",
            policy.DeliveryMode == DeliveryMode.Merge ? "stops at merged code — deploying stays a manual step"
                : canDeploy ? "merge, then deploy: " + policy.DeployCommand
                : "merge-then-deploy is selected but no deploy command is set",
            deliveryReady, deliveryReady ? null : "Set a deploy command (or choose stop-at-merge)"));

        return new ReadinessReport(checks, checks.All(c => c.Passed));
    }

    /// Runs the saved gate from its declared repository and records exit status + bounded output.
    public async Task<FactoryDarkPolicy> ProveGateAsync(string projectId, CancellationToken ct = default)
    {
        var project = RequireDark(projectId);
        var policy = RequirePolicy(projectId);
        if (string.IsNullOrWhiteSpace(policy.GateCommand)) throw new InvalidOperationException("No gate command is set.");
        if (!await _git.IsRepoAsync(project.RepoPath, ct)) throw new InvalidOperationException("Pick a git repository before running verification.");
        // Verify exactly what the factory would operate on: the resolved target branch, not
        // whichever branch the target checkout happens to be sitting on right now.
        var branch = await _git.ResolveBranchAsync(project.RepoPath, project.TargetBranch, ct);
        var head = await _git.ResolveCommitAsync(project.RepoPath, "refs/heads/" + branch, ct);
        if (head.Length == 0)
            throw new InvalidOperationException($"Target branch '{branch}' has no commit to verify. Commit the project first.");
        lock (_gate)
        {
            // The project is reloaded inside the lock so the update does not overwrite a
            // concurrent write from the earlier read.
            project = RequireDark(projectId);
            // An unset target or a main/master default is pinned to the branch actually resolved,
            // so later runs verify the same branch.
            if (string.IsNullOrWhiteSpace(project.TargetBranch)
                || project.TargetBranch is "main" or "master")
            {
                project.TargetBranch = branch;
                project.UpdatedAt = DateTimeOffset.UtcNow;
                _store.Update(project);
            }
        }
        // Isolation proof: the gate runs over a disposable snapshot of the committed tree,
        // never the operator's working directory (their dev servers must not be killed by
        // the proof and their edits must not validate the wrong build).
        var (exitCode, output) = await FactoryVerification.RunAsync(
            projectId, project.RepoPath, head, policy.GateCommand, _git, ct);
        var finalHead = await _git.ResolveCommitAsync(project.RepoPath, "refs/heads/" + branch, ct);
        if (head != finalHead)
        {
            // The proof covered a commit that is no longer the branch tip, so a nonzero code is
            // recorded, which keeps the readiness gate check from passing even if the command
            // itself exited 0.
            exitCode = 125;
            output += "\nThe target branch changed during verification. Verify again before starting.";
        }
        var saved = RecordGateProof(projectId, policy.GateCommand, exitCode, output, head, branch);
        // Recording is accurate, but a newer control-plane stop must still win over the
        // caller's preceding Start/Continue operation.
        if (saved.StopRequestedAt != policy.StopRequestedAt)
            throw new InvalidOperationException("A newer stop request superseded startup. Verification was recorded; run again when ready.");
        return saved;
    }

    internal FactoryDarkPolicy RecordGateProof(string projectId, string command, int exitCode, string output = "", string head = "", string branch = "") =>
        MutatePolicy(projectId, current =>
        {
            // A proof taken for a command that has since been edited is dropped, so a result can
            // never be attached to a different command.
            if (!string.Equals(current.GateCommand, command, StringComparison.Ordinal)) return;
            current.GateProvenAt = DateTimeOffset.UtcNow;
            current.GateProvenExitCode = exitCode;
            // Keeps the last 12,000 characters, where a failing test run usually reports its
            // errors.
            current.GateProvenOutput = output.Length <= 12000 ? output : output[^12000..];
            current.GateProvenHead = head;
            current.GateProvenBranch = branch;
        });

    /// Re-check readiness and write the policy under one host lock. A newer stop wins: the
    /// stale arm is discarded instead of resurrecting an autonomous worker.
    /// Caller-supplied snapshots can never arm. This daemon-owned operation is the single arm path.
    public async Task<FactoryDarkPolicy> SetArmedAsync(string projectId, bool armed, bool force, CancellationToken ct = default)
    {
        var snapshot = RequirePolicy(projectId);
        ReadinessReport? readiness = null;
        if (armed)
        {
            readiness = await ReadinessAsync(projectId, ct);
            if (!readiness.Ready && !force)
            {
                var failing = readiness.Checks.Count(c => !c.Passed);
                throw new InvalidOperationException(
                    $"Not armed — {failing} readiness check(s) failing. Pass force to arm anyway (recorded).");
            }
        }
        return MutatePolicy(projectId, policy =>
        {
            if (armed)
            {
                // Readiness ran outside the lock, so both the stop timestamp and UpdatedAt are
                // compared with the snapshot taken before it; any write in between aborts the arm
                // instead of arming on a stale report.
                if (policy.StopRequestedAt != snapshot.StopRequestedAt)
                    throw new InvalidOperationException("A newer stop request superseded arming; run readiness again to arm.");
                if (policy.UpdatedAt != snapshot.UpdatedAt)
                    throw new InvalidOperationException("Policy changed during readiness; check the latest settings before arming.");
                policy.Armed = true;
                // A forced arm is remembered: ForceArmed is true exactly when readiness failed at
                // arm time, and it is cleared again on disarm.
                policy.ForceArmed = !readiness!.Ready;
                policy.ConsecutiveFailedShifts = 0;   // a manual re-arm is a fresh decision
                policy.StoppedReason = "";
                policy.WorkRequestedAt = DateTimeOffset.UtcNow;   // a fresh arm is a work request
            }
            else
            {
                policy.Armed = false;
                policy.ForceArmed = false;
                // Control-plane, mutation-time: the worker may be mid-sleep and may have
                // loaded this snapshot before the operator clicked stop.
                policy.StopRequestedAt = DateTimeOffset.UtcNow;
            }
        });
    }

    // ---------- shifts ----------

    public IReadOnlyList<FactoryShift> Shifts(string projectId, int limit = 50) =>
        _store.Query<FactoryShift>(s => s.ProjectId == projectId).OrderByDescending(s => s.Number).Take(limit).ToList();

    public FactoryShift BeginShift(FactoryProject project, FactoryDarkPolicy policy, ShiftTrigger trigger) =>
        BeginShift(project, policy, trigger, null)
        ?? throw new InvalidOperationException("Existing workspace agents must stop before Dark Factory can start.");

    public FactoryShift? BeginShift(FactoryProject project, FactoryDarkPolicy policy, ShiftTrigger trigger, DarkShiftStartIntent? startIntent)
    {
        lock (_gate)
        {
            policy = RequirePolicy(project.Id);
            // A stop written after the start was requested cancels the shift; null lets the caller
            // report why.
            if (startIntent is not null && policy.StopRequestedAt != startIntent.StopRequestedAt)
                return null;
            // No shift starts while workspace agents from before the move are still stopping.
            if (RetirementPending(project.WorkspaceId)) return null;
            var shift = _store.Add(new FactoryShift
            {
                Id = Ids.New("shift"),
                WorkspaceId = project.WorkspaceId,
                ProjectId = project.Id,
                Number = policy.NextShiftNumber,
                Trigger = trigger,
                RequiresArmed = trigger == ShiftTrigger.Scheduled || policy.Armed,
                StartedAt = DateTimeOffset.UtcNow,
            });
            policy.NextShiftNumber++;
            policy.LastShiftAt = shift.StartedAt;
            _store.Update(policy);
            return shift;
        }
    }

    public FactoryShift SaveShift(FactoryShift shift) => _store.Update(shift);

    private bool RetirementPending(string workspaceId) =>
        _store.Query<FactoryRetirement>(r => r.WorkspaceId == workspaceId && r.CompletedAt is null).Count > 0;

    // ---------- summary for the dashboard ----------

    public object Summary(string projectId)
    {
        var policy = RequirePolicy(projectId);
        var specs = _store.Query<FactorySpec>(s => s.ProjectId == projectId);
        var lastShift = Shifts(projectId, 1).FirstOrDefault();
        var weekAgo = DateTimeOffset.UtcNow.AddDays(-7);
        return new
        {
            policy.Armed,
            policy.ForceArmed,
            policy.Rehearsal,
            policy.Autonomy,
            policy.StoppedReason,
            inbox = specs.Count(s => s.Stage == SpecStage.Inbox),
            queued = specs.Count(s => s.Stage == SpecStage.Accepted),
            inFlight = specs.Count(s => s.Stage is SpecStage.InProgress or SpecStage.NeedsReview),
            needsYou = specs.Count(s => s.Stage == SpecStage.NeedsYou),
            shippedThisWeek = specs.Count(s => s.Stage == SpecStage.Shipped && s.ShippedAt >= weekAgo),
            lastShiftAt = policy.LastShiftAt,
            nextShiftAt = policy.Armed ? policy.LastShiftAt is { } last ? last.AddSeconds(policy.CadenceSeconds) : DateTimeOffset.UtcNow : (DateTimeOffset?)null,
            lastShiftRunning = lastShift?.Status == "running",
            tokensThisWeek = specs.Sum(s => s.TokensSpent) + policy.SelfPromptTokensSpent,
            costThisWeek = specs.Sum(s => s.CostUsd) + policy.SelfPromptCostUsd,
        };
    }

    private static string DescribeBudget(FactoryProject project, FactoryDarkPolicy policy)
    {
        var parts = new List<string>();
        if (project.UsageLimitTokens > 0) parts.Add($"{project.UsageLimitTokens:N0} tokens total");
        if (project.UsageLimitUsd > 0) parts.Add($"${project.UsageLimitUsd:0.##} total");
        if (policy.ShiftBudgetTokens > 0) parts.Add($"{policy.ShiftBudgetTokens:N0}/shift");
        if (policy.ShiftBudgetUsd > 0) parts.Add($"${policy.ShiftBudgetUsd:0.##}/shift");
        // With neither total cap set, the text warns that shifts keep repeating until disarmed.
        if (project.UsageLimitTokens <= 0 && project.UsageLimitUsd <= 0)
            parts.Add("no total cap — shifts repeat until you disarm");
        return string.Join(" · ", parts);
    }

    /// Cost posture = the per-step model routing, in dollars.
    internal static string NormalizePosture(string? posture) => posture?.Trim().ToLowerInvariant() switch
    {
        "economy" => "economy",
        "quality" => "quality",
        "custom" => "custom",
        _ => "balanced",
    };

    internal static List<FactoryStepRoute> DefaultRoutes(string posture)
    {
        var (triage, plan, build, validate) = posture switch
        {
            "economy" => ("haiku", "sonnet", "sonnet", "sonnet"),
            "quality" => ("sonnet", "opus", "opus", "fable"),
            _ => ("haiku", "sonnet", "sonnet", "opus"),
        };
        return new()
        {
            new() { Step = "triage", Agent = "claude", Model = triage, Tries = 1 },
            new() { Step = "plan", Agent = "claude", Model = plan, Tries = 2 },
            new() { Step = "build", Agent = "claude", Model = build, Tries = 3 },
            new() { Step = "test", Agent = "claude", Model = build, Tries = 2 },
            new() { Step = "validate", Agent = "claude", Model = validate, Tries = 1 },
            new() { Step = "fix", Agent = "claude", Model = build, Tries = 2 },
        };
    }

    private static List<FactoryStepRoute> NormalizeRoutes(List<FactoryStepRoute> routes)
    {
        var known = new[] { "triage", "plan", "build", "test", "validate", "fix" };
        // Steps are matched case-insensitively and only the first route for each step is kept;
        // unknown steps are dropped.
        var byStep = routes.Where(r => known.Contains(r.Step?.Trim().ToLowerInvariant()))
                           .GroupBy(r => r.Step.Trim().ToLowerInvariant())
                           .ToDictionary(g => g.Key, g => g.First());
        var defaults = DefaultRoutes("balanced");
        // The result always holds all six steps in a fixed order; missing ones take the balanced
        // default.
        return known.Select(step =>
        {
            if (!byStep.TryGetValue(step, out var r))
                return defaults.First(d => d.Step == step);            // missing step: default it
            return new FactoryStepRoute
            {
                Step = step,
                Agent = r.Agent?.Trim().ToLowerInvariant() == "codex" ? "codex" : "claude",
                Model = r.Model?.Trim() ?? "",                         // "" = harness/local default
                Tries = Math.Clamp(r.Tries, 1, 5),
            };
        }).ToList();
    }

    private static List<FactoryCheckSpec> DefaultChecks() =>
    [
        new() { Kind = "deterministic_gate", Name = "Deterministic gate", ValidatorOnly = true },
        new() { Kind = "holdouts", Name = "Holdout scenarios", ValidatorOnly = true },
        new() { Kind = "visual", Name = "Visual judging", ValidatorOnly = true, Enabled = false },
        new() { Kind = "e2e", Name = "E2E as the real user", ValidatorOnly = true, Enabled = false },
        new() { Kind = "integration", Name = "Integration", ValidatorOnly = false, Enabled = false },
        new() { Kind = "unit", Name = "Unit", ValidatorOnly = false, Enabled = false },
        new() { Kind = "static", Name = "Static (types, lint, compiler)", ValidatorOnly = false, Enabled = false },
    ];

    /// Security: gate and holdouts are validator-only, by rule, not by setting.
    private static List<FactoryCheckSpec> NormalizeChecks(List<FactoryCheckSpec> checks)
    {
        var normalized = checks.Where(c => !string.IsNullOrWhiteSpace(c.Kind))
            .Select(c => new FactoryCheckSpec
            {
                Kind = c.Kind.Trim().ToLowerInvariant(),
                Name = string.IsNullOrWhiteSpace(c.Name) ? c.Kind : c.Name.Trim(),
                Command = c.Command?.Trim() ?? "",
                ValidatorOnly = c.ValidatorOnly,
                Enabled = c.Enabled,
            }).ToList();
        // Whatever the request says, the gate and holdout checks stay hidden from the fixer.
        foreach (var c in normalized)
            if (c.Kind is "deterministic_gate" or "holdouts") c.ValidatorOnly = true;
        return normalized;
    }

    // SpecStage/Escalation values are stored and shown in the wire's nomenclature
    // (snake_case) so the dashboard can share them as-is with the publish format.
    internal static string Wire(Enum value)
    {
        var name = value.ToString();
        var sb = new System.Text.StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c))
            {
                // An underscore goes before an uppercase letter that follows a lowercase one, or
                // that starts a new word after an uppercase run: NeedsYou becomes needs_you,
                // StepFailed becomes step_failed, and ABCDef becomes abc_def. The first character
                // never gets one.
                if (i > 0 && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
                    sb.Append('_');
                sb.Append(char.ToLowerInvariant(c));
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
