/*
 * Checks GitRef.IsValidBranch against a table of names, each paired with whether it must be
 * accepted. Slashes, single dots and a .lock that isn't at a component's end pass; empty, @, HEAD,
 * leading dash, stray or doubled slashes, .., @{, whitespace, the characters ~^:?*[\ and
 * leading-dot or .lock components fail.
 */
using MiviRen.Git;

namespace MiviRen.Tests;

public class GitRefTests
{
    /// <summary>
    /// x/-y passes because only a dash at the very start of the name is refused.
    /// </summary>
    [Theory]
    [InlineData("main", true)]
    [InlineData("feature/x-1", true)]
    [InlineData("vellera/mission/m1", true)]
    [InlineData("a.b", true)]
    [InlineData("x/-y", true)]
    [InlineData("foo.lockx", true)]
    [InlineData("", false)]
    [InlineData("@", false)]
    [InlineData("HEAD", false)]
    [InlineData("-a", false)]
    [InlineData("/a", false)]
    [InlineData("a/", false)]
    [InlineData("a.", false)]
    [InlineData("a..b", false)]
    [InlineData("a//b", false)]
    [InlineData("a@{1}", false)]
    [InlineData("a b", false)]
    [InlineData("a\tb", false)]
    [InlineData("a~1", false)]
    [InlineData("a^", false)]
    [InlineData("a:b", false)]
    [InlineData("a?", false)]
    [InlineData("a*", false)]
    [InlineData("a[", false)]
    [InlineData("a\\b", false)]
    [InlineData(".a", false)]
    [InlineData("a/.b", false)]
    [InlineData("a.lock", false)]
    [InlineData("a.lock/b", false)]
    public void IsValidBranch_follows_check_ref_format(string name, bool valid) =>
        Assert.Equal(valid, GitRef.IsValidBranch(name));
}
