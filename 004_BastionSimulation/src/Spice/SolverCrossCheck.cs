/*
 * Compares the in-house MNA solver with ngspice on one schematic. Both methods build the SPICE
 * deck from the same MnaSolver, so node names agree, and both run ngspice before computing the
 * in-house side. Run compares node voltages at the operating point or over a transient. RunAc
 * compares gain and phase at the output net, frequency by frequency. Every early exit leaves
 * Success false and explains why in Message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Spice;

/// <summary>
/// Runs one circuit through the in-house MNA solver and through ngspice and compares them: the
/// operating point, a transient from power-on, or the small-signal transfer function.
/// </summary>
public static class SolverCrossCheck
{
    public static SolverCrossCheckReport Run(SchematicDocument doc, CrossCheckAnalysis analysis, double stopTime, double step, double toleranceVolts)
    {
        bool tran = analysis == CrossCheckAnalysis.Tran;
        var report = new SolverCrossCheckReport { Analysis = analysis, ToleranceVolts = toleranceVolts, NgSpiceAvailable = NgSpice.Locate() is not null };
        if (!report.NgSpiceAvailable) { report.Message = "ngspice was not found on PATH: there is nothing to compare against."; return report; }
        // Requiring step ≤ stopTime keeps the rounded step count at least 1.
        if (tran && (step <= 0 || stopTime < step)) { report.Message = "A transient needs 0 < step ≤ stop time."; return report; }

        var solver = new MnaSolver(doc);
        var f = CultureInfo.InvariantCulture;
        // The last .tran argument caps ngspice's internal step at the same step; "R" with the
        // invariant culture writes the doubles so they read back exactly.
        var deck = SpiceNetlistGenerator.Build(solver, tran ? string.Format(f, ".tran {0:R} {1:R} 0 {0:R}", step, stopTime) : ".op");
        report.Notes.AddRange(deck.Skipped.Select(s => $"not modelled in SPICE, so the two circuits differ: {s}"));
        var run = NgSpice.Simulate(deck.Text);
        var plot = run.Plots.FirstOrDefault();
        if (!run.Success || plot is null) { report.Message = run.Message; return report; }

        string NetName(string id) => doc.Nets.FirstOrDefault(n => n.Id == id)?.Name ?? id;
        // Node 0 is ground and is never compared.
        var nets = solver.NetNodes.Where(n => n.Value > 0).ToList();
        double[] Ng(int node) => plot.Real($"v({SpiceNetlistGenerator.Node(node)})");
        // ToList copies the filtered nets first, because nets is modified inside the loop.
        foreach (var left in nets.Where(n => !plot.Vectors.ContainsKey($"v({SpiceNetlistGenerator.Node(n.Value)})")).ToList())
        {
            report.Notes.Add($"ngspice reports no voltage for net {NetName(left.Key)}, so it is left out of the comparison.");
            nets.Remove(left);
        }
        var times = new List<double>();
        var mna = nets.Select(_ => new List<double>()).ToArray();
        if (tran)
        {
            // For example, stopTime 1e-3 and step 1e-5 give 100 steps, each recorded at
            // solver.Time after it is taken.
            int steps = (int)Math.Round(stopTime / step);
            for (int k = 0; k < steps; k++)
            {
                solver.Step(step);
                times.Add(solver.Time);
                for (int j = 0; j < nets.Count; j++) mna[j].Add(solver.NodeVoltage(nets[j].Value));
            }
        }
        else
        {
            if (!solver.SolveOperatingPoint()) report.Notes.Add("The in-house operating point did not converge.");
            times.Add(0);
            for (int j = 0; j < nets.Count; j++) mna[j].Add(solver.NodeVoltage(nets[j].Value));
        }

        double sumSq = 0;
        int count = 0;
        // An operating point gives one ngspice sample, and Interpolate returns it for any time.
        double[] ngTime = tran ? plot.Real("time") : [0];
        for (int j = 0; j < nets.Count; j++)
        {
            double[] ng = Ng(nets[j].Value);
            double maxDiff = 0, ngLast = 0;
            bool within = true;
            for (int k = 0; k < times.Count; k++)
            {
                ngLast = Interpolate(ngTime, ng, times[k]);
                double diff = Math.Abs(mna[j][k] - ngLast);
                maxDiff = Math.Max(maxDiff, diff);
                // The allowance is the absolute tolerance plus 1 % of the ngspice value: with a
                // tolerance of 0.01 V at 5 V, that is 0.06 V.
                within &= diff <= toleranceVolts + 0.01 * Math.Abs(ngLast);
                sumSq += diff * diff;
                count++;
            }
            // Final values are each simulator's value at the last MNA sample time.
            report.Nets.Add(new SolverCrossCheckReport.NetRow(nets[j].Key, NetName(nets[j].Key), mna[j][^1], ngLast, maxDiff, within));
        }
        report.Samples = times.Count;
        // The RMS is taken over every sample of every net together.
        report.RmsDiff = count > 0 ? Math.Sqrt(sumSq / count) : 0;
        report.Success = true;
        report.Message = report.Agree
            ? $"The two simulators agree on all {report.Nets.Count} nets (largest difference {report.MaxDiff:G3} V)."
            : $"{report.Nets.Count(n => !n.Within)} of {report.Nets.Count} nets differ by more than {toleranceVolts:G3} V + 1 %.";
        return report;
    }

    public static AcCrossCheckReport RunAc(SchematicDocument doc, string outputNetId, string? inputSource, double startHz, double stopHz, int perDecade, double toleranceDb)
    {
        var report = new AcCrossCheckReport { StartHz = startHz, StopHz = stopHz, ToleranceDb = toleranceDb, TolerancePhaseDegrees = 5.0, OutputNet = outputNetId, Engine = "ngspice" };
        try
        {
            var solver = new MnaSolver(doc);
            if (!solver.SolveOperatingPoint()) report.Notes.Add("The in-house operating point did not converge.");
            // The source is resolved before ngspice is looked for, so InputSource is filled even
            // without ngspice; an ArgumentException anywhere in the try becomes Message.
            var lin = new AcAnalysis.Linearised(solver, outputNetId, inputSource);
            report.InputSource = lin.Source.ComponentId;
            if (NgSpice.Locate() is null) { report.Message = "ngspice was not found on PATH: there is nothing to compare against."; return report; }

            // The linearised input source is passed to the deck, so ngspice excites the same
            // source as the in-house sweep.
            var deck = SpiceNetlistGenerator.Build(solver, string.Format(CultureInfo.InvariantCulture, ".ac dec {0} {1:R} {2:R}", perDecade, startHz, stopHz), lin.Source);
            report.Notes.AddRange(deck.Skipped.Select(s => $"not modelled in SPICE: {s}"));
            var run = NgSpice.Simulate(deck.Text);
            var plot = run.Plots.FirstOrDefault(p => p.IsComplex);
            if (!run.Success || plot is null) { report.Message = run.Message; return report; }

            var outName = $"v({SpiceNetlistGenerator.Node(AcAnalysis.NodeOf(solver, outputNetId)!.Value)})";
            if (!plot.Vectors.ContainsKey(outName)) { report.Message = $"ngspice reports no voltage for the output net {outputNetId}: it touches only parts the SPICE deck leaves out."; return report; }
            // The in-house point is evaluated at ngspice's own frequencies, so each row pairs the
            // two without interpolation.
            var freq = plot.Real("frequency");
            var (mnaSweep, ngSweep) = (new AcSweepResult(), new AcSweepResult());
            for (int k = 0; k < freq.Length; k++)
            {
                var m = lin.Point(freq[k]);
                var n = AcAnalysis.ToPoint(freq[k], plot.Vectors[outName][k]);
                mnaSweep.Points.Add(m);
                ngSweep.Points.Add(n);
                var row = new AcCrossCheckRow { FrequencyHz = freq[k], MnaDb = m.MagnitudeDb, NgSpiceDb = n.MagnitudeDb, MnaPhaseDegrees = m.PhaseDegrees, NgSpicePhaseDegrees = n.PhaseDegrees };
                // A row agrees when both gains are at or below FloorDb, whatever the difference,
                // or when both the dB and the wrapped phase differences are within tolerance.
                row.Within = (row.MnaDb <= report.FloorDb && row.NgSpiceDb <= report.FloorDb)
                             || (row.DbDiff <= toleranceDb && row.PhaseDiffDegrees <= report.TolerancePhaseDegrees);
                report.Rows.Add(row);
            }
            report.MnaMinusThreeDbHz = mnaSweep.MinusThreeDbHz;
            report.NgSpiceMinusThreeDbHz = ngSweep.MinusThreeDbHz;
            report.Success = true;
            report.Message = run.Message;
        }
        catch (ArgumentException ex) { report.Message = ex.Message; }
        return report;
    }

    /// <summary>y at x by straight lines between samples (held at the ends).</summary>
    private static double Interpolate(double[] xs, double[] ys, double x)
    {
        // xs must be ascending for BinarySearch. For example, xs {0, 1}, ys {0, 10} and x 0.25
        // give complement index 1 and the value 2.5.
        if (xs.Length == 1 || x <= xs[0]) return ys[0];
        int i = Array.BinarySearch(xs, x);
        if (i >= 0) return ys[i];
        i = ~i;
        // Past the last sample, the last value is held.
        if (i >= xs.Length) return ys[^1];
        return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
    }
}
