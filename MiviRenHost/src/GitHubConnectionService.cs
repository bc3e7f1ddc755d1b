/*
 * Links a workspace to a GitHub repository and moves data both ways through IGitHubService. Upsert
 * checks a request and stores one GitHubConnection per workspace, keyed by the workspace id.
 * SyncAsync reads that connection, picks the workspace's Dark Factory project and files each new
 * open issue as a spec through DarkFactoryService, then stamps the outcome on the connection
 * through Record. NotifyStartedAsync and NotifyShippedAsync go the other way: for specs whose
 * source is github they comment on the issue or close it, and record the result as a spec event.
 */
namespace MiviRen.Host;

using MiviRen;
using MiviRen.Services;
using MiviRen.Store;

/// <summary>CLI status, connection and detected repository slug for a workspace, from a single call.</summary>
public sealed record GitHubOverview(
    GitHubCliStatus Status,
    GitHubConnection? Connection,
    string? DetectedSlug);

/// <summary>
/// The GitHub link: connect a workspace to a repository, import its issues as spec cards, and keep
/// that repository informed — comments as work starts, and the issue is closed when a ship merges.
/// </summary>
public sealed class GitHubConnectionService
{
    /// <summary>
    /// Written as the spec source when filing and matched against it when deduplicating;
    /// NotifyAsync ignores specs with any other source.
    /// </summary>
    private const string GitHubSource = "github";
    /// <summary>
    /// PriorityFor returns one of these three values.
    /// </summary>
    private const int PriorityCritical = 1;
    private const int PriorityNormal = 2;
    private const int PriorityLow = 3;

    private readonly IVelleraStore _store;
    private readonly IGitHubService _github;
    private readonly DarkFactoryService _dark;
    private readonly ILogger<GitHubConnectionService> _log;

    public GitHubConnectionService(IVelleraStore store, IGitHubService github, DarkFactoryService dark, ILogger<GitHubConnectionService> log)
    {
        _store = store;
        _github = github;
        _dark = dark;
        _log = log;
    }

    public GitHubConnection? Get(string workspaceId) => _store.Get<GitHubConnection>(workspaceId);

    public IReadOnlyList<GitHubConnection> All() => _store.All<GitHubConnection>();

    public async Task<GitHubOverview> OverviewAsync(string workspaceId, string? repoPath, CancellationToken ct = default)
    {
        var status = await _github.StatusAsync(ct);
        var connection = Get(workspaceId);
        // A non-blank repoPath argument wins over the stored path; when both are blank the slug is
        // null.
        var path = !string.IsNullOrWhiteSpace(repoPath) ? repoPath : connection?.RepoPath;
        var slug = string.IsNullOrWhiteSpace(path) ? null : await _github.DetectSlugAsync(path, ct);
        return new GitHubOverview(status, connection, slug);
    }

    /// <summary>Connect — create the link, or replace its settings.</summary>
    public GitHubConnection Upsert(GitHubConnectRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.WorkspaceId))
        {
            throw new InvalidOperationException("A workspace is required.");
        }
        if (!GitHubService.IsValidSlug(req.Slug))
        {
            throw new InvalidOperationException("Repository must look like owner/repo.");
        }

        var existing = Get(req.WorkspaceId);
        // The connection's Id is the workspace id, so Get and Disconnect look it up directly, and
        // CreatedAt is set only on first connect.
        var connection = existing ?? new GitHubConnection
        {
            Id = req.WorkspaceId,
            WorkspaceId = req.WorkspaceId,
            CreatedAt = DateTimeOffset.UtcNow
        };
        // A null RepoPath keeps the stored path, while a blank one trims to "" and replaces it.
        connection.RepoPath = req.RepoPath?.Trim() ?? connection.RepoPath;
        connection.Slug = req.Slug.Trim();
        // Each nullable setting below is applied only when present, so a partial request leaves
        // the other settings as they were.
        if (req.ImportIssues is { } import)
        {
            connection.ImportIssues = import;
        }
        if (req.IssueLabels is not null)
        {
            // Labels are trimmed, blanks are dropped and case-insensitive duplicates collapse to
            // the first spelling; [" Bug", "bug", ""] becomes ["Bug"].
            connection.IssueLabels = req.IssueLabels
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        if (req.ImportLimit is { } limit)
        {
            // Kept within 1 to 100, so 0 becomes 1 and 250 becomes 100.
            connection.ImportLimit = Math.Clamp(limit, 1, 100);
        }
        if (req.CommentOnStart is { } onStart)
        {
            connection.CommentOnStart = onStart;
        }
        if (req.CommentOnShip is { } onShip)
        {
            connection.CommentOnShip = onShip;
        }
        if (req.CloseOnShip is { } onClose)
        {
            connection.CloseOnShip = onClose;
        }
        if (req.SyncMinutes is { } minutes)
        {
            // Zero or less stores 0; any other value is clamped to 5 to 1440, so 3 becomes 5 and
            // 2000 becomes 1440.
            connection.SyncMinutes = minutes <= 0 ? 0 : Math.Clamp(minutes, 5, 1440);
        }
        connection.UpdatedAt = DateTimeOffset.UtcNow;

        // The existing check decides between Update and Add.
        return existing is not null ? _store.Update(connection) : _store.Add(connection);
    }

    public bool Disconnect(string workspaceId) => _store.Remove<GitHubConnection>(workspaceId);

    /// <summary>
    /// Pull the repository's open issues into the workspace's Dark Factory queue as spec cards.
    /// Issues already imported (matched by number + source) are skipped, so syncing is safe to repeat.
    /// </summary>
    public async Task<GitHubSyncResult> SyncAsync(string workspaceId, CancellationToken ct = default)
    {
        var connection = Get(workspaceId);
        if (connection is null)
        {
            // Nothing is stored on this path because there is no connection to stamp.
            return new GitHubSyncResult(0, 0, 0, "This workspace isn't connected to a repository.", Ok: false);
        }
        if (!connection.ImportIssues)
        {
            return Record(connection, new GitHubSyncResult(0, 0, 0, "Issue import is off.", Ok: true));
        }

        var queues = _store.All<FactoryProject>().Where(p => p.WorkspaceId == workspaceId && p.Kind == FactoryKind.Dark).ToList();
        // The project chosen is the one whose id equals the workspace id, then the one with id
        // workspace id plus "-dark", then the only dark project; with several that match neither
        // id, the sync stops.
        var project = queues.FirstOrDefault(p => p.Id == workspaceId) ?? queues.FirstOrDefault(p => p.Id == workspaceId + "-dark") ?? (queues.Count == 1 ? queues[0] : null);
        if (project is null)
        {
            return Record(connection, new GitHubSyncResult(0, 0, 0, "No spec queue here yet — issues import into a Dark Factory workspace. Open this workspace's factory once, then sync.", Ok: false));
        }

        var (issues, failure) = await _github.ListIssuesAsync(connection.RepoPath, connection.Slug, connection.IssueLabels, connection.ImportLimit, ct);
        // A non-empty failure string means the listing failed, so nothing is imported and the text
        // becomes the sync detail.
        if (failure.Length > 0)
        {
            return Record(connection, new GitHubSyncResult(0, 0, 0, failure, Ok: false));
        }

        var imported = 0;
        var skipped = 0;
        var failed = 0;
        foreach (var issue in issues)
        {
            ct.ThrowIfCancellationRequested();
            var number = issue.Number.ToString();
            // Duplicates are found by project, source and issue number as a string, which makes
            // repeated syncs skip issues already filed.
            if (_dark.SpecBySource(project.Id, GitHubSource, number) is not null)
            {
                skipped++;
                continue;
            }
            var brief = BuildBrief(issue, connection.Slug);
            try
            {
                var spec = _dark.FileSpec(project.Id, issue.Title, brief, PriorityFor(issue.Labels), GitHubSource, number, issue.Url);
                _dark.RecordEvent(spec, "info", $"Imported from {connection.Slug}#{issue.Number}");
                imported++;
            }
            catch (Exception ex)
            {
                // A failed issue is logged and counted, and the loop carries on with the rest.
                _log.LogWarning(ex, "Failed to import issue #{Number} from {Slug}", issue.Number, connection.Slug);
                failed++;
            }
        }

        // The running total is persisted by Record's store update.
        connection.ImportedTotal += imported;
        // For example, 1 imported and 2 skipped gives "Imported 1 issue, skipped 2 already
        // imported."; an empty listing gives "No open issues matched."
        var detail = imported > 0
            ? $"Imported {imported} issue{(imported == 1 ? "" : "s")}{(skipped > 0 ? $", skipped {skipped} already imported" : "")}."
            : issues.Count == 0 ? "No open issues matched." : $"Nothing new — {skipped} already imported.";
        if (failed > 0) detail += $" {failed} failed to import.";
        // Ok is false whenever any issue failed, even if others were imported.
        return Record(connection, new GitHubSyncResult(imported, skipped, issues.Count, detail, Ok: failed == 0));
    }

    /// <summary>The issue body becomes the spec brief, with provenance so the agent (and you) know where it came from.</summary>
    private static string BuildBrief(GitHubIssue issue, string slug)
    {
        var labels = issue.Labels.Count > 0 ? "\nLabels: " + string.Join(", ", issue.Labels) : "";
        var author = issue.Author.Length > 0 ? " by @" + issue.Author : "";
        var body = string.IsNullOrWhiteSpace(issue.Body) ? "_(the issue has no description)_" : issue.Body.Trim();
        // The brief is the trimmed body, a rule, then a provenance line; the labels, when present,
        // come last on their own line.
        return $"{body}\n\n---\nFrom {slug}#{issue.Number}{author}: {issue.Url}{labels}";
    }

    /// <summary>Labels double as priority when they say so; anything unsure is normal.</summary>
    private static int PriorityFor(IReadOnlyList<string> labels)
    {
        // The first label that matches either set decides, so ["low", "p0"] gives PriorityLow;
        // labels matching neither set give PriorityNormal.
        foreach (var label in labels)
        {
            var l = label.Trim().ToLowerInvariant();
            if (l is "p0" or "p1" or "critical" or "urgent" or "blocker" or "security")
            {
                return PriorityCritical;
            }
            if (l is "p3" or "low" or "chore" or "nice-to-have")
            {
                return PriorityLow;
            }
        }
        return PriorityNormal;
    }

    /// <summary>Tell the issue a build has started on it. No-op unless the spec came from GitHub.</summary>
    public Task NotifyStartedAsync(FactorySpec spec, CancellationToken ct = default) =>
        NotifyAsync(spec, ct, async (connection, number) =>
        {
            if (!connection.CommentOnStart)
            {
                // Null tells NotifyAsync there is nothing to record.
                return null;
            }
            var body = $"🏭 Vellera picked this up as spec #{spec.Number} — building on `{spec.Branch}`.";
            var failure = await _github.CommentAsync(connection.RepoPath, connection.Slug, number, body, ct);
            return failure.Length == 0 ? $"Commented on {connection.Slug}#{number} (build started)" : failure;
        });

    /// <summary>Tell the issue the work shipped — and close it when the connection asks for that.</summary>
    public Task NotifyShippedAsync(FactorySpec spec, string baseBranch, CancellationToken ct = default) =>
        NotifyAsync(spec, ct, async (connection, number) =>
        {
            // The build summary is appended, cut to 1500 characters by Clip.
            var body = $"✅ Shipped by Vellera as spec #{spec.Number} — merged into `{baseBranch}`."
                + (string.IsNullOrWhiteSpace(spec.BuildSummary) ? "" : "\n\n" + Clip(spec.BuildSummary, 1500));
            // Closing takes precedence over commenting: the body goes with the close only when
            // CommentOnShip is set, and no separate comment follows.
            if (connection.CloseOnShip)
            {
                var failure = await _github.CloseIssueAsync(connection.RepoPath, connection.Slug, number, comment: connection.CommentOnShip ? body : null, ct);
                return failure.Length == 0 ? $"Closed {connection.Slug}#{number}" : failure;
            }
            if (!connection.CommentOnShip)
            {
                return null;
            }
            var commentFailure = await _github.CommentAsync(connection.RepoPath, connection.Slug, number, body, ct);
            return commentFailure.Length == 0 ? $"Commented on {connection.Slug}#{number} (shipped)" : commentFailure;
        });

    private async Task NotifyAsync(FactorySpec spec, CancellationToken ct, Func<GitHubConnection, int, Task<string?>> act)
    {
        // Only specs filed by SyncAsync carry the github source and a numeric SourceRef; anything
        // else returns at once.
        if (spec.Source != GitHubSource || !int.TryParse(spec.SourceRef, out var number))
        {
            return;
        }
        var connection = Get(spec.WorkspaceId);
        // A missing connection or a malformed slug skips the notification without logging
        // anything.
        if (connection is null || !GitHubService.IsValidSlug(connection.Slug))
        {
            return;
        }
        try
        {
            // The result is null, a success line or the failure text from IGitHubService; success
            // and failure text are both recorded as info events.
            var detail = await act(connection, number);
            if (detail is not null)
            {
                _dark.RecordEvent(spec, "info", detail);
            }
        }
        catch (Exception ex)
        {
            // An exception from the GitHub call is logged as a warning and not rethrown.
            _log.LogWarning(ex, "GitHub notification failed for spec {SpecId}", spec.Id);
        }
    }

    /// <summary>
    /// Every SyncAsync outcome except "not connected" passes through here, so LastSyncAt and
    /// LastSyncDetail show the latest attempt, successful or not.
    /// </summary>
    private GitHubSyncResult Record(GitHubConnection connection, GitHubSyncResult result)
    {
        connection.LastSyncAt = DateTimeOffset.UtcNow;
        connection.LastSyncDetail = result.Detail;
        connection.UpdatedAt = DateTimeOffset.UtcNow;
        _store.Update(connection);
        return result;
    }

    /// <summary>
    /// The ellipsis is added after the cut, so a clipped result is max + 1 characters long; null or
    /// short text comes back unchanged.
    /// </summary>
    private static string Clip(string text, int max) =>
        !string.IsNullOrEmpty(text) && text.Length > max ? text[..max] + "…" : text;
}
