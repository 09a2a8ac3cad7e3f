using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Spice;

/// <summary>
/// Writes a schematic as a SPICE deck for ngspice. The deck is written from the devices the MNA
/// solver built, not from the parts, so both simulators see the same circuit: the same ground,
/// the same values, the same expanded subcircuits. Node k of the solver is "n&lt;k&gt;", ground is
/// "0". Devices SPICE has no primitive for (amplifier macro-models, regulators, drivers) are left
/// out and listed in <see cref="Deck.Skipped"/>.
/// </summary>
public static class SpiceNetlistGenerator
{
    /// <summary>A component value as a number; the same parser the solver reads values with.</summary>
    public static double ParseSpiceValue(string? text, double fallback) => MnaSolver.ParseValue(text, fallback);

    /// <summary>
    /// A number with an engineering suffix both ngspice and the value parser read: 400 → "400",
    /// 4700 → "4.7k", 2.2e6 → "2.2Meg", 1e-7 → "100n".
    /// </summary>
    public static string FormatSpiceNumber(double value)
    {
        if (value == 0 || !double.IsFinite(value)) return value.ToString("G6", CultureInfo.InvariantCulture);
        (double Scale, string Suffix)[] units = [(1e12, "T"), (1e9, "G"), (1e6, "Meg"), (1e3, "k"), (1, ""), (1e-3, "m"), (1e-6, "u"), (1e-9, "n"), (1e-12, "p")];
        double mag = Math.Abs(value);
        var (scale, suffix) = units.FirstOrDefault(u => mag >= u.Scale * (1 - 1e-12), units[^1]);
        return (value / scale).ToString("0.#####", CultureInfo.InvariantCulture) + suffix;
    }

    /// <summary>The deck for a schematic with one analysis line (".op", ".tran 1u 1m", ".ac dec 20 1 1Meg").</summary>
    public static string Generate(SchematicDocument doc, string? analysis = ".op") => Build(new MnaSolver(doc), analysis).Text;

    public static string Node(int node) => node <= 0 ? "0" : "n" + node.ToString(CultureInfo.InvariantCulture);

    /// <summary>A deck and what it took to write it.</summary>
    public sealed class Deck
    {
        public string Text { get; set; } = "";

        /// <summary>Devices left out, "R1 (OpAmpDevice)".</summary>
        public List<string> Skipped { get; } = new();

        /// <summary>The SPICE name of each voltage source device, for its branch current i(name).</summary>
        public Dictionary<VoltageSourceDevice, string> SourceNames { get; } = new();
    }

    /// <summary>
    /// The deck for a built circuit. With <paramref name="acSource"/> that source carries "AC 1"
    /// (the others AC 0); a transient analysis starts from discharged parts ("uic"), as the live engine does.
    /// </summary>
    public static Deck Build(MnaSolver solver, string? analysis, VoltageSourceDevice? acSource = null)
    {
        static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        var lines = new List<string>();
        var models = new List<string>();
        var deck = new Deck();
        int i = 0;
        foreach (var d in solver.Devices)
        {
            i++;
            string tag = $"{i}_{Sanitize(d.ComponentId)}";
            switch (d)
            {
                case ResistorDevice r:
                    lines.Add($"R{tag} {Node(r.NodeA)} {Node(r.NodeB)} {F(Math.Max(r.Resistance, 1e-6))}");
                    break;
                case PotentiometerDevice p:
                    double floor = Math.Max(p.Resistance * 1e-6, 1e-3);
                    lines.Add($"R{tag}a {Node(p.NodeCw)} {Node(p.NodeWiper)} {F(Math.Max(p.Resistance * (1 - p.Position), floor))}");
                    lines.Add($"R{tag}b {Node(p.NodeWiper)} {Node(p.NodeCcw)} {F(Math.Max(p.Resistance * p.Position, floor))}");
                    break;
                case SwitchDevice s:
                    if (!s.IsOpen) lines.Add($"R{tag} {Node(s.NodeA)} {Node(s.NodeB)} {F(SwitchDevice.ContactOhms)}");
                    break;
                case CapacitorDevice c:
                    lines.Add($"C{tag} {Node(c.NodeA)} {Node(c.NodeB)} {F(c.Capacitance)}");
                    break;
                case InductorDevice l:
                    lines.Add($"L{tag} {Node(l.NodeA)} {Node(l.NodeB)} {F(l.Inductance)}");
                    break;
                case VoltageSourceDevice v:
                    string sine = v.Amplitude != 0 && v.FrequencyHz > 0 ? $" SIN({F(v.Offset)} {F(v.Amplitude)} {F(v.FrequencyHz)})" : "";
                    deck.SourceNames[v] = "v" + tag.ToLowerInvariant();
                    lines.Add($"V{tag} {Node(v.NodePlus)} {Node(v.NodeMinus)} DC {F(v.Offset)} AC {(v == acSource ? 1 : 0)}{sine}");
                    break;
                case CurrentSourceDevice cs:
                    lines.Add($"I{tag} {Node(cs.NodePlus)} {Node(cs.NodeMinus)} DC {F(cs.Current)}");
                    break;
                case DiodeDevice dd:
                    lines.Add($"D{tag} {Node(dd.NodeAnode)} {Node(dd.NodeCathode)} DM{i}");
                    string bv = dd.BreakdownVoltage > 0 ? $" BV={F(dd.BreakdownVoltage)} IBV={F(dd.BreakdownCurrent)} NBV={F(dd.BreakdownEmission)}" : "";
                    models.Add($".model DM{i} D(IS={F(dd.SaturationCurrent)} N={F(dd.Emission)}{bv})");
                    break;
                case BjtDevice q:
                    lines.Add($"Q{tag} {Node(q.NodeCollector)} {Node(q.NodeBase)} {Node(q.NodeEmitter)} QM{i}");
                    models.Add($".model QM{i} {(q.Pnp ? "PNP" : "NPN")}(IS={F(q.SaturationCurrent)} BF={F(q.BetaF)} BR={F(q.BetaR)})");
                    break;
                case MosfetDevice m:
                    lines.Add($"M{tag} {Node(m.NodeDrain)} {Node(m.NodeGate)} {Node(m.NodeSource)} {Node(m.NodeSource)} MM{i}");
                    models.Add($".model MM{i} {(m.PChannel ? "PMOS" : "NMOS")}(LEVEL=1 VTO={F(m.PChannel ? -m.Threshold : m.Threshold)} KP={F(m.K)} LAMBDA={F(m.Lambda)})");
                    break;
                case ControlledSourceDevice e:
                    lines.Add($"{(e.Branch == 0 ? 'G' : 'E')}{tag} {Node(e.NodePlus)} {Node(e.NodeMinus)} {Node(e.ControlPlus)} {Node(e.ControlMinus)} {F(e.Gain)}");
                    break;
                default:
                    deck.Skipped.Add($"{d.ComponentId} ({d.GetType().Name})");
                    break;
            }
        }

        var sb = new StringBuilder();
        sb.AppendLine($"* {(string.IsNullOrWhiteSpace(solver.Document.Metadata?.Name) ? "Bastion schematic" : solver.Document.Metadata.Name)}");
        // 25 °C is the temperature the device models are written for; rshunt is the solver's Gmin
        // from every node to ground, so a node only a capacitor holds still has a DC path.
        sb.AppendLine($".options temp=25 tnom=25 rshunt={F(1 / MnaSolver.Gmin)}");
        foreach (var s in deck.Skipped) sb.AppendLine($"* not modelled in SPICE: {s}");
        foreach (var l in lines) sb.AppendLine(l);
        foreach (var m in models) sb.AppendLine(m);
        string a = (analysis ?? ".op").Trim();
        if (!a.StartsWith('.')) a = "." + a;
        if (a.StartsWith(".tran", StringComparison.OrdinalIgnoreCase) && !a.Contains("uic", StringComparison.OrdinalIgnoreCase)) a += " uic";
        sb.AppendLine(a);
        sb.AppendLine(".end");
        deck.Text = sb.ToString();
        return deck;
    }

    private static string Sanitize(string id)
    {
        var s = new string(id.Select(ch => char.IsAsciiLetterOrDigit(ch) ? ch : '_').ToArray());
        return s.Length == 0 ? "x" : s;
    }
}
