namespace MiviRen.Director;

/// <summary>Knobs for the crew loop, with conservative defaults; overridable per run.</summary>
public sealed class CrewOptions
{
    /// <summary>Hard ceiling on ticks per run.</summary>
    public int MaxTicks { get; init; } = 80;

    /// <summary>Wall-clock ceiling for the whole run, in seconds.</summary>
    public int MaxWallClockSec { get; init; } = 3600;

    /// <summary>Consecutive ticks with no forward progress before the run aborts.</summary>
    public int NoProgressThreshold { get; init; } = 3;

    /// <summary>Run the Director's decision loop on top of the integration-and-test tail.
    /// Off by default.</summary>
    public bool UseDirectorDecisionLoop { get; init; }
}
