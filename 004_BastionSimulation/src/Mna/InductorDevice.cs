using System.Numerics;

namespace Bastion.Simulation.Mna;

/// <summary>
/// An inductor with its current as an unknown of its own, so that at DC it is a plain short and in
/// a step V(A) − V(B) = L·(i − i_prev)/dt. It starts with no current.
/// </summary>
public sealed class InductorDevice : CircuitDevice
{
    public int NodeA { get; init; }
    public int NodeB { get; init; }
    public int Branch { get; init; }
    public double Inductance { get; set; }

    /// <summary>Current from A to B after the last step.</summary>
    public double Current { get; private set; }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        int k = Branch - 1;
        if (NodeA > 0) { A[NodeA - 1, k] += 1; A[k, NodeA - 1] += 1; }
        if (NodeB > 0) { A[NodeB - 1, k] -= 1; A[k, NodeB - 1] -= 1; }
        if (dt > 0)
        {
            double r = Inductance / dt;
            A[k, k] -= r;
            b[k] -= r * Current;
        }
    }

    /// <summary>V(A) − V(B) = jωL·i on its branch row.</summary>
    public override void StampAc(Complex[,] A, double omega) => A[Branch - 1, Branch - 1] -= new Complex(0, omega * Inductance);

    public override void UpdateState(double[] x, double dt) => Current = x[Branch - 1];

    public override double PowerDissipated => 0.0;
}
