/*
 * Checks a branch name in process against git check-ref-format --branch rules, returning false at
 * the first rule broken and true only when every check passes.
 */
namespace MiviRen.Git;

/// <summary>Branch-name checks done in process, following <c>git check-ref-format --branch</c>.</summary>
public static class GitRef
{
    public static bool IsValidBranch(string name)
    {
        if (string.IsNullOrEmpty(name) || name is "@" or "HEAD") return false;
        if (name[0] == '-' || name[0] == '/' || name[^1] == '/' || name[^1] == '.') return false;
        if (name.Contains("..") || name.Contains("//") || name.Contains("@{")) return false;
        foreach (var c in name)
            if (c < 0x20 || c == 0x7f || c is ' ' or '~' or '^' or ':' or '?' or '*' or '[' or '\\')
                return false;
        // Each slash-separated part is checked on its own, so "a/.b" and "a/b.lock/c" fail.
        foreach (var component in name.Split('/'))
            if (component.StartsWith('.') || component.EndsWith(".lock", StringComparison.Ordinal))
                return false;
        return true;
    }
}
