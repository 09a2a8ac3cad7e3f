using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A resettable PPTC fuse. Its heat follows a first-order lag of the power it takes in, scaled so
/// that a steady trip current brings it to the trip point; there it jumps to a high resistance,
/// whose own dissipation keeps it tripped while the fault stays, and it resets once it has cooled
/// (the fault is gone).
/// </summary>
public sealed class FuseDevice : CircuitDevice
{
    public int NodeA { get; init; }
    public int NodeB { get; init; }
    public double HoldCurrent { get; init; } = 0.5;
    public double TripCurrent { get; init; } = 1.0;

    /// <summary>Seconds of the thermal lag.</summary>
    public double ThermalTimeConstant { get; init; } = 2.0;

    public double TrippedOhms { get; init; } = 100.0;
    public bool Tripped { get; private set; }

    /// <summary>Heat as a fraction of the trip point: 1 trips, below 0.25 resets.</summary>
    public double Heat { get; private set; }

    /// <summary>Cold resistance: a PPTC's scales inversely with its hold current (0.2 Ω at 0.5 A).</summary>
    public double ColdOhms => 0.1 / Math.Max(HoldCurrent, 1e-3);

    private double Ohms => Tripped ? TrippedOhms : ColdOhms;

    public override void Stamp(double[,] A, double[] b, double dt) => StampConductance(A, NodeA, NodeB, 1.0 / Ohms);

    public override void UpdateState(double[] x, double dt)
    {
        double v = Volt(x, NodeA) - Volt(x, NodeB);
        double power = v * v / Ohms;
        double tripPower = TripCurrent * TripCurrent * ColdOhms;
        Heat += (power / tripPower - Heat) * (1.0 - Math.Exp(-Math.Max(dt, 0.0) / ThermalTimeConstant));
        if (!Tripped && Heat >= 1.0) Tripped = true;
        else if (Tripped && Heat < 0.25) Tripped = false;
    }
}
