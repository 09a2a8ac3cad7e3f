namespace Bastion.Simulation.Mna;

/// <summary>What a Monte Carlo run measures, how often, and the limits a sample must meet.</summary>
public sealed class MonteCarloSpec
{
    public McMetric Metric { get; set; } = McMetric.NodeVoltage;

    /// <summary>The measured net (id or name); not needed for the power metric.</summary>
    public string NetId { get; set; } = "";

    /// <summary>The source driven for the AC metrics; null picks one as the Bode sweep does.</summary>
    public string? InputSourceId { get; set; }

    /// <summary>Frequency of the gain metric (Hz).</summary>
    public double FrequencyHz { get; set; } = 1e3;

    public int Iterations { get; set; } = 200;

    /// <summary>The same seed draws the same values, so a run can be repeated exactly.</summary>
    public int Seed { get; set; } = 1;

    public double? LowLimit { get; set; }
    public double? HighLimit { get; set; }
}
