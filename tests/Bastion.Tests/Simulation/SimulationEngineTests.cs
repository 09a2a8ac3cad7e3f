/*
 * Tests that load hand-built schematics into a SimulationEngine, step whole frames and compare the
 * solved net voltages, component currents, power problems, probe traces and simulated time against
 * values worked out by hand. Supply starts each circuit with a DC source whose minus pin shares
 * GND with a ground part and whose plus pin is VCC. Because the tests pass, a repeated Net name
 * evidently adds its pins to the existing net. Several tests change component parameters after
 * loading and step again, so the engine must read the document's current state on each frame.
 */
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Simulation.Engine;
using Bastion.Simulation.Mna;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Simulation;

public class SimulationEngineTests
{
    /// <summary>
    /// The rest arrays are flattened in order after the supply nets, so a caller's parts and nets
    /// come after V1, G1, GND and VCC.
    /// </summary>
    private static SchematicDocument Supply(double volts, params IEnumerable<PatchOperation>[] rest)
        => Build([Part("V1", "std:dc_voltage_source", $"{volts}V", new() { ["voltage"] = volts }), Part("G1", "std:ground")],
                 Net("GND", "V1.-", "G1.GND"), Net("VCC", "V1.+"), rest.SelectMany(r => r));

    [Fact]
    public void DividerAndRcChargeMatchTheAnalyticValues()
    {
        // 5 V across 1k over 2k puts MID at 5 × 2k / 3k ≈ 3.333 V; the 10k and 100uF branch has
        // tau = 1 s.
        var doc = Supply(5,
            Parts(Part("R1", "std:resistor", "1k"), Part("R2", "std:resistor", "2k"),
                  Part("R3", "std:resistor", "10k"), Part("C1", "std:capacitor", "100uF")),
            Net("VCC", "R1.1", "R3.1"), Net("MID", "R1.2", "R2.1"), Net("GND", "R2.2", "C1.2"), Net("CAP", "R3.2", "C1.1"));
        // The frame length is speed × 16 ms (see the probe test), so at speed 10 each frame covers
        // 0.16 s.
        var engine = Load(doc, speed: 10);

        // Three frames of 0.16 s reach t = 0.48 s.
        for (int i = 0; i < 3; i++) engine.StepFrame();

        var v = engine.LastSolution!.NetVoltages;
        Assert.Equal(5.0 * 2 / 3, v["MID"], 1e-4);
        double t = engine.CurrentTime, tau = 10e3 * 100e-6;
        Assert.Equal(0.48, t, 1e-9);
        // 5 × (1 − e^−0.48) ≈ 5 × 0.381 ≈ 1.906 V; the 0.01 V tolerance absorbs the step error of
        // the transient.
        Assert.Equal(5.0 * (1 - Math.Exp(-t / tau)), v["CAP"], 0.01);
    }

    [Fact]
    public void LedCurrentAndDropAreRight_UndersizedResistorAndReversedElectrolyticAreReported()
    {
        // D1 is a normal LED branch, D2 sits behind only 10 Ω, C1 has its minus lead on VCC and
        // its plus lead through R3 to ground, and R4 sits straight across the 5 V supply.
        var doc = Supply(5,
            Parts(Part("R1", "std:resistor", "150"), Part("D1", "std:led_red"),
                  Part("R2", "std:resistor", "10"), Part("D2", "std:led_red"),
                  Part("R3", "std:resistor", "1k"), Part("C1", "std:capacitor_polarized", "10uF"), Part("R4", "std:resistor", "150")),
            Net("VCC", "R1.1", "R2.1", "C1.-", "R4.1"), Net("A1", "R1.2", "D1.A"), Net("A2", "R2.2", "D2.A"),
            Net("GND", "D1.K", "D2.K", "R3.2", "R4.2"), Net("C", "C1.+", "R3.1"));
        doc.Components.Single(c => c.Id == "R4").Parameters.Clear();   // 166.7 mW against the catalog's 0.125 W
        var engine = Load(doc);

        engine.StepFrame();

        var sol = engine.LastSolution!;
        // A red LED drops about 2.0 V, leaving 3 V across 150 Ω: 3 / 150 = 20 mA.
        Assert.Equal(2.0, sol.NetVoltages["A1"], 0.05);
        Assert.Equal(0.020, sol.ComponentCurrents["D1"], 0.001);
        var problems = engine.LatestPowerProblems;
        Assert.Contains(problems, p => p.ComponentId == "R2" && p.Level == RatingLevel.Overloaded);
        Assert.Contains(problems, p => p.ComponentId == "C1" && p.Level == RatingLevel.Reverse);
        Assert.Contains(problems, p => p.ComponentId == "R4" && p.Level == RatingLevel.Overloaded);
        // R1 dissipates about 3 V × 20 mA = 60 mW, so neither R1 nor its LED may be reported.
        Assert.DoesNotContain(problems, p => p.ComponentId is "R1" or "D1");

        // The rating the SPICE correction loop writes when it upgrades a resistor is the one used.
        doc.Components.Single(c => c.Id == "R2").Parameters["ratedWattage"] = 2.0;
        // Reloading and stepping once more recomputes the problems using the 2 W rating now stored
        // on R2.
        engine.LoadSchematic(doc);
        engine.StepFrame();
        Assert.DoesNotContain(engine.LatestPowerProblems, p => p.ComponentId == "R2");
    }

    [Fact]
    public void APartPlacedWithoutItsParametersTakesTheCatalogDefaults()
    {
        // Two identical green LED branches differ only in that D2 loses its parameters, so
        // matching voltages show that the defaults behave like the explicit values.
        var doc = Supply(5,
            Parts(Part("R1", "std:resistor", "150"), Part("D1", "std:led_green"), Part("R2", "std:resistor", "150"), Part("D2", "std:led_green")),
            Net("VCC", "R1.1", "R2.1"), Net("A1", "R1.2", "D1.A"), Net("A2", "R2.2", "D2.A"), Net("GND", "D1.K", "D2.K"));
        doc.Components.Single(c => c.Id == "D2").Parameters.Clear();   // as MCP's place_component leaves it
        var engine = Load(doc);

        engine.StepFrame();

        var v = engine.LastSolution!.NetVoltages;
        // A green LED drops about 3.0 V at this current.
        Assert.Equal(3.0, v["A1"], 0.1);
        Assert.Equal(v["A1"], v["A2"], 1e-9);
    }

    [Fact]
    public void CircuitFollowsASwitchToggledBetweenFrames()
    {
        // The switch starts with no state parameter, and the first frame reads LOAD as 0 V, so it
        // behaves as open.
        var doc = Supply(5, Parts(Part("SW1", "std:spst_switch"), Part("R1", "std:resistor", "1k")),
            Net("VCC", "SW1.1"), Net("LOAD", "SW1.2", "R1.1"), Net("GND", "R1.2"));
        var engine = Load(doc);
        var sw = doc.Components.Single(c => c.Id == "SW1");
        // Steps one frame and returns LOAD, so each assertion sees only the switch state set just
        // before it.
        double Frame() { engine.StepFrame(); return engine.LastSolution!.NetVoltages["LOAD"]; }

        Assert.Equal(0.0, Frame(), 1e-3);
        sw.Parameters["state"] = "Closed";   // as the canvas double-click, Properties or MCP set it
        // Closed puts LOAD on VCC across R1 without a reload, so the engine reads the state
        // parameter on the next frame.
        Assert.Equal(5.0, Frame(), 1e-3);
        sw.Parameters["state"] = "Open";
        Assert.Equal(0.0, Frame(), 1e-3);
    }

    [Fact]
    public void ProbesRecord_SpeedSetsTimePerFrame_LoopTransientWrapsTime()
    {
        // 1k and 1uF give tau = 1 ms, and probe P1 records the CAP net.
        var doc = Supply(5, Parts(Part("R1", "std:resistor", "1k"), Part("C1", "std:capacitor", "1uF")),
            Net("VCC", "R1.1"), Net("CAP", "R1.2", "C1.1"), Net("GND", "C1.2"),
            [new PatchOperation { Op = "ADD_PROBE", Id = "P1", TargetNetId = "CAP" }]);
        var engine = Load(doc, speed: 0.1);

        engine.StepFrame();
        // 0.1 × 16 ms = 1.6 ms per frame.
        Assert.Equal(0.0016, engine.CurrentTime, 1e-12);
        var trace = engine.ProbeWaveforms["P1"];
        Assert.Equal(SimulationEngine.ProbeSamples, trace.Count);
        // The trace covers a charging capacitor, so its first sample is below its last.
        Assert.True(trace[0].Voltage < trace[^1].Voltage);
        // The last sample is the same point as the frame's final solution.
        Assert.Equal(engine.LastSolution!.NetVoltages["CAP"], trace[^1].Voltage, 1e-12);

        engine.SetSpeed(1);
        engine.StepFrame();
        // At speed 1 the next frame adds a full 16 ms.
        Assert.Equal(0.0016 + 0.016, engine.CurrentTime, 1e-12);

        engine.SetSpeed(0.1);
        engine.LoopTransient = true;
        double before = engine.CurrentTime;
        // Steps until CurrentTime falls below the previous frame's value; the 300-frame cap keeps
        // the loop finite if wrapping never happens.
        for (int i = 0; i < 300 && engine.CurrentTime >= before; i++)
        {
            before = engine.CurrentTime;
            engine.StepFrame();
        }
        Assert.True(engine.CurrentTime < before, "time never wrapped");
        engine.StepFrame();
        // After the wrap, CAP again follows 5 × (1 − e^−t/1ms) from zero, so the circuit state
        // restarts along with the time.
        Assert.Equal(5 * (1 - Math.Exp(-engine.CurrentTime / 1e-3)), engine.LastSolution!.NetVoltages["CAP"], 0.02);
    }

    [Fact]
    public void HierarchicalSheetFlattensAndSimulates()
    {
        // A child sheet holding a 1k over 3k divider between ports named IN and OUT.
        var sheet = Build(
            Parts(Part("PI", "std:sheet_port", null, new() { ["name"] = "IN" }), Part("PO", "std:sheet_port", null, new() { ["name"] = "OUT" }),
                  Part("R1", "std:resistor", "1k"), Part("R2", "std:resistor", "3k")),
            Net("N_IN", "PI.P", "R1.1"), Net("N_OUT", "R1.2", "R2.1", "PO.P"), Net("GND", "R2.2"));
        var doc = Supply(8);
        doc.Components.Add(SheetHierarchy.CreateBlock("X1", "divider.json", sheet, new Point2D(200, 100)));
        // These nets join the supply to the block's IN pin and the OUT net to its OUT pin.
        Apply(doc, [.. Net("VCC", "X1.IN"), .. Net("OUT", "X1.OUT")]);

        // SheetLoader resolves the block's file name to the sheet and returns null for any other
        // name.
        var engine = new SimulationEngine { SheetLoader = f => f == "divider.json" ? sheet : null };
        engine.LoadSchematic(doc);
        engine.StepFrame();

        // 8 V × 3k / 4k = 6 V; the current is 8 V / 4k = 2 mA, reported under the flattened id
        // X1/R1.
        Assert.Equal(6.0, engine.LastSolution!.NetVoltages["OUT"], 1e-4);
        Assert.Equal(2e-3, engine.LastSolution.ComponentCurrents["X1/R1"], 1e-6);
    }

    [Fact]
    public void NonAnalogPartsLoadQuietly_AndAnImportedSubcircuitStampsItsElements()
    {
        // A port on a "+" line still counts, and a .MODEL line is no element.
        var divider = SpiceSubcircuitParser.ParseSubcircuit(".SUBCKT HALF IN\n+ OUT\nR1 IN OUT 1k\nR2 OUT 0 1k\n.MODEL DX D IS=1N\n.ENDS")!;
        // X1 below is placed from this registered definition.
        StandardLibraryCatalog.RegisterComponent(divider.ToComponentDefinition());
        // Board and module parts share the supply nets; only X1 is expected to shape the result,
        // halving 4 V on HALF.
        var doc = Supply(4,
            Parts(Part("U1", "std:arduino_uno"), Part("U2", "std:oled_ssd1306"), Part("U3", "std:74hc08"), Part("U4", "std:mpu6050"),
                  Part("X1", "custom_spice:half")),
            Net("VCC", "U1.5V", "U2.VCC", "X1.1"), Net("GND", "U2.GND"), Net("HALF", "X1.2"));
        var engine = Load(doc);

        engine.StepFrame();

        Assert.Equal(2.0, engine.LastSolution!.NetVoltages["HALF"], 1e-6);
        // The non-analog parts must load without adding solver warnings.
        Assert.Empty(engine.Solver!.Warnings);
        Assert.Equal(2, divider.Elements.Count);
        // A source line with the DC keyword takes the number after it as the element's value.
        Assert.Equal(3.3, SpiceSubcircuitParser.ParseSubcircuit(".SUBCKT REF OUT\nV1 OUT 0 DC 3.3\n.ENDS")!.Elements.Single().Value);
    }

    /// <summary>
    /// Suffixes are read as in SPICE (k, u or µ, and meg as 1e6), unit words and signs are dropped,
    /// and % divides by 100. Text that starts with a word returns the fallback, here −1.
    /// </summary>
    [Theory]
    [InlineData("10k", 10e3)]
    [InlineData("4.7uF", 4.7e-6)]
    [InlineData("10U", 10e-6)]
    [InlineData("4.7µF", 4.7e-6)]
    [InlineData("5.3 Ohm", 5.3)]
    [InlineData("0.117Ω", 0.117)]
    [InlineData("+5V", 5.0)]
    [InlineData("1%", 0.01)]
    [InlineData("1meg", 1e6)]
    [InlineData("RED 2.0V", -1.0)]
    public void ParseValueReadsCatalogValueTexts(string text, double expected)
        => Assert.Equal(expected, MnaSolver.ParseValue(text, -1.0), 1e-12);
}
