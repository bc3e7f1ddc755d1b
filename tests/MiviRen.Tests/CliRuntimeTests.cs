/*
 * Runs the sidecar with mock off and a PATH that puts the stubs directory first, so the agent
 * commands it starts resolve to the scripts there. Each test saves PATH first and writes it back
 * in finally. One test drives a quick-run card with per-role models to awaiting_operator and
 * checks its diff, usage and events. The other cancels a mission and a card while their Director
 * role is still running, then checks that both stay canceled.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using MiviRen.Tests.Support;

namespace MiviRen.Tests;

/// <summary>The CLI runtime path: VELLERA_RUNTIME unset, the agent CLIs found on PATH in stubs/.</summary>
public class CliRuntimeTests
{
    static string S(JsonNode? node) => node!.GetValue<string>();
    /// <summary>
    /// CallerFilePath fills self with this source file's path at compile time, so the stubs
    /// directory is found two levels up, whatever the working directory is.
    /// </summary>
    static string Stubs([CallerFilePath] string self = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self)!, "../../stubs"));

    [Fact]
    public async Task A_card_crew_runs_through_the_cli_runtimes_to_the_operator_with_a_diff_each_job_on_its_models_cli()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // The stubs directory comes before the original PATH, so its commands shadow installed
            // ones of the same name while the other tools stay reachable.
            using var app = new Sidecar(mock: false, path: Stubs() + Path.PathSeparator + path);
            var repo = new TempRepo();
            // Only builder and tester get an entry in roleModels, so the Director's usage model is
            // checked below by prefix alone.
            var id = S((await app.Post("/work-cards", new
            {
                workspaceId = "ws", title = "Add notes", brief = "Add a file NOTES.md with a note", repoPath = repo.Path, quickRun = true,
                team = new object[] { new { role = "director" }, new { role = "builder" }, new { role = "tester" } },
                roleModels = new Dictionary<string, string> { ["builder"] = "grok-build-0.1", ["tester"] = "gpt-5-codex" },
            }))["mission"]!["id"]);
            var card = await Sidecar.Until(() => app.Get($"/work-cards/{id}"), c => S(c["mission"]!["status"]) == "awaiting_operator");

            Assert.Contains(card["artifacts"]!.AsArray(), a => S(a!["type"]) == "diff" && S(a!["content"]).Contains("+++ b/NOTES.md"));
            // ToDictionary throws on a duplicate roleName, so each role may report at most one
            // usage record, and a role with none fails the lookups below.
            var usage = card["usage"]!.AsArray().ToDictionary(u => S(u!["roleName"]), u => (Model: S(u!["model"]), Cost: u!["costUsd"]!.GetValue<double>()));
            Assert.StartsWith("claude-", usage["Director"].Model);                  // the debrief, on claude
            Assert.Equal("grok-build-0.1", usage["Builder"].Model);
            Assert.Contains(card["events"]!.AsArray(), e => S(e!["message"]) == "write: NOTES.md");   // grok's tool note form
            Assert.Equal(("gpt-5-codex", 0.0), usage["Tester"]);                   // codex reports no cost
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task A_cancel_while_the_Director_answers_the_brief_or_plans_a_card_keeps_it_canceled()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // A claude that takes its time, so the operator cancels while the Director answers.
            var slow = TempDir.Create("slow");
            // The wrapper has the same command name, sleeps three seconds and then execs the stub
            // with all of its arguments, so the Director's call is slow but still completes.
            File.WriteAllText(Path.Combine(slow, "claude"), $"#!/bin/sh\nsleep 3\nexec '{Stubs()}/claude' \"$@\"\n");
            File.SetUnixFileMode(Path.Combine(slow, "claude"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using var app = new Sidecar(mock: false, path: slow + Path.PathSeparator + Stubs() + Path.PathSeparator + path);
            var repo = new TempRepo();
            var id = S((await app.Post("/launches", new { workspaceId = "ws", presetId = "preset.team", repoPath = repo.Path, mission = new { title = "x" } }))["mission"]!["id"]);
            await app.Post($"/missions/{id}/standby");
            await app.Post($"/missions/{id}/messages", new { body = "Create SLOW.md" });
            // Cancel is sent only once the Director reports running, so it lands while that call
            // is in flight.
            await Sidecar.Until(() => app.Get($"/missions/{id}"), m => m["roles"]!.AsArray().Any(r => S(r!["name"]) == "Director" && S(r!["status"]) == "running"));
            Assert.Equal("canceled", S((await app.Post($"/missions/{id}/decision", new { decision = "cancel" }))["mission"]!["status"]));

            // A card canceled while its plan is being written stays canceled too.
            var card = S((await app.Post("/work-cards", new { workspaceId = "ws", title = "Plan", brief = "Create PLAN.md", repoPath = repo.Path }))["mission"]!["id"]);
            await app.Post($"/work-cards/{card}/plan");
            await Sidecar.Until(() => app.Get($"/work-cards/{card}"), m => m["roles"]!.AsArray().Any(r => S(r!["name"]) == "Director" && S(r!["status"]) == "running"));
            Assert.Equal("canceled", S((await app.Post($"/work-cards/{card}/decision", new { decision = "cancel" }))["mission"]!["status"]));

            // Five seconds outlasts the three-second sleep, so the late-finishing Director calls
            // have had their chance to change the status before it is read.
            await Task.Delay(5000);
            var mission = await app.Get($"/missions/{id}");
            Assert.Equal("canceled", S(mission["mission"]!["status"]));
            Assert.DoesNotContain(mission["roles"]!.AsArray(), r => S(r!["status"]) == "running");
            Assert.Equal("canceled", S((await app.Get($"/work-cards/{card}"))["mission"]!["status"]));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
