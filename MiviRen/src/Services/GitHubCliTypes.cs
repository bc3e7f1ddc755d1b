namespace MiviRen.Services;

/// <summary>
/// GitHub access for the connected repo, through the user's own `gh` CLI — the same
/// in-place, token-free way the rest of MiviRen drives git, so there's no OAuth flow
/// or stored token to leak. Reads open issues; writes the handful of actions a code
/// review needs — comment on an issue, close one. https://cli.github.com/manual
/// </summary>
public interface IGitHubService
{
    /// <summary>Whether `gh` is installed, and whether it's signed in and to which account.</summary>
    Task<GitHubCliStatus> StatusAsync(CancellationToken ct = default);

    /// <summary>
    /// The "owner/name" slug for the connected repo — what every later call is scoped to
    /// with `--repo`. Null when neither `gh` nor the origin remote yields one.
    /// </summary>
    Task<string?> DetectSlugAsync(string repoPath, CancellationToken ct = default);

    /// <summary>
    /// Open issues, filtered by label. A read, safe to poll: <paramref name="labels"/>
    /// empty means all of them, <paramref name="limit"/> clamps how many come back.
    /// </summary>
    Task<(IReadOnlyList<GitHubIssue> Items, string Error)> ListIssuesAsync(
        string repoPath, string slug, IReadOnlyList<string>? labels, int limit, CancellationToken ct = default);

    /// <summary>Comment on an issue.</summary>
    Task<string> CommentAsync(string repoPath, string slug, int number, string body, CancellationToken ct = default);

    /// <summary>
    /// Close an issue, optionally with a final comment. An already-closed issue is a
    /// no-op, not an error, so a caller can call it unconditionally.
    /// </summary>
    Task<string> CloseIssueAsync(string repoPath, string slug, int number, string? comment, CancellationToken ct = default);
}

/// <summary>The `gh` CLI as this machine sees it — the "is this app ready to act on a repo?" answer.</summary>
public sealed record GitHubCliStatus(bool Installed, bool SignedIn, string User, string Host, string Note)
{
    /// <summary>
    /// This is the state before any check has run: nothing installed, nobody signed in and no note.
    /// </summary>
    public static GitHubCliStatus Empty => new(false, false, "", "", "");

    /// <summary>One-line summary of the CLI's state.</summary>
    public string Caption
        => !Installed ? Note
         : SignedIn ? $"Signed in to {Host}{(User.Length > 0 ? " as " + User : "")}"
         : Note;
}

/// <summary>
/// One GitHub issue, trimmed to what the app reads; number/url are what every later
/// call (comment, close) is addressed with. No pull requests — `gh issue list` never
/// returns those.
/// </summary>
public sealed record GitHubIssue(
    int Number,
    string Title,
    string Body,
    string Url,
    IReadOnlyList<string> Labels,
    string Author,
    DateTimeOffset UpdatedAt);
