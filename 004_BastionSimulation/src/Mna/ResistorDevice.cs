using System;

namespace Bastion.Simulation.Mna;

/// <summary>A linear resistor between two nodes.</summary>
public class ResistorDevice : CircuitDevice
{
    public int NodeA { get; init; }
    public int NodeB { get; init; }

    /// <summary>Ohms; a zero or negative value is held at a micro-ohm so the matrix stays finite.</summary>
    public double Resistance { get; set; }

    public override void Stamp(double[,] A, double[] b, double dt)
        => StampConductance(A, NodeA, NodeB, 1.0 / Math.Max(Resistance, 1e-6));
}
