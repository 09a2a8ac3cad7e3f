/*
 * Runs Arduino sketches on a simulated Uno wired to sensor parts and checks the serial output
 * against the sensors' datasheet rules. Each test builds the schematic with the CircuitBuilder
 * helpers, loads an engine, collects every serial line through McuSerialLine, runs to 0.3 s of
 * simulated time and compares the lines. The BMP280 test checks that the part turns a set
 * temperature and pressure back into the datasheet's raw readings. The DS18B20 test searches a bus
 * of two sensors and checks both CRCs and both temperatures.
 */
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Sensors;

/// <summary>The rules the sensors' answers rest on: the datasheets' compensation, the chip select that picks SPI, the 1-Wire search and CRCs.</summary>
public class SensorRulesTests
{
    [Fact]
    public void Bmp280OnSpiGivesTheDatasheetExampleRawReadingsForItsExampleTemperatureAndPressure()
    {
        // The datasheet's worked example: adc_T 519888 → t_fine 128422 (25.08 °C), adc_P 415148 → 100653.27 Pa.
        var doc = Uno("""
            #include <SPI.h>
            int32_t read20() { int32_t v = (int32_t)SPI.transfer(0) << 12; v |= (int32_t)SPI.transfer(0) << 4; return v | SPI.transfer(0) >> 4; }
            void setup() {
              Serial.begin(115200); pinMode(10, OUTPUT); digitalWrite(10, HIGH); SPI.begin();
              digitalWrite(10, LOW); SPI.transfer(0xD0); int id = SPI.transfer(0); digitalWrite(10, HIGH);
              digitalWrite(10, LOW); SPI.transfer(0x74); SPI.transfer(0xB7); digitalWrite(10, HIGH);   // x16, x16, normal
              delay(100);
              digitalWrite(10, LOW); SPI.transfer(0xF7); int32_t p = read20(), t = read20(); digitalWrite(10, HIGH);
              Serial.print(id, HEX); Serial.print(" "); Serial.print(t); Serial.print(" "); Serial.println(p);
            }
            void loop() {}
            """,
            Parts(Part("B1", "std:bmp280", parameters: new() { ["tempC"] = 128422 / 5120.0, ["pressureHpa"] = 1006.5327 })),
            Net("3V3", "U1.3V3", "B1.VCC"), Net("GND", "B1.GND"), Net("CS", "U1.D10_SS", "B1.CSB"),
            Net("SCK", "U1.D13_SCK", "B1.SCL"), Net("MOSI", "U1.D11_MOSI", "B1.SDA"), Net("MISO", "U1.D12_MISO", "B1.SDO"));
        var engine = Load(doc, speed: 10);
        var lines = new List<string>();
        // The handler is attached before any frame runs, so no line is missed.
        engine.McuSerialLine += (_, line) => lines.Add(line);

        RunUntil(engine, 0.3);

        // The line holds the id register in hex, then adc_T, then adc_P. The sketch reads pressure
        // before temperature because the burst from 0xF7 returns the pressure bytes first. read20
        // packs each 20-bit value as msb<<12 | lsb<<4 | xlsb>>4. tempC is set to the example's
        // t_fine divided by 5120, so the raw pair must match 519888 and 415148 exactly.
        Assert.Equal(["58 519888 415148"], lines);
    }

    [Fact]
    public void Ds18b20SearchFindsEverySensorOnTheBusAndTheRomAndScratchpadCrcsHold()
    {
        // The search reads each of the 64 ROM bits and then its complement. Both 1 means nothing
        // answered, and differing bits mean all remaining devices agree. Equal bits are a
        // conflict, settled by the previous pass's lastDiscrepancy; the last place a 0 was taken
        // seeds the next pass. When no 0 was taken, lastDevice ends the search.
        var doc = Uno(SensorJobsTests.OneWireSketch + """
            uint8_t rom[8], roms[16];
            int lastDiscrepancy = 0; bool lastDevice = false;
            uint8_t crc8(uint8_t* d, int n) {
              uint8_t crc = 0;
              for (int i = 0; i < n; i++) { crc ^= d[i]; for (int b = 0; b < 8; b++) crc = crc & 1 ? (crc >> 1) ^ 0x8C : crc >> 1; }
              return crc;
            }
            bool search() {
              if (lastDevice || !reset1w()) return false;
              writeByte(0xF0);
              int lastZero = 0;
              for (int id = 1; id <= 64; id++) {
                int a = readBit(), b = readBit();
                if (a && b) return false;
                int dir;
                if (a != b) dir = a;
                else {
                  dir = id < lastDiscrepancy ? rom[(id - 1) / 8] >> ((id - 1) % 8) & 1 : id == lastDiscrepancy;
                  if (dir == 0) lastZero = id;
                }
                if (dir) rom[(id - 1) / 8] |= 1 << ((id - 1) % 8); else rom[(id - 1) / 8] &= ~(1 << ((id - 1) % 8));
                writeBit(dir);
              }
              lastDiscrepancy = lastZero;
              lastDevice = lastDiscrepancy == 0;
              return true;
            }
            void setup() {
              Serial.begin(115200);
              int found = 0;
              while (found < 2 && search()) { for (int i = 0; i < 8; i++) roms[8 * found + i] = rom[i]; found++; }
              reset1w(); writeByte(0xCC); writeByte(0x4E); writeByte(75); writeByte(70); writeByte(0x1F);
              reset1w(); writeByte(0xCC); writeByte(0x44); delay(100);
              for (int n = 0; n < found; n++) {
                reset1w(); writeByte(0x55);
                for (int i = 0; i < 8; i++) { writeByte(roms[8 * n + i]); Serial.print(roms[8 * n + i], HEX); Serial.print(" "); }
                writeByte(0xBE);
                uint8_t sp[9];
                for (int i = 0; i < 9; i++) sp[i] = readByte();
                Serial.print(crc8(&roms[8 * n], 7) == roms[8 * n + 7] ? "rom-ok " : "rom-bad ");
                Serial.print(crc8(sp, 8) == sp[8] ? "pad-ok " : "pad-bad ");
                Serial.println((int16_t)(sp[1] << 8 | sp[0]) / 16.0);
              }
              Serial.println(found);
            }
            void loop() {}
            """,
            Parts(Part("T1", "std:ds18b20", parameters: new() { ["tempC"] = 21.5 }), Part("T2", "std:ds18b20", parameters: new() { ["tempC"] = -3.0 }),
                  Part("R1", "std:resistor", "4.7k")),
            Net("5V", "U1.5V", "T1.VDD", "T2.VDD", "R1.1"), Net("GND", "T1.GND", "T2.GND"), Net("DQ", "U1.D2", "T1.DQ", "T2.DQ", "R1.2"));
        var engine = Load(doc);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);

        RunUntil(engine, 0.3);

        // The output is two sensor rows followed by the count found.
        Assert.Equal(3, lines.Count);
        Assert.Equal("2", lines[2]);
        // Each row starts with family byte 28 and has seven more ROM bytes in unpadded hex. crc8
        // must hold over the first 7 ROM bytes and the first 8 scratchpad bytes.
        Assert.All(lines.Take(2), l => Assert.Matches("^28 ([0-9A-F]{1,2} ){7}rom-ok pad-ok ", l));
        // The first 23 characters begin with the printed ROM, so differing prefixes show that the
        // search returned two sensors, not one twice.
        Assert.NotEqual(lines[0][..23], lines[1][..23]);
        // The last field is the raw temperature divided by 16, e.g. 21.5 °C is raw 344. Sorting
        // makes the check independent of search order.
        Assert.Equal(["-3.00", "21.50"], lines.Take(2).Select(l => l.Split(' ')[^1]).Order());
    }
}
