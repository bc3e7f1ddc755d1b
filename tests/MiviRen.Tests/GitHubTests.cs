/*
 * Exercises the sidecar's GitHub connection over HTTP, with the stubs directory put ahead of PATH
 * so the gh it runs comes from there and keeps its state in a fresh temporary directory named by
 * GH_STUB_STATE. Each test builds its own Sidecar through App(), seeds issue or pull request files
 * with State, and then calls routes; pollers are ticked directly through PollOnce rather than
 * waited on. The constructor sets GH_STUB_STATE before any Sidecar exists, and Dispose puts PATH
 * back and clears the variable, because both are process-wide.
 */
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MiviRen.Host;
using MiviRen.Tests.Support;

namespace MiviRen.Tests;

/// <summary>Job 27: the GitHub link, driven through the gh stand-in of stubs/ (its state in GH_STUB_STATE).</summary>
public sealed class GitHubTests : IDisposable
{
    /// <summary>
    /// PATH as it was when this instance was created; App() appends it after the stubs folder and
    /// Dispose writes it back.
    /// </summary>
    readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    /// <summary>
    /// Root of the gh state for this test: State() writes repos/acme/widgets/... under it, and the
    /// PR test reads back the pull request file written there.
    /// </summary>
    readonly string _gh = TempDir.Create("gh");

    public GitHubTests() => Environment.SetEnvironmentVariable("GH_STUB_STATE", _gh);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("GH_STUB_STATE", null);
    }

    /// <summary>
    /// CallerFilePath supplies this source file's own path at compile time, so
    /// tests/MiviRen.Tests/GitHubTests.cs resolves through "..", ".." to a stubs folder beside
    /// tests, whatever the working directory is.
    /// </summary>
    static string Stubs([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "stubs"));

    /// <summary>
    /// Stubs come first so their gh is found before any installed one; if PATH was unset, the
    /// result ends in a bare separator.
    /// </summary>
    Sidecar App() => new(path: Stubs() + Path.PathSeparator + _path);

    /// <summary>
    /// A missing node throws, so a response without the expected field fails the test at once.
    /// </summary>
    static string S(JsonNode? node) => node!.GetValue<string>();

    /// <summary>A repository whose origin names acme/widgets on GitHub; pushes go to a local bare repository.</summary>
    static TempRepo GitHubRepo()
    {
        var repo = new TempRepo();
        var bare = TempDir.Create("bare");
        // The bare repository lives outside the working repo and only receives pushes.
        repo.Git("init", "-q", "--bare", bare);
        repo.Git("remote", "add", "origin", "https://github.com/acme/widgets.git");
        // Fetch URL and push URL differ: slug detection reads the GitHub URL and finds
        // acme/widgets, while git push writes to the local bare repository.
        repo.Git("remote", "set-url", "--push", "origin", bare);
        return repo;
    }

    /// <summary>Writes a file of the stand-in's state for acme/widgets.</summary>
    void State(string file, string json)
    {
        var path = Path.Combine(_gh, "repos", "acme", "widgets", file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }

    /// <summary>One tick of a poller, instead of waiting out its startup delay and interval.</summary>
    static Task PollOnce<T>(Sidecar app) where T : IHostedService =>
        (Task)typeof(T).GetMethod("PollOnceAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(app.Services.GetServices<IHostedService>().OfType<T>().Single(), [CancellationToken.None])!;

    /// <summary>
    /// Creates a solo launch with a mission, starts it, and polls the mission until it reaches
    /// awaiting_operator, returning the mission id for create-pr calls.
    /// </summary>
    static async Task<string> AwaitingMission(Sidecar app, TempRepo repo)
    {
        var created = await app.Post("/launches", new { workspaceId = "ws", presetId = "preset.solo", repoPath = repo.Path,
            mission = new { title = "Add a greeting", brief = "Add hello.txt" } });
        await app.Post($"/launches/{S(created["launch"]!["id"])}/start");
        var id = S(created["mission"]!["id"]);
        await Sidecar.Until(() => app.Get($"/missions/{id}"), m => S(m["mission"]!["status"]) == "awaiting_operator");
        return id;
    }

    [Fact]
    public async Task Connect_then_poller_and_sync_import_labelled_open_issues_once()
    {
        using var app = App();
        var repo = GitHubRepo();
        // Seeds four issues: 1 and 3 are open with the vellera label, 2 is open without it, and 4
        // is closed, so the label filter yields 1 and 3 and no filter yields three.
        State("issues/1.json", """{"title": "Fix login", "body": "Login breaks", "labels": ["vellera", "p1"]}""");
        State("issues/2.json", """{"title": "Docs typo", "labels": ["docs"]}""");
        State("issues/3.json", """{"title": "Add export", "labels": ["vellera"]}""");
        State("issues/4.json", """{"title": "Old", "state": "CLOSED", "labels": ["vellera"]}""");
        var status = await app.Get("/connections/github/status");
        Assert.Equal((true, true, "stub-user"), (status["installed"]!.GetValue<bool>(), status["signedIn"]!.GetValue<bool>(), S(status["user"])));
        // The ws-dark project in workspace ws is where imported issues land as specs.
        await app.Post("/darkfactory/projects/ws-dark", new { workspaceId = "ws", name = "widgets", repoPath = repo.Path, targetBranch = "main", posture = "balanced" });

        // A slug that isn't owner/name is refused before anything is saved.
        await app.Put("/connections/github/ws", new { slug = "not a slug" }, HttpStatusCode.BadRequest);
        await app.Put("/connections/github/ws", new { repoPath = repo.Path, slug = "acme/widgets", importIssues = true, issueLabels = new[] { "vellera" }, importLimit = 1 });
        // With importLimit 1 the tick imports one issue; the sync that follows lists only that
        // same issue and counts it as skipped, giving (0, 1).
        await PollOnce<GitHubIssuePoller>(app);
        var sync = await app.Post("/connections/github/ws/sync");
        Assert.Equal((0, 1), (sync["imported"]!.GetValue<int>(), sync["skipped"]!.GetValue<int>()));
        // Raising the limit lists issues 1 and 3: 1 is skipped and 3 is imported, giving (1, 1);
        // issue 2 staying out shows the label filter from the earlier PUT is kept when this body
        // omits it.
        await app.Put("/connections/github/ws", new { slug = "acme/widgets", importLimit = 10 });
        sync = await app.Post("/connections/github/ws/sync");
        Assert.Equal((1, 1), (sync["imported"]!.GetValue<int>(), sync["skipped"]!.GetValue<int>()));
        // A null label list, which the signature allows, lists every open issue.
        var (open, error) = await app.Services.GetRequiredService<MiviRen.Services.IGitHubService>().ListIssuesAsync(repo.Path, "acme/widgets", null, 10);
        // An empty error string means success; the closed issue 4 is not listed.
        Assert.Equal(("", 3), (error, open.Count));

        var specs = (await app.Get("/darkfactory/projects/ws-dark/specs")).AsArray();
        Assert.Equal(["Fix login:1:1", "Add export:3:2"], specs.Select(s => $"{S(s!["title"])}:{S(s["sourceRef"])}:{s["priority"]}"));
        var overview = await app.Get("/connections/github/ws");
        // importedTotal adds both runs: one from the poller tick plus one from the second sync.
        Assert.Equal(("acme/widgets", 2), (S(overview["detectedSlug"]), overview["connection"]!["importedTotal"]!.GetValue<int>()));
        await app.Send(HttpMethod.Delete, "/connections/github/ws");
        // The connection is gone after the first DELETE, so the second answers 404.
        await app.Send(HttpMethod.Delete, "/connections/github/ws", expect: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task A_PR_opened_for_a_mission_and_merged_on_GitHub_is_reflected_by_the_poller()
    {
        using var app = App();
        var id = await AwaitingMission(app, GitHubRepo());
        // With the GitHub origin, create-pr goes through gh and gets pull request number 1.
        var pr = (await app.Post($"/missions/{id}/create-pr"))["pullRequests"]![0]!;
        Assert.Equal(("open", "github", "https://github.com/acme/widgets/pull/1"), (S(pr["status"]), S(pr["provider"]), S(pr["prUrl"])));

        // Rewrites the saved pull request file, replacing its OPEN state with MERGED, as if it had
        // been merged on GitHub.
        State("pulls/1.json", File.ReadAllText(Path.Combine(_gh, "repos", "acme", "widgets", "pulls", "1.json")).Replace("\"OPEN\"", "\"MERGED\""));
        // One tick is enough for the poller to move both the pull request and its mission to
        // merged.
        await PollOnce<PrStatusPoller>(app);
        var mission = await app.Get($"/missions/{id}");
        Assert.Equal(("merged", "merged"), (S(mission["mission"]!["status"]), S(mission["pullRequests"]![0]!["status"])));
    }

    [Fact]
    public async Task Status_tells_gh_missing_from_signed_out()
    {
        // A PATH holding only an empty directory finds no gh, so installed and signedIn are both
        // false; this app is disposed before the next is built.
        using (var app = new Sidecar(path: TempDir.Create("nopath")))
        {
            var missing = await app.Get("/connections/github/status");
            Assert.Equal((false, false), (missing["installed"]!.GetValue<bool>(), missing["signedIn"]!.GetValue<bool>()));
        }
        // auth.json at the state root reporting loggedIn false keeps gh installed but signed out.
        File.WriteAllText(Path.Combine(_gh, "auth.json"), """{"loggedIn": false}""");
        using var signedOut = App();
        var status = await signedOut.Get("/connections/github/status");
        Assert.Equal((true, false), (status["installed"]!.GetValue<bool>(), status["signedIn"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task Without_a_slug_nothing_is_detected_and_the_PR_stays_local()
    {
        using var app = App();
        // A plain TempRepo has no GitHub origin remote, unlike GitHubRepo().
        var repo = new TempRepo();
        // The repoPath query asks for detection without a saved connection; it is escaped because
        // temp paths contain separators.
        var overview = await app.Get($"/connections/github/ws?repoPath={Uri.EscapeDataString(repo.Path)}");
        Assert.Null(overview["detectedSlug"]);
        var id = await AwaitingMission(app, repo);
        var pr = (await app.Post($"/missions/{id}/create-pr"))["pullRequests"]![0]!;
        // Without a slug the pull request stays local, with status manual and no URL.
        Assert.Equal(("manual", "local", null), (S(pr["status"]), S(pr["provider"]), pr["prUrl"]));
    }
}
