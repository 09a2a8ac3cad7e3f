using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Simulation.Behavioral;
using Bastion.Simulation.Engine;
using Bastion.Simulation.Mcu.Arm;
using Bastion.Simulation.Mcu.RiscV;
using Bastion.Tests.RiscV;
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

        var edges = Edges(engine, "LED", 0.65);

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
    public void UsbCdcPortGreetsOnceOpenAndEchoesWhatItReceives()
    {
        UsbSerialGreetsAndEchoes(BluePill(Hex("usb")), "hello from the blue pill over usb");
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
    public void TimersExtiAdcI2cAndSpiReachThePartsOfTheCircuit()
    {
        var doc = BluePill(Hex("periph"),
            Parts(Part("V1", "std:dc_voltage_source", "3.3V", new() { ["voltage"] = 3.3 }), Part("RV1", "std:potentiometer", "10k", new() { ["wiperPosition"] = 0.3 }),
                Part("R1", "std:resistor", "1k"), Part("C1", "std:capacitor", "10u"), Part("LCD22", "std:lcd_1602_i2c"), Part("TFT22", "std:tft_ili9341")),
            Net("GND", "V1.-", "RV1.3", "C1.2", "LCD22.GND", "TFT22.GND"), Net("VCC", "V1.+", "RV1.1", "LCD22.VCC", "TFT22.VCC", "TFT22.LED", "TFT22.RST"),
            Net("WIPER", "U1.PA1", "RV1.2"), Net("PWM", "U1.PA0_ADC0", "R1.1"), Net("OUT", "R1.2", "C1.1"), Net("EDGE", "U1.PA8", "U1.PB0"),
            Net("SDA", "U1.PB7_SDA", "LCD22.SDA"), Net("SCL", "U1.PB6_SCL", "LCD22.SCL"),
            Net("SCK", "U1.PA5", "TFT22.SCK"), Net("MOSI", "U1.PA7", "TFT22.MOSI"), Net("CS", "U1.PA4", "TFT22.CS"), Net("DC", "U1.PA3_RX2", "TFT22.DC"));
        var engine = Load(doc);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);

        for (int frames = 0; frames < 40 && !lines.Contains("done"); frames++) engine.StepFrame();

        // Ten edges of PA8 seen on PB0, TIM3's 10 ms updates over 105 ms, and 0.99 V of 3.3 V in 12 bits.
        var first = lines[0].Split(' ');
        Assert.Equal(["edges", "10", "updates", "10", "adc"], first[..5]);
        Assert.InRange(int.Parse(first[5]), 1220, 1240);
        Assert.InRange(engine.LastSolution!.NetVoltages["OUT"], 0.7, 0.95);       // a quarter of 3.3 V through the RC filter
        Assert.Equal("STM32 I2C", DisplayRegistry.Find("LCD22")!.Surface.TextLines[0].TrimEnd());
        var tft = Assert.IsType<TftDisplayDevice>(DisplayRegistry.Find("TFT22")!.Surface);
        Assert.True(tft.Lit);
        Assert.Equal(0xFF0000u, tft.PixelRgb(1, 1));
    }

    [Fact]
    public void Thumb2EncodingsAndTheExceptionStateGiveTheArchitectedResults()
    {
        var soc = new Stm32F103Soc();
        var program = new ArmProgram(soc, RvImage.FromIntelHex(Hex("thumb2")), new TestRvHost());
        program.Reset(0);
        program.Run(0, 1e-3);

        Assert.Contains("bkpt #1", program.Error);
        uint[] expected =
        [
            127, 0xFFFFFF80, 32767, 255, 0, 400,                               // SSAT, USAT (with shifts)
            0xFFFFFFF8, 248, 0xFFFABCFF, 0xFFFABCF0,                           // SBFX, UBFX, BFI, BFC
            0x1E6A2C48, 0x78563412, 0x34127856, 0xFFFFFF80,                    // RBIT, REV, REV16, REVSH
            0, 1, 1, 47, 0x2F00,                                               // STREX after LDREX, without, after CLREX; byte forms
            0xFFFFFFF9, 0, 2, 0xFFFFFFFE, 1, 0, 79,                            // SMLAL, UMLAL, SMULL, MLS
            0, 0x80000000,                                                     // UDIV by 0, SDIV of INT_MIN by -1
            0x80000001, 8, 4, 6, 0xFFFFFFFF, 0xA,                              // RRXS, shifts by 33 and 32 with flags, ASR #32, ANDS carry
            3, 11, 3,                                                          // IT blocks keep the flags of 16-bit ops; TBH
            0x33333333, 0xFFFFFF80, 0xFFFF8111, 151, 0, 0x321, 32,            // pre/post-index, LDRSB/LDRSH, LDRD/STRD, STMDB/LDMIA write-back
            0x22811111, 32, 0xFFFFFFF0, 1, 1, 7,                               // unaligned LDR, CLZ 0, ORN, CMN, TEQ, CBZ/CBNZ
            0, 1, 0, 1,                                                        // PendSV inside an IT block; SysTick under BASEPRI
        ];
        var actual = expected.Select((_, i) => soc.Bus.TryRead(0x20000000 + (uint)(4 * i), 4, out uint v) ? v : 0xDEADu).ToArray();
        Assert.Equal(expected, actual);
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
