/*
 * Turns an artifact's text into a draft work-card plan and tracks that plan through approval or
 * rejection in the store. CreateFromArtifact runs the static BuildFromArtifact, which reads only
 * the artifact, mission and role list. It then hands the result to Create, which stamps an id, the
 * workspace and mission, Draft status and a creation time. Create, Approve and Reject each write
 * to the store before recording a plan event.
 */
using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services
{
    /// <summary>
    /// Builds and stores work-card plans. The default plan is derived entirely from the card's
    /// own content (the artifact's title or first line becomes the objective, the
    /// numbered/bulleted lines become steps, risks and expected files, the swarm roster becomes
    /// the role assignments). No model call is made.
    /// </summary>
    public sealed class WorkCardPlanService
    {
        private readonly IVelleraStore _store;
        private readonly SwarmEventService _events;

        public WorkCardPlanService(IVelleraStore store, SwarmEventService events)
        {
            _store = store;
            _events = events;
        }

        public WorkCardPlan CreateFromArtifact(Mission mission, Artifact artifact, IReadOnlyList<AgentRole> roles)
        {
            var plan = BuildFromArtifact(mission, artifact, roles);
            return Create(mission.WorkspaceId, mission.Id, plan);
        }

        /// <summary>
        /// Overwrites whatever Id, WorkspaceId, MissionId, Status and CreatedAt the caller set,
        /// then mutates and returns the same instance that was passed in.
        /// </summary>
        public WorkCardPlan Create(string workspaceId, string missionId, WorkCardPlan plan)
        {
            plan.Id = Ids.New("plan");
            plan.WorkspaceId = workspaceId;
            plan.MissionId = missionId;
            plan.Status = PlanStatus.Draft;
            plan.CreatedAt = DateTimeOffset.UtcNow;
            _store.Add(plan);
            _events.Record("plan.created", "Plan drafted: " + plan.Objective,
                workspaceId, null, missionId, null, null, null);
            return plan;
        }

        /// <summary>
        /// Sets Approved and stamps the approver and time, whatever status the plan had before;
        /// Require throws InvalidOperationException for an unknown id.
        /// </summary>
        public WorkCardPlan Approve(string planId, string approvedBy)
        {
            var plan = Require(planId);
            plan.Status = PlanStatus.Approved;
            plan.ApprovedAt = DateTimeOffset.UtcNow;
            plan.ApprovedBy = approvedBy;
            _store.Update(plan);
            _events.Record("plan.approved", "Plan approved by operator.",
                plan.WorkspaceId, null, plan.MissionId, null, null, null);
            return plan;
        }

        /// <summary>
        /// Leaves ApprovedAt and ApprovedBy untouched, so a plan approved earlier keeps those
        /// values after rejection.
        /// </summary>
        public WorkCardPlan Reject(string planId)
        {
            var plan = Require(planId);
            plan.Status = PlanStatus.Rejected;
            _store.Update(plan);
            _events.Record("plan.rejected", "Plan rejected; awaiting revision.",
                plan.WorkspaceId, null, plan.MissionId, null, null, null);
            return plan;
        }

        public IReadOnlyList<WorkCardPlan> ByCard(string missionId) =>
            _store.Query<WorkCardPlan>(p => p.MissionId == missionId);

        /// <summary>
        /// Returns the last plan in the order the store's query yields them, or null when the
        /// mission has no plans.
        /// </summary>
        public WorkCardPlan? Latest(string missionId) => ByCard(missionId).LastOrDefault();

        public WorkCardPlan? Get(string planId) => _store.Get<WorkCardPlan>(planId);
        public WorkCardPlan Require(string planId) => Get(planId) ?? throw new InvalidOperationException($"Plan '{planId}' not found.");

        /// <summary>
        /// Heuristic plan derivation. Given an artifact (typically the mission's planning
        /// file), extract the objective, steps, risks, expected files, and role assignments.
        /// </summary>
        public static WorkCardPlan BuildFromArtifact(Mission mission, Artifact artifact, IReadOnlyList<AgentRole> roles)
        {
            // A null body counts as empty. That gives no steps, no risks and no keyword gates,
            // takes the objective from the artifact or mission title, and takes expected files
            // from the mission's focus areas.
            var content = artifact.Content ?? "";
            var steps = ParseBullets(content, "step", "plan", "implementation", "approach", "tasks");
            var risks = ParseBullets(content, "risk", "watch", "caveat", "gotcha");
            var files = ParseBullets(content, "file", "area", "touch", "module");

            var assignments = new List<RoleAssignment>();
            // One assignment per role in the list, sorted by RoleKind value; duplicate kinds stay,
            // and BuildStrategy counts them to detect several builders.
            foreach (var role in roles.OrderBy(r => r.Role))
            {
                assignments.Add(new RoleAssignment(role.Role, role.Name, ResponsibilityFor(role.Role)));
            }

            // Approval gates — anything destructive or shrapnel-heavy needs a human nod.
            var gates = new List<string> { };
            // Gates are added only in Safe mode, the one mode that queues them on approval; any
            // other safety mode gets an empty gate list.
            if (mission.Safety == LaunchSafety.Safe)
            {
                gates.Add("Push the work branch");
                gates.Add("Open a pull request");
                // Keyword checks run on lowercased text, so 'NuGet' or 'Delete' also match.
                // Example: in Safe mode, content mentioning 'npm install' and 'delete' gives four
                // gates.
                var lower = content.ToLowerInvariant();
                if (lower.Contains("npm install") || lower.Contains("add package") || lower.Contains("dependency") || lower.Contains("nuget"))
                    gates.Add("Install a package / add a dependency");
                if (lower.Contains("delete") || lower.Contains("remove file") || lower.Contains("rm "))
                    gates.Add("Delete files");
            }

            var expectedFiles = files.Count > 0
                ? files
                : mission.FocusAreas.ToList();

            // AcceptanceCriteria copies the mission's criteria when there are any, else uses three
            // generic ones built from the mission title. Steps falls back to sentence fragments
            // when no bullets were parsed.
            return new WorkCardPlan
            {
                Objective = FirstLine(content, artifact.Title, mission.Title),
                Steps = steps.Count > 0 ? steps : FallbackSteps(content),
                AcceptanceCriteria = mission.AcceptanceCriteria.Count > 0
                    ? mission.AcceptanceCriteria.ToList()
                    : DefaultCriteria(mission),
                Risks = risks,
                AssignedRoles = assignments,
                ExpectedFiles = expectedFiles,
                RequiredApprovals = gates,
                Strategy = BuildStrategy(assignments),
            };
        }

        /// <summary>
        /// Precedence is the artifact title, then the first nonblank content line with leading '#',
        /// '-', '*' and spaces removed, then the fallback. A blank title with a body starting '##
        /// Add login' gives 'Add login'; a line of only '---' trims to empty and is skipped.
        /// </summary>
        private static string FirstLine(string content, string title, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(title)) return title.Trim();
            var line = content.Split('\n').Select(l => l.Trim().TrimStart('#', '-', '*', ' ')).FirstOrDefault(l => l.Length > 0);
            return string.IsNullOrWhiteSpace(line) ? fallback : line;
        }

        /// <summary>Bullet / numbered extraction. Stops at the next non-matching header.</summary>
        private static List<string> ParseBullets(string content, params string[] sectionKeywords)
        {
            // Headers are lines starting with '#', or lines under 60 characters ending in ':' that
            // aren't bullets. Until a matching header appears every bullet is kept; after one,
            // bullets count only inside matching sections. For '## Steps', '1. Add model', '##
            // Risks', '- Breaking change', the step keywords keep only 'Add model'. The risk
            // keywords keep both, since 'Add model' comes before any matching header.
            var lines = content.Split('\n');
            var hit = new List<string>();
            var inSection = false;
            var sawSection = false;
            foreach (var raw in lines)
            {
                var line = raw.TrimEnd().TrimStart();
                if (line.StartsWith("#") || (line.EndsWith(":") && line.Length < 60 && !IsBullet(line)))
                {
                    var headLower = line.ToLowerInvariant();
                    if (sectionKeywords.Any(k => headLower.Contains(k)))
                    {
                        inSection = true;
                        sawSection = true;
                    }
                    else if (sawSection)
                    {
                        inSection = false;
                    }
                    continue;
                }
                if (IsBullet(line))
                {
                    if (inSection || !sawSection)
                    {
                        var item = line.TrimStart('-', '*', '•', ' ');
                        // Drop a leading number prefix ("1. " or "2) ").
                        item = StripLeadingNumber(item);
                        if (item.Length > 0) hit.Add(item.Trim());
                    }
                }
            }
            return hit;
        }

        /// <summary>
        /// A line counts as numbered when it starts with a digit and has a '.' or ')' at index 3 or
        /// earlier, so '12) Foo' and '3.5 GB' qualify but a line whose first period comes later
        /// does not.
        /// </summary>
        private static bool IsBullet(string s) =>
            s.StartsWith("-") || s.StartsWith("*") || s.StartsWith("•") ||
            (s.Length > 1 && char.IsDigit(s[0]) && (s.Contains('.') || s.Contains(')')) && s.IndexOfAny(new[] { '.', ')' }) <= 3);

        /// <summary>
        /// Removes leading digits followed by '.' or ')', e.g. '10. Foo' becomes 'Foo'. Digits
        /// alone, or digits followed by anything else, are returned unchanged.
        /// </summary>
        private static string StripLeadingNumber(string s)
        {
            int i = 0;
            while (i < s.Length && char.IsDigit(s[i])) i++;
            if (i > 0 && i < s.Length && (s[i] == '.' || s[i] == ')'))
                return s[(i + 1)..].TrimStart();
            return s;
        }

        /// <summary>
        /// Splits on newlines and periods, strips header and bullet marks, and keeps the first six
        /// fragments longer than 12 characters; 'Refactor the parser module. Add tests.' yields
        /// only 'Refactor the parser module'.
        /// </summary>
        private static List<string> FallbackSteps(string content)
        {
            return content.Split(new[] { '\n', '.' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim().TrimStart('#', '-', '*', ' '))
                .Where(s => s.Length > 12)
                .Take(6)
                .ToList();
        }

        private static List<string> DefaultCriteria(Mission mission) => new()
        {
            "\"" + mission.Title + "\" is implemented as described.",
            "Reviewer signs off with no blocking issues.",
            "Tests pass (or are explicitly skipped by the operator).",
        };

        private static string ResponsibilityFor(RoleKind role) => role switch
        {
            RoleKind.Director => "Plans the work, assigns the crew, coordinates handoffs, prepares the debrief. Never merges.",
            RoleKind.Scout => "Maps the codebase and gathers context before the build starts.",
            RoleKind.Builder => "Implements the change in an isolated worktree and produces a diff.",
            RoleKind.Reviewer => "Inspects the diff and records a structured review (pass / needs changes / fail).",
            RoleKind.Tester => "Runs the test suite and reports pass/fail with output.",
            _ => "Contributes to the mission.",
        };

        /// <summary>
        /// Director never appears in the roster; Scout, Builder, Reviewer and Tester are listed in
        /// that fixed order when present. Builder, Reviewer and Tester give 'Builder → Reviewer →
        /// Tester; up to 2 rework rounds before pausing for you.'. Two Builders replace the chain
        /// with '2 builders in parallel, then integrate'. With none of the four present, the
        /// single-pass text is returned.
        /// </summary>
        private static string BuildStrategy(List<RoleAssignment> assignments)
        {
            var roster = new[] { RoleKind.Scout, RoleKind.Builder, RoleKind.Reviewer, RoleKind.Tester }
                .Where(k => assignments.Any(a => a.Role == k))
                .Select(k => k.ToString())
                .ToList();
            if (roster.Count == 0) return "Director-led single pass.";

            // Builders may run in parallel when more than one is on the roster.
            var builders = assignments.Count(a => a.Role == RoleKind.Builder);
            var fanout = builders > 1 ? $"{builders} builders in parallel, then integrate" : string.Join(" → ", roster);
            return $"{fanout}; up to 2 rework rounds before pausing for you.";
        }

    }
}
