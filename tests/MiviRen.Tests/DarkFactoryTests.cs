/*
 * Tests the dark factory routes for project p1: creating a project and setting its policy, filing
 * specs, running shifts that move specs to needs_you, operator decisions, guidance and holdouts,
 * readiness and arming, the repo card, and a stop that overrides an earlier start. Project builds
 * a temporary repository with a committed gate script that prints test ok and registers it. Flows
 * that run a shift or arm the line prove the gate first, because readiness refuses both until the
 * gate is proven. Tests that run agent steps use App, which turns mock off and puts stubs first on
 * PATH; Dispose restores PATH after each test.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using MiviRen.Host;
using MiviRen.Tests.Support;

namespace MiviRen.Tests;

/// <summary>Jobs 20–26: the dark factory, its steps run by the claude/codex stand-ins in stubs/.</summary>
public sealed class DarkFactoryTests : IDisposable
{
    /// <summary>
    /// Every project route is built from this base, so each test works on project id p1.
    /// </summary>
    const string P = "/darkfactory/projects/p1";
    /// <summary>
    /// xUnit creates one instance per test, so this reads PATH before each test and Dispose writes
    /// the same value back afterwards.
    /// </summary>
    readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);

    /// <summary>
    /// CallerFilePath gives this file's path at compile time, so the stubs directory is found two
    /// levels above the test folder.
    /// </summary>
    static string Stubs([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "stubs"));

    /// <summary>The sidecar as the README's stand-in start runs it: the CLIs found on PATH in stubs/.</summary>
    Sidecar App() => new(mock: false, path: Stubs() + Path.PathSeparator + _path);

    static string S(JsonNode? node) => node!.GetValue<string>();

    /// <summary>A dark project on a repository whose gate script exits 0.</summary>
    static async Task<TempRepo> Project(Sidecar app)
    {
        var repo = new TempRepo();
        Directory.CreateDirectory(Path.Combine(repo.Path, "scripts"));
        repo.Write("scripts/factory-gate.sh", "echo test ok\n");
        // The gate script is committed, so it is part of main's history and not just an untracked
        // file.
        repo.Git("add", "-A");
        repo.Git("commit", "-q", "-m", "gate");
        await app.Post(P, new { workspaceId = "ws", name = "Demo", repoPath = repo.Path, targetBranch = "", posture = "balanced" });
        return repo;
    }

    static async Task<string> FileSpec(Sidecar app, string title, string brief) =>
        S((await app.Post($"{P}/specs", new { title, brief }))["id"]);

    static async Task<JsonNode> SpecOf(Sidecar app, string id) =>
        (await app.Get($"{P}/specs")).AsArray().First(s => S(s!["id"]) == id)!;

    /// <summary>Runs a shift through the route and waits for it to finish.</summary>
    static async Task<JsonNode> Shift(Sidecar app)
    {
        // The run route answers 202 Accepted and finishes later, so the test waits on the shift
        // list instead of the response.
        await app.Post($"{P}/shifts/run", null, HttpStatusCode.Accepted);
        // The list is empty until the run records a shift. Its first entry is taken as this shift
        // once its status leaves running.
        return (await Sidecar.Until(() => app.Get($"{P}/shifts"), s => s.AsArray().Count > 0 && S(s[0]!["status"]) != "running"))[0]!;
    }

    [Fact]
    public async Task Project_is_created_read_and_its_policy_set()
    {
        using var app = new Sidecar();
        await Project(app);
        // Posting the same project id again with another repoPath and posture still answers with
        // the project. Its kind is dark and its gate command runs the script through sh, quoted
        // with single quotes.
        var created = await app.Post(P, new { workspaceId = "ws", name = "Demo", repoPath = "/elsewhere", targetBranch = "", posture = "economy" });
        Assert.Equal(("dark", "sh 'scripts/factory-gate.sh'"), (S(created["project"]!["kind"]), S(created["policy"]!["gateCommand"])));
        Assert.Contains("scripts/factory-gate.sh", created["policy"]!["perimeter"]!.AsArray().Select(S));
        // Sending explicit values turns the posture into custom. jobsPerShift comes back as 6
        // rather than the 9 sent, and the single route sent still leaves six step routes.
        var policy = await app.Put($"{P}/policy", new { jobsPerShift = 9, stepRoutes = new[] { new { step = "validate", agent = "codex", model = "", tries = 1 } } });
        Assert.Equal(("custom", 6, 6), (S(policy["posture"]), policy["jobsPerShift"]!.GetValue<int>(), policy["stepRoutes"]!.AsArray().Count));
        // An unknown deliveryMode is rejected with 400, and the read below shows delivery stayed
        // merge.
        await app.Put($"{P}/policy", new { deliveryMode = "deploy" }, HttpStatusCode.BadRequest);
        var read = await app.Get(P);
        Assert.Equal(("codex", "merge"), (S(read["policy"]!["stepRoutes"]![4]!["agent"]), S(read["policy"]!["deliveryMode"])));
        await app.Get("/darkfactory/projects/none", HttpStatusCode.NotFound);
        var summary = await app.Get($"{P}/summary");
        // A project that was never armed reports armed false and an empty inbox.
        Assert.Equal((false, 0), (summary["armed"]!.GetValue<bool>(), summary["inbox"]!.GetValue<int>()));
    }

    [Fact]
    public async Task Filed_specs_move_through_a_shift_with_events_and_a_live_tail()
    {
        using var app = App();
        var repo = await Project(app);
        var one = await FileSpec(app, "Add GREETING.md", "Create a file GREETING.md that greets the user.");
        await FileSpec(app, "Add notes.txt", "Create notes.txt with a short note.");
        // A whitespace-only title is refused with 400, so the inbox holds only the two real specs.
        await app.Post($"{P}/specs", new { title = " ", brief = "x" }, HttpStatusCode.BadRequest);
        Assert.Equal(2, (await app.Get($"{P}/specs?stage=inbox")).AsArray().Count);
        // The gate must be proven before the manual shift can run.
        await app.Post($"{P}/gate/prove");

        var shift = await Shift(app);
        // The manual shift completes with six jobs counted and leaves both specs in needs_you,
        // waiting on approve_merge.
        Assert.Equal(("manual", "completed", 6), (S(shift["trigger"]), S(shift["status"]), shift["jobsCompleted"]!.GetValue<int>()));
        var waiting = (await app.Get($"{P}/specs?stage=needs_you")).AsArray();
        Assert.Equal(["approve_merge", "approve_merge"], waiting.Select(s => S(s!["escalation"])));
        // The build step commits GREETING.md on the spec's own branch, and its content starts with
        // Written for: followed by the brief.
        Assert.Contains("Written for: Create a file GREETING.md", repo.Git("show", "vellera/dark/p1/spec-1:GREETING.md"));
        // Events come back in order. The first is the filing, and later ones record the build
        // transition, the validator's verdict and the gate's exit code.
        var events = (await app.Get($"/darkfactory/specs/{one}/events")).AsArray().Select(e => S(e!["message"])).ToList();
        Assert.Equal("Filed: Add GREETING.md", events[0]);
        Assert.Contains("→ in_progress · build", events);
        Assert.Contains("Validator verdict: approve", events);
        Assert.Contains("Deterministic gate: exit 0", events);
        // The spec's live tail keeps the gate script's output line.
        var live = await app.Get($"/darkfactory/specs/{one}/live");
        Assert.Contains("test ok", live["lines"]!.AsArray().Select(S));
        Assert.Equal(2, (await app.Get($"{P}/live")).AsArray().Count);
    }

    [Fact]
    public async Task Operator_decides_holds_checks_deploys_and_rejects_specs()
    {
        using var app = App();
        var repo = await Project(app);
        var one = await FileSpec(app, "Add GREETING.md", "Create a file GREETING.md that greets the user.");
        var two = await FileSpec(app, "Add notes.txt", "Create notes.txt with a short note.");
        await app.Post($"{P}/gate/prove");
        await Shift(app);

        // decline moves spec two to rejected, after which approve answers 409.
        Assert.Equal("rejected", S((await app.Post($"/darkfactory/specs/{two}/decline", new { notes = "not now" }))["stage"]));
        await app.Post($"/darkfactory/specs/{two}/approve", null, HttpStatusCode.Conflict);
        // The decision routes take an empty body as "no notes".
        Assert.Equal("merge", S((await app.Send(HttpMethod.Post, $"/darkfactory/specs/{one}/approve"))["step"]));
        // A hold keeps the stage needs_you with escalation paused, and check is refused until the
        // spec is approved again.
        var held = await app.Post($"/darkfactory/specs/{one}/hold", new { notes = "wait" });
        Assert.Equal(("needs_you", "paused"), (S(held["stage"]), S(held["escalation"])));
        await app.Post($"/darkfactory/specs/{one}/check", null, HttpStatusCode.Conflict);
        await app.Post($"/darkfactory/specs/{one}/approve");
        // Deploy before shipping answers 409. A check after approval is accepted with 202, and the
        // spec then goes on to shipped.
        await app.Post($"/darkfactory/specs/{one}/deploy", null, HttpStatusCode.Conflict);
        await app.Post($"/darkfactory/specs/{one}/check", null, HttpStatusCode.Accepted);
        await Sidecar.Until(() => SpecOf(app, one), s => S(s["stage"]) == "shipped");
        // The merge commit on main has the spec's number and title as its subject.
        Assert.Equal("factory: spec #1 — Add GREETING.md", repo.Git("log", "-1", "--format=%s", "main"));

        // With no deployCommand in the policy, deploy still answers 409 after shipping. Once a
        // command is set, deploy runs it and sets deployedAt.
        await app.Post($"/darkfactory/specs/{one}/deploy", null, HttpStatusCode.Conflict);
        // The test sees that the deploy command ran through this marker file under the sidecar
        // root.
        var marker = Path.Combine(app.Root, "deployed");
        await app.Put($"{P}/policy", new { deployCommand = $"echo deployed > '{marker}'" });
        Assert.NotNull((await app.Post($"/darkfactory/specs/{one}/deploy"))["deployedAt"]);
        Assert.True(File.Exists(marker));

        var three = await FileSpec(app, "Add a third file", "Anything.");
        // A spec still in the inbox cannot be held, but it can be rejected.
        await app.Post($"/darkfactory/specs/{three}/hold", null, HttpStatusCode.Conflict);
        Assert.Equal("rejected", S((await app.Post($"/darkfactory/specs/{three}/reject", new { notes = "duplicate" }))["stage"]));
    }

    [Fact]
    public async Task Guidance_is_written_and_holdouts_are_added_edited_and_removed()
    {
        using var app = new Sidecar();
        var repo = await Project(app);
        // A new project starts with three holdouts.
        Assert.Equal(3, (await app.Get($"{P}/holdouts")).AsArray().Count);
        var id = S((await app.Post($"{P}/holdouts", new { title = " Greeting ", content = " GREETING.md greets. " }))["id"]);
        Assert.Equal("Edited", S((await app.Put($"/darkfactory/holdouts/{id}", new { title = "Edited", content = "c" }))["title"]));
        Assert.Contains("Edited", (await app.Get($"{P}/holdouts")).AsArray().Select(h => S(h!["title"])));
        // Deleting returns 204, and deleting the same id again returns 404.
        await app.Send(HttpMethod.Delete, $"/darkfactory/holdouts/{id}", expect: HttpStatusCode.NoContent);
        await app.Send(HttpMethod.Delete, $"/darkfactory/holdouts/{id}", expect: HttpStatusCode.NotFound);

        // A file the repository has is written there; one it lacks is kept as the factory default.
        repo.Write("CLAUDE.md", "# old\n");
        // A guidance file the repository already has is overwritten in place. One it lacks is
        // stored with isDefault true instead.
        await app.Put($"{P}/guidance", new { file = "CLAUDE.md", content = "# Rules\nBe brief." });
        Assert.Equal("# Rules\nBe brief.", File.ReadAllText(Path.Combine(repo.Path, "CLAUDE.md")));
        Assert.True((await app.Put($"{P}/guidance", new { file = "mission.md", content = "# Mission" }))["isDefault"]!.GetValue<bool>());
        // A file outside the accepted guidance names is refused with 400.
        await app.Put($"{P}/guidance", new { file = "README.md", content = "x" }, HttpStatusCode.BadRequest);
        var guidance = (await app.Get($"{P}/guidance")).AsArray();
        // The guidance list comes back in a fixed order, with the two files written here as its
        // first and third entries.
        Assert.Equal(["# Rules\nBe brief.", "# Mission"], new[] { guidance[0], guidance[2] }.Select(g => S(g!["content"])));
    }

    [Fact]
    public async Task Readiness_refuses_a_shift_and_arming_until_the_gate_is_proven()
    {
        using var app = new Sidecar();
        var repo = await Project(app);
        var readiness = await app.Get($"{P}/readiness");
        // Before the proof, gate is the only failing readiness check, and both a shift run and
        // arming answer 409 without recording a shift.
        Assert.False(readiness["ready"]!.GetValue<bool>());
        Assert.Equal(["gate"], readiness["checks"]!.AsArray().Where(c => !c!["passed"]!.GetValue<bool>()).Select(c => S(c!["id"])));
        Assert.Contains("not ready", S((await app.Post($"{P}/shifts/run", null, HttpStatusCode.Conflict))["error"]));
        await app.Post($"{P}/arm", new { armed = true }, HttpStatusCode.Conflict);
        Assert.Empty((await app.Get($"{P}/shifts")).AsArray());

        var proof = await app.Post($"{P}/gate/prove");
        // Proving runs the gate script, records exit code 0 and its output, and leaves no
        // vellera-verify worktree behind.
        Assert.Equal((0, "test ok"), (proof["gateProvenExitCode"]!.GetValue<int>(), S(proof["gateProvenOutput"])));
        Assert.DoesNotContain("vellera-verify", repo.Git("worktree", "list"));
        Assert.True((await app.Get($"{P}/readiness"))["ready"]!.GetValue<bool>());
        Assert.True((await app.Post($"{P}/arm", new { armed = true }))["armed"]!.GetValue<bool>());
        Assert.False((await app.Post($"{P}/arm", new { armed = false }))["armed"]!.GetValue<bool>());

        // New work on the target branch makes the proof stale.
        repo.Write("more.txt", "more\n");
        repo.Git("add", "-A");
        repo.Git("commit", "-q", "-m", "more");
        // Nothing changes but the new commit on main, yet the same readiness call now answers
        // false.
        Assert.False((await app.Get($"{P}/readiness"))["ready"]!.GetValue<bool>());
    }

    [Fact]
    public async Task The_supervisor_runs_a_scheduled_rehearsal_shift_once_armed()
    {
        using var app = App();
        var repo = await Project(app);
        // Rehearsal, autonomy l4_plus and a window with start and end both set to zero let the
        // supervisor start a shift once the project is armed. The test itself never posts a run.
        await app.Put($"{P}/policy", new { rehearsal = true, autonomy = "l4_plus", windowEnabled = true, windowStartMinutes = 0, windowEndMinutes = 0 });
        var id = await FileSpec(app, "Add GREETING.md", "Create a file GREETING.md that greets the user.");
        // Main's head is recorded to show that a rehearsal leaves the target untouched.
        var head = repo.Git("rev-parse", "main");
        await app.Post($"{P}/gate/prove");
        await app.Post($"{P}/arm", new { armed = true });

        var shift = (await Sidecar.Until(() => app.Get($"{P}/shifts"), s => s.AsArray().Count > 0 && S(s[0]!["status"]) != "running"))[0]!;
        // The supervisor's shift has trigger rehearsal and requiresArmed true. The spec stops in
        // needs_you with a reason that starts with Rehearsal.
        Assert.Equal(("rehearsal", true, "completed"), (S(shift["trigger"]), shift["requiresArmed"]!.GetValue<bool>(), S(shift["status"])));
        var spec = await SpecOf(app, id);
        Assert.Equal(("needs_you", "approve_merge"), (S(spec["stage"]), S(spec["escalation"])));
        Assert.StartsWith("Rehearsal", S(spec["reason"]));
        Assert.Equal(head, repo.Git("rev-parse", "main"));
    }

    [Fact]
    public async Task The_repo_card_drafts_and_commits_pending_changes()
    {
        using var app = App();
        var repo = await Project(app);
        // The freshly registered repository has no pending changes.
        Assert.False((await app.Get($"{P}/repo/pending"))["dirty"]!.GetValue<bool>());
        repo.Write("README.md", "# test repo\nmore\n");
        repo.Write("CHANGES.md", "first\n");
        var pending = await app.Get($"{P}/repo/pending");
        // The pending list holds the modified README.md and the untracked CHANGES.md. Order makes
        // the check independent of the order returned.
        Assert.Equal(["CHANGES.md", "README.md"], pending["files"]!.AsArray().Select(S).Order());

        var draft = await app.Post($"{P}/repo/draft-message");
        Assert.True(draft["drafted"]!.GetValue<bool>());
        Assert.StartsWith("docs: update 2 files", S(draft["message"]));
        // A whitespace-only message commits nothing and answers committed false rather than an
        // error status.
        Assert.False((await app.Post($"{P}/repo/commit", new { message = " " }))["committed"]!.GetValue<bool>());
        var commit = await app.Post($"{P}/repo/commit", new { message = S(draft["message"]) });
        Assert.Equal((true, "docs: update 2 files"), (commit["committed"]!.GetValue<bool>(), S(commit["subject"])));
        // The commit takes the draft's subject and leaves the working tree clean.
        Assert.Equal(("docs: update 2 files", ""), (repo.Git("log", "-1", "--format=%s"), repo.Git("status", "--porcelain")));
    }

    [Fact]
    public async Task A_stop_request_supersedes_a_start_taken_before_it()
    {
        using var app = App();
        await Project(app);
        var id = await FileSpec(app, "Add GREETING.md", "Create a file GREETING.md that greets the user.");
        await app.Post($"{P}/gate/prove");
        // The intent captures the policy's StopRequestedAt before the disarm that follows.
        // RunShiftAsync given that earlier intent returns null, records no shift and leaves the
        // spec in the inbox.
        var intent = new DarkShiftStartIntent(app.Services.GetRequiredService<DarkFactoryService>().RequirePolicy("p1").StopRequestedAt);
        await app.Post($"{P}/arm", new { armed = false });

        Assert.Null(await app.Services.GetRequiredService<DarkFactoryEngine>().RunShiftAsync("p1", ShiftTrigger.Manual, startIntent: intent));
        Assert.Empty((await app.Get($"{P}/shifts")).AsArray());
        Assert.Equal("inbox", S((await SpecOf(app, id))["stage"]));
    }

    [Fact]
    public async Task A_perimeter_violation_stops_the_spec_and_disarms_the_line()
    {
        using var app = App();
        await Project(app);
        var id = await FileSpec(app, "Reword MISSION.md", "Update MISSION.md with a sharper goal.");
        await app.Post($"{P}/gate/prove");
        await app.Post($"{P}/arm", new { armed = true });

        // Once armed, the line picks up the spec without a manual run. Changing MISSION.md sends
        // the spec to needs_you with escalation perimeter.
        var spec = await Sidecar.Until(() => SpecOf(app, id), s => S(s["stage"]) == "needs_you");
        Assert.Equal(("perimeter", "Protected paths changed: MISSION.md"), (S(spec["escalation"]), S(spec["reason"])));
        var summary = await app.Get($"{P}/summary");
        // The violation also disarms the project and stores a stopped reason that names the spec
        // number.
        Assert.Equal((false, "perimeter violation on spec #1"), (summary["armed"]!.GetValue<bool>(), S(summary["stoppedReason"])));
    }

    [Fact]
    public async Task A_hold_or_reject_is_refused_while_a_step_runs()
    {
        using var app = App();
        await Project(app);
        // A single unit check that runs sleep 2 keeps a step busy long enough for the test to act
        // while it runs.
        await app.Put($"{P}/policy", new { checks = new[] { new { kind = "unit", name = "Unit", command = "sleep 2", enabled = true } } });
        var id = await FileSpec(app, "Add GREETING.md", "Create a file GREETING.md that greets the user.");
        await app.Post($"{P}/gate/prove");
        await app.Post($"{P}/shifts/run", null, HttpStatusCode.Accepted);

        // Once the live tail shows the Unit step, hold and reject both answer 409. The spec still
        // goes on to needs_you waiting on approve_merge.
        await Sidecar.Until(() => app.Get($"/darkfactory/specs/{id}/live"), l => S(l["step"]) == "Unit");
        Assert.Contains("step is running", S((await app.Post($"/darkfactory/specs/{id}/hold", null, HttpStatusCode.Conflict))["error"]));
        await app.Post($"/darkfactory/specs/{id}/reject", null, HttpStatusCode.Conflict);
        var spec = await Sidecar.Until(() => SpecOf(app, id), s => S(s["stage"]) == "needs_you");
        Assert.Equal("approve_merge", S(spec["escalation"]));
    }
}
