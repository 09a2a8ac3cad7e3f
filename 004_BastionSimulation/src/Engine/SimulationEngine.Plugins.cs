using System.Collections.Generic;
using System.Linq;
using Bastion.Core.Models;
using Bastion.PluginSDK;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Engine;

/// <summary>
/// The parts that plug-ins simulate (IPluginHost.RegisterSimulationEngine). On every load each part
/// that an engine CanSimulate goes to the first such engine; each step, before the circuit is
/// solved, the engine steps it with the voltages of its connected pins, keyed by pin id and by pin
/// name, and every pin whose id or name it returns is driven at that voltage. An engine with several
/// parts is stepped once for each.
/// </summary>
public sealed partial class SimulationEngine
{
    private List<PluginPart> _pluginParts = new();

    /// <summary>The plug-ins' simulation engines; the App hands over those its plug-ins registered.</summary>
    public List<ISimulationEngine> PluginEngines { get; } = new();

    private void StartPluginParts(MnaSolver solver)
    {
        _pluginParts = new();
        foreach (var engine in PluginEngines) engine.Reset();
        foreach (var c in solver.Document.Components)
        {
            if (PluginEngines.FirstOrDefault(e => e.CanSimulate(c)) is not { } engine) continue;
            var pins = new List<(PinInstance, int)>();
            foreach (var p in c.Pins)
                if (solver.NetOf(c.Id, p.PinId) is { } net && solver.NetNodes.TryGetValue(net, out int node)) pins.Add((p, node));
            var part = new PluginPart(engine, pins) { ComponentId = c.Id };
            solver.Add(part);
            _pluginParts.Add(part);
        }
    }

    /// <summary>
    /// One plug-in part in the circuit: a driven pin is a source of the returned voltage behind
    /// <see cref="DriveOhms"/> to ground, as a microcontroller's output pad is; the other pins are
    /// left open.
    /// </summary>
    private sealed class PluginPart(ISimulationEngine engine, List<(PinInstance Pin, int Node)> pins) : CircuitDevice
    {
        public const double DriveOhms = 25.0;
        private readonly Dictionary<int, double> _drive = new();

        public void Step(MnaSolver solver, double dt)
        {
            var volts = new Dictionary<string, double>();
            foreach (var (pin, node) in pins) volts[pin.Name] = volts[pin.PinId] = solver.NodeVoltage(node);
            var output = engine.Step(solver.Time, dt, volts);
            _drive.Clear();
            foreach (var (pin, node) in pins)
                if (output.TryGetValue(pin.PinId, out double v) || output.TryGetValue(pin.Name, out v)) _drive[node] = v;
        }

        public override void Stamp(double[,] A, double[] b, double dt)
        {
            foreach (var (node, volts) in _drive) StampSeriesDrop(A, b, node, 0, volts, 1 / DriveOhms);
        }
    }
}
