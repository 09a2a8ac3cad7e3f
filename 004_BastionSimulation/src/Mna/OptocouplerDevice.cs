using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// An optocoupler (PC817): an infrared LED between anode and cathode whose light drives a
/// phototransistor. The transistor is a <see cref="BjtDevice"/> of the same component with its base
/// on an internal node; this device stamps the LED and the photocurrent CTR·I(LED)/β from collector
/// into that base, so the collector carries CTR times the LED current until it saturates. The two
/// sides share no node, so the part isolates as the real one does.
/// </summary>
public sealed class OptocouplerDevice : CircuitDevice, INonlinearDevice
{
    public required DiodeDevice Led { get; init; }
    public int NodeCollector { get; init; }

    /// <summary>The phototransistor's internal base node.</summary>
    public int NodeBase { get; init; }

    /// <summary>Current transfer ratio (1 = 100 %).</summary>
    public double Ctr { get; init; } = 1.0;

    /// <summary>Current gain of the phototransistor.</summary>
    public double Beta { get; init; } = 100;

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        Led.Stamp(A, b, dt);
        double vd = Led.OperatingVoltage;
        Led.Evaluate(vd, out double iF, out double gd);
        double k = Ctr / Beta;
        if (iF > 0) StampControlledCurrent(A, b, NodeCollector, NodeBase, Led.NodeAnode, Led.NodeCathode, k * gd, k * iF, vd);
    }

    public bool UpdateOperatingPoint(double[] x) => Led.UpdateOperatingPoint(x);

    public override void UpdateState(double[] x, double dt) => Led.UpdateState(x, dt);
}
