/*
 * Provides unique temporary folders and a throwaway git repository on main with one commit. The
 * repository's Git helper runs git inside that folder and throws with stderr on a non-zero exit.
 */
using System.Diagnostics;

namespace MiviRen.Tests.Support;

public static class TempDir
{
    public static string Create(string prefix)
    {
        // The name is cut to 40 characters, and any prefix yields at least 41, so the slice never
        // overruns. For "repo", 8+4+1+32 = 45 characters, which keeps 27 GUID digits.
        var dir = Path.Combine(Path.GetTempPath(), $"miviren-{prefix}-{Guid.NewGuid():N}"[..40]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>A real git repository on branch main with one commit.</summary>
public sealed class TempRepo
{
    public string Path { get; } = TempDir.Create("repo");

    public TempRepo()
    {
        Git("init", "-q", "-b", "main");
        Git("config", "user.email", "test@localhost");
        Git("config", "user.name", "Test");
        Write("README.md", "# test repo\n");
        Git("add", "-A");
        Git("commit", "-q", "-m", "initial");
    }

    public void Write(string file, string content) => File.WriteAllText(System.IO.Path.Combine(Path, file), content);

    public string Git(params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = Path, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Both streams are read to the end before waiting, so a full pipe cannot stall git.
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"git {string.Join(' ', args)}: {error}");
        return output.Trim();
    }
}
