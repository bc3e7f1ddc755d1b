/*
 * Picks one verification command for a repository by probing in a fixed order: wrapper scripts, a
 * root package.json, .NET solutions or projects, Cargo, Go, pytest configuration, then a single
 * nested package.json. The first match wins and comes back as a Gate holding the command, its
 * source, a summary and, for wrapper scripts, a protected path. Wrapper text and npm scripts are
 * screened by UnsafeCommands, and npm scripts also by the recursive Safe check in NodeGate.
 * Guidance and Holdouts return fixed markdown documents and validator prompts.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MiviRen.Host;

internal static class DarkFactorySetup
{
    public const long DefaultShiftTokens = 400_000;
    public const long DefaultTotalTokens = 2_000_000;

    /// <summary>
    /// Returns Missing, with an empty command and a reason, when nothing qualifies or when an IO,
    /// permission, JSON or argument error occurs. Later probes run only when earlier ones fail to
    /// produce a gate.
    /// </summary>
    public static Gate DetectGate(string repoPath)
    {
        try
        {
            if (!Directory.Exists(repoPath)) return Missing("The repository folder is unavailable.");
            // Wrappers are tried in the listed order, and only the ones for the current OS are
            // considered.
            string[] wrappers = OperatingSystem.IsWindows()
                ? ["scripts/factory-gate.cmd", "scripts/factory-gate.bat", "factory-gate.cmd"]
                : ["scripts/factory-gate.sh", "factory-gate.sh"];
            foreach (string relative in wrappers)
            {
                string file = Path.Combine(repoPath, relative);
                if (!File.Exists(file)) continue;
                string text = File.ReadAllText(file);
                // Drops lines starting with REM, :: or # before scanning. A word in a comment then
                // neither qualifies a wrapper nor rejects it; Trim also strips a trailing carriage
                // return from CRLF lines.
                string commands = string.Join("\n", text.Split('\n').Where(line => !Regex.IsMatch(line.Trim(), @"^(?:REM\b|::|#)", RegexOptions.IgnoreCase)));
                // A wrapper needs both no banned command and at least one whole word test, build,
                // check, lint or tsc. Otherwise the next wrapper is tried.
                if (!UnsafeCommands(commands) && Regex.IsMatch(commands, @"\b(test|build|check|lint|tsc)\b", RegexOptions.IgnoreCase))
                {
                    // On Windows the path gets backslashes and a call prefix; elsewhere it runs
                    // through sh with POSIX quoting.
                    string command = OperatingSystem.IsWindows() ? $"call \"{relative.Replace('/', '\\')}\"" : $"sh {Quote(relative)}";
                    // The wrapper path is also passed as ProtectedPath.
                    return new Gate(command, relative, "Repository verification script selected. Run verifies it before starting the factory.", relative);
                }
            }
            string packageFile = Path.Combine(repoPath, "package.json");
            if (File.Exists(packageFile))
            {
                // A root package.json without usable scripts returns null here, and detection
                // continues with .NET and later probes.
                Gate? package = NodeGate(repoPath, ".");
                if (package is not null) return package;
            }
            // Only top-level files are searched, and every .slnx sorts ahead of any .sln. For
            // example, with A.sln and B.slnx present, B.slnx is chosen.
            string? solution = Directory.EnumerateFiles(repoPath, "*.slnx").OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Concat(Directory.EnumerateFiles(repoPath, "*.sln").OrderBy(p => p, StringComparer.OrdinalIgnoreCase)).FirstOrDefault();
            if (solution is not null)
            {
                string rel = Path.GetFileName(solution);
                // Names with characters outside PortablePath are never put into a command; the
                // user is asked to configure one instead.
                if (!PortablePath(rel)) return Missing("Set a verification command for this solution in Settings.");
                return new Gate($"dotnet test {Quote(rel)} --nologo", rel, ".NET solution tests selected, including build and dependency restore. Starter holdouts add independent behavior review.");
            }
            string? project = Directory.EnumerateFiles(repoPath, "*.csproj").OrderBy(p => p).FirstOrDefault();
            if (project is not null)
            {
                string rel = Path.GetFileName(project);
                if (!PortablePath(rel)) return Missing("Set a verification command for this project in Settings.");
                // Chooses test over build by a text match on an IsTestProject true element or a
                // Microsoft.NET.Test.Sdk reference.
                bool isTestProject = Regex.IsMatch(File.ReadAllText(project), @"(?:IsTestProject>\s*true|Microsoft\.NET\.Test\.Sdk)", RegexOptions.IgnoreCase);
                return new Gate($"dotnet {(isTestProject ? "test" : "build")} {Quote(rel)} --nologo", rel,
                    isTestProject ? ".NET tests selected with dependency restore." : ".NET build selected. No test project was detected here; starter holdouts provide behavior review.");
            }
            // --locked is added only when Cargo.lock exists, so the lockfile is not rewritten.
            if (File.Exists(Path.Combine(repoPath, "Cargo.toml"))) return new Gate("cargo test" + (File.Exists(Path.Combine(repoPath, "Cargo.lock")) ? " --locked" : ""), "Cargo.toml", "Rust tests selected with dependency restore.");
            if (File.Exists(Path.Combine(repoPath, "go.mod"))) return new Gate("go test ./...", "go.mod", "Go package tests selected with dependency restore.");
            // Any mention of pytest in pyproject.toml counts, not only a tool section.
            if (File.Exists(Path.Combine(repoPath, "pytest.ini")) || (File.Exists(Path.Combine(repoPath, "pyproject.toml")) && File.ReadAllText(Path.Combine(repoPath, "pyproject.toml")).Contains("pytest", StringComparison.OrdinalIgnoreCase))) return new Gate("python -m pytest", "pytest configuration", "Python tests selected. Use the project's Python environment with its dependencies installed.");
            // Take(2) is enough to tell exactly one candidate folder from several. Hidden folders
            // and build or vendor folders are skipped.
            var packages = Directory.EnumerateDirectories(repoPath).Where(p => !Path.GetFileName(p).StartsWith('.') && Path.GetFileName(p) is not ("node_modules" or "vendor" or "target" or "bin" or "obj")).Where(p => File.Exists(Path.Combine(p, "package.json"))).Take(2).ToList();
            // Used only when there is no root package.json. Two or more candidate folders fall
            // through to Missing.
            if (!File.Exists(packageFile) && packages.Count == 1) { Gate? packageGate = NodeGate(packages[0], Path.GetFileName(packages[0])); if (packageGate is not null) return packageGate; }
            return Missing("No supported verification command was found. Set this repository's test or build command in Settings.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return Missing("Repository checks could not be detected. Set the test or build command in Settings."); }
    }

    private static Gate Missing(string reason) => new("", "", reason);

    /// <summary>
    /// Builds an npm command chain from package.json scripts, or returns null when no script passes
    /// Safe, so the caller keeps probing.
    /// </summary>
    private static Gate? NodeGate(string directory, string relative)
    {
        // The relative folder ends up in --prefix and in Source, so it has to pass PortablePath.
        if (!PortablePath(relative)) return null;
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "package.json")));
        if (!document.RootElement.TryGetProperty("scripts", out JsonElement scripts) || scripts.ValueKind != JsonValueKind.Object) return null;
        // Keeps only string-valued scripts, and lookups are case-sensitive.
        Dictionary<string, string> scriptsByName = scripts.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String).ToDictionary(p => p.Name, p => p.Value.GetString() ?? "", StringComparer.Ordinal);
        // Accepts a script only when every &&-separated part is either an npm run reference to
        // another accepted script or an allowlisted tool. visiting is copied for each branch, so
        // "a": "npm run a" is rejected while two references to one shared script are allowed.
        bool Safe(string name, HashSet<string>? visiting = null)
        {
            visiting ??= new();
            // Rejects a name already on the current chain, an unknown name, or a script containing
            // a banned command word.
            if (!visiting.Add(name) || !scriptsByName.TryGetValue(name, out string? value) || UnsafeCommands(value))
                return false;
            // Removing && first means any leftover single & rejects the script. For example, "tsc
            // && eslint ." continues here, while "tsc & eslint" fails, as do shell metacharacters,
            // watch flags and words such as serve or dev.
            if (value.Replace("&&", "").Contains('&') || Regex.IsMatch(value, @"[|;><`$%!^\r\n]|(?:^|\s)(?:--watch(?:\b|=)|-w\b)|\b(?:echo|exit|concurrently|serve|dev)\b", RegexOptions.IgnoreCase))
                return false;
            // Jest accepts the camelCase watchAll spelling; it must be stated
            // explicitly and false so a worker never waits in watch mode.
            if (Regex.IsMatch(value, @"(?:^|\s)--watchAll(?![A-Za-z])(?!=false(?:\s|$))", RegexOptions.IgnoreCase)) return false;
            foreach (string part in value.Split("&&", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                Match reference = Regex.Match(part, "^npm run ([A-Za-z0-9:_-]+)$");
                if (reference.Success)
                {
                    if (!Safe(reference.Groups[1].Value, new(visiting))) return false;
                    continue;
                }
                // Only allow known, non-watch verification tools from lifecycle
                // scripts. A script such as "checkout" must remain an ordinary
                // package command rather than becoming an accepted gate because
                // its text contains the substring "check".
                if (!Regex.IsMatch(part, "^(?:tsc(?:\\s|$)|eslint(?:\\s|$)|biome (?:check|lint)(?:\\s|$)|vitest run(?:\\s|$)|jest(?:\\s|$)|mocha(?:\\s|$)|node --test(?:\\s|$)|vite build(?:\\s|$)|next build(?:\\s|$)|react-scripts (?:build|test)(?:\\s|$))"))
                    return false;
                // react-scripts test must carry --watchAll=false explicitly.
                if (part.StartsWith("react-scripts test") && !part.Contains("--watchAll=false"))
                    return false;
            }
            // An empty script splits into no parts and is rejected here.
            return value.Trim().Length > 0;
        }
        // Only the first acceptable aggregate script is used, on its own.
        string[] aggregates = ["factory:gate", "check", "verify"];
        List<string> selected = [];
        foreach (string name in aggregates)
            if (Safe(name)) { selected.Add(name); break; }
        // Without an aggregate, every acceptable script among typecheck, lint, test and build is
        // kept, in that order.
        if (selected.Count == 0)
            foreach (string name in new[] { "typecheck", "lint", "test", "build" })
                if (Safe(name)) selected.Add(name);
        bool AdditionalTest(string name) => Regex.IsMatch(name, "^test:[A-Za-z0-9:_-]+$") && Safe(name);
        // Up to eight test:* scripts, sorted, are added only when neither plain test nor an
        // aggregate was selected.
        if (!selected.Contains("test") && !selected.Any(n => n is "factory:gate" or "check" or "verify"))
            selected.AddRange(scriptsByName.Keys.Where(AdditionalTest).OrderBy(n => n).Take(8));
        if (selected.Count == 0) return null;
        string npm = OperatingSystem.IsWindows() ? "call npm" : "npm";
        string prefix = relative == "." ? "" : " --prefix " + Quote(relative);
        // Uses npm ci when a lockfile exists. Otherwise it runs install without writing a
        // lockfile.
        string install = File.Exists(Path.Combine(directory, "package-lock.json")) || File.Exists(Path.Combine(directory, "npm-shrinkwrap.json")) ? "ci" : "install --package-lock=false";
        // The install runs first, then each selected script in order. For example, lint and test
        // at the root on Linux give "npm ci --ignore-scripts --no-audit --no-fund && npm
        // --ignore-scripts run 'lint' && npm --ignore-scripts run 'test'".
        IEnumerable<string> commandParts = [$"{npm}{prefix} {install} --ignore-scripts --no-audit --no-fund",
            ..selected.Select(n => $"{npm}{prefix} --ignore-scripts run {Quote(n)}")];
        // For a subfolder, Source becomes something like "web/package.json".
        return new Gate(string.Join(" && ", commandParts), (relative == "." ? "" : relative + "/") + "package.json",
            "Selected " + string.Join(", ", selected) + " from package.json. Dependencies restore automatically; implicit install and pre/post hooks are skipped.");
    }

    /// <summary>
    /// A banned word counts only at the start or after whitespace, ; &amp; | / or \, and only
    /// before whitespace, . : / \ or the end. So "npm publish" matches and "publisher" does not.
    /// </summary>
    private static bool UnsafeCommands(string commands) =>
        Regex.IsMatch(commands, @"(?:^|[\s;&|/\\])(?:deploy|publish|release|claude|codex|ssh|scp|curl|wget)(?:[\s.:/\\]|$)", RegexOptions.IgnoreCase);
    private static bool PortablePath(string value) => Regex.IsMatch(value, @"^[A-Za-z0-9_. /-]+$");
    /// <summary>
    /// POSIX quoting closes the single quote, emits a double-quoted ' and reopens, so it's becomes
    /// 'it'"'"'s'. Windows only wraps the value in double quotes.
    /// </summary>
    private static string Quote(string value) => OperatingSystem.IsWindows() ? $"\"{value}\"" : "'" + value.Replace("'", "'\"'\"'") + "'";

    /// <summary>
    /// Returns three documents keyed by file name, with the project name inserted into CLAUDE.md
    /// and MISSION.md.
    /// </summary>
    public static Dictionary<string, string> Guidance(string projectName) => new()
    {
        ["CLAUDE.md"] = $"""
            # {projectName}: factory guidance
            Inspect the repository's README, manifests, existing tests, and local instructions before changing code.
            Implement the queued task with a bounded, reviewable diff. Preserve the established architecture and public behavior.
            Use existing verification commands. Report what ran and what failed; never claim a check passed without running it.
            These defaults can be edited in Dark Factory settings. Existing repository guidance takes precedence.
            """,
        ["FACTORY_RULES.md"] = """
            # Factory rules
            Work only on the assigned task in its isolated branch. Respect every protected path in the project perimeter.
            Do not disable tests, loosen acceptance criteria, expose credentials, or change delivery policy to make a task pass.
            Keep validation independent from implementation. The validator must inspect the final committed change and report evidence.
            Merge only after the configured gate passes and the task's approval policy is satisfied. Escalate missing credentials,
            destructive operations, and ambiguous requirements that cannot be resolved from the task and repository.
            Deployment follows the operator's delivery setting; a task does not authorize an unrelated release.
            """,
        ["MISSION.md"] = $"""
            # {projectName}: mission
            Complete the operator's queued tasks with measurable acceptance criteria, preserving existing behavior outside each task.
            Use the repository's README and product documentation to understand its users and intended behavior.
            For an empty queue, propose work only when self-prompting is enabled and a concrete repository issue supports it.
            Avoid speculative rewrites, unrelated features, and changes to protected infrastructure.
            """,
    };

    /// <summary>
    /// Yields three fixed outcome and prompt pairs lazily, in declaration order.
    /// </summary>
    public static IEnumerable<(string Outcome, string Prompt)> Holdouts()
    {
        yield return ("The requested outcome works in a fresh session", """
            As an independent validator, derive the primary acceptance scenario from this task and the existing application.
            Starting from a fresh session or clean state, follow the public user/API path affected by the change with realistic
            input. Verify the observable output and resulting state against the task, not the builder's summary. Cite the
            exercised command, test, or inspected path. Mark the result unresolved when the behavior cannot be verified.
            """);
        yield return ("Invalid input and interrupted work remain recoverable", """
            Identify one relevant missing/invalid input or failure at the boundary changed by this task. Exercise or trace it
            independently. Confirm the system reports failure honestly, preserves existing data, and permits a documented retry
            or recovery without duplicating the completed action. Report concrete evidence and any untested assumptions.
            """);
        yield return ("Existing behavior and saved state survive the change", """
            Select an established neighboring user flow or public contract that shares code with the change. Check that it still
            works with existing configuration and, where applicable, previously saved state after a reload/restart. Compare the
            old contract with the proposed diff. A removed assertion or newly permissive test is not evidence of compatibility.
            Identify the specific regression check and block approval on an observed regression.
            """);
    }

    /// <summary>
    /// An empty Command means no gate was found.
    /// </summary>
    internal sealed record Gate(string Command, string Source, string Summary, string? ProtectedPath = null);
}
