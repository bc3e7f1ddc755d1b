using MiviRen.Runtime;

namespace MiviRen.Director;

/// <summary>
/// The real <see cref="IDirectorBrain"/>: one CLI turn against the model the mission's Director
/// slot pins, constrained to the <see cref="DirectorDecision"/> schema.
/// <para>
/// The call goes through <see cref="AgentCli.RunJsonTurnAsync"/>. The brain is stateless:
/// continuity across ticks comes from the <see cref="MissionDigest"/> it is handed.
/// </para>
/// <para>
/// A schema-invalid answer or a failed call costs a repair turn, up to the configured count;
/// when every turn fails, the answer is a <see cref="DirectorRecoveryPolicy"/> fallback. The
/// brain never returns a decision the parser rejected.
/// </para>
/// </summary>
public sealed class ClaudeCliDirectorBrain : IDirectorBrain
{
    private readonly string _model;
    private readonly int _maxRepairs;
    private readonly TimeSpan _timeout;
    private readonly Func<string, string, CancellationToken, Task<string>>? _turnRunner;

    /// <summary>A neutral working directory for the model call, away from the repository;
    /// falls back to the temp directory itself.</summary>
    private static readonly string NeutralDir = EnsureNeutralDir();

    private static string EnsureNeutralDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vellera-director");
        try { Directory.CreateDirectory(dir); }
        catch { return Path.GetTempPath(); }
        return dir;
    }

    public ClaudeCliDirectorBrain(
        string model = "claude-sonnet-4-6",
        int maxRepairs = 2,
        TimeSpan? timeout = null)
    {
        _model = model;
        // Negative repair counts clamp to zero, so the loop below always makes at least one
        // attempt.
        _maxRepairs = Math.Max(0, maxRepairs);
        _timeout = timeout ?? TimeSpan.FromMinutes(4); // a decision is small
    }

    /// <summary>Test seam: the model turn is replaceable (prompt, model, ct) → text so the
    /// repair path and fallbacks are exercised without a real CLI.</summary>
    internal ClaudeCliDirectorBrain(
        Func<string, string, CancellationToken, Task<string>> turnRunner,
        int maxRepairs = 2) : this(maxRepairs: maxRepairs)
    {
        _turnRunner = turnRunner;
    }

    public async Task<DirectorDecision> DecideAsync(
        MissionDigest digest, CancellationToken ct = default)
    {
        var missionId = digest.Mission.Id;

        // The Director slot may pin its own model; otherwise the brain's default. Read off the
        // digest roster when present.
        var pinnedModel = digest.Roster
            .FirstOrDefault(a => string.Equals(a.Role, "director", StringComparison.OrdinalIgnoreCase))
            ?.Model;
        var model = string.IsNullOrWhiteSpace(pinnedModel) ? _model : pinnedModel!;

        string prompt = DirectorProtocol.BuildDecisionPrompt(digest);
        string lastError = "no answer";
        string lastText = ""; // the previous (invalid) answer, for the repair turn

        // With the default of 2 repairs this makes up to three turns: the first answer plus two
        // repair turns.
        for (var attempt = 0; attempt <= _maxRepairs; attempt++)
        {
            // Checked before each turn so a cancelled run stops before paying for another model
            // call.
            ct.ThrowIfCancellationRequested();
            try
            {
                lastText = await RunJsonTurnAsync(prompt, model, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Model unreachable / binary gone: nothing to repair.
                lastText = "";
                lastError = $"Director model call failed: {ex.Message}";
                prompt = DirectorProtocol.BuildRepairPrompt(digest, lastText, lastError);
                continue;
            }

            var parsed = DirectorDecisionParser.Parse(lastText, missionId);
            if (parsed.Ok)
            {
                var decision = parsed.Decision!;
                // The parser's timestamp is replaced, so CreatedAt always marks when the brain
                // accepted the decision.
                decision.CreatedAt = DateTimeOffset.UtcNow;
                return decision;
            }

            lastError = parsed.Error ?? "the answer did not match the decision schema";
            prompt = DirectorProtocol.BuildRepairPrompt(digest, lastText, lastError);
        }

        // Terminal: a decision must exist. Fallback, not a fabricated success.
        var fallback = DirectorRecoveryPolicy.Decide(digest);
        // The fallback policy is not relied on to stamp the mission, so the id is set here as it
        // is for parsed decisions.
        fallback.MissionId = missionId;
        fallback.CreatedAt = DateTimeOffset.UtcNow;
        return fallback;
    }

    /// <summary>One schema-constrained JSON turn at the neutral dir — in production, through
    /// <see cref="AgentCli.RunJsonTurnAsync"/>; the test seam substitutes the model entirely.</summary>
    private Task<string> RunJsonTurnAsync(string prompt, string model, CancellationToken ct)
        => _turnRunner?.Invoke(prompt, model, ct)
            ?? AgentCli.RunJsonTurnAsync(model, prompt, NeutralDir, _timeout, ct);
}
