namespace MiviRen.Host;

using MiviRen;

/// <summary>
/// Background importer — every connected workspace that opts in gets its open issues pulled into the
/// Dark Factory queue on its own cadence. Best-effort by design: a tick that fails is logged and
/// skipped, never loops hot and never takes the host down.
/// </summary>
public sealed class GitHubIssuePoller : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(45);

    private readonly GitHubConnectionService _connections;
    private readonly ILogger<GitHubIssuePoller> _log;

    public GitHubIssuePoller(GitHubConnectionService connections, ILogger<GitHubIssuePoller> log)
    {
        _connections = connections;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Waits before the first poll so the host finishes starting up; a shutdown during this
            // wait just ends the loop.
            await Task.Delay(StartupDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Logged at debug level only, and the delay below still runs, so a failing tick
                // retries a minute later rather than spinning.
                _log.LogDebug(ex, "GitHub issue poll tick failed (ignored).");
            }

            try
            {
                await Task.Delay(Tick, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var connection in _connections.All())
        {
            ct.ThrowIfCancellationRequested();

            // Connections with import off or a sync interval of zero are skipped; they can still
            // be synced by hand.
            if (!connection.ImportIssues || connection.SyncMinutes <= 0)
            {
                continue;
            }
            // Due yet? A connection that has never synced is always due.
            if (connection.LastSyncAt is { } last && now - last < TimeSpan.FromMinutes(connection.SyncMinutes))
            {
                continue;
            }

            // Connections are synced one after another, so a slow repository delays the rest of
            // this tick.
            var result = await _connections.SyncAsync(connection.WorkspaceId, ct);
            if (result.Imported > 0)
            {
                _log.LogInformation("GitHub sync: imported {Count} issue(s) from {Slug}.", result.Imported, connection.Slug);
            }
        }
    }
}
