using System.Text.Json;
using System.Text.RegularExpressions;
using MiviRen.Runtime;

namespace MiviRen.Services;

/// <summary>
/// Talks to a GitHub repo through the user's own `gh` CLI (github.com/cli/cli) — the same
/// token-free, in-place way the rest of MiviRen drives git. Reads open issues, and writes
/// back the handful of actions a code review needs (comment on an issue, close one). `gh`
/// handles auth, so there's no OAuth flow or stored token here. https://cli.github.com/manual
/// </summary>
public sealed class GitHubService : IGitHubService
{
    /// <summary>
    /// Every gh and git call shares this limit; a call that runs past it comes back with TimedOut
    /// set.
    /// </summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(45);
    private static readonly Regex SlugFromRemote = new(
        @"github\.com[:/](?<owner>[^/\s]+)/(?<repo>[^/\s]+?)(?:\.git)?/?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex ValidSlug = new(@"^[A-Za-z0-9._-]+/[A-Za-z0-9._-]+$", RegexOptions.Compiled);

    /// <summary>Whether `gh` is installed, which account it's signed in as and on which
    /// host — the thing that makes "is this machine ready to act on a repo?" answerable.</summary>
    public async Task<GitHubCliStatus> StatusAsync(CancellationToken ct = default)
    {
        var version = await RunAsync(null, ["--version"], ct).ConfigureAwait(false);
        if (!version.Ok)
            return new GitHubCliStatus(false, false, "", "",
                "The GitHub CLI (gh) isn't installed, or isn't on this app's PATH. Install it from cli.github.com, then check again.");

        var auth = await RunAsync(null, ["auth", "status"], ct).ConfigureAwait(false);
        if (!auth.Ok)
            return new GitHubCliStatus(true, false, "", "",
                "gh is installed but not signed in. Run `gh auth login` in a terminal, then check again.");

        // gh has printed its auth status on stderr as well as stdout, so both streams are
        // searched.
        var text = auth.StdOut + "\n" + auth.StdErr;
        // When the output gives no host, the host falls back to github.com.
        var host = Match(text, @"Logged in to\s+(?<v>\S+)") ?? "github.com";
        // The "account" wording is tried before "as", and User is empty if neither one matches;
        // StatusAsync still reports the CLI as signed in.
        var user = Match(text, @"account\s+(?<v>[A-Za-z0-9-]+)") ?? Match(text, @"as\s+(?<v>[A-Za-z0-9-]+)") ?? "";
        return new GitHubCliStatus(true, true, user, host, "");
    }

    /// <summary>
    /// The repo's "owner/name" slug — what every later call is scoped to (`--repo`). Asked
    /// of `gh` first (it knows the remote), then read from git's origin URL, so an SSH
    /// remote still resolves.
    /// </summary>
    public async Task<string?> DetectSlugAsync(string repoPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(repoPath) || !Directory.Exists(repoPath)) return null;

        var viaGh = await RunAsync(repoPath,
            ["repo", "view", "--json", "nameWithOwner", "-q", ".nameWithOwner"], ct).ConfigureAwait(false);
        var fromGh = viaGh.StdOut.Trim();
        // gh's answer is used only when it also passes the slug charset check; anything else falls
        // through to reading the origin URL.
        if (viaGh.Ok && IsValidSlug(fromGh)) return fromGh;

        var origin = await ProcessRunner.RunAsync("git", ["remote", "get-url", "origin"],
            repoPath, null, CallTimeout, cancellationToken: ct).ConfigureAwait(false);
        if (!origin.Ok) return null;
        var match = SlugFromRemote.Match(origin.StdOut.Trim());
        if (!match.Success) return null;
        // The regex can still capture characters that ValidSlug rejects, so the built slug is
        // checked again before it is returned.
        var slug = $"{match.Groups["owner"].Value}/{match.Groups["repo"].Value}";
        return IsValidSlug(slug) ? slug : null;
    }

    /// <summary>True when <paramref name="slug"/> is shaped "owner/name". GitHub's own
    /// charset (letters, digits, `.`, `_`, `-`), so a value can never smuggle a flag or a
    /// path segment into the argv we build.</summary>
    public static bool IsValidSlug(string? slug)
        => !string.IsNullOrWhiteSpace(slug) && ValidSlug.IsMatch(slug.Trim());

    /// <summary>
    /// Open issues, optionally filtered by label. A read, so it's safe to poll: the caller
    /// decides how often, this just returns what's there.
    /// </summary>
    public async Task<(IReadOnlyList<GitHubIssue> Items, string Error)> ListIssuesAsync(
        string repoPath, string slug, IReadOnlyList<string>? labels, int limit, CancellationToken ct = default)
    {
        if (!IsValidSlug(slug)) return (Array.Empty<GitHubIssue>(), "No repository is connected.");

        var args = new List<string>
        {
            "issue", "list", "--repo", slug.Trim(), "--state", "open",
            "--limit", Math.Clamp(limit, 1, 100).ToString(),
            "--json", "number,title,body,url,labels,author,updatedAt",
        };
        // Blank labels are skipped and each one left becomes its own --label pair, so an empty
        // list applies no filter at all.
        foreach (var label in (labels ?? Array.Empty<string>()).Where(l => !string.IsNullOrWhiteSpace(l)))
            { args.Add("--label"); args.Add(label.Trim()); }

        var res = await RunAsync(repoPath, args, ct).ConfigureAwait(false);
        if (!res.Ok) return (Array.Empty<GitHubIssue>(), Reason(res, "Couldn't list issues"));

        try
        {
            using var doc = JsonDocument.Parse(res.StdOut);
            var list = new List<GitHubIssue>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Labels come back as objects, and only their non-empty names are kept; a missing
                // or non-array field gives an empty list.
                var issueLabels = el.TryGetProperty("labels", out var labelArray) && labelArray.ValueKind == JsonValueKind.Array
                    ? labelArray.EnumerateArray().Select(l => l.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "")
                                                  .Where(n => n.Length > 0).ToList()
                    : new List<string>();
                list.Add(new GitHubIssue(
                    el.GetProperty("number").GetInt32(),
                    Str(el, "title"), Str(el, "body"), Str(el, "url"),
                    issueLabels,
                    el.TryGetProperty("author", out var who) && who.ValueKind == JsonValueKind.Object && who.TryGetProperty("login", out var login) ? login.GetString() ?? "" : "",
                    el.TryGetProperty("updatedAt", out var updated) && updated.TryGetDateTimeOffset(out var at) ? at : DateTimeOffset.UtcNow));
            }
            return (list, "");
        }
        catch (Exception ex)
        {
            // A JSON parse error or a missing "number" ends the whole list here, returning no
            // items and the exception text.
            return (Array.Empty<GitHubIssue>(), "Couldn't read the issue list: " + ex.Message);
        }
    }

    /// <summary>
    /// Leave a comment on an issue. Empty on success, a plain-English line on failure,
    /// so a caller tells the user what happened without parsing CLI output. An empty
    /// body posts nothing.
    /// </summary>
    public async Task<string> CommentAsync(string repoPath, string slug, int number, string body, CancellationToken ct = default)
    {
        if (!IsValidSlug(slug)) return "No repository is connected.";
        // A blank body returns success without starting gh, so an empty comment posts nothing.
        if (string.IsNullOrWhiteSpace(body)) return "";
        // The body is passed as a single argv entry, so newlines and quotes reach gh unchanged.
        var res = await RunAsync(repoPath, ["issue", "comment", number.ToString(), "--repo", slug.Trim(), "--body", body], ct).ConfigureAwait(false);
        return res.Ok ? "" : Reason(res, $"Couldn't comment on #{number}");
    }

    /// <summary>
    /// Close an issue, optionally with a closing comment. An already-closed issue is
    /// treated as success, and <paramref name="comment"/> empty closes silently.
    /// </summary>
    public async Task<string> CloseIssueAsync(string repoPath, string slug, int number, string? comment, CancellationToken ct = default)
    {
        // The slug check runs before anything else, so a bad slug returns the same message as in
        // the other calls and no process is started.
        if (!IsValidSlug(slug)) return "No repository is connected.";
        var args = new List<string> { "issue", "close", number.ToString(), "--repo", slug.Trim() };
        // The comment goes in as its own argv entry after --comment, so spaces or quotes in it
        // stay one argument and are never split by a shell.
        if (!string.IsNullOrWhiteSpace(comment)) { args.Add("--comment"); args.Add(comment!); }

        var res = await RunAsync(repoPath, args, ct).ConfigureAwait(false);
        if (res.Ok) return "";
        // gh fails on an issue that is already closed; that text in either stream counts as
        // success so that repeat calls end quietly.
        if ((res.StdOut + res.StdErr).Contains("already closed", StringComparison.OrdinalIgnoreCase)) return "";
        return Reason(res, $"Couldn't close #{number}");
    }

    // ── internals ─────────────────────────────────────────────────────────────

    private static async Task<ProcessOutcome> RunAsync(string? workingDir, IReadOnlyList<string> args, CancellationToken ct)
    {
        try
        {
            // A working directory that is blank or does not exist becomes null, so gh runs in the
            // process's current directory instead of failing to start.
            return await ProcessRunner.RunAsync("gh", args,
                string.IsNullOrWhiteSpace(workingDir) || !Directory.Exists(workingDir) ? null : workingDir,
                null, CallTimeout, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // gh not installed (ENOENT) lands here.
            return new ProcessOutcome(-1, "", ex.Message, false);
        }
    }

    private static string Reason(ProcessOutcome res, string prefix)
    {
        // The first non-blank line wins, with stderr ahead of stdout, because gh writes its error
        // reason there.
        var first = (res.StdErr + "\n" + res.StdOut)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
        // A timeout replaces whatever partial output there was, since that output may be cut off
        // mid-line.
        if (res.TimedOut) first = "gh timed out.";
        // With no output at all, the message is just the prefix and a full stop, for example
        // "Couldn't close #12.".
        return first?.Length > 0 ? $"{prefix}: {first}" : $"{prefix}.";
    }

    private static string Str(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static string? Match(string text, string pattern)
    {
        var m = Regex.Match(text, pattern);
        return m.Success ? m.Groups["v"].Value : null;
    }
}
