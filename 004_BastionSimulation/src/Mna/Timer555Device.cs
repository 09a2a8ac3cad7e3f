using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A 555 timer (NE555): the three-resistor divider sets CONT at 2/3 VCC; the threshold comparator
/// resets the flip-flop above V(CONT), the trigger comparator sets it below V(CONT)/2, and RESET
/// below 0.7 V forces it low. A high output is pulled from VCC through the Darlington's 1.4 V drop;
/// a low output and the discharge transistor pull to GND. The flip-flop changes between steps,
/// so the timing resolves to one step.
/// </summary>
public sealed class Timer555Device : CircuitDevice
{
    public int NodeGnd { get; init; }
    public int NodeTrigger { get; init; }
    public int NodeOutput { get; init; }
    public int NodeReset { get; init; }
    public int NodeControl { get; init; }
    public int NodeThreshold { get; init; }
    public int NodeDischarge { get; init; }
    public int NodeVcc { get; init; }

    public const double DividerOhms = 5000.0;
    public double HighDrop { get; init; } = 1.4;
    public double OutputOhms { get; init; } = 5.0;
    public double DischargeOhms { get; init; } = 10.0;

    /// <summary>The flip-flop: true while the output is high.</summary>
    public bool OutputHigh { get; private set; }

    private bool _powered;

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        StampConductance(A, NodeVcc, NodeControl, 1 / DividerOhms);
        StampConductance(A, NodeControl, NodeGnd, 1 / (2 * DividerOhms));
        // The bias circuits draw about 3 mA at 5 V.
        StampConductance(A, NodeVcc, NodeGnd, 3e-3 / 5.0);
        if (!_powered) return;
        if (OutputHigh)
            StampSeriesDrop(A, b, NodeVcc, NodeOutput, HighDrop, 1 / OutputOhms);
        else
        {
            StampConductance(A, NodeOutput, NodeGnd, 1 / OutputOhms);
            StampConductance(A, NodeDischarge, NodeGnd, 1 / DischargeOhms);
        }
    }

    public override void UpdateState(double[] x, double dt)
    {
        double gnd = Volt(x, NodeGnd), cv = Volt(x, NodeControl) - gnd;
        _powered = Volt(x, NodeVcc) - gnd > 2.0;
        if (!_powered || Volt(x, NodeReset) - gnd < 0.7) OutputHigh = false;
        else if (Volt(x, NodeTrigger) - gnd < cv / 2) OutputHigh = true;
        else if (Volt(x, NodeThreshold) - gnd > cv) OutputHigh = false;
    }
}
