using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Coordination;

/// <summary>What <see cref="WorkspaceLauncher.CreateLaunch"/> creates: the launch and, when its preset creates one, the mission.</summary>
public record LaunchResult(WorkspaceLaunch Launch, Mission Mission);
