using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Simulation.Engine;
using Bastion.Simulation.Mcu.Arm;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Mcu;

/// <summary>
/// A Raspberry Pi Pico running compiled firmware (the Intel HEX files of Mcu/Rp2040, built from the
/// C beside them by build.sh) through a wired schematic loaded into the engine the App drives.
/// </summary>
public class Rp2040Tests
{
    /// <summary>A Pico flashed with one of the test programs, plus the parts and nets given.</summary>
    private static SchematicDocument Pico(string program, params IEnumerable<PatchOperation>[] rest)
        => Build([Part("U1", "std:rp2040_pico", parameters: new() { ["firmware"] = Hex(program) })], Net("GND", "U1.GND"), rest.SelectMany(r => r));

    private static string Hex(string program) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Mcu", "Rp2040", program + ".hex"));


    [Fact]
    public void BlinkTogglesTheLedNetEveryHundredSysTicks()
    {
        var doc = Pico("blink", Parts(Part("R1", "std:resistor", "220"), Part("D1", "std:led_red")),
            Net("LED", "U1.GP25_LED", "R1.1"), Net("A", "R1.2", "D1.A"), Net("GND", "D1.K"));
        var engine = Load(doc);

        var edges = Edges(engine, "LED", 0.65);

        Assert.Null(engine.Mcus.Single().FirmwareError);
        Assert.True(edges.Count >= 5, $"{edges.Count} edges");
        // The frames are 16 ms long, so an edge is seen up to a frame late; the mean period is exact.
        Assert.InRange((edges[^1] - edges[0]) / (edges.Count - 1), 0.098, 0.102);
    }

    [Fact]
    public void Uart0PrintsToTheSerialMonitorAndEchoesWhatItReceives()
    {
        var engine = Load(Pico("serial"), speed: 10);
        var lines = new List<string>();
        engine.McuSerialLine += (id, line) => lines.Add(id + ":" + line);

        engine.StepFrame();
        Assert.Equal(["U1:hello from the pico"], lines);
        foreach (char c in "ok?\n") engine.Mcus[0].UartReceive(0, (byte)c);
        engine.StepFrame();

        Assert.Equal(["U1:hello from the pico", "U1:ok?"], lines);
    }

    [Fact]
    public void UsbCdcPortGreetsOnceOpenAndEchoesWhatItReceives()
    {
        UsbSerialGreetsAndEchoes(Pico("usb"), "hello from the pico over usb");
    }

    [Fact]
    public void BootRomRoutinesFoundThroughRomFuncLookupGiveTheirResults()
    {
        var engine = Load(Pico("rom"), speed: 10);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);

        engine.StepFrame();

        Assert.Equal(["popcount 13, copied by rom"], lines);
    }

    [Fact]
    public void Adc0FollowsThePotentiometerAndThePwmSliceFollowsTheReading()
    {
        var doc = Pico("analog",
            Parts(Part("RV1", "std:potentiometer", "10k", new() { ["wiperPosition"] = 0.25 }), Part("R1", "std:resistor", "1k"), Part("C1", "std:capacitor", "10u")),
            Net("VCC", "U1.3V3", "RV1.1"), Net("GND", "RV1.3", "C1.2"), Net("WIPER", "U1.GP26_ADC0", "RV1.2"),
            Net("PWM", "U1.GP2", "R1.1"), Net("OUT", "R1.2", "C1.1"));
        var engine = Load(doc);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);

        RunUntil(engine, 0.15);
        Assert.InRange(int.Parse(lines[^1]), 1000, 1048);
        Assert.InRange(engine.LastSolution!.NetVoltages["OUT"], 0.7, 0.95);
        doc.Components.Single(c => c.Id == "RV1").Parameters["wiperPosition"] = 0.75;
        RunUntil(engine, 0.3);
        Assert.InRange(int.Parse(lines[^1]), 3048, 3096);
        Assert.InRange(engine.LastSolution!.NetVoltages["OUT"], 2.3, 2.6);
    }

    [Fact]
    public void AHardFaultAndAnInvalidHexEachShowAFirmwareError()
    {
        var engine = Load(Pico("fault"));
        engine.StepFrame();
        var error = engine.Mcus.Single().FirmwareError;
        Assert.StartsWith("HardFault: load from the unmapped address 0x30000000", error);
        Assert.Contains("bkpt #0", error);

        var hex = Hex("blink").Split('\n');
        hex[3] = hex[3][..^3] + "00";
        engine = Load(Build([Part("U1", "std:rp2040_pico", parameters: new() { ["firmware"] = string.Join('\n', hex) })]));
        Assert.Equal("firmware image: Intel HEX line 4: checksum mismatch", engine.Mcus.Single().FirmwareError);
    }

    /// <summary>The rules program (rules.S) run for a frame with GP2 wired to GP3; its results are words in SRAM.</summary>
    private static uint[] RulesResults(uint address, int count)
    {
        var engine = Load(Pico("rules", Parts(Part("R1", "std:resistor", "100")), Net("LOOP", "U1.GP2", "R1.1"), Net("BACK", "R1.2", "U1.GP3")));
        engine.StepFrame();
        Assert.Null(engine.Mcus.Single().FirmwareError);
        var bytes = ((ArmProgram)engine.Mcus.Single().Program!).Soc.Bus.Peek(address, 4 * count)!;
        return Enumerable.Range(0, count).Select(i => BitConverter.ToUInt32(bytes, 4 * i)).ToArray();
    }

    [Fact]
    public void ArithmeticSetsTheFlagsTheArchitectureDefines()
    {
        // NZCV after: 0x7FFFFFFF + 1, 0xFFFFFFFF + 1, 1 - 2, 0x80000000 - 1, 5 - 3 - borrow, 0x80000001 LSR #32,
        // 0x80000000 ASR 40, LSL by 0 after C set, 0xF ROR 4, MULS after C and V set, NEGS 0x80000000, CMN -1, 1.
        Assert.Equal([0x90000000u, 0x60000000, 0x80000000, 0x30000000, 0x20000000, 0x60000000, 0xA0000000, 0x20000000,
            0xA0000000, 0x70000000, 0x90000000, 0x60000000], RulesResults(0x20000100, 12));
    }

    [Fact]
    public void ExceptionsNestByPriorityAndReturnThroughTheirFrames()
    {
        // SVC from thread mode on the PSP (EXC_RETURN 0xFFFFFFFD, its frame returning after the SVC); IRQ 0 of higher
        // priority preempts it (0xFFFFFFF1); the PendSV it pends waits for it to return, then is tail-chained back to
        // the thread, which is still on the PSP, at the stack top it started from.
        Assert.Equal([(uint)'S', 0xFFFFFFFD, 0, 'I', 0xFFFFFFF1, 's', 'v', 'P', 0xFFFFFFFD, 14, 'T', 2, 0x20001000],
            RulesResults(0x20000200, 13));
    }

    [Fact]
    public void AnInputReadRightAfterAnOutputChangeSeesTheCircuitSettle()
    {
        // GP2 drives GP3 through a resistor: the load is replayed once the circuit has the new level.
        Assert.Equal([1u, 0u], RulesResults(0x20000300, 2));
    }
}
