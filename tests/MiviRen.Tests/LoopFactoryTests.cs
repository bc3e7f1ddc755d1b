/*
 * Exercises the factory routes over HTTP, with a fresh Sidecar in each test: projects and their
 * state, intake, programs, the work-item queue with cancel and retry, the supervisor that turns
 * queued items of a running project into missions and loop reports, knowledge, routing, usage,
 * retirement, and the 404 and 409 answers. NewProject is the usual first step and creates project
 * p1 in workspace ws over a temporary repository that targets main. Intake and the supervisor only
 * act once the project is set to running, so those tests post that state first.
 */
using System.Net;
using System.Text.Json.Nodes;
using MiviRen.Tests.Support;

namespace MiviRen.Tests;

/// <summary>Jobs 13–19: the loop factory routes and the FactorySupervisor that works queued items.</summary>
public class LoopFactoryTests
{
    /// <summary>
    /// Creates or replaces the project under the given id; a new project starts stopped.
    /// </summary>
    static Task<JsonNode> NewProject(Sidecar app, TempRepo repo, string id = "p1") =>
        app.Put($"/factory/projects/{id}", new { workspaceId = "ws", projectId = id, name = "Demo", repoPath = repo.Path, targetBranch = "main" });

    static string S(JsonNode? node) => node!.GetValue<string>();

    [Fact]
    public async Task Projects_are_created_listed_started_and_take_intake()
    {
        using var app = new Sidecar();
        var project = await NewProject(app, new TempRepo());
        Assert.Equal("stopped", S(project["state"]));
        Assert.Single((await app.Get("/factory/projects?workspaceId=ws")).AsArray());
        await app.Post("/factory/projects/p1/state", new { state = "running" });
        Assert.Equal("running", S((await app.Get("/factory/projects/p1"))["state"]));
        // The first line of the message becomes the title, and autoMerge turns off
        // requireApproval.
        var item = await app.Post("/factory/projects/p1/intake", new { message = "Add a guide\nwith details", autoMerge = true });
        Assert.Equal("Add a guide", S(item["title"]));
        Assert.False(item["requireApproval"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Programs_are_seeded_configured_and_run()
    {
        using var app = new Sidecar();
        await NewProject(app, new TempRepo());
        // A new project comes with two programs, including test and improvement, which later tests
        // run.
        Assert.Equal(2, (await app.Get("/factory/projects/p1/programs")).AsArray().Count);
        var program = await app.Put("/factory/projects/p1/programs/test", new { enabled = true, cadenceSeconds = 600, crewMode = "single", priority = 70 });
        Assert.Equal("single", S(program["crewMode"]));
        // The item's programId joins project and program ids with a colon, and its priority is the
        // program's 70.
        var item = await app.Post("/factory/projects/p1/programs/test/run");
        Assert.Equal(("p1:test", 70, "queued"), (S(item["programId"]), item["priority"]!.GetValue<int>(), S(item["status"])));
        // A second run of a program with a queued item returns that item.
        Assert.Equal(S(item["id"]), S((await app.Post("/factory/projects/p1/programs/test/run"))["id"]));
    }

    [Fact]
    public async Task Queued_work_is_canceled_and_retried()
    {
        using var app = new Sidecar();
        await NewProject(app, new TempRepo());
        // improvement can be run without first being configured.
        var id = S((await app.Post("/factory/projects/p1/programs/improvement/run"))["id"]);
        Assert.Equal("canceled", S((await app.Post($"/factory/work-items/{id}/cancel", new { reason = "not now" }))["status"]));
        // Retry makes a new item with attempt 2 that points back to the canceled one and appends
        // the reason to its brief.
        var retry = await app.Post($"/factory/work-items/{id}/retry", new { reason = "again" });
        Assert.Equal((2, id, "queued"), (retry["attempt"]!.GetValue<int>(), S(retry["retryOfWorkItemId"]), S(retry["status"])));
        Assert.EndsWith("Retry note: again", S(retry["brief"]));
    }

    [Fact]
    public async Task Supervisor_runs_a_request_as_a_work_card_and_the_decision_lands_it()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        await NewProject(app, repo);
        // Running the project lets the supervisor pick up the intake item.
        await app.Post("/factory/projects/p1/state", new { state = "running" });
        await app.Post("/factory/projects/p1/intake", new { message = "Add a changelog" });
        // Without autoMerge the item stops at awaiting_approval while its mission waits for the
        // operator.
        var item = (await Sidecar.Until(() => app.Get("/factory/projects/p1/work-items"),
            items => S(items[0]!["status"]) == "awaiting_approval", 40))[0]!;
        var missionId = S(item["missionIds"]![0]);
        Assert.Equal("awaiting_operator", S((await app.Get($"/missions/{missionId}"))["mission"]!["status"]));
        var reportId = S(item["loopReportId"]);
        Assert.Contains((await app.Get($"/factory/reports/{reportId}/events")).AsArray(), e => S(e!["type"]) == "loop.mission");

        // Approving the report merges the mission into main and completes the work item.
        var report = await app.Post($"/factory/reports/{reportId}/decision", new { approved = true });
        Assert.Equal("approved", S(report["approvalStatus"]));
        Assert.Equal("merged", S((await app.Get($"/missions/{missionId}"))["mission"]!["status"]));
        Assert.Contains("Add a changelog", repo.Git("log", "--format=%s", "main"));
        Assert.Equal("completed", S((await app.Get("/factory/projects/p1/work-items"))[0]!["status"]));

        // The supervisor's report was loop 1, so this one is numbered 2.
        var added = await app.Post("/factory/projects/p1/reports", new { kind = "testing", goal = "Nightly", summary = "ok", testsRun = 3 });
        Assert.Equal(2, added["loopNumber"]!.GetValue<int>());
        Assert.Equal(2, (await app.Get("/factory/projects/p1/reports")).AsArray().Count);
    }

    [Fact]
    public async Task Auto_merge_lands_on_the_target_branch_while_another_is_checked_out()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        await NewProject(app, repo);
        // Leaves side checked out, so the auto merge must land on main without main being the
        // current branch.
        repo.Git("checkout", "-q", "-b", "side");
        repo.Write("side.txt", "side\n");
        repo.Git("add", "-A");
        repo.Git("commit", "-q", "-m", "side");
        await app.Post("/factory/projects/p1/state", new { state = "running" });
        await app.Post("/factory/projects/p1/intake", new { message = "Add a changelog", autoMerge = true });
        // Waiting for completed or failed makes a failure show as a wrong status instead of a
        // timeout.
        var item = (await Sidecar.Until(() => app.Get("/factory/projects/p1/work-items"),
            items => S(items[0]!["status"]) is "completed" or "failed", 40))[0]!;
        Assert.Equal("completed", S(item["status"]));
        Assert.Contains("Add a changelog", repo.Git("log", "--format=%s", "main"));
    }

    [Fact]
    public async Task Knowledge_is_searched_connected_and_read_from_a_folder()
    {
        using var app = new Sidecar();
        await NewProject(app, new TempRepo());
        var docs = TempDir.Create("docs");
        File.WriteAllText(Path.Combine(docs, "arch.md"), "The widget uses a frobnicator.");
        var note = await app.Post("/factory/projects/p1/knowledge", new { title = "Build tips", content = "Run make first", tags = new[] { " CI " } });
        // The folder holds only arch.md at this point, so the source counts one document.
        var source = await app.Post("/factory/projects/p1/knowledge/sources", new { path = docs });
        Assert.Equal(1, source["documentCount"]!.GetValue<int>());
        Assert.Single((await app.Get("/factory/projects/p1/knowledge/sources")).AsArray());
        // The search matches arch.md by its contents; the note doesn't contain the term.
        var found = (await app.Get("/factory/projects/p1/knowledge?q=frobnicator")).AsArray();
        Assert.Equal("arch.md", S(Assert.Single(found)!["title"]));

        // The relation Depends On is stored lower-cased with an underscore.
        var edge = await app.Post("/factory/projects/p1/knowledge/edges", new { fromKnowledgeId = S(note["id"]), toKnowledgeId = S(found[0]!["id"]), relation = "Depends On" });
        Assert.Equal("depends_on", S(edge["relation"]));
        var graph = await app.Get("/factory/projects/p1/knowledge/graph");
        // The graph holds the note and the document as nodes, linked by one edge.
        Assert.Equal((2, 1), (graph["nodes"]!.AsArray().Count, graph["edges"]!.AsArray().Count));

        var sourceId = S(source["id"]);
        // deploy.txt is only counted once the source is enabled again: refresh reports 1 while
        // disabled and 2 after.
        File.WriteAllText(Path.Combine(docs, "deploy.txt"), "Blue-green.");
        await app.Post($"/factory/knowledge/sources/{sourceId}/state", new { enabled = false });
        Assert.Equal(1, (await app.Post($"/factory/knowledge/sources/{sourceId}/refresh"))["documentCount"]!.GetValue<int>());
        await app.Post($"/factory/knowledge/sources/{sourceId}/state", new { enabled = true });
        Assert.Equal(2, (await app.Post($"/factory/knowledge/sources/{sourceId}/refresh"))["documentCount"]!.GetValue<int>());
    }

    [Fact]
    public async Task Routing_pins_resolve_and_usage_reports_limits()
    {
        using var app = new Sidecar();
        await NewProject(app, new TempRepo());
        // The role Builder is stored as builder, and resolving it returns the pinned model with
        // strategy balanced.
        await app.Put("/factory/projects/p1/routing", new { role = "Builder", model = "claude-haiku-4-5" });
        Assert.Equal("builder", S((await app.Get("/factory/projects/p1/routing"))[0]!["role"]));
        var resolved = await app.Get("/factory/projects/p1/routing/builder/resolve");
        Assert.Equal(("claude-haiku-4-5", "balanced"), (S(resolved["model"]), S(resolved["strategy"])));
        // A new project has used no tokens and hasn't reached its limit.
        var usage = await app.Get("/factory/projects/p1/usage");
        Assert.Equal((0L, false), (usage["tokens"]!.GetValue<long>(), usage["limitReached"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task Retire_divests_the_project_and_cancels_its_queue()
    {
        using var app = new Sidecar();
        await NewProject(app, new TempRepo());
        // Enabling and running test leaves exactly one queued item for retirement to cancel.
        await app.Put("/factory/projects/p1/programs/test", new { enabled = true });
        await app.Post("/factory/projects/p1/programs/test/run");
        // Retirement cancels that item, stamps completedAt and disables every program.
        var retirement = await app.Post("/factory/projects/p1/retire", new { includeWorkspaceMissions = true });
        Assert.Equal(1, retirement["canceledWorkItems"]!.GetValue<int>());
        Assert.NotNull(retirement["completedAt"]?.GetValue<string>());
        Assert.Equal("canceled", S((await app.Get("/factory/projects/p1/work-items"))[0]!["status"]));
        Assert.All((await app.Get("/factory/projects/p1/programs")).AsArray(), p => Assert.False(p!["enabled"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task Unknown_ids_answer_404()
    {
        using var app = new Sidecar();
        await app.Get("/factory/projects/nope", HttpStatusCode.NotFound);
        await app.Post("/factory/work-items/nope/retry", expect: HttpStatusCode.NotFound);
        await app.Post("/factory/reports/nope/decision", new { approved = true }, HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Retry_is_refused_with_409_unless_failed_or_canceled_and_not_yet_retried()
    {
        using var app = new Sidecar();
        await NewProject(app, new TempRepo());
        var id = S((await app.Post("/factory/projects/p1/programs/test/run"))["id"]);
        // A queued item can't be retried; once canceled it can be retried once, and a second retry
        // of the same item is refused.
        await app.Post($"/factory/work-items/{id}/retry", expect: HttpStatusCode.Conflict);
        await app.Post($"/factory/work-items/{id}/cancel");
        await app.Post($"/factory/work-items/{id}/retry");
        await app.Post($"/factory/work-items/{id}/retry", expect: HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task Intake_needs_a_running_project_and_a_message()
    {
        using var app = new Sidecar();
        await NewProject(app, new TempRepo());
        // Intake on a stopped project answers 409; once running, a message of only whitespace
        // answers 400.
        await app.Post("/factory/projects/p1/intake", new { message = "hi" }, HttpStatusCode.Conflict);
        await app.Post("/factory/projects/p1/state", new { state = "running" });
        await app.Post("/factory/projects/p1/intake", new { message = "  " }, HttpStatusCode.BadRequest);
    }
}
