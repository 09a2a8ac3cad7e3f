/*
 * Checks simulated 74HC logic parts against their truth tables and clocked behaviour, either on a
 * bench of switched inputs or driven by an Uno sketch. Bench builds a 5 V rail and one switch plus
 * pull-down per input net. Set flips those switches on the engine's FlatSchematic and steps one
 * frame, and High and Levels read that frame's solved net voltages. Flip-flops, counters and
 * latches keep state between frames, so the order of Set calls is what each test checks. A clock
 * edge is CLK=0 and then CLK=1 in separate calls.
 */
using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Core.Serialization;
using Bastion.Simulation.Engine;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Simulation;

/// <summary>The 74HC logic ICs in the live simulation, wired and switched as on the canvas.</summary>
public class LogicIcTests
{
    /// <summary>
    /// A 5 V rail (VCC, GND) and, for each input net named, a switch from VCC onto the net with a
    /// 10 kΩ pull-down, so <see cref="Set"/> drives it high or low.
    /// </summary>
    private static SchematicDocument Bench(string[] inputs, params IEnumerable<PatchOperation>[] rest)
        => Build([Part("V1", "std:dc_voltage_source", "5V", new() { ["voltage"] = 5.0 }), Part("G1", "std:ground")],
                 Net("GND", "V1.-", "G1.GND"), Net("VCC", "V1.+"),
                 inputs.SelectMany(n => Parts(Part("S_" + n, "std:spst_switch"), Part("RP_" + n, "std:resistor", "10k"))
                     .Concat(Net("VCC", $"S_{n}.1")).Concat(Net(n, $"S_{n}.2", $"RP_{n}.1")).Concat(Net("GND", $"RP_{n}.2"))),
                 rest.SelectMany(r => r));

    /// <summary>Closes or opens the input switches, "D=1 CLK=0", then runs a frame.</summary>
    private static void Set(SimulationEngine engine, string levels)
    {
        // Every pair is applied before the single frame, so "LE=1 IN=0" changes both inputs in the
        // same frame.
        foreach (var pair in levels.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only a value of "=1" closes a switch; any other value opens it.
            var (net, high) = (pair[..pair.IndexOf('=')], pair.EndsWith("=1"));
            // Single throws unless the net was one of Bench's inputs, since only those have an S_
            // switch.
            engine.FlatSchematic!.Components.Single(c => c.Id == "S_" + net).Parameters["state"] = high ? "Closed" : "Open";
        }
        engine.StepFrame();
    }

    private static bool High(SimulationEngine engine, string net)
    {
        double v = engine.LastSolution!.NetVoltages[net];
        // Anything between 0.5 V and 4.5 V fails the test, so the 2.5 V split below only decides
        // clean levels.
        Assert.True(v < 0.5 || v > 4.5, $"{net} at {v:0.00} V is no logic level");
        return v > 2.5;
    }

    /// <summary>
    /// Characters follow the nets' order, so Levels(engine, "Q", "QBAR") = "10" means Q is high and
    /// QBAR is low.
    /// </summary>
    private static string Levels(SimulationEngine engine, params string[] nets)
        => string.Concat(nets.Select(n => High(engine, n) ? '1' : '0'));

    [Fact]
    public void HalfAdderExampleGivesSumAndCarryForEachInputPair()
    {
        // Uses the example schematic from the repository and sets its SW1 and SW2 on the loaded
        // document, one frame per input pair.
        var doc = SchematicSerializer.LoadFromFile(Path.Combine(App.WindowJobsTests.RepoRoot(), "examples", "digital_half_adder.eda.json"))!;
        var engine = Load(doc);
        foreach (var (a, b) in new[] { (false, false), (true, false), (false, true), (true, true) })
        {
            doc.Components.Single(c => c.Id == "SW1").Parameters["state"] = a ? "Closed" : "Open";
            doc.Components.Single(c => c.Id == "SW2").Parameters["state"] = b ? "Closed" : "Open";
            engine.StepFrame();

            Assert.Equal(a ^ b, High(engine, "SUM"));
            Assert.Equal(a && b, High(engine, "CARRY"));
        }
    }

    [Fact]
    public void ShiftRegisterShowsTheByteASketchShiftsOutAfterTheLatchPulse()
    {
        var doc = Uno("""
            void setup() {
              pinMode(8, OUTPUT); pinMode(11, OUTPUT); pinMode(12, OUTPUT);
              shiftOut(11, 12, MSBFIRST, 0xA5);
              delay(30);
              digitalWrite(8, HIGH);
            }
            void loop() {}
            """,
            Parts(Part("U2", "std:74hc595")),
            Net("VCC", "U1.5V", "U2.VCC", "U2.CLR"), Net("GND", "U2.GND", "U2.OE"),
            Net("SER", "U1.D11_MOSI", "U2.SER_IN"), Net("SRCLK", "U1.D12_MISO", "U2.CLK"), Net("RCLK", "U1.D8", "U2.RCLK"),
            Net("QA", "U2.Q0"), Net("QB", "U2.Q1"), Net("QC", "U2.Q2"), Net("QD", "U2.Q3"),
            Net("QE", "U2.Q4"), Net("QF", "U2.Q5"), Net("QG", "U2.Q6"), Net("QH", "U2.Q7"));
        var engine = Load(doc);
        // The outputs are listed from QH down to QA, so the string reads in MSBFIRST order. After
        // eight clocks the first bit of 0xA5, a 1, sits in QH, giving 10100101.
        string[] outputs = ["QH", "QG", "QF", "QE", "QD", "QC", "QB", "QA"];

        // One frame in, nothing has reached the storage register yet, so all outputs read low.
        engine.StepFrame();
        Assert.Equal("00000000", Levels(engine, outputs));
        while (engine.CurrentTime < 0.05) engine.StepFrame();
        // By 0.05 s the delay(30) is over, and the rising edge on RCLK has copied the shifted byte
        // to the outputs.
        Assert.Equal("10100101", Levels(engine, outputs));
    }

    [Fact]
    public void CounterCountsTheSketchsClockEdgesAndClearHoldsItAtZero()
    {
        var doc = Uno("""
            void pulses(int n) { for (int i = 0; i < n; i++) { digitalWrite(2, HIGH); delay(1); digitalWrite(2, LOW); delay(1); } }
            int readCount() { return digitalRead(4) + 2 * digitalRead(5) + 4 * digitalRead(6) + 8 * digitalRead(7); }
            void setup() {
              Serial.begin(9600);
              pinMode(2, OUTPUT); pinMode(3, OUTPUT);
              digitalWrite(3, HIGH);
              pulses(5);
              Serial.println(readCount());
              digitalWrite(3, LOW);
              pulses(3);
              Serial.println(readCount());
            }
            void loop() {}
            """,
            Parts(Part("U2", "std:74hc161")),
            Net("VCC", "U1.5V", "U2.VCC", "U2.LOAD", "U2.EN", "U2.ENT"), Net("GND", "U2.GND"),
            Net("CLK", "U1.D2", "U2.CLK"), Net("CLR", "U1.D3_PWM", "U2.CLR"),
            Net("Q0", "U1.D4", "U2.Q0"), Net("Q1", "U1.D5_PWM", "U2.Q1"), Net("Q2", "U1.D6_PWM", "U2.Q2"), Net("Q3", "U1.D7", "U2.Q3"));
        var engine = Load(doc);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);

        while (engine.CurrentTime < 0.05) engine.StepFrame();

        // CLR is active low. Held high for five pulses, the count reads 5, since readCount weights
        // D4..D7 as 1, 2, 4, 8. Driven low, it holds zero through three more pulses.
        Assert.Equal(["5", "0"], lines);
    }

    [Fact]
    public void GateWithItsSupplyPinOpenDrivesNothing()
    {
        // An inverter with its input high pulls its pulled-up output low only while VCC is wired.
        var parts = Parts(Part("U1", "std:74hc04"), Part("R1", "std:resistor", "10k"));
        // Both benches tie the input to VCC and pull Y up through R1; only the first wires U1.VCC.
        var wired = Bench([], parts, Net("VCC", "U1.A", "R1.1", "U1.VCC"), Net("GND", "U1.GND"), Net("Y", "U1.Y", "R1.2"));
        var open = Bench([], parts, Net("VCC", "U1.A", "R1.1"), Net("GND", "U1.GND"), Net("Y", "U1.Y", "R1.2"));

        var engine = Load(wired);
        engine.StepFrame();
        Assert.False(High(engine, "Y"));
        engine = Load(open);
        engine.StepFrame();
        // Without supply the output drives nothing, and Y sits at the pull-up's 5 V. This is
        // checked to 1 mV rather than by High.
        Assert.Equal(5.0, engine.LastSolution!.NetVoltages["Y"], 1e-3);
    }

    [Fact]
    public void GatesSelectorAndDecoderFollowTheirTruthTables()
    {
        // Each gate's part id is its own name and its output net is named after it, so
        // High(engine, g) reads that gate's Y.
        string[] gates = ["74hc00", "74hc02", "74hc08", "74hc32", "74hc86"];
        var doc = Bench(["A", "B", "C"],
            gates.Select(g => Parts(Part(g, "std:" + g)).Concat(Net("A", g + ".A")).Concat(Net("B", g + ".B")).Concat(Net(g, g + ".Y"))
                .Concat(Net("VCC", g + ".VCC")).Concat(Net("GND", g + ".GND"))).SelectMany(p => p),
            Parts(Part("NOT", "std:74hc04"), Part("MUX", "std:74hc157"), Part("DEC", "std:74hc138")),
            Net("VCC", "NOT.VCC", "MUX.VCC", "DEC.VCC", "DEC.EN", "MUX.D1"), Net("GND", "NOT.GND", "MUX.GND", "DEC.GND", "DEC.G2A", "DEC.G2B"),
            Net("A", "NOT.A", "MUX.S0", "DEC.A"), Net("B", "MUX.D0", "DEC.B"), Net("C", "MUX.EN", "DEC.C"), Net("NOTA", "NOT.Y"), Net("MUXY", "MUX.Y"),
            Enumerable.Range(0, 8).SelectMany(i => Net("Y" + i, $"DEC.Y{i}")));
        var engine = Load(doc);

        foreach (int ab in new[] { 0, 1, 2, 3 })
        {
            // Bit 0 of ab is A and bit 1 is B; C stays 0 for the loop.
            bool a = (ab & 1) != 0, b = (ab & 2) != 0;
            Set(engine, $"A={ab & 1} B={ab >> 1} C=0");
            // The expected values follow the order of gates: NAND, NOR, AND, OR, XOR.
            Assert.Equal(new[] { !(a && b), !(a || b), a && b, a || b, a ^ b }, gates.Select(g => High(engine, g)));
            Assert.Equal(!a, High(engine, "NOTA"));
            // S picks 1B (tied high) over 1A (B); the decoder's active-low output is number C·4 + B·2 + A.
            Assert.Equal(a || b, High(engine, "MUXY"));
            // Only the output indexed by ab is low. For ab = 2 (A=0, B=1) the string, read from Y0
            // to Y7, is 11011111.
            Assert.Equal(string.Concat(Enumerable.Range(0, 8).Select(i => i == ab ? '0' : '1')), Levels(engine, [.. Enumerable.Range(0, 8).Select(i => "Y" + i)]));
        }
        // The strobe (G) forces the selector low and C picks the upper outputs.
        Set(engine, "A=1 B=1 C=1");
        Assert.False(High(engine, "MUXY"));
        // A=B=C=1 selects 7, so only Y7 is low.
        Assert.Equal("11111110", Levels(engine, [.. Enumerable.Range(0, 8).Select(i => "Y" + i)]));
    }

    [Fact]
    public void FlipFlopTakesDOnTheRisingEdge_PresetAndClearOverrideIt_CounterLoadsAndCarries()
    {
        // The first flip-flop takes PRE and CLR from switches. The second shares D and CLK but has
        // PRE2 and CLR2 tied high. The counter's D3..D0 are tied to 0, 1, 1, 1, and it shares CLK
        // and CLR with the flip-flop.
        var doc = Bench(["D", "CLK", "CLR", "PRE", "LOAD", "ENT"],
            Parts(Part("U1", "std:74hc74"), Part("U2", "std:74hc161")),
            Net("VCC", "U1.VCC", "U1.PRE2", "U1.CLR2", "U2.VCC", "U2.EN", "U2.D0", "U2.D1", "U2.D2"), Net("GND", "U1.GND", "U2.GND", "U2.D3"),
            Net("D", "U1.D", "U1.D2"), Net("CLK", "U1.CLK", "U1.CLK2", "U2.CLK"), Net("CLR", "U1.CLR", "U2.CLR"), Net("PRE", "U1.PRE"),
            Net("Q", "U1.Q"), Net("QBAR", "U1.QBAR"), Net("Q2", "U1.Q2"),
            Net("LOAD", "U2.LOAD"), Net("ENT", "U2.ENT"), Net("C0", "U2.Q0"), Net("C1", "U2.Q1"), Net("C2", "U2.Q2"), Net("C3", "U2.Q3"), Net("RCO", "U2.RCO"));
        var engine = Load(doc);
        string Q() => Levels(engine, "Q", "QBAR");
        string Count() => Levels(engine, "C3", "C2", "C1", "C0");

        Set(engine, "CLR=1 PRE=1 LOAD=1 ENT=1 D=1");
        // CLK stays low in this frame, so no rising edge has clocked D yet and Q reads low.
        Assert.Equal("01", Q());
        Set(engine, "CLK=1");
        Assert.Equal("10", Q());
        Assert.True(High(engine, "Q2"));
        // A D change with CLK high, and then the falling edge, both leave Q alone.
        Set(engine, "D=0");
        Assert.Equal("10", Q());
        Set(engine, "CLK=0");
        Assert.Equal("10", Q());
        Set(engine, "CLK=1");
        Assert.Equal("01", Q());
        // The preset sets Q without any clock edge.
        Set(engine, "PRE=0");
        Assert.Equal("10", Q());
        // The second flip-flop took the same D on the same clock and has its own preset.
        Assert.False(High(engine, "Q2"));
        Set(engine, "PRE=1 CLR=0");
        Assert.Equal("01", Q());
        Set(engine, "PRE=0");
        // With preset and clear both low, Q and QBAR both read high.
        Assert.Equal("11", Q());

        // The counter was cleared with the flip-flop; LOAD takes 0111 on the edge, then a count with ENT high carries.
        Set(engine, "PRE=1 CLR=1 CLK=0 LOAD=0");
        // CLR stayed low through the frames before, so the count starts at 0000.
        Assert.Equal("0000", Count());
        Set(engine, "CLK=1");
        // With LOAD low, the edge loads the tied inputs, read C3 first as 0111.
        Assert.Equal("0111", Count());
        Set(engine, "CLK=0 LOAD=1 ENT=0");
        Set(engine, "CLK=1");
        // ENT low holds the count across an edge.
        Assert.Equal("0111", Count());
        Set(engine, "CLK=0 ENT=1");
        Set(engine, "CLK=1");
        Assert.Equal("1000", Count());
        Assert.False(High(engine, "RCO"));
        for (int i = 0; i < 7; i++) { Set(engine, "CLK=0"); Set(engine, "CLK=1"); }
        // Seven more edges count 8 + 7 = 15.
        Assert.Equal("1111", Count());
        Assert.True(High(engine, "RCO"));
        Set(engine, "ENT=0");
        // RCO is high only at 1111 with ENT high, and ENT=0 drops it without a clock edge.
        Assert.False(High(engine, "RCO"));
    }

    [Fact]
    public void ThreeStateOutputsFloatWhileAnyEnableIsHigh_LatchHoldsWhatLeSaw()
    {
        // Each output has a 10 kΩ pull-up, so a floating output reads high.
        var doc = Bench(["IN", "OE1", "OE2", "LE"],
            Parts(Part("U1", "std:74hc540"), Part("U2", "std:74hc373"), Part("R1", "std:resistor", "10k"), Part("R2", "std:resistor", "10k")),
            Net("VCC", "U1.VCC", "U2.VCC", "R1.1", "R2.1"), Net("GND", "U1.GND", "U2.GND"),
            Net("IN", "U1.A1", "U2.D1"), Net("OE1", "U1.OE1", "U2.OE"), Net("OE2", "U1.OE2"), Net("LE", "U2.LE"),
            Net("Y1", "U1.Y1", "R1.2"), Net("Q1", "U2.Q1", "R2.2"));
        var engine = Load(doc);

        // OE1 and OE2 are open and pulled down, so both outputs drive. The 540 inverts IN to 0 and
        // the transparent 373 passes 1.
        Set(engine, "IN=1 LE=1");
        Assert.Equal("01", Levels(engine, "Y1", "Q1"));
        Set(engine, "LE=0");
        Set(engine, "IN=0");
        // LE low latched the 1, so Q1 keeps it while Y1 inverts the new IN=0.
        Assert.Equal("11", Levels(engine, "Y1", "Q1"));
        Set(engine, "IN=1");
        Set(engine, "LE=1 IN=0");
        // LE and IN change in the same frame, so the latch turns transparent and passes 0 while Y1
        // inverts it to 1.
        Assert.Equal("10", Levels(engine, "Y1", "Q1"));
        Set(engine, "IN=1 OE2=1");
        // Either enable high floats Y1. The 540 would drive low for IN=1, but the pull-up holds 5
        // V.
        Assert.Equal(5.0, engine.LastSolution!.NetVoltages["Y1"], 1e-3);
        Set(engine, "OE2=0 OE1=1");
        Assert.Equal(5.0, engine.LastSolution!.NetVoltages["Y1"], 1e-3);
        Set(engine, "IN=0");
        // OE1 also feeds the 373's OE. Q1 therefore stays at the pull-up even though the
        // transparent latch would pass IN=0.
        Assert.Equal(5.0, engine.LastSolution!.NetVoltages["Q1"], 1e-3);
    }

    [Fact]
    public void TransceiverDrivesTheSideDirPointsAt_AndNeitherWhileOeIsHigh()
    {
        var doc = Bench(["A1", "B1", "DIR", "OE"],
            Parts(Part("U1", "std:74hc245")),
            Net("VCC", "U1.VCC"), Net("GND", "U1.GND"), Net("A1", "U1.A1"), Net("B1", "U1.B1"), Net("DIR", "U1.DIR"), Net("OE", "U1.OE"));
        var engine = Load(doc);

        Set(engine, "DIR=1 A1=1");
        // DIR high drives B from A.
        Assert.Equal("11", Levels(engine, "A1", "B1"));
        Set(engine, "A1=0");
        Assert.Equal("00", Levels(engine, "A1", "B1"));
        Set(engine, "DIR=0 B1=1");
        // The A1 switch is open now, so A1 reading high comes from the part driving A from B.
        Assert.Equal("11", Levels(engine, "A1", "B1"));
        Set(engine, "OE=1");
        // With OE high neither side is driven. A1 falls back to its 10 kΩ pull-down while B1's
        // switch keeps B1 high.
        Assert.Equal("01", Levels(engine, "A1", "B1"));
        Set(engine, "B1=0 DIR=1 A1=1");
        // OE is still high, so raising A1 with DIR pointing at B leaves B1 on its pull-down.
        Assert.Equal("10", Levels(engine, "A1", "B1"));
    }
}
