using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiviRen.Director;
using MiviRen.Coordination;
using MiviRen.Git;
using MiviRen.Host;
using MiviRen.Models;
using MiviRen.Services;
using Microsoft.AspNetCore.Hosting;
using MiviRen.Runtime;
using MiviRen.Store;
using VelleraHQ.ServiceDefaults;

var builder = WebApplication.CreateBuilder(args);
builder.AddServiceDefaults();

// Problem-details services + hardened sidecar middleware.
builder.Services.AddProblemDetails();

// Give in-flight work a short window to drain after a graceful shutdown signal.
builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(3));

// One serializer across the whole wire: the desktop speaks snake_case enums
// (merge_requested, token_budget, run_checks) and ISO-8601 timestamps.
builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower)));

// The desktop app launches this sidecar and hands it an absolute database path (one database for
// the whole installation, regardless of the working directory). A path given relative to the repo
// or the process working directory would point at a database the desktop app never sees.
var dbPath = Environment.GetEnvironmentVariable("VELLERA_DB_PATH");
// An unset, empty or whitespace-only variable falls back to the per-user local app-data folder,
// for example a "MiviRen" folder under LocalApplicationData holding miviren.db.
if (string.IsNullOrWhiteSpace(dbPath))
{
    var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MiviRen");
    dbPath = Path.Combine(root, "miviren.db");
}
// Store + the orchestration services are singletons so the swarm run (which streams
// events into the store) shares one instance with the HTTP handlers.
builder.Services.AddSingleton<IVelleraStore>(_ => new SqliteVelleraStore(dbPath));
builder.Services.AddSingleton<SwarmEventService>();
builder.Services.AddSingleton<LaunchPresetService>();
builder.Services.AddSingleton<WorkspaceLaunchService>();
builder.Services.AddSingleton<MissionService>();
builder.Services.AddSingleton<AgentRoleService>();
builder.Services.AddSingleton<AgentSessionService>();
builder.Services.AddSingleton<WorktreeService>();
builder.Services.AddSingleton<AgentMessageService>();
builder.Services.AddSingleton<ArtifactService>();
builder.Services.AddSingleton<ReviewGateService>();
builder.Services.AddSingleton<TestGateService>();
builder.Services.AddSingleton<DecisionService>();
builder.Services.AddSingleton<WorkCardPlanService>();
builder.Services.AddSingleton<ApprovalRequestService>();
builder.Services.AddSingleton<PullRequestService>();
builder.Services.AddSingleton<BoardCardService>();
builder.Services.AddSingleton<UsageService>();
// The interface is resolved from the concrete singleton, not registered separately, so
// IUsageRecorder callers and UsageService callers share one instance and one set of records.
builder.Services.AddSingleton<IUsageRecorder>(sp => sp.GetRequiredService<UsageService>());
builder.Services.AddSingleton<AgentProgressService>();
// Same forwarding as IUsageRecorder: IAgentProgress and AgentProgressService are one instance.
builder.Services.AddSingleton<IAgentProgress>(sp => sp.GetRequiredService<AgentProgressService>());
builder.Services.AddSingleton<IGitService, GitService>();
builder.Services.AddSingleton<IBackgroundRunner, AsyncBackgroundRunner>();   // async run queue

// Agent integrations: the multi-CLI provider registry targets the Claude,
// Codex and Grok subscription CLIs on the user's machine. VELLERA_RUNTIME=mock
// keeps the in-process scripted runtime so the acceptance demo, sidecar e2e
// tests and UI development run without three subscriptions.
if (string.Equals(Environment.GetEnvironmentVariable("VELLERA_RUNTIME"), "mock", StringComparison.OrdinalIgnoreCase))
    builder.Services.AddSingleton<IAgentRuntime, MockAgentRuntime>();
else
{
    builder.Services.AddSingleton<ClaudeCliAgentRuntime>();
    builder.Services.AddSingleton<GrokCliAgentRuntime>();
    builder.Services.AddSingleton<CodexCliAgentRuntime>();
    // The three CLI runtimes are singletons of their own and are wrapped by one routing runtime.
    // Anything asking for IAgentRuntime gets the router; the concrete runtimes stay resolvable by
    // type.
    builder.Services.AddSingleton<IAgentRuntime>(sp =>
        new ProviderRoutingAgentRuntime(
            sp.GetRequiredService<ClaudeCliAgentRuntime>(),
            sp.GetRequiredService<GrokCliAgentRuntime>(),
            sp.GetRequiredService<CodexCliAgentRuntime>()));
}
builder.Services.AddSingleton<CrewTaskService>();
builder.Services.AddSingleton<MissionDigestBuilder>();
builder.Services.AddSingleton<CrewIntegrationQueue>();
builder.Services.AddSingleton<DirectorDecisionExecutor>();
builder.Services.AddSingleton<DirectorDecisionLoopExecutor>();
// VELLERA_RUNTIME=mock also selects the deterministic MockDirectorBrain for the
// acceptance walkthrough, sidecar e2e tests and UI development. The default
// runs the Director through the Claude CLI.
if (string.Equals(Environment.GetEnvironmentVariable("VELLERA_RUNTIME"), "mock", StringComparison.OrdinalIgnoreCase))
    builder.Services.AddSingleton<IDirectorBrain, MockDirectorBrain>();
else
    builder.Services.AddSingleton<IDirectorBrain>(_ => new ClaudeCliDirectorBrain("claude-sonnet-4-6", 2));
// The decision loop is on unless the variable is exactly "false", ignoring case. Unset, empty or
// any other value leaves it enabled.
builder.Services.AddSingleton(new CrewOptions
{
    UseDirectorDecisionLoop = !string.Equals(Environment.GetEnvironmentVariable("CREW_USE_DIRECTOR_DECISION_LOOP"), "false", StringComparison.OrdinalIgnoreCase),
});
builder.Services.AddSingleton<SwarmCoordinator>();
builder.Services.AddSingleton<SoloLaneService>();
builder.Services.AddSingleton<SoloLaneCoordinator>();
builder.Services.AddSingleton<WorkspaceLauncher>();
builder.Services.AddSingleton<WorkCardService>();
builder.Services.AddSingleton<WorkspaceDirectorService>();
builder.Services.AddSingleton<FactoryService>();
builder.Services.AddSingleton<FactorySupervisor>();
// The hosted service resolves the already-registered singleton, so handlers that inject
// FactorySupervisor (such as /retire) talk to the running supervisor and not a second copy.
builder.Services.AddHostedService(services => services.GetRequiredService<FactorySupervisor>());
builder.Services.AddSingleton<DarkFactoryService>();
builder.Services.AddSingleton<DarkFactoryLive>();
builder.Services.AddSingleton<DarkFactoryEngine>();
// Unlike FactorySupervisor, this supervisor is registered only as a hosted service, so handlers
// cannot inject it.
builder.Services.AddHostedService<DarkFactorySupervisor>();
builder.Services.AddSingleton<IGitHubService, GitHubService>();
builder.Services.AddSingleton<GitHubConnectionService>();
builder.Services.AddSingleton<RepoCommitService>();                 // the desktop git card
builder.Services.AddHostedService<GitHubIssuePoller>();
builder.Services.AddSingleton<MissionAggregateService>();   // shared mission read model
builder.Services.AddSingleton<CrewGraphService>();          // redacted per-card subagent graph
builder.Services.AddHostedService<PrStatusPoller>();
builder.Services.AddHostedService<WorktreeReconciler>();    // startup orphan sweep + periodic retention prune

// Allow the desktop dev server (and Tauri's webview origin) to call the sidecar.
var allowedOrigins = (Environment.GetEnvironmentVariable("VELLERA_ALLOWED_ORIGINS")
        ?? "http://localhost:1420,tauri://localhost,http://tauri.localhost,https://tauri.localhost")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p
    .WithOrigins(allowedOrigins)
    .AllowAnyHeader()
    .AllowAnyMethod()));

var app = builder.Build();
// The exception handler comes first so that exceptions from CORS, the auth middleware and the
// handlers are all turned into problem details.
app.UseExceptionHandler();
// CORS runs before the token middleware, so browser preflight requests are answered here.
// Preflights carry no custom header and would otherwise get a 401.
app.UseCors();

var expectedSidecarToken = Environment.GetEnvironmentVariable("VELLERA_SIDECAR_TOKEN");
var requireToken = !string.IsNullOrEmpty(expectedSidecarToken);
var isDevelopment = app.Environment.IsDevelopment();

// The mode is fixed once at startup. With no token outside Development, every non-health request
// gets 503 from the middleware below, while /health and /alive keep answering.
if (!requireToken && !isDevelopment)
    app.Logger.LogError("VELLERA_SIDECAR_TOKEN is not set outside Development — refusing all requests (fail closed).");
else if (!requireToken)
    app.Logger.LogWarning("VELLERA_SIDECAR_TOKEN is not set — sidecar request auth is DISABLED (Development only).");

// Middleware order: Host validation first, then auth.
app.Use(async (ctx, next) =>
{
    // Host-header check runs before everything else, health probes included, so a request naming a
    // non-loopback host never reaches a handler. The rejection writes only a status code and no
    // body.
    if (!SidecarSecurity.IsLoopbackHost(ctx.Request.Host.Host))
    {
        app.Logger.LogWarning("Rejected sidecar request with non-loopback Host '{Host}'.", ctx.Request.Host.Value);
        ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    // Health/liveness endpoints always pass (including during shutdown drain).
    if (ctx.Request.Path.StartsWithSegments("/health") || ctx.Request.Path.StartsWithSegments("/alive"))
    {
        await next();
        return;
    }

    if (requireToken)
    {
        // A missing header yields an empty string rather than null, so TokenMatches always gets a
        // non-null candidate.
        var headerToken = ctx.Request.Headers["X-Vellera-Session-Token"].ToString();
        if (!SidecarSecurity.TokenMatches(expectedSidecarToken, headerToken))
        {
            app.Logger.LogWarning("Rejected sidecar request to {Path} with missing/invalid session token.", ctx.Request.Path);
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
    }
    else if (!isDevelopment)
    {
        // No token configured and not Development => fail closed on all non-health paths.
        ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        return;
    }

    await next();
});

// Returns 202 straight away. StopApplication only signals shutdown, and in-flight work then gets
// the 3-second ShutdownTimeout set above.
app.MapPost("/shutdown", (Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
{
    // Tauri drain path: after this returns, the desktop shell waits for /alive=503 before killing.
    lifetime.StopApplication();
    return Results.Accepted();
});

// Launch presets describe a workspace; a launch materializes a preset into a card
// plus real team assignments (the team rail fills from data, not from a demo mock).
app.MapGet("/presets", (WorkspaceLauncher launcher, string workspaceId) =>
    launcher.ListAvailablePresets(workspaceId));

app.MapPost("/launches", (WorkspaceLauncher launcher, CreateLaunchRequest req) =>
{
    string validatedPath;
    // Each route that takes a repository path validates it before any service sees it. An invalid
    // path becomes 400 with the guard's message, and every other exception still reaches the
    // exception handler.
    try { validatedPath = RepoPathGuard.Validate(req.RepoPath); }
    catch (RepoPathGuard.InvalidRepoPathException ex) { return Results.BadRequest(new { error = ex.Message }); }
    var mission = req.Mission is null ? null
        : new MissionInput(req.Mission.Title, req.Mission.Brief);
    // A member with no Prompt falls back to SystemPrompt. A null team stays null rather than
    // becoming an empty list.
    var team = req.Team?.Select(m => new TeamMemberSpec(m.Role, m.Name, m.Provider, m.Model, m.Prompt ?? m.SystemPrompt)).ToList();
    var result = launcher.CreateLaunch(req.WorkspaceId, req.PresetId, mission, team, validatedPath);
    return Results.Ok(new LaunchCreatedResponse(result.Launch, result.Mission));
});
app.MapPost("/launches/{id}/start", (WorkspaceLauncher launcher, string id) =>
    Results.Ok(launcher.StartLaunch(id)));

// One-time standby entry: assigned roles, no agent turns, photo-ready snapshot.
app.MapPost("/missions/{id}/standby", (SwarmCoordinator coordinator, MissionService missions, MissionAggregateService agg, string id) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    coordinator.EnterStandby(id);
    return Results.Ok(agg.Build(id));
});

// Role table changes from launch-prep chat intent ("please just add
// a reviewer"): full mission read, or 409 when the crew lifecycle can't take it.
app.MapPost("/missions/{id}/roles", (SwarmCoordinator coordinator, MissionService missions, MissionAggregateService agg,
    string id, AddRoleRequest req) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    try { coordinator.AddCrewMember(id, req.Role); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
    return Results.Ok(agg.Build(id));
});
app.MapDelete("/missions/{id}/roles/{roleId}", (SwarmCoordinator coordinator, MissionService missions, MissionAggregateService agg,
    string id, string roleId) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    try { coordinator.RemoveCrewMember(id, roleId); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
    return Results.Ok(agg.Build(id));
});

// Launch status and its wait blockers.
app.MapGet("/launches/{id}", (WorkspaceLaunchService launches, string id) =>
    launches.Get(id) is { } launch ? Results.Ok(launch) : Results.NotFound());

// One mission's aggregate read model — the payload a "Missions" pill promotion needs.
app.MapGet("/missions/{id}", (MissionAggregateService agg, string id) =>
    agg.Build(id) is { } aggregate ? Results.Ok(aggregate) : Results.NotFound());

app.MapPost("/missions/{id}/messages", async (SwarmCoordinator coordinator, MissionService missions, MissionAggregateService agg,
    string id, MessageRequest req) =>
{
    var mission = missions.Get(id);
    if (mission is null) return Results.NotFound();
    // The same endpoint has two meanings. For a mission in standby the body is the brief and
    // starts the run; otherwise it is a reply sent to the Director.
    if (SwarmCoordinator.IsStandby(mission))
        await coordinator.SubmitBriefAndStartAsync(id, req.Body);
    else
        await coordinator.ReplyAsDirectorAsync(id, req.Body);
    return Results.Ok(agg.Build(id));
});

app.MapPost("/missions/{id}/decision", async (SwarmCoordinator coordinator, MissionService missions, MissionAggregateService agg,
    string id, DecisionRequest req) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    // A decision with no squash flag squashes by default; /work-cards/{id}/merge defaults the same
    // way.
    // A decision the mission's state refuses (approve_merge before awaiting_operator) is a 409.
    try { await coordinator.SubmitOperatorDecisionAsync(id, req.Decision, req.Reason, squash: req.Squash ?? true, message: req.Message); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
    return Results.Ok(agg.Build(id));
});

app.MapPost("/missions/{id}/create-pr", async (SwarmCoordinator coordinator, MissionService missions, MissionAggregateService agg,
    string id) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    await coordinator.EnsurePullRequestAsync(id);
    return Results.Ok(agg.Build(id));
});

app.MapPost("/missions/{id}/keep-branch", (SwarmCoordinator coordinator, MissionService missions, MissionAggregateService agg, string id) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    coordinator.KeepMissionBranch(id);
    return Results.Ok(agg.Build(id));
});

app.MapPost("/missions/{id}/cleanup", async (SwarmCoordinator coordinator, MissionService missions, MissionAggregateService agg,
    string id, CleanupRequest req) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    var result = await coordinator.CleanupAsync(id,
        new SwarmCoordinator.CleanupOptions(req.RoleWorktrees, req.RoleBranches, req.MissionWorktree, req.MissionBranch),
        req.ConfirmedDirty);
    return Results.Ok(new { mission = agg.Build(id), cleanup = result });
});

// The card board. Cards are serialized by the single snake_case converter above.

app.MapGet("/work-cards", (MissionAggregateService agg, string? workspaceId, string? status, string? repo) =>
    Results.Ok(agg.ListCards(workspaceId, status, repo)));

// A card opened should already be doing work: with CrewPresetId set, backlog intake
// sweeps the card into the normal crew pipeline in the background.
app.MapPost("/work-cards", async (WorkCardService cards, MissionAggregateService agg, CreateWorkCardRequest req) =>
{
    string validatedPath;
    try { validatedPath = RepoPathGuard.Validate(req.RepoPath); }
    catch (RepoPathGuard.InvalidRepoPathException ex) { return Results.BadRequest(new { error = ex.Message }); }
    // An empty or missing target branch skips the check. Only a non-empty name has to be a valid
    // git branch.
    if (req.TargetBranch is { Length: > 0 } tb && !MiviRen.Git.GitRef.IsValidBranch(tb))
        return Results.BadRequest(new { error = $"Invalid target branch name: {tb}" });
    var input = new MiviRen.Coordination.CreateWorkCardInput(
        req.WorkspaceId, req.Title, req.Brief, validatedPath, req.TargetBranch,
        req.CrewPresetId, req.Priority, req.Safety, req.AcceptanceCriteria, req.FocusAreas,
        Program.ToCoordinationTeam(req.Team), req.QuickRun,
        RoleModels: req.RoleModels, RoutingStrategy: req.RoutingStrategy, Weight: req.Weight);
    var mission = await cards.CreateAsync(input);
    return Results.Ok(agg.Build(mission.Id));
});

// Director intake: one turn with the Director's hireSpecialist tool
// and workspace-local identity — the single decision surface for empty-state
// chat (form-or-hire-or-answer). Returns the Director's decision, never a
// card (0 cards when only a question is answered).
app.MapPost("/work-cards/intake", async (WorkspaceDirectorService director, IntakeRequest req) =>
{
    // A whitespace-only workspaceId is rejected before path validation, so the error names the
    // missing workspace first.
    if (string.IsNullOrWhiteSpace(req.WorkspaceId)) return Results.BadRequest(new { error = "workspaceId is required" });
    string validatedPath;
    try { validatedPath = RepoPathGuard.Validate(req.RepoPath); }
    catch (RepoPathGuard.InvalidRepoPathException ex) { return Results.BadRequest(new { error = ex.Message }); }
    // A null message is sent to the Director as an empty string.
    return Results.Ok(await director.IntakeAsync(req.WorkspaceId, req.Message ?? "", validatedPath, req.History, req.RoleModels, req.CrewMode, req.RoutingStrategy));
});

app.MapGet("/work-cards/{id}", (MissionAggregateService agg, string id) =>
    agg.Build(id) is { } aggregate ? Results.Ok(aggregate) : Results.NotFound());

app.MapGet("/work-cards/{id}/timeline", (MissionService missions, SwarmEventService events, string id) =>
    missions.Get(id) is null
        ? Results.NotFound()
        : Results.Ok(events.ByTask(id)));

app.MapGet("/work-cards/{id}/graph", (CrewGraphService graph, string id) =>
    graph.Build(id) is { } built ? Results.Ok(built) : Results.NotFound());

// Per-card planning flow: plan -> revise -> approve
app.MapPost("/work-cards/{id}/plan", (WorkCardService cards, MissionService missions, MissionAggregateService agg, string id) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    // Planning runs in the background, so the aggregate returned here shows the state before the
    // plan exists; clients poll to see it.
    cards.PlanInBackground(id);
    return Results.Ok(agg.Build(id));
});

app.MapPost("/work-cards/{id}/revise-plan", (WorkCardService cards, MissionService missions, MissionAggregateService agg,
    string id, RevisePlanRequest req) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    cards.RevisePlanInBackground(id, req.Notes ?? "");
    return Results.Ok(agg.Build(id));
});

app.MapPost("/work-cards/{id}/approve-plan", (WorkCardService cards, MissionService missions, MissionAggregateService agg, string id, ApprovePlanRequest? req) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    // If there is no body or no ApprovedBy value, the approval is recorded as "operator". The
    // approval-request endpoints do the same.
    cards.ApprovePlan(id, req?.ApprovedBy ?? "operator");
    return Results.Ok(agg.Build(id));
});

app.MapPost("/work-cards/{id}/events", (WorkCardService cards, MissionService missions, MissionAggregateService agg, string id, AppendEventRequest req) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    cards.AppendEvent(id, req.Type, req.Message, req.PayloadJson);
    return Results.Ok(agg.Build(id));
});

app.MapPost("/work-cards/{id}/director-message", async (WorkCardService cards, MissionService missions, MissionAggregateService agg,
    string id, MessageRequest req) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    await cards.DirectorMessageAsync(id, req.Body);
    return Results.Ok(agg.Build(id));
});

app.MapPost("/work-cards/{id}/request-changes", async (WorkCardService cards, MissionService missions, MissionAggregateService agg,
    string id, RequestChangesRequest req) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    await cards.RequestChangesAsync(id, req.Body);
    return Results.Ok(agg.Build(id));
});

// Operator decision on a card; returns the card's aggregate read.
app.MapPost("/work-cards/{id}/decision", async (WorkCardService cards, MissionService missions, MissionAggregateService agg,
    string id, DecisionRequest req) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    await cards.DecideAsync(id, req.Decision, req.Reason);
    return Results.Ok(agg.Build(id));
});

app.MapPost("/work-cards/{id}/create-pr", async (WorkCardService cards, MissionService missions, MissionAggregateService agg, string id) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    await cards.CreatePrAsync(id);
    return Results.Ok(agg.Build(id));
});

app.MapPost("/work-cards/{id}/merge", async (WorkCardService cards, MissionService missions, MissionAggregateService agg,
    string id, MergeCardRequest? req) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    await cards.MergeAsync(id, req?.Reason, req?.Squash ?? true);
    return Results.Ok(agg.Build(id));
});

// Board housekeeping (outcome + archive): move an operator-owned card off the main column. The
// card + mission rows persist so the outcome, timeline and handoff stay inspectable - an
// in-flight run is never killed; 409 says to finish or cancel it first.
app.MapDelete("/work-cards/{id}", (WorkCardService cards, MissionService missions, string id) =>
{
    if (missions.Get(id) is null) return Results.NotFound();
    // Archive throws InvalidOperationException for a card whose run is still in flight; that
    // becomes 409 and the card is left untouched.
    try { cards.Archive(id); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
    return Results.NoContent();
});
// Bulk archiving is scoped to one workspace; without workspaceId nothing is archived, so a missing
// parameter cannot sweep every workspace.
app.MapDelete("/work-cards", (WorkCardService cards, string? workspaceId) =>
    !string.IsNullOrWhiteSpace(workspaceId)
        ? Results.Ok(new { archived = cards.ArchiveFinished(workspaceId) })
        : Results.BadRequest(new { error = "workspaceId is required" }));

// Manual board notes.
app.MapPost("/work-cards/{id}/board", (BoardCardService board, MissionService missions, MissionAggregateService agg, string id, CreateBoardCardRequest req) =>
{
    var mission = missions.Get(id);
    if (mission is null) return Results.NotFound();
    board.Create(mission.WorkspaceId, id, req.Title, req.Detail ?? "", req.Stage,
        req.AssignedRoleId, null, BoardCardOrigin.Operator);
    return Results.Ok(agg.Build(id));
});
app.MapPost("/board-cards/{id}/move", (BoardCardService board, MissionAggregateService agg, string id, MoveBoardCardRequest req) =>
{
    var card = board.Get(id);
    if (card is null) return Results.NotFound();
    // The true flag is passed on every operator move; what it does is decided in BoardCardService.
    board.Move(id, req.Stage, true);
    return Results.Ok(agg.Build(card.MissionId));
});
app.MapPost("/board-cards/{id}/edit", (BoardCardService board, MissionAggregateService agg, string id, EditBoardCardRequest req) =>
{
    var card = board.Get(id);
    if (card is null) return Results.NotFound();
    board.Edit(id, req.Title, req.Detail);
    return Results.Ok(agg.Build(card.MissionId));
});
app.MapPost("/board-cards/{id}/archive", (BoardCardService board, MissionAggregateService agg, string id) =>
{
    var card = board.Get(id);
    if (card is null) return Results.NotFound();
    board.Archive(id);
    return Results.Ok(agg.Build(card.MissionId));
});

app.MapPost("/approval-requests/{id}/approve", (WorkCardService cards, ApprovalRequestService approvals, MissionAggregateService agg, string id, ResolveApprovalRequest? req) =>
{
    // The request is looked up first so that the response can rebuild the aggregate of the mission
    // the request belongs to.
    var request = approvals.Get(id);
    if (request is null) return Results.NotFound();
    cards.ResolveApproval(id, true, req?.ResolvedBy ?? "operator");
    return Results.Ok(agg.Build(request.MissionId));
});
app.MapPost("/approval-requests/{id}/deny", (WorkCardService cards, ApprovalRequestService approvals, MissionAggregateService agg, string id, ResolveApprovalRequest? req) =>
{
    var request = approvals.Get(id);
    if (request is null) return Results.NotFound();
    cards.ResolveApproval(id, false, req?.ResolvedBy ?? "operator");
    return Results.Ok(agg.Build(request.MissionId));
});

// Spend history for the Budgets surface — fed by RecordUsage per agent run.
app.MapGet("/usage/daily", (UsageService usage, int? days) => Results.Ok(usage.DailyBuckets(days ?? 60)));

// ---- Factories ----------------------------------------------------------
// Reads scope by the hub's active workspaceId query param (passed by the client).
// Mutations + decisions take the workspace from the resolved project entity.

app.MapGet("/factory/projects", (FactoryService f, string workspaceId) => Results.Ok(f.Projects(workspaceId)));
app.MapPut("/factory/projects/{projectId}", (FactoryService f, string projectId, FactoryProjectRequest req) => Results.Ok(
    f.UpsertProject(req.WorkspaceId, projectId, req.Name, req.RepoPath, req.TargetBranch, req.FactoryBranchPrefix, req.RoutingStrategy, req.UsageLimitTokens, req.UsageLimitUsd, req.CheckCommand, req.AutonomousWhenIdle, req.MaxConcurrentLoops, req.ExcludedModels, req.LightsOut, req.AutoMerge, req.AutoDeleteBranches, req.BugBatchSize, req.BugFixConcurrency, req.AutoRunTests)));
app.MapPost("/factory/projects/{projectId}/state", async (FactoryService f, WorkCardService cards, string projectId, FactoryStateRequest req, CancellationToken ct) =>
{
    var project = f.SetState(projectId, req.State);
    // Any state other than Stopped returns the project right away. Only a stop drains queued and
    // running work.
    if (req.State != FactoryState.Stopped) return Results.Ok(project);

    // Queued items are canceled before the running ones are dealt with.
    foreach (var queued in f.WorkItems(projectId, FactoryWorkStatus.Queued))
        f.CancelQueuedWork(queued.Id, "Factory stopped by operator.");
    foreach (var current in f.WorkItems(projectId, FactoryWorkStatus.Running))
    {
        foreach (var missionId in current.MissionIds)
        {
            // Each mission is canceled on its own. A failure, for example a mission that already
            // ended, is swallowed so the remaining missions and the work-item completion still
            // happen.
            try { await cards.DecideAsync(missionId, DecisionKind.Cancel, "Factory stopped by operator.", ct); }
            catch { /* The run may already have reached another terminal state. */ }
        }
        // The work item is marked canceled once cancellation has been requested for all its
        // missions, whether or not each request succeeded.
        f.CompleteWork(current.Id, FactoryWorkStatus.Canceled, "Loop stopped by operator.",
            "The factory requested cancellation of every live mission; isolated branches and logs were preserved.");
    }
    return Results.Ok(f.Require(projectId));
});

app.MapPost("/factory/projects/{projectId}/intake", (FactoryService f, string projectId, FactoryIntakeRequest req) =>
{
    var project = f.Require(projectId);
    // Operator intake is refused with 409 unless the project is Running. The program kind is
    // parsed only after that check.
    if (project.State != FactoryState.Running) return Results.Conflict(new { error = "factory_not_running", state = project.State });
    FactoryProgramKind? kind = null;
    if (!string.IsNullOrWhiteSpace(req.ProgramKind))
    {
        if (!FactoryService.TryParseProgramKind(req.ProgramKind, out var parsedKind))
            return Results.BadRequest(new { error = "unknown_factory_program", programKind = req.ProgramKind });
        kind = parsedKind;
    }
    try { return Results.Ok(f.QueueOperatorRequest(projectId, req.Message, req.Title, req.Priority, kind, req.AutoMerge)); }
    catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
});
app.MapGet("/factory/projects/{projectId}", (FactoryService f, string projectId) => f.Project(projectId) is { } p ? Results.Ok(p) : Results.NotFound());
app.MapGet("/factory/projects/{projectId}/programs", (FactoryService f, string projectId) => Results.Ok(f.Programs(projectId)));
app.MapPut("/factory/projects/{projectId}/programs/{kind}", (FactoryService f, string projectId, string kind, FactoryProgramRequest req) =>
    FactoryService.TryParseProgramKind(kind, out var parsedKind)
        ? Results.Ok(f.ConfigureProgram(projectId, parsedKind, req.Enabled, req.CadenceSeconds, req.RequireApproval, req.Prompt, req.CrewMode, req.Priority))
        : Results.BadRequest(new { error = "unknown_factory_program", programKind = kind }));
app.MapPost("/factory/projects/{projectId}/programs/{kind}/run", (FactoryService f, string projectId, string kind) =>
{
    if (!FactoryService.TryParseProgramKind(kind, out var parsedKind))
        return Results.BadRequest(new { error = "unknown_factory_program", programKind = kind });
    // First throws if no program of the parsed kind exists for the project; that exception goes to
    // the exception handler and is not mapped to 404 here.
    var program = f.Programs(projectId).First(x => x.Kind == parsedKind);
    return Results.Ok(f.QueueProgramRun(projectId, program.Id));
});
app.MapGet("/factory/projects/{projectId}/work-items", (FactoryService f, string projectId, FactoryWorkStatus? status) =>
    Results.Ok(f.WorkItems(projectId, status)));
app.MapPost("/factory/work-items/{workItemId}/cancel", (FactoryService f, string workItemId, FactoryCancelWorkRequest req) =>
    Results.Ok(f.CancelQueuedWork(workItemId, req?.Reason)));
app.MapPost("/factory/work-items/{workItemId}/retry", (FactoryService f, string workItemId, FactoryCancelWorkRequest req) =>
{
    try { return Results.Ok(f.RetryWork(workItemId, req?.Reason)); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = "retry_not_available", message = ex.Message }); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
});
app.MapGet("/factory/projects/{projectId}/reports", (FactoryService f, string projectId) => Results.Ok(f.Reports(projectId)));
app.MapPost("/factory/projects/{projectId}/reports", (FactoryService f, string projectId, FactoryReportRequest req) =>
{
    var project = f.Require(projectId);
    return Results.Ok(f.AddReport(project.WorkspaceId, projectId, new FactoryLoopReportInput(
        req.Kind, req.Goal, req.Summary, req.Status, req.TestsRun, req.IssuesFound, req.FilesChanged, req.MissionId)));
});
app.MapGet("/factory/reports/{reportId}/events", (FactoryService f, string reportId) => Results.Ok(f.Events(reportId)));
app.MapPost("/factory/reports/{reportId}/decision", async (
    FactoryService f, WorkCardService cards, MissionService missions, string reportId,
    FactoryLoopDecisionRequest req, CancellationToken ct) =>
{
    var report = f.Report(reportId);
    if (report is null) return Results.NotFound();

    if (req.LandMissions)
    {
        foreach (var missionId in report.MissionIds)
        {
            var mission = missions.Get(missionId);
            // Missions already merged are skipped when approving, so retrying an approval after a
            // partial failure does not merge anything twice.
            if (req.Approved && mission?.Status == MissionStatus.Merged)
                continue;
            var updated = req.Approved
                ? await cards.MergeAsync(missionId, req.Notes ?? $"Approved from factory loop {report.LoopNumber}.", req.Squash, ct)
                : await cards.DecideAsync(missionId, DecisionKind.RequestChanges,
                    req.Notes ?? $"Rejected from factory loop {report.LoopNumber}.", ct);
            // Stops at the first mission that did not end up merged and returns 409 without
            // resolving the report. Missions merged before it stay merged.
            if (req.Approved && updated.Status != MissionStatus.Merged)
                return Results.Conflict(new
                {
                    error = "mission_not_merged",
                    missionId,
                    status = updated.Status,
                    deliveryError = updated.DeliveryError,
                });
        }
    }
    // The report is resolved only after every mission was handled, or straight away when
    // LandMissions is false.
    return Results.Ok(f.ResolveReport(reportId, req.Approved, req.Notes));
});
app.MapGet("/factory/projects/{projectId}/knowledge", (FactoryService f, string projectId, string? q) =>
    Results.Ok(f.SearchKnowledge(projectId, q)));
app.MapPost("/factory/projects/{projectId}/knowledge", (FactoryService f, string projectId, FactoryKnowledgeRequest req) =>
{
    var project = f.Require(projectId);
    return Results.Ok(f.AddKnowledge(project.WorkspaceId, projectId, new FactoryKnowledgeInput(
        req.Title, req.Content, req.Source, req.Tags, req.Kind, req.Verified)));
});

// The project knowledge graph: /graph returns the graph view; the edge POST adds
// connections; /sources lists (and registers) local content sources.
app.MapGet("/factory/projects/{projectId}/knowledge/graph", (FactoryService f, string projectId) =>
    Results.Ok(f.KnowledgeGraph(projectId)));
app.MapPost("/factory/projects/{projectId}/knowledge/edges", (FactoryService f, string projectId, FactoryKnowledgeEdgeRequest req) =>
    Results.Ok(f.ConnectKnowledge(projectId, req.FromKnowledgeId, req.ToKnowledgeId, req.Relation, req.Evidence, req.Confidence)));
app.MapGet("/factory/projects/{projectId}/knowledge/sources", (FactoryService f, string projectId) =>
    Results.Ok(f.KnowledgeSources(projectId)));
app.MapPost("/factory/projects/{projectId}/knowledge/sources", (FactoryService f, string projectId, FactoryKnowledgeSourceRequest req) =>
    Results.Ok(f.AddKnowledgeSource(projectId, req.Path, req.Name, req.Recursive)));
app.MapPost("/factory/knowledge/sources/{sourceId}/state", (FactoryService f, string sourceId, FactoryKnowledgeSourceStateRequest req) =>
    Results.Ok(f.SetKnowledgeSourceEnabled(sourceId, req.Enabled)));
app.MapPost("/factory/knowledge/sources/{sourceId}/refresh", (FactoryService f, string sourceId) =>
    Results.Ok(f.RefreshKnowledgeSource(sourceId)));

app.MapGet("/factory/projects/{projectId}/routing", (FactoryService f, string projectId) => Results.Ok(f.Routing(projectId)));
app.MapPut("/factory/projects/{projectId}/routing", (FactoryService f, string projectId, FactoryRoutingRequest req) =>
{
    var project = f.Require(projectId);
    return Results.Ok(f.SetRouting(project.WorkspaceId, projectId, req.Role, req.Model, req.Reason));
});
app.MapGet("/factory/projects/{projectId}/usage", (FactoryService f, string projectId) => Results.Ok(f.Usage(projectId)));
app.MapGet("/factory/projects/{projectId}/routing/{role}/resolve", (FactoryService f, string projectId, string role) =>
{
    var project = f.Require(projectId);
    return Results.Ok(new { role, model = f.ResolveModel(project, role), strategy = project.RoutingStrategy });
});

// The honest off-switch: divest standing rights while preserving ledger and git history.
app.MapPost("/factory/projects/{projectId}/retire", async (
    FactorySupervisor supervisor, string projectId, FactoryRetireRequest req, CancellationToken ct) =>
{
    try { return Results.Ok(await supervisor.RetireProjectAsync(projectId, req.IncludeWorkspaceMissions, ct)); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
});

// ---- Dark factory --------------------------------------------------------
// Parallel to the loop factory routes above; the two supervisors coexist.

// Create a factory project — or harden an existing one — and place it under the
// dark line's operating model. The response is the project plus its policy
// reasons; the UI needs both to show one auditable arm dialog.
app.MapPost("/darkfactory/projects/{projectId}", (DarkFactoryService d, string projectId, DarkProjectCreateRequest req) =>
{
    try
    {
        var (project, policy) = d.CreateProject(req.WorkspaceId, projectId, req.Name, req.RepoPath, req.TargetBranch, req.Posture);
        return Results.Ok(new { project, policy });
    }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
});
app.MapGet("/darkfactory/projects/{projectId}", (DarkFactoryService d, string projectId) =>
{
    try
    {
        var project = d.RequireDark(projectId);
        return Results.Ok(new { project, policy = d.GetOrCreatePolicy(project) });
    }
    catch (KeyNotFoundException) { return Results.NotFound(); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
});
app.MapGet("/darkfactory/projects/{projectId}/summary", (DarkFactoryService d, string projectId) => Results.Ok(d.Summary(projectId)));
app.MapPut("/darkfactory/projects/{projectId}/policy", (DarkFactoryService d, string projectId, DarkPolicyRequest req) =>
{
    try { return Results.Ok(d.UpdatePolicy(projectId, req)); }
    catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
});
// The stage filter is read in the wire's snake_case (needs_review) as well as the member name.
app.MapGet("/darkfactory/projects/{projectId}/specs", (DarkFactoryService d, string projectId, string? stage) =>
    stage is null ? Results.Ok(d.Specs(projectId))
    : Enum.TryParse<SpecStage>(stage.Replace("_", ""), true, out var parsed) ? Results.Ok(d.Specs(projectId, parsed))
    : Results.BadRequest(new { error = $"Unknown stage '{stage}'." }));
app.MapPost("/darkfactory/projects/{projectId}/specs", (DarkFactoryService d, string projectId, DarkSpecFileRequest req) =>
{
    if (string.IsNullOrWhiteSpace(req.Title)) return Results.BadRequest(new { error = "A spec needs a title." });
    return Results.Ok(d.FileSpec(projectId, req.Title, req.Brief ?? "", req.Priority, autonomy: req.Autonomy));
});
app.MapGet("/darkfactory/specs/{specId}/events", (DarkFactoryService d, string specId) => Results.Ok(d.SpecEvents(specId)));

// Live sessions: the bounded tail + watermark of a managed step's on-disk transcript,
// for operator observation in the spec detail. The receipts column stays the source
// of truth; this is the live view while a step holds.
app.MapGet("/darkfactory/specs/{specId}/live", (DarkFactoryLive live, string specId) => Results.Ok(live.Snapshot(specId)));
app.MapGet("/darkfactory/projects/{projectId}/live", (DarkFactoryService d, DarkFactoryLive live, string projectId) =>
    Results.Ok(live.Infos(d.Specs(projectId).Select(s => s.Id))));

// Operator decisions on an escalated spec — the background machine pauses on escalation and
// never resolves it itself. Reject abandons the spec.
app.MapPost("/darkfactory/specs/{specId}/approve", (DarkFactoryService d, string specId, DarkSpecDecisionRequest? req) =>
{
    try { return Results.Ok(d.ResolveEscalation(specId, approved: true, req?.Notes)); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
});
app.MapPost("/darkfactory/specs/{specId}/decline", (DarkFactoryService d, string specId, DarkSpecDecisionRequest? req) =>
{
    try { return Results.Ok(d.ResolveEscalation(specId, approved: false, req?.Notes)); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
});
// A step already running on the spec would write its stage over the rejection, so that is 409 too.
app.MapPost("/darkfactory/specs/{specId}/reject", (DarkFactoryService d, DarkFactoryLive live, string specId, DarkSpecDecisionRequest? req) =>
    live.IsRunning(specId) ? Results.Conflict(new { error = "A step is running on this spec right now. Wait for it to finish, or disarm the line to stop the shift." })
        : Results.Ok(d.RejectSpec(specId, req?.Notes)));

// Operator stop short of archiving. A step already running on the spec cannot be
// interrupted from here — the honest answer is 409.
app.MapPost("/darkfactory/specs/{specId}/hold", (DarkFactoryService d, DarkFactoryLive live, string specId, DarkSpecDecisionRequest? req) =>
{
    try
    {
        // A spec with a step in progress cannot be held; the running check comes before HoldSpec
        // so nothing is changed.
        if (live.IsRunning(specId))
            return Results.Conflict(new { error = "A step is running on this spec right now. Wait for it to finish, or disarm the line to stop the shift." });
        return Results.Ok(d.HoldSpec(specId, req?.Notes));
    }
    catch (KeyNotFoundException) { return Results.NotFound(); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
});

// Check now: a supervised check outside the tick cadence, dispatched in the
// background and acknowledged with 202 (409 if the spec cannot be checked).
app.MapPost("/darkfactory/specs/{specId}/check", (DarkFactoryEngine e, DarkFactoryService d, string specId) =>
{
    try
    {
        // RequireCheckable throws in the request thread, so 404 and 409 come back synchronously.
        // Only the check itself runs detached.
        d.RequireCheckable(specId);
        // The detached check is not tied to the request's cancellation token, so it keeps running
        // after the response is sent; failures are only logged.
        _ = Task.Run(async () =>
        {
            try { await e.RunCheckNowAsync(specId); }
            catch (Exception ex) { app.Logger.LogError(ex, "Manual check ended for spec {SpecId}", specId); }
        });
        return Results.Accepted();
    }
    catch (KeyNotFoundException) { return Results.NotFound(); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
});

// Manual deploy: runs the declared command (409 on undeclared command or in-flight job).
app.MapPost("/darkfactory/specs/{specId}/deploy", async (DarkFactoryEngine e, string specId, CancellationToken ct) =>
{
    try { return Results.Ok(await e.DeployAsync(specId, ct)); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
});

// Guidance and holdouts.
app.MapGet("/darkfactory/projects/{projectId}/guidance", (DarkFactoryService d, string projectId) => Results.Ok(d.ReadGuidance(projectId)));
app.MapPut("/darkfactory/projects/{projectId}/guidance", (DarkFactoryService d, string projectId, DarkGuidanceWriteRequest req) =>
{
    try { return Results.Ok(d.WriteGuidance(projectId, req.File, req.Content)); }
    catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
});
app.MapGet("/darkfactory/projects/{projectId}/holdouts", (DarkFactoryService d, string projectId) => Results.Ok(d.Holdouts(projectId)));
app.MapPost("/darkfactory/projects/{projectId}/holdouts", (DarkFactoryService d, string projectId, DarkHoldoutRequest req) => Results.Ok(d.AddHoldout(projectId, req.Title, req.Content)));
app.MapPut("/darkfactory/holdouts/{holdoutId}", (DarkFactoryService d, string holdoutId, DarkHoldoutRequest req) => Results.Ok(d.UpdateHoldout(holdoutId, req.Title, req.Content)));
app.MapDelete("/darkfactory/holdouts/{holdoutId}", (DarkFactoryService d, string holdoutId) => d.RemoveHoldout(holdoutId) ? Results.NoContent() : Results.NotFound());

// Readiness and supervision. /prove is gated on a clean worktree by
// the service layer — the latest gate proof must always describe a commit the
// repo actually holds.
app.MapGet("/darkfactory/projects/{projectId}/readiness", async (DarkFactoryService d, string projectId, CancellationToken ct) =>
{
    return Results.Ok(await d.ReadinessAsync(projectId, ct));
});
app.MapPost("/darkfactory/projects/{projectId}/gate/prove", async (DarkFactoryService d, string projectId, CancellationToken ct) =>
{
    try { return Results.Ok(await d.ProveGateAsync(projectId, ct)); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
});
app.MapPost("/darkfactory/projects/{projectId}/arm", async (DarkFactoryService d, string projectId, DarkArmRequest req, CancellationToken ct) =>
{
    try { return Results.Ok(await d.SetArmedAsync(projectId, req.Armed, req.Force, ct)); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
});

// The shift grid: live and recent shifts, and the manual trigger.
app.MapGet("/darkfactory/projects/{projectId}/shifts", (DarkFactoryService d, string projectId) => Results.Ok(d.Shifts(projectId)));
// Run a shift NOW — but only behind the readiness board. A rehearsal runs the whole
// shift, is graded, and moves nothing to the branch.
app.MapPost("/darkfactory/projects/{projectId}/shifts/run", async (DarkFactoryEngine e, DarkFactoryService d, string projectId, DarkRunShiftRequest? req, CancellationToken ct) =>
{
    // The stop marker is captured before the readiness await. If it changes during that await, a
    // stop arrived while readiness was being checked and the shift must not start.
    var startIntent = new DarkShiftStartIntent(d.RequirePolicy(projectId).StopRequestedAt);
    var readiness = await d.ReadinessAsync(projectId, ct);
    if (!readiness.Ready)
        return Results.Conflict(new
        {
            error = "The factory is not ready: " + string.Join("; ",
                readiness.Checks.Where(c => !c.Passed).Select(c => $"{c.Label} — {c.Detail}")),
        });
    var current = d.RequirePolicy(projectId).StopRequestedAt;
    // Compares the marker before and after the readiness await. Any change, including one from
    // null to a value, means a newer stop request and returns 409.
    if (current != startIntent.StopRequestedAt)
        return Results.Conflict(new { error = "A newer stop request superseded startup. Run again when ready." });

    // The shift leases the project and holds it across per-item awaits, so it runs
    // detached — acknowledged with 202 and observed by polling /shifts.
    _ = Task.Run(() =>
    {
        return e.RunShiftAsync(
            projectId,
            req?.Rehearsal == true ? ShiftTrigger.Rehearsal : ShiftTrigger.Manual,
            startIntent: startIntent);
    });
    return Results.Accepted();
});

// Publish to the target: the git card — one draft-and-edit commit per
// press, never auto-pushed.
app.MapGet("/darkfactory/projects/{projectId}/repo/pending", async (RepoCommitService c, string projectId, CancellationToken ct) =>
{
    try { return Results.Ok(await c.PendingAsync(projectId, ct)); }
    catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
});
app.MapPost("/darkfactory/projects/{projectId}/repo/draft-message", async (RepoCommitService c, string projectId, CancellationToken ct) =>
{
    try { return Results.Ok(await c.DraftAsync(projectId, ct)); }
    catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
});
app.MapPost("/darkfactory/projects/{projectId}/repo/commit", async (RepoCommitService c, string projectId, RepoCommitRequest req, CancellationToken ct) =>
{
    try { return Results.Ok(await c.CommitAsync(projectId, req.Message, ct)); }
    catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
});

// GitHub integration: connection status, overview and sync per workspace.
app.MapGet("/connections/github/status", async (IGitHubService gh, CancellationToken ct) => Results.Ok(await gh.StatusAsync(ct)));
app.MapGet("/connections/github/{workspaceId}", async (GitHubConnectionService c, string workspaceId, string? repoPath, CancellationToken ct) =>
    Results.Ok(await c.OverviewAsync(workspaceId, repoPath, ct)));
app.MapPut("/connections/github/{workspaceId}", (GitHubConnectionService c, string workspaceId, GitHubConnectRequest req) =>
{
    try { return Results.Ok(c.Upsert(req with { WorkspaceId = workspaceId })); } catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
});
app.MapDelete("/connections/github/{workspaceId}", (GitHubConnectionService c, string workspaceId) =>
    c.Disconnect(workspaceId) ? Results.Ok() : Results.NotFound());
app.MapPost("/connections/github/{workspaceId}/sync", async (GitHubConnectionService c, string workspaceId, CancellationToken ct) => Results.Ok(await c.SyncAsync(workspaceId, ct)));

// Solo is a separately governed work lane inside this same sidecar: it provisions
// isolated repositories and agent terminals without entering Crew's coordinator.
app.MapPost("/solo/lanes", async (SoloLaneCoordinator solo, ProvisionLaneRequest req, CancellationToken ct) =>
{
    string validatedPath;
    try { validatedPath = RepoPathGuard.Validate(req.RepoPath); }
    catch (RepoPathGuard.InvalidRepoPathException ex) { return Results.BadRequest(new { error = ex.Message }); }
    // Validate returns null, without throwing, for a blank path. A Solo lane needs a path, so null
    // is rejected here.
    if (validatedPath is null) return Results.BadRequest(new { error = "repoPath is required for a Solo lane." });
    return Results.Ok(await solo.ProvisionAsync(req.WorkspaceId, req.TerminalId, validatedPath, req.BaseBranch, req.CheckCommand,
        req.IsAgentLane, ct, req.SlotId, req.Resume));
});
app.MapPost("/solo/lanes/{id}/observe", async (SoloLaneCoordinator solo, SoloLaneService lanes, string id, CancellationToken ct) =>
    lanes.Get(id) is null ? Results.NotFound() : Results.Ok(await solo.ObserveLaneAsync(id, ct)));
app.MapGet("/solo/lanes/{id}/diff", async (SoloLaneCoordinator solo, SoloLaneService lanes, string id, CancellationToken ct) =>
{
    if (lanes.Get(id) is null) return Results.NotFound();
    var diff = await solo.DiffAsync(id, ct);
    return Results.Ok(new { diff });
});
app.MapPost("/solo/lanes/{id}/discard", async (SoloLaneCoordinator solo, string id, CancellationToken ct) =>
{
    await solo.DiscardAsync(id, ct); return Results.Ok();
});
app.MapPost("/solo/lanes/{id}/keep-branch", async (SoloLaneCoordinator solo, string id, CancellationToken ct) =>
{
    await solo.KeepBranchAsync(id, ct); return Results.Ok();
});
app.MapGet("/solo/lanes/{id}", (SoloLaneService lanes, string id) => lanes.Get(id) is { } l ? Results.Ok(l) : Results.NotFound());
app.MapGet("/solo/workspaces/{workspaceId}/lanes", (SoloLaneService lanes, string workspaceId) => Results.Ok(lanes.ByWorkspace(workspaceId)));
app.MapPost("/solo/terminals/{terminalId}/teardown", async (SoloLaneCoordinator solo, string terminalId, CancellationToken ct) =>
{
    await solo.TeardownTerminalAsync(terminalId, ct); return Results.Ok();
});
app.MapPost("/solo/workspaces/{workspaceId}/teardown", async (SoloLaneCoordinator solo, string workspaceId, CancellationToken ct) =>
{
    await solo.TeardownWorkspaceAsync(workspaceId, ct); return Results.Ok();
});

// Startup reconciliation: the host sends the terminal ids that are actually alive
// (one per workspace); any live solo lane not in that set is orphaned and torn down.
app.MapPost("/solo/reconcile", async (SoloLaneCoordinator solo, ReconcileRequest req, CancellationToken ct) =>
{
    // A missing Live list becomes an empty map. Which lanes that then sweeps is decided in
    // ReconcileAsync.
    var aliveByWorkspace = (req.Live ?? [])
        .ToDictionary(w => w.WorkspaceId, w => new HashSet<string>((w.TerminalIds ?? []).Concat(w.SlotIds ?? [])));
    var swept = await solo.ReconcileAsync(aliveByWorkspace, ct);
    return Results.Ok(new { swept });
});

app.MapDefaultEndpoints();

// With dynamic port binding (--urls http://127.0.0.1:0), the concrete address isn't known
// until the server has started. Once it has, publish it to a well-known file so the desktop
// shell can discover a sidecar that is already running, instead of orphaning it by launching
// a second one (the underlying cause of stale services holding open ports).
app.Lifetime.ApplicationStarted.Register(() =>
{
    try
    {
        var addresses = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?.Addresses;
        var url = addresses?.FirstOrDefault(a => a.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) ?? addresses?.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(url)) return;
        url = url.Replace("://[::]", "://127.0.0.1").Replace("://0.0.0.0", "://127.0.0.1")
                 .Replace("://+", "://127.0.0.1").Replace("://localhost", "://127.0.0.1").TrimEnd('/');
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MiviRen");
        Directory.CreateDirectory(dir);
        // The process id and write time are written with the URL so a reader can tell whether the
        // file still belongs to a running sidecar.
        File.WriteAllText(Path.Combine(dir, "endpoint.json"),
            JsonSerializer.Serialize(new { baseUrl = url, pid = Environment.ProcessId, writtenAt = DateTimeOffset.UtcNow }));
        app.Logger.LogInformation("Published sidecar endpoint {Url} for discovery.", url);
    }
    catch (Exception ex) { app.Logger.LogDebug(ex, "Could not publish the sidecar endpoint (ignored)."); }
});

app.Run();

// Converts the API's team payload (MiviRen.Host.TeamMemberDto) to the coordinator's
// input record; a missing prompt falls back to the system prompt.
public partial class Program
{
    /// <summary>
    /// A null team stays null. A missing prompt falls back to the system prompt, the same mapping
    /// /launches uses inline.
    /// </summary>
    internal static IReadOnlyList<MiviRen.Coordination.TeamMemberSpec>? ToCoordinationTeam(IReadOnlyList<TeamMemberDto>? team)
        => team?.Select(m => new MiviRen.Coordination.TeamMemberSpec(m.Role, m.Name, m.Provider, m.Model, m.Prompt ?? m.SystemPrompt)).ToList();
}
