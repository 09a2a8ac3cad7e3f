using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Simulation.Solvers;

namespace Bastion.Simulation.Mna;

/// <summary>
/// Assembles a schematic into one MNA system and solves it: the DC operating point, and
/// transient steps (backward Euler) with Newton iterations over the nonlinear devices, each
/// linear solve done by <see cref="LinearSystemSolver"/>. Node 0 is ground and unknown k is row
/// k − 1 (see <see cref="CircuitDevice"/>). The devices, the net-to-node map and
/// <see cref="StampAll"/> are public so other analyses (small-signal AC, Monte Carlo) can build on
/// the same circuit.
/// </summary>
public sealed partial class MnaSolver
{
    /// <summary>Conductance from every node to ground (and across junctions) that keeps a floating node solvable.</summary>
    public const double Gmin = 1e-12;

    private readonly List<CircuitDevice> _devices = new();
    private readonly List<INonlinearDevice> _nonlinear = new();
    private readonly Dictionary<string, int> _netNodes = new(StringComparer.Ordinal);
    private readonly List<bool> _isVoltage = new();
    private double[,] _a = new double[0, 0];
    private double[] _b = [];

    /// <summary>Builds the system for a (flat) schematic; parts without an analog model add nothing.</summary>
    public MnaSolver(SchematicDocument doc)
    {
        Document = doc;
        var sim = doc.Settings?.Simulation;
        if (sim is not null)
        {
            MaxIterations = Math.Max(sim.MaxIterations, 1);
            Tolerance = sim.ConvergenceTolerance > 0 ? sim.ConvergenceTolerance : Tolerance;
            AmbientC = sim.AmbientTemperatureC;
        }
        Build();
        Solution = new double[Size];
    }

    public SchematicDocument Document { get; }
    public IReadOnlyList<CircuitDevice> Devices => _devices;

    /// <summary>Node number of every net, by net id; ground nets are 0.</summary>
    public IReadOnlyDictionary<string, int> NetNodes => _netNodes;

    /// <summary>Number of unknowns (node voltages and branch currents).</summary>
    public int Size => _isVoltage.Count;

    /// <summary>The last solution vector (unknown k at index k − 1).</summary>
    public double[] Solution { get; private set; }

    /// <summary>Simulated time (s) of the last step, or of the step being solved.</summary>
    public double Time { get; private set; }

    public int MaxIterations { get; set; } = 25;
    public double Tolerance { get; set; } = 1e-6;
    public double AmbientC { get; set; } = 25.0;

    /// <summary>Whether the last solve settled within <see cref="MaxIterations"/>.</summary>
    public bool Converged { get; private set; } = true;

    /// <summary>Parts whose model failed to build, with the reason; they are left out of the circuit.</summary>
    public List<string> Warnings { get; } = new();

    /// <summary>A new node voltage unknown (an internal node of a device).</summary>
    public int AddNode() { _isVoltage.Add(true); return _isVoltage.Count; }

    /// <summary>A new branch-current unknown (a voltage source or inductor).</summary>
    public int AddBranch() { _isVoltage.Add(false); return _isVoltage.Count; }

    public bool IsVoltage(int unknown) => unknown > 0 && _isVoltage[unknown - 1];

    public void Add(CircuitDevice device)
    {
        device.Owner = this;
        _devices.Add(device);
        if (device is INonlinearDevice n) _nonlinear.Add(n);
    }

    public double NodeVoltage(int node) => node <= 0 || node > Solution.Length ? 0.0 : Solution[node - 1];

    public double NetVoltage(string netId) => _netNodes.TryGetValue(netId, out int n) ? NodeVoltage(n) : 0.0;

    /// <summary>Stamps every device plus <see cref="Gmin"/> on each node.</summary>
    public void StampAll(double[,] A, double[] b, double dt)
    {
        foreach (var d in _devices) d.Stamp(A, b, dt);
        for (int i = 0; i < _isVoltage.Count; i++)
            if (_isVoltage[i]) A[i, i] += Gmin;
    }

    /// <summary>The DC operating point at the present time: capacitors open, inductors shorted.</summary>
    public bool SolveOperatingPoint()
    {
        Converged = Newton(0, Math.Max(MaxIterations, 100));
        Measure(0);
        return Converged;
    }

    /// <summary>
    /// Advances the circuit by dt. With measure set, the terminal currents and powers of every
    /// device are taken from this step (costly on a big circuit, so done once a frame).
    /// </summary>
    public bool Step(double dt, bool measure = false)
    {
        Time += dt;
        Converged = Newton(dt, MaxIterations);
        if (measure) Measure(dt);
        foreach (var d in _devices) d.UpdateState(Solution, dt);
        return Converged;
    }

    private bool Newton(double dt, int maxIterations)
    {
        int n = Size;
        if (_a.GetLength(0) != n) { _a = new double[n, n]; _b = new double[n]; }
        for (int it = 0; it < maxIterations; it++)
        {
            Array.Clear(_a);
            Array.Clear(_b);
            StampAll(_a, _b, dt);
            var x = LinearSystemSolver.Solve(_a, _b);
            foreach (double v in x)
                if (!double.IsFinite(v)) return false; // keep the last good solution
            Solution = x;
            bool settled = true;
            foreach (var d in _nonlinear) settled &= d.UpdateOperatingPoint(x);
            if (settled) return true;
        }
        return false;
    }

    /// <summary>
    /// Stamps each device on its own and takes the residual A·x − b at the solution: on a node row
    /// that is the current flowing from the node into the device, which gives its terminal
    /// currents and the power it takes in, whatever the device is.
    /// </summary>
    private void Measure(double dt)
    {
        int n = Size;
        var A = new double[n, n];
        var b = new double[n];
        var x = Solution;
        var terminals = new List<(int Node, double Amps)>();
        foreach (var d in _devices)
        {
            Array.Clear(A);
            Array.Clear(b);
            d.Stamp(A, b, dt);
            terminals.Clear();
            double power = 0;
            for (int i = 0; i < n; i++)
            {
                if (!_isVoltage[i]) continue;
                double r = -b[i];
                for (int j = 0; j < n; j++) r += A[i, j] * x[j];
                if (r == 0) continue;
                terminals.Add((i + 1, r));
                power += x[i] * r;
            }
            // Whatever the other terminals do not return flows into ground.
            double toGround = 0;
            foreach (var (_, amps) in terminals) toGround -= amps;
            if (terminals.Count > 0 && Math.Abs(toGround) > 1e-12 * terminals.Max(t => Math.Abs(t.Amps))) terminals.Add((0, toGround));
            d.TerminalCurrents = terminals.ToArray();
            d.TerminalPower = power;
        }
    }

    /// <summary>The present state, named the way the schematic names it.</summary>
    public MnaSolution BuildSolution()
    {
        var sol = new MnaSolution { Time = Time, Converged = Converged };
        foreach (var (net, node) in _netNodes) sol.NetVoltages[net] = NodeVoltage(node);
        var nodeCurrents = new Dictionary<string, Dictionary<int, double>>();
        foreach (var d in _devices)
        {
            sol.ComponentPowers[d.ComponentId] = sol.ComponentPowers.GetValueOrDefault(d.ComponentId) + d.PowerDissipated;
            if (!nodeCurrents.TryGetValue(d.ComponentId, out var perNode)) nodeCurrents[d.ComponentId] = perNode = new();
            foreach (var (node, amps) in d.TerminalCurrents) perNode[node] = perNode.GetValueOrDefault(node) + amps;
            if (d is ITelemetrySource t) t.WriteTelemetry(d.ComponentId, sol.Telemetry);
        }
        // Currents between devices of one component cancel node by node, so what is left is what
        // its pins carry.
        foreach (var (id, perNode) in nodeCurrents)
        {
            double sum = 0;
            foreach (var amps in perNode.Values) sum += Math.Abs(amps);
            sol.ComponentCurrents[id] = sum / 2;
        }
        return sol;
    }

    /// <summary>
    /// A component value or parameter as a number, through the SPICE value parser
    /// (<see cref="SpiceSubcircuitParser.ParseSpiceValue"/>: "10k", "4.7uF", "0.125W"). Also takes
    /// "µ", a leading "+", "Ohm" spelled out and a trailing "%" (a fraction). Anything else gives the fallback.
    /// </summary>
    public static double ParseValue(string? text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        var s = text.Trim().Replace('µ', 'u').Replace('μ', 'u').TrimStart('+');
        bool percent = s.EndsWith('%');
        if (percent) s = s[..^1];
        foreach (var unit in new[] { "ohms", "ohm" })
            if (s.EndsWith(unit, StringComparison.OrdinalIgnoreCase)) { s = s[..^unit.Length]; break; }
        double v = SpiceSubcircuitParser.ParseSpiceValue(s.Trim(), double.NaN);
        if (double.IsNaN(v)) return fallback;
        return percent ? v / 100.0 : v;
    }

    /// <summary>
    /// A parameter of a component as a number (see <see cref="ParseValue"/>); one the instance
    /// lacks (placed over MCP, an older sheet) comes from its part's catalog defaults.
    /// </summary>
    public static double Param(ComponentInstance comp, string key, double fallback)
        => RawParam(comp, key) is { } v ? ParseValue(Convert.ToString(v, CultureInfo.InvariantCulture), fallback) : fallback;

    /// <summary>The instance's own value of a parameter, else its catalog default, else null.</summary>
    private static object? RawParam(ComponentInstance c, string key)
        => c.Parameters.TryGetValue(key, out var v) ? v : Definition(c)?.DefaultParameters.GetValueOrDefault(key);

    /// <summary>A yes/no parameter ("true", "1", a bool); anything else is false, a missing one the fallback.</summary>
    public static bool Flag(ComponentInstance comp, string key, bool fallback)
        => comp.Parameters.TryGetValue(key, out var v) && v is not null
            ? Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim().ToLowerInvariant() is "true" or "1" or "yes" or "on"
            : fallback;

    /// <summary>
    /// Whether a switch or push button is open: its "state" parameter ("Open", "Closed"), which the
    /// canvas toggle, the Properties panel and MCP all set, so the last of them decides; else the
    /// SwitchState of a sheet saved before (true is open); without either, open, as a push button rests.
    /// </summary>
    public static bool IsSwitchOpen(ComponentInstance comp)
    {
        if (comp.Parameters.TryGetValue("state", out var s) && s is not null)
        {
            var t = Convert.ToString(s, CultureInfo.InvariantCulture)?.Trim().ToLowerInvariant();
            return t is not ("closed" or "close" or "on" or "pressed" or "true" or "1");
        }
        if (comp.Parameters.ContainsKey("switchState")) return comp.SwitchState;
        return true;
    }
}
