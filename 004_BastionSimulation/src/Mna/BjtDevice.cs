using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A bipolar transistor, Ebers–Moll transport model: If = Is(e^(Vbe/Vt) − 1) and Ir = Is(e^(Vbc/Vt) − 1),
/// Ic = If − Ir·(1 + 1/βR), Ib = If/βF + Ir/βR. It covers cut-off, active and saturation alike, which
/// is what a transistor used as a switch needs. A PNP is the same equations with every voltage and
/// current negated.
/// </summary>
public sealed class BjtDevice : CircuitDevice, INonlinearDevice
{
    public int NodeBase { get; init; }
    public int NodeCollector { get; init; }
    public int NodeEmitter { get; init; }
    public bool Pnp { get; init; }
    public double BetaF { get; init; } = 100;
    public double BetaR { get; init; } = 1;
    public double SaturationCurrent { get; init; } = 1e-14;

    /// <summary>Collector and base currents (into the terminal, sign as in an NPN) after the last step.</summary>
    public double CollectorCurrent { get; private set; }
    public double BaseCurrent { get; private set; }

    private double _vbe, _vbc;

    private double P => Pnp ? -1.0 : 1.0;

    private void Junction(double v, out double i, out double g)
    {
        const double vt = DiodeDevice.ThermalVoltage;
        i = SaturationCurrent * (DiodeDevice.SafeExp(v / vt) - 1.0);
        g = SaturationCurrent * DiodeDevice.SafeExpSlope(v / vt) / vt + MnaSolver.Gmin;
    }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        Junction(_vbe, out double iF, out double gF);
        Junction(_vbc, out double iR, out double gR);
        double kR = 1 + 1 / BetaR;
        double ic = iF - iR * kR, ib = iF / BetaF + iR / BetaR;
        // Ic flows collector → emitter and Ib base → emitter, each linearised in Vbe and Vbc; the
        // polarity sign cancels in the slopes and stays in the operating point.
        StampControlledCurrent(A, b, NodeCollector, NodeEmitter, NodeBase, NodeEmitter, gF, P * ic, P * _vbe);
        StampControlledCurrent(A, b, NodeCollector, NodeEmitter, NodeBase, NodeCollector, -gR * kR, 0, P * _vbc);
        StampControlledCurrent(A, b, NodeBase, NodeEmitter, NodeBase, NodeEmitter, gF / BetaF, P * ib, P * _vbe);
        StampControlledCurrent(A, b, NodeBase, NodeEmitter, NodeBase, NodeCollector, gR / BetaR, 0, P * _vbc);
    }

    public bool UpdateOperatingPoint(double[] x)
    {
        const double vt = DiodeDevice.ThermalVoltage;
        double vCrit = DiodeDevice.CriticalVoltage(vt, SaturationCurrent);
        double vbe = P * (Volt(x, NodeBase) - Volt(x, NodeEmitter));
        double vbc = P * (Volt(x, NodeBase) - Volt(x, NodeCollector));
        double lbe = DiodeDevice.LimitJunction(vbe, _vbe, vt, vCrit);
        double lbc = DiodeDevice.LimitJunction(vbc, _vbc, vt, vCrit);
        bool settled = lbe == vbe && lbc == vbc
                       && Math.Abs(vbe - _vbe) <= Tolerance && Math.Abs(vbc - _vbc) <= Tolerance;
        _vbe = lbe;
        _vbc = lbc;
        return settled;
    }

    public override void UpdateState(double[] x, double dt)
    {
        Junction(P * (Volt(x, NodeBase) - Volt(x, NodeEmitter)), out double iF, out _);
        Junction(P * (Volt(x, NodeBase) - Volt(x, NodeCollector)), out double iR, out _);
        CollectorCurrent = iF - iR * (1 + 1 / BetaR);
        BaseCurrent = iF / BetaF + iR / BetaR;
    }
}
