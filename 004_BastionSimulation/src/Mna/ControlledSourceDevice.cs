namespace Bastion.Simulation.Mna;

/// <summary>
/// The linear controlled sources of a SPICE subcircuit: a VCVS (E) drives V(+) − V(−) =
/// Gain·(V(c+) − V(c−)) through a branch of its own; a VCCS (G) passes Gain·(V(c+) − V(c−)) amperes
/// through itself from + to −.
/// </summary>
public sealed class ControlledSourceDevice : CircuitDevice
{
    public int NodePlus { get; init; }
    public int NodeMinus { get; init; }
    public int ControlPlus { get; init; }
    public int ControlMinus { get; init; }

    /// <summary>Volts per volt for a VCVS, siemens for a VCCS.</summary>
    public double Gain { get; init; }

    /// <summary>The branch unknown of a VCVS; 0 makes the device a VCCS.</summary>
    public int Branch { get; init; }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        if (Branch == 0)
        {
            StampControlledCurrent(A, b, NodePlus, NodeMinus, ControlPlus, ControlMinus, Gain, 0, 0);
            return;
        }
        StampVoltageSource(A, b, NodePlus, NodeMinus, Branch, 0.0);
        int k = Branch - 1;
        if (ControlPlus > 0) A[k, ControlPlus - 1] -= Gain;
        if (ControlMinus > 0) A[k, ControlMinus - 1] += Gain;
    }

    public override double PowerDissipated => 0.0;
}
