using System;
using System.Numerics;

namespace Bastion.Simulation.Mna;

/// <summary>
/// One element of the modified-nodal-analysis system that <see cref="MnaSolver"/> assembles.
/// Unknowns are numbered from 1: node 0 is ground and unknown k is row k − 1 of A, b and the
/// solution vector. Net voltages, internal nodes and the branch currents of voltage sources all
/// share that numbering, so a device only needs the numbers the solver handed it.
///
/// <see cref="Stamp"/> runs on every Newton iteration; dt = 0 asks for the DC operating point
/// (capacitors open, inductors shorted), dt &gt; 0 for one backward-Euler step. State that lives
/// between steps (a capacitor's charge, a motor's speed, a flip-flop) moves only in
/// <see cref="UpdateState"/>, after the step has converged.
/// </summary>
public abstract class CircuitDevice
{
    /// <summary>The schematic component this device models ("R1", "X1/U2"); several devices can share one.</summary>
    public string ComponentId { get; set; } = string.Empty;

    /// <summary>The solver that owns the device: its time, tolerance and ambient temperature.</summary>
    public MnaSolver? Owner { get; internal set; }

    /// <summary>Electrical power flowing into the terminals at the last measured step (W); negative for a source.</summary>
    public double TerminalPower { get; internal set; }

    /// <summary>Current into the device at each terminal node at the last measured step, (node, A).</summary>
    public (int Node, double Amps)[] TerminalCurrents { get; internal set; } = [];

    public abstract void Stamp(double[,] A, double[] b, double dt);

    public virtual void UpdateState(double[] solution, double dt) { }

    /// <summary>
    /// The frequency-dependent part of the small-signal system at ω (rad/s), added on top of the
    /// DC stamp that <see cref="Stamp"/> gives at the operating point (dt = 0, already linearised):
    /// only parts that store energy or have poles add anything here.
    /// </summary>
    public virtual void StampAc(Complex[,] A, double omega) { }

    /// <summary>Heat given off now (W). Unless a device knows better it is the power its terminals take in.</summary>
    public virtual double PowerDissipated => Math.Max(0.0, TerminalPower);

    /// <summary>
    /// A message while the part sits with reversed polarity (an electrolytic or LED the wrong way
    /// round), reported as <see cref="Engine.RatingLevel.Reverse"/>; null otherwise.
    /// </summary>
    public virtual string? PolarityFault => null;

    /// <summary>Re-reads the live controls of its component (switch state, wiper) before a frame, so a
    /// click takes effect without reloading the circuit.</summary>
    public virtual void BeginFrame() { }

    /// <summary>Writes what the part shows on the canvas (servo horn, motor speed) back after a frame.</summary>
    public virtual void EndFrame() { }

    /// <summary>Simulated time of the step being solved.</summary>
    protected double Now => Owner?.Time ?? 0.0;

    /// <summary>Newton settling tolerance in volts.</summary>
    protected double Tolerance => Owner?.Tolerance ?? 1e-6;

    protected static double Volt(double[] x, int node) => node <= 0 ? 0.0 : x[node - 1];

    /// <summary>A conductance g between nodes a and b.</summary>
    protected static void StampConductance(double[,] A, int a, int b, double g)
    {
        if (a > 0) A[a - 1, a - 1] += g;
        if (b > 0) A[b - 1, b - 1] += g;
        if (a > 0 && b > 0) { A[a - 1, b - 1] -= g; A[b - 1, a - 1] -= g; }
    }

    /// <summary>A complex admittance y between nodes a and b.</summary>
    protected static void StampAdmittance(Complex[,] A, int a, int b, Complex y)
    {
        if (a > 0) A[a - 1, a - 1] += y;
        if (b > 0) A[b - 1, b - 1] += y;
        if (a > 0 && b > 0) { A[a - 1, b - 1] -= y; A[b - 1, a - 1] -= y; }
    }

    /// <summary>A fixed current i flowing through the device from node 'from' to node 'to'.</summary>
    protected static void StampCurrent(double[] b, int from, int to, double i)
    {
        if (from > 0) b[from - 1] -= i;
        if (to > 0) b[to - 1] += i;
    }

    /// <summary>
    /// A resistor 1/g in series with a drop: the current from a to b is g·(Va − Vb − drop). A driver
    /// pulling an output up from its supply rail, or a motor's back-EMF, is this.
    /// </summary>
    protected static void StampSeriesDrop(double[,] A, double[] b, int a, int bNode, double drop, double g)
    {
        StampConductance(A, a, bNode, g);
        StampCurrent(b, bNode, a, g * drop);
    }

    /// <summary>An ideal source V(p) − V(n) = volts whose branch current (p → n through the source) is unknown 'branch'.</summary>
    protected static void StampVoltageSource(double[,] A, double[] b, int p, int n, int branch, double volts)
    {
        int k = branch - 1;
        if (p > 0) { A[p - 1, k] += 1; A[k, p - 1] += 1; }
        if (n > 0) { A[n - 1, k] -= 1; A[k, n - 1] -= 1; }
        b[k] += volts;
    }

    /// <summary>
    /// A current i from 'from' to 'to' controlled by V(cp) − V(cn): i = i0 + gm·(V(cp) − V(cn) − v0),
    /// the linearised form a nonlinear device stamps on each Newton iteration.
    /// </summary>
    protected static void StampControlledCurrent(double[,] A, double[] b, int from, int to, int cp, int cn, double gm, double i0, double v0)
    {
        void Add(int row, int col, double v) { if (row > 0 && col > 0) A[row - 1, col - 1] += v; }
        Add(from, cp, gm); Add(from, cn, -gm);
        Add(to, cp, -gm); Add(to, cn, gm);
        StampCurrent(b, from, to, i0 - gm * v0);
    }
}
