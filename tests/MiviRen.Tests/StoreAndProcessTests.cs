/*
 * Checks that the SQLite store keeps its data across a close and reopen of the same file. Also
 * checks that ProcessRunner reports exit code, output, stdin handling, timeout and a missing
 * program.
 */
using MiviRen.Models;
using MiviRen.Runtime;
using MiviRen.Store;
using MiviRen.Tests.Support;

namespace MiviRen.Tests;

public class StoreAndProcessTests
{
    [Fact]
    public void The_sqlite_store_keeps_entities_across_a_reopen_and_blocks_interrupted_missions()
    {
        var db = Path.Combine(TempDir.Create("store"), "miviren.db");
        // The first store is disposed before the second opens the same file, so the reopen sees
        // only what was persisted.
        using (var store = new SqliteVelleraStore(db))
        {
            store.Add(new Mission { Id = "m1", Title = "first", Status = MissionStatus.Running });
            store.Add(new Mission { Id = "m2", Title = "second", Status = MissionStatus.Merged });
            store.Add(new Mission { Id = "m3", Title = "gone" });
            store.Add(new Worktree { Id = "wt1", Path = "/tmp/x", BranchName = "vellera/m1" });
            var m2 = store.Get<Mission>("m2")!;
            m2.Title = "second, edited";
            store.Update(m2);
            Assert.True(store.Remove<Mission>("m3"));
        }
        using (var store = new SqliteVelleraStore(db))
        {
            // Assert.Equal on a sequence also fixes the order, and the removed m3 must be absent.
            Assert.Equal(["m1", "m2"], store.All<Mission>().Select(m => m.Id));
            // m1 was Running when the first store closed and must read back as Blocked after the
            // reopen.
            Assert.Equal(MissionStatus.Blocked, store.Get<Mission>("m1")!.Status);
            Assert.Equal("second, edited", store.Get<Mission>("m2")!.Title);
            Assert.Equal("vellera/m1", store.Get<Worktree>("wt1")!.BranchName);
            Assert.Null(store.Get<Mission>("m3"));
        }
    }

    [Fact]
    public async Task ProcessRunner_returns_exit_code_output_and_stdin_and_times_out()
    {
        // cat copies stdin to stdout, stderr gets one line and the exit code is 3, so Ok is false;
        // output is trimmed because echo adds a newline.
        var run = await ProcessRunner.RunAsync("sh", ["-c", "cat; echo err >&2; exit 3"], stdin: "hello");
        Assert.Equal((3, "hello", "err", false), (run.ExitCode, run.StdOut.Trim(), run.StdErr.Trim(), run.TimedOut));
        Assert.False(run.Ok);

        var slow = await ProcessRunner.RunAsync("sleep", ["10"], timeout: TimeSpan.FromMilliseconds(300));
        Assert.True(slow.TimedOut);

        // A program that cannot be found must come back as a failed result rather than an
        // exception.
        var missing = await ProcessRunner.RunAsync("no-such-program-here", []);
        Assert.False(missing.Ok);
    }
}
