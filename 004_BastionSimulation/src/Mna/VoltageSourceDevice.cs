using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// An ideal voltage source, DC or sine: V(+) − V(−) = Offset + Amplitude·sin(2π·f·t). Its current
/// is an unknown of the system, so any load can hang on it.
/// </summary>
public sealed class VoltageSourceDevice : CircuitDevice
{
    public int NodePlus { get; init; }
    public int NodeMinus { get; init; }
    public int Branch { get; init; }

    /// <summary>The DC level (the whole value of a DC source).</summary>
    public double Offset { get; set; }
    public double Amplitude { get; set; }
    public double FrequencyHz { get; set; }

    public double VoltageAt(double t) => Offset + (FrequencyHz > 0 ? Amplitude * Math.Sin(2 * Math.PI * FrequencyHz * t) : 0.0);

    /// <summary>Current delivered out of the + terminal after the last step.</summary>
    public double Current { get; private set; }

    public override void Stamp(double[,] A, double[] b, double dt)
        => StampVoltageSource(A, b, NodePlus, NodeMinus, Branch, VoltageAt(Now));

    public override void UpdateState(double[] x, double dt) => Current = -x[Branch - 1];

    public override double PowerDissipated => 0.0;
}
