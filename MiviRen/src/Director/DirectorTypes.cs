/*
 * Plain data shapes for the director: a path-ownership scope with a read-only flag, and an
 * immutable approval record.
 */
using MiviRen.Models;
using MiviRen.Services;

namespace MiviRen.Director;

public sealed class DirectorOwnership
{
    /// <summary>
    /// Both path lists default to empty arrays rather than null when an initializer leaves them
    /// unset.
    /// </summary>
    public IReadOnlyList<string> AllowedPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ForbiddenPaths { get; init; } = Array.Empty<string>();
    public bool ReadOnly { get; init; }
}

public sealed record DigestApproval(string Id, string Action, string Risk, string Title);
