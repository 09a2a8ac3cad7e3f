using System;
using System.Collections.Generic;
using System.Linq;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Engine;

/// <summary>What the engine publishes after each frame, for the canvas, the stats panel and the log.</summary>
public sealed partial class SimulationEngine
{
    /// <summary>Samples kept per probe: the scope overlay shows the latest this many steps.</summary>
    public const int ProbeSamples = 400;

    /// <summary>Spacing of the current-flow dots along a wire, in canvas units.</summary>
    public const double ParticleSpacing = 24.0;

    private IReadOnlyList<PowerRatingReport> _problems = [];
    private readonly Dictionary<string, double> _junctions = new();
    private readonly Dictionary<string, double> _limits = new();
    private readonly Dictionary<string, List<ProbeWaveformPoint>> _probes = new();
    private readonly List<(string Key, string NetId)> _probeNets = new();
    private readonly Dictionary<string, SegmentParticleState> _segments = new();
    private bool _transientSeen;
    private double _settledSince = double.NaN;

    /// <summary>The parts over (or near) their rating, or fitted the wrong way round, after the last frame.</summary>
    public IReadOnlyList<PowerRatingReport> LatestPowerProblems => _problems;

    /// <summary>Junction temperature (°C) of every part with a θJA, lagging its dissipation by the package's thermal time constant.</summary>
    public IReadOnlyDictionary<string, double> JunctionTemperatures => _junctions;

    /// <summary>Maximum junction temperature (°C) of the same parts.</summary>
    public IReadOnlyDictionary<string, double> JunctionLimits => _limits;

    public (string ComponentId, double TempC)? HottestJunction { get; private set; }

    /// <summary>One trace per probe of the document, keyed by probe id.</summary>
    public IReadOnlyDictionary<string, List<ProbeWaveformPoint>> ProbeWaveforms => _probes;

    /// <summary>Current-flow dots per wire segment, keyed by segment id.</summary>
    public IReadOnlyDictionary<string, SegmentParticleState> SegmentStates => _segments;

    private void ResetOutputs()
    {
        _problems = [];
        _junctions.Clear();
        _limits.Clear();
        _segments.Clear();
        HottestJunction = null;
        AchievedSpeed = 0;
    }

    /// <summary>Empties the probe traces and the settling watch; called whenever time restarts.</summary>
    private void ResetTrace()
    {
        _probes.Clear();
        _probeNets.Clear();
        foreach (var p in _doc?.Probes ?? [])
        {
            string key = string.IsNullOrEmpty(p.Id) ? p.Label : p.Id;
            if (_probes.ContainsKey(key)) continue;
            _probes[key] = new List<ProbeWaveformPoint>();
            _probeNets.Add((key, p.TargetNetId));
        }
        _transientSeen = false;
        _settledSince = double.NaN;
    }

    private void RecordProbes(MnaSolver solver)
    {
        foreach (var (key, net) in _probeNets)
            _probes[key].Add(new ProbeWaveformPoint { Time = solver.Time, Voltage = solver.NetVoltage(net) });
    }

    private void Publish(MnaSolver solver, double advanced, double ambient)
    {
        foreach (var trace in _probes.Values)
            if (trace.Count > ProbeSamples) trace.RemoveRange(0, trace.Count - ProbeSamples);

        var sol = solver.BuildSolution();
        foreach (var mcu in _mcus) mcu.PublishCurrents(sol);
        LastSolution = sol;
        var flat = _flat!;
        var reports = PowerRatingMonitor.Evaluate(flat, sol, ambient);
        var problems = reports.Where(r => r.Level != RatingLevel.Ok).ToList();
        foreach (var d in solver.Devices)
        {
            if (d.PolarityFault is not { } fault || problems.Any(p => p.ComponentId == d.ComponentId && p.Level == RatingLevel.Reverse)) continue;
            var comp = flat.Components.FirstOrDefault(c => c.Id == d.ComponentId);
            string name = comp is null ? d.ComponentId : string.IsNullOrWhiteSpace(comp.CustomLabel) ? comp.Name : comp.CustomLabel;
            problems.Add(new PowerRatingReport(d.ComponentId, name, sol.ComponentPowers.GetValueOrDefault(d.ComponentId), 0,
                RatingLevel.Reverse, null, Note: fault));
        }
        _problems = problems;

        foreach (var r in reports.Where(r => r.ThetaJa > 0))
        {
            double steady = ambient + r.DissipationWatts * r.ThetaJa;
            double tj = _junctions.TryGetValue(r.ComponentId, out var t) ? t : ambient;
            _junctions[r.ComponentId] = tj + (steady - tj) * (1 - Math.Exp(-advanced / Math.Max(r.ThermalTimeConstant, 1e-3)));
            _limits[r.ComponentId] = r.TjMaxC > 0 ? r.TjMaxC : 150.0;
        }
        HottestJunction = null;
        if (_junctions.Count > 0)
        {
            var hot = _junctions.MaxBy(kv => kv.Value);
            HottestJunction = (hot.Key, hot.Value);
        }

        UpdateParticles(solver, flat);
    }

    /// <summary>
    /// Moves the dots on every wire segment. A net carries the current its pins push in; the dots
    /// run from where that current enters (the weighted centre of the source pins) towards where it
    /// leaves, faster for more current (logarithmically, 1 µA to amperes stay readable).
    /// </summary>
    private void UpdateParticles(MnaSolver solver, SchematicDocument flat)
    {
        // Current into each (component, node) from its devices' terminals.
        var into = new Dictionary<(string, int), double>();
        foreach (var d in solver.Devices)
            foreach (var (node, amps) in d.TerminalCurrents)
                into[(d.ComponentId, node)] = into.GetValueOrDefault((d.ComponentId, node)) + amps;

        var pinsOnNet = new Dictionary<string, List<(Point2D At, double Amps)>>();
        foreach (var c in flat.Components)
        {
            var byNode = c.Pins.Select(p => (Pin: p, Net: solver.NetOf(c.Id, p.PinId)))
                .Where(t => t.Net is not null && solver.NetNodes.ContainsKey(t.Net))
                .GroupBy(t => solver.NetNodes[t.Net!]);
            foreach (var g in byNode)
            {
                double amps = -into.GetValueOrDefault((c.Id, g.Key)) / g.Count(); // into the net
                foreach (var (pin, net) in g)
                {
                    if (!pinsOnNet.TryGetValue(net!, out var list)) pinsOnNet[net!] = list = new();
                    list.Add((c.GetAbsolutePinPosition(pin), amps));
                }
            }
        }

        foreach (var net in flat.Nets)
        {
            var pins = pinsOnNet.GetValueOrDefault(net.Id) ?? [];
            double total = pins.Where(p => p.Amps > 0).Sum(p => p.Amps);
            var (sx, sy) = Centre(pins.Where(p => p.Amps > 0));
            var (kx, ky) = Centre(pins.Where(p => p.Amps < 0));
            for (int i = 0; i < net.Segments.Count; i++)
            {
                var seg = net.Segments[i];
                string key = string.IsNullOrEmpty(seg.Id) ? $"{net.Id}#{i}" : seg.Id;
                if (!_segments.TryGetValue(key, out var state)) _segments[key] = state = new SegmentParticleState { SegmentId = key };
                double dx = seg.X2 - seg.X1, dy = seg.Y2 - seg.Y1, len = Math.Sqrt(dx * dx + dy * dy);
                state.Length = len;
                state.DirX = len > 0 ? dx / len : 0;
                state.DirY = len > 0 ? dy / len : 0;
                double sign = state.DirX * (kx - sx) + state.DirY * (ky - sy) < 0 ? -1 : 1;
                state.CurrentAmps = sign * total;
                state.ParticlePoints.Clear();
                if (total < 1e-6 || len <= 0) continue;
                double pace = Math.Min(2.0 * Math.Log10(total / 1e-6), 12.0);
                state.ParticleOffset = ((state.ParticleOffset + sign * pace) % ParticleSpacing + ParticleSpacing) % ParticleSpacing;
                for (double s = state.ParticleOffset; s < len; s += ParticleSpacing)
                    state.ParticlePoints.Add(new Point2D(seg.X1 + state.DirX * s, seg.Y1 + state.DirY * s));
            }
        }
    }

    private static (double X, double Y) Centre(IEnumerable<(Point2D At, double Amps)> pins)
    {
        double w = 0, x = 0, y = 0;
        foreach (var (at, amps) in pins) { double a = Math.Abs(amps); w += a; x += at.X * a; y += at.Y * a; }
        return w > 0 ? (x / w, y / w) : (0, 0);
    }

    /// <summary>
    /// Watches the state settle. With <see cref="LoopTransient"/>: once a frame has moved the state
    /// (a transient ran) and the state has since stopped moving, it is shown settled for as long as the transient took, and at
    /// least a wall-clock second, before time wraps back to 0 and the power-on transient replays.
    /// </summary>
    private void LoopIfSettled(MnaSolver solver, double[] reference, double frameStart)
    {
        var x = solver.Solution;
        double scale = 1, delta = 0;
        for (int i = 0; i < x.Length; i++)
        {
            scale = Math.Max(scale, Math.Abs(x[i]));
            delta = Math.Max(delta, Math.Abs(x[i] - reference[i]));
        }
        if (delta > 1e-4 * scale) { _transientSeen = true; _settledSince = double.NaN; }
        else if (delta > 1e-6 * scale) _settledSince = double.NaN;
        else if (double.IsNaN(_settledSince)) _settledSince = frameStart;

        // A circuit with microcontrollers keeps its state in the firmware, which a settled
        // solution says nothing about, so it is not rebooted.
        if (LoopTransient && _mcus.Count == 0 && _transientSeen && !double.IsNaN(_settledSince) && solver.Time - _settledSince >= Math.Max(_settledSince, _speed * 1.0))
            Restart();
    }
}
