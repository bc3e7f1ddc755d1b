using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Coordination;

/// <summary>What StartAsync creates: the launched workspace (with its director session + grid) and the mission.</summary>
public record LaunchResult(WorkspaceLaunch Launch, Mission Mission);
