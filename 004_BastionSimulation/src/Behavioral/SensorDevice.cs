using System.Globalization;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A sensor or I/O module as the circuit sees it: a load on its supply pins, running while that
/// supply is up, its output pins drivers to that supply or to ground. What it measures is read from
/// its part's parameters each time it converts, never kept from the load: the Properties panel, the
/// automation server's stimulus and the vehicle dynamics part write them while the circuit runs.
/// </summary>
public abstract class SensorDevice : CircuitDevice
{
    public ComponentInstance? Component { get; init; }
    public int NodeVcc { get; init; }
    public int NodeGnd { get; init; }

    /// <summary>Supply current (A), drawn as a resistor at <see cref="NominalVolts"/>.</summary>
    public double SupplyAmps { get; init; } = 1e-3;
    public double NominalVolts { get; init; } = 3.3;

    /// <summary>The supply below which the part does not run.</summary>
    public double MinVolts { get; init; } = 1.7;

    public bool Powered { get; private set; }

    /// <summary>The voltage across its supply pins at the last step.</summary>
    protected double Supply { get; private set; }

    /// <summary>A quantity parameter of the part as it stands now.</summary>
    protected double Quantity(string key, double fallback) => Component is null ? fallback : MnaSolver.Param(Component, key, fallback);

    /// <summary>A yes/no parameter ("pressed": true, "1", "on").</summary>
    protected bool Flag(string key)
        => Component is not null && Component.Parameters.TryGetValue(key, out var v)
           && Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim().ToLowerInvariant() is "true" or "1" or "on" or "yes" or "pressed" or "closed";

    /// <summary>The temperature it sits at: its own "tempC" when the part has one, else the ambient temperature of the simulation.</summary>
    protected double TemperatureC => Quantity("tempC", Owner?.AmbientC ?? 25.0);

    public override void Stamp(double[,] A, double[] b, double dt) => StampConductance(A, NodeVcc, NodeGnd, SupplyAmps / NominalVolts);

    public override void UpdateState(double[] solution, double dt)
    {
        Supply = Volt(solution, NodeVcc) - Volt(solution, NodeGnd);
        bool was = Powered;
        Powered = Supply > MinVolts;
        if (was && !Powered) PowerLost();
        else if (!was && Powered) PowerOn();
    }

    /// <summary>The part forgets its state when its supply drops.</summary>
    protected virtual void PowerLost() { }

    /// <summary>The power-on reset: registers to their reset values.</summary>
    protected virtual void PowerOn() { }

    /// <summary>Whether a pin sits above half the supply.</summary>
    protected bool IsHigh(double[] solution, int node) => node > 0 && Volt(solution, node) - Volt(solution, NodeGnd) > Supply / 2;

    /// <summary>An output pin driven to the supply or to ground through its output resistance; nothing while unpowered.</summary>
    protected void StampDrive(double[,] A, double[] b, int node, bool high, double ohms)
    {
        if (node > 0 && Powered) StampSeriesDrop(A, b, node, NodeGnd, high ? Supply : 0, 1 / ohms);
    }

    /// <summary>The raw reading of a converter 'bits' wide whose compensation, rising or falling with it, comes nearest the target.</summary>
    protected static int Search(Func<int, double> compensate, double target, bool rising, int bits = 20)
    {
        int lo = 0, hi = (1 << bits) - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            double v = compensate(mid);
            if (rising ? v < target : v > target) lo = mid + 1;
            else hi = mid;
        }
        return lo > 0 && Math.Abs(compensate(lo - 1) - target) < Math.Abs(compensate(lo) - target) ? lo - 1 : lo;
    }
}
