using System;
using System.Collections.Generic;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A lithium-polymer pack: per cell an open-circuit voltage that follows the state of charge
/// (3.0 V empty to 4.2 V full, flat around 3.7–3.9 V) behind an internal resistance that rises as
/// the cell empties. The charge moves with the current, sped up by TimeAcceleration so a flight's
/// worth of discharge can be watched.
/// </summary>
public sealed class LipoCellDevice : CircuitDevice, ITelemetrySource
{
    public int NodePlus { get; init; }
    public int NodeMinus { get; init; }
    public int Cells { get; init; } = 1;
    public double CapacityMah { get; init; } = 2200;
    public double CellResistanceOhms { get; init; } = 0.015;
    public double TimeAcceleration { get; init; } = 1.0;

    /// <summary>State of charge 0..1.</summary>
    public double StateOfCharge { get; set; } = 1.0;

    /// <summary>Discharge current out of + after the last step.</summary>
    public double Current { get; private set; }
    public double TerminalVoltage { get; private set; }

    private static readonly double[] Ocv = [3.00, 3.45, 3.60, 3.68, 3.73, 3.78, 3.83, 3.88, 3.95, 4.02, 4.10, 4.20];

    /// <summary>Open-circuit voltage of one cell at a state of charge (0, 0.05, 0.1 … 1.0 table).</summary>
    public static double CellOcv(double soc)
    {
        soc = Math.Clamp(soc, 0, 1);
        if (soc < 0.05) return Ocv[0] + (Ocv[1] - Ocv[0]) * soc / 0.05;
        double pos = 1 + (soc - 0.05) / 0.1;
        int i = Math.Min((int)pos, Ocv.Length - 2);
        return Ocv[i] + (Ocv[i + 1] - Ocv[i]) * (pos - i);
    }

    public double OpenCircuitVoltage => Cells * CellOcv(StateOfCharge);
    public double InternalOhms => Cells * CellResistanceOhms * (1 + 2 * Math.Pow(1 - Math.Clamp(StateOfCharge, 0, 1), 2));

    public override void Stamp(double[,] A, double[] b, double dt)
        => StampSeriesDrop(A, b, NodeMinus, NodePlus, -OpenCircuitVoltage, 1 / InternalOhms);

    public override void UpdateState(double[] x, double dt)
    {
        TerminalVoltage = Volt(x, NodePlus) - Volt(x, NodeMinus);
        Current = (OpenCircuitVoltage - TerminalVoltage) / InternalOhms;
        StateOfCharge = Math.Clamp(StateOfCharge - Current * dt * TimeAcceleration / (CapacityMah * 3.6), 0, 1);
    }

    public override double PowerDissipated => Current * Current * InternalOhms;

    public void WriteTelemetry(string id, Dictionary<string, double> telemetry)
    {
        telemetry[id + ".soc"] = StateOfCharge;
        telemetry[id + ".volts"] = TerminalVoltage;
        telemetry[id + ".amps"] = Current;
        telemetry[id + ".cRate"] = Current / (CapacityMah / 1000);
    }
}
