namespace MiviRen.Runtime;

/// <summary>One CLI-agent invocation: repo context, optional worktree, model, prompt text.</summary>
public record AgentJob(
    string RoleName,
    string Model,
    string SystemPrompt,
    string RepoPath,
    string WorkingDir,
    string Context = "",
    bool SkipPermissions = false,
    string WorkspaceId = "",
    string? MissionId = null,
    string? RoleId = null,
    IReadOnlyDictionary<string, string>? Environment = null)
{
    /// <summary>History rows, DB telemetry, and CLI agents run only inside the sandbox repo.</summary>
    public bool HasRepo => !string.IsNullOrWhiteSpace(RepoPath);

    /// <summary>True when the agent is attached to a per-agent worktree (never the repo root).</summary>
    public static bool WorktreeIsolated(string workingDir, string repoPath)
    {
        // Paths are made absolute and stripped of a trailing separator so "repo" and "repo/"
        // compare equal.
        static string Normalize(string p) =>
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));
        if (string.IsNullOrWhiteSpace(workingDir) || string.IsNullOrWhiteSpace(repoPath)) return false;
        try
        {
            // Comparison ignores case, so paths differing only in letter case count as the same
            // directory.
            return !string.Equals(Normalize(workingDir), Normalize(repoPath), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Paths that cannot be resolved count as not isolated.
            return false;
        }
    }

    /// <summary>Minimal job for host tests; no CLI or repo side effects.</summary>
    public static AgentJob ForTest(string roleName = "Agent") =>
        new(roleName, "mock", "", "", "", "", true);
}
public record LeadPlan(string Title, string Content);
public record ScoutResult(string Findings);
public record BuilderResult(string Summary, string Diff);
