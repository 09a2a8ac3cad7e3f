/*
 * Drives sketches, assembly and simulated peripherals through the engine the App uses. Each test
 * builds a schematic with board U1 and its parts, loads it, steps simulated time, then reads back
 * one of several results. These are net voltages and currents, serial lines and bytes, or the
 * display surfaces DisplayRegistry finds by component id. Stimulus parameters such as a wiper
 * position, a GPS fix or a tilt are set in the schematic, and some are changed in the loaded
 * document mid-run to show the running circuit follows them.
 */
using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Simulation.Behavioral;
using Bastion.Simulation.Engine;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Mcu;

/// <summary>
/// Microcontrollers in the live simulation, each through a wired schematic loaded into the engine
/// the App drives. One class, so the tests that look displays up in the shared registry run in turn.
/// </summary>
public partial class McuSimulationTests
{
    [Fact]
    public void BlinkSwingsTheLedNetAtTheDelayPeriod()
    {
        var doc = Uno("""
            void setup() { pinMode(LED_BUILTIN, OUTPUT); }
            void loop() { digitalWrite(LED_BUILTIN, HIGH); delay(100); digitalWrite(LED_BUILTIN, LOW); delay(100); }
            """,
            Parts(Part("R1", "std:resistor", "220"), Part("D1", "std:led_red")),
            Net("PIN", "U1.D13_SCK", "R1.1"), Net("A", "R1.2", "D1.A"), Net("GND", "D1.K"));
        var engine = Load(doc);

        int checkedHigh = 0, checkedLow = 0;
        while (engine.CurrentTime < 0.5)
        {
            engine.StepFrame();
            double t = engine.CurrentTime, phase = t % 0.2, v = engine.LastSolution!.NetVoltages["PIN"];
            // Samples within 0.02 s of an edge at phase 0, 0.1 or 0.2 are skipped; at t = 0.25 s
            // the phase is 0.05 and the pin must be high, at t = 0.35 s it is 0.15 and the pin
            // must be low.
            if (Math.Abs(phase - 0.1) < 0.02 || phase < 0.02 || phase > 0.18) continue;
            if (phase < 0.1)
            {
                Assert.InRange(v, 4.3, 5.0);
                // About 13 mA through D1, within 3 mA, leaves roughly 2.1 V across the LED with
                // 2.9 V on the 220 Ω resistor.
                Assert.Equal(0.013, engine.LastSolution.ComponentCurrents["D1"], 0.003);
                checkedHigh++;
            }
            else { Assert.InRange(v, 0.0, 0.2); checkedLow++; }
        }
        // 0.5 s is two and a half periods, so at least five samples each way shows the pin really
        // toggled.
        Assert.True(checkedHigh >= 5 && checkedLow >= 5, $"{checkedHigh} high and {checkedLow} low samples");
        Assert.Null(engine.Mcus.Single().FirmwareError);
    }

    [Fact]
    public void SerialLinesGoOutAndReceivedBytesReachSerialRead()
    {
        var doc = Uno("""
            void setup() { Serial.begin(9600); Serial.println("hello"); }
            void loop() {
              if (Serial.available() > 0) { int c = Serial.read(); Serial.print("got "); Serial.write(c); Serial.println(); }
            }
            """);
        var engine = Load(doc, speed: 10);
        var lines = new List<string>();
        var bytes = new List<byte>();
        engine.McuSerialLine += (id, line) => lines.Add(id + ":" + line);
        engine.McuUartByte += (_, uart, b) => { if (uart == 0) bytes.Add(b); };

        RunUntil(engine, 0.05);
        // println sends "hello\r\n", while the line event gives only the text, tagged with the
        // board id U1.
        Assert.Equal(["U1:hello"], lines);
        // UartReceive puts 'x' in UART 0, and one frame is enough for loop to read it and print
        // "got x".
        engine.Mcus[0].UartReceive(0, (byte)'x');
        engine.StepFrame();

        Assert.Equal(["U1:hello", "U1:got x"], lines);
        Assert.Equal("hello\r\ngot x\r\n", System.Text.Encoding.ASCII.GetString(bytes.ToArray()));
    }

    [Fact]
    public void RiscVAssemblyOnAnEsp32C3PrintsOnItsUartOnce()
    {
        // The program stores each byte of msg at 0x60000000 until it reaches the NUL, then loops
        // on wfi, so the text goes out once however long the run.
        var doc = Build([Part("U1", "std:esp32_c3", parameters: new() { ["firmware"] = """
            _start:
                la   a0, msg
                li   a1, 0x60000000      # UART0 FIFO
            1:  lbu  a2, 0(a0)
                beqz a2, 2f
                sw   a2, 0(a1)
                addi a0, a0, 1
                j    1b
            2:  wfi
                j    2b
                .data
            msg: .asciz "Hi C3\n"
            """ })]);
        var engine = Load(doc, speed: 10);
        var lines = new List<string>();
        var bytes = new List<byte>();
        engine.McuSerialLine += (_, line) => lines.Add(line);
        engine.McuUartByte += (_, _, b) => bytes.Add(b);

        engine.StepFrame();

        Assert.Null(engine.Mcus.Single().FirmwareError);
        Assert.Equal(["Hi C3"], lines);
        // The byte stream keeps the \n that the line event drops.
        Assert.Equal("Hi C3\n", System.Text.Encoding.ASCII.GetString(bytes.ToArray()));
    }

    [Fact]
    public void AnalogReadFollowsThePotentiometerWiper()
    {
        var doc = Uno("""
            void setup() { Serial.begin(115200); }
            void loop() { Serial.println(analogRead(A0)); delay(10); }
            """,
            Parts(Part("RV1", "std:potentiometer", "10k", new() { ["wiperPosition"] = 0.25 })),
            Net("VCC", "U1.5V", "RV1.1"), Net("GND", "RV1.3"), Net("WIPER", "U1.A0", "RV1.2"));
        var engine = Load(doc, speed: 10);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);

        RunUntil(engine, 0.1);
        // lines[^1] is the newest reading; the wiper at 0.25 of 5 V gives 0.25 × 1023 ≈ 256, hence
        // 250 to 258, and 0.75 gives about 767, hence 763 to 771.
        Assert.InRange(int.Parse(lines[^1]), 250, 258);
        doc.Components.Single(c => c.Id == "RV1").Parameters["wiperPosition"] = 0.75;
        RunUntil(engine, 0.2);
        Assert.InRange(int.Parse(lines[^1]), 763, 771);
    }

    [Fact]
    public void LoopTransientDoesNotRebootAMicrocontrollerOnceTheCircuitSettles()
    {
        var doc = Uno("""
            void setup() { Serial.begin(9600); Serial.println("boot"); pinMode(13, OUTPUT); digitalWrite(13, HIGH); }
            void loop() { delay(1000); }
            """,
            Parts(Part("R1", "std:resistor", "1k")), Net("PIN", "U1.D13_SCK", "R1.1"), Net("GND", "R1.2"));
        var engine = Load(doc);
        // With LoopTransient set, the engine's time could wrap back, as the assertion message
        // names; both checks show it went on past 1.5 s and the sketch booted once.
        engine.LoopTransient = true;
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);

        RunUntil(engine, 1.5);

        Assert.True(engine.CurrentTime >= 1.5, $"time wrapped to {engine.CurrentTime}");
        Assert.Equal(["boot"], lines);
    }

    [Fact]
    public void ASketchThatDoesNotCompileIsReportedWithItsLine()
    {
        var engine = Load(Uno("void setup() {\n  pinMode(13, OUTPUT);\n  digitalWrit(13, HIGH);\n}\nvoid loop() {}"));

        var mcu = engine.Mcus.Single();
        Assert.StartsWith("line 3:", mcu.FirmwareError);
        Assert.Contains(mcu.FirmwareError!, mcu.Status);
        engine.StepFrame();
        // With no firmware running, no pin carries more than 1 nA after a frame.
        Assert.Empty(engine.LastSolution!.PinCurrents.Where(p => Math.Abs(p.Value) > 1e-9));
    }

    [Fact]
    public void I2cLcdShowsThePrintedText()
    {
        var doc = Uno("""
            #include <LiquidCrystal_I2C.h>
            LiquidCrystal_I2C lcd(0x27, 16, 2);
            void setup() { lcd.init(); lcd.backlight(); lcd.setCursor(0, 0); lcd.print("Hello"); lcd.setCursor(3, 1); lcd.print(42); }
            void loop() {}
            """,
            Parts(Part("LCD7", "std:lcd_1602_i2c")),
            Net("VCC", "U1.5V", "LCD7.VCC"), Net("GND", "LCD7.GND"), Net("SDA", "U1.A4_SDA", "LCD7.SDA"), Net("SCL", "U1.A5_SCL", "LCD7.SCL"));
        var engine = Load(doc, speed: 100);

        RunUntil(engine, 1.5);

        var entry = DisplayRegistry.Find("LCD7")!;
        Assert.True(entry.IsPowered());
        // Rows come back padded with spaces to 16 characters: "Hello" from column 0 of row 0 and
        // 42 from column 3 of row 1.
        Assert.Equal(["Hello           ", "   42           "], entry.Surface.TextLines);
        var lcd = Assert.IsType<LcdHd44780Device>(entry.Surface);
        Assert.True(lcd.BacklightOn);
        // 'H' starts with its left column lit on every row but the last of the cell.
        Assert.Equal(1.0, entry.Surface.Pixel(0, 0));
        Assert.Equal(0.0, entry.Surface.Pixel(0, 7));
    }

    [Fact]
    public void Ssd1306ShowsTheDrawnPixels()
    {
        var doc = Uno("""
            #include <Adafruit_SSD1306.h>
            Adafruit_SSD1306 display(128, 64);
            void setup() { display.begin(SSD1306_SWITCHCAPVCC, 0x3C); display.clearDisplay(); display.fillRect(10, 20, 4, 3, WHITE); display.display(); }
            void loop() {}
            """,
            Parts(Part("OLED7", "std:oled_ssd1306")),
            Net("VCC", "U1.5V", "OLED7.VCC"), Net("GND", "OLED7.GND"), Net("SDA", "U1.A4_SDA", "OLED7.SDA"), Net("SCL", "U1.A5_SCL", "OLED7.SCL"));
        var engine = Load(doc, speed: 10);

        RunUntil(engine, 0.3);

        var oled = Assert.IsType<OledSsd1306Device>(DisplayRegistry.Find("OLED7")!.Surface);
        Assert.True(oled.PanelLit);
        var lit = new List<(int, int)>();
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 128; x++)
                if (oled.Pixel(x, y) > 0.2) lit.Add((x, y));
        // fillRect(10, 20, 4, 3) covers x 10 to 13 and y 20 to 22, 12 pixels with corners (10, 20)
        // and (13, 22); a pixel above 0.2 counts as lit.
        Assert.Equal(12, lit.Count);
        Assert.Contains((10, 20), lit);
        Assert.Contains((13, 22), lit);
    }

    [Fact]
    public void Max7219MatrixDecodesTheBitBangedFrames()
    {
        var doc = Uno("""
            #include <LedControl.h>
            LedControl lc(12, 11, 10, 1);
            void setup() { lc.shutdown(0, false); lc.setIntensity(0, 15); lc.setLed(0, 2, 5, true); }
            void loop() {}
            """,
            Parts(Part("MX7", "std:max7219_matrix")),
            Net("VCC", "U1.5V", "MX7.VCC"), Net("GND", "MX7.GND"), Net("DIN", "U1.D12_MISO", "MX7.DIN"), Net("CLK", "U1.D11_MOSI", "MX7.CLK"), Net("CS", "U1.D10_SS", "MX7.CS"));
        var engine = Load(doc, speed: 10);

        RunUntil(engine, 0.2);

        var matrix = DisplayRegistry.Find("MX7")!.Surface;
        // Index i maps to x = i % 8 and y = i / 8, so setLed on row 2, column 5 must light (5, 2)
        // alone, at full intensity 15 reading 1.0.
        var lit = Enumerable.Range(0, 64).Where(i => matrix.Pixel(i % 8, i / 8) > 0).Select(i => (i % 8, i / 8));
        Assert.Equal([(5, 2)], lit);
        Assert.Equal(1.0, matrix.Pixel(5, 2));
    }

    [Fact]
    public void TftShowsTheColoursSentOverSpi()
    {
        var doc = Uno("""
            #include <Adafruit_ST7735.h>
            Adafruit_ST7735 tft(10, 9, 8);
            void setup() { tft.initR(INITR_BLACKTAB); tft.fillScreen(ST77XX_BLUE); tft.fillRect(0, 0, 10, 10, ST77XX_RED); }
            void loop() {}
            """,
            Parts(Part("TFT7", "std:tft_st7735")),
            Net("VCC", "U1.5V", "TFT7.VCC"), Net("GND", "TFT7.GND"), Net("CS", "U1.D10_SS", "TFT7.CS"), Net("DC", "U1.D9_PWM", "TFT7.DC"),
            Net("RST", "U1.D8", "TFT7.RST"), Net("MOSI", "U1.D11_MOSI", "TFT7.MOSI"), Net("SCK", "U1.D13_SCK", "TFT7.SCK"), Net("BL", "U1.3V3", "TFT7.LED"));
        var engine = Load(doc, speed: 100);

        RunUntil(engine, 1.5);

        var tft = Assert.IsType<TftDisplayDevice>(DisplayRegistry.Find("TFT7")!.Surface);
        Assert.True(tft.Lit && tft.Backlight);
        // fillRect(0, 0, 10, 10) covers x and y 0 to 9, so (9, 9) is red and (10, 9) keeps the
        // blue fill, as does the far corner (127, 159).
        Assert.Equal(0xFF0000u, tft.PixelRgb(9, 9));
        Assert.Equal(0x0000FFu, tft.PixelRgb(10, 9));
        Assert.Equal(0x0000FFu, tft.PixelRgb(127, 159));
    }

    [Fact]
    public void GpsSentencesReachSerialReadWithThePositionTheStimulusSets()
    {
        var doc = Uno("""
            void setup() { Serial.begin(9600); }
            void loop() { if (Serial.available() > 0) Serial.write(Serial.read()); }
            """,
            Parts(Part("GPS1", "std:neo6m_gps", parameters: new() { ["latitude"] = 37.7749, ["longitude"] = -122.4194 })),
            Net("VCC", "U1.5V", "GPS1.VCC"), Net("GND", "GPS1.GND"), Net("GPSTX", "GPS1.TX", "U1.D0_RX"));
        var engine = Load(doc, speed: 10);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);

        RunUntil(engine, 0.5);

        // Single shows exactly one GGA sentence arrives within the 0.5 s run.
        var gga = Assert.Single(lines, l => l.StartsWith("$GPGGA", StringComparison.Ordinal));
        // 37.7749° becomes 37° and 0.7749 × 60 = 46.494 minutes, written 3746.4940; 122.4194° W
        // becomes 122° and 25.164 minutes, written 12225.1640.
        Assert.Contains(",3746.4940,N,12225.1640,W,1,08,", gga);
        Assert.Contains(lines, l => l.StartsWith("$GPRMC,120000.00,A,3746.4940,N", StringComparison.Ordinal));
    }

    [Fact]
    public void Mpu6050ReadsGravityAtTheTiltTheStimulusSets()
    {
        var doc = Uno("""
            #include <Wire.h>
            void setup() { Serial.begin(115200); Wire.begin(); Wire.beginTransmission(0x68); Wire.write(0x6B); Wire.write(0); Wire.endTransmission(); }
            void loop() {
              Wire.beginTransmission(0x68); Wire.write(0x3B); Wire.endTransmission(false);
              Wire.requestFrom(0x68, 6);
              int ax = Wire.read() << 8 | Wire.read(); int ay = Wire.read() << 8 | Wire.read(); int az = Wire.read() << 8 | Wire.read();
              Serial.print(ax); Serial.print(" "); Serial.print(ay); Serial.print(" "); Serial.println(az);
              delay(20);
            }
            """,
            Parts(Part("IMU1", "std:mpu6050", parameters: new() { ["pitch"] = 30.0 })),
            Net("VCC", "U1.5V", "IMU1.VCC"), Net("GND", "IMU1.GND"), Net("SDA", "U1.A4_SDA", "IMU1.SDA"), Net("SCL", "U1.A5_SCL", "IMU1.SCL"));
        var engine = Load(doc, speed: 10);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);

        RunUntil(engine, 0.1);
        // The loop reads six bytes from register 0x3B as three big-endian values; on the AVR an
        // int is 16 bits, so they come out signed. At 16384 counts per g, a 30° pitch gives x =
        // −16384 × sin 30° = −8192 and z = 16384 × cos 30° ≈ 14189.
        Assert.Equal("-8192 0 14189", lines[^1]);
        doc.Components.Single(c => c.Id == "IMU1").Parameters["roll"] = 90.0;
        doc.Components.Single(c => c.Id == "IMU1").Parameters["pitch"] = 0.0;
        RunUntil(engine, 0.2);
        // Roll 90° with pitch 0 puts all of gravity on y, 16384, with x and z at 0.
        Assert.Equal("0 16384 0", lines[^1]);
    }
}
