using System;
using System.Collections.Generic;
using System.IO;
using MiviRen.Models;

namespace MiviRen.Coordination;

/// <summary>Pure model routing — the sidecar server wires the CURRENT operator directive at call time.</summary>
public static class OrchestrationModelRouter
{
    /// <summary>
    /// Any pinned value equal to this, ignoring case and surrounding spaces, means "use the
    /// computed default".
    /// </summary>
    public const string Auto = "auto";

    /// <summary>
    /// Unknown providers get an empty model id rather than an exception. Only Claude's choice
    /// depends on strategy, weight and role; the others return a fixed id.
    /// </summary>
    public static string ModelFor(OrchestrationStrategy strategy, MissionWeight weight, AgentProvider provider, RoleKind role)
    {
        return provider switch
        {
            AgentProvider.Claude => ClaudeModelFor(strategy, weight, role),
            AgentProvider.OpenAI => "codex-default",
            AgentProvider.Google => "gemini-2.5-pro",
            AgentProvider.Grok => "grok-build-0.1",
            _ => ""
        };
    }

    public static string Resolve(IReadOnlyDictionary<string, string> overrides, OrchestrationStrategy strategy,
        MissionWeight weight, AgentProvider provider, RoleKind role)
    {
        // Override keys are the lower-cased role name, so RoleKind.Builder looks up "builder". A
        // map with a case-sensitive comparer will not match "Builder".
        var key = role.ToString().ToLowerInvariant();
        // A null or empty map, a missing key, a blank value, or "auto" in any case all fall
        // through to the computed default.
        if (overrides is { Count: > 0 }
            && overrides.TryGetValue(key, out var pinned)
            && !string.IsNullOrWhiteSpace(pinned)
            && !string.Equals(pinned.Trim(), Auto, StringComparison.OrdinalIgnoreCase))
        {
            // Returned trimmed, so " x " pins "x".
            return pinned.Trim();
        }

        return ModelFor(strategy, weight, provider, role);
    }

    private static string ClaudeModelFor(OrchestrationStrategy strategy, MissionWeight weight, RoleKind role)
    {
        // Any strategy other than Economy or Quality takes the last arm. Only Builder reads the
        // weight: under Economy a Full builder gets the larger model, and under the default arm a
        // Light builder gets the smaller one.
        return strategy switch
        {
            OrchestrationStrategy.Economy => role switch
            {
                RoleKind.Director => "claude-sonnet-4-6",
                RoleKind.Builder when weight == MissionWeight.Full => "claude-sonnet-4-6",
                _ => "claude-haiku-4-5"
            },
            OrchestrationStrategy.Quality => role switch
            {
                RoleKind.Director => "claude-fable-5",
                RoleKind.Builder or RoleKind.Reviewer => "claude-opus-5",
                _ => "claude-sonnet-4-6"
            },
            _ => role switch
            {
                RoleKind.Director => "claude-fable-5",
                RoleKind.Builder => weight == MissionWeight.Light ? "claude-sonnet-4-6" : "claude-opus-5",
                RoleKind.Reviewer => "claude-sonnet-4-6",
                _ => "claude-haiku-4-5"
            }
        };
    }
}

/// <summary>
/// Trust boundary for repo paths. A blank path is allowed and yields no repo. Links resolve, so a path
/// that merely points at a repo through a junction or symlink still validates.
/// </summary>
public static class RepoPathGuard
{
    public sealed class InvalidRepoPathException(string message) : Exception(message);

    /// <returns>The resolved repo root; null when the path is blank (user terminals carry none).</returns>
    public static string? Validate(string? repoPath)
    {
        if (string.IsNullOrWhiteSpace(repoPath)) return null;
        string full;
        // Relative paths resolve against the process working directory. Only the listed parse
        // failures are rewrapped; other exceptions propagate unchanged.
        try { full = Path.GetFullPath(repoPath.Trim()); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new InvalidRepoPathException($"Invalid repo path '{repoPath}': {ex.Message}");
        }

        if (!Directory.Exists(full))
            throw new InvalidRepoPathException($"Repo path does not exist or is not a directory: {full}");

        // Only the final directory is followed, for one hop. If the target is missing or reading
        // it fails, the unresolved path is kept.
        var resolved = ResolveLink(full);
        if (!IsInsideGitRepo(resolved))
            throw new InvalidRepoPathException($"Not a git repository (no .git found): {resolved}");

        return resolved;
    }

    private static string ResolveLink(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            var target = info.LinkTarget;
            if (target is null) return path;
            // A relative link target is taken relative to the link's parent directory.
            var resolved = Path.IsPathRooted(target) ? target : Path.GetFullPath(Path.Combine(info.Parent?.FullName ?? path, target));
            return Directory.Exists(resolved) ? Path.GetFullPath(resolved) : path;
        }
        catch { return path; }
    }

    private static bool IsInsideGitRepo(string dir)
    {
        // Walks up to the filesystem root, so a subdirectory of a repo validates, and that
        // subdirectory is what gets returned. A .git file as well as a .git directory counts.
        for (var d = new DirectoryInfo(dir); d is not null; d = d.Parent)
        {
            var gitPath = Path.Combine(d.FullName, ".git");
            if (Directory.Exists(gitPath) || File.Exists(gitPath)) return true;
        }
        return false;
    }
}

/// <summary>Sidecar API hardening: loopback-only bind plus a per-launch bearer token on operator routes.</summary>
public static class SidecarSecurity
{
    public const string TokenHeader = "X-Vellera-Session-Token";

    /// <summary>Exact, case-sensitive comparison in constant time over the content.</summary>
    public static bool TokenMatches(string? expected, string? provided)
    {
        // Empty on either side never matches, so an unset expected token rejects every request.
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(provided)) return false;
        var e = System.Text.Encoding.UTF8.GetBytes(expected);
        var p = System.Text.Encoding.UTF8.GetBytes(provided);
        // FixedTimeEquals returns false at once on differing byte lengths, so only the length is
        // distinguishable by timing.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(e, p);
    }

    /// <summary>
    /// Exact, case-sensitive string match: "LOCALHOST" or any other spelling is not treated as
    /// loopback.
    /// </summary>
    public static bool IsLoopbackHost(string host) =>
        host is "127.0.0.1" or "localhost" or "::1" or "[::1]";
}
