using System.Text.Json;
using MiviRen.Models;
using MiviRen.Runtime;
using MiviRen.Store;

namespace MiviRen.Services;

/// <summary>
/// Pull request records for mission branches. When the repo has a GitHub remote and `gh` is
/// signed in, CreateAsync pushes the branch and opens the PR; otherwise it records a local,
/// branch-ready (Manual) record and nothing leaves the machine.
/// </summary>
public sealed class PullRequestService(IVelleraStore store, IGitHubService github)
{
    private static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Environment failures (no gh, no remote, push or PR creation rejected) fall back to the
    /// local record instead of throwing.
    /// </summary>
    public async Task<PullRequestRecord> CreateAsync(string workspaceId, string missionId, string launchId,
        string? repoPath, string branch, string targetBranch, string title, string body, CancellationToken ct = default)
    {
        var pr = new PullRequestRecord
        {
            Id = Ids.New("pr"),
            WorkspaceId = workspaceId,
            MissionId = missionId,
            LaunchId = launchId,
            Provider = "local",
            Repo = repoPath ?? "",
            Branch = branch,
            TargetBranch = targetBranch,
            Status = PullRequestStatus.Manual,
            CreatedAt = DateTimeOffset.UtcNow,
        };

        if (!string.IsNullOrWhiteSpace(repoPath) && Directory.Exists(repoPath)
            && (await github.StatusAsync(ct).ConfigureAwait(false)).SignedIn
            && await github.DetectSlugAsync(repoPath, ct).ConfigureAwait(false) is { } slug)
        {
            var push = await RunAsync("git", ["push", "-u", "origin", branch], repoPath, ct).ConfigureAwait(false);
            var create = push.Ok
                ? await RunAsync("gh", ["pr", "create", "--repo", slug, "--base", targetBranch, "--head", branch,
                    "--title", title, "--body", body], repoPath, ct).ConfigureAwait(false)
                : push;
            // gh prints the new PR's URL as the last line of its output.
            var url = create.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault();
            if (push.Ok && create.Ok && !string.IsNullOrEmpty(url))
            {
                pr.Provider = "github";
                pr.Repo = slug;
                pr.PrUrl = url;
                pr.Status = PullRequestStatus.Open;
            }
        }

        store.Add(pr);
        return pr;
    }

    /// <summary>
    /// The PR's state as its host reports it; any failure or unrecognised answer is Unknown.
    /// </summary>
    public async Task<RemotePrState> QueryRemoteStateAsync(string repoPath, PullRequestRecord pr, CancellationToken ct = default)
    {
        var res = await RunAsync("gh", ["pr", "view", pr.PrUrl ?? "", "--repo", pr.Repo, "--json", "state,mergedAt"],
            repoPath, ct).ConfigureAwait(false);
        if (!res.Ok) return RemotePrState.Unknown;
        try
        {
            using var doc = JsonDocument.Parse(res.StdOut);
            return doc.RootElement.TryGetProperty("state", out var state) ? state.GetString() switch
            {
                "OPEN" => RemotePrState.Open,
                "MERGED" => RemotePrState.Merged,
                "CLOSED" => RemotePrState.Closed,
                _ => RemotePrState.Unknown,
            } : RemotePrState.Unknown;
        }
        catch (JsonException)
        {
            return RemotePrState.Unknown;
        }
    }

    public PullRequestRecord MarkMerged(string prId)
    {
        var pr = Require(prId);
        pr.Status = PullRequestStatus.Merged;
        pr.MergedAt = DateTimeOffset.UtcNow;
        return store.Update(pr);
    }

    public PullRequestRecord MarkClosed(string prId)
    {
        var pr = Require(prId);
        pr.Status = PullRequestStatus.Closed;
        return store.Update(pr);
    }

    /// <summary>Open or draft PRs on a remote host, the ones worth polling.</summary>
    public IReadOnlyList<PullRequestRecord> ActiveRemotePrs() =>
        store.Query<PullRequestRecord>(p => p.Status is PullRequestStatus.Open or PullRequestStatus.Draft
            && p.Provider != "local" && !string.IsNullOrWhiteSpace(p.PrUrl));

    public IReadOnlyList<PullRequestRecord> ByCard(string missionId) =>
        store.Query<PullRequestRecord>(p => p.MissionId == missionId);

    public PullRequestRecord? Latest(string missionId) => ByCard(missionId).LastOrDefault();

    public PullRequestRecord? Get(string prId) => store.Get<PullRequestRecord>(prId);

    public PullRequestRecord Require(string prId) =>
        Get(prId) ?? throw new InvalidOperationException($"Pull request '{prId}' not found.");

    // A program that cannot start (gh not installed) comes back as a failed outcome.
    private static Task<ProcessOutcome> RunAsync(string fileName, IReadOnlyList<string> args, string workingDir, CancellationToken ct) =>
        ProcessRunner.RunAsync(fileName, args, workingDir, null, CallTimeout, cancellationToken: ct);
}
