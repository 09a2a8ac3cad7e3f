using System;
using System.Collections.Generic;
using System.Linq;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A Bode sweep and the figures read off it. The figures are computed from the points, so a
/// sweep filled from another simulator (ngspice in the cross-check) reads the same way.
/// </summary>
public sealed class AcSweepResult
{
    public List<AcPoint> Points { get; } = new();

    /// <summary>The voltage source driven with the 1 V test signal.</summary>
    public string InputSourceId { get; set; } = "";

    public List<string> Notes { get; } = new();

    /// <summary>Gain at the lowest swept frequency, the reference for the −3 dB point.</summary>
    public double DcGainDb => Points.Count > 0 ? Points[0].MagnitudeDb : double.NaN;

    public double PeakGainDb => Points.Count > 0 ? Points.Max(p => p.MagnitudeDb) : double.NaN;

    /// <summary>Where the gain peaks; null when it only falls from the start of the sweep.</summary>
    public double? PeakFrequencyHz
    {
        get
        {
            int best = 0;
            for (int i = 1; i < Points.Count; i++)
                if (Points[i].MagnitudeDb > Points[best].MagnitudeDb) best = i;
            return best > 0 ? Points[best].FrequencyHz : null;
        }
    }

    /// <summary>"−3 dB" is the half-power point, 1/√2 of the amplitude: 10·log10(½) = −3.0103 dB.</summary>
    public static readonly double HalfPowerDb = 10 * Math.Log10(0.5);

    /// <summary>First frequency where the gain has fallen to half power below its low-frequency value.</summary>
    public double? MinusThreeDbHz => FallsThrough(DcGainDb + HalfPowerDb);

    /// <summary>First frequency where a gain above 0 dB falls through 0 dB.</summary>
    public double? UnityGainHz => FallsThrough(0.0);

    /// <summary>180° plus the phase at unity gain (taken in −360..0], as for a loop gain.</summary>
    public double? PhaseMarginDegrees
    {
        get
        {
            if (UnityGainHz is not { } f) return null;
            double phase = PhaseAt(f) % 360.0;
            if (phase > 0) phase -= 360.0;
            return 180.0 + phase;
        }
    }

    /// <summary>The phase at any frequency, interpolated on log f over the unwrapped phase.</summary>
    public double PhaseAt(double hz)
    {
        if (Points.Count == 0) return double.NaN;
        double prev = Points[0].PhaseDegrees, offset = 0;
        if (hz <= Points[0].FrequencyHz) return prev;
        for (int i = 1; i < Points.Count; i++)
        {
            double raw = Points[i].PhaseDegrees + offset;
            while (raw - prev > 180) { raw -= 360; offset -= 360; }
            while (raw - prev < -180) { raw += 360; offset += 360; }
            if (hz <= Points[i].FrequencyHz)
                return prev + (raw - prev) * LogFraction(Points[i - 1].FrequencyHz, Points[i].FrequencyHz, hz);
            prev = raw;
        }
        return prev;
    }

    private double? FallsThrough(double level)
    {
        for (int i = 1; i < Points.Count; i++)
        {
            var (a, b) = (Points[i - 1], Points[i]);
            if (a.MagnitudeDb > level && b.MagnitudeDb <= level)
            {
                double t = (a.MagnitudeDb - level) / (a.MagnitudeDb - b.MagnitudeDb);
                return a.FrequencyHz * Math.Pow(b.FrequencyHz / a.FrequencyHz, t);
            }
        }
        return null;
    }

    private static double LogFraction(double f0, double f1, double f) => Math.Log(f / f0) / Math.Log(f1 / f0);
}
