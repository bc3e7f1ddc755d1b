/*
 * Runs as a background loop that scans armed dark-factory policies every five seconds. It starts a
 * scheduled shift for each project that is due and has no unfinished shift from this loop. Before
 * the first scan it marks shifts still recorded as running as failed and re-queues interrupted
 * specs. On shutdown it waits for the shifts it started.
 */
using MiviRen.Store;

namespace MiviRen.Host;

/// <summary>Runs schedule and work-request shifts while the control plane is awake.</summary>
public sealed class DarkFactorySupervisor : BackgroundService
{
    readonly IVelleraStore _store;
    readonly DarkFactoryService _dark;
    readonly DarkFactoryEngine _engine;
    readonly ILogger<DarkFactorySupervisor> _log;
    /// <summary>
    /// Maps a project id to its last started shift task. Completed tasks stay in the map until a
    /// newer shift replaces them.
    /// </summary>
    readonly Dictionary<string, Task> _running = new();

    public DarkFactorySupervisor(IVelleraStore store, DarkFactoryService dark, DarkFactoryEngine engine, ILogger<DarkFactorySupervisor> log)
    {
        _store = store; _dark = dark; _engine = engine; _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Reconciliation runs before scanning so that stale records do not look active. If it
        // fails, the failure is logged and the loop still starts.
        try { ReconcileOrphans(); }
        catch (Exception ex) { _log.LogError(ex, "Dark factory startup reconciliation failed"); }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                foreach (var policy in _store.Query<FactoryDarkPolicy>(p => p.Armed))
                {
                    if (_running.TryGetValue(policy.ProjectId, out var task) && !task.IsCompleted) continue;
                    // Uses local time because ShiftDue checks the operating window against the
                    // local clock.
                    if (!ShiftDue(policy, DateTimeOffset.Now)) continue;
                    // The task is not awaited. RunProjectAsync catches its own errors, so the task
                    // always completes without faulting.
                    _running[policy.ProjectId] = RunProjectAsync(policy.ProjectId, stoppingToken);
                }
            }
            catch (Exception ex) { _log.LogError(ex, "Dark factory supervisor scan failed"); }
            // Cancellation is swallowed here, and the while condition ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
            catch (OperationCanceledException) { }
        }
        await Task.WhenAll(_running.Values);
    }

    async Task RunProjectAsync(string projectId, CancellationToken ct)
    {
        // Cancellation is ignored only when it comes from the stopping token. Any other
        // cancellation is logged as a failure.
        try { await _engine.RunShiftAsync(projectId, ShiftTrigger.Scheduled, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { _log.LogError(ex, "Scheduled dark shift failed for project {ProjectId}", projectId); }
    }

    internal void ReconcileOrphans()
    {
        foreach (var shift in _store.Query<FactoryShift>(s => s.Status == "running"))
        {
            // ??= keeps a completion time that was already recorded.
            shift.Status = "failed"; shift.Actions.Add("orphaned by a sidecar restart"); shift.CompletedAt ??= DateTimeOffset.UtcNow;
            _dark.SaveShift(shift);
        }
        // Specs in progress at Plan, Build or Test go back to Accepted with no step or escalation,
        // so a later shift picks them up again.
        foreach (var spec in _store.Query<FactorySpec>(s => s.Stage == SpecStage.InProgress && s.Step is SpecStep.Plan or SpecStep.Build or SpecStep.Test))
        {
            _dark.RecordEvent(spec, "info", "Orphaned by a sidecar restart — re-queued; the next shift resumes it");
            _dark.MoveStage(spec, SpecStage.Accepted, SpecStep.None, EscalationKind.None, "");
        }
    }

    /// <summary>Explicit today's-work requests preempt schedule cadence. The
    /// requested timestamp must be newer than the last shift. Every run
    /// respects the configured local operating window.</summary>
    internal static bool ShiftDue(FactoryDarkPolicy policy, DateTimeOffset localNow)
    {
        // A request counts only when no shift has run yet or when it is later than the last shift.
        bool requestedNew = policy.WorkRequestedAt is { } requested && (policy.LastShiftAt is null || requested > policy.LastShiftAt);
        // A new request skips the cadence check but not the window. For example, with
        // CadenceSeconds 3600, a last shift at 10:00 UTC and now at 10:30 UTC, the result is false
        // unless a new request exists.
        if (!requestedNew && policy.LastShiftAt is { } last && localNow.ToUniversalTime() - last.ToUniversalTime() < TimeSpan.FromSeconds(policy.CadenceSeconds))
            return false;
        if (!policy.WindowEnabled) return true;
        // Minutes since local midnight, so 23:15 gives 1395.
        int minute = localNow.Hour * 60 + localNow.Minute;
        // When start is greater than end the window wraps past midnight. For example, 1320 to 360
        // (22:00 to 06:00) allows 23:00 and 05:00 but not 12:00. The end minute is exclusive, and
        // equal bounds mean all day.
        if (policy.WindowStartMinutes == policy.WindowEndMinutes) return true;
        return policy.WindowStartMinutes > policy.WindowEndMinutes
            ? minute >= policy.WindowStartMinutes || minute < policy.WindowEndMinutes
            : minute >= policy.WindowStartMinutes && minute < policy.WindowEndMinutes;
    }
}
