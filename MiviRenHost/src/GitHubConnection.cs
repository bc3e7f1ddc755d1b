/*
 * Holds the data for linking a workspace to a GitHub repository: a connect request with optional
 * settings, a summary of one sync's outcome, and the stored connection entity. The entity's
 * initialisers supply the defaults for import limit, comment and close behaviour, and sync
 * interval.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MiviRen.Store;

namespace MiviRen.Host;

/// <summary>
/// Every field is nullable, so a missing value can be told apart from an explicit false or zero.
/// </summary>
public sealed record GitHubConnectRequest(
    string? WorkspaceId, string? RepoPath, string? Slug,
    bool? ImportIssues, List<string>? IssueLabels, int? ImportLimit,
    bool? CommentOnStart, bool? CommentOnShip, bool? CloseOnShip, int? SyncMinutes);

public sealed record GitHubSyncResult(int Imported, int Skipped, int Scanned, string Detail, bool Ok);

public sealed record GitHubConnection : IEntity
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string RepoPath { get; set; } = "";
    public string Slug { get; set; } = "";
    public bool ImportIssues { get; set; }
    public List<string> IssueLabels { get; set; } = [];
    /// <summary>
    /// By default an import handles at most 20 issues, and the sync interval is 15 minutes.
    /// </summary>
    public int ImportLimit { get; set; } = 20;
    public bool CommentOnStart { get; set; } = true;
    public bool CommentOnShip { get; set; } = true;
    public bool CloseOnShip { get; set; } = true;
    public int SyncMinutes { get; set; } = 15;
    public DateTimeOffset? LastSyncAt { get; set; }
    public string LastSyncDetail { get; set; } = "";
    public int ImportedTotal { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
