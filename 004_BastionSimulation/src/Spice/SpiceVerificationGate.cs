using System;
using System.Collections.Generic;
using System.Linq;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Spice;

/// <summary>
/// The SPICE gates the automation server offers: the physics linter (operating point plus the
/// assertion checker) and a raw ngspice run. Both return plain objects for JSON.
/// </summary>
public static class SpiceVerificationGate
{
    /// <summary>
    /// Solves the operating point (ngspice when it can, the in-house solver otherwise) and checks
    /// it. With <paramref name="subcircuitOnly"/> only findings on parts imported from a SPICE
    /// subcircuit, and on the nets they touch, are reported.
    /// </summary>
    public static object Run(SchematicDocument doc, bool subcircuitOnly)
    {
        var result = new HeadlessSpiceEngine { Backend = SpiceBackend.Auto }.RunOperatingPoint(doc);
        var report = new SpiceAssertionChecker().Check(doc, result);
        var violations = report.Violations.AsEnumerable();
        if (subcircuitOnly)
        {
            var parts = doc.Components.Where(c => StandardLibraryCatalog.FindById(c.DefinitionId)?.SpiceModel is not null
                                                  || c.Parameters.ContainsKey("spice_subcircuit")).Select(c => c.Id).ToHashSet();
            var nets = doc.Nets.Where(n => n.Nodes.Any(x => parts.Contains(x.ComponentId))).Select(n => n.Id).ToHashSet();
            violations = violations.Where(v => (v.ComponentId is { } c && parts.Contains(c)) || (v.NetId is { } n && nets.Contains(n)));
        }
        var list = violations.ToList();
        var names = doc.Nets.ToDictionary(n => n.Id, n => string.IsNullOrWhiteSpace(n.Name) ? n.Id : n.Name);
        return new
        {
            warmupCompleted = true,
            converged = result.Success,
            engine = result.Engine,
            message = report.Summary,
            diagnosticCode = !result.Success ? "CONVERGENCE_FAILURE"
                : list.FirstOrDefault(v => v.Severity >= PhysicsViolationSeverity.Error)?.Type.ToString() ?? "OK",
            nodeVoltages = result.OperatingPointVoltages.ToDictionary(kv => names.GetValueOrDefault(kv.Key, kv.Key), kv => kv.Value),
            diagnostics = list.Select(v => new
            {
                severity = v.Severity.ToString(), type = v.Type.ToString(), componentId = v.ComponentId, netId = v.NetId,
                message = v.Message, measured = v.MeasuredValue, limit = v.LimitValue, unit = v.Unit, suggestedFix = v.SuggestedFix,
            }).ToArray(),
            recoverySuggestion = list.OrderByDescending(v => v.Severity).FirstOrDefault()?.SuggestedFix ?? "",
            messages = result.Messages.ToArray(),
        };
    }

    /// <summary>
    /// Runs a deck through ngspice: the given one, or the schematic's with the given analysis
    /// (".op" by default). Each vector comes back decimated to at most maxPoints values, node
    /// vectors under their net names; complex (AC) vectors as real and imaginary parts.
    /// </summary>
    public static object RunNgSpice(SchematicDocument doc, string? deck, string? analysis, int maxPoints)
    {
        if (NgSpice.Locate() is null)
            return new { ngspiceAvailable = false, converged = false, message = "ngspice was not found on PATH." };
        var names = new Dictionary<string, string>();
        var skipped = new List<string>();
        if (string.IsNullOrWhiteSpace(deck))
        {
            var solver = new MnaSolver(doc);
            var built = SpiceNetlistGenerator.Build(solver, analysis);
            deck = built.Text;
            skipped = built.Skipped;
            foreach (var net in doc.Nets)
                if (solver.NetNodes.TryGetValue(net.Id, out int node) && node > 0)
                    names.TryAdd($"v({SpiceNetlistGenerator.Node(node)})", $"v({(string.IsNullOrWhiteSpace(net.Name) ? net.Id : net.Name)})");
        }
        var run = NgSpice.Simulate(deck);
        int n = Math.Max(maxPoints, 2);
        return new
        {
            ngspiceAvailable = true,
            converged = run.Success,
            message = run.Message,
            notModelled = skipped.ToArray(),
            deck,
            plots = run.Plots.Select(p =>
            {
                var count = p.Vectors.Values.FirstOrDefault()?.Length ?? 0;
                var keep = count <= n ? Enumerable.Range(0, count).ToArray()
                    : Enumerable.Range(0, n).Select(i => (int)Math.Round(i * (count - 1) / (double)(n - 1))).ToArray();
                return new
                {
                    name = p.Name,
                    points = count,
                    vectors = p.Names.ToDictionary(v => names.GetValueOrDefault(v, v), v => p.IsComplex
                        ? (object)new { re = keep.Select(i => p.Vectors[v][i].Real).ToArray(), im = keep.Select(i => p.Vectors[v][i].Imaginary).ToArray() }
                        : keep.Select(i => p.Vectors[v][i].Real).ToArray()),
                };
            }).ToArray(),
        };
    }
}
