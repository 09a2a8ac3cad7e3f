using System;
using System.Numerics;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A capacitor, backward Euler: each step it is a conductance C/dt beside a current source that
/// holds the previous voltage. It starts discharged, so a run shows the power-on transient. An
/// electrolytic (Polarised) held more than half a volt the wrong way round reports a polarity
/// fault.
/// </summary>
public class CapacitorDevice : CircuitDevice
{
    public int NodeA { get; init; }
    public int NodeB { get; init; }
    public double Capacitance { get; set; }
    public bool Polarised { get; init; }

    /// <summary>V(A) − V(B) after the last step.</summary>
    public double Voltage { get; private set; }

    /// <summary>Current from A to B during the last step.</summary>
    public double Current { get; private set; }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        if (dt <= 0) return; // open at DC
        double g = Capacitance / dt;
        StampConductance(A, NodeA, NodeB, g);
        StampCurrent(b, NodeB, NodeA, g * Voltage);
    }

    public override void StampAc(Complex[,] A, double omega)
        => StampAdmittance(A, NodeA, NodeB, new Complex(0, omega * Capacitance));

    public override void UpdateState(double[] x, double dt)
    {
        double v = Volt(x, NodeA) - Volt(x, NodeB);
        Current = dt > 0 ? Capacitance * (v - Voltage) / dt : 0.0;
        Voltage = v;
    }

    /// <summary>An ideal capacitor stores energy and gives off none.</summary>
    public override double PowerDissipated => 0.0;

    public override string? PolarityFault => Polarised && Voltage < -0.5
        ? $"{ComponentId} is reverse-polarised: its + lead sits {-Voltage:F1} V below its − lead"
        : null;
}
