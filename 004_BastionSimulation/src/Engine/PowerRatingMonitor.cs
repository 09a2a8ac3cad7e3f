using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Simulation.Mcu;
using Bastion.Simulation.Mna;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bastion.Simulation.Engine;

/// <summary>
/// The live power-rating verdict for one rated part. RatingLevel gives a three-valued
/// overload verdict.
///
/// After a solve, the power that each rated part dissipates is compared to that part's rating. The
/// rating is derated for ambient temperature. A part at or above the caution fraction of its rating is
/// reported before it goes over, so the board visibly tires first.
///
/// The rated-power and ambient-derating rules live in this engine and not in a UI, so every front end
/// relies on one rule.
/// </summary>
public sealed record PowerRatingReport(
    string ComponentId, string Name, double DissipationWatts, double RatingWatts, RatingLevel Level,
    double? JunctionTempC, double ThetaJa = 0, double ThermalTimeConstant = 5, double TjMaxC = 0,
    string? Note = null)
{
    /// <summary>
    /// An unrated row (rating 0) reports 0 instead of dividing by zero.
    /// </summary>
    public double Fraction => RatingWatts > 0 ? DissipationWatts / RatingWatts : 0;

    /// <summary>The line that goes in the device's system log.</summary>
    public string Message => Note ?? (Level switch
    {
        RatingLevel.Overload => $"{ComponentId} dissipates {Format(DissipationWatts)} - {Fraction * 100:F0}% of its {Format(RatingWatts)} rating (overload)",
        RatingLevel.Caution  => $"{ComponentId} at {Fraction * 100:F0}% of its {Format(RatingWatts)} rating",
        _                    => $"{ComponentId} within rating",
    });

    /// <summary>
    /// Example: 0.0456 W prints as "46 mW", and 1.5 W prints as "1.50 W".
    /// </summary>
    static string Format(double w) => w >= 1 ? $"{w:F2} W" : $"{w * 1000:F0} mW";
}

public static class PowerRatingMonitor
{
    /// <summary>Above this fraction of rating a part is "near" — its life is being spent and the board
    /// should say so before it fails.</summary>
    public const double CautionFraction = 0.8;

    /// <summary>Live power-rating verdict per rated part, from the instantaneous
    /// dissipation P(t) = I(t)·V(t) of the solve. Ambient-derated (resistor derating curve,
    /// MOSFET/BJT Tj = Ta + P·θJA).</summary>
    public static IReadOnlyList<PowerRatingReport> Evaluate(SchematicDocument doc, MnaSolution solution, double ambientC = 25.0)
    {
        var list = new List<PowerRatingReport>();
        foreach (var comp in doc.Components)
        {
            // Only parts the solve reported a power for get a verdict.
            if (!solution.ComponentPowers.TryGetValue(comp.Id, out var dissipation)) continue;
            var (rating, thetaJa, tjMax) = RatingFor(comp, ambientC);
            if (rating <= 0) continue;   // no verdict to offer on an unrated part (never guess)
            // Junction temperature is only estimated for parts given a θJA; passive parts carry
            // null. Example: Ta 25 °C, 0.5 W, θJA 62.5 gives Tj = 56.25 °C.
            double? tj = thetaJa > 0 ? ambientC + dissipation * thetaJa : null;
            // Overload is strictly above the rating, while Caution starts exactly at 80%. Example:
            // a 0.25 W rating gives Caution from 0.2 W and Overload above 0.25 W.
            var level = dissipation > rating ? RatingLevel.Overload
                      : dissipation >= CautionFraction * rating ? RatingLevel.Caution
                      : RatingLevel.Ok;
            list.Add(new PowerRatingReport(comp.Id, string.IsNullOrWhiteSpace(comp.CustomLabel) ? comp.Name : comp.CustomLabel, dissipation, rating, level, tj, thetaJa, ThermalTimeConstantFor(comp), tjMax));
        }
        AddMicrocontrollerPinReports(doc, solution, list);
        return list;
    }

    /// <summary>Warns on microcontroller pin current draw. The pin currents from the
    /// solve are compared to the datasheet PinMaxAmps and turned into rating rows with a system-log line.</summary>
    static void AddMicrocontrollerPinReports(SchematicDocument doc, MnaSolution solution, List<PowerRatingReport> reports)
    {
        // Pin currents are only looked at when the solve reported any at all.
        if (solution.PinCurrents.Count == 0) return;   // pinless boards cost nothing here
        foreach (var comp in doc.Components)
        {
            var def = StandardLibraryCatalog.FindById(comp.DefinitionId);
            var mcu = McuProfile.ForDefinition(def?.Id ?? comp.DefinitionId);
            // A row is only made when the part is both in the Microcontrollers category and has an
            // MCU profile.
            if (mcu is null || def?.Category != "Microcontrollers") continue;
            var label = string.IsNullOrWhiteSpace(comp.CustomLabel) ? comp.Name : comp.CustomLabel;
            string prefix = comp.Id + "/";
            string? worst = null;
            double worstAmps = 0;
            foreach (var kv in solution.PinCurrents)
                if (kv.Key.StartsWith(prefix, StringComparison.Ordinal) && Math.Abs(kv.Value) > Math.Abs(worstAmps))
                { worstAmps = kv.Value; worst = kv.Key[prefix.Length..]; }
            // Pin current is signed, and its direction decides sources against sinks. Both limits
            // compare magnitudes.
            if (worst is not null && Math.Abs(worstAmps) >= CautionFraction * mcu.PinMaxAmps)
            {
                bool over = Math.Abs(worstAmps) > mcu.PinMaxAmps;
                string d = worstAmps > 0 ? "sources" : "sinks";
                // Pin and clamp rows carry zero dissipation and rating, so Fraction is 0 and the
                // message comes from Note.
                reports.Add(new PowerRatingReport(comp.Id, label, 0, 0,
                    over ? RatingLevel.Overload : RatingLevel.Caution, null, 0, 5, 0,
                    $"{comp.Id} pin {worst} {d} {Math.Abs(worstAmps) * 1000:F0} mA ({(over ? "exceeds" : "near")} its {mcu.PinMaxAmps * 1000:F0} mA limit)"));
            }
            // Clamp current through an internal input diode — a signal driver
            // pushing a pin above VDD or below GND: a rating row for the MCU plus a log line.
            string? icKey = null; double icCurrent = 0;
            foreach (var kv in solution.ComponentCurrents)
                if (kv.Key.StartsWith(comp.Id + "#", StringComparison.Ordinal) && Math.Abs(kv.Value) > Math.Abs(icCurrent))
                { icCurrent = kv.Value; icKey = kv.Key[(kv.Key.IndexOf('_') + 1)..]; }
            // Clamp currents below 1 mA are ignored, and above 5 mA they are reported as overload.
            if (icKey is not null && Math.Abs(icCurrent) >= 1e-3)
            {
                bool strong = Math.Abs(icCurrent) > 5e-3;
                reports.Add(new PowerRatingReport(comp.Id, label, 0, 0,
                    strong ? RatingLevel.Overload : RatingLevel.Caution, null, 0, 5, 0,
                    $"{comp.Id} pin {icKey} is outside the supply range: {Math.Abs(icCurrent) * 1000:F1} mA flows through its clamp diode"));
            }
        }
    }

    /// <summary>Just the parts actually in trouble — what the system log uses.</summary>
    public static IReadOnlyList<PowerRatingReport> Problems(SchematicDocument doc, MnaSolution solution, double ambientC = 25.0)
        => Evaluate(doc, solution, ambientC).Where(r => r.Level != RatingLevel.Ok).ToList();

    /// <summary>Pmax derating factor: linear from 100% at ≤70 °C down to 0 at 155 °C.</summary>
    public static double ResistorDerating(double ambientC)
        => ambientC <= 70.0 ? 1.0 : Math.Max(0, 1.0 - (ambientC - 70.0) / 85.0);

    /// <summary>The thermal time constant by package — a small package heats quickly, a big
    /// power package slowly.</summary>
    public static double ThermalTimeConstantFor(ComponentInstance comp)
    {
        // A missing or null package parameter falls through to the 5-second default.
        var package = comp.Parameters.TryGetValue("package", out var p) ? p?.ToString() ?? string.Empty : string.Empty;
        // SOT-23 is tested before SOT-223 only for readability, since "SOT-223" does not contain
        // "SOT-23".
        if (package.Contains("SOT-23", StringComparison.OrdinalIgnoreCase)) return 2.0;
        if (package.Contains("TO-92", StringComparison.OrdinalIgnoreCase)) return 3.0;
        if (package.Contains("SOT-223", StringComparison.OrdinalIgnoreCase)) return 4.0;
        return 5.0;   // TO-220/TO-247 and anything else
    }

    /// <summary>Package theta-JA values in °C/W for common packages.</summary>
    static readonly (string Pkg, double Theta)[] PackageTheta =
    {
        ("TO-220", 62.5), ("TO-92", 200), ("SOT-223", 100), ("SOT-23", 350),
        ("DIP", 100), ("TO-247", 40), ("SOIC", 120),
    };

    static (double rating, double thetaJa, double tjMax) RatingFor(ComponentInstance comp, double ambientC)
    {
        var id = comp.DefinitionId.ToLowerInvariant();
        var package = comp.Parameters.TryGetValue("package", out var p) ? p?.ToString() ?? string.Empty : string.Empty;
        // With no matching package the default tuple leaves Theta at 0. "SOT-23" is listed before
        // it could be caught by "SOT-223", because "SOT-223" does not contain "SOT-23".
        double defaultTheta = PackageTheta.FirstOrDefault(p => package.Contains(p.Pkg, StringComparison.OrdinalIgnoreCase)).Theta;
        bool active = id.Contains("bjt") || id.Contains("mosfet") || id.Contains("lm78") || id.Contains("7805") || id.Contains("1117") || id.Contains("ldo");
        double tjMax = id.Contains("lm78") || id.Contains("7805") || id.Contains("1117") ? 125 : 150;   // regulators: junction 125 °C

        // Keys are tried in this order and the first positive one wins, matched without regard to
        // case. ratedWattage comes first: the SPICE correction loop writes an upgraded rating there.
        foreach (var key in new[] { "ratedWattage", "powerRating", "pd", "maxPower" })
        {
            // A key the part lacks is read from its catalog entry, as the engine reads parameters,
            // so the monitor and F7 check the same rating. Values are read with the invariant
            // culture; one that does not parse falls to 0 and the next key is tried.
            var real = comp.Parameters.Keys.FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)) ?? key;
            double value = MnaSolver.Param(comp, real, 0);
            if (value > 0)
            {
                if (active && defaultTheta <= 0) defaultTheta = id.Contains("mosfet") ? 200 : 100;
                // An explicit rating on a resistor is still ambient-derated, while active parts
                // keep the given value and only gain a θJA for the Tj estimate.
                return (id.Contains("resistor") ? value * ResistorDerating(ambientC) : value, active ? defaultTheta : 0, tjMax);
            }
        }
        // BJT/ MOSFET: no Pmax field — derive from (Tj_max - Ta) / theta_JA
        if (active)
        {
            if (defaultTheta <= 0) defaultTheta = id.Contains("mosfet") ? 200 : 100;
            // With no power field, the rating comes from the thermal headroom. Example: a MOSFET
            // with no package at 25 °C gives (150 - 25) / 200 = 0.625 W. The floor of 1 °C keeps
            // the rating positive when the ambient reaches or passes Tj max.
            return (Math.Max(tjMax - ambientC, 1) / defaultTheta, defaultTheta, tjMax);
        }
        // Example: at 112.5 °C ResistorDerating gives 0.5, so a default resistor is rated 0.125 W.
        // At 155 °C and above it gives 0, and Evaluate then skips the part.
        if (id.Contains("resistor") || id.Contains("potentiometer")) return (0.25 * ResistorDerating(ambientC), 0, 0);
        // Zener/ LED/ diode: modest ratings (data sheets ~0.5-2W; LED ~100mW) — soft defaults avoid
        // nuisance warnings on the typical small-signal board.
        if (id.Contains("zener")) return (1.0, 0, 0);
        // "led" is tested after "zener" and before "diode", so an id naming both LED and diode is
        // rated as an LED.
        if (id.Contains("led")) return (0.1, 0, 0);
        if (id.Contains("diode")) return (0.5, 0, 0);
        if (id.Contains("l293")) return (4.0, 0, 0);
        return (0, 0, 0);
    }
}

/// <summary>Moving dots on a conductor segment (between branch points), not a whole net.
/// Computed by this engine from the solved per-segment current, so every front end draws the
/// same particles.</summary>
public class SegmentParticleState
{
    public string SegmentId { get; set; } = string.Empty;
    /// <summary>The segment's length.</summary>
    public double Length { get; set; }
    /// <summary>The segment's direction.</summary>
    public double DirX { get; set; }
    public double DirY { get; set; }
    public double CurrentAmps { get; set; }
    public double ParticleOffset { get; set; }

    /// <summary>Particle positions along the segment.</summary>
    public List<Point2D> ParticlePoints { get; } = new();
}

/// <summary>One voltage sample of a stepped instrument trace: logic probe,
/// combinational logic analyzer, and the scope probe.</summary>
public class ProbeWaveformPoint
{
    public double Time { get; set; }
    public double Voltage { get; set; }
}
