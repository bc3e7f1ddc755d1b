/*
 * Keeps a mission's board cards in the store and carries the mission's status onto them. Cards
 * come from operator calls or from MaterializeFromPlan, which turns plan steps into numbered
 * Backlog cards and reads dependency hints from their text. Reconcile reads the mission, its roles
 * and its latest gates once, works out a single target lane, and moves every card the operator has
 * not dragged into that lane. It then resets each card's assignee and block state, and writes only
 * the cards that changed. Lane order and sequence numbers are taken from the existing non-archived
 * cards at the moment of each create or move.
 */
using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

/// <summary>
/// Worktile-style board cards. A card is a piece of work with a lifecycle, a
/// swimlane and an assigned role.
///
/// The bootstrap up front (<see cref="MaterializeFromPlan"/>) fills Backlog from
/// the Director's structured card plan. As the run moves, <see cref="Reconcile"/>
/// carries the mission's live state onto the cards that have not been moved by
/// hand. Cards only land in lanes the crew actually has.
/// </summary>
public sealed class BoardCardService
{
    private readonly IVelleraStore _store;
    private readonly SwarmEventService _events;

    public BoardCardService(IVelleraStore store, SwarmEventService events)
    {
        _store = store;
        _events = events;
    }

    /// <summary>Which role a stage's work naturally belongs to.</summary>
    public static RoleKind? OwnerKind(BoardStage stage) => stage switch
    {
        BoardStage.Scout => RoleKind.Scout,
        BoardStage.Build => RoleKind.Builder,
        BoardStage.Review => RoleKind.Reviewer,
        BoardStage.Test => RoleKind.Tester,
        _ => null,
    };

    /// <summary>
    /// The lanes a crew actually has. Scout/Review/Test only appear with the
    /// role, so a default crew reads Backlog → Build → Done.
    /// </summary>
    public static IReadOnlyList<BoardStage> Pipeline(
        IReadOnlyList<AgentRole> roles)
    {
        // A role counts as present if any row has that kind, whatever its status.
        bool Has(RoleKind k) => roles.Any(r => r.Role == k);
        // Backlog and Done are always present, so a crew with no matching roles reads Backlog →
        // Done. SnapToPipeline compares lanes with <=, so its result depends on BoardStage values
        // rising in this same list order.
        var lanes = new List<BoardStage> { BoardStage.Backlog };
        if (Has(RoleKind.Scout)) lanes.Add(BoardStage.Scout);
        if (Has(RoleKind.Builder)) lanes.Add(BoardStage.Build);
        if (Has(RoleKind.Reviewer)) lanes.Add(BoardStage.Review);
        if (Has(RoleKind.Tester)) lanes.Add(BoardStage.Test);
        lanes.Add(BoardStage.Done);
        return lanes;
    }

    /// <summary>
    /// Archived cards are hidden. Cards are sorted by lane, then by position within the lane, and
    /// ties are broken by creation time.
    /// </summary>
    public IReadOnlyList<BoardCard> ByCard(string missionId) =>
        _store.Query<BoardCard>(c => c.MissionId == missionId && !c.Archived)
            .OrderBy(c => c.Stage)
            .ThenBy(c => c.Order)
            .ThenBy(c => c.CreatedAt)
            .ToList();

    public BoardCard? Get(string id) => _store.Get<BoardCard>(id);

    public BoardCard Require(string id) =>
        Get(id) ?? throw new InvalidOperationException($"Board card '{id}' not found.");

    public BoardCard Create(
        string workspaceId,
        string missionId,
        string title,
        string detail = "",
        BoardStage stage = BoardStage.Backlog,
        string? assignedRoleId = null,
        RoleKind? roleKind = null,
        BoardCardOrigin origin = BoardCardOrigin.Operator,
        int seqNo = 0,
        List<int>? dependsOn = null)
    {
        // Order is computed before the Add, so the new card does not count itself: a lane holding
        // orders 0, 1 and 4 gives 5. A seqNo of 0 or below means "next free number".
        var card = new BoardCard
        {
            Id = Ids.New("card"),
            WorkspaceId = workspaceId,
            MissionId = missionId,
            Title = title.Trim(),
            Detail = detail.Trim(),
            Stage = stage,
            AssignedRoleId = assignedRoleId,
            AssignedRoleKind = roleKind,
            Origin = origin,
            Order = NextOrder(missionId, stage),
            SeqNo = seqNo > 0 ? seqNo : NextSeq(missionId),
            DependsOn = dependsOn ?? new List<int>(),
            Closed = stage == BoardStage.Done,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow,
        };
        // The event is recorded after the card is stored, so listeners can already load it.
        _store.Add(card);
        _events.Record(
            "board.card.created",
            $"Card added: {card.Title}",
            workspaceId,
            missionId: missionId,
            roleId: assignedRoleId);
        return card;
    }

    /// <summary>Operator dragged (or clicked) a card onto a lane.</summary>
    public BoardCard Move(string id, BoardStage stage, bool byOperator)
    {
        // The card always goes to the end of the target lane, even when it is dropped onto the
        // lane it is already in. Nothing in this class clears OperatorMoved, so once it is set,
        // Reconcile never changes this card's lane again.
        var card = Require(id);
        card.Stage = stage;
        card.Closed = stage == BoardStage.Done;
        card.Order = NextOrder(card.MissionId, stage);
        if (byOperator) card.OperatorMoved = true;
        card.UpdatedAt = DateTimeOffset.UtcNow;
        _store.Update(card);
        _events.Record(
            "board.card.moved",
            $"{card.Title} → {stage}",
            card.WorkspaceId,
            missionId: card.MissionId,
            roleId: card.AssignedRoleId);
        return card;
    }

    public BoardCard SetBlocked(string id, bool blocked, string reason = "")
    {
        var card = Require(id);
        // Nothing is written when the state already matches; an unblocked card is expected to
        // carry an empty reason. Unlike Move, this method records no event.
        if (card.Blocked == blocked && card.BlockReason == (blocked ? reason : ""))
            return card;
        card.Blocked = blocked;
        card.BlockReason = blocked ? reason : "";
        card.UpdatedAt = DateTimeOffset.UtcNow;
        return _store.Update(card);
    }

    public BoardCard Assign(string id, string? roleId, RoleKind? roleKind)
    {
        var card = Require(id);
        // A repeated assignment is a no-op, so UpdatedAt only moves on a real change.
        if (card.AssignedRoleId == roleId && card.AssignedRoleKind == roleKind)
            return card;
        card.AssignedRoleId = roleId;
        card.AssignedRoleKind = roleKind;
        card.UpdatedAt = DateTimeOffset.UtcNow;
        return _store.Update(card);
    }

    public BoardCard Edit(string id, string? title, string? detail)
    {
        var card = Require(id);
        // A null argument leaves the field as it is, while an empty string clears it. UpdatedAt is
        // refreshed even when neither field changes.
        if (title != null) card.Title = title.Trim();
        if (detail != null) card.Detail = detail.Trim();
        card.UpdatedAt = DateTimeOffset.UtcNow;
        return _store.Update(card);
    }

    public BoardCard Archive(string id)
    {
        var card = Require(id);
        // Archiving is a soft delete. Archived cards drop out of ByCard, Reconcile, NextOrder and
        // NextSeq, so archiving the highest-numbered card lets the next card reuse its number.
        card.Archived = true;
        card.UpdatedAt = DateTimeOffset.UtcNow;
        _store.Update(card);
        _events.Record("board.card.archived", $"Card removed: {card.Title}", card.WorkspaceId, missionId: card.MissionId);
        return card;
    }

    /// <summary>
    /// Turn the Director's plan into the mission's starting cards. The plan
    /// steps are the work; the plan's objective is the fallback for a plan that
    /// gave no steps. No-op once the mission has any card.
    /// </summary>
    public void MaterializeFromPlan(Mission mission, WorkCardPlan plan, IReadOnlyList<AgentRole> roles)
    {
        // Only live cards count toward this guard, so a mission whose cards are all archived gets
        // a fresh set.
        if (ByCard(mission.Id).Count > 0) return;
        // Blank steps are skipped before the cap, so at most 12 cards are made from the first 12
        // non-blank steps.
        var titles = plan.Steps
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Take(12)
            .ToList();
        if (titles.Count == 0)
            titles.Add(string.IsNullOrWhiteSpace(plan.Objective) ? mission.Title : plan.Objective);
        for (var i = 0; i < titles.Count; i++)
        {
            // The seqNo is the step's 1-based position, which is what the "(after 2 & 3)" hints
            // refer to. The dependency numbers are stored as given and are not checked against any
            // card.
            var (title, deps) = ParseDeps(titles[i]);
            Create(
                mission.WorkspaceId, mission.Id, title,
                stage: BoardStage.Backlog,
                origin: BoardCardOrigin.Director,
                seqNo: i + 1,
                dependsOn: deps);
        }
        // Straight after creation, Reconcile moves the new cards into the mission's current lane
        // and sets their assignees.
        Reconcile(mission.Id);
    }

    /// <summary>Add an operator follow-up card, headlined from its text.</summary>
    public BoardCard AddFollowUp(Mission mission, string text)
    {
        // The full text becomes the detail and its headline becomes the title. Reconcile then
        // moves the card to the mission's lane, because Create leaves OperatorMoved unset.
        var card = Create(mission.WorkspaceId, mission.Id, Headline(text), text);
        Reconcile(mission.Id);
        return card;
    }

    /// <summary>
    /// Carry the mission's live state onto its cards. Cards the operator has
    /// moved by hand keep their lane; everything else follows the mission.
    /// </summary>
    public void Reconcile(string missionId)
    {
        var mission = _store.Get<Mission>(missionId);
        if (mission == null) return;
        var roles = _store.Query<AgentRole>(r => r.MissionId == missionId);
        // With no mission or no roles there is no lane to aim for, so the cards are left
        // untouched.
        if (roles.Count == 0) return;
        var pipeline = Pipeline(roles);
        // One lane is chosen for the whole mission. For example, ReviewReady with no Reviewer in
        // the crew becomes Build if a Builder is present.
        var stage = SnapToPipeline(DesiredStage(mission, roles), pipeline);
        var blocked = mission.Status == MissionStatus.Blocked;
        var reason = blocked ? LatestBlockReason(missionId) : "";
        foreach (var card in _store.Query<BoardCard>(c => c.MissionId == missionId && !c.Archived))
        {
            var changed = false;
            if (!card.OperatorMoved && card.Stage != stage)
            {
                card.Stage = stage;
                card.Closed = stage == BoardStage.Done;
                card.Order = NextOrder(missionId, stage);
                changed = true;
            }
            // The owner follows the card's actual lane, which may be one the operator chose rather
            // than the mission's lane.
            var owner = OwnerKind(card.Stage);
            var roleRow = owner is { } want ? roles.FirstOrDefault(r => r.Role == want) : null;
            // Done has no owner kind, so Done cards end with no assignee and no kind. A lane whose
            // role is missing keeps its kind but gets no assignee.
            var assignee = card.Stage == BoardStage.Backlog
                ? roles.FirstOrDefault(r => r.Role == RoleKind.Director)?.Id
                : roleRow?.Id;
            // The Director is who a Backlog card waits on.
            var kind = card.Stage == BoardStage.Backlog ? RoleKind.Director : owner;
            if (card.AssignedRoleId != assignee)
            {
                card.AssignedRoleId = assignee;
                changed = true;
            }
            if (card.AssignedRoleKind != kind)
            {
                card.AssignedRoleKind = kind;
                changed = true;
            }
            // Finished cards are never shown as blocked, even while the mission is blocked.
            var cardBlocked = blocked && card.Stage != BoardStage.Done;
            if (card.Blocked != cardBlocked) { card.Blocked = cardBlocked; changed = true; }
            if (card.BlockReason != (cardBlocked ? reason : "")) { card.BlockReason = cardBlocked ? reason : ""; changed = true; }
            // Untouched cards keep their UpdatedAt and are not written.
            if (changed)
            {
                card.UpdatedAt = DateTimeOffset.UtcNow;
                _store.Update(card);
            }
        }
    }

    /// <summary>What lane the mission's own status says work is in.</summary>
    private static BoardStage DesiredStage(Mission mission, IReadOnlyList<AgentRole> roles)
    {
        bool Running(RoleKind k) =>
            roles.Any(r => r.Role == k && r.Status == RoleStatus.Running);
        // A blocked mission is placed in Test if a Tester is running and in Review otherwise. Any
        // other status points at the latest running role in pipeline order; with nothing running,
        // it points at Build.
        return mission.Status switch
        {
            MissionStatus.Draft or MissionStatus.Planned => BoardStage.Backlog,
            MissionStatus.ReviewReady => BoardStage.Review,
            MissionStatus.TestReady => BoardStage.Test,
            MissionStatus.Blocked =>
                Running(RoleKind.Tester) ? BoardStage.Test : BoardStage.Review,
            MissionStatus.AwaitingOperator
                or MissionStatus.Approved
                or MissionStatus.Rejected
                or MissionStatus.Merged
                or MissionStatus.Failed
                or MissionStatus.Canceled => BoardStage.Done,
            _ =>
                Running(RoleKind.Tester) ? BoardStage.Test
                : Running(RoleKind.Reviewer) ? BoardStage.Review
                : Running(RoleKind.Builder) ? BoardStage.Build
                : Running(RoleKind.Scout) ? BoardStage.Scout
                : BoardStage.Build,
        };
    }

    /// <summary>The latest lane this crew actually has at or before stage.</summary>
    private static BoardStage SnapToPipeline(
        BoardStage desired,
        IReadOnlyList<BoardStage> pipeline)
    {
        // The last lane not past the desired one wins. For example, desired Test with the lanes
        // Backlog, Build, Review and Done gives Review. Done is always in the list, so Done maps
        // to Done.
        var result = BoardStage.Backlog;
        foreach (var lane in pipeline)
            if (lane <= desired) result = lane;
        return result;
    }

    private string LatestBlockReason(string missionId)
    {
        // The last gate the query returns is taken as the newest. A failed review or a review
        // needing changes only supplies the reason when it has a summary; otherwise a failed test
        // is checked next.
        var review = _store.Query<ReviewGate>(g => g.MissionId == missionId).LastOrDefault();
        if (review is { Status: GateStatus.Failed or GateStatus.NeedsChanges }
            && review.Summary.Length > 0)
            return review.Summary;
        var test = _store.Query<TestGate>(g => g.MissionId == missionId).LastOrDefault();
        if (test is { Status: GateStatus.Failed })
            return test.Output.Length > 0 ? Headline(test.Output) : "Tests failed.";
        return "The crew hit a blocker and needs a decision.";
    }

    /// <summary>
    /// The lane's highest order plus one keeps gaps as they are, and an empty lane starts at 0.
    /// </summary>
    private int NextOrder(string missionId, BoardStage stage)
    {
        var laneCards = _store.Query<BoardCard>(
            c => c.MissionId == missionId && c.Stage == stage && !c.Archived);
        return laneCards.Count == 0 ? 0 : laneCards.Max(c => c.Order) + 1;
    }

    /// <summary>
    /// Numbering starts at 1 and continues from the highest live SeqNo, not from the card count.
    /// </summary>
    private int NextSeq(string missionId)
    {
        var liveCards = _store.Query<BoardCard>(c => c.MissionId == missionId && !c.Archived);
        return liveCards.Count == 0 ? 1 : liveCards.Max(c => c.SeqNo) + 1;
    }

    /// <summary>
    /// Pull a trailing "(after 2 &amp; 3)" or "(parallel)" off a plan step,
    /// returning the cleaned title and the listed sequence numbers.
    /// </summary>
    private static (string Title, List<int> Deps) ParseDeps(string step)
    {
        var deps = new List<int>();
        // The "(after …)" group may sit anywhere in the step, and it also accepts "#", commas and
        // "and". For example, "Ship it (after #1 and 3)" gives the dependencies [1, 3].
        var m = System.Text.RegularExpressions.Regex.Match(
            step, @"\(\s*after\s+([#\d,\s&and]+)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (m.Success)
            foreach (System.Text.RegularExpressions.Match n in System.Text.RegularExpressions.Regex.Matches(m.Groups[1].Value, @"\d+"))
                if (int.TryParse(n.Value, out var seq) && seq > 0) deps.Add(seq);
        // Only a group at the very end is stripped, so "Write docs (parallel)" becomes "Write
        // docs". A step that is nothing but the tag keeps its text.
        var title = System.Text.RegularExpressions.Regex.Replace(
            step, @"\s*\(\s*(?:after\b[^)]*|parallel)\s*\)\s*$", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        // Duplicates are dropped: "(after 2, 2)" gives [2].
        return (title.Length > 0 ? title : step.Trim(), deps.Distinct().ToList());
    }

    /// <summary>Cut a report down to a card-sized headline.</summary>
    private static string Headline(string text)
    {
        // Line breaks become spaces so the headline fits on one line.
        var one = text.Replace("\r", " ").Replace("\n", " ").Trim();
        var stop = one.IndexOf(". ", StringComparison.Ordinal);
        // The text is cut at the first sentence end when it falls within 80 characters. When the
        // text begins with ". ", stop is 0 and no cut is made.
        if (stop > 0 && stop < 80) one = one[..stop];
        // Longer text keeps 77 characters, trims trailing spaces and adds "…", so the result is at
        // most 78 characters.
        return one.Length <= 80 ? one : one[..77].TrimEnd() + "…";
    }
}
