namespace Bastion.Simulation.Spice;

/// <summary>One frequency of the AC cross-check: both simulators' gain and phase and whether they agree.</summary>
public sealed class AcCrossCheckRow
{
    public double FrequencyHz { get; init; }
    public double MnaDb { get; init; }
    public double NgSpiceDb { get; init; }
    public double MnaPhaseDegrees { get; init; }
    public double NgSpicePhaseDegrees { get; init; }

    public double DbDiff => System.Math.Abs(MnaDb - NgSpiceDb);

    /// <summary>The phase difference wrapped to ±180°, as a magnitude.</summary>
    public double PhaseDiffDegrees => System.Math.Abs(System.Math.IEEERemainder(MnaPhaseDegrees - NgSpicePhaseDegrees, 360.0));

    /// <summary>Within both tolerances, or below the report's floor on both simulators; set by the cross-check.</summary>
    public bool Within { get; set; }
}
