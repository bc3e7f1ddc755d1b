using System.Text.Json;
using System.Text.Json.Serialization;
using MiviRen.Models;

namespace MiviRen.Coordination;

/// <summary>
/// One member of a dispatched team: a role
/// and the provider/model it runs on, with an optional per-member name. A member becomes a
/// crew role, carrying this seat's <see cref="Provider"/> rather than the
/// globally configured one (<see cref="SwarmCoordinator.CreateSwarmRoles"/>).
/// </summary>
public record TeamMemberSpec(
    RoleKind Role,
    string? Name = null,
    AgentProvider Provider = AgentProvider.Claude,
    string? Model = null,
    string? SystemPrompt = null);

/// <summary>
/// Serializes/reparses a team roster for the composer's preview chips — the preview is just
/// the role names, but the dispatch needs each seat's provider/model too.
/// </summary>
public static class TeamSpecJson
{
    /// <summary>
    /// Case-insensitive names and snake_case enum strings let both the serialized roster and
    /// hand-written JSON read back.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    /// <summary>
    /// Null, not "[]", for an empty or null team, so "no team" is stored the same way as absent.
    /// </summary>
    public static string? Serialize(IReadOnlyList<TeamMemberSpec> team)
        => team is { Count: > 0 } ? JsonSerializer.Serialize(team, Options) : null;

    /// <summary>Empty when absent/unparseable — callers treat "no team" as before this roster
    /// existed, never as a hard failure.</summary>
    public static IReadOnlyList<TeamMemberSpec> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<TeamMemberSpec>();
        // Invalid JSON or a JSON null yields an empty list; non-JSON errors, such as an unknown
        // enum name raising JsonException, also land here.
        try { return JsonSerializer.Deserialize<List<TeamMemberSpec>>(json, Options) ?? []; }
        catch (JsonException) { return Array.Empty<TeamMemberSpec>(); }
    }
}
