using System.Collections.Generic;

namespace Bastion.Simulation.Mna;

/// <summary>
/// What one solve of the circuit found, keyed the way the schematic names things, so the canvas,
/// the power-rating monitor and the automation server read it without knowing node numbers.
/// </summary>
public sealed class MnaSolution
{
    /// <summary>Simulated time of the solve (s).</summary>
    public double Time { get; init; }

    /// <summary>False when Newton ran out of iterations; the values are then the last iterate.</summary>
    public bool Converged { get; init; } = true;

    /// <summary>Voltage of every net against ground, by net id.</summary>
    public Dictionary<string, double> NetVoltages { get; } = new();

    /// <summary>Heat each component gives off (W), by component id.</summary>
    public Dictionary<string, double> ComponentPowers { get; } = new();

    /// <summary>Current through each component (A): half the sum of its terminal currents, which for a two-terminal part is the current through it.</summary>
    public Dictionary<string, double> ComponentCurrents { get; } = new();

    /// <summary>Current out of microcontroller pads, keyed "U1/D13"; positive when the pad sources it.</summary>
    public Dictionary<string, double> PinCurrents { get; } = new();

    /// <summary>Quantities devices report through <see cref="ITelemetrySource"/>, keyed "&lt;component&gt;.&lt;quantity&gt;".</summary>
    public Dictionary<string, double> Telemetry { get; } = new();
}
