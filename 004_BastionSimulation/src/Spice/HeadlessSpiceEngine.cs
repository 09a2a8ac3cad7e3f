using System;
using System.Collections.Generic;
using System.Linq;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Spice;

/// <summary>
/// Solves a schematic's operating point without the live engine, for the physics checks. NgSpice
/// runs the ngspice found on PATH; Auto uses it when it is there and can model every part, the
/// in-house MNA solver otherwise; SpiceSharp and SpiceSharpInMemory are answered by the in-house
/// solver, since no SpiceSharp library ships with this build.
/// </summary>
public sealed class HeadlessSpiceEngine
{
    public SpiceBackend Backend { get; set; } = SpiceBackend.Auto;

    public const string MnaEngineName = "Bastion MNA";

    public SpiceSimulationResult RunOperatingPoint(SchematicDocument doc)
    {
        var solver = new MnaSolver(doc);
        var notes = new List<string>();
        if (Backend is SpiceBackend.NgSpice or SpiceBackend.Auto)
        {
            var deck = SpiceNetlistGenerator.Build(solver, ".op");
            if (Backend == SpiceBackend.NgSpice) return FromNgSpice(solver, deck);
            if (NgSpice.Locate() is null) notes.Add("ngspice is not on PATH; the in-house MNA solver answered.");
            else if (deck.Skipped.Count > 0) notes.Add($"ngspice has no model for {string.Join(", ", deck.Skipped)}; the in-house MNA solver answered.");
            else return FromNgSpice(solver, deck);
        }
        else if (Backend == SpiceBackend.SpiceSharp)
            notes.Add("SpiceSharp is not part of this build; the in-house MNA solver answered.");

        var result = new SpiceSimulationResult { Engine = MnaEngineName, Success = solver.SolveOperatingPoint() };
        result.Messages.AddRange(notes);
        result.Messages.AddRange(solver.Warnings);
        if (!result.Success) result.Messages.Add($"Newton did not settle within {Math.Max(solver.MaxIterations, 100)} iterations.");
        var sol = solver.BuildSolution();
        foreach (var (k, v) in sol.NetVoltages) result.OperatingPointVoltages[k] = v;
        foreach (var (k, v) in sol.ComponentCurrents) result.BranchCurrents[k] = v;
        foreach (var (k, v) in sol.ComponentPowers) result.ComponentWattage[k] = v;
        return result;
    }

    /// <summary>
    /// The ngspice operating point, named as the schematic names it. Resistive parts get their
    /// current and heat from the voltages across them; voltage sources their current from ngspice.
    /// </summary>
    private static SpiceSimulationResult FromNgSpice(MnaSolver solver, SpiceNetlistGenerator.Deck deck)
    {
        var result = new SpiceSimulationResult { Engine = "ngspice" };
        result.Messages.AddRange(deck.Skipped.Select(s => $"not modelled in SPICE: {s}"));
        var run = NgSpice.Simulate(deck.Text);
        result.Messages.Add(run.Message);
        var op = run.Plots.FirstOrDefault(p => p.Name.StartsWith("Operating", StringComparison.OrdinalIgnoreCase));
        if (!run.Success || op is null) return result;
        result.Success = true;

        double V(int node) => node <= 0 ? 0 : op.Vectors.TryGetValue($"v({SpiceNetlistGenerator.Node(node)})", out var v) ? v[0].Real : 0;
        foreach (var (net, node) in solver.NetNodes) result.OperatingPointVoltages[net] = V(node);
        void Resistive(string id, int a, int b, double ohms)
        {
            double i = (V(a) - V(b)) / ohms;
            result.ComponentWattage[id] = result.ComponentWattage.GetValueOrDefault(id) + i * i * ohms;
            result.BranchCurrents[id] = Math.Max(result.BranchCurrents.GetValueOrDefault(id), Math.Abs(i));
        }
        foreach (var d in solver.Devices)
        {
            switch (d)
            {
                case ResistorDevice r: Resistive(r.ComponentId, r.NodeA, r.NodeB, Math.Max(r.Resistance, 1e-6)); break;
                case VoltageSourceDevice v when op.Vectors.TryGetValue($"i({deck.SourceNames[v]})", out var i):
                    result.BranchCurrents[v.ComponentId] = Math.Abs(i[0].Real);
                    result.ComponentWattage.TryAdd(v.ComponentId, 0);
                    break;
            }
        }
        return result;
    }
}
