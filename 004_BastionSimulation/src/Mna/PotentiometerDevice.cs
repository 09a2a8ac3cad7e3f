using System;
using Bastion.Core.Models;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A potentiometer or trimpot: the track from CW to CCW split at the wiper. The wiper position is
/// read from the component before every frame, so turning the knob while the simulation runs
/// moves the divider at once. Position 1 puts the wiper on the CW end.
/// </summary>
public sealed class PotentiometerDevice : CircuitDevice
{
    public int NodeCw { get; init; }
    public int NodeWiper { get; init; }
    public int NodeCcw { get; init; }
    public double Resistance { get; init; }
    public ComponentInstance? Component { get; init; }

    /// <summary>Wiper position 0..1.</summary>
    public double Position { get; set; } = 0.5;

    public override void BeginFrame()
    {
        if (Component is null) return;
        // The explicit knob (PotentiometerPosition) wins over the catalog's wiperPosition default;
        // a value above 1 is taken as percent.
        string key = Component.Parameters.ContainsKey("potentiometerPosition") ? "potentiometerPosition" : "wiperPosition";
        double p = MnaSolver.Param(Component, key, 0.5);
        Position = Math.Clamp(p > 1.0 ? p / 100.0 : p, 0.0, 1.0);
    }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        // A millionth of the track stays at either end, as the contact resistance of a real wiper.
        double floor = Math.Max(Resistance * 1e-6, 1e-3);
        StampConductance(A, NodeCw, NodeWiper, 1.0 / Math.Max(Resistance * (1.0 - Position), floor));
        StampConductance(A, NodeWiper, NodeCcw, 1.0 / Math.Max(Resistance * Position, floor));
    }
}
