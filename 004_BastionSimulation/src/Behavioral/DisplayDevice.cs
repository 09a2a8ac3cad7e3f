using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A display module as the circuit sees it: a load between its VCC and GND pins, powered while that
/// supply is up. The surface members say what the panel shows; the bus a subclass decodes fills it.
/// </summary>
public abstract class DisplayDevice : CircuitDevice, IDisplaySurface
{
    public int NodeVcc { get; init; }
    public int NodeGnd { get; init; }

    /// <summary>Supply current of the module (A), drawn as a resistor at its nominal supply.</summary>
    public double SupplyAmps { get; init; } = 0.02;
    public double NominalVolts { get; init; } = 5.0;

    /// <summary>The supply below which the module does not run.</summary>
    public double MinVolts { get; init; } = 2.5;

    /// <summary>Whether the supply was up at the last step.</summary>
    public bool Powered { get; protected set; }

    public abstract string Kind { get; }
    public abstract int PixelWidth { get; }
    public abstract int PixelHeight { get; }
    public abstract double Pixel(int x, int y);
    public virtual IReadOnlyList<string> TextLines => [];

    public override void Stamp(double[,] A, double[] b, double dt)
        => StampConductance(A, NodeVcc, NodeGnd, SupplyAmps / NominalVolts);

    public override void UpdateState(double[] solution, double dt)
    {
        bool was = Powered;
        Powered = Volt(solution, NodeVcc) - Volt(solution, NodeGnd) > MinVolts;
        if (was && !Powered) PowerLost();
    }

    /// <summary>The controller forgets its state when its supply drops.</summary>
    protected virtual void PowerLost() { }
}
