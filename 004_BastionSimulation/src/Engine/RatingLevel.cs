namespace Bastion.Simulation.Engine;

/// <summary>
/// The verdict on one part in <see cref="PowerRatingReport"/>. The front ends name the overload
/// differently (the status bar says Overloaded, the canvas halo Overstressed); all three are one value.
/// </summary>
public enum RatingLevel
{
    Ok,
    /// <summary>At or above <see cref="PowerRatingMonitor.CautionFraction"/> of the rating.</summary>
    Caution,
    /// <summary>Above the rating.</summary>
    Overload,
    Overloaded = Overload,
    Overstressed = Overload,
    /// <summary>Fitted the wrong way round: a reverse-polarised electrolytic or a reverse-biased LED.</summary>
    Reverse,
}
