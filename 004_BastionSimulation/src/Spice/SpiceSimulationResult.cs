using System.Collections.Generic;

namespace Bastion.Simulation.Spice;

/// <summary>An operating point as the SPICE-side checks read it, whichever backend solved it.</summary>
public sealed class SpiceSimulationResult
{
    public bool Success { get; set; }

    /// <summary>Which simulator answered ("ngspice", "Bastion MNA").</summary>
    public string Engine { get; set; } = "";

    public List<string> Messages { get; } = new();

    /// <summary>Voltage of every net against ground, by net id.</summary>
    public Dictionary<string, double> OperatingPointVoltages { get; } = new();

    /// <summary>Current through each component (A), by component id.</summary>
    public Dictionary<string, double> BranchCurrents { get; } = new();

    /// <summary>Power each component dissipates (W), by component id.</summary>
    public Dictionary<string, double> ComponentWattage { get; } = new();
}
