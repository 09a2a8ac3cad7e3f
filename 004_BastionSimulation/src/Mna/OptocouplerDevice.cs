using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// An optocoupler (PC817): an infrared LED between anode and cathode, and a phototransistor whose
/// collector current is CTR times the LED current, rolled off as Vce falls towards saturation.
/// The two sides share no node, so the part isolates as the real one does.
/// </summary>
public sealed class OptocouplerDevice : CircuitDevice, INonlinearDevice
{
    public required DiodeDevice Led { get; init; }
    public int NodeCollector { get; init; }
    public int NodeEmitter { get; init; }

    /// <summary>Current transfer ratio (1 = 100 %).</summary>
    public double Ctr { get; init; } = 1.0;

    /// <summary>Vce over which the output leaves saturation.</summary>
    public double SaturationKnee { get; init; } = 0.15;

    public double CollectorCurrent { get; private set; }

    private double _vce;

    private double Knee(double vce) => vce > 0 ? 1 - Math.Exp(-vce / SaturationKnee) : 0.0;
    private double KneeSlope(double vce) => vce > 0 ? Math.Exp(-vce / SaturationKnee) / SaturationKnee : 0.0;

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        Led.Stamp(A, b, dt);
        double vd = Led.OperatingVoltage;
        Led.Evaluate(vd, out double iF, out double gd);
        iF = Math.Max(iF, 0.0);
        double ic = Ctr * iF * Knee(_vce);
        StampControlledCurrent(A, b, NodeCollector, NodeEmitter, Led.NodeAnode, Led.NodeCathode, Ctr * gd * Knee(_vce), ic, vd);
        StampControlledCurrent(A, b, NodeCollector, NodeEmitter, NodeCollector, NodeEmitter, Ctr * iF * KneeSlope(_vce) + MnaSolver.Gmin, 0, _vce);
    }

    public bool UpdateOperatingPoint(double[] x)
    {
        bool led = Led.UpdateOperatingPoint(x);
        double vce = Volt(x, NodeCollector) - Volt(x, NodeEmitter);
        double limited = _vce + Math.Clamp(vce - _vce, -2.0, 2.0);
        bool settled = led && limited == vce && Math.Abs(vce - _vce) <= Tolerance;
        _vce = limited;
        return settled;
    }

    public override void UpdateState(double[] x, double dt)
    {
        Led.UpdateState(x, dt);
        CollectorCurrent = Ctr * Math.Max(Led.Current, 0.0) * Knee(Volt(x, NodeCollector) - Volt(x, NodeEmitter));
    }
}
