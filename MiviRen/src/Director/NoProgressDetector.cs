using System;

namespace MiviRen.Director;

/// <summary>
/// Backstop against wasted loops. Tracks the mission's state fingerprint tick to
/// tick; <c>threshold</c> repeats in a row of the same fingerprint mean the Director (or
/// its crew) isn't making headway, the mission stops. This catches a crew that
/// ticks without progress.
/// </summary>
public sealed class NoProgressDetector
{
    private readonly int _threshold;
    private int _repeats;
    private string _last = "";

    public NoProgressDetector(int threshold)
    {
        // A threshold below 1 would trip on the first repeat of any fingerprint, so it is clamped
        // to at least 1.
        _threshold = Math.Max(1, threshold);
    }

    /// <summary>Record this tick's fingerprint; true when it's been unchanged for the threshold.</summary>
    public bool Stuck(string fingerprint)
    {
        if (fingerprint == _last) _repeats++;
        else { _repeats = 0; _last = fingerprint; }
        // _repeats counts repeats after the first sighting, so a threshold of 3 trips on the
        // fourth identical fingerprint in a row. Any change resets the count to zero.
        return _repeats >= _threshold;
    }
}
