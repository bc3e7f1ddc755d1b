/*
 * Creates launch records from presets and, when started, schedules each launch's work by preset
 * mode on the background runner. CreateLaunch must come first: it stores the launch and, if the
 * preset creates a task, its mission, which StartLaunch later finds by launch id. Solo and
 * parallel modes may build git worktrees, run agent attempts through the runtime, store a summary
 * and a diff artifact per attempt, and then leave the mission awaiting the operator. Swarm work
 * goes to the coordinator with a cancellation token, and review only opens a session.
 */
using System.Text.Json;
using MiviRen.Git;
using MiviRen.Models;
using MiviRen.Presets;
using MiviRen.Runtime;
using MiviRen.Services;

namespace MiviRen.Coordination;

/// <summary>
/// Turns a <see cref="LaunchPreset"/> into a <see cref="WorkspaceLaunch"/> and runs
/// it by mode. Sits next to <see cref="SwarmCoordinator"/>, not inside it: a Swarm
/// launch hands its mission to the coordinator, every other mode is run here.
/// </summary>
public sealed class WorkspaceLauncher
{
    /// <summary>
    /// Attempts are awaited one after another, not concurrently; with 2 the suffixes are 0 and 1.
    /// </summary>
    public const int ParallelAttemptCount = 2;

    private readonly LaunchPresetService _presets;
    private readonly WorkspaceLaunchService _launches;
    private readonly MissionService _missions;
    private readonly AgentSessionService _sessions;
    private readonly WorktreeService _worktrees;
    private readonly ArtifactService _artifacts;
    private readonly SwarmEventService _events;
    private readonly SwarmCoordinator _coordinator;
    private readonly IAgentRuntime _runtime;
    private readonly IGitService _git;
    /// <summary>
    /// Every Run call below uses the mission id as its key.
    /// </summary>
    private readonly IBackgroundRunner _runner;

    public WorkspaceLauncher(
        LaunchPresetService presets,
        WorkspaceLaunchService launches,
        MissionService missions,
        AgentSessionService sessions,
        WorktreeService worktrees,
        ArtifactService artifacts,
        SwarmEventService events,
        SwarmCoordinator coordinator,
        IAgentRuntime runtime,
        IGitService git,
        IBackgroundRunner runner)
    {
        _presets = presets;
        _launches = launches;
        _missions = missions;
        _sessions = sessions;
        _worktrees = worktrees;
        _artifacts = artifacts;
        _events = events;
        _coordinator = coordinator;
        _runtime = runtime;
        _git = git;
        _runner = runner;
    }

    public IReadOnlyList<LaunchPreset> ListAvailablePresets(string workspaceId)
        => _presets.ListAvailable(workspaceId);

    /// <summary>
    /// Throws if the preset is missing, validates it, then stores the launch with the team
    /// serialized to JSON. A mission is made only when the preset sets CreatesTask. A null, empty
    /// or whitespace-only title falls back to the preset name, since "  " trims to empty. A missing
    /// brief becomes an empty string.
    /// </summary>
    public LaunchResult CreateLaunch(string workspaceId, string presetId, MissionInput? taskInput = null, IReadOnlyList<TeamMemberSpec>? team = null, string? repoPath = null)
    {
        var preset = _presets.Get(presetId) ?? throw new InvalidOperationException($"Preset '{presetId}' not found.");
        PresetValidator.Validate(preset);

        var launch = _launches.Create(workspaceId, preset, TeamSpecJson.Serialize(team), repoPath);

        Mission? mission = null;
        if (preset.CreatesTask)
        {
            var title = taskInput?.Title?.Trim();
            mission = _missions.Create(workspaceId, launch.Id, string.IsNullOrEmpty(title) ? preset.Name : title, taskInput?.Brief ?? "");
        }

        return new LaunchResult(launch, mission);
    }

    public WorkspaceLaunch StartLaunch(string launchId)
    {
        var launch = _launches.Require(launchId);
        var preset = _presets.Get(launch.PresetId) ?? throw new InvalidOperationException($"Preset '{launch.PresetId}' not found.");

        // Status and routing event are written before the mode switch, so Simple and Custom
        // launches are also marked Running with nothing scheduled.
        _launches.SetStatus(launchId, LaunchStatus.Running);
        _events.Record("launch.routed", $"Routing launch as {preset.Mode}.", launch.WorkspaceId, launch.Id, null, null, null, null);

        switch (preset.Mode)
        {
            case LaunchMode.SoloAgent:
            {
                // Each task-based mode throws here if no mission exists. The work is only queued,
                // so StartLaunch returns before the agent finishes.
                var mission = RequireTask(launch);
                _runner.Run(mission.Id, () => StartSoloAgentAsync(launch, preset, mission));
                break;
            }
            case LaunchMode.ParallelAttempts:
            {
                var mission = RequireTask(launch);
                _runner.Run(mission.Id, () => StartParallelAttemptsAsync(launch, mission));
                break;
            }
            case LaunchMode.Swarm:
            {
                var mission = RequireTask(launch);
                // Swarm uses the token-taking overload so the coordinator's run can be cancelled
                // through the runner.
                _runner.Run(mission.Id, ct => _coordinator.StartMissionAsync(mission.Id, ct));
                break;
            }
            case LaunchMode.Review:
            {
                var mission = RequireTask(launch);
                _runner.Run(mission.Id, () => StartReviewAsync(launch, mission));
                break;
            }
            case LaunchMode.Simple:
            case LaunchMode.Custom:
                break;
        }

        // Read again after the status change rather than returning the copy loaded before it.
        return _launches.Require(launchId);
    }

    // Solo modes

    private async Task StartSoloAgentAsync(WorkspaceLaunch launch, LaunchPreset preset, Mission mission)
    {
        _missions.SetStatus(mission.Id, MissionStatus.Running);

        // Without CreatesWorktrees the single attempt, index 0, runs with no worktree.
        Worktree? worktree = preset.CreatesWorktrees
            ? await CreateAttemptWorktreeAsync(launch, mission, null)
            : null;

        await RunAttemptAsync(launch, mission, worktree, 0);
        _missions.SetStatus(mission.Id, MissionStatus.AwaitingOperator);
    }

    private async Task StartParallelAttemptsAsync(WorkspaceLaunch launch, Mission mission)
    {
        _missions.SetStatus(mission.Id, MissionStatus.Running);

        for (var i = 0; i < ParallelAttemptCount; i++)
        {
            // Each attempt gets its own worktree, and the next starts only after it finishes.
            var worktree = await CreateAttemptWorktreeAsync(launch, mission, i);
            await RunAttemptAsync(launch, mission, worktree, i);
        }

        _missions.SetStatus(mission.Id, MissionStatus.AwaitingOperator);
    }

    private Task StartReviewAsync(WorkspaceLaunch launch, Mission mission)
    {
        _missions.SetStatus(mission.Id, MissionStatus.Running);
        // No agent runs here: a session without a worktree is created and started, the mission
        // stays Running, and the returned task is already complete.
        var session = _sessions.Create(launch.WorkspaceId, launch.Id, mission.Id, null, _runtime.Type, null);
        _sessions.Start(session.Id);
        return Task.CompletedTask;
    }

    private async Task<Worktree> CreateAttemptWorktreeAsync(WorkspaceLaunch launch, Mission mission, int? suffix)
    {
        // A null suffix gives the plain branch "vellera/<missionId>"; a suffix of 1 gives
        // "vellera/<missionId>/attempt-1".
        var branch = suffix is int attempt ? $"vellera/{mission.Id}/attempt-{attempt}" : $"vellera/{mission.Id}";
        // Mission "m1" with suffix 0 gets the directory "m1-0", and with a null suffix just "m1".
        var dirName = suffix is int index ? $"{mission.Id}-{index}" : mission.Id;

        string path;
        string baseBranch;
        if (!string.IsNullOrWhiteSpace(launch.RepoPath))
        {
            // The currently checked-out branch becomes the base for the new branch.
            baseBranch = await _git.CurrentBranchAsync(launch.RepoPath);
            // The worktrees live inside the repository, so ".vellera/" is added to the ignore
            // list first to keep them out of the repository's own status.
            await _git.EnsureIgnoredAsync(launch.RepoPath, ".vellera/");
            path = Path.Combine(launch.RepoPath, ".vellera", "worktrees", dirName);
            await _git.CreateWorktreeAsync(launch.RepoPath, path, branch, baseBranch);
        }
        else
        {
            // Without a repository no git call is made; the record just gets a relative path and
            // "main" as its base.
            baseBranch = "main";
            path = ".vellera/worktrees/" + dirName;
        }

        return _worktrees.Create(launch.WorkspaceId, launch.Id, mission.Id, null, path, branch, baseBranch);
    }

    private async Task<AgentSession> RunAttemptAsync(WorkspaceLaunch launch, Mission mission, Worktree? worktree, int index)
    {
        // The session and worktree are linked to each other before the session starts.
        var session = _sessions.Create(launch.WorkspaceId, launch.Id, mission.Id, null, _runtime.Type, worktree?.Id);
        if (worktree is not null)
        {
            _worktrees.LinkSession(worktree.Id, session.Id);
        }
        _sessions.Start(session.Id);

        // The working directory is the worktree path, else the repository path, else an empty
        // string.
        var job = new AgentJob(
            "Agent",
            "claude-opus-4-8",
            "You are an autonomous coding agent.",
            launch.RepoPath ?? "",
            worktree?.Path ?? launch.RepoPath ?? "",
            "",
            AgentJob.WorktreeIsolated(worktree?.Path, launch.RepoPath),
            launch.WorkspaceId,
            mission.Id,
            null,
            null);

        var result = await _runtime.RunAttemptAsync(job, mission, worktree, index);

        // Titles are 1-based, so index 0 gives "Attempt 1 summary". A null or whitespace diff is
        // saved as "(no changes)".
        _artifacts.Create(launch.WorkspaceId, launch.Id, mission.Id, session.Id, null, ArtifactType.Summary,
            $"Attempt {index + 1} summary", result.Summary, null, null);
        _artifacts.Create(launch.WorkspaceId, launch.Id, mission.Id, session.Id, null, ArtifactType.Diff,
            $"Attempt {index + 1} diff", string.IsNullOrWhiteSpace(result.Diff) ? "(no changes)" : result.Diff, null, null);

        // Completed with exit code 0, after which any worktree is marked ReadyForReview.
        _sessions.Complete(session.Id, 0, result.Summary);
        if (worktree is not null)
        {
            _worktrees.SetStatus(worktree.Id, WorktreeStatus.ReadyForReview);
        }

        return session;
    }

    /// <summary>
    /// Throws when no mission is stored for the launch.
    /// </summary>
    private Mission RequireTask(WorkspaceLaunch launch)
        => _missions.ByLaunch(launch.Id)
           ?? throw new InvalidOperationException($"Launch '{launch.Id}' has no mission; its preset should set CreatesTask.");
}
