/*
 * Checks that the routing runtime hands each direct task to the CLI runtime that matches the job's
 * model. The constructor writes three executable shell stubs into a fresh temp folder. Each stub
 * prints one JSON line naming itself. The constructor also puts that folder first on PATH and
 * points the two binary variables at it. The router's answer therefore names the stub that ran.
 * Dispose restores every variable and deletes the folder.
 */
using MiviRen.Git;
using MiviRen.Models;
using MiviRen.Runtime;
using MiviRen.Services;
using MiviRen.Store;

namespace MiviRen.Tests;

[CollectionDefinition(nameof(ProviderRoutingAgentRuntimeTests), DisableParallelization = true)]
public sealed class ProviderRoutingCollection;

/// <summary>
/// Each provider binary is a tiny script that answers with its own name, so the answer shows
/// which runtime got the call. PATH and the binary variables are process-wide, hence the
/// non-parallel collection.
/// </summary>
[Collection(nameof(ProviderRoutingAgentRuntimeTests))]
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class ProviderRoutingAgentRuntimeTests : IDisposable
{
    private readonly string _bin = Path.Combine(Path.GetTempPath(), "routing-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so these three capture the values from
    /// before the constructor overwrites them, and Dispose writes them back; setting null removes a
    /// variable that was unset at the start.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string? _grokBin = Environment.GetEnvironmentVariable("VELLERA_GROK_BIN");
    private readonly string? _codexBin = Environment.GetEnvironmentVariable("VELLERA_CODEX_BIN");

    public ProviderRoutingAgentRuntimeTests()
    {
        Directory.CreateDirectory(_bin);
        foreach (var name in new[] { "claude", "grok", "codex" })
        {
            // One stub prints an item.completed event carrying an agent_message, and the other two
            // print a result object. In a $$ raw string single braces stay literal and {{name}} is
            // interpolated, so each result reads "from " plus the stub's file name.
            var answer = name == "codex"
                ? """{"type":"item.completed","item":{"type":"agent_message","text":"from codex"}}"""
                : $$"""{"type":"result","result":"from {{name}}"}""";
            var script = Path.Combine(_bin, name);
            // cat drains whatever the runtime writes to stdin before the single echo, so the
            // prompt is read in full before the reply line comes out.
            File.WriteAllText(script, $"#!/bin/sh\ncat > /dev/null\necho '{answer}'\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // Prepending puts the stubs ahead of any real binaries with the same names; the stub that
        // has no binary variable is found only through PATH.
        Environment.SetEnvironmentVariable("PATH", _bin + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("VELLERA_GROK_BIN", Path.Combine(_bin, "grok"));
        Environment.SetEnvironmentVariable("VELLERA_CODEX_BIN", Path.Combine(_bin, "codex"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("VELLERA_GROK_BIN", _grokBin);
        Environment.SetEnvironmentVariable("VELLERA_CODEX_BIN", _codexBin);
        Directory.Delete(_bin, recursive: true);
    }

    /// <summary>
    /// The rows expect a model id from neither of the other two families, as in the second row, to
    /// reach the first runtime given to the router; a colon-separated id and two bare ids reach the
    /// third.
    /// </summary>
    [Theory]
    [InlineData("claude-sonnet-4-6", "from claude")]
    [InlineData("gemini-2.5-pro", "from claude")]
    [InlineData("grok-build-0.1", "from grok")]
    [InlineData("codex:sol:high", "from codex")]
    [InlineData("gpt-5", "from codex")]
    [InlineData("o3", "from codex")]
    public async Task Each_call_goes_to_the_runtime_of_the_jobs_model(string model, string expected)
    {
        var git = new GitService();
        var events = new SwarmEventService(new InMemoryVelleraStore());
        var usage = new NullUsageRecorder();
        var progress = new NullAgentProgress();
        var router = new ProviderRoutingAgentRuntime(
            new ClaudeCliAgentRuntime(git, usage, progress, events),
            new GrokCliAgentRuntime(git, usage, progress, events),
            new CodexCliAgentRuntime(git, usage, progress, events));

        var job = new AgentJob("Scout", model, "", "", _bin);
        var answer = await router.RunDirectTaskAsync(job, new Mission { Id = "mission_000000000001", Title = "t" }, "status?");

        Assert.Equal(expected, answer);
    }
}
