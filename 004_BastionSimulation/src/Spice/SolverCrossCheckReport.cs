using System.Collections.Generic;
using System.Linq;

namespace Bastion.Simulation.Spice;

/// <summary>
/// The in-house solver against ngspice on one circuit: per net the two voltages (the final ones
/// of a transient) and the largest difference seen. A net agrees when every compared value lies
/// within the tolerance plus 1 % of the ngspice voltage.
/// </summary>
public sealed class SolverCrossCheckReport
{
    public sealed record NetRow(string NetId, string NetName, double Mna, double NgSpice, double MaxDiff, bool Within);

    public CrossCheckAnalysis Analysis { get; init; }
    public bool NgSpiceAvailable { get; set; }

    /// <summary>Both simulators produced a result.</summary>
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public double ToleranceVolts { get; init; }
    public int Samples { get; set; }
    public List<NetRow> Nets { get; } = new();
    public List<string> Notes { get; } = new();

    public double MaxDiff => Nets.Select(n => n.MaxDiff).DefaultIfEmpty(0).Max();

    /// <summary>Root mean square of the differences over every compared net and time.</summary>
    public double RmsDiff { get; set; }

    public bool Agree => Success && Nets.Count > 0 && Nets.All(n => n.Within);

    public object ToJsonObject() => new
    {
        analysis = Analysis == CrossCheckAnalysis.Tran ? "tran" : "op",
        ngspiceAvailable = NgSpiceAvailable,
        success = Success,
        agree = Agree,
        message = Message,
        toleranceVolts = ToleranceVolts,
        samples = Samples,
        maxDiff = MaxDiff,
        rmsDiff = RmsDiff,
        nets = Nets.Select(n => new { netId = n.NetId, name = n.NetName, mna = n.Mna, ngspice = n.NgSpice, maxDiff = n.MaxDiff, within = n.Within }).ToArray(),
        notes = Notes.ToArray(),
    };
}
