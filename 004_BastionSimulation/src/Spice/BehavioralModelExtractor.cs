using System;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Spice;

/// <summary>
/// Measures the Thevenin equivalent a circuit presents between two nets: the open-circuit
/// voltage from its operating point, the resistance from how far a small test current pushed
/// into the output moves it (for a nonlinear circuit, the slope at its operating point).
/// </summary>
public sealed class BehavioralModelExtractor
{
    /// <summary>The test current (A): small enough to keep a nonlinear circuit near its operating point.</summary>
    public const double TestCurrent = 1e-4;

    /// <summary>Nets are given by id or name; "GND" or "0" not drawn as a net is ground.</summary>
    public BehavioralModel ExtractModel(SchematicDocument doc, string inNet, string outNet, string refNet, string name)
    {
        var open = new MnaSolver(doc);
        int outNode = Node(open, outNet), refNode = Node(open, refNet);
        if (outNode == refNode) throw new ArgumentException($"'{outNet}' and '{refNet}' are the same node: there is no port between them.");
        if (!open.SolveOperatingPoint()) throw new InvalidOperationException("The operating point did not converge.");
        double voc = open.NodeVoltage(outNode) - open.NodeVoltage(refNode);

        var loaded = new MnaSolver(doc);
        loaded.Add(new CurrentSourceDevice { NodePlus = refNode, NodeMinus = outNode, Current = TestCurrent, ComponentId = "#test" });
        if (!loaded.SolveOperatingPoint()) throw new InvalidOperationException("The circuit did not converge with the test current applied.");
        double rth = (loaded.NodeVoltage(outNode) - loaded.NodeVoltage(refNode) - voc) / TestCurrent;

        return new BehavioralModel
        {
            Name = name, InputNet = inNet, OutputNet = outNet, ReferenceNet = refNet,
            TheveninVoltage = voc, TheveninResistance = Math.Max(rth, 0),
        };
    }

    private static int Node(MnaSolver solver, string net)
        => AcAnalysis.NodeOf(solver, net)
           ?? (net.Equals("GND", StringComparison.OrdinalIgnoreCase) || net == "0" ? 0 : throw new ArgumentException($"Net '{net}' is not in the circuit."));
}
