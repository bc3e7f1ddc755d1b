/*
 * Wraps the sidecar's WebApplicationFactory so each instance gets its own temp root for the
 * database, solo worktrees and data folder. The root is chosen through environment variables,
 * which the constructor sets before the host is first built. Send and its verb helpers assert the
 * status code and return the body as JSON. Until polls a read until a condition holds. Because
 * those variables are process-wide, test parallelization is disabled for the whole assembly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiviRen.Tests.Support;

/// <summary>The sidecar as Program.cs builds it, on a temporary database and data folder.</summary>
public sealed class Sidecar : WebApplicationFactory<Program>
{
    readonly string _environment;
    /// <summary>
    /// Initialized before the constructor body runs, so the paths below can be built from it.
    /// </summary>
    public string Root { get; } = TempDir.Create("sidecar");

    public Sidecar(string environment = "Development", string? token = null, bool mock = true, string? path = null)
    {
        _environment = environment;
        // Program.cs reads these once, at start.
        Environment.SetEnvironmentVariable("VELLERA_RUNTIME", mock ? "mock" : null);
        Environment.SetEnvironmentVariable("VELLERA_SIDECAR_TOKEN", token);
        Environment.SetEnvironmentVariable("VELLERA_DB_PATH", Path.Combine(Root, "miviren.db"));
        Environment.SetEnvironmentVariable("VELLERA_SOLO_WORKTREES", Path.Combine(Root, "solo"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        // PATH is overwritten only when given and is not restored here; callers that pass it
        // restore it themselves.
        if (path is not null) Environment.SetEnvironmentVariable("PATH", path);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment(_environment);

    /// <summary>
    /// In Send it shapes request bodies: web defaults give camelCase names, and enums go out as
    /// lower snake_case strings. Responses are parsed without it.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    public async Task<JsonNode> Send(HttpMethod method, string url, object? body = null, HttpStatusCode expect = HttpStatusCode.OK)
    {
        var client = CreateClient();
        var req = new HttpRequestMessage(method, url);
        if (body is not null) req.Content = JsonContent.Create(body, options: Json);
        var res = await client.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        Assert.True(res.StatusCode == expect, $"{method} {url}: {(int)res.StatusCode} {text}");
        // Non-JSON bodies, including an empty one, come back as a JSON string value; a JSON body
        // of null becomes an empty object.
        return (res.Content.Headers.ContentType?.MediaType?.Contains("json") == true ? JsonNode.Parse(text) : JsonValue.Create(text)) ?? new JsonObject();
    }

    public Task<JsonNode> Get(string url, HttpStatusCode expect = HttpStatusCode.OK) => Send(HttpMethod.Get, url, null, expect);
    /// <summary>
    /// Post always sends a JSON body, an empty object by default, while Get sends none.
    /// </summary>
    public Task<JsonNode> Post(string url, object? body = null, HttpStatusCode expect = HttpStatusCode.OK) => Send(HttpMethod.Post, url, body ?? new { }, expect);
    public Task<JsonNode> Put(string url, object body, HttpStatusCode expect = HttpStatusCode.OK) => Send(HttpMethod.Put, url, body, expect);

    /// <summary>Polls <paramref name="read"/> until <paramref name="done"/> holds, or fails after the timeout.</summary>
    public static async Task<JsonNode> Until(Func<Task<JsonNode>> read, Func<JsonNode, bool> done, int seconds = 60)
    {
        var stop = DateTime.UtcNow.AddSeconds(seconds);
        JsonNode last;
        // The do-while reads at least once, even with seconds at 0; with the default 60 s and a
        // 200 ms delay, that is roughly 300 reads at most.
        do
        {
            last = await read();
            if (done(last)) return last;
            await Task.Delay(200);
        } while (DateTime.UtcNow < stop);
        Assert.Fail("timed out; last: " + last.ToJsonString());
        // Assert.Fail throws, so this return is never reached and only satisfies the compiler.
        return last;
    }
}
