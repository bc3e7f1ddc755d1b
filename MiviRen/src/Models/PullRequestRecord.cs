using MiviRen.Store;

namespace MiviRen.Models;

/// <summary>
/// One git-provider review/integration record for an isolated Orchestration
/// mission branch. This is an IDE execution record, not Factory decision state.
/// </summary>
public record PullRequestRecord : IEntity
{
    /// <summary>
    /// Same empty-string default as Mission.Id; PullRequestService assigns the real value.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Workspace boundary. Kept separate from LaunchId so future webhook or CI
    /// events can be scoped before a launch id is resolved.
    /// </summary>
    public string WorkspaceId { get; set; } = "";

    /// <summary>
    /// Links back to Mission.Id; empty string when unset rather than null.
    /// </summary>
    public string MissionId { get; set; } = "";

    /// <summary>
    /// Stable scheduler key. Mirrors Mission.LaunchId for durable PR writes and
    /// cross-checking without losing the per-mission drill-down.
    /// </summary>
    public string LaunchId { get; set; } = null!;

    /// <summary>
    /// Provider discriminator. First implementation is local; credentialed
    /// Codeberg/GitHub rows use the same contract without changing consumers.
    /// </summary>
    public string Provider { get; set; } = "local";

    /// <summary>
    /// Provider API repo identity. Local is server-derived from
    /// Mission.RepoPath. Codeberg/GitHub should store owner/repo, never a
    /// local filesystem path.
    /// </summary>
    public string Repo { get; set; } = "";

    /// <summary>
    /// Server-owned mission branch head used for review. This is not a
    /// merge/main-update claim.
    /// </summary>
    public string Branch { get; set; } = "";

    /// <summary>
    /// Execution safety boundary copied from Mission.TargetBranch/base branch.
    /// </summary>
    public string TargetBranch { get; set; } = "";

    /// <summary>
    /// Provider URL/deeplink. Null for local sandbox PRs; installed IDE can use
    /// the local review surface as the deeplink target.
    /// </summary>
    public string? PrUrl { get; set; }
    /// <summary>
    /// Starts at the enum's zero member, since there is no initializer.
    /// </summary>
    public PullRequestStatus Status { get; set; }
    /// <summary>
    /// Not stamped automatically; left at default(DateTimeOffset) unless set by the writer.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// When the record was marked merged: after the operator's merge, or when the
    /// provider reports the PR merged. This is not the same as local MissionBranch isolation.
    /// </summary>
    public DateTimeOffset? MergedAt { get; set; }
}
