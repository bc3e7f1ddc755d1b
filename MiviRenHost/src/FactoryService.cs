/*
 * Keeps the state of assist factories in the store: projects and their settings, one loop program
 * per program kind, a queue of work items that moves from Queued to Running and then to
 * AwaitingApproval or a final status, numbered loop reports with their event log, project
 * knowledge typed in or read from local files, and per-role model pins. The internal hooks carry
 * one item through its run: ClaimNext marks it Running, OpenLoopReport gives it a numbered report,
 * AttachMission links its missions, and CompleteWork or MarkAwaitingApproval ends it, after which
 * ResolveReport settles an awaiting loop. Every read-modify-write holds the single _gate lock. C#
 * locks are reentrant, so methods that already hold it can call Programs, CompleteWork or AddEvent
 * on the same thread without blocking. Each change to a work item's status also appends a loop
 * event.
 */
using MiviRen;
using MiviRen.Coordination;
using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Host;

/// <summary>
/// The loop factory control plane: projects, their loop programs, the work-item queue, loop reports
/// and events, project knowledge and model routing. The HTTP handlers and
/// <see cref="FactorySupervisor"/> share this singleton.
/// </summary>
public sealed class FactoryService
{
    /// <summary>
    /// Every entity this service reads or writes lives in this store; apart from the lock and the
    /// constant tables below, the service holds no state of its own.
    /// </summary>
    private readonly IVelleraStore _store;
    /// <summary>
    /// The store hands out copies and Update replaces the whole row, so every read-modify-write
    /// runs under this lock.
    /// </summary>
    private readonly object _gate = new();

    public FactoryService(IVelleraStore store)
    {
        _store = store;
    }

    // ---------- projects & state ----------

    public IReadOnlyList<FactoryProject> Projects(string workspaceId) =>
        _store.Query<FactoryProject>(p => p.WorkspaceId == workspaceId)
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Returns null for an unknown id; Require below throws KeyNotFoundException instead and is
    /// used wherever a missing project has to stop the call.
    /// </summary>
    public FactoryProject? Project(string projectId) => _store.Get<FactoryProject>(projectId);

    public FactoryProject Require(string projectId) =>
        _store.Get<FactoryProject>(projectId)
            ?? throw new KeyNotFoundException($"Unknown factory project '{projectId}'.");

    /// <summary>
    /// Creates the project under the caller's id or rewrites the settings of an existing assist
    /// project. Each argument is trimmed, normalised or clamped before it is stored. Fields it does
    /// not take, such as State, Kind, CurrentActivity, LastTickAt and LastLoopAt, keep their
    /// current values on an update.
    /// </summary>
    public FactoryProject UpsertProject(string workspaceId, string projectId, string name, string repoPath,
        string? targetBranch, string? factoryBranchPrefix, string? routingStrategy, long usageLimitTokens,
        double usageLimitUsd, string? checkCommand, bool autonomousWhenIdle, int maxConcurrentLoops,
        string[]? excludedModels, bool lightsOut, bool autoMerge, bool autoDeleteBranches, int bugBatchSize,
        int bugFixConcurrency, bool autoRunTests)
    {
        // The whole lookup-then-write runs under the lock, so two calls for the same new id cannot
        // both see it as missing and both seed programs.
        lock (_gate)
        {
            FactoryProject? project = _store.Get<FactoryProject>(projectId);
            // Captured before project is replaced by the new record, so only the first write for
            // an id seeds the loop programs below.
            var created = project is null;
            if (project is null)
            {
                // A new project always starts Stopped and as an assist factory; State and Kind are
                // not assigned again below, so an update never restarts or reclassifies an
                // existing project.
                project = new FactoryProject
                {
                    Id = projectId,
                    WorkspaceId = workspaceId,
                    Kind = FactoryKind.Assist,
                    State = FactoryState.Stopped,
                    SafetyDefaultsApplied = true,
                    CurrentActivity = "idle",
                };
            }
            else if (project.Kind == FactoryKind.Dark)
            {
                // A dark line is never turned back into an assist factory.
                throw new InvalidOperationException("This project already exists as a dark factory.");
            }

            project.Name = name.Trim();
            project.RepoPath = repoPath.Trim();
            // A null target branch is stored as an empty string, never as null.
            project.TargetBranch = targetBranch?.Trim() ?? "";
            // A blank prefix falls back to the default, so a dark line's spec branches always have
            // a prefix to live under.
            project.FactoryBranchPrefix = string.IsNullOrWhiteSpace(factoryBranchPrefix) ? "vellera/factory" : factoryBranchPrefix.Trim();
            // Only the three known strategies survive; anything else, including null, becomes
            // balanced. Example: " STRONG " trims and lowercases to "strong"; "fastest" becomes
            // "balanced".
            project.RoutingStrategy = routingStrategy?.Trim().ToLowerInvariant() switch
            {
                "cheap_first" => "cheap_first",
                "strong" => "strong",
                _ => "balanced",
            };
            // Negative limits are raised to 0, and 0 means no token limit in Usage.
            project.UsageLimitTokens = Math.Max(0, usageLimitTokens);
            // NaN and either infinity are stored as 0, so a non-finite input never sets a dollar
            // limit.
            project.UsageLimitUsd = double.IsFinite(usageLimitUsd) ? Math.Max(0, usageLimitUsd) : 0;
            // A blank command is stored as null, matching the property's null default; a given one
            // is trimmed.
            project.CheckCommand = string.IsNullOrWhiteSpace(checkCommand) ? null! : checkCommand.Trim();
            project.AutonomousWhenIdle = autonomousWhenIdle;
            // Example: 0 is stored as 1 and 25 as 10, so ClaimNext always allows between one and
            // ten running items.
            project.MaxConcurrentLoops = Math.Clamp(maxConcurrentLoops, 1, 10);
            // Entries are trimmed, blanks and nulls dropped, and duplicates removed ignoring case,
            // keeping the first spelling seen. Example: ["Claude-X ", "claude-x", ""] becomes
            // ["Claude-X"].
            project.ExcludedModels = (excludedModels ?? [])
                .Select(m => m?.Trim() ?? "")
                .Where(m => m.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            project.LightsOut = lightsOut;
            project.AutoMerge = autoMerge;
            project.AutoDeleteBranches = autoDeleteBranches;
            // Example: 0 becomes 1 and 80 becomes 50.
            project.BugBatchSize = Math.Clamp(bugBatchSize, 1, 50);
            // Example: 0 becomes 1 and 12 becomes 10.
            project.BugFixConcurrency = Math.Clamp(bugFixConcurrency, 1, 10);
            project.AutoRunTests = autoRunTests;
            project.UpdatedAt = DateTimeOffset.UtcNow;
            // The new project is written with Update rather than Add; the Require below reads it
            // back from the store.
            _store.Update(project);
            // Seeds the two disabled loop programs once, right after the project row exists,
            // because Programs returns nothing for an unknown project.
            if (created) Programs(projectId);
            // Returns the stored row read back, not the local object that was written.
            return Require(projectId);
        }
    }

    /// <summary>
    /// Sets the lifecycle state and rewrites CurrentActivity to match; every state other than
    /// Running and Draining shows as "stopped".
    /// </summary>
    public FactoryProject SetState(string projectId, FactoryState state)
    {
        lock (_gate)
        {
            var project = Require(projectId);
            project.State = state;
            project.CurrentActivity = state switch
            {
                FactoryState.Running => "waiting for work",
                FactoryState.Draining => "draining — finishing current loops",
                _ => "stopped",
            };
            project.UpdatedAt = DateTimeOffset.UtcNow;
            return _store.Update(project);
        }
    }

    // ---------- programs ----------

    /// <summary>Accepts "test" and "improvement" in any case; numbers are refused.</summary>
    public static bool TryParseProgramKind(string? value, out FactoryProgramKind kind)
    {
        // Null, blank and any other word leave kind at its default and return false; only the two
        // words match after trimming and lowercasing.
        switch (value?.Trim().ToLowerInvariant())
        {
            case "test": kind = FactoryProgramKind.Test; return true;
            case "improvement": kind = FactoryProgramKind.Improvement; return true;
            default: kind = default; return false;
        }
    }

    /// <summary>One program per <see cref="FactoryProgramKind"/>; missing ones are seeded (disabled).</summary>
    public IReadOnlyList<FactoryLoopProgram> Programs(string projectId)
    {
        // Checking for and adding missing kinds under the lock keeps two concurrent calls from
        // seeding the same kind twice.
        lock (_gate)
        {
            FactoryProject? project = _store.Get<FactoryProject>(projectId);
            // An unknown project yields an empty list and seeds nothing.
            if (project is null) return [];
            var programs = _store.Query<FactoryLoopProgram>(p => p.ProjectId == projectId).ToList();
            foreach (var kind in Enum.GetValues<FactoryProgramKind>())
            {
                if (programs.Any(p => p.Kind == kind)) continue;
                // The id is built from the project id and kind, e.g. "p1:test", so each project
                // has one program per kind. Enabled, cadence, approval, crew mode and priority
                // take the record defaults: off, 1800 seconds, approval required, "full", 50.
                programs.Add(_store.Add(new FactoryLoopProgram
                {
                    Id = $"{projectId}:{kind.ToString().ToLowerInvariant()}",
                    WorkspaceId = project.WorkspaceId,
                    ProjectId = projectId,
                    Kind = kind,
                    Name = kind == FactoryProgramKind.Test ? "Test loop" : "Improvement loop",
                    Description = kind == FactoryProgramKind.Test
                        ? "Runs the project's tests and checks and reports what fails."
                        : "Makes one small, well-scoped improvement to the project.",
                    Prompt = DefaultPrompt(kind),
                    UpdatedAt = DateTimeOffset.UtcNow,
                }));
            }
            // Highest priority first, then by enum order of kind. Example: an improvement program
            // at 70 comes before a test program at 50; at equal priority the kind with the lower
            // enum value comes first.
            return programs.OrderByDescending(p => p.Priority).ThenBy(p => p.Kind).ToList();
        }
    }

    /// <summary>
    /// Any kind other than Test gets the improvement prompt.
    /// </summary>
    private static string DefaultPrompt(FactoryProgramKind kind) => kind == FactoryProgramKind.Test
        ? "Run the project's tests and checks. Find failing tests and untested behaviour, fix clear and contained defects, and report what you found."
        : "Pick one small, well-scoped improvement (a bug, a rough edge, missing tests or docs), make it, and explain the change.";

    /// <summary>
    /// Rewrites one program's settings; prompt, crewMode and priority are left as they are when
    /// passed null, while enabled, cadence and approval are always written.
    /// </summary>
    public FactoryLoopProgram ConfigureProgram(string projectId, FactoryProgramKind kind, bool enabled,
        int cadenceSeconds, bool requireApproval, string? prompt, string? crewMode, int? priority)
    {
        lock (_gate)
        {
            // Rejects an unknown project with KeyNotFoundException before Programs would return an
            // empty list and First would fail with a less telling error.
            Require(projectId);
            var program = Programs(projectId).First(p => p.Kind == kind);
            program.Enabled = enabled;
            // Example: 30 is stored as 60 and 100000 as 86400, so a loop runs at most once a
            // minute and at least once a day.
            program.CadenceSeconds = Math.Clamp(cadenceSeconds, 60, 86400);
            program.RequireApproval = requireApproval;
            // An empty string still replaces the prompt with an empty one; only null keeps the old
            // text.
            if (prompt is not null) program.Prompt = prompt.Trim();
            if (crewMode is not null) program.CrewMode = NormalizeCrewMode(crewMode);
            // Example: 150 is stored as 100 and -5 as 0.
            if (priority is { } p) program.Priority = Math.Clamp(p, 0, 100);
            program.UpdatedAt = DateTimeOffset.UtcNow;
            return _store.Update(program);
        }
    }

    /// <summary>
    /// Example: " Custom:Reviewer,Tester " becomes "custom:reviewer,tester"; "custom:" with nothing
    /// after it, or any unknown word, becomes "full".
    /// </summary>
    private static string NormalizeCrewMode(string crewMode)
    {
        var mode = crewMode.Trim().ToLowerInvariant();
        return mode is "single" or "full" || (mode.StartsWith("custom:") && mode.Length > "custom:".Length) ? mode : "full";
    }

    /// <summary>Queues a manual run; an item of the program already queued or running is returned instead.</summary>
    public FactoryWorkItem QueueProgramRun(string projectId, string programId)
    {
        // A program id is accepted only together with its own project id, so a known program
        // cannot be queued through another project.
        var program = _store.Get<FactoryLoopProgram>(programId);
        if (program is null || program.ProjectId != projectId)
            throw new KeyNotFoundException($"Unknown factory program '{programId}'.");
        return QueueProgram(program, FactoryLoopTrigger.Operator);
    }

    internal FactoryWorkItem QueueAutonomousRun(FactoryLoopProgram program) =>
        QueueProgram(program, FactoryLoopTrigger.Autonomous);

    /// <summary>
    /// Shared by operator and autonomous runs: a program never has more than one Queued or Running
    /// item created through this path.
    /// </summary>
    private FactoryWorkItem QueueProgram(FactoryLoopProgram program, FactoryLoopTrigger trigger)
    {
        lock (_gate)
        {
            var open = _store.Query<FactoryWorkItem>(w => w.ProgramId == program.Id
                && w.Status is FactoryWorkStatus.Queued or FactoryWorkStatus.Running).FirstOrDefault();
            // The existing item is returned as it is, keeping its original trigger, priority and
            // brief; a manual run requested while an autonomous one waits does not become an
            // operator item.
            if (open is not null) return open;
            var now = DateTimeOffset.UtcNow;
            // Title, brief, priority and approval are copied from the program at queue time, so
            // later program edits do not change an item already queued.
            var item = _store.Add(new FactoryWorkItem
            {
                Id = Ids.New("fwi"),
                WorkspaceId = program.WorkspaceId,
                ProjectId = program.ProjectId,
                ProgramId = program.Id,
                Trigger = trigger,
                Title = program.Name,
                Brief = program.Prompt,
                Priority = program.Priority,
                RequireApproval = program.RequireApproval,
                Status = FactoryWorkStatus.Queued,
                CreatedAt = now,
                UpdatedAt = now,
            });
            // The item has no loop report yet, so this event carries no report id.
            RecordLoopEvent(item, "work.queued", $"Queued {item.Title} ({trigger.ToString().ToLowerInvariant()}).");
            return item;
        }
    }

    // ---------- work items ----------

    /// <summary>Queue order: highest priority first, then oldest first.</summary>
    public IReadOnlyList<FactoryWorkItem> WorkItems(string projectId, FactoryWorkStatus? status = null) =>
        _store.Query<FactoryWorkItem>(w => w.ProjectId == projectId && (status is null || w.Status == status))
            .OrderByDescending(w => w.Priority)
            .ThenBy(w => w.CreatedAt)
            .ToList();

    /// <summary>
    /// Queues free-form operator work, optionally tied to one program kind whose prompt is appended
    /// to the brief as guidance.
    /// </summary>
    public FactoryWorkItem QueueOperatorRequest(string projectId, string message, string? title, int priority,
        FactoryProgramKind? kind, bool? autoMerge)
    {
        // Checked before the lock and before the project lookup, so a blank message fails with
        // ArgumentException even for an unknown project.
        if (string.IsNullOrWhiteSpace(message))
            throw new ArgumentException("A message is required.");
        lock (_gate)
        {
            var project = Require(projectId);
            var text = message.Trim();
            // Only the first line of the message is considered for a default title.
            var firstLine = text.Split('\n')[0].Trim();
            // Programs seeds the kind if it is missing, so First always finds a program for an
            // existing project.
            var program = kind is { } k ? Programs(projectId).First(p => p.Kind == k) : null;
            var now = DateTimeOffset.UtcNow;
            // With no explicit title the first line is used, cut to 80 characters. Example: a
            // 120-character first line gives a title of its first 80 characters. With no kind,
            // approval is skipped only when autoMerge is exactly true; null or false still require
            // it.
            var item = _store.Add(new FactoryWorkItem
            {
                Id = Ids.New("fwi"),
                WorkspaceId = project.WorkspaceId,
                ProjectId = projectId,
                ProgramId = program?.Id,
                Trigger = FactoryLoopTrigger.Operator,
                Title = !string.IsNullOrWhiteSpace(title) ? title.Trim()
                    : firstLine.Length > 80 ? firstLine[..80] : firstLine,
                Brief = program is null ? text : $"{text}\n\nProgram guidance: {program.Prompt}",
                Priority = Math.Clamp(priority, 0, 100),
                // Without a program, an explicit auto-merge request is the only thing that skips approval.
                RequireApproval = program?.RequireApproval ?? autoMerge != true,
                AutoMerge = autoMerge,
                Status = FactoryWorkStatus.Queued,
                CreatedAt = now,
                UpdatedAt = now,
            });
            // Operator requests also carry no report id until a loop report is opened for them.
            RecordLoopEvent(item, "work.queued", $"Queued operator request: {item.Title}.");
            return item;
        }
    }

    /// <summary>Cancels a queued item; an item in any other status is returned unchanged.</summary>
    public FactoryWorkItem CancelQueuedWork(string workItemId, string? reason)
    {
        // Only a Queued item is canceled; Running, awaiting or final items come back unchanged and
        // no event is recorded for them.
        lock (_gate)
        {
            var item = RequireWork(workItemId);
            if (item.Status != FactoryWorkStatus.Queued) return item;
            var now = DateTimeOffset.UtcNow;
            item.Status = FactoryWorkStatus.Canceled;
            // A null reason is replaced by a default text, which also becomes the event message.
            item.Error = reason ?? "Canceled by operator.";
            item.CompletedAt = now;
            item.UpdatedAt = now;
            _store.Update(item);
            RecordLoopEvent(item, "work.canceled", item.Error);
            return item;
        }
    }

    /// <summary>
    /// Moves an item to AwaitingApproval or a final status and closes its loop report. An item that
    /// already reached a final status is returned unchanged.
    /// </summary>
    public FactoryWorkItem CompleteWork(string workItemId, FactoryWorkStatus status, string outcome, string summary)
    {
        // Status AwaitingApproval is not final, so a later call can still move the item to
        // Completed or Failed.
        lock (_gate)
        {
            var item = RequireWork(workItemId);
            // Makes repeated calls harmless: once final, the item, its report and the project are
            // not touched again and no event is added.
            if (IsFinal(item.Status)) return item;
            var now = DateTimeOffset.UtcNow;
            item.Status = status;
            // CompletedAt is stamped only for final statuses; moving to AwaitingApproval leaves it
            // unset.
            if (IsFinal(status)) item.CompletedAt = now;
            // The outcome is stored as the item's error only for failures and cancellations.
            if (status is FactoryWorkStatus.Failed or FactoryWorkStatus.Canceled) item.Error = outcome;
            item.UpdatedAt = now;
            _store.Update(item);

            // Items that never opened a report, or whose report is gone, skip this step.
            if (item.LoopReportId is not null && _store.Get<FactoryLoopReport>(item.LoopReportId) is { } report)
            {
                report.Outcome = outcome;
                report.Summary = summary;
                // Statuses without a mapping, such as Running or Queued, leave the report's status
                // as it was.
                report.Status = status switch
                {
                    FactoryWorkStatus.Completed => "complete",
                    FactoryWorkStatus.Failed => "failed",
                    FactoryWorkStatus.Canceled => "canceled",
                    FactoryWorkStatus.AwaitingApproval => "awaiting_approval",
                    _ => report.Status,
                };
                // Keeps the first completion time if the report was already closed.
                if (IsFinal(status)) report.CompletedAt ??= now;
                _store.Update(report);
            }

            // Any completion, including awaiting approval, counts as loop activity for the
            // project.
            if (item.ProjectId is not null && _store.Get<FactoryProject>(item.ProjectId) is { } project)
            {
                project.LastLoopAt = now;
                _store.Update(project);
            }
            // AwaitingApproval gets its own event name with an underscore; other statuses are
            // lowercased, e.g. "work.failed". Failures are logged at level error.
            RecordLoopEvent(item, status == FactoryWorkStatus.AwaitingApproval ? "work.awaiting_approval" : "work." + status.ToString().ToLowerInvariant(), outcome,
                status == FactoryWorkStatus.Failed ? "error" : "info");
            return item;
        }
    }

    /// <summary>Queues a fresh attempt of a failed or canceled item.</summary>
    public FactoryWorkItem RetryWork(string workItemId, string? reason)
    {
        // Creates a new item instead of reopening the old one, so the failed attempt keeps its own
        // history.
        lock (_gate)
        {
            var old = RequireWork(workItemId);
            // Example: a Completed or Running item throws here.
            if (old.Status is not (FactoryWorkStatus.Failed or FactoryWorkStatus.Canceled))
                throw new InvalidOperationException($"Only failed or canceled work can be retried (status: {old.Status}).");
            // Only a retry that is still queued, running or awaiting approval blocks; once it
            // reaches a final status, the same old item can be retried again.
            if (_store.Query<FactoryWorkItem>(w => w.RetryOfWorkItemId == old.Id && !IsFinal(w.Status)).Count > 0)
                throw new InvalidOperationException("A retry of this work item is already queued or running.");
            // Checked so the new item never points at a deleted project.
            if (old.ProjectId is null || _store.Get<FactoryProject>(old.ProjectId) is null)
                throw new InvalidOperationException("The factory project of this work item no longer exists.");
            var now = DateTimeOffset.UtcNow;
            // Example: retrying a failed attempt 1 queues attempt 2 with RetryOfWorkItemId set to
            // the failed item's id. A non-blank reason is appended to the brief.
            var item = _store.Add(new FactoryWorkItem
            {
                Id = Ids.New("fwi"),
                WorkspaceId = old.WorkspaceId,
                ProjectId = old.ProjectId,
                ProgramId = old.ProgramId,
                Trigger = old.Trigger,
                Title = old.Title,
                Brief = string.IsNullOrWhiteSpace(reason) ? old.Brief : $"{old.Brief}\n\nRetry note: {reason.Trim()}",
                Priority = old.Priority,
                RequireApproval = old.RequireApproval,
                AutoMerge = old.AutoMerge,
                Attempt = old.Attempt + 1,
                RetryOfWorkItemId = old.Id,
                Status = FactoryWorkStatus.Queued,
                CreatedAt = now,
                UpdatedAt = now,
            });
            RecordLoopEvent(item, "work.retry", $"Attempt {item.Attempt} of {item.Title} queued.");
            return item;
        }
    }

    /// <summary>
    /// Shared lookup for work-item methods; an unknown id throws KeyNotFoundException.
    /// </summary>
    private FactoryWorkItem RequireWork(string workItemId) =>
        _store.Get<FactoryWorkItem>(workItemId)
            ?? throw new KeyNotFoundException($"Unknown factory work item '{workItemId}'.");

    /// <summary>
    /// AwaitingApproval, Queued and Running are not final.
    /// </summary>
    internal static bool IsFinal(FactoryWorkStatus status) =>
        status is FactoryWorkStatus.Completed or FactoryWorkStatus.Failed or FactoryWorkStatus.Canceled;

    // ---------- supervisor hooks ----------

    internal IReadOnlyList<FactoryProject> AssistProjects() =>
        _store.Query<FactoryProject>(p => p.Kind == FactoryKind.Assist);

    /// <summary>
    /// Claims the next queued item (operator requests first, then priority, then age) unless the
    /// project already runs MaxConcurrentLoops items.
    /// </summary>
    internal FactoryWorkItem? ClaimNext(string projectId)
    {
        // Checking the running count and marking the chosen item Running under one lock keeps two
        // ticks from exceeding the limit or claiming the same item.
        lock (_gate)
        {
            var project = Require(projectId);
            var items = WorkItems(projectId);
            // Math.Max keeps a stored value below 1 from stopping all work. Example: with
            // MaxConcurrentLoops 2 and two items Running, nothing is claimed.
            if (items.Count(w => w.Status == FactoryWorkStatus.Running) >= Math.Max(1, project.MaxConcurrentLoops))
                return null;
            // Operator items come before autonomous ones regardless of priority, then higher
            // priority, then older. Example: an operator item at priority 10 is claimed before an
            // autonomous item at 90.
            var item = items.Where(w => w.Status == FactoryWorkStatus.Queued)
                .OrderBy(w => w.Trigger == FactoryLoopTrigger.Operator ? 0 : 1)
                .ThenByDescending(w => w.Priority)
                .ThenBy(w => w.CreatedAt)
                .FirstOrDefault();
            if (item is null) return null;
            // StartedAt and UpdatedAt share one timestamp.
            item.Status = FactoryWorkStatus.Running;
            item.StartedAt = DateTimeOffset.UtcNow;
            item.UpdatedAt = item.StartedAt.Value;
            return _store.Update(item);
        }
    }

    /// <summary>Opens the loop report of a claimed item and links it to the item.</summary>
    internal FactoryLoopReport OpenLoopReport(FactoryWorkItem item, string kind)
    {
        // Numbering and linking happen in one lock, so two reports of a project never get the same
        // loop number.
        lock (_gate)
        {
            // An item without a project id gets its report under an empty project id.
            var projectId = item.ProjectId ?? "";
            // Example: with loops 1 to 4 already reported, the new report is loop 5 and its
            // session key ends in ":loop:5".
            var number = NextLoopNumber(projectId);
            var report = _store.Add(new FactoryLoopReport
            {
                Id = Ids.New("loop"),
                WorkspaceId = item.WorkspaceId,
                ProjectId = projectId,
                ProgramId = item.ProgramId,
                WorkItemId = item.Id,
                LoopNumber = number,
                SessionKey = $"{projectId}:loop:{number}",
                Kind = kind,
                Trigger = item.Trigger,
                Goal = item.Title,
                Status = "running",
                ApprovalStatus = FactoryApprovalStatus.NotRequired,
                StartedAt = DateTimeOffset.UtcNow,
            });
            // The item is read back from the store instead of using the caller's object, so the
            // link is written onto the current row.
            var current = RequireWork(item.Id);
            current.LoopReportId = report.Id;
            current.UpdatedAt = DateTimeOffset.UtcNow;
            _store.Update(current);
            // Recorded after the link is stored so the event carries the new report's id.
            RecordLoopEvent(current, "loop.started", $"Loop {number} started: {item.Title}.");
            return report;
        }
    }

    /// <summary>
    /// Links a mission to a running item and its report; linking the same mission twice adds no
    /// duplicate id.
    /// </summary>
    internal void AttachMission(string workItemId, string missionId)
    {
        lock (_gate)
        {
            var item = RequireWork(workItemId);
            var now = DateTimeOffset.UtcNow;
            if (!item.MissionIds.Contains(missionId)) item.MissionIds.Add(missionId);
            item.UpdatedAt = now;
            _store.Update(item);
            if (item.LoopReportId is not null && _store.Get<FactoryLoopReport>(item.LoopReportId) is { } report)
            {
                // The report's single MissionId keeps the first mission attached; later ones only
                // join MissionIds.
                report.MissionId ??= missionId;
                if (!report.MissionIds.Contains(missionId)) report.MissionIds.Add(missionId);
                _store.Update(report);
            }
            // Starting a mission counts as loop activity for the project.
            if (item.ProjectId is not null && _store.Get<FactoryProject>(item.ProjectId) is { } project)
            {
                project.LastLoopAt = now;
                _store.Update(project);
            }
            // The event is tagged with the mission, so it can be found by mission as well as by
            // item.
            RecordLoopEvent(item, "loop.mission", $"Work card {missionId} started.", missionId: missionId);
        }
    }

    /// <summary>The crew finished and the loop waits for the operator's decision on its report.</summary>
    internal FactoryWorkItem MarkAwaitingApproval(string workItemId)
    {
        // Holds the lock across both steps, so the report cannot change between CompleteWork's
        // write and the approval flag.
        lock (_gate)
        {
            // CompleteWork has already written the report with status "awaiting_approval".
            var item = CompleteWork(workItemId, FactoryWorkStatus.AwaitingApproval,
                "Awaiting approval", "The crew finished; approve or reject the loop to land or send back its changes.");
            // The report is re-read after CompleteWork's update, so setting the approval flag
            // builds on that write instead of overwriting it.
            if (item.LoopReportId is not null && _store.Get<FactoryLoopReport>(item.LoopReportId) is { } report)
            {
                report.ApprovalStatus = FactoryApprovalStatus.Pending;
                _store.Update(report);
            }
            return item;
        }
    }

    /// <summary>
    /// Unchanged text is skipped, so repeated calls with the same activity add no store writes; an
    /// unknown project is ignored.
    /// </summary>
    internal void SetActivity(string projectId, string text)
    {
        lock (_gate)
        {
            if (_store.Get<FactoryProject>(projectId) is not { } project || project.CurrentActivity == text) return;
            project.CurrentActivity = text;
            _store.Update(project);
        }
    }

    /// <summary>
    /// An unknown project is ignored rather than thrown for.
    /// </summary>
    internal void StampTick(string projectId)
    {
        lock (_gate)
        {
            if (_store.Get<FactoryProject>(projectId) is not { } project) return;
            project.LastTickAt = DateTimeOffset.UtcNow;
            _store.Update(project);
        }
    }

    /// <summary>
    /// Each call adds one to the item's repair count and logs it at level warn with the new count.
    /// </summary>
    internal void CountRepairAttempt(string workItemId)
    {
        lock (_gate)
        {
            var item = RequireWork(workItemId);
            item.AutomaticRepairAttempts++;
            item.UpdatedAt = DateTimeOffset.UtcNow;
            _store.Update(item);
            RecordLoopEvent(item, "loop.repair", $"Blocked mission sent back to the crew (repair {item.AutomaticRepairAttempts}).", "warn");
        }
    }

    /// <summary>
    /// Takes every standing right from a project: stopped, no autonomy, no lights-out or
    /// auto-merge, every program disabled. Nothing is deleted.
    /// </summary>
    internal FactoryProject Divest(string projectId)
    {
        // Everything runs under one lock, so no program is left enabled while the project already
        // reads stopped.
        lock (_gate)
        {
            var project = Require(projectId);
            // State is set directly, so CurrentActivity is the literal "retired" and not the text
            // SetState would choose.
            project.State = FactoryState.Stopped;
            project.AutonomousWhenIdle = false;
            project.LightsOut = false;
            project.AutoMerge = false;
            project.CurrentActivity = "retired";
            project.UpdatedAt = DateTimeOffset.UtcNow;
            _store.Update(project);
            // Goes through Programs, which also seeds any missing kind, already disabled. Work
            // items are not changed here.
            foreach (var program in Programs(projectId).Where(p => p.Enabled))
            {
                program.Enabled = false;
                program.UpdatedAt = DateTimeOffset.UtcNow;
                _store.Update(program);
            }
            // Returns the local project object that was written, not a fresh read.
            return project;
        }
    }

    // ---------- reports & loop events ----------

    public IReadOnlyList<FactoryLoopReport> Reports(string projectId) =>
        _store.Query<FactoryLoopReport>(r => r.ProjectId == projectId)
            .OrderByDescending(r => r.LoopNumber)
            .ToList();

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public FactoryLoopReport? Report(string reportId) => _store.Get<FactoryLoopReport>(reportId);

    /// <summary>
    /// Records a loop the operator reports by hand, with no work item; each call takes the next
    /// loop number of the project.
    /// </summary>
    public FactoryLoopReport AddReport(string workspaceId, string projectId, FactoryLoopReportInput input)
    {
        lock (_gate)
        {
            // Taken inside the lock so a concurrent OpenLoopReport cannot reuse the number.
            var number = NextLoopNumber(projectId);
            var now = DateTimeOffset.UtcNow;
            // A blank status counts as "complete"; any other text is kept trimmed.
            var status = string.IsNullOrWhiteSpace(input.Status) ? "complete" : input.Status.Trim();
            // Negative counts are stored as 0. CompletedAt stays null only when the status is
            // exactly "running".
            var report = _store.Add(new FactoryLoopReport
            {
                Id = Ids.New("loop"),
                WorkspaceId = workspaceId,
                ProjectId = projectId,
                LoopNumber = number,
                SessionKey = $"{projectId}:loop:{number}",
                Kind = string.IsNullOrWhiteSpace(input.Kind) ? "testing" : input.Kind.Trim(),
                Trigger = FactoryLoopTrigger.Operator,
                Goal = input.Goal ?? "",
                Summary = input.Summary ?? "",
                Status = status,
                ApprovalStatus = FactoryApprovalStatus.NotRequired,
                TestsRun = Math.Max(0, input.TestsRun),
                IssuesFound = Math.Max(0, input.IssuesFound),
                FilesChanged = Math.Max(0, input.FilesChanged),
                MissionId = input.MissionId,
                MissionIds = input.MissionId is null ? [] : [input.MissionId],
                StartedAt = now,
                CompletedAt = status == "running" ? null : now,
            });
            // A report for an unknown project is still stored; only LastLoopAt is skipped.
            if (_store.Get<FactoryProject>(projectId) is { } project)
            {
                project.LastLoopAt = now;
                _store.Update(project);
            }
            // This event is tied to the report but to no work item.
            AddEvent(workspaceId, projectId, report.Id, null, input.MissionId, "info", "report.added", $"Loop {number} reported: {report.Status}.");
            return report;
        }
    }

    /// <summary>
    /// Highest existing number plus one; a project without reports starts at 1. Example: loops 1, 2
    /// and 5 give 6.
    /// </summary>
    private int NextLoopNumber(string projectId) =>
        _store.Query<FactoryLoopReport>(r => r.ProjectId == projectId).Select(r => r.LoopNumber).DefaultIfEmpty(0).Max() + 1;

    /// <summary>
    /// Events in the order they were numbered within the project.
    /// </summary>
    public IReadOnlyList<FactoryLoopEvent> Events(string reportId) =>
        _store.Query<FactoryLoopEvent>(e => e.ReportId == reportId).OrderBy(e => e.Sequence).ToList();

    /// <summary>
    /// Records the operator's decision on a loop. Safe to repeat: the route calls it again after a
    /// partial failure.
    /// </summary>
    public FactoryLoopReport ResolveReport(string reportId, bool approved, string? notes)
    {
        // Settling a loop ends its work item too: approval completes it, rejection fails it.
        lock (_gate)
        {
            var report = _store.Get<FactoryLoopReport>(reportId)
                ?? throw new KeyNotFoundException($"Unknown factory loop report '{reportId}'.");
            // A report with no work item, or whose item is gone, only gets its approval fields
            // written.
            if (report.WorkItemId is not null && _store.Get<FactoryWorkItem>(report.WorkItemId) is not null)
            {
                // CompleteWork returns early if the item is already final, so a repeated call
                // leaves the item alone.
                if (approved)
                    CompleteWork(report.WorkItemId, FactoryWorkStatus.Completed, "Approved by operator.", report.Summary);
                else
                    CompleteWork(report.WorkItemId, FactoryWorkStatus.Failed, notes ?? "Rejected by operator.", report.Summary);
                // Re-read because CompleteWork has just rewritten outcome, summary and status on
                // the stored report.
                report = _store.Get<FactoryLoopReport>(reportId)!;
            }
            // These fields are rewritten on every call, so a repeated call keeps the latest
            // decision and notes.
            report.ApprovalStatus = approved ? FactoryApprovalStatus.Approved : FactoryApprovalStatus.Rejected;
            report.ApprovalNotes = notes;
            // "rejected" replaces the "failed" that CompleteWork wrote for a rejected loop.
            report.Status = approved ? "complete" : "rejected";
            // Keeps the first completion time on a repeated call.
            report.CompletedAt ??= DateTimeOffset.UtcNow;
            _store.Update(report);
            AddEvent(report.WorkspaceId, report.ProjectId ?? "", report.Id, report.WorkItemId, null, "info",
                approved ? "report.approved" : "report.rejected",
                approved ? "Loop approved by operator." : $"Loop rejected by operator{(notes is null ? "." : ": " + notes)}");
            return report;
        }
    }

    /// <summary>
    /// Uses the item's current report id, so events before OpenLoopReport carry none.
    /// </summary>
    internal void RecordLoopEvent(FactoryWorkItem item, string type, string message, string level = "info", string? missionId = null) =>
        AddEvent(item.WorkspaceId, item.ProjectId ?? "", item.LoopReportId, item.Id, missionId, level, type, message);

    /// <summary>
    /// Takes the lock itself because it is also reached from lock-free paths; inside a locked
    /// caller it re-enters.
    /// </summary>
    private void AddEvent(string workspaceId, string projectId, string? reportId, string? workItemId, string? missionId,
        string level, string type, string message)
    {
        lock (_gate)
        {
            // Sequence is one more than the project's existing event count, so the first event of
            // a project is 1. Counting and adding under the lock keeps two events from getting the
            // same number.
            _store.Add(new FactoryLoopEvent
            {
                Id = Ids.New("fev"),
                WorkspaceId = workspaceId,
                ProjectId = projectId,
                ReportId = reportId,
                WorkItemId = workItemId,
                MissionId = missionId,
                Sequence = _store.Query<FactoryLoopEvent>(e => e.ProjectId == projectId).Count + 1,
                Level = level,
                Type = type,
                Message = message,
                CreatedAt = DateTimeOffset.UtcNow,
            });
        }
    }

    // ---------- knowledge ----------

    /// <summary>Newest first without a query; otherwise ranked by term hits, title hits weighing most.</summary>
    public IReadOnlyList<FactoryKnowledge> SearchKnowledge(string projectId, string? q)
    {
        // Entries of this project only; a query never reaches another project's knowledge.
        var all = _store.Query<FactoryKnowledge>(k => k.ProjectId == projectId);
        // Without a query, the 100 most recently updated entries are returned.
        if (string.IsNullOrWhiteSpace(q))
            return all.OrderByDescending(k => k.UpdatedAt).Take(100).ToList();
        // A null separator splits on any whitespace. Example: "build  cache" gives the terms
        // "build" and "cache".
        var terms = q.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Each term scores 3 for a title hit, 2 if any tag contains it, 1 for content and 1 for
        // source, all ignoring case. Example: "build" in the title and "cache" in the content give
        // 3 + 1 = 4. Zero scores are dropped; the best 50 come first, newest on ties.
        return all
            .Select(k => (Item: k, Score: terms.Sum(t =>
                (k.Title.Contains(t, StringComparison.OrdinalIgnoreCase) ? 3 : 0)
                + (k.Tags.Any(tag => tag.Contains(t, StringComparison.OrdinalIgnoreCase)) ? 2 : 0)
                + (k.Content.Contains(t, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                + (k.Source?.Contains(t, StringComparison.OrdinalIgnoreCase) == true ? 1 : 0))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Item.UpdatedAt)
            .Take(50)
            .Select(x => x.Item)
            .ToList();
    }

    /// <summary>
    /// Adds one hand-made entry; blank title or content throws before anything is stored.
    /// </summary>
    public FactoryKnowledge AddKnowledge(string workspaceId, string projectId, FactoryKnowledgeInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Title) || string.IsNullOrWhiteSpace(input.Content))
            throw new ArgumentException("Knowledge needs a title and content.");
        var now = DateTimeOffset.UtcNow;
        // Tags are trimmed and lowercased, blanks dropped and duplicates removed, so "Build" and
        // "build " become one tag "build". A blank kind becomes "note".
        return _store.Add(new FactoryKnowledge
        {
            Id = Ids.New("know"),
            WorkspaceId = workspaceId,
            ProjectId = projectId,
            Title = input.Title.Trim(),
            Content = input.Content.Trim(),
            Source = string.IsNullOrWhiteSpace(input.Source) ? null : input.Source.Trim(),
            Tags = (input.Tags ?? []).Select(t => t.Trim().ToLowerInvariant()).Where(t => t.Length > 0).Distinct().ToList(),
            Kind = string.IsNullOrWhiteSpace(input.Kind) ? "note" : input.Kind.Trim(),
            Verified = input.Verified,
            CreatedAt = now,
            UpdatedAt = now,
        });
    }

    /// <summary>
    /// Returns the project's entries and only the edges whose two ends are both among them.
    /// </summary>
    public FactoryKnowledgeGraph KnowledgeGraph(string projectId)
    {
        var nodes = _store.Query<FactoryKnowledge>(k => k.ProjectId == projectId);
        var ids = nodes.Select(k => k.Id).ToHashSet();
        // Edges pointing at an entry that was removed, for example by a source refresh, are left
        // out of the graph.
        var edges = _store.Query<FactoryKnowledgeEdge>(e => e.ProjectId == projectId
            && ids.Contains(e.FromKnowledgeId) && ids.Contains(e.ToKnowledgeId));
        return new FactoryKnowledgeGraph(nodes, edges);
    }

    /// <summary>
    /// Adds or updates a directed, typed edge between two entries of the same project.
    /// </summary>
    public FactoryKnowledgeEdge ConnectKnowledge(string projectId, string fromKnowledgeId, string toKnowledgeId,
        string relation, string? evidence, double confidence)
    {
        lock (_gate)
        {
            var project = Require(projectId);
            var from = _store.Get<FactoryKnowledge>(fromKnowledgeId);
            var to = _store.Get<FactoryKnowledge>(toKnowledgeId);
            if (from is null || from.ProjectId != projectId) throw new KeyNotFoundException($"Unknown knowledge '{fromKnowledgeId}'.");
            if (to is null || to.ProjectId != projectId) throw new KeyNotFoundException($"Unknown knowledge '{toKnowledgeId}'.");
            if (from.Id == to.Id) throw new ArgumentException("A knowledge entry cannot be connected to itself.");
            // The relation is lowercased and split on spaces, hyphens and underscores, then joined
            // with underscores. Example: "Depends On" and "depends-on" both become "depends_on"; a
            // blank relation becomes "related_to".
            var rel = string.Join('_', (relation ?? "").Trim().ToLowerInvariant()
                .Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries));
            if (rel.Length == 0) rel = "related_to";
            var now = DateTimeOffset.UtcNow;
            // An edge with the same ends and relation is reused, so connecting twice updates
            // evidence and confidence instead of adding a duplicate. The reverse direction is a
            // separate edge.
            var edge = _store.Query<FactoryKnowledgeEdge>(e => e.ProjectId == projectId && e.FromKnowledgeId == from.Id
                    && e.ToKnowledgeId == to.Id && e.Relation == rel).FirstOrDefault()
                ?? new FactoryKnowledgeEdge
                {
                    Id = Ids.New("kedge"),
                    WorkspaceId = project.WorkspaceId,
                    ProjectId = projectId,
                    FromKnowledgeId = from.Id,
                    ToKnowledgeId = to.Id,
                    Relation = rel,
                    CreatedAt = now,
                };
            edge.Evidence = string.IsNullOrWhiteSpace(evidence) ? null : evidence.Trim();
            // NaN counts as full confidence 1.0; other values are held to 0..1, so 1.7 becomes 1
            // and -0.2 becomes 0.
            edge.Confidence = double.IsNaN(confidence) ? 1.0 : Math.Clamp(confidence, 0, 1);
            edge.UpdatedAt = now;
            return _store.Update(edge);
        }
    }

    /// <summary>
    /// Sources in store order, unsorted.
    /// </summary>
    public IReadOnlyList<FactoryKnowledgeSource> KnowledgeSources(string projectId) =>
        _store.Query<FactoryKnowledgeSource>(s => s.ProjectId == projectId);

    /// <summary>Registers a local file or folder (once per path) and reads it right away.</summary>
    public FactoryKnowledgeSource AddKnowledgeSource(string projectId, string path, string? name, bool recursive)
    {
        // Declared outside the lock so the refresh can run after the lock is released.
        FactoryKnowledgeSource source;
        lock (_gate)
        {
            var project = Require(projectId);
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A source path is required.");
            // The full path is the key, so "docs" and "./docs" from the same working folder name
            // one source.
            var full = Path.GetFullPath(path.Trim());
            if (!File.Exists(full) && !Directory.Exists(full))
                throw new ArgumentException($"No such file or folder: {full}");
            var now = DateTimeOffset.UtcNow;
            // Adding a path again reuses its source, renames it and enables it again.
            source = _store.Query<FactoryKnowledgeSource>(s => s.ProjectId == projectId && s.Path == full).FirstOrDefault()
                ?? new FactoryKnowledgeSource
                {
                    Id = Ids.New("ksrc"),
                    WorkspaceId = project.WorkspaceId,
                    ProjectId = projectId,
                    Path = full,
                    CreatedAt = now,
                };
            // Trailing separators are trimmed first, so "notes/" is named "notes" rather than an
            // empty string.
            source.Name = string.IsNullOrWhiteSpace(name)
                ? Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                : name.Trim();
            source.Recursive = recursive;
            source.Enabled = true;
            source.UpdatedAt = now;
            _store.Update(source);
        }
        // Runs outside this lock; RefreshKnowledgeSource takes the lock itself.
        return RefreshKnowledgeSource(source.Id);
    }

    /// <summary>
    /// Disabling a source keeps its entries; refresh skips it until it is enabled again.
    /// </summary>
    public FactoryKnowledgeSource SetKnowledgeSourceEnabled(string sourceId, bool enabled)
    {
        lock (_gate)
        {
            var source = RequireSource(sourceId);
            source.Enabled = enabled;
            source.UpdatedAt = DateTimeOffset.UtcNow;
            return _store.Update(source);
        }
    }

    /// <summary>
    /// Only files with these extensions are read, compared in lowercase, so ".MD" counts.
    /// </summary>
    private static readonly string[] TextExtensions = [".md", ".markdown", ".txt", ".rst", ".adoc"];
    /// <summary>
    /// Any path part equal to one of these names keeps the file out.
    /// </summary>
    private static readonly string[] SkippedFolders = [".git", "node_modules", "bin", "obj"];
    /// <summary>
    /// The limits apply after the filters: up to 500 files of at most 204800 bytes each are read;
    /// larger files are skipped, not cut.
    /// </summary>
    private const int MaxSourceFiles = 500;
    private const long MaxSourceFileBytes = 200 * 1024;

    /// <summary>
    /// Re-reads a source's text files into knowledge entries (one per file, keyed by relative path)
    /// and drops entries whose file is gone. IO failures are recorded on the source, not thrown.
    /// </summary>
    public FactoryKnowledgeSource RefreshKnowledgeSource(string sourceId)
    {
        // The whole refresh holds the lock, including the file reads.
        lock (_gate)
        {
            var source = RequireSource(sourceId);
            // A disabled source comes back as it is, without touching LastRefreshedAt or its
            // entries.
            if (!source.Enabled) return source;
            var now = DateTimeOffset.UtcNow;
            try
            {
                // For a single-file source the root is its folder, so the entry key is just the
                // file name. Example: "/x/notes.md" gives root "/x" and key "notes.md".
                var root = Directory.Exists(source.Path) ? source.Path : Path.GetDirectoryName(source.Path)!;
                List<string> files;
                // A folder is scanned, one level or deep per Recursive, unreadable folders
                // ignored; a file is taken as it is. If neither exists, the thrown
                // FileNotFoundException is an IOException and ends in LastError below.
                if (Directory.Exists(source.Path))
                    files = Directory.EnumerateFiles(source.Path, "*", new EnumerationOptions
                        {
                            RecurseSubdirectories = source.Recursive,
                            IgnoreInaccessible = true,
                        })
                        .Where(f => TextExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                        .Where(f => !Path.GetRelativePath(root, f)
                            .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                            .Any(part => SkippedFolders.Contains(part)))
                        .Where(f => new FileInfo(f).Length <= MaxSourceFileBytes)
                        .Take(MaxSourceFiles)
                        .ToList();
                else if (File.Exists(source.Path))
                    files = [source.Path];
                else
                    throw new FileNotFoundException($"Source is gone: {source.Path}");

                // Entries created by earlier refreshes of this source, matched to files by their
                // relative path.
                var existing = _store.Query<FactoryKnowledge>(k => k.SourceId == source.Id);
                var seen = new HashSet<string>();
                foreach (var file in files)
                {
                    var relative = Path.GetRelativePath(root, file);
                    seen.Add(relative);
                    // A file already read updates its existing entry; a new file gets a new entry
                    // of kind "source".
                    var entry = existing.FirstOrDefault(k => k.Source == relative) ?? new FactoryKnowledge
                    {
                        Id = Ids.New("know"),
                        WorkspaceId = source.WorkspaceId,
                        ProjectId = source.ProjectId,
                        SourceId = source.Id,
                        Source = relative,
                        Kind = "source",
                        CreatedAt = now,
                    };
                    entry.Title = Path.GetFileName(file);
                    entry.Content = File.ReadAllText(file);
                    // Every refresh marks the entry unverified, even when the file text is
                    // unchanged.
                    entry.Verified = false;
                    entry.UpdatedAt = now;
                    _store.Update(entry);
                }
                // Entries whose file was not found this time, or which have no path, are removed.
                foreach (var gone in existing.Where(k => k.Source is null || !seen.Contains(k.Source)))
                    _store.Remove<FactoryKnowledge>(gone.Id);
                // Counts the files read in this run.
                source.DocumentCount = files.Count;
                source.LastError = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // On failure the error is kept on the source and nothing is removed; entries
                // written before the failure stay, and DocumentCount keeps its last value. Other
                // exception types are not caught.
                source.LastError = ex.Message;
            }
            // Stamped on success and on failure alike.
            source.LastRefreshedAt = now;
            source.UpdatedAt = now;
            return _store.Update(source);
        }
    }

    /// <summary>
    /// Shared lookup for source methods; an unknown id throws KeyNotFoundException.
    /// </summary>
    private FactoryKnowledgeSource RequireSource(string sourceId) =>
        _store.Get<FactoryKnowledgeSource>(sourceId)
            ?? throw new KeyNotFoundException($"Unknown knowledge source '{sourceId}'.");

    // ---------- routing & usage ----------

    public IReadOnlyList<FactoryRoutingRule> Routing(string projectId) =>
        _store.Query<FactoryRoutingRule>(r => r.ProjectId == projectId).OrderBy(r => r.Role).ToList();

    /// <summary>Pins a model for a role; "auto" or blank defers to the project's strategy.</summary>
    public FactoryRoutingRule SetRouting(string workspaceId, string projectId, string role, string model, string? reason)
    {
        // Roles are trimmed and lowercased, so "Builder " and "builder" name the same rule.
        var key = role?.Trim().ToLowerInvariant() ?? "";
        if (key.Length == 0) throw new ArgumentException("A role is required.");
        // The id is built from project and role, so a second pin for the same role replaces the
        // first. Model text is kept as given, including "auto" or blank, and ResolveModel treats
        // those as no pin.
        return _store.Update(new FactoryRoutingRule
        {
            Id = $"{projectId}:{key}",
            WorkspaceId = workspaceId,
            ProjectId = projectId,
            Role = key,
            Model = model?.Trim() ?? "",
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            UpdatedAt = DateTimeOffset.UtcNow,
        });
    }

    /// <summary>
    /// Tried in this order when the strategy's model is excluded.
    /// </summary>
    private static readonly string[] FallbackModels = ["claude-sonnet-4-6", "claude-opus-5", "claude-haiku-4-5", "claude-fable-5"];

    /// <summary>
    /// The model a role runs on: a pin that is not excluded wins, then the strategy's choice, then
    /// the first fallback that is not excluded. "" means the CLI default.
    /// </summary>
    public string ResolveModel(FactoryProject project, string role)
    {
        // Lowercased the same way as in SetRouting, so the pin lookup below finds the rule.
        var key = role.Trim().ToLowerInvariant();
        // The id matches the scheme SetRouting writes.
        var pin = _store.Get<FactoryRoutingRule>($"{project.Id}:{key}")?.Model;
        // A pin that starts with an excluded prefix is ignored and routing falls through to the
        // strategy.
        if (!string.IsNullOrWhiteSpace(pin)
            && !string.Equals(pin, OrchestrationModelRouter.Auto, StringComparison.OrdinalIgnoreCase)
            && !Excluded(project, pin))
            return pin;

        // The provider and mission weight are fixed here; an unknown role is routed as a builder.
        var model = OrchestrationModelRouter.ModelFor(StrategyOf(project.RoutingStrategy), MissionWeight.Full,
            AgentProvider.Claude, RoleOf(key) ?? RoleKind.Builder);
        if (!Excluded(project, model)) return model;
        // When every fallback is excluded the result is "", the CLI's default model.
        return FallbackModels.FirstOrDefault(m => !Excluded(project, m)) ?? "";
    }

    /// <summary>
    /// Prefix match ignoring case. Example: prefix "claude-opus" excludes "claude-opus-5" and
    /// "Claude-Opus-5".
    /// </summary>
    private static bool Excluded(FactoryProject project, string model) =>
        project.ExcludedModels.Any(prefix => model.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any other value, including "balanced", maps to the balanced strategy.
    /// </summary>
    internal static OrchestrationStrategy StrategyOf(string routingStrategy) => routingStrategy switch
    {
        "cheap_first" => OrchestrationStrategy.Economy,
        "strong" => OrchestrationStrategy.Quality,
        _ => OrchestrationStrategy.Balanced,
    };

    /// <summary>Maps a role name or crew tag to a crew role; null when it names none.</summary>
    internal static RoleKind? RoleOf(string role) => role.Trim().ToLowerInvariant() switch
    {
        "director" or "lead" or "planner" => RoleKind.Director,
        "scout" or "retriever" => RoleKind.Scout,
        "builder" or "coder" or "writer" or "fixer" => RoleKind.Builder,
        "reviewer" or "validator" => RoleKind.Reviewer,
        "tester" or "test" => RoleKind.Tester,
        _ => null,
    };

    /// <summary>Spend of the missions the project's loops ran, against the project's limits.</summary>
    public FactoryUsageSummary Usage(string projectId)
    {
        // Throws KeyNotFoundException for an unknown project before any usage is read.
        var project = Require(projectId);
        // Missions come from both work items and reports; the set counts a mission listed in both
        // only once.
        var missionIds = _store.Query<FactoryWorkItem>(w => w.ProjectId == projectId).SelectMany(w => w.MissionIds)
            .Concat(_store.Query<FactoryLoopReport>(r => r.ProjectId == projectId).SelectMany(r => r.MissionIds))
            .ToHashSet();
        // Only usage records of those missions count, so spend of missions run outside the factory
        // is left out.
        var records = _store.Query<UsageRecord>(u => missionIds.Contains(u.MissionId));
        // The cast on the first term makes the whole sum 64-bit.
        static long TokensOf(UsageRecord u) =>
            (long)u.InputTokens + u.OutputTokens + u.CacheCreationTokens + u.CacheReadTokens;
        var tokens = records.Sum(TokensOf);
        var cost = records.Sum(u => u.CostUsd);
        // Remaining is null when a limit is 0; otherwise it is never below 0. Example: a
        // 1000-token limit with 1200 used gives remaining 0 and over true; over holds when either
        // limit is reached. Per-model totals are sorted by tokens, largest first.
        return new FactoryUsageSummary(
            projectId,
            tokens,
            cost,
            project.UsageLimitTokens,
            project.UsageLimitUsd,
            project.UsageLimitTokens > 0 ? Math.Max(0, project.UsageLimitTokens - tokens) : null,
            project.UsageLimitUsd > 0 ? Math.Max(0, project.UsageLimitUsd - cost) : null,
            (project.UsageLimitTokens > 0 && tokens >= project.UsageLimitTokens)
                || (project.UsageLimitUsd > 0 && cost >= project.UsageLimitUsd),
            records.GroupBy(u => u.Model)
                .Select(g => new FactoryModelUsage(g.Key, g.Sum(TokensOf), g.Sum(u => u.CostUsd)))
                .OrderByDescending(m => m.Tokens)
                .ToList());
    }
}
