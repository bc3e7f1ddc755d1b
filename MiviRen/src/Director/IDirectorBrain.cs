/*
 * Contract that turns a mission digest into one director decision, asynchronously.
 */
namespace MiviRen.Director;

public interface IDirectorBrain
{
    Task<DirectorDecision> DecideAsync(MissionDigest digest, CancellationToken ct = default);
}
