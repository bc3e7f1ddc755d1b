/*
 * Supplies the fixed set of five launch presets and a check that a preset's mode agrees with its
 * swarm coordinator flag. All builds a fresh list on each call, with one record per preset id
 * constant, and only the Build a Team preset carries a role template: the JSON list of four roles
 * with their system prompts. PresetValidator.IsValid reports the first broken rule through its out
 * parameter, and Validate turns that result into an exception.
 */
using MiviRen.Models;

namespace MiviRen.Presets
{
    /// <summary>
    /// The launch presets shown on the Workspace launch panel.
    ///
    /// Each preset maps to one launch mode:
    ///   - Simple Workspace: opens the repo + a terminal grid, no mission, no team.
    ///   - Solo Agent: one worker session, no swarm.
    ///   - Parallel Attempts: several isolated attempts, each in its own worktree.
    ///   - Build a Team: full Director / Builder / Reviewer / Tester pipeline.
    ///   - Review Changes: reviewer-focused session against the current work.
    /// </summary>
    public static class DefaultPresets
    {
        /// <summary>
        /// These ids are stable; each is the Id of one entry in All, and a launch record keeps the
        /// chosen preset's Id as its PresetId.
        /// </summary>
        public const string Simple = "preset.simple";
        public const string Solo = "preset.solo";
        public const string Parallel = "preset.parallel";
        public const string Team = "preset.team";
        public const string Review = "preset.review";

        /// <summary>
        /// Returns new LaunchPreset objects on each call, so editing one does not change what the
        /// next call returns. Only Simple skips the task, only Team uses the swarm coordinator,
        /// Simple and Review create no worktrees, and Parallel and Team require human approval.
        /// Every entry passes PresetValidator.
        /// </summary>
        public static IReadOnlyList<LaunchPreset> All()
        {
            // Every preset gets the Unix epoch as both CreatedAt and UpdatedAt, so two calls
            // produce records with identical timestamps rather than the time of the call.
            var epoch = DateTimeOffset.UnixEpoch;
            return new List<LaunchPreset>
            {
                new()
                {
                    Id = Simple,
                    Name = "Simple Workspace",
                    Description = "Open the repo and a terminal grid. Plain manual terminals — no mission, no team.",
                    Mode = LaunchMode.Simple,
                    CreatesTask = false,
                    UsesSwarmCoordinator = false,
                    CreatesWorktrees = false,
                    RequiresHumanApproval = false,
                    CreatedAt = epoch, UpdatedAt = epoch,
                },
                new()
                {
                    Id = Solo,
                    Name = "Solo Agent",
                    Description = "Launch one agent session for a mission. No swarm roles.",
                    Mode = LaunchMode.SoloAgent,
                    CreatesTask = true,
                    UsesSwarmCoordinator = false,
                    CreatesWorktrees = true,
                    RequiresHumanApproval = false,
                    CreatedAt = epoch, UpdatedAt = epoch,
                },
                new()
                {
                    Id = Parallel,
                    Name = "Parallel Attempts",
                    Description = "Run multiple isolated attempts in their own worktrees and compare them. You choose what to keep.",
                    Mode = LaunchMode.ParallelAttempts,
                    CreatesTask = true,
                    UsesSwarmCoordinator = false,
                    CreatesWorktrees = true,
                    RequiresHumanApproval = true,
                    CreatedAt = epoch, UpdatedAt = epoch,
                },
                new()
                {
                    Id = Team,
                    Name = "Build a Team",
                    Description = "Coordinated team: Director, Builder, Reviewer, Tester — with messages, gates, and final operator approval.",
                    Mode = LaunchMode.Swarm,
                    CreatesTask = true,
                    UsesSwarmCoordinator = true,
                    CreatesWorktrees = true,
                    RequiresHumanApproval = true,
                    RoleTemplateJson = TeamRoles,
                    CreatedAt = epoch, UpdatedAt = epoch,
                },
                new()
                {
                    Id = Review,
                    Name = "Review Changes",
                    Description = "Launch a reviewer-focused session against the current changes. No swarm roles in V1.",
                    Mode = LaunchMode.Review,
                    CreatesTask = true,
                    UsesSwarmCoordinator = false,
                    CreatesWorktrees = false,
                    RequiresHumanApproval = false,
                    CreatedAt = epoch, UpdatedAt = epoch,
                },
            };
        }

        // The team role template for "Build a Team".
        // Kept as a JSON literal so the preset can carry it through the store.
        private const string TeamRoles = """
[
  { "role": "director",     "name": "Director",     "systemPrompt": "You are the Director. Plan the work, assign the Builder, request review and tests, and prepare the mission for operator approval. You never merge." },
  { "role": "builder",  "name": "Builder",  "systemPrompt": "You are the Builder. Implement the plan inside your assigned worktree only. Produce a summary and a diff, then mark the patch ready." },
  { "role": "reviewer", "name": "Reviewer", "systemPrompt": "You are the Reviewer. Inspect the Builder's diff and produce a structured review: pass, fail, or needs changes, with risks and required changes." },
  { "role": "tester",   "name": "Tester",   "systemPrompt": "You are the Tester. Run the configured test command against the Builder's work and report pass or fail with output." }
]
""";
    }

    /// <summary>
    /// Validation for preset records: a preset's mode and its swarm coordinator flag must agree.
    /// </summary>
    public static class PresetValidator
    {
        /// <summary>
        /// Checks only two rules. SoloAgent, ParallelAttempts and Review presets pass whatever
        /// their UsesSwarmCoordinator value, and the other flags are never inspected. On failure
        /// error holds a message and the result is false; on success error is null.
        /// </summary>
        public static bool IsValid(LaunchPreset p, out string? error)
        {
            // A preset has one mode, so at most one of these two rules can fail for it.
            if (p.Mode == LaunchMode.Swarm && !p.UsesSwarmCoordinator)
            {
                error = "A swarm-mode preset must set UsesSwarmCoordinator = true.";
                return false;
            }
            if (p.Mode == LaunchMode.Simple && p.UsesSwarmCoordinator)
            {
                error = "A simple-mode preset must not use the swarm coordinator.";
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Throwing form of IsValid. The exception message is the same text IsValid returns, e.g.
        /// the swarm-mode message for a Swarm preset whose UsesSwarmCoordinator is false.
        /// </summary>
        public static void Validate(LaunchPreset p)
        {
            if (!IsValid(p, out var err)) throw new InvalidOperationException(err);
        }
    }
}
