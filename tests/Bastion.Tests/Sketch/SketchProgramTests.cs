/*
 * Tests that interpret Arduino-style sketches with SketchProgram on a RecordingHost, which logs
 * pin writes, PWM duties, serial text and I2C bytes stamped with the sketch's device clock. A test
 * either runs a source for a span of device time or loads it and advances it with RunFor in 10 ms
 * windows, changing host inputs between spans. Validate is tested on its own for compile-time
 * messages, and the profile decides int width: the Uno is the default, compared with the
 * stm32f411.
 */
using Bastion.Simulation.Mcu;
using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Tests.Sketch;

public class SketchProgramTests
{
    /// <summary>The code editor's default C++ template (CodeEditorViewModel.LoadDefaultTemplate).</summary>
    private const string EditorTemplate = """
        // Bastion Virtual Workbench - MCU Firmware
        #include <Arduino.h>
        #include <Wire.h>

        #define LED_PIN 13
        #define OLED_ADDR 0x3C

        void setup() {
            Serial.begin(115200);
            Wire.begin();
            pinMode(LED_PIN, OUTPUT);

            Serial.println(F("[BASTION] Virtual Core Initialized."));
            Serial.println(F("[I2C] Scanning bus at 0x3C..."));
        }

        void loop() {
            digitalWrite(LED_PIN, HIGH);
            Serial.println(F("TICK: Status NORMAL"));
            delay(500);

            digitalWrite(LED_PIN, LOW);
            delay(500);
        }
        """;

    /// <summary>
    /// True when Validate accepts a sketch declaring a LiquidCrystal_I2C object, that is, when the
    /// library is known to the interpreter; the LCD test is skipped otherwise.
    /// </summary>
    public static bool LibrariesInBuild =>
        SketchProgram.Validate("LiquidCrystal_I2C lcd(0x27, 16, 2);\nvoid setup() {}\nvoid loop() {}", RecordingHost.Uno) is null;

    [Fact]
    public void BlinkTogglesPin13AtTheDelayPeriodInDeviceTime()
    {
        var host = new RecordingHost();
        // Over 2.05 s, writes fall at 0, 0.5, 1.0, 1.5 and 2.0 s; the extra 50 ms lets the fifth
        // write land inside the run.
        host.Run("""
            const int ledPin = 13;
            void setup() { pinMode(ledPin, OUTPUT); }
            void loop() { digitalWrite(ledPin, HIGH); delay(500); digitalWrite(ledPin, LOW); delay(500); }
            """, 2.05);

        var writes = host.Writes.Where(w => w.Pin == 13).ToList();
        Assert.Equal([true, false, true, false, true], writes.Select(w => w.High));
        for (int i = 1; i < writes.Count; i++) Assert.Equal(0.5, writes[i].Time - writes[i - 1].Time, 3);
        Assert.Equal(SketchPinMode.Output, host.Modes[13]);
    }

    [Fact]
    public void SerialPrintsFormattedValuesAndReadsReceivedBytes()
    {
        var host = new RecordingHost();
        // The bytes are queued before the run, so Serial.available in setup already sees them.
        foreach (byte b in "ok"u8) host.SerialIn.Enqueue(b);
        host.Run("""
            void setup() {
              Serial.begin(9600);
              Serial.println(255, HEX);
              Serial.println(5, BIN);
              Serial.println(-42);
              Serial.println(3.14159);
              Serial.println(2.5, 3);
              Serial.print("v=");
              Serial.println('A');
              while (Serial.available() > 0) Serial.write(Serial.read());
            }
            void loop() {}
            """, 0.1);

        // 255 in HEX is FF and 5 in BIN is 101, a bare float prints with two decimals (3.14), and
        // println ends with \r\n. The echoed bytes go out raw with no line ending.
        Assert.Equal("FF\r\n101\r\n-42\r\n3.14\r\n2.500\r\nv=A\r\nok", host.Serial.ToString());
    }

    [Fact]
    public void AnalogReadMapsOntoPwmAndAPullUpButtonReadsLowWhenPressed()
    {
        var host = new RecordingHost();
        // RecordingHost resolves A0 to host pin 14.
        host.Analog[14] = 512;
        var program = host.Load("""
            void setup() { pinMode(2, INPUT_PULLUP); pinMode(13, OUTPUT); }
            void loop() {
              analogWrite(9, map(analogRead(A0), 0, 1023, 0, 255));
              digitalWrite(13, digitalRead(2) == LOW);
              delay(10);
            }
            """);
        RecordingHost.RunFor(program, 0, 0.05);
        // map(512, 0, 1023, 0, 255) = 130560 / 1023 = 127.6, truncated to 127, giving a duty of
        // 127/255.
        Assert.Equal((9, 127 / 255.0), host.Pwm[^1]);
        // Pin 2 has no driven level, and INPUT_PULLUP makes it read high, so the LED write is LOW.
        Assert.False(host.Writes[^1].High);

        // Driving pin 2 low acts as a button press; the next span writes HIGH.
        host.Inputs[2] = false;
        RecordingHost.RunFor(program, 0.05, 0.1);
        Assert.True(host.Writes[^1].High);
    }

    [Fact(Skip = "SketchLibraries.cs is not in the build yet (it waits for the display types)", SkipUnless = nameof(LibrariesInBuild))]
    public void LiquidCrystalI2cPrintReachesWireAsHd44780Nibbles()
    {
        var host = new RecordingHost();
        host.Run("""
            LiquidCrystal_I2C lcd(0x27, 16, 2);
            void setup() { lcd.init(); lcd.backlight(); lcd.setCursor(0, 1); lcd.print("A"); }
            void loop() {}
            """, 1.5);

        // Joins the bytes of every transmission to 0x27, in order.
        var bytes = host.I2c.Where(t => t.Address == 0x27).SelectMany(t => t.Bytes).ToList();
        // Each nibble goes out on D7-D4 with the backlight bit, then with EN high and low again:
        // setCursor(0, 1) is command 0xC0 (RS low), 'A' is data 0x41 (RS high).
        byte[] expected = [0xC8, 0xCC, 0xC8, 0x08, 0x0C, 0x08, 0x49, 0x4D, 0x49, 0x19, 0x1D, 0x19];
        // Command 0xC0 gives high nibble 0xC0 | 0x08 backlight = 0xC8, then 0xCC with EN (0x04),
        // then 0xC8. Data 0x41 adds RS (0x01): 0x40 | 0x08 | 0x01 = 0x49.
        Assert.Equal(expected, bytes.TakeLast(12));
        // The first init nibble, 0x3, is sent with the backlight bit clear, because backlight()
        // has not run yet.
        Assert.Equal([0x30, 0x34, 0x30], bytes.Skip(1).Take(3).Select(b => (int)b));
    }

    [Fact]
    public void ValidateAcceptsTheEditorTemplateAndReportsTyposAndAMissingLoop()
    {
        Assert.Null(SketchProgram.Validate(EditorTemplate, McuProfile.GenericFallback));
        // Messages take the form "line N: …", counting lines of the sketch source from 1.
        Assert.Equal("line 3: 'digitalWrit' was not declared in this scope",
            SketchProgram.Validate("void setup() {\n  pinMode(13, OUTPUT);\n  digitalWrit(13, HIGH);\n}\nvoid loop() {}", McuProfile.GenericFallback));
        Assert.Equal("line 2: expected ';' before '}'",
            SketchProgram.Validate("void setup() {\n  pinMode(13, OUTPUT)\n}\nvoid loop() {}", McuProfile.GenericFallback));
        // A missing loop() is reported with no line prefix.
        Assert.Equal("the sketch has no loop() function", SketchProgram.Validate("void setup() {}", McuProfile.GenericFallback));
    }

    [Fact]
    public void LexerFaultsAreReportedAsSketchErrors()
    {
        Assert.Equal("line 1: malformed number '0x'", SketchProgram.Validate("int x = 0x;", McuProfile.GenericFallback));
        Assert.Equal("line 2: malformed number '019'", SketchProgram.Validate("\nint x = 019;", McuProfile.GenericFallback));
        Assert.Equal("line 1: unterminated character constant", SketchProgram.Validate("char c = '", McuProfile.GenericFallback));
    }

    [Fact]
    public void IntegersWrapAtTheBoardsIntWidthAndSuffixesWidenLiterals()
    {
        // On 16-bit int, 30000 × 2 wraps to 60000 − 65536 = −5536, and the L suffix keeps 1000L ×
        // 60 × 60 = 3600000 in long. u-- from 0 wraps to 65535 on 16 bits and 4294967295 on 32
        // bits.
        const string sketch = """
            void setup() {
              int x = 30000;
              Serial.println(x * 2);
              Serial.println(1000L * 60 * 60);
              unsigned int u = 0;
              u--;
              Serial.println(u);
            }
            void loop() {}
            """;
        var avr = new RecordingHost();
        avr.Run(sketch, 0.05);
        Assert.Equal("-5536\r\n3600000\r\n65535\r\n", avr.Serial.ToString());

        var arm = new RecordingHost();
        arm.Run(sketch, 0.05, McuProfile.ForDefinition("stm32f411"));
        Assert.Equal("60000\r\n3600000\r\n4294967295\r\n", arm.Serial.ToString());
    }

    [Fact]
    public void ARuntimeFaultHaltsTheSketchWithItsLine()
    {
        var host = new RecordingHost();
        var program = host.Load("void setup() {\n  int a[3];\n  a[5] = 1;\n}\nvoid loop() {}");
        // The out-of-range store runs in setup, inside this first 10 ms window.
        program.Run(0, 0.01);
        Assert.True(program.Halted);
        Assert.Equal("line 3: index 5 is outside an array of 3", program.Error);

        // Reset clears both the error and the halted flag.
        program.Reset(0);
        Assert.Null(program.Error);
        Assert.False(program.Halted);
    }
}
