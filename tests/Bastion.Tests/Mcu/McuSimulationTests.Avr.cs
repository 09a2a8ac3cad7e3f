/*
 * Runs prebuilt AVR hex images on simulated Uno, Mega and Leonardo boards and checks what each
 * does to the circuit. The checks cover the LED net's level, the serial bytes and lines, the I2C
 * LCD text, a WS2812's colour, and the message a bad image reports. Firmware reads each image from
 * the Avr/fw folder beside the test assembly, and its text is passed as the board's firmware
 * parameter, as a sketch would be.
 */
using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Simulation.Behavioral;
using Bastion.Simulation.Engine;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Mcu;

/// <summary>AVR boards running compiled firmware (Avr/fw, built by its build.sh) as the Code tab flashes it.</summary>
public partial class McuSimulationTests
{
    /// <summary>
    /// A missing file makes File.ReadAllText throw, failing the test before any simulation.
    /// </summary>
    private static string Firmware(string hex) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Avr", "fw", hex));

    [Theory]
    [InlineData("blink.hex")]          // plain C, avr-libc's busy-wait _delay_ms
    [InlineData("blink_millis.hex")]   // Arduino core: delay() counts Timer0's overflow interrupt
    public void BlinkHexSwingsTheLedNetEvery100Ms(string hex)
    {
        var doc = Uno(Firmware(hex),
            Parts(Part("R1", "std:resistor", "220"), Part("D1", "std:led_red")),
            Net("PIN", "U1.D13_SCK", "R1.1"), Net("A", "R1.2", "D1.A"), Net("GND", "D1.K"));
        var engine = Load(doc);

        int high = 0, low = 0;
        while (engine.CurrentTime < 0.5)
        {
            engine.StepFrame();
            double phase = engine.CurrentTime % 0.2, v = engine.LastSolution!.NetVoltages["PIN"];
            // Samples within 0.02 s of a switching edge at phase 0, 0.1 or 0.2 are skipped; at t =
            // 0.05 s the pin must read high, at t = 0.33 s the phase is 0.13 and it must read low.
            if (Math.Abs(phase - 0.1) < 0.02 || phase < 0.02 || phase > 0.18) continue;
            if (phase < 0.1) { Assert.InRange(v, 4.3, 5.0); high++; }
            else { Assert.InRange(v, 0.0, 0.2); low++; }
        }
        // 0.5 s is two and a half periods, so at least five samples each way shows the pin really
        // toggled.
        Assert.True(high >= 5 && low >= 5, $"{high} high and {low} low samples");
        Assert.Null(engine.Mcus.Single().FirmwareError);
    }

    [Fact]
    public void SerialHexPrintsAt9600BaudAndEchoesWhatItReads()
    {
        var engine = Load(Uno(Firmware("serial_echo.hex")));
        var lines = new List<string>();
        var bytes = new List<byte>();
        engine.McuSerialLine += (id, line) => lines.Add(id + ":" + line);
        engine.McuUartByte += (_, uart, b) => { if (uart == 0) bytes.Add(b); };

        // A 16 ms frame carries 15 ten-bit characters at 9600 baud: the 20 of the greeting need two.
        engine.StepFrame();
        // No newline has arrived within the first frame, so no line event has fired yet.
        Assert.InRange(bytes.Count, 14, 16);
        Assert.Empty(lines);
        engine.StepFrame();
        // The second frame completes the 20 bytes of "hello from the Uno\r\n", and the line event
        // gives the text without its ending.
        Assert.Equal(["U1:hello from the Uno"], lines);
        // The bytes go straight into UART 0 of the first MCU; 20 ms covers five characters at 9600
        // baud, about 5.2 ms.
        foreach (byte b in "echo\n"u8) engine.Mcus[0].UartReceive(0, b);
        RunUntil(engine, engine.CurrentTime + 0.02);

        Assert.Equal(["U1:hello from the Uno", "U1:echo"], lines);
        // The byte stream keeps the endings as sent: \r\n after the greeting and the bare \n the
        // firmware echoed back.
        Assert.Equal("hello from the Uno\r\necho\n", System.Text.Encoding.ASCII.GetString(bytes.ToArray()));
    }

    [Fact]
    public void AdcHexShowsThePotentiometerWiperOnTheI2cLcd()
    {
        var doc = Uno(Firmware("adc_lcd.hex"),
            Parts(Part("RV1", "std:potentiometer", "10k", new() { ["wiperPosition"] = 0.25 }), Part("LCD7", "std:lcd_1602_i2c")),
            Net("VCC", "U1.5V", "RV1.1", "LCD7.VCC"), Net("GND", "RV1.3", "LCD7.GND"), Net("WIPER", "U1.A0", "RV1.2"),
            Net("SDA", "U1.A4_SDA", "LCD7.SDA"), Net("SCL", "U1.A5_SCL", "LCD7.SCL"));
        var engine = Load(doc, speed: 10);
        // Shown parses the four characters after "A0=" on the first row; int.Parse accepts
        // surrounding spaces, so a padded number still reads.
        int Shown() => int.Parse(DisplayRegistry.Find("LCD7")!.Surface.TextLines[0].AsSpan(3, 4));

        RunUntil(engine, 0.3);
        Assert.StartsWith("A0=", DisplayRegistry.Find("LCD7")!.Surface.TextLines[0]);
        // The wiper at 0.25 of 5 V reads 0.25 × 1023 ≈ 256, hence 250 to 258; at 0.75 it is near
        // 767, hence 763 to 771.
        Assert.InRange(Shown(), 250, 258);
        // Writing wiperPosition in the loaded document changes the running circuit without a
        // reload.
        doc.Components.Single(c => c.Id == "RV1").Parameters["wiperPosition"] = 0.75;
        RunUntil(engine, 0.6);
        Assert.InRange(Shown(), 763, 771);
    }

    [Fact]
    public void Ws2812HexLightsTheColourSent()
    {
        // Its bits are high pulses of 0.4 and 0.9 µs, timed by the core's clock, not the step's.
        var doc = Uno(Firmware("ws2812.hex"), Parts(Part("D1", "std:ws2812")),
            Net("VCC", "U1.5V", "D1.VDD"), Net("GND", "D1.GND"), Net("DIN", "U1.D7", "D1.DIN"));
        var engine = Load(doc);

        RunUntil(engine, 0.01);

        // The WS2812 device reports the colour it latched by writing hexColor back into its
        // component's parameters.
        Assert.Equal("#C04010", doc.Components.Single(c => c.Id == "D1").Parameters["hexColor"]);
    }

    [Fact]
    public void MegaHexReadsAndCallsAbove64KiB()
    {
        var engine = Load(Build([Part("U1", "std:arduino_mega", parameters: new() { ["firmware"] = Firmware("mega_far.hex") })], Net("GND", "U1.GND")));
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);

        // One frame is enough for both lines, from the table read and the function called above 64
        // KiB.
        engine.StepFrame();

        Assert.Null(engine.Mcus.Single().FirmwareError);
        Assert.Equal(["far table", "far call"], lines);
    }

    [Fact]
    public void LeonardoHexPrintsOverItsUsbSerial()
    {
        var engine = Load(Build([Part("U1", "std:arduino_leonardo", parameters: new() { ["firmware"] = Firmware("leonardo_serial.hex") })], Net("GND", "U1.GND")), speed: 10);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);

        // The host enumerates the device and opens its port; the sketch waits for that before it greets.
        RunUntil(engine, 0.5);
        Assert.Equal(["hello from the Leonardo"], lines);
        // The bytes go in through UART 0, as on the Uno, and come back as the echoed line.
        foreach (byte b in "usb\n"u8) engine.Mcus[0].UartReceive(0, b);
        RunUntil(engine, engine.CurrentTime + 0.05);

        Assert.Null(engine.Mcus.Single().FirmwareError);
        Assert.Equal(["hello from the Leonardo", "usb"], lines);
    }

    [Theory]
    [InlineData(":100000000C9434000C943E000C943E000C943E0083\n:00000001FF", "Intel HEX line 1: checksum mismatch")]
    [InlineData(":0400000001E000001B\n:00000001FF", "illegal opcode 0xFFFF at 0x0004")]   // ldi, nop, then erased flash
    [InlineData(":040000000C940080DC\n:00000001FF", "outside the flash, to 0x10000")]    // jmp past the Uno's 32 KiB
    public void ABrokenHexIsAFirmwareError(string hex, string error)
    {
        var engine = Load(Uno(hex));

        // The error appears after one frame, and the MCU's Status carries the same text as
        // FirmwareError.
        engine.StepFrame();

        var mcu = engine.Mcus.Single();
        Assert.Contains(error, mcu.FirmwareError);
        Assert.Contains(error, mcu.Status);
    }
}
