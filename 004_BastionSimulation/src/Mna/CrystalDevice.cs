namespace Bastion.Simulation.Mna;

/// <summary>
/// A quartz crystal. Its resonance (MHz) is far above what a transient step resolves, so in the
/// circuit it is its shunt capacitance; the frequency is kept for the microcontroller it clocks.
/// </summary>
public sealed class CrystalDevice : CapacitorDevice
{
    public double FrequencyHz { get; init; }
}
