namespace MiviRen.Services;

public interface IGitHubService
{
    Task<GitHubCliStatus> StatusAsync(CancellationToken ct = default);

    Task<string> DetectSlugAsync(string repoPath, CancellationToken ct = default);

    /// <summary>
    /// Returns the issues together with a string alongside them.
    /// </summary>
    Task<(IReadOnlyList<GitHubIssue>, string)> ListIssuesAsync(string repoPath, string slug, IReadOnlyList<string> labels, int limit, CancellationToken ct = default);

    Task<string> CommentAsync(string repoPath, string slug, int number, string body, CancellationToken ct = default);

    Task<string> CloseIssueAsync(string repoPath, string slug, int number, string comment, CancellationToken ct = default);
}
