/*
 * Tests the AC sweep and Monte Carlo analyses on small circuits built with CircuitBuilder, and
 * checks that the engine's physics self-check passes. LowPass and Divider build the shared test
 * circuits, and SpiceTests and AnalysisWindowsTests reuse them. Each expected number is worked out
 * by hand from the part values and then compared with what the analysis returns.
 */
using Bastion.Core.Models;
using Bastion.Simulation.Mna;
using Bastion.Simulation.Verification;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Analyses;

public class AcAndMonteCarloTests
{
    /// <summary>An AC source V1 into R1–C1, output OUT across C1.</summary>
    internal static SchematicDocument LowPass(string r = "1k", string c = "100nF")
        => Build([Part("V1", "std:ac_voltage_source"), Part("G1", "std:ground"), Part("R1", "std:resistor", r), Part("C1", "std:capacitor", c)],
                 Net("GND", "V1.-", "G1.GND", "C1.2"), Net("IN", "V1.+", "R1.1"), Net("OUT", "R1.2", "C1.1"));

    /// <summary>
    /// V1 puts 10 V across two equal 10k resistors, so OUT sits at 5 V. Any resistorParameters
    /// given are passed to both R1 and R2, so a tolerance set here applies to both.
    /// </summary>
    internal static SchematicDocument Divider(Dictionary<string, object>? resistorParameters = null)
        => Build([Part("V1", "std:dc_voltage_source", "10V", new() { ["voltage"] = 10.0 }), Part("G1", "std:ground"),
                  Part("R1", "std:resistor", "10k", resistorParameters), Part("R2", "std:resistor", "10k", resistorParameters)],
                 Net("GND", "V1.-", "G1.GND", "R2.2"), Net("VCC", "V1.+", "R1.1"), Net("OUT", "R1.2", "R2.1"));

    [Fact]
    public void BodeSweepOfAnRcLowPassFallsThreeDbAtItsCornerWithMinus45Degrees()
    {
        // The input source is null, so the sweep picks one itself, and the test expects it to pick
        // V1.
        var r = AcAnalysis.Sweep(LowPass(), "OUT", null, 10, 1e6, 30);

        // The corner frequency is 1/(2π·1 kΩ·100 nF), about 1591.5 Hz.
        double fc = 1 / (2 * Math.PI * 1e3 * 100e-9);
        Assert.Equal("V1", r.InputSourceId);
        // At DC the capacitor is open, so OUT follows IN and the gain is 0 dB.
        Assert.Equal(0.0, r.DcGainDb, 0.01);
        Assert.Equal(fc, r.MinusThreeDbHz!.Value, fc * 0.01);
        Assert.Equal(-45.0, r.PhaseAt(fc), 0.5);
        // The gain starts at 0 dB and only falls from there, so it never crosses 0 dB from above
        // and there is no unity-gain frequency.
        Assert.Null(r.UnityGainHz);
        // Above the corner the response falls at −20 dB per decade. From the first point at or
        // above 100 kHz to the last point at 1 MHz is one decade, so the drop is about 20 dB.
        Assert.Equal(-20.0, r.Points.Last().MagnitudeDb - r.Points.First(p => p.FrequencyHz >= 1e5).MagnitudeDb, 0.1);
    }

    [Fact]
    public void NonInvertingAmplifierBandwidthIsGainBandwidthOverGain()
    {
        // RF and RG make a non-inverting gain of 1 + 10k/1k = 11. The 0.5 V offset on VS raises
        // the input's DC level above ground for the LM358, which runs from a single 12 V supply.
        var doc = Build([Part("V1", "std:dc_voltage_source", "12V"), Part("G1", "std:ground"), Part("VS", "std:ac_voltage_source", null, new() { ["offset"] = 0.5 }),
                         Part("U1", "std:lm358"), Part("RF", "std:resistor", "10k"), Part("RG", "std:resistor", "1k")],
                        Net("GND", "V1.-", "G1.GND", "VS.-", "U1.V-", "RG.2"), Net("VCC", "V1.+", "U1.V+"), Net("IN", "VS.+", "U1.IN+"),
                        Net("OUT", "U1.OUT", "RF.1"), Net("FB", "RF.2", "RG.1", "U1.IN-"));

        // VS is named as the input because V1, the supply, is a source too.
        var r = AcAnalysis.Sweep(doc, "OUT", "VS", 100, 1e7, 20);

        // A gain of 11 is 20·log10(11), about 20.83 dB.
        Assert.Equal(20 * Math.Log10(11), r.DcGainDb, 0.01);
        // A gain-bandwidth of about 1 MHz divided by the gain of 11 gives a closed-loop bandwidth
        // of about 90.9 kHz, checked within 2 %.
        Assert.Equal(1e6 / 11, r.MinusThreeDbHz!.Value, 1e6 / 11 * 0.02);
        Assert.Equal(1e6, r.UnityGainHz!.Value, 1e6 * 0.02);
        // The test expects the phase margin to fall between 90° and 100°.
        Assert.InRange(r.PhaseMarginDegrees!.Value, 90, 100);
    }

    [Fact]
    public void AcMetricsOfMonteCarloFollowTheRcCorner_BadNetsAndSourcesAreRefused()
    {
        var doc = LowPass();
        double fc = 1 / (2 * Math.PI * 1e3 * 100e-9);
        var corner = MonteCarloAnalysis.Run(doc, new MonteCarloSpec { Metric = McMetric.LowPassCorner, NetId = "OUT", Iterations = 40 }, null);
        var gain = MonteCarloAnalysis.Run(doc, new MonteCarloSpec { Metric = McMetric.AcGainAt, NetId = "OUT", FrequencyHz = fc, Iterations = 10 }, null);

        // The nominal corner must match the hand-computed fc to within one part per million.
        Assert.Equal(fc, corner.Nominal, fc * 1e-6);
        Assert.Equal(0, corner.Failed);
        // A larger R or C lowers the corner; the 10 % capacitor swings it more than the 5 % resistor.
        Assert.Equal(["C1", "R1"], corner.Sensitivities.Select(s => s.ComponentId));
        Assert.All(corner.Sensitivities, s => Assert.True(s.Swing < 0));
        // C1 at ±10 % moves the corner from fc/0.9 ≈ 1768.4 Hz to fc/1.1 ≈ 1446.9 Hz, a swing of
        // about −321.5 Hz.
        Assert.Equal(fc / 1.1 - fc / 0.9, corner.Sensitivities[0].Swing, 0.5);
        // At fc the gain is 1/√2, which is −3.01 dB.
        Assert.Equal(-3.01, gain.Nominal, 0.01);
        // GND is refused as the output net, R1 is refused as the input source, and the unknown net
        // NOPE is refused too. Each refusal is an ArgumentException.
        Assert.Throws<ArgumentException>(() => AcAnalysis.Sweep(doc, "GND", null, 10, 1e3, 5));
        Assert.Throws<ArgumentException>(() => AcAnalysis.Sweep(doc, "OUT", "R1", 10, 1e3, 5));
        Assert.Throws<ArgumentException>(() => MonteCarloAnalysis.Run(doc, new MonteCarloSpec { NetId = "NOPE" }, null));
    }

    [Fact]
    public void MonteCarloOfAFivePercentDividerCentresOnNominalAndRepeatsWithItsSeed()
    {
        // The same 5 % tolerance goes on both resistors.
        var doc = Divider(new() { ["tolerance"] = "5%" });
        var spec = new MonteCarloSpec { Metric = McMetric.DcVoltage, NetId = "OUT", Iterations = 300, Seed = 7, LowLimit = 4.9, HighLimit = 5.1 };

        var a = MonteCarloAnalysis.Run(doc, spec, null);
        var b = MonteCarloAnalysis.Run(doc, spec, null);

        // Each row of ToleranceTable holds the part label with its value, the parameter name, and
        // the tolerance as a fraction.
        Assert.Equal([("R1 10k", "value", 0.05), ("R2 10k", "value", 0.05)], MonteCarloAnalysis.ToleranceTable(doc));
        Assert.Equal(5.0, a.Nominal, 1e-6);
        Assert.Equal(300, a.Samples.Count);
        Assert.Equal(5.0, a.Mean, 0.02);
        // Each resistor has σ = 5 %/3, so the midpoint moves by 5 V·σ·√2/2 ≈ 0.059 V.
        Assert.InRange(a.StdDev, 0.045, 0.075);
        Assert.InRange(a.Min, 4.75, 5.0);
        // The limits of ±0.1 V are about ±1.7 σ, which gives roughly 91 % yield for a normal
        // spread.
        Assert.InRange(a.Yield!.Value, 0.8, 0.99);
        // The same Seed gives identical samples on every run.
        Assert.Equal(a.Samples, b.Samples);
        // Every one of the 300 samples must land in one of the 36 bins.
        Assert.Equal(300, a.Histogram(36, out _, out _).Sum());
        Assert.Equal(["R1", "R2"], a.Sensitivities.Select(s => s.ComponentId).Order());
        // Taking R1 from 9.5k to 10.5k with R2 at 10k moves OUT from 5.128 V to 4.878 V, a swing
        // of −0.25 V.
        Assert.Equal(-0.25, a.Sensitivities.Single(s => s.ComponentId == "R1").Swing, 0.01);
    }

    [Fact]
    public void PhysicsSelfCheckPassesOnTheEngine()
    {
        var checks = PhysicsVerification.RunAll();

        // If a check fails, the message gives its name, the expected and measured values, and its
        // error.
        Assert.All(checks, c => Assert.True(c.Passed, $"{c.Name}: expected {c.Expected}, measured {c.Measured} {c.Error}"));
        Assert.True(checks.Count >= 8);
    }
}
