using MiviRen.Models;
using MiviRen.Presets;
using MiviRen.Store;

namespace MiviRen.Services;

/// <summary>
/// The launch presets catalogue. The built-in presets (workspace id "", meaning global) are
/// seeded into the store at construction; a stored preset equal to its default is not rewritten.
/// </summary>
public sealed class LaunchPresetService
{
    private readonly IVelleraStore _store;

    public LaunchPresetService(IVelleraStore store)
    {
        _store = store;
        foreach (var preset in DefaultPresets.All())
            if (_store.Get<LaunchPreset>(preset.Id) != preset)
                _store.Add(preset);
    }

    /// <summary>Global presets plus the workspace's own, in the order they were added.</summary>
    public IReadOnlyList<LaunchPreset> ListAvailable(string workspaceId) =>
        _store.Query<LaunchPreset>(p => p.WorkspaceId == "" || p.WorkspaceId == workspaceId);

    public LaunchPreset? Get(string presetId) => _store.Get<LaunchPreset>(presetId);
}
