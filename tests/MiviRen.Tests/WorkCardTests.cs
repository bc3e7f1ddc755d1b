/*
 * Exercises work cards end to end through the sidecar's HTTP API on real repositories. It covers
 * crew presets, intake with a stub agent CLI, planning and approvals, card actions through to
 * merge, archiving, board notes, usage and input checks. Most tests create a card and then wait
 * with Settled, which polls until the status and the count of awaiting-operator events show the
 * wanted number of finished runs. Two tests also reach into the host's services directly.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using MiviRen.Director;
using MiviRen.Models;
using MiviRen.Services;
using MiviRen.Tests.Support;

namespace MiviRen.Tests;

/// <summary>Jobs 6–12: the card board, planning, card actions, archiving, board notes, approval requests and usage.</summary>
public class WorkCardTests
{
    /// <summary>
    /// A missing field fails with a NullReferenceException here instead of yielding null.
    /// </summary>
    static string S(JsonNode? node) => node!.GetValue<string>();
    static string Status(JsonNode card) => S(card["mission"]!["status"]);
    static int Count(JsonNode card, string list, Func<JsonNode, bool> match) => card[list]!.AsArray().Count(n => match(n!));

    /// <summary>
    /// CallerFilePath supplies this source file's compile-time path, so the result is the stubs
    /// folder two levels above tests/MiviRen.Tests. The source tree must therefore exist where the
    /// tests run.
    /// </summary>
    static string StubsDir([CallerFilePath] string self = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self)!, "../../stubs"));

    static async Task<string> NewCard(Sidecar app, TempRepo repo, bool quickRun = false) =>
        S((await app.Post("/work-cards", new { workspaceId = "ws", title = "Add notes", brief = "Add a file NOTES.md with a note", repoPath = repo.Path, targetBranch = "main", quickRun }))["mission"]!["id"]);

    /// <summary>Waits until the card has reached the operator <paramref name="runs"/> times.</summary>
    static Task<JsonNode> Settled(Sidecar app, string id, int runs = 1) => Sidecar.Until(() => app.Get($"/work-cards/{id}"),
        c => Status(c) == "awaiting_operator" && Count(c, "events", e => S(e["type"]) == "swarm.awaiting_operator") == runs);

    [Fact]
    public async Task A_card_with_a_crew_preset_runs_its_crew_with_the_cards_team_and_routing()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        var id = S((await app.Post("/work-cards", new
        {
            workspaceId = "ws", title = "Add notes", brief = "Add a file NOTES.md", repoPath = repo.Path, crewPresetId = "ship",
            team = new object[] { new { role = "director" }, new { role = "builder", name = "Bob" } },
            roleModels = new Dictionary<string, string> { ["director"] = "claude-opus-4-8" }, routingStrategy = "economy", weight = "light",
        }))["mission"]!["id"]);
        var card = await Settled(app, id);
        // The unnamed director role shows up as Director with the model from roleModels, and Bob
        // gets the model the economy routing picks for a light card; comparing as a sequence also
        // fixes role order.
        Assert.Equal([("Director", "claude-opus-4-8"), ("Bob", "claude-haiku-4-5")], card["roles"]!.AsArray().Select(r => (S(r!["name"]), S(r!["model"]))));
        // The status filter takes the snake_case value, and this card must be the first match.
        Assert.Equal(id, S((await app.Get("/work-cards?workspaceId=ws&status=awaiting_operator"))[0]!["mission"]!["id"]));
        Assert.Contains((await app.Get($"/work-cards/{id}/timeline")).AsArray(), e => S(e!["type"]) == "card.created");
        Assert.Contains((await app.Get($"/work-cards/{id}/graph"))["nodes"]!.AsArray(), n => S(n!["label"]) == "Bob");
    }

    [Fact]
    public async Task Intake_asks_the_agent_cli_answers_chat_without_a_card_and_starts_a_card_for_work()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // The stubs folder goes first on PATH so the intake's agent CLI call reaches a stub;
            // Sidecar does not restore PATH, so the finally block does.
            using var app = new Sidecar(path: StubsDir() + Path.PathSeparator + path);
            var repo = new TempRepo();
            // A greeting is answered as chat and starts no mission, while a work request starts
            // exactly one card, which Single asserts.
            Assert.Empty((await app.Post("/work-cards/intake", new { workspaceId = "ws", message = "hello", repoPath = repo.Path }))["missionIds"]!.AsArray());
            var ids = (await app.Post("/work-cards/intake", new { workspaceId = "ws", message = "Add a file NOTES.md with a note", repoPath = repo.Path }))["missionIds"]!.AsArray();
            var card = await Settled(app, S(ids.Single()));
            Assert.Equal(("light", 2), (S(card["mission"]!["weight"]), card["roles"]!.AsArray().Count));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task Intake_without_a_repo_answers_and_starts_no_card()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            using var app = new Sidecar(path: StubsDir() + Path.PathSeparator + path);
            // Two work bullets without a repoPath still get a chat reply, but no card is started
            // and the reply must not announce one.
            var result = await app.Post("/work-cards/intake", new { workspaceId = "ws", message = "- Add a file ALPHA.md saying hi\n- Add a file BETA.md saying bye" });
            Assert.NotEmpty(S(result["reply"]));
            Assert.DoesNotContain("spinning up", S(result["reply"]));
            Assert.Empty(result["missionIds"]!.AsArray());
            Assert.Empty((await app.Get("/work-cards")).AsArray());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task Plan_revise_and_approve_open_the_plans_approvals_start_one_run_and_approvals_resolve()
    {
        using var app = new Sidecar();
        var id = await NewCard(app, new TempRepo());
        // Waits for the nth "Plan ready for review" message, so after the revision it waits for a
        // second one instead of matching the first.
        var planned = (int n) => Sidecar.Until(() => app.Get($"/work-cards/{id}"), c => Count(c, "messages", m => S(m["subject"]) == "Plan ready for review") == n);
        await app.Post($"/work-cards/{id}/plan");
        Assert.Equal("planned", Status(await planned(1)));
        await app.Post($"/work-cards/{id}/revise-plan", new { notes = "Mention the tests too" });
        Assert.Equal(["rejected", "draft"], (await planned(2))["plans"]!.AsArray().Select(p => S(p!["status"])));

        Assert.Equal("running", Status(await app.Post($"/work-cards/{id}/approve-plan")));
        // After this repeated approve, the event count below must still show a single crew run.
        await app.Post($"/work-cards/{id}/approve-plan");
        var card = await Settled(app, id);
        // Safe mode opened the plan's approvals once, and one crew run started.
        Assert.Equal(["push_branch", "open_pr"], card["approvals"]!.AsArray().Select(a => S(a!["actionType"])));
        Assert.Equal(1, Count(card, "events", e => S(e["message"]) == "Crew started from an approved plan."));

        // Pending approvals are read straight from the digest builder in the host's services, so
        // the digest is checked as well as the HTTP view.
        var digest = () => app.Services.GetRequiredService<MissionDigestBuilder>().Build(id, new DigestBudget(0, 10, 0, 600, 0)).PendingApprovals;
        Assert.Equal(2, digest().Count);
        await app.Post($"/approval-requests/{S(card["approvals"]![0]!["id"])}/approve");
        card = await app.Post($"/approval-requests/{S(card["approvals"]![1]!["id"])}/deny", new { resolvedBy = "me" });
        Assert.Equal(["approved", "denied"], card["approvals"]!.AsArray().Select(a => S(a!["status"])));
        Assert.Empty(digest());
        Assert.Equal(0, (await app.Get("/work-cards?workspaceId=ws"))[0]!["pendingApprovals"]!.GetValue<int>());
    }

    [Fact]
    public async Task Card_actions_reach_the_Director_and_merge_lands_the_branch_in_the_target()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        var id = await NewCard(app, repo, quickRun: true);
        await Settled(app, id);
        var card = await app.Post($"/work-cards/{id}/events", new { type = "note.added", message = "checked", payloadJson = "{}" });
        Assert.Equal("note.added", S(card["events"]!.AsArray().Last()!["type"]));
        await app.Post($"/work-cards/{id}/director-message", new { body = "How is it going?" });
        // Each director message or change request brings another run, so the awaiting-operator
        // event count to wait for rises to 2 here and to 3 below.
        await Settled(app, id, runs: 2);
        await app.Post($"/work-cards/{id}/request-changes", new { body = "Keep the note short" });
        card = await Settled(app, id, runs: 3);
        Assert.Equal(1, Count(card, "messages", m => S(m["body"]) == "Requested changes: Keep the note short"));
        Assert.Single((await app.Post($"/work-cards/{id}/create-pr"))["pullRequests"]!.AsArray());
        // Merge must put NOTES.md on main in the repository folder itself and in the file list of
        // main's latest commit.
        card = await app.Post($"/work-cards/{id}/merge", new { });
        Assert.Equal(("merged", "merged"), (Status(card), S(card["pullRequests"]![0]!["status"])));
        Assert.True(File.Exists(Path.Combine(repo.Path, "NOTES.md")));
        Assert.Contains("NOTES.md", repo.Git("log", "main", "--name-only", "-1"));
    }

    [Fact]
    public async Task A_running_card_is_not_archived_and_a_workspaces_finished_cards_are()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        var (running, draft) = (await NewCard(app, repo), await NewCard(app, repo));
        // The status is forced through MissionService, with no run started, to reach the delete
        // guard for a running card.
        app.Services.GetRequiredService<MissionService>().SetStatus(running, MissionStatus.Running);
        await app.Send(HttpMethod.Delete, $"/work-cards/{running}", expect: HttpStatusCode.Conflict);
        Assert.Equal("canceled", Status(await app.Post($"/work-cards/{running}/decision", new { decision = "cancel" })));
        // After the cancel, the bulk delete archives only the canceled card. The draft is not
        // finished, so it is deleted on its own, which gives 204.
        Assert.Equal(1, (await app.Send(HttpMethod.Delete, "/work-cards?workspaceId=ws"))["archived"]!.GetValue<int>());
        await app.Send(HttpMethod.Delete, $"/work-cards/{draft}", expect: HttpStatusCode.NoContent);
        Assert.Empty((await app.Get("/work-cards?workspaceId=ws")).AsArray());
    }

    [Fact]
    public async Task Board_notes_are_created_moved_edited_and_archived()
    {
        using var app = new Sidecar();
        var id = await NewCard(app, new TempRepo());
        // The title is sent with spaces around it and must come back trimmed, with operator as its
        // origin.
        var note = (await app.Post($"/work-cards/{id}/board", new { title = " Check wording ", detail = "NOTES.md", stage = "build" }))["boardCards"]![0]!;
        Assert.Equal(("Check wording", "build", "operator"), (S(note["title"]), S(note["stage"]), S(note["origin"])));
        var noteId = S(note["id"]);
        note = (await app.Post($"/board-cards/{noteId}/move", new { stage = "review" }))["boardCards"]![0]!;
        Assert.Equal(("review", true), (S(note["stage"]), note["operatorMoved"]!.GetValue<bool>()));
        note = (await app.Post($"/board-cards/{noteId}/edit", new { title = "Check it twice" }))["boardCards"]![0]!;
        // An edit carrying only a title leaves the detail as it was.
        Assert.Equal(("Check it twice", "NOTES.md"), (S(note["title"]), S(note["detail"])));
        Assert.Empty((await app.Post($"/board-cards/{noteId}/archive"))["boardCards"]!.AsArray());
    }

    [Fact]
    public async Task Daily_usage_sums_the_usage_the_runs_recorded()
    {
        using var app = new Sidecar();
        var card = await Settled(app, await NewCard(app, new TempRepo(), quickRun: true));
        var recorded = card["usage"]!.AsArray().Sum(u => u!["inputTokens"]!.GetValue<long>());
        var daily = (await app.Get("/usage/daily?days=7")).AsArray();
        // The check recorded > 0 keeps the equality below from passing with both sides at zero;
        // with a single card, the seven-day total must equal what its runs recorded.
        Assert.True(recorded > 0);
        Assert.Equal(recorded, daily.Sum(b => b!["inputTokens"]!.GetValue<long>()));
    }

    [Fact]
    public async Task Bad_paths_branches_and_missing_workspaces_get_400()
    {
        using var app = new Sidecar();
        var repo = new TempRepo();
        // The temp folder itself is not a git repository, and git forbids ".." in ref names, so
        // both cards are refused.
        await app.Post("/work-cards", new { workspaceId = "ws", title = "x", repoPath = Path.GetTempPath() }, HttpStatusCode.BadRequest);
        await app.Post("/work-cards", new { workspaceId = "ws", title = "x", repoPath = repo.Path, targetBranch = "bad..name" }, HttpStatusCode.BadRequest);
        await app.Post("/work-cards/intake", new { workspaceId = " ", message = "Add a file" }, HttpStatusCode.BadRequest);
        // A bulk delete without workspaceId is refused, and the final list shows that none of the
        // refused requests created a card.
        await app.Send(HttpMethod.Delete, "/work-cards", expect: HttpStatusCode.BadRequest);
        Assert.Empty((await app.Get("/work-cards")).AsArray());
    }
}
