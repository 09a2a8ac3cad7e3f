using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Bastion.Simulation.Mna;

public enum McMetric
{
    NodeVoltage,
    TotalPower,
    /// <summary>
    /// Frequency where the response falls 3 dB, about 0.707 of the reference amplitude.
    /// </summary>
    MinusThreeDbHz,
    GainDbAtHz,
    // The names the Monte Carlo view uses.
    DcVoltage = NodeVoltage,
    SupplyPower = TotalPower,
    LowPassCorner = MinusThreeDbHz,
    AcGainAt = GainDbAtHz
}

public interface ITelemetrySource
{
    void WriteTelemetry(string id, Dictionary<string, double> telemetry);
}

/// <summary>
/// Interface for components that need to be updated
/// after each solver iteration (e.g. non-linear devices).
/// </summary>
public interface INonlinearDevice
{
    /// <returns>True once the device has settled: its stamp no longer moves, so Newton may stop.</returns>
    bool UpdateOperatingPoint(double[] solution);
}
