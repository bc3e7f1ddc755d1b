using System.Text.RegularExpressions;
using MiviRen.Git;
using MiviRen.Services;

namespace MiviRen.Host;

/// <summary>
/// Operator-on-behalf committing for a Dark Factory project's repository: turns the working
/// tree's uncommitted change into exactly one commit, message drafted by an agent CLI or
/// written by the operator, and never pushes.
///
/// <para>
/// The commit is authored as the operator through
/// <see cref="IGitService.CommitAllAsOperatorAsync"/>. A drafted message is only ever
/// returned for the operator to read and edit — it is never committed by itself.
/// </para>
/// </summary>
public sealed class RepoCommitService(
    DarkFactoryService dark,
    DarkFactoryEngine engine,
    IGitService git,
    ILogger<RepoCommitService> log)
{
    /// <summary>
    /// The patch is capped rather than streamed in whole — a generous change is still fine,
    /// and an unbounded one would be paid for in tokens and latency.
    /// </summary>
    private const int MaxPatchChars = 60_000;

    // Files larger than this are not scanned for conflict markers.
    private const long MaxScanBytes = 2 * 1024 * 1024;

    // A line that opens with a conflict marker. `{7}` exactly, so a horizontal rule of equal
    // signs inside prose is not mistaken for one.
    private static readonly Regex ConflictMarker = new(@"^(<{7}|={7}|>{7})(\s|$)",
        RegexOptions.Multiline | RegexOptions.Compiled);

    // ── Committing ───────────────────────────────────────────────────────────

    /// <summary>
    /// What the project's working tree currently holds: its branch, every changed path, and
    /// which of those still carry unresolved conflict markers. Missing, oversized or
    /// unreadable files are not scanned.
    /// </summary>
    public async Task<PendingCommit> PendingAsync(string projectId, CancellationToken ct = default)
    {
        var project = dark.RequireDark(projectId);
        var repo = project.RepoPath;
        var branch = await git.CurrentBranchAsync(repo, ct);
        var paths = await git.ChangedPathsAsync(repo, ct);
        var conflicted = new List<string>();
        foreach (var path in paths)
        {
            // Throws inside the loop, so a cancel ends the scan instead of returning a partial
            // conflict list.
            ct.ThrowIfCancellationRequested();
            try
            {
                var fullPath = Path.Combine(repo, path);
                var info = new FileInfo(fullPath);
                // A deleted path still counts as changed but has nothing to scan; files over 2 MiB
                // are skipped to bound read time.
                if (!info.Exists || info.Length > MaxScanBytes) continue;
                var content = await File.ReadAllTextAsync(fullPath, ct);
                if (ConflictMarker.IsMatch(content)) conflicted.Add(path);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // unreadable file — not scanned
            }
        }

        // Dirty follows from the path list alone, so conflict scanning never changes whether a
        // commit is allowed.
        return new PendingCommit(paths.Count > 0, paths, branch, conflicted);
    }

    /// <summary>
    /// Lets the operator preview the draft before it is committed: asks the project's
    /// <c>triage</c> agent slot for a commit message.
    /// </summary>
    public async Task<DraftedMessage> DraftAsync(string projectId, CancellationToken ct = default)
    {
        var project = dark.RequireDark(projectId);
        // The patch is capped at 60,000 characters, so the agent may describe only part of a very
        // large change.
        var patch = await git.UncommittedPatchAsync(project.RepoPath, MaxPatchChars, ct);
        if (string.IsNullOrWhiteSpace(patch))
            return new DraftedMessage("", "", false, "Nothing is uncommitted — there is no change to describe.");

        // The fifteen latest subjects are given as style examples, so drafts follow the
        // repository's own habits.
        var recent = await git.RecentSubjectsAsync(project.RepoPath, 15, ct);
        var style = recent.Count > 0
            ? string.Join("\n", recent.Select(s => "  " + s))
            : "  (no history yet)";

        var prompt =
            "Write the git commit message for the change below. Reply with the MESSAGE ONLY — no\n" +
            "preamble, no explanation, no markdown fences, no quotes around it.\n\n" +
            "House style, taken from this repository's own recent subjects:\n" + style + "\n\n" +
            "Rules:\n" +
            "- Subject line: Conventional Commits, `type(scope): summary`, imperative mood, <= 72 chars.\n" +
            "- Say what the change DOES and why it matters, not which files moved.\n" +
            "- If the change has more than one part, add a blank line and 1-4 short body bullets (\"- ...\").\n" +
            "- A single small change needs no body at all.\n" +
            "- Never invent work that is not in the diff below.\n\n" +
            "The uncommitted change:\n" + patch;

        // The run is capped at five minutes; an empty or fenced-only reply becomes Drafted=false,
        // not an exception.
        var run = await engine.RunOneOffAgentAsync(projectId, "triage", prompt, TimeSpan.FromMinutes(5), ct);
        var message = Clean(run.Text);
        if (message.Length == 0)
            return new DraftedMessage("", run.Model, false,
                "The CLI returned nothing usable — write the message yourself, or try again.");

        return new DraftedMessage(message, run.Model, true, "");
    }

    /// <summary>
    /// Stages everything and commits it as the operator, using the message exactly as given
    /// (trimmed). Refuses rather than guesses: an empty message, a clean tree, and unresolved
    /// conflict markers all stop here. Never pushes.
    /// </summary>
    public async Task<CommitResult> CommitAsync(string projectId, string message, CancellationToken ct = default)
    {
        var project = dark.RequireDark(projectId);
        // A null message is treated as empty, and the trimmed text is exactly what gets committed.
        var text = (message ?? "").Trim();
        if (text.Length == 0)
            return new CommitResult(false, "", "", "Write a commit message first.");

        // The tree is read again at commit time rather than reusing an earlier preview, because
        // files may have changed since it was shown.
        var pending = await PendingAsync(projectId, ct);
        if (!pending.Dirty)
            return new CommitResult(false, "", "", "Nothing to commit — the working tree is already clean.");
        if (pending.ConflictMarkers.Count > 0)
            return new CommitResult(false, "", "",
                "Refused: unresolved conflict markers in " + string.Join(", ", pending.ConflictMarkers.Take(5)) +
                (pending.ConflictMarkers.Count > 5 ? $" (+{pending.ConflictMarkers.Count - 5} more)" : "") + ".");

        try
        {
            var sha = await git.CommitAllAsOperatorAsync(project.RepoPath, text, ct);
            // A null sha means the staging step found nothing, even though the scan had seen
            // changed paths.
            if (sha is null)
                return new CommitResult(false, "", "", "Nothing was staged — nothing to commit.");

            // Only the first line is logged and returned as the subject; body bullets are not
            // included.
            var subject = text.Split('\n')[0].Trim();
            log.LogInformation("Committed {Sha} on behalf of the operator: {Subject}", sha, subject);
            return new CommitResult(true, sha, subject, $"Committed {sha}.");
        }
        catch (Exception ex)
        {
            // Git failures come back as a refusal carrying the error text, so callers get one
            // result shape.
            return new CommitResult(false, "", "", ex.Message);
        }
    }

    /// <summary>Models love to wrap a “message” in a fence; commit text must not carry one.</summary>
    private static string Clean(string? raw)
    {
        var text = (raw ?? "").Trim();
        if (text.Length == 0) return "";

        // Only a fence around the whole reply is removed; a fence inside the body is kept.
        var fence = Regex.Match(text, @"^```[a-zA-Z]*\s*\n(?<body>[\s\S]*?)\n?```\s*$");
        if (fence.Success) text = fence.Groups["body"].Value.Trim();

        // Drops a first line such as "Here is the commit message:" when the body follows it on the
        // next lines.
        var labeled = Regex.Match(text, @"^[^\n]*commit message[^\n]*:\s*\n+(?<body>[\s\S]+)$", RegexOptions.IgnoreCase);
        if (labeled.Success) text = labeled.Groups["body"].Value.Trim();

        // Length above 1 makes sure a lone quote mark is not stripped to nothing from both ends.
        if (text.Length > 1 && text[0] == '"' && text[^1] == '"') text = text[1..^1].Trim();
        return text;
    }
}

/// <summary>What the working tree currently holds, shown before the operator commits it.</summary>
public sealed record PendingCommit(bool Dirty, IReadOnlyList<string> Files, string Branch, IReadOnlyList<string> ConflictMarkers);

/// <summary>A drafted commit message, or the reason there is none — <c>Drafted=false</c> with
/// a <c>Detail</c> is a real state, not an exception.</summary>
public sealed record DraftedMessage(string Message, string Model, bool Drafted, string Detail);

/// <summary>Outcome of <see cref="RepoCommitService.CommitAsync"/>. <c>Committed=false</c> is
/// a refusal with a reason, not an exception.</summary>
public sealed record CommitResult(bool Committed, string Sha, string Subject, string Detail);

/// <summary>Body of a commit request: the approved message.</summary>
public sealed record RepoCommitRequest(string Message);
