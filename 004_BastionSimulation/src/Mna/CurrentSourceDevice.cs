namespace Bastion.Simulation.Mna;

/// <summary>An ideal current source; as in SPICE the current flows through it from + to −.</summary>
public sealed class CurrentSourceDevice : CircuitDevice
{
    public int NodePlus { get; init; }
    public int NodeMinus { get; init; }
    public double Current { get; set; }

    public override void Stamp(double[,] A, double[] b, double dt) => StampCurrent(b, NodePlus, NodeMinus, Current);

    public override double PowerDissipated => 0.0;
}
