using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Bastion.Core.Models;
using Bastion.Simulation.Solvers;

namespace Bastion.Simulation.Mna;

/// <summary>
/// Small-signal AC (Bode) analysis: the circuit is solved for its DC operating point, every
/// device is linearised there (its dt = 0 stamp), capacitors, inductors and amplifier poles add
/// their jω terms, and one source is driven with 1 V while the others are held at zero. One
/// complex solve per frequency gives V(out) / V(source).
/// </summary>
public static class AcAnalysis
{
    /// <summary>Magnitudes below this (−300 dB) are reported at it rather than as −∞.</summary>
    private const double FloorGain = 1e-15;

    public static AcSweepResult Sweep(SchematicDocument doc, string outputNetId, string? inputSourceId, double startHz, double stopHz, int pointsPerDecade)
    {
        var solver = new MnaSolver(doc);
        var result = new AcSweepResult();
        if (!solver.SolveOperatingPoint())
            result.Notes.Add("The DC operating point did not converge; the sweep is linearised around the last iterate.");
        var lin = new Linearised(solver, outputNetId, inputSourceId);
        result.InputSourceId = lin.Source.ComponentId;
        foreach (double f in Frequencies(startHz, stopHz, pointsPerDecade)) result.Points.Add(lin.Point(f));
        AddNotes(result);
        return result;
    }

    /// <summary>Log-spaced frequencies start·10^(k/n) up to stop, as SPICE's ".ac dec" spaces them.</summary>
    public static IEnumerable<double> Frequencies(double startHz, double stopHz, int pointsPerDecade)
    {
        if (startHz <= 0 || stopHz < startHz) throw new ArgumentException("The sweep needs 0 < start ≤ stop.");
        int n = Math.Max(pointsPerDecade, 1);
        for (int k = 0; ; k++)
        {
            double f = startHz * Math.Pow(10, k / (double)n);
            if (f > stopHz * (1 + 1e-9)) yield break;
            yield return f;
        }
    }

    private static void AddNotes(AcSweepResult r)
    {
        if (r.Points.Count == 0) return;
        if (r.PeakGainDb > r.DcGainDb + 3 && r.PeakFrequencyHz is { } fp)
            r.Notes.Add($"The gain peaks {r.PeakGainDb - r.DcGainDb:0.0} dB above its low-frequency value at {fp:G4} Hz: a resonance or a band-pass.");
        if (r.MinusThreeDbHz is null)
            r.Notes.Add("The gain stays within 3 dB of its low-frequency value across the sweep.");
        if (r.DcGainDb < -200)
            r.Notes.Add("The output carries almost no signal at low frequency: check that the output net is driven by the chosen source.");
    }

    /// <summary>
    /// A circuit linearised at its present operating point, ready to be solved at any frequency.
    /// The real part of the system is stamped once; each frequency copies it and adds the jω terms.
    /// </summary>
    internal sealed class Linearised
    {
        private readonly MnaSolver _solver;
        private readonly double[,] _g;
        private readonly int _out;

        public VoltageSourceDevice Source { get; }

        public Linearised(MnaSolver solver, string outputNet, string? inputSourceId)
        {
            _solver = solver;
            _out = NodeOf(solver, outputNet) ?? throw new ArgumentException($"Net '{outputNet}' is not in the circuit.");
            if (_out == 0) throw new ArgumentException($"Net '{outputNet}' is ground: pick another output.");
            var sources = solver.Devices.OfType<VoltageSourceDevice>().ToList();
            Source = (string.IsNullOrEmpty(inputSourceId)
                         ? sources.FirstOrDefault(s => s.FrequencyHz > 0) ?? sources.FirstOrDefault()
                         : sources.FirstOrDefault(s => s.ComponentId == inputSourceId))
                     ?? throw new ArgumentException(string.IsNullOrEmpty(inputSourceId)
                         ? "The circuit has no voltage source to drive."
                         : $"'{inputSourceId}' is not a voltage source of the circuit.");
            int n = solver.Size;
            _g = new double[n, n];
            solver.StampAll(_g, new double[n], 0);
        }

        public Complex Gain(double hz)
        {
            int n = _solver.Size;
            var a = new Complex[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) a[i, j] = _g[i, j];
            double omega = 2 * Math.PI * hz;
            foreach (var d in _solver.Devices) d.StampAc(a, omega);
            var b = new Complex[n];
            b[Source.Branch - 1] = 1.0;
            return ComplexLinearSolver.Solve(a, b)[_out - 1];
        }

        public AcPoint Point(double hz) => ToPoint(hz, Gain(hz));

        /// <summary>
        /// The −3 dB frequency within [lo, hi]: a coarse scan finds the first fall to half power
        /// under the DC gain (the gain at lo has already fallen when lo nears the corner),
        /// bisection on log f pins it down.
        /// </summary>
        public double? MinusThreeDb(double lo, double hi)
        {
            double level = Point(0).MagnitudeDb + AcSweepResult.HalfPowerDb, prev = lo;
            foreach (double f in Frequencies(lo, hi, 10).Skip(1))
            {
                if (Point(f).MagnitudeDb <= level)
                {
                    double a = prev, b = f;
                    for (int i = 0; i < 40; i++)
                    {
                        double m = Math.Sqrt(a * b);
                        if (Point(m).MagnitudeDb <= level) b = m; else a = m;
                    }
                    return Math.Sqrt(a * b);
                }
                prev = f;
            }
            return null;
        }
    }

    public static AcPoint ToPoint(double hz, Complex h)
        => new(hz, 20 * Math.Log10(Math.Max(h.Magnitude, FloorGain)), h.Phase * 180 / Math.PI);

    /// <summary>The node of a net given by id or, failing that, by name; null when neither matches.</summary>
    internal static int? NodeOf(MnaSolver solver, string net)
    {
        if (solver.NetNodes.TryGetValue(net, out int n)) return n;
        var byName = solver.Document.Nets.FirstOrDefault(x => x.Name.Equals(net, StringComparison.OrdinalIgnoreCase));
        return byName is not null && solver.NetNodes.TryGetValue(byName.Id, out n) ? n : null;
    }
}
