using System;
using System.Collections.Generic;
using System.Linq;

namespace Bastion.Simulation.Mna;

/// <summary>The samples of a Monte Carlo run and the statistics read off them.</summary>
public sealed class MonteCarloResult
{
    public List<double> Samples { get; } = new();

    /// <summary>Draws whose circuit did not solve (or gave no value, e.g. no −3 dB point); they count against the yield.</summary>
    public int Failed { get; set; }

    /// <summary>The metric with every value at nominal.</summary>
    public double Nominal { get; set; }

    public double? LowLimit { get; set; }
    public double? HighLimit { get; set; }

    /// <summary>Largest swing first.</summary>
    public List<McSensitivity> Sensitivities { get; } = new();

    public double Mean => Samples.Count > 0 ? Samples.Average() : double.NaN;

    /// <summary>Sample standard deviation (n − 1).</summary>
    public double StdDev
    {
        get
        {
            if (Samples.Count < 2) return 0;
            double mean = Mean;
            return Math.Sqrt(Samples.Sum(s => (s - mean) * (s - mean)) / (Samples.Count - 1));
        }
    }

    public double Min => Samples.Count > 0 ? Samples.Min() : double.NaN;
    public double Max => Samples.Count > 0 ? Samples.Max() : double.NaN;

    /// <summary>Share of all draws inside the limits; null when no limit is set.</summary>
    public double? Yield
    {
        get
        {
            if (LowLimit is null && HighLimit is null) return null;
            int total = Samples.Count + Failed;
            if (total == 0) return null;
            int inside = Samples.Count(s => (LowLimit is not { } lo || s >= lo) && (HighLimit is not { } hi || s <= hi));
            return inside / (double)total;
        }
    }

    /// <summary>The value below which a fraction p (0..1) of the samples lie, interpolated between samples.</summary>
    public double Percentile(double p)
    {
        if (Samples.Count == 0) return double.NaN;
        var sorted = Samples.OrderBy(s => s).ToList();
        double pos = Math.Clamp(p, 0, 1) * (sorted.Count - 1);
        int i = (int)Math.Floor(pos);
        return i + 1 < sorted.Count ? sorted[i] + (sorted[i + 1] - sorted[i]) * (pos - i) : sorted[i];
    }

    /// <summary>Sample counts in equal bins between the smallest and largest sample.</summary>
    public int[] Histogram(int bins, out double min, out double max)
    {
        var counts = new int[Math.Max(bins, 1)];
        min = Min;
        max = Max;
        foreach (double s in Samples)
        {
            int i = max > min ? (int)((s - min) / (max - min) * counts.Length) : 0;
            counts[Math.Clamp(i, 0, counts.Length - 1)]++;
        }
        return counts;
    }
}
