/*
 * Drives solo lanes through the HTTP API against a real git repository. It covers provisioning a
 * worktree per terminal, observing, diffing, keeping or discarding, resuming by slot, reconciling
 * against live terminals and workspace teardown. Git state is checked through the repository's own
 * branch list and status output. The last test exercises the worktree reconciler: it creates
 * missions, worktrees and branches by hand and then invokes the sweep directly.
 */
using System.Net;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MiviRen.Host;
using MiviRen.Tests.Support;

namespace MiviRen.Tests;

/// <summary>Jobs 28 (Solo lanes) and 29 (WorktreeReconciler).</summary>
public class SoloLaneTests
{
    /// <summary>
    /// Passing a slot turns the request into a resume; without one, slotId goes out as null and
    /// resume is false.
    /// </summary>
    static Task<System.Text.Json.Nodes.JsonNode> Provision(Sidecar app, TempRepo repo, string terminal, string? slot = null) =>
        app.Post("/solo/lanes", new { workspaceId = "ws", terminalId = terminal, repoPath = repo.Path, slotId = slot, resume = slot is not null });

    /// <summary>
    /// Returns one short branch name per line; callers check substrings of this text.
    /// </summary>
    static string Branches(TempRepo repo) => repo.Git("branch", "--format=%(refname:short)");

    [Fact]
    public async Task Lanes_are_provisioned_observed_diffed_kept_discarded_and_reconciled()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        var a = await Provision(app, repo, "term-a");
        var b = await Provision(app, repo, "term-b");
        string aId = a["laneId"]!.GetValue<string>(), bId = b["laneId"]!.GetValue<string>();
        // Editing a tracked file makes lane a dirty, while lane b, left alone, still reports
        // created.
        File.WriteAllText(Path.Combine(a["worktreePath"]!.GetValue<string>(), "README.md"), "changed\n");

        Assert.Equal("dirty", (await app.Post($"/solo/lanes/{aId}/observe"))["status"]!.GetValue<string>());
        Assert.Equal("created", (await app.Post($"/solo/lanes/{bId}/observe"))["status"]!.GetValue<string>());
        Assert.Contains("+changed", (await app.Get($"/solo/lanes/{aId}/diff"))["diff"]!.GetValue<string>());

        await app.Post($"/solo/lanes/{aId}/keep-branch");
        await app.Post($"/solo/lanes/{bId}/discard");
        // keep-branch and discard both remove the worktree, but only keep-branch leaves the
        // branch. The branch names drop the terminal id's hyphen, so term-a becomes terma.
        Assert.False(Directory.Exists(a["worktreePath"]!.GetValue<string>()));
        Assert.False(Directory.Exists(b["worktreePath"]!.GetValue<string>()));
        Assert.Contains("vellera/solo/ws/terma", Branches(repo));
        Assert.DoesNotContain("vellera/solo/ws/termb", Branches(repo));
        Assert.Equal("archived", (await app.Get($"/solo/lanes/{aId}"))["status"]!.GetValue<string>());

        var c = await Provision(app, repo, "term-c");
        await Provision(app, repo, "term-d");
        // Only term-c is reported live for ws, so term-d's lane and branch are swept. Lanes a and
        // b were already archived and are not counted, which gives 1.
        var swept = await app.Post("/solo/reconcile", new { live = new[] { new { workspaceId = "ws", terminalIds = new[] { "term-c" } } } });
        Assert.Equal(1, swept["swept"]!.GetValue<int>());
        var live = (await app.Get("/solo/workspaces/ws/lanes")).AsArray();
        Assert.Equal(c["laneId"]!.GetValue<string>(), Assert.Single(live)!["id"]!.GetValue<string>());
        Assert.DoesNotContain("vellera/solo/ws/termd", Branches(repo));

        await app.Post("/solo/workspaces/ws/teardown");
        Assert.Empty((await app.Get("/solo/workspaces/ws/lanes")).AsArray());
    }

    [Fact]
    public async Task A_lanes_diff_shows_untracked_new_files()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        var lane = await Provision(app, repo, "term-n");
        var path = lane["worktreePath"]!.GetValue<string>();
        File.WriteAllText(Path.Combine(path, "sub.py"), "def sub(a, b): return a - b\n");
        Assert.Contains("+++ b/sub.py", (await app.Get($"/solo/lanes/{lane["laneId"]!.GetValue<string>()}/diff"))["diff"]!.GetValue<string>());
        // The worktree's real index is left as it was: the new file is still untracked.
        Assert.Equal("?? sub.py", repo.Git("-C", path, "status", "--porcelain"));
    }

    [Fact]
    public async Task Resume_by_slot_reattaches_the_lane_and_unknown_lanes_or_repos_are_refused()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        var first = await Provision(app, repo, "term-1", slot: "slot-1");
        var path = first["worktreePath"]!.GetValue<string>();
        // Deleting the worktree folder leaves a lane without its files. Resuming with the same
        // slot from another terminal must recreate the folder at the same path and move the lane
        // to the new terminal.
        Directory.Delete(path, recursive: true);

        var resumed = await Provision(app, repo, "term-2", slot: "slot-1");
        Assert.Equal(first["laneId"]!.GetValue<string>(), resumed["laneId"]!.GetValue<string>());
        Assert.True(Directory.Exists(path));
        Assert.Equal("term-2", (await app.Get($"/solo/lanes/{resumed["laneId"]!.GetValue<string>()}"))["terminalId"]!.GetValue<string>());

        await app.Get("/solo/lanes/lane_000000000000", HttpStatusCode.NotFound);
        // expect is passed by name because Post's second positional parameter is the body.
        await app.Post("/solo/lanes/lane_000000000000/observe", expect: HttpStatusCode.NotFound);
        await app.Get("/solo/lanes/lane_000000000000/diff", HttpStatusCode.NotFound);
        await app.Post("/solo/lanes", new { workspaceId = "ws", terminalId = "t", repoPath = Path.Combine(repo.Path, "missing") }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Reconciler_prunes_finished_and_vanished_missions_but_not_live_solo_or_factory_branches()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        async Task<string> Launch() => (await app.Post("/launches", new
        {
            workspaceId = "ws", presetId = "preset.solo", repoPath = repo.Path, mission = new { title = "t", brief = "b" },
        }))["mission"]!["id"]!.GetValue<string>();
        var finished = await Launch();
        var live = await Launch();
        await app.Post($"/missions/{finished}/decision", new { decision = "cancel" });
        // The canceled mission's worktree and branch are created by hand in the layout the
        // reconciler is expected to clean.
        var worktree = Path.Combine(repo.Path, ".vellera", "worktrees", finished);
        repo.Git("worktree", "add", "-q", "-b", $"vellera/{finished}", worktree);
        // These cover a live mission's branch, a mission-style branch whose mission never existed,
        // a solo branch and a factory branch.
        foreach (var b in new[] { $"vellera/{live}", "vellera/mission/mission_0123456789ab-gone", "vellera/solo/ws/t1", "vellera/factory/spec-1" })
            repo.Git("branch", b);

        // The startup run comes 10 s after start; the same sweep is called here directly.
        var reconciler = app.Services.GetServices<IHostedService>().OfType<WorktreeReconciler>().Single();
        // SweepAsync is private, so it is looked up by name. If it is renamed or its signature
        // changes, the lookup returns null and the invoke fails with a NullReferenceException.
        var sweep = typeof(WorktreeReconciler).GetMethod("SweepAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await (Task)sweep.Invoke(reconciler, [CancellationToken.None])!;

        var branches = Branches(repo);
        Assert.False(Directory.Exists(worktree));
        // The finished mission's id must appear in no branch name at all.
        Assert.DoesNotContain(finished, branches);
        Assert.DoesNotContain("mission_0123456789ab", branches);
        Assert.Contains($"vellera/{live}", branches);
        Assert.Contains("vellera/solo/ws/t1", branches);
        Assert.Contains("vellera/factory/spec-1", branches);
    }
}
