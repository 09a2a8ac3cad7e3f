using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bastion.Core.Library;
using Bastion.Core.Models;

namespace Bastion.Simulation.Mna;

/// <summary>
/// Tolerance analysis: every toleranced value is drawn at random (normal, σ = tolerance / 3,
/// clipped at ± tolerance, as a manufacturer's distribution is), the circuit is re-solved and the
/// chosen metric measured. The draws come from the spec's seed, so a run repeats exactly.
/// </summary>
public static class MonteCarloAnalysis
{
    private sealed record Item(ComponentInstance Component, string Parameter, double Nominal, double Fraction, string Label);

    /// <summary>Each varied value: a label for the user, the parameter ("value", "hFE", "vgsTh") and its tolerance as a fraction.</summary>
    public static IReadOnlyList<(string Label, string Parameter, double Fraction)> ToleranceTable(SchematicDocument doc)
        => Toleranced(doc).Select(t => (t.Label, t.Parameter, t.Fraction)).ToList();

    public static MonteCarloResult Run(SchematicDocument doc, MonteCarloSpec spec, IProgress<double>? progress)
    {
        var items = Toleranced(doc);
        var result = new MonteCarloResult { LowLimit = spec.LowLimit, HighLimit = spec.HighLimit };
        // The corner found at nominal bounds the search window of every later draw.
        double? corner = null;
        double Measure(double[] factors) => Metric(With(doc, items, factors), spec, ref corner);

        var ones = Enumerable.Repeat(1.0, items.Count).ToArray();
        result.Nominal = Measure(ones);
        var random = new Random(spec.Seed);
        int n = Math.Max(spec.Iterations, 1);
        for (int k = 0; k < n; k++)
        {
            var factors = items.Select(t => 1 + t.Fraction * Math.Clamp(Gaussian(random) / 3, -1, 1)).ToArray();
            double v = Measure(factors);
            if (double.IsFinite(v)) result.Samples.Add(v); else result.Failed++;
            progress?.Report((k + 1) / (double)n);
        }

        for (int i = 0; i < items.Count; i++)
        {
            double Corner(double sign) { var f = (double[])ones.Clone(); f[i] = 1 + sign * items[i].Fraction; return Measure(f); }
            double swing = Corner(+1) - Corner(-1);
            if (double.IsFinite(swing))
                result.Sensitivities.Add(new McSensitivity(items[i].Component.Id, items[i].Parameter, items[i].Fraction * 100, swing));
        }
        result.Sensitivities.Sort((a, b) => Math.Abs(b.Swing).CompareTo(Math.Abs(a.Swing)));
        return result;
    }

    private static List<Item> Toleranced(SchematicDocument doc)
    {
        var items = new List<Item>();
        foreach (var c in doc.Components)
        {
            var def = string.IsNullOrEmpty(c.DefinitionId) ? null : StandardLibraryCatalog.FindById(c.DefinitionId);
            (string Parameter, double Tolerance, double Nominal)? what = def?.Symbol switch
            {
                SymbolType.Resistor or SymbolType.Potentiometer => ("value", 0.05, MnaSolver.ParseValue(c.Value, MnaSolver.ParseValue(def.DefaultValue, double.NaN))),
                SymbolType.Capacitor or SymbolType.CapacitorPolarized or SymbolType.Inductor
                    => ("value", 0.10, MnaSolver.ParseValue(c.Value, MnaSolver.ParseValue(def.DefaultValue, double.NaN))),
                SymbolType.BjtNpn or SymbolType.BjtPnp => ("hFE", 0.30, MnaSolver.Param(c, "hFE", 100)),
                SymbolType.Nmos or SymbolType.Pmos or SymbolType.MosfetPch => ("vgsTh", 0.10, Math.Abs(MnaSolver.Param(c, "vgsTh", double.NaN))),
                _ => null,
            };
            if (what is not { } w || !double.IsFinite(w.Nominal) || w.Nominal == 0) continue;
            // The part's own "tolerance" wins: "5%" is read as 0.05, a bare number above 1 as percent.
            double tol = MnaSolver.Param(c, "tolerance", w.Tolerance);
            if (tol >= 1) tol /= 100;
            if (tol <= 0) continue;
            items.Add(new Item(c, w.Parameter, w.Nominal, tol, $"{c.Id} {(w.Parameter == "value" ? c.Value : w.Parameter)}"));
        }
        return items;
    }

    /// <summary>
    /// The document with each varied value scaled by its factor. Only the varied parts are copied;
    /// nets, pins and the rest are shared, since the solver only reads them.
    /// </summary>
    private static SchematicDocument With(SchematicDocument doc, List<Item> items, double[] factors)
    {
        var copies = new Dictionary<ComponentInstance, ComponentInstance>();
        for (int i = 0; i < items.Count; i++)
        {
            var c = items[i].Component;
            if (!copies.TryGetValue(c, out var copy))
                copies[c] = copy = new ComponentInstance
                {
                    Id = c.Id, DefinitionId = c.DefinitionId, Name = c.Name, Value = c.Value,
                    Parameters = new Dictionary<string, object>(c.Parameters), Pins = c.Pins,
                };
            double v = items[i].Nominal * factors[i];
            if (items[i].Parameter == "value") copy.Value = v.ToString("R", CultureInfo.InvariantCulture);
            else copy.Parameters[items[i].Parameter] = v;
        }
        return new SchematicDocument
        {
            Settings = doc.Settings, Nets = doc.Nets,
            Components = doc.Components.Select(c => copies.GetValueOrDefault(c) ?? c).ToList(),
        };
    }

    /// <summary>The metric of one circuit; NaN when it does not solve or has no such value.</summary>
    private static double Metric(SchematicDocument doc, MonteCarloSpec spec, ref double? corner)
    {
        var solver = new MnaSolver(doc);
        if (!solver.SolveOperatingPoint()) return double.NaN;
        switch (spec.Metric)
        {
            case McMetric.TotalPower:
                return solver.Devices.Sum(d => d.PowerDissipated);
            case McMetric.NodeVoltage:
                return AcAnalysis.NodeOf(solver, spec.NetId) is { } node
                    ? solver.NodeVoltage(node)
                    : throw new ArgumentException($"Net '{spec.NetId}' is not in the circuit.");
            case McMetric.GainDbAtHz:
                return new AcAnalysis.Linearised(solver, spec.NetId, spec.InputSourceId).Point(spec.FrequencyHz).MagnitudeDb;
            default:
                var lin = new AcAnalysis.Linearised(solver, spec.NetId, spec.InputSourceId);
                var f = corner is { } c ? lin.MinusThreeDb(c / 10, c * 10) : lin.MinusThreeDb(1e-2, 1e10);
                corner ??= f;
                return f ?? double.NaN;
        }
    }

    /// <summary>A standard normal draw (Box–Muller).</summary>
    private static double Gaussian(Random random)
        => Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
}
