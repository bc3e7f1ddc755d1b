/*
 * Starts the sidecar in process and checks health, shutdown, host-name checks and the
 * session-token rule. The shutdown test adds a hosted service whose stop waits on a task that the
 * test completes once the shutdown reply has arrived. It also registers a stopping callback that
 * probes /alive while the host drains. The other tests only vary the environment and token given
 * to Sidecar and compare status codes.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MiviRen.Tests.Support;

namespace MiviRen.Tests;

/// <summary>Job 1: start, health, stop and the request checks.</summary>
public class SidecarStartTests
{
    [Fact]
    public async Task Health_answers_and_shutdown_turns_alive_to_503()
    {
        // The in-process test server, unlike Kestrel, doesn't wait for in-flight requests before the
        // host disposes its services, so the host's stop is held until the 202 has reached the client.
        var answered = new TaskCompletionSource();
        using var sidecar = new Sidecar();
        using var app = sidecar.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<IHostedService>(new HoldStop(answered.Task))));
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/health")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/alive")).StatusCode);
        // The desktop shell posts /shutdown and waits for /alive = 503 while the host drains.
        var aliveWhileStopping = new TaskCompletionSource<HttpStatusCode>();
        // ApplicationStopping fires before hosted services stop, so the /alive probe runs while
        // HoldStop still holds the host up; TrySetResult keeps a second firing from throwing.
        app.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() =>
            aliveWhileStopping.TrySetResult(client.GetAsync("/alive").GetAwaiter().GetResult().StatusCode));
        var shutdown = await client.PostAsync("/shutdown", null);
        // Released only once the reply to /shutdown is in hand, so the host cannot dispose its
        // services under that request.
        answered.SetResult();
        Assert.Equal(HttpStatusCode.Accepted, shutdown.StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, await aliveWhileStopping.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    sealed class HoldStop(Task answered) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// Waits at most 10 s for the release; if the test never releases it, WaitAsync throws
        /// TimeoutException instead of letting the stop hang.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => answered.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A_non_loopback_host_gets_400()
    {
        using var app = new Sidecar();
        var req = new HttpRequestMessage(HttpMethod.Get, "/health");
        // A Host header that is not a loopback name is expected to be turned away with 400 even on
        // the health route.
        req.Headers.Host = "example.com";
        var res = await app.CreateClient().SendAsync(req);
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
    }

    [Fact]
    public async Task With_a_token_a_wrong_or_missing_header_gets_401_and_the_right_one_passes()
    {
        using var app = new Sidecar(environment: "Production", token: "s3cret");
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/presets?workspaceId=ws")).StatusCode);
        client.DefaultRequestHeaders.Add("X-Vellera-Session-Token", "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/presets?workspaceId=ws")).StatusCode);
        // DefaultRequestHeaders.Add appends rather than replaces, so the wrong value is removed
        // first; otherwise the request would carry both values.
        client.DefaultRequestHeaders.Remove("X-Vellera-Session-Token");
        client.DefaultRequestHeaders.Add("X-Vellera-Session-Token", "s3cret");
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/presets?workspaceId=ws")).StatusCode);
    }

    [Fact]
    public async Task Without_a_token_outside_Development_only_health_answers()
    {
        using var app = new Sidecar(environment: "Production");
        // Get asserts 200 by default; the second call expects 503 because no token is configured
        // outside Development.
        await app.Get("/health");
        await app.Get("/presets?workspaceId=ws", HttpStatusCode.ServiceUnavailable);
    }
}
