/*
 * Drives the sidecar in its default configuration over HTTP against a temporary git repository: a
 * preset.team launch, the standby crew and its role changes, the run from brief to debrief, the
 * classic gated flow, delivery and cancellation. All but the first test create their mission with
 * Launch, and most then use Brief to put the crew on standby and post the brief. AwaitStatus waits
 * until the mission status matches and an extra condition holds. Counting messages whose subject
 * is Debrief tells one run's end from the next. Two tests set CREW_USE_DIRECTOR_DECISION_LOOP to
 * false and clear it in finally, because the variable belongs to the whole process.
 */
using System.Net;
using System.Text.Json.Nodes;
using MiviRen.Tests.Support;

namespace MiviRen.Tests;

/// <summary>Jobs 2–5: presets and launches, a mission's crew, the run and its delivery.</summary>
public class CrewMissionTests
{
    [Fact]
    public async Task A_started_team_launch_runs_the_crew_to_the_operator_with_a_diff()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        Assert.Contains((await app.Get("/presets?workspaceId=ws")).AsArray(), p => (string?)p!["id"] == "preset.team");
        var created = await app.Post("/launches", new { workspaceId = "ws", presetId = "preset.team", repoPath = repo.Path,
            mission = new { title = "Add LAUNCH.md", brief = "Create LAUNCH.md" } });
        var launchId = (string)created["launch"]!["id"]!;
        // The launch is started explicitly. Its mission then runs to awaiting_operator while the
        // launch itself reports running.
        await app.Post($"/launches/{launchId}/start");

        var mission = await AwaitStatus(app, (string)created["mission"]!["id"]!, "awaiting_operator");
        Assert.Equal("running", (string?)(await app.Get($"/launches/{launchId}"))["status"]);
        // git diff --name-only between main and the mission branch lists the files that differ, so
        // LAUNCH.md must have been committed on that branch.
        Assert.Contains("LAUNCH.md", repo.Git("diff", "--name-only", "main", (string)mission["mission"]!["missionBranch"]!));
    }

    [Fact]
    public async Task A_standby_crew_takes_and_releases_a_role_but_keeps_its_Director()
    {
        using var app = new Sidecar();
        var id = await Launch(app, new TempRepo());
        var standby = await app.Post($"/missions/{id}/standby");
        // Standby gives exactly these four roles in this order. The Director lookup below relies
        // on it coming first.
        Assert.Equal(["director", "builder", "reviewer", "tester"], Roles(standby).Select(r => (string)r["role"]!));

        var scout = Roles(await app.Post($"/missions/{id}/roles", new { role = "scout" })).Single(r => (string?)r["role"] == "scout");
        // Removing the added scout brings the crew back to the four standby roles.
        Assert.Equal(4, Roles(await app.Send(HttpMethod.Delete, $"/missions/{id}/roles/{scout["id"]}")).Count);

        var director = (string)Roles(standby).First()["id"]!;
        // The Director can be neither removed nor added a second time; both requests answer 409
        // Conflict.
        await app.Send(HttpMethod.Delete, $"/missions/{id}/roles/{director}", expect: HttpStatusCode.Conflict);
        await app.Post($"/missions/{id}/roles", new { role = "director" }, HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task A_brief_runs_the_Director_loop_and_a_reply_resumes_it()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        var id = await Launch(app, repo);
        var done = await Brief(app, id, "Create GREETING.md with a hello line");
        // Every crew task of the Director loop must end integrated. An empty crewTasks list would
        // also pass Assert.All.
        Assert.All(done["crewTasks"]!.AsArray(), t => Assert.Equal("integrated", (string?)t!["status"]));
        var branch = (string)done["mission"]!["missionBranch"]!;
        Assert.Contains("GREETING.md", repo.Git("diff", "--name-only", "main", branch));

        await app.Post($"/missions/{id}/messages", new { body = "Keep the greeting short." });
        // The status is already awaiting_operator from the first run, so the wait also requires a
        // second swarm.awaiting_operator event before taking the resumed run as finished.
        var resumed = await AwaitStatus(app, id, "awaiting_operator", m => Count(m, "events", "type", "swarm.awaiting_operator") == 2);
        Assert.Contains(resumed["events"]!.AsArray(), e => (string?)e!["type"] == "user.replied");
        // The recorded branch head must equal the branch's real commit after the resumed run.
        Assert.Equal(repo.Git("rev-parse", branch), (string?)resumed["mission"]!["missionBranchHead"]);
    }

    [Fact]
    public async Task The_classic_flow_gates_the_build_and_request_changes_sends_it_back_to_the_crew()
    {
        // With the Director decision loop off, the run yields passed review and test checks and no
        // crew tasks, as the assertions below show.
        Environment.SetEnvironmentVariable("CREW_USE_DIRECTOR_DECISION_LOOP", "false");
        try
        {
            using var app = new Sidecar();
            var repo = new TempRepo();
            var id = await Launch(app, repo);
            var first = await Brief(app, id, "Create CLASSIC.md");
            Assert.Equal("passed", (string?)first["checks"]!["review"]);
            Assert.Equal("passed", (string?)first["checks"]!["test"]);
            Assert.Empty(first["crewTasks"]!.AsArray());

            // request_changes moves the mission to blocked. The next message restarts the crew.
            var sentBack = await app.Post($"/missions/{id}/decision", new { decision = "request_changes" });
            Assert.Equal("blocked", (string?)sentBack["mission"]!["status"]);
            await app.Post($"/missions/{id}/messages", new { body = "Add a second line to CLASSIC.md" });
            // The second run ends at the second debrief. It must add a second review gate and
            // commit the revision.
            var second = await AwaitStatus(app, id, "awaiting_operator", m => Count(m, "messages", "subject", Debrief) == 2);
            Assert.Equal(2, second["reviewGates"]!.AsArray().Count);
            // branch:path makes git show read the file as committed on the mission branch, not
            // from the working tree.
            Assert.Contains("revision 1", repo.Git("show", (string)second["mission"]!["missionBranch"]! + ":CLASSIC.md"));
        }
        finally { Environment.SetEnvironmentVariable("CREW_USE_DIRECTOR_DECISION_LOOP", null); }
    }

    [Fact]
    public async Task A_crew_with_two_builders_runs_again_after_changes_are_requested()
    {
        Environment.SetEnvironmentVariable("CREW_USE_DIRECTOR_DECISION_LOOP", "false");
        try
        {
            using var app = new Sidecar();
            var id = await Launch(app, new TempRepo());
            await app.Post($"/missions/{id}/standby");
            // With a second builder in the standby crew the work is split, so exactly one message
            // carries the subject Part 2/2.
            await app.Post($"/missions/{id}/roles", new { role = "builder" });
            Assert.Equal(1, Count(await Brief(app, id, "Create PARTS.md"), "messages", "subject", "Part 2/2"));

            await app.Post($"/missions/{id}/decision", new { decision = "request_changes" });
            await app.Post($"/missions/{id}/messages", new { body = "Add a second line to PARTS.md" });
            await AwaitStatus(app, id, "awaiting_operator", m => Count(m, "messages", "subject", Debrief) == 2);
        }
        finally { Environment.SetEnvironmentVariable("CREW_USE_DIRECTOR_DECISION_LOOP", null); }
    }

    [Fact]
    public async Task Delivery_records_a_local_pr_keeps_cleans_up_and_merges_into_the_target()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        var id = await Launch(app, repo);
        var branch = (string)(await Brief(app, id, "Create SHIP.md"))["mission"]!["missionBranch"]!;

        // create-pr records a pull request with status manual and emits a branch_ready delivery
        // event.
        var pr = await app.Post($"/missions/{id}/create-pr");
        Assert.Equal("manual", (string?)pr["pullRequests"]![0]!["status"]);
        Assert.Contains(pr["events"]!.AsArray(), e => (string?)e!["type"] == "swarm.delivery.pr.branch_ready");
        await app.Post($"/missions/{id}/keep-branch");

        var cleanup = await app.Post($"/missions/{id}/cleanup", new { roleWorktrees = true, roleBranches = true });
        Assert.Equal(2, cleanup["cleanup"]!["removed"]!.AsArray().Count);
        Assert.Equal(branch, repo.Git("branch", "--list", "vellera/*", "--format=%(refname:short)"));

        var merged = await app.Post($"/missions/{id}/decision", new { decision = "approve_merge" });
        Assert.Equal("merged", (string?)merged["mission"]!["status"]);
        Assert.Contains("SHIP.md", repo.Git("ls-files"));
        Assert.Equal("", repo.Git("branch", "--list", "vellera/*"));
    }

    [Fact]
    public async Task Approve_merge_is_refused_before_the_gates_and_a_conflict_leaves_the_target_clean()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        var id = await Launch(app, repo);
        // Before any run has passed the gates, approve_merge answers 409.
        await app.Post($"/missions/{id}/decision", new { decision = "approve_merge" }, HttpStatusCode.Conflict);

        await Brief(app, id, "Create CLASH.md");
        // A different CLASH.md committed on main after the run makes the merge conflict.
        repo.Write("CLASH.md", "something else\n");
        repo.Git("add", "-A");
        repo.Git("commit", "-q", "-m", "clash");
        var head = repo.Git("rev-parse", "main");

        // This refusal is not an HTTP error. The mission stays awaiting_operator with
        // deliveryError naming the file, main's head is unchanged and the working tree is clean.
        var refused = await app.Post($"/missions/{id}/decision", new { decision = "approve_merge" });
        Assert.Equal("awaiting_operator", (string?)refused["mission"]!["status"]);
        Assert.Contains("CLASH.md", (string?)refused["mission"]!["deliveryError"]);
        Assert.Equal(head, repo.Git("rev-parse", "main"));
        Assert.Equal("", repo.Git("status", "--porcelain"));
    }

    [Fact]
    public async Task A_mid_task_member_cannot_be_removed_and_cancel_stops_the_run()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        // The Builder's commit waits in a hook, so it is mid-task when the operator acts.
        var hook = Path.Combine(repo.Path, ".git", "hooks", "pre-commit");
        // A pre-commit hook that sleeps twenty seconds holds the builder's commit, so the builder
        // role is running when the operator acts.
        File.WriteAllText(hook, "#!/bin/sh\nsleep 20\n");
        File.SetUnixFileMode(hook, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var id = await Launch(app, repo);
        await app.Post($"/missions/{id}/standby");
        await app.Post($"/missions/{id}/messages", new { body = "Create SLOW.md" });
        var building = await Sidecar.Until(() => app.Get($"/missions/{id}"),
            m => Roles(m).Any(r => (string?)r["role"] == "builder" && (string?)r["status"] == "running"));

        var builder = Roles(building).First(r => (string?)r["role"] == "builder")["id"];
        // A member in the middle of a task cannot be removed, which answers 409.
        await app.Send(HttpMethod.Delete, $"/missions/{id}/roles/{builder}", expect: HttpStatusCode.Conflict);
        var canceled = await app.Post($"/missions/{id}/decision", new { decision = "cancel" });
        Assert.Equal("canceled", (string?)canceled["mission"]!["status"]);
        // The swarm.canceled event must show up within ten seconds, less than the hook's sleep.
        var stopped = await AwaitStatus(app, id, "canceled", m => m["events"]!.AsArray().Any(e => (string?)e!["type"] == "swarm.canceled"), seconds: 10);
        Assert.DoesNotContain(Roles(stopped), r => (string?)r["status"] == "running");
        Assert.Equal("", repo.Git("log", "--oneline", "--branches=vellera/*", "--not", "main"));
    }

    /// <summary>
    /// Subject of the Director's debrief message. Counting it marks how many runs have finished.
    /// </summary>
    const string Debrief = "Mission complete — your call";

    /// <summary>
    /// Counts the entries in a mission list whose field equals value. A missing list throws through
    /// the null-forgiving operator instead of counting zero.
    /// </summary>
    static int Count(JsonNode mission, string list, string field, string value) =>
        mission[list]!.AsArray().Count(x => (string?)x![field] == value);

    static List<JsonNode> Roles(JsonNode mission) => mission["roles"]!.AsArray().Select(r => r!).ToList();

    /// <summary>
    /// Creates a preset.team launch on the repository and returns only its mission id.
    /// </summary>
    static async Task<string> Launch(Sidecar app, TempRepo repo) =>
        (string)(await app.Post("/launches", new { workspaceId = "ws", presetId = "preset.team", repoPath = repo.Path, mission = new { title = "x" } }))["mission"]!["id"]!;

    /// <summary>Puts the crew on standby, posts the brief and waits for the operator's turn.</summary>
    static async Task<JsonNode> Brief(Sidecar app, string id, string brief)
    {
        await app.Post($"/missions/{id}/standby");
        await app.Post($"/missions/{id}/messages", new { body = brief });
        // The run is over once the Director has posted its debrief.
        return await AwaitStatus(app, id, "awaiting_operator", m => Count(m, "messages", "subject", Debrief) == 1);
    }

    /// <summary>
    /// When also is null the status alone decides. seconds bounds the wait and is thirty by
    /// default.
    /// </summary>
    static Task<JsonNode> AwaitStatus(Sidecar app, string id, string status, Func<JsonNode, bool>? also = null, int seconds = 30) =>
        Sidecar.Until(() => app.Get($"/missions/{id}"),
            m => (string?)m["mission"]!["status"] == status && (also?.Invoke(m) ?? true), seconds);
}
