using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Simulation.Engine;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Stm32;

/// <summary>
/// A Blue Pill (STM32F103) running compiled firmware — the Intel HEX files of Stm32/fw, built from the
/// C beside them by build.sh — through a wired schematic loaded into the engine the App drives.
/// </summary>
public class Stm32Tests
{
    private static string Hex(string program) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Stm32", "fw", program + ".hex"));

    /// <summary>A Blue Pill with the firmware given, plus the parts and nets given.</summary>
    private static SchematicDocument BluePill(string firmware, params IEnumerable<PatchOperation>[] rest)
        => Build([Part("U1", "std:stm32f103", parameters: new() { ["firmware"] = firmware })], Net("GND", "U1.GND"), rest.SelectMany(r => r));

    [Fact]
    public void BlinkTogglesPc13EveryHundredMillisecondsOfSysTick()
    {
        var doc = BluePill(Hex("blink"), Parts(Part("R1", "std:resistor", "220"), Part("D1", "std:led_red")),
            Net("LED", "U1.PC13_LED", "R1.1"), Net("A", "R1.2", "D1.A"), Net("GND", "D1.K"));
        var engine = Load(doc);

        var edges = new List<double>();
        bool? high = null;
        while (engine.CurrentTime < 0.65)
        {
            engine.StepFrame();
            bool now = engine.LastSolution!.NetVoltages["LED"] > 1.65;
            if (high is { } was && was != now) edges.Add(engine.CurrentTime);
            high = now;
        }

        Assert.Null(engine.Mcus.Single().FirmwareError);
        Assert.Contains("72 MHz", engine.Mcus.Single().Status);
        Assert.True(edges.Count >= 5, $"{edges.Count} edges");
        // An edge is seen at the end of the frame it falls in; the mean period is exact.
        Assert.InRange((edges[^1] - edges[0]) / (edges.Count - 1), 0.098, 0.102);
    }

    [Fact]
    public void Usart1PrintsToTheSerialTabAndEchoesWhatItReads()
    {
        var engine = Load(BluePill(Hex("serial")), speed: 10);
        var lines = new List<string>();
        engine.McuSerialLine += (id, line) => lines.Add(id + ":" + line);

        engine.StepFrame();
        Assert.Equal("U1:Blue Pill ready", lines[0]);
        engine.Mcus[0].UartReceive(0, (byte)'x');
        engine.StepFrame();

        Assert.Equal("U1:got x", lines[^1]);
    }

    [Fact]
    public void ItBlocksTableBranchesAndDivisionGiveTheRightResults()
    {
        var engine = Load(BluePill(Hex("serial")), speed: 10);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);

        engine.StepFrame();

        // 1000003 / 7 and % 7, -250 / 7, clamps to ±100 (IT), 1000003 * 4e9 (UMULL), 0xDEADBEEF >> 8 & 0xFFF (UBFX),
        // clz(7), then -250 op 7 through a switch (TBB): + - * / % << >> & ~.
        Assert.Equal("142857 4 -35 -100 100 4000012000000000 3518 29 -243 -257 -1750 -35 -5 -32000 -2 6 249", lines[1]);
    }

    [Fact]
    public void AHardFaultAndAnInvalidHexEachShowAFirmwareError()
    {
        var engine = Load(BluePill(Hex("fault")));
        engine.StepFrame();
        var error = engine.Mcus.Single().FirmwareError;
        Assert.StartsWith("HardFault: load from the unmapped address 0x60000000", error);
        Assert.Contains("bkpt #0", error);

        var hex = Hex("blink").Split('\n');
        hex[3] = hex[3][..^3] + "00";
        engine = Load(BluePill(string.Join('\n', hex)));
        Assert.Equal("firmware image: Intel HEX line 4: checksum mismatch", engine.Mcus.Single().FirmwareError);
    }

    [Fact]
    public void AnStm32ThatNoSocModelsRunsSketchesAndRefusesMachineCode()
    {
        var engine = Load(Build([Part("U1", "std:stm32f411", parameters: new() { ["firmware"] = Hex("blink") })]));
        Assert.Equal("STM32F411 (Cortex-M4F) machine code cannot run here: only sketches run on this microcontroller", engine.Mcus.Single().FirmwareError);

        engine = Load(Build([Part("U1", "std:stm32f411", parameters: new() { ["firmware"] = """void setup() { Serial.begin(9600); Serial.println("a sketch"); } void loop() {}""" })]), speed: 10);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);
        engine.StepFrame();
        Assert.Equal(["a sketch"], lines);
    }
}
