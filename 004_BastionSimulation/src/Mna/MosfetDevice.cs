using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// An enhancement MOSFET, square law with channel-length modulation: off below Vth, triode while
/// Vds &lt; Vgs − Vth, saturated above. K comes from the catalog's Rds(on), which a datasheet gives
/// deep in triode at Vgs = 10 V, so Rds(on) = 1 / (K·(10 − Vth)). Drain and source swap roles when
/// Vds reverses, as in the symmetric real channel. A P-channel part negates every voltage and current.
/// </summary>
public sealed class MosfetDevice : CircuitDevice, INonlinearDevice
{
    public int NodeGate { get; init; }
    public int NodeDrain { get; init; }
    public int NodeSource { get; init; }
    public bool PChannel { get; init; }

    /// <summary>Threshold magnitude (V).</summary>
    public double Threshold { get; init; } = 2.0;

    /// <summary>Transconductance parameter (A/V²).</summary>
    public double K { get; init; } = 0.1;
    public double Lambda { get; init; } = 0.01;

    /// <summary>Drain current (into the drain, sign as in an N-channel part) after the last step.</summary>
    public double DrainCurrent { get; private set; }

    private double _vgs, _vds;

    private double P => PChannel ? -1.0 : 1.0;

    public static double KFromRdsOn(double rdsOn, double threshold)
        => 1.0 / (Math.Max(rdsOn, 1e-4) * Math.Max(10.0 - threshold, 1.0));

    /// <summary>Channel current for vds ≥ 0 with its slopes.</summary>
    public void Evaluate(double vgs, double vds, out double id, out double gm, out double gds)
    {
        double vov = vgs - Threshold, clm = 1 + Lambda * vds;
        if (vov <= 0) { id = gm = gds = 0; return; }
        if (vds < vov)
        {
            double core = vov * vds - vds * vds / 2;
            id = K * core * clm;
            gm = K * vds * clm;
            gds = K * (vov - vds) * clm + K * core * Lambda;
        }
        else
        {
            id = K / 2 * vov * vov * clm;
            gm = K * vov * clm;
            gds = K / 2 * vov * vov * Lambda;
        }
    }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        bool reversed = _vds < 0;
        int dn = reversed ? NodeSource : NodeDrain, sn = reversed ? NodeDrain : NodeSource;
        double vgs = reversed ? _vgs - _vds : _vgs, vds = Math.Abs(_vds);
        Evaluate(vgs, vds, out double id, out double gm, out double gds);
        StampControlledCurrent(A, b, dn, sn, NodeGate, sn, gm, P * id, P * vgs);
        StampControlledCurrent(A, b, dn, sn, dn, sn, gds + MnaSolver.Gmin, 0, P * vds);
    }

    public bool UpdateOperatingPoint(double[] x)
    {
        double vgs = P * (Volt(x, NodeGate) - Volt(x, NodeSource));
        double vds = P * (Volt(x, NodeDrain) - Volt(x, NodeSource));
        // Steps of more than a volt on the gate or four on the drain are cut short, so the square
        // law cannot throw the iterate far past the region it will end in.
        double lgs = _vgs + Math.Clamp(vgs - _vgs, -1.0, 1.0);
        double lds = _vds + Math.Clamp(vds - _vds, -4.0, 4.0);
        bool settled = lgs == vgs && lds == vds
                       && Math.Abs(vgs - _vgs) <= Tolerance && Math.Abs(vds - _vds) <= Tolerance;
        _vgs = lgs;
        _vds = lds;
        return settled;
    }

    public override void UpdateState(double[] x, double dt)
    {
        double vgs = P * (Volt(x, NodeGate) - Volt(x, NodeSource));
        double vds = P * (Volt(x, NodeDrain) - Volt(x, NodeSource));
        bool reversed = vds < 0;
        Evaluate(reversed ? vgs - vds : vgs, Math.Abs(vds), out double id, out _, out _);
        DrainCurrent = reversed ? -id : id;
    }
}
