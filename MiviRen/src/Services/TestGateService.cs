using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

/// <summary>
/// The separate, machine-enforceable test gate. A gate is opened for a
/// <see cref="Mission"/> with the command it runs, and stores a pass/fail it
/// cannot forge: <see cref="Submit"/> accepts an explicit <see cref="GateStatus"/>
/// (the verdict); it never evaluates an exit code and there is no code path that
/// writes pass/fail from exit == 0.
/// </summary>
public sealed class TestGateService
{
    private readonly IVelleraStore _store;
    private readonly SwarmEventService _events;

    public TestGateService(IVelleraStore store, SwarmEventService events)
    {
        _store = store;
        _events = events;
    }

    public TestGate Create(string workspaceId, string launchId, string missionId,
        string? testerRoleId, string? builderSessionId, string command)
    {
        var gate = new TestGate
        {
            Id = Ids.New("tst"),
            WorkspaceId = workspaceId,
            LaunchId = launchId,
            MissionId = missionId,
            TesterRoleId = testerRoleId,
            BuilderSessionId = builderSessionId,
            Status = GateStatus.Pending,
            Command = command,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        // The gate is stored before its event is recorded, so the event always refers to a gate
        // that exists.
        _store.Add(gate);
        _events.Record("gate.test.created", "Test gate opened.", workspaceId: workspaceId,
            launchId: launchId, missionId: missionId, roleId: testerRoleId);
        return gate;
    }

    /// <summary>
    /// Record the verdict. <paramref name="status"/> is the gate's own explicit
    /// value (Passed/Failed) — never derived from an exit code — so an agent
    /// cannot mark its own work as passing.
    /// </summary>
    public TestGate Submit(string gateId, GateStatus status, string? output)
    {
        var gate = Require(gateId);
        // Any status is accepted, including Pending, and a later Submit overwrites an earlier
        // verdict and its output.
        gate.Status = status;
        gate.Output = output;
        _store.Update(gate);
        // The event name takes the lowercased status, so Passed records "gate.test.passed" and
        // Failed "gate.test.failed"; a new GateStatus member yields a new event name.
        _events.Record("gate.test." + status.ToString().ToLowerInvariant(),
            $"Test gate {status}.", workspaceId: gate.WorkspaceId, launchId: gate.LaunchId,
            missionId: gate.MissionId, roleId: gate.TesterRoleId);
        return gate;
    }

    public IReadOnlyList<TestGate> ByTask(string missionId) =>
        _store.Query<TestGate>(g => g.MissionId == missionId);

    /// <summary>
    /// The latest gate is the last one the store query returns, so this relies on the store
    /// yielding gates in the order they were added.
    /// </summary>
    public TestGate? LatestForTask(string missionId) => ByTask(missionId).LastOrDefault();

    public TestGate? Get(string gateId) => _store.Get<TestGate>(gateId);

    /// <summary>
    /// Throws when the gate is missing, so Submit on an unknown id changes nothing and records no
    /// event.
    /// </summary>
    public TestGate Require(string gateId) =>
        Get(gateId) ?? throw new InvalidOperationException($"Test gate '{gateId}' not found.");
}
