/*
 * Checks the simulator against closed-form physics: each case builds a small circuit through the
 * same patch path the editor uses, measures one value with the MNA solver or an AC sweep, and
 * pairs it with the formula's value. Every circuit comes from Supply, which places a DC source V1
 * with its negative pin grounded through G1 on net GND and its positive pin on VCC, then adds the
 * caller's parts and nets. Op, Solved and Transient pick the analysis. Check and Failed turn any
 * exception into a failed result with NaN values, so one broken circuit never stops RunAll from
 * reporting the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Verification;

/// <summary>
/// The simulator checked against the laws it must obey: small circuits are built from catalog
/// parts exactly as the editor builds them, solved by the engine's own solver and analyses, and
/// each result compared with the value the law gives in closed form.
/// </summary>
public static class PhysicsVerification
{
    public static IReadOnlyList<PhysicsCheck> RunAll() =>
    [
        Check("DC", "Ohm's law", "I = V / R", 5.0 / 1e3, 1e-4, "A",
            () => Op(Supply(5, Part("R1", "std:resistor", "1k"), Net("VCC", "R1.1"), Net("GND", "R1.2"))).ComponentCurrents["R1"]),
        Check("DC", "Voltage divider", "Vout = V·R2 / (R1 + R2)", 12.0 * 4.7 / 14.7, 1e-4, "V",
            () => Op(Divider(12, "10k", "4.7k")).NetVoltages["OUT"]),
        Check("DC", "Kirchhoff's current law", "I(source) = I(R1) + I(R2)", 5.0 / 1e3 + 5.0 / 2e3, 1e-4, "A",
            () => Op(Supply(5, Part("R1", "std:resistor", "1k"), Part("R2", "std:resistor", "2k"),
                Net("VCC", "R1.1", "R2.1"), Net("GND", "R1.2", "R2.2"))).ComponentCurrents["V1"]),
        Check("Power", "Joule heating", "P = V² / R", 25.0 / 100, 1e-4, "W",
            () => Op(Supply(5, Part("R1", "std:resistor", "100"), Net("VCC", "R1.1"), Net("GND", "R1.2"))).ComponentPowers["R1"]),
        Check("Power", "Energy conservation", "Σ P(sources) + Σ P(loads) = 0", 0, 1e-9, "W", () =>
        {
            // Every device's terminal power is summed; sources deliver and loads absorb with
            // opposite signs, so the total should be zero within 1e-9 W.
            var s = Solved(Divider(9, "330", "1k"));
            return s.Devices.Sum(d => d.TerminalPower);
        }),
        Check("Transient", "RC charging", "V(τ) = V·(1 − 1/e)", 5 * (1 - 1 / Math.E), 0.005, "V", () =>
        {
            // τ = RC = 1 kΩ · 1 µF = 1 ms, so 1000 steps of 1 µs end at t = τ, where 5·(1 − 1/e) ≈
            // 3.16 V is expected.
            var s = Transient(Supply(5, Part("R1", "std:resistor", "1k"), Part("C1", "std:capacitor", "1uF"),
                Net("VCC", "R1.1"), Net("OUT", "R1.2", "C1.1"), Net("GND", "C1.2")), 1e-3, 1000);
            return s.NetVoltage("OUT");
        }),
        Check("Transient", "RL current rise", "I(τ) = V/R·(1 − 1/e)", 5.0 / 100 * (1 - 1 / Math.E), 0.005, "A", () =>
        {
            // τ = L/R = 10 mH / 100 Ω = 0.1 ms, so 1000 steps of 0.1 µs end at t = τ, where 50 mA
            // · 0.632 ≈ 31.6 mA is expected.
            var s = Transient(Supply(5, Part("R1", "std:resistor", "100"), Part("L1", "std:inductor", "10mH"),
                Net("VCC", "R1.1"), Net("MID", "R1.2", "L1.1"), Net("GND", "L1.2")), 1e-4, 1000);
            return s.Devices.OfType<InductorDevice>().Single().Current;
        }),
        Check("AC", "RC low-pass corner", "f(−3 dB) = 1 / (2πRC)", 1 / (2 * Math.PI * 1e3 * 100e-9), 0.01, "Hz",
            () => AcAnalysis.Sweep(LowPass(), "OUT", null, 10, 1e6, 50).MinusThreeDbHz ?? double.NaN),
        Check("AC", "LC resonance", "f0 = 1 / (2π√(LC))", 1 / (2 * Math.PI * Math.Sqrt(10e-3 * 1e-6)), 0.01, "Hz", () =>
        {
            // A series LC with a 10 Ω resistor to ground: f0 = 1/(2π√(10 mH · 1 µF)) ≈ 1592 Hz
            // falls inside the 500–5000 Hz sweep, and the resistor voltage at OUT peaks there.
            var doc = Supply(1, Part("L1", "std:inductor", "10mH"), Part("C1", "std:capacitor", "1uF"), Part("R1", "std:resistor", "10"),
                Net("VCC", "L1.1"), Net("A", "L1.2", "C1.1"), Net("OUT", "C1.2", "R1.1"), Net("GND", "R1.2"));
            return AcAnalysis.Sweep(doc, "OUT", null, 500, 5000, 400).PeakFrequencyHz ?? double.NaN;
        }),
        DiodeLaw(),
    ];

    /// <summary>A decade more current through a junction raises its voltage by n·Vt·ln 10 (Shockley).</summary>
    private static PhysicsCheck DiodeLaw()
    {
        (double V, double I, double N) At(string r)
        {
            var s = Solved(Supply(5, Part("R1", "std:resistor", r), Part("D1", "std:diode_1n4148"),
                Net("VCC", "R1.1"), Net("A", "R1.2", "D1.A"), Net("GND", "D1.K")));
            var d = s.Devices.OfType<DiodeDevice>().Single();
            return (s.NetVoltage("A"), s.BuildSolution().ComponentCurrents["D1"], d.Emission);
        }
        try
        {
            // 43k and 4.3k give roughly a tenfold current step. The expected ΔV is computed from
            // the measured current ratio rather than exactly 10, so only the logarithmic law
            // itself is tested.
            var (lo, hi) = (At("43k"), At("4.3k"));
            return new PhysicsCheck("Semiconductor", "Diode law", "ΔVf = n·Vt·ln(I2 / I1)",
                hi.N * DiodeDevice.ThermalVoltage * Math.Log(hi.I / lo.I), hi.V - lo.V, 0.01, "V");
        }
        catch (Exception ex) { return Failed("Semiconductor", "Diode law", "ΔVf = n·Vt·ln(I2 / I1)", "V", ex); }
    }

    private static PhysicsCheck Check(string category, string name, string law, double expected, double tolerance, string unit, Func<double> measure)
    {
        // Failed leaves Expected as NaN and Tolerance as 0; the with expression puts the target
        // and tolerance back, so a failed check still reports what it aimed for.
        try { return new PhysicsCheck(category, name, law, expected, measure(), tolerance, unit); }
        catch (Exception ex) { return Failed(category, name, law, unit, ex) with { Expected = expected, Tolerance = tolerance }; }
    }

    private static PhysicsCheck Failed(string category, string name, string law, string unit, Exception ex)
        => new(category, name, law, double.NaN, double.NaN, 0, unit, ex.Message);

    private static MnaSolver Solved(SchematicDocument doc)
    {
        var s = new MnaSolver(doc);
        // Throwing here makes Check record a failure instead of reading voltages from an operating
        // point that did not converge.
        if (!s.SolveOperatingPoint()) throw new InvalidOperationException("the operating point did not converge");
        return s;
    }

    private static MnaSolution Op(SchematicDocument doc) => Solved(doc).BuildSolution();

    /// <summary>The circuit from power-on (everything discharged) after <paramref name="steps"/> steps up to t.</summary>
    private static MnaSolver Transient(SchematicDocument doc, double t, int steps)
    {
        var s = new MnaSolver(doc);
        // SolveOperatingPoint is never called, so stepping starts from the solver's initial state,
        // with a fixed step of t/steps.
        for (int i = 0; i < steps; i++) s.Step(t / steps);
        return s;
    }

    private static SchematicDocument Divider(double volts, string r1, string r2)
        => Supply(volts, Part("R1", "std:resistor", r1), Part("R2", "std:resistor", r2),
            Net("VCC", "R1.1"), Net("OUT", "R1.2", "R2.1"), Net("GND", "R2.2"));

    private static SchematicDocument LowPass()
        => Supply(1, Part("R1", "std:resistor", "1k"), Part("C1", "std:capacitor", "100nF"),
            Net("VCC", "R1.1"), Net("OUT", "R1.2", "C1.1"), Net("GND", "C1.2"));

    /// <summary>A DC source V1 between VCC and a grounded GND, then the given parts and connections.</summary>
    private static SchematicDocument Supply(double volts, params PatchOperation[] ops)
    {
        var doc = new SchematicDocument();
        var patch = new SchematicPatchDocument
        {
            Operations =
            [
                Part("V1", "std:dc_voltage_source", $"{volts}V"), Part("G1", "std:ground"),
                Net("GND", "V1.-", "G1.GND"), Net("VCC", "V1.+"), .. ops,
            ],
        };
        // A patch that fails, such as an unknown part or pin, throws with the patch's own message,
        // which Check then stores in the failed result.
        var result = PatchApplier.Apply(doc, patch);
        if (!result.Success) throw new InvalidOperationException(result.Message);
        return doc;
    }

    private static PatchOperation Part(string id, string definitionId, string? value = null)
        => new() { Op = "ADD_COMPONENT", Id = id, DefinitionId = definitionId, Value = value };

    /// <summary>Pins "R1.2" joined onto the net of that name (one CONNECT_NET carries up to three).</summary>
    private static PatchOperation Net(string name, params string[] pins)
    {
        // Each pin is split at its first dot, so "R1.2" gives component R1 and pin 2, and "V1.-"
        // gives V1 and pin -.
        var ends = pins.Select(p => new PinEndpoint(p[..p.IndexOf('.')], p[(p.IndexOf('.') + 1)..])).ToArray();
        // The first pin becomes From and the second To; a third goes into ComponentId and PinId.
        // ElementAtOrDefault leaves these null when fewer pins are given.
        return new PatchOperation
        {
            Op = "CONNECT_NET", NetName = name, From = ends[0], To = ends.ElementAtOrDefault(1),
            ComponentId = ends.ElementAtOrDefault(2)?.ComponentId, PinId = ends.ElementAtOrDefault(2)?.PinId,
        };
    }
}
