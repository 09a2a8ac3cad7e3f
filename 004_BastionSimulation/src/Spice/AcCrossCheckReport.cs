using System.Text;

namespace Bastion.Simulation.Spice;

/// <summary>
/// The result of cross-checking the small-signal transfer function computed by the MNA engine against ngspice's
/// <c>.ac</c>.
///
/// <para>The magnitude in dB and the phase in degrees of V(<see cref="OutputNet"/>) / V(<see cref="InputSource"/>) are
/// compared point by point. A point below <see cref="FloorDb"/> on both engines is left out of the comparison.</para>
/// </summary>
public sealed class AcCrossCheckReport
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string Engine { get; set; } = "";
    public string OutputNet { get; set; } = "";
    public string InputSource { get; set; } = "";

    public double StartHz { get; init; }
    public double StopHz { get; init; }

    /// <summary>Per-point tolerance on the magnitude, in dB.</summary>
    public double ToleranceDb { get; init; }

    /// <summary>Per-point tolerance on the phase, in degrees.</summary>
    public double TolerancePhaseDegrees { get; init; }

    /// <summary>At or below this many dB on both engines a point is not compared.</summary>
    public double FloorDb { get; init; } = -100.0;

    public List<AcCrossCheckRow> Rows { get; } = new();

    /// <summary>The -3 dB frequency of this engine's transfer function, or <c>null</c> when none was found within the
    /// sweep.</summary>
    public double? MnaMinusThreeDbHz { get; set; }
    public double? NgSpiceMinusThreeDbHz { get; set; }

    /// <summary>The frequencies compared — those above <see cref="FloorDb"/> on at least one engine.</summary>
    public int ComparedPoints
    {
        // A point is kept if either engine is above the floor, so one engine dropping out while
        // the other still carries signal is still compared.
        get { return Rows.Count(r => r.MnaDb > FloorDb || r.NgSpiceDb > FloorDb); }
    }

    /// <summary>The largest magnitude difference over the compared frequencies, in dB.</summary>
    public double MaxDbDiff
    {
        // DefaultIfEmpty(0) reports 0 rather than throwing when no point is above the floor.
        get { return Rows.Where(r => r.MnaDb > FloorDb || r.NgSpiceDb > FloorDb).Select(r => r.DbDiff).DefaultIfEmpty(0).Max(); }
    }

    /// <summary>The largest phase difference over the compared frequencies, in degrees.</summary>
    public double MaxPhaseDiffDegrees
    {
        get { return Rows.Where(r => r.MnaDb > FloorDb || r.NgSpiceDb > FloorDb).Select(r => r.PhaseDiffDegrees).DefaultIfEmpty(0).Max(); }
    }

    public List<string> Notes { get; } = new();

    /// <summary>Whether both simulators ran, at least one frequency was compared, and every point lies within tolerance.</summary>
    public bool Passed
    {
        // Rows.All covers every row, including those below the floor, so a row's own Within
        // decides the floor case; ComparedPoints > 0 keeps a sweep where everything sits below the
        // floor from passing vacuously.
        get { return Success && ComparedPoints > 0 && Rows.All(r => r.Within); }
    }

    /// <summary>The .ac-cross-check report as text: a line for the first point of each decade and for every point out of
    /// tolerance, the two -3 dB frequencies, and a summary line.</summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"MNA small-signal analysis against {(Engine.Length > 0 ? Engine : "ngspice")} .ac, V({OutputNet}) / V({InputSource}), {Fmt(StartHz)} - {Fmt(StopHz)} Hz");
        // When a simulator did not run, only the header and the message are written, with no table
        // or verdict.
        if (!Success)
        {
            sb.AppendLine(Message);
            return sb.ToString();
        }
        sb.AppendLine($"tolerance: {ToleranceDb:0.##} dB and {TolerancePhaseDegrees:0.#} degrees");
        sb.AppendLine($"{"f (Hz)",12}{"MNA (dB)",12}{"ngspice (dB)",14}{"diff (dB)",11}{"MNA (deg)",11}{"ngspice (deg)",15}{"diff (deg)",11}  result");
        var previousDecade = double.NaN;
        foreach (var r in Rows)
        {
            // The 1e-9 nudge keeps exact powers of ten in their own decade when Log10 lands just
            // below the integer, e.g. 1000 Hz giving 2.9999999999 would floor to 2 instead of 3.
            var decade = Math.Floor(Math.Log10(r.FrequencyHz) + 1e-9);
            // A point is printed when it fails or when it starts a new decade; previousDecade
            // starts as NaN so the first row always prints, since NaN never equals any decade.
            if (!r.Within || decade != previousDecade)
            {
                sb.AppendLine($"{r.FrequencyHz,12:0.###e+0}{r.MnaDb,12:0.###}{r.NgSpiceDb,14:0.###}{r.DbDiff,11:0.####}" +
                              $"{r.MnaPhaseDegrees,11:0.#}{r.NgSpicePhaseDegrees,15:0.#}{r.PhaseDiffDegrees,11:0.###}  {(r.Within ? "agree" : "DIFFERENT")}");
            }
            previousDecade = decade;
        }
        sb.AppendLine($"-3 dB frequency: MNA {(MnaMinusThreeDbHz.HasValue ? Fmt(MnaMinusThreeDbHz.Value) + " Hz" : "none")}, ngspice {(NgSpiceMinusThreeDbHz.HasValue ? Fmt(NgSpiceMinusThreeDbHz.Value) + " Hz" : "none")}");
        // The totals here count all rows, while the largest differences cover only compared
        // points.
        sb.AppendLine(Passed
            ? $"The transfer functions agree at all {Rows.Count} frequencies (largest difference {MaxDbDiff:0.###} dB, {MaxPhaseDiffDegrees:0.##} degrees)."
            : $"{Rows.Count(r => !r.Within)} of {Rows.Count} frequencies differ by more than the tolerance (largest {MaxDbDiff:0.###} dB, {MaxPhaseDiffDegrees:0.##} degrees).");
        foreach (var n in Notes) sb.AppendLine("note: " + n);
        return sb.ToString();
    }

    private static string Fmt(double v)
    {
        // Invariant culture keeps the decimal separator a dot, so the frequencies read the same in
        // every locale.
        return v.ToString("0.###e+0", System.Globalization.CultureInfo.InvariantCulture);
    }

    public object ToJsonObject()
    {
        return new
        {
            success = Success,
            passed = Passed,
            analysis = "ac",
            engine = Engine,
            message = Message,
            outputNet = OutputNet,
            inputSource = InputSource,
            startHz = StartHz,
            stopHz = StopHz,
            toleranceDb = ToleranceDb,
            tolerancePhaseDegrees = TolerancePhaseDegrees,
            pointsCompared = Rows.Count,
            maxDbDiff = MaxDbDiff,
            maxPhaseDiffDegrees = MaxPhaseDiffDegrees,
            mnaMinusThreeDbHz = MnaMinusThreeDbHz,
            ngspiceMinusThreeDbHz = NgSpiceMinusThreeDbHz,
            rows = Rows.Select(r => new
            {
                frequencyHz = r.FrequencyHz,
                mnaDb = r.MnaDb,
                ngspiceDb = r.NgSpiceDb,
                mnaPhaseDegrees = r.MnaPhaseDegrees,
                ngspicePhaseDegrees = r.NgSpicePhaseDegrees,
                within = r.Within
            }).ToArray(),
            notes = Notes.ToArray()
        };
    }
}
