namespace Bastion.Simulation.Mna;

/// <summary>
/// A relay: a resistive coil, and a changeover contact that closes COM to NO once the coil
/// current passes 75 % of its nominal value and falls back to NC below 10 %, the must-operate and
/// must-release levels of a relay datasheet.
/// </summary>
public sealed class RelayDevice : CircuitDevice
{
    public int NodeCoilPlus { get; init; }
    public int NodeCoilMinus { get; init; }
    public int NodeCommon { get; init; }
    public int NodeNormallyOpen { get; init; }
    public int NodeNormallyClosed { get; init; }
    public double CoilOhms { get; init; } = 70.0;
    public double CoilVolts { get; init; } = 5.0;
    public double ContactOhms { get; init; } = 0.05;

    public bool Energised { get; private set; }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        StampConductance(A, NodeCoilPlus, NodeCoilMinus, 1 / CoilOhms);
        StampConductance(A, NodeCommon, Energised ? NodeNormallyOpen : NodeNormallyClosed, 1 / ContactOhms);
    }

    public override void UpdateState(double[] x, double dt)
    {
        double fraction = System.Math.Abs(Volt(x, NodeCoilPlus) - Volt(x, NodeCoilMinus)) / CoilVolts;
        if (!Energised && fraction >= 0.75) Energised = true;
        else if (Energised && fraction < 0.10) Energised = false;
    }
}
