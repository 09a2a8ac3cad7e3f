/*
 * Fills the standard catalog with module and board parts: development boards, a standalone AVR
 * chip, display, sensor, actuator, motor-driver, expander, power and small discrete parts. A
 * single method builds one ComponentDefinition per part and hands it to AddOrUpdateComponent, one
 * call after another in the order written, with no loops, branches or fields of its own. Each
 * definition pairs catalog text (an Id with the std: prefix, Name, Category, SubCategory,
 * Description) with drawing data (Prefix, Symbol, Width, Height). It also carries a pin list,
 * where each entry has an Id, a label, an ElectricalType and an x, y offset, and a
 * DefaultParameters dictionary of starting values.
 */
using Bastion.Core.Models;

namespace Bastion.Core.Library;

/// <summary>
/// Standard library for Bastion EDA.
/// </summary>
public static partial class StandardLibraryCatalog
{
    /// <summary>
    /// Builds each definition inline and passes it to AddOrUpdateComponent as soon as it is built,
    /// so nothing is returned and the calls run in textual order. In every entry, a side pin's x
    /// offset equals half of Width and an edge pin's y offset equals half of Height, so offsets are
    /// measured from the body's centre. In the first entry, Width 100 puts the columns at x = -50
    /// and 50, and the eight pins per side step by 20 from y = -70 to 70 within a Height of 160.
    /// Resizing a part therefore means moving its pins as well. DefaultParameters values are typed
    /// object: most are strings with their unit, such as "80MHz", but a few are numbers, such as
    /// the ATmega328P's clockHz int 16000000.
    /// </summary>
    private static void SeedModulesAndBoards()
    {
        // ─── MICROCONTROLLERS BOARDS ──────────────────────────────────────────
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:esp8266",
            Name = "NodeMCU v2 (ESP8266 WiFi)",
            Category = "Microcontrollers",
            SubCategory = "ESP8266 / WiFi",
            Description = "Tensilica Xtensa 32-bit LX106 @ 80/160MHz, 4MB Flash, 802.11 b/g/n Wi-Fi, 10-bit ADC, USB-to-UART.",
            DefaultValue = "ESP8266",
            Prefix = "MCU",
            Symbol = SymbolType.GenericIc,
            Width = 100.0,
            Height = 160.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("3V3", "3V3", ElectricalType.PowerOut, -50.0, -70.0),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -50.0, -50.0),
                new PinDefinition("EN", "EN (CH_PD)", ElectricalType.Input, -50.0, -30.0),
                new PinDefinition("RST", "RST", ElectricalType.Input, -50.0, -10.0),
                new PinDefinition("A0", "A0 (ADC0)", ElectricalType.Input, -50.0, 10.0),
                new PinDefinition("D0", "D0 (GPIO16)", ElectricalType.Bidirectional, -50.0, 30.0),
                new PinDefinition("D1", "D1 (SCL/5)", ElectricalType.Bidirectional, -50.0, 50.0),
                new PinDefinition("D2", "D2 (SDA/4)", ElectricalType.Bidirectional, -50.0, 70.0),
                new PinDefinition("D3", "D3 (GPIO0)", ElectricalType.Bidirectional, 50.0, -70.0),
                new PinDefinition("D4", "D4 (TXD1/2)", ElectricalType.Bidirectional, 50.0, -50.0),
                new PinDefinition("D5", "D5 (SCK/14)", ElectricalType.Bidirectional, 50.0, -30.0),
                new PinDefinition("D6", "D6 (MISO/12)", ElectricalType.Bidirectional, 50.0, -10.0),
                new PinDefinition("D7", "D7 (MOSI/13)", ElectricalType.Bidirectional, 50.0, 10.0),
                new PinDefinition("D8", "D8 (GPIO15)", ElectricalType.Bidirectional, 50.0, 30.0),
                new PinDefinition("RX", "RX (GPIO3)", ElectricalType.Input, 50.0, 50.0),
                new PinDefinition("TX", "TX (GPIO1)", ElectricalType.Output, 50.0, 70.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["clock"] = "80MHz",
                ["flash"] = "4MB",
                ["package"] = "Module-DIP",
                ["mpn"] = "NODEMCU-V2-ESP8266"
            }
        });

        // Width 100 and Height 180 give x = ±50 and y = ±90. Each side column holds eleven pins
        // stepping by 15 from -80 to 70. The left column has GND and then P0 to P9, and the right
        // column has P10 to P19 and then 3V3. VIN is the twenty-third pin and sits alone at (0,
        // -90), the middle of the top edge. Pin Ids add a P prefix, while the labels keep the bare
        // number and its alternate function. The parameters hold only clock, ram and mpn, with no
        // package key, and the clock is the string "600MHz", not a number.
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:teensy40",
            Name = "Teensy 4.0 (ARM Cortex-M7 600MHz)",
            Category = "Microcontrollers",
            SubCategory = "ARM Cortex-M7",
            Description = "NXP i.MX RT1062 ARM Cortex-M7 @ 600MHz, 1024K RAM, 2048K Flash, Dual USB, Hardware FPU.",
            DefaultValue = "Teensy 4.0",
            Prefix = "MCU",
            Symbol = SymbolType.GenericIc,
            Width = 100.0,
            Height = 180.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -50.0, -80.0),
                new PinDefinition("P0", "0 (RX1/CRX)", ElectricalType.Bidirectional, -50.0, -65.0),
                new PinDefinition("P1", "1 (TX1/CTX)", ElectricalType.Bidirectional, -50.0, -50.0),
                new PinDefinition("P2", "2 (OUT2)", ElectricalType.Bidirectional, -50.0, -35.0),
                new PinDefinition("P3", "3 (PWM)", ElectricalType.Bidirectional, -50.0, -20.0),
                new PinDefinition("P4", "4 (PWM)", ElectricalType.Bidirectional, -50.0, -5.0),
                new PinDefinition("P5", "5 (IN2)", ElectricalType.Bidirectional, -50.0, 10.0),
                new PinDefinition("P6", "6 (PWM)", ElectricalType.Bidirectional, -50.0, 25.0),
                new PinDefinition("P7", "7 (RX2)", ElectricalType.Bidirectional, -50.0, 40.0),
                new PinDefinition("P8", "8 (TX2)", ElectricalType.Bidirectional, -50.0, 55.0),
                new PinDefinition("P9", "9 (PWM)", ElectricalType.Bidirectional, -50.0, 70.0),
                new PinDefinition("P10", "10 (CS/PWM)", ElectricalType.Bidirectional, 50.0, -80.0),
                new PinDefinition("P11", "11 (MOSI)", ElectricalType.Bidirectional, 50.0, -65.0),
                new PinDefinition("P12", "12 (MISO)", ElectricalType.Bidirectional, 50.0, -50.0),
                new PinDefinition("P13", "13 (SCK/LED)", ElectricalType.Bidirectional, 50.0, -35.0),
                new PinDefinition("P14", "14 (A0)", ElectricalType.Bidirectional, 50.0, -20.0),
                new PinDefinition("P15", "15 (A1)", ElectricalType.Bidirectional, 50.0, -5.0),
                new PinDefinition("P16", "16 (A2)", ElectricalType.Bidirectional, 50.0, 10.0),
                new PinDefinition("P17", "17 (A3)", ElectricalType.Bidirectional, 50.0, 25.0),
                new PinDefinition("P18", "18 (SDA0)", ElectricalType.Bidirectional, 50.0, 40.0),
                new PinDefinition("P19", "19 (SCL0)", ElectricalType.Bidirectional, 50.0, 55.0),
                new PinDefinition("3V3", "3.3V OUT", ElectricalType.PowerOut, 50.0, 70.0),
                new PinDefinition("VIN", "VIN (5V)", ElectricalType.PowerIn, 0.0, -90.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["clock"] = "600MHz",
                ["ram"] = "1024KB",
                ["mpn"] = "TEENSY40"
            }
        });

        // With Width 100 and Height 160, the columns sit at x = ±50. The left column carries ten
        // pins stepping by 15 from y = -70 to 65. The right column carries six pins from -70 to 5,
        // so its lower part is empty. Ids and labels differ in places: GP14, GP15 and GP16 keep
        // only the port number as the Id, while the label adds the bus role, and the 3V3 Id is
        // labelled 3V3_OUT. WL_LED is the only Output pin. VSYS, GND and ADC_VREF are PowerIn,
        // beside the single PowerOut pin, 3V3.
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:pico_w",
            Name = "Raspberry Pi Pico W (WiFi + BLE)",
            Category = "Microcontrollers",
            SubCategory = "ARM Cortex-M0+ / WiFi",
            Description = "RP2040 Dual ARM Cortex-M0+ @ 133MHz with Infineon CYW43439 2.4GHz 802.11n Wi-Fi and Bluetooth 5.2.",
            DefaultValue = "Pico W",
            Prefix = "MCU",
            Symbol = SymbolType.GenericIc,
            Width = 100.0,
            Height = 160.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("VSYS", "VSYS", ElectricalType.PowerIn, -50.0, -70.0),
                new PinDefinition("3V3", "3V3_OUT", ElectricalType.PowerOut, -50.0, -55.0),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -50.0, -40.0),
                new PinDefinition("GP0_TX", "GP0/TX", ElectricalType.Bidirectional, -50.0, -25.0),
                new PinDefinition("GP1_RX", "GP1/RX", ElectricalType.Bidirectional, -50.0, -10.0),
                new PinDefinition("GP2", "GP2", ElectricalType.Bidirectional, -50.0, 5.0),
                new PinDefinition("GP4_SDA", "GP4/SDA", ElectricalType.Bidirectional, -50.0, 20.0),
                new PinDefinition("GP5_SCL", "GP5/SCL", ElectricalType.Bidirectional, -50.0, 35.0),
                new PinDefinition("GP14", "GP14/SCK", ElectricalType.Bidirectional, -50.0, 50.0),
                new PinDefinition("GP15", "GP15/TX", ElectricalType.Bidirectional, -50.0, 65.0),
                new PinDefinition("GP16", "GP16/MISO", ElectricalType.Bidirectional, 50.0, -70.0),
                new PinDefinition("WL_LED", "WL_GPIO0 (LED)", ElectricalType.Output, 50.0, -55.0),
                new PinDefinition("GP28_A2", "GP28/ADC2", ElectricalType.Bidirectional, 50.0, -40.0),
                new PinDefinition("ADC_VREF", "ADC_VREF", ElectricalType.PowerIn, 50.0, -25.0),
                new PinDefinition("3V3_EN", "3V3_EN", ElectricalType.Input, 50.0, -10.0),
                new PinDefinition("RUN", "RUN (RESET)", ElectricalType.Input, 50.0, 5.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["clock"] = "133MHz",
                ["wireless"] = "CYW43439 2.4GHz",
                ["mpn"] = "SC0918"
            }
        });

        // ─── ATMEGA328P STANDALONE CHIP ──────────────────────────────────────
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:atmega328p_dip",
            Name = "ATmega328P (DIP-28 Standalone)",
            Category = "Microcontrollers",
            SubCategory = "AVR 8-Bit",
            Description = "Microchip 8-bit AVR RISC microcontroller in 28-pin DIP. 32KB ISP Flash, 2KB SRAM, 1KB EEPROM, 23 GPIO.",
            DefaultValue = "ATmega328P",
            Prefix = "U",
            Symbol = SymbolType.GenericIc,
            Width = 120.0,
            Height = 240.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("RESET", "PC6 (/RESET)", ElectricalType.Input, -60.0, -100.0),
                new PinDefinition("PD0_RXD", "PD0 (RXD)", ElectricalType.Bidirectional, -60.0, -85.0),
                new PinDefinition("PD1_TXD", "PD1 (TXD)", ElectricalType.Bidirectional, -60.0, -70.0),
                new PinDefinition("PD2_INT0", "PD2 (INT0)", ElectricalType.Bidirectional, -60.0, -55.0),
                new PinDefinition("PD3_INT1", "PD3 (INT1)", ElectricalType.Bidirectional, -60.0, -40.0),
                new PinDefinition("PD4_T0", "PD4 (T0)", ElectricalType.Bidirectional, -60.0, -25.0),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -60.0, -10.0),
                new PinDefinition("GND1", "GND", ElectricalType.PowerIn, -60.0, 5.0),
                new PinDefinition("PB6_XTAL1", "PB6 (XTAL1)", ElectricalType.Input, -60.0, 20.0),
                new PinDefinition("PB7_XTAL2", "PB7 (XTAL2)", ElectricalType.Output, -60.0, 35.0),
                new PinDefinition("PD5_T1", "PD5 (T1)", ElectricalType.Bidirectional, -60.0, 50.0),
                new PinDefinition("PD6_AIN0", "PD6 (AIN0)", ElectricalType.Bidirectional, -60.0, 65.0),
                new PinDefinition("PD7_AIN1", "PD7 (AIN1)", ElectricalType.Bidirectional, -60.0, 80.0),
                new PinDefinition("PB0_ICP1", "PB0 (ICP1)", ElectricalType.Bidirectional, -60.0, 95.0),
                new PinDefinition("PC5_SCL", "PC5 (SCL)", ElectricalType.Bidirectional, 60.0, -100.0),
                new PinDefinition("PC4_SDA", "PC4 (SDA)", ElectricalType.Bidirectional, 60.0, -85.0),
                new PinDefinition("PC3_ADC3", "PC3 (ADC3)", ElectricalType.Bidirectional, 60.0, -70.0),
                new PinDefinition("PC2_ADC2", "PC2 (ADC2)", ElectricalType.Bidirectional, 60.0, -55.0),
                new PinDefinition("PC1_ADC1", "PC1 (ADC1)", ElectricalType.Bidirectional, 60.0, -40.0),
                new PinDefinition("PC0_ADC0", "PC0 (ADC0)", ElectricalType.Bidirectional, 60.0, -25.0),
                new PinDefinition("GND2", "GND2", ElectricalType.PowerIn, 60.0, -10.0),
                new PinDefinition("AREF", "AREF", ElectricalType.PowerIn, 60.0, 5.0),
                new PinDefinition("AVCC", "AVCC", ElectricalType.PowerIn, 60.0, 20.0),
                new PinDefinition("PB5_SCK", "PB5 (SCK)", ElectricalType.Bidirectional, 60.0, 35.0),
                new PinDefinition("PB4_MISO", "PB4 (MISO)", ElectricalType.Bidirectional, 60.0, 50.0),
                new PinDefinition("PB3_MOSI", "PB3 (MOSI)", ElectricalType.Bidirectional, 60.0, 65.0),
                new PinDefinition("PB2_SS", "PB2 (/SS)", ElectricalType.Bidirectional, 60.0, 80.0),
                new PinDefinition("PB1_OC1A", "PB1 (OC1A)", ElectricalType.Bidirectional, 60.0, 95.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["clockHz"] = 16000000,
                ["package"] = "DIP-28",
                ["operatingVoltage"] = "5V",
                ["mpn"] = "ATMEGA328P-PU"
            }
        });

        // ─── DISPLAY MODULES ──────────────────────────────────────────────────
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:oled_ssd1306",
            Name = "0.96\" OLED Display 128x64 (I2C)",
            Category = "Displays & Sensors",
            SubCategory = "Displays",
            Description = "Monochrome 128x64 OLED screen driven by SSD1306 controller over I2C. Standard 4-pin breakout: GND, VCC, SCL, SDA.",
            DefaultValue = "SSD1306 OLED",
            Prefix = "DISP",
            Symbol = SymbolType.DisplayOled128x64,
            Width = 70.0,
            Height = 60.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -25.0, 30.0),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -10.0, 30.0),
                new PinDefinition("SCL", "SCL", ElectricalType.Input, 10.0, 30.0),
                new PinDefinition("SDA", "SDA", ElectricalType.Bidirectional, 25.0, 30.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["resolution"] = "128x64",
                ["interface"] = "I2C (0x3C)",
                ["voltage"] = "3.3V-5V",
                ["mpn"] = "SSD1306-0.96-OLED"
            }
        });

        // All four pins lie on the bottom edge. Height 50 gives y = 25, and the x offsets step by
        // 20 from -30 to 30 across a Width of 90. The pin order differs from the OLED entry, which
        // lists SCL before SDA; here SDA comes third and SCL fourth, so the Ids, not the
        // positions, tell the bus lines apart. SCL is typed Input and SDA Bidirectional, the same
        // split as in the OLED, MPU-6050 and MCP23017 entries. The bus address is kept only as
        // text inside the interface string "I2C (0x27)", unlike the MPU-6050, which has a separate
        // i2cAddress key.
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:lcd_1602_i2c",
            Name = "16x2 Character LCD (I2C Backpack)",
            Category = "Displays & Sensors",
            SubCategory = "Displays",
            Description = "HD44780-compatible 16-character x 2-line alphanumeric LCD with PCF8574 I2C serial backpack interface.",
            DefaultValue = "1602 LCD",
            Prefix = "LCD",
            Symbol = SymbolType.DisplayLcd16x2,
            Width = 90.0,
            Height = 50.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -30.0, 25.0),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -10.0, 25.0),
                new PinDefinition("SDA", "SDA", ElectricalType.Bidirectional, 10.0, 25.0),
                new PinDefinition("SCL", "SCL", ElectricalType.Input, 30.0, 25.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["chars"] = "16x2",
                ["interface"] = "I2C (0x27)",
                ["supply"] = "5V",
                ["mpn"] = "LCD1602-I2C"
            }
        });

        // Width 60 and Height 60 put all five pins on the left edge at x = -30, stepping by 10
        // from y = -20 to 20. Power comes first, followed by the three serial lines DIN, CS and
        // CLK. All three signal pins are typed Input, and VCC and GND are PowerIn, so no pin of
        // this part is typed as a driver. The part uses the Prefix MOD, which it shares with the
        // A4988 and TP4056 entries. The OLED and the three TFT entries use DISP instead, and the
        // character LCD uses LCD.
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:max7219_matrix",
            Name = "MAX7219 8x8 LED Matrix Module",
            Category = "Displays & Sensors",
            SubCategory = "Displays",
            Description = "8x8 red LED dot matrix display module with integrated MAX7219 serially-interfaced SPI driver chip.",
            DefaultValue = "MAX7219",
            Prefix = "MOD",
            Symbol = SymbolType.DisplayMatrix,
            Width = 60.0,
            Height = 60.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -30.0, -20.0),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -30.0, -10.0),
                new PinDefinition("DIN", "DIN", ElectricalType.Input, -30.0, 0.0),
                new PinDefinition("CS", "CS", ElectricalType.Input, -30.0, 10.0),
                new PinDefinition("CLK", "CLK", ElectricalType.Input, -30.0, 20.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["ledColor"] = "Red",
                ["matrixSize"] = "8x8",
                ["supply"] = "5V",
                ["mpn"] = "MAX7219CWG+"
            }
        });

        // ─── TFT (SPI) TRUECOLOR DISPLAYS ─────────────────────────────────
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:tft_st7735",
            Name = "1.8\" TFT 128x160 (ST7735, SPI)",
            Category = "Displays & Sensors",
            SubCategory = "Displays",
            Description = "128 x 160 colour (RGB565) TFT with a Sitronix ST7735 controller on a 4-wire SPI bus: SCK, MOSI, CS, D/C and RESET, backlight on LED. 3.3 V logic. Use Adafruit_ST7735 (initR) or your own driver; the module shows what the firmware writes into its graphic RAM.",
            DefaultValue = "ST7735",
            Prefix = "DISP",
            Symbol = SymbolType.DisplayTft,
            Width = 80.0,
            Height = 100.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -40.0, -35.0),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -40.0, -20.0),
                new PinDefinition("CS", "CS", ElectricalType.Input, -40.0, -5.0),
                new PinDefinition("RST", "RESET", ElectricalType.Input, -40.0, 10.0),
                new PinDefinition("DC", "A0 / DC", ElectricalType.Input, -40.0, 25.0),
                new PinDefinition("MOSI", "SDA / MOSI", ElectricalType.Input, -40.0, 40.0),
                new PinDefinition("SCK", "SCK", ElectricalType.Input, -40.0, 55.0),
                new PinDefinition("LED", "LED / BL", ElectricalType.Input, -40.0, 70.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["width"] = 128,
                ["height"] = 160,
                ["mpn"] = "ST7735-1.8-TFT"
            }
        });

        // Uses the same eight pin Ids as the ST7735 entry, VCC, GND, CS, RST, DC, MOSI, SCK and
        // LED, in the same order and all on the left edge. Only the labels and the spacing change.
        // Width 90 puts that edge at x = -45, and the y offsets step by 15 from -40 to 65. The
        // panel resolution appears as the ints width 240 and height 320 in DefaultParameters, and
        // again as text in Name. The definition's Width and Height, 90 by 110, are drawing sizes
        // and are separate from those pixel counts.
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:tft_ili9341",
            Name = "2.8\" TFT 240x320 (ILI9341, SPI)",
            Category = "Displays & Sensors",
            SubCategory = "Displays",
            Description = "240 x 320 colour (RGB565) TFT with an Ilitek ILI9341 controller on a 4-wire SPI bus (SCK, MOSI, CS, D/C, RESET, backlight LED). Use Adafruit_ILI9341 or your own driver; reading back from the display (MISO) is not modelled.",
            DefaultValue = "ILI9341",
            Prefix = "DISP",
            Symbol = SymbolType.DisplayTft,
            Width = 90.0,
            Height = 110.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -45.0, -40.0),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -45.0, -25.0),
                new PinDefinition("CS", "CS", ElectricalType.Input, -45.0, -10.0),
                new PinDefinition("RST", "RESET", ElectricalType.Input, -45.0, 5.0),
                new PinDefinition("DC", "DC / RS", ElectricalType.Input, -45.0, 20.0),
                new PinDefinition("MOSI", "SDI / MOSI", ElectricalType.Input, -45.0, 35.0),
                new PinDefinition("SCK", "SCK", ElectricalType.Input, -45.0, 50.0),
                new PinDefinition("LED", "LED", ElectricalType.Input, -45.0, 65.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["width"] = 240,
                ["height"] = 320,
                ["mpn"] = "ILI9341-2.8-TFT"
            }
        });

        // Has seven pins instead of the eight in the other two TFT entries, with no CS Id. The
        // remaining Ids match those entries, but the order follows the module's own row with GND
        // first. Several labels differ from their Ids: SCK is labelled SCL, MOSI is labelled SDA,
        // and LED is labelled BLK. The pins step by 15 from y = -30 to 60 at x = -40, which is
        // half of Width 80. DefaultParameters holds width and height as ints, both 240 here, and
        // mpn; it has no other keys.
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:tft_st7789",
            Name = "1.3\" TFT 240x240 (ST7789, SPI)",
            Category = "Displays & Sensors",
            SubCategory = "Displays",
            Description = "240 x 240 colour (RGB565) IPS TFT with a Sitronix ST7789 controller on the usual 7-pin module: GND, VCC, SCL (SCK), SDA (MOSI), RES, DC, BLK. The module has no chip-select pin (it is tied low). Set width / height to 240 x 320 for the larger panels. Use Adafruit_ST7789 (init(240, 240)).",
            DefaultValue = "ST7789",
            Prefix = "DISP",
            Symbol = SymbolType.DisplayTft,
            Width = 80.0,
            Height = 100.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -40.0, -30.0),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -40.0, -15.0),
                new PinDefinition("SCK", "SCL", ElectricalType.Input, -40.0, 0.0),
                new PinDefinition("MOSI", "SDA", ElectricalType.Input, -40.0, 15.0),
                new PinDefinition("RST", "RES", ElectricalType.Input, -40.0, 30.0),
                new PinDefinition("DC", "DC", ElectricalType.Input, -40.0, 45.0),
                new PinDefinition("LED", "BLK", ElectricalType.Input, -40.0, 60.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["width"] = 240,
                ["height"] = 240,
                ["mpn"] = "ST7789-1.3-TFT"
            }
        });

        // ─── SENSORS ──────────────────────────────────────────────────────────
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:mpu6050",
            Name = "MPU-6050 6-Axis IMU (Gyro + Accel)",
            Category = "Displays & Sensors",
            SubCategory = "Sensors",
            Description = "InvenSense 6-axis MotionTracking device combining a 3-axis gyroscope and 3-axis accelerometer on a single silicon die.",
            DefaultValue = "MPU-6050",
            Prefix = "U",
            Symbol = SymbolType.SensorMpu6050,
            Width = 60.0,
            Height = 70.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -30.0, -25.0),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -30.0, -15.0),
                new PinDefinition("SCL", "SCL", ElectricalType.Input, -30.0, -5.0),
                new PinDefinition("SDA", "SDA", ElectricalType.Bidirectional, -30.0, 5.0),
                new PinDefinition("XDA", "XDA", ElectricalType.Bidirectional, -30.0, 15.0),
                new PinDefinition("XCL", "XCL", ElectricalType.Output, -30.0, 25.0),
                new PinDefinition("AD0", "AD0", ElectricalType.Input, 30.0, -10.0),
                new PinDefinition("INT", "INT", ElectricalType.Output, 30.0, 10.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["accelRange"] = "±2g",
                ["gyroRange"] = "±250°/s",
                ["i2cAddress"] = "0x68",
                ["mpn"] = "MPU-6050"
            }
        });

        // Mixes two kinds of default values. The package and pressureRange values are text, while
        // pressureHpa 1013.25, humidityPct 40.0 and gasOhms 50000.0 are doubles, so anything
        // reading this dictionary must handle both strings and numbers. No temperature key is set.
        // Each bus pin's label names two roles, as in SCK/SCL, SDO/MISO and SDI/SDA, and CS is a
        // separate Input. Five pins sit on the left edge at x = -30, stepping by 10 from y = -20
        // to 20. SDI and CS sit on the right edge at y = -10 and 10. The symbol is the generic IC,
        // not a sensor-specific one.
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:bme680",
            Name = "BME680 Environmental Sensor (Gas/VOC)",
            Category = "Displays & Sensors",
            SubCategory = "Sensors",
            Description = "Bosch Sensortec 4-in-1 environmental sensor measuring temperature, humidity, barometric pressure, and volatile organic compounds (VOC gas).",
            DefaultValue = "BME680",
            Prefix = "U",
            Symbol = SymbolType.GenericIc,
            Width = 60.0,
            Height = 60.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("VIN", "VIN", ElectricalType.PowerIn, -30.0, -20.0),
                new PinDefinition("3V3", "3V3_OUT", ElectricalType.PowerOut, -30.0, -10.0),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -30.0, 0.0),
                new PinDefinition("SCK", "SCK/SCL", ElectricalType.Input, -30.0, 10.0),
                new PinDefinition("SDO", "SDO/MISO", ElectricalType.Output, -30.0, 20.0),
                new PinDefinition("SDI", "SDI/SDA", ElectricalType.Bidirectional, 30.0, -10.0),
                new PinDefinition("CS", "CS", ElectricalType.Input, 30.0, 10.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["package"] = "LGA-8",
                ["pressureRange"] = "300-1100hPa",
                ["pressureHpa"] = 1013.25,
                ["humidityPct"] = 40.0,
                ["gasOhms"] = 50000.0,
                ["mpn"] = "BME680"
            }
        });

        // ─── MOTORS & ACTUATORS ───────────────────────────────────────────────
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:servo_sg90",
            Name = "SG90 Micro Servo Motor (9g)",
            Category = "Actuators & Audio",
            SubCategory = "Motors & Actuators",
            Description = "Tower Pro SG90 9-gram analog micro servo. 180° rotation angle controlled by 50Hz PWM pulse (1.0ms to 2.0ms pulse width).",
            DefaultValue = "SG90 Servo",
            Prefix = "SRV",
            Symbol = SymbolType.ServoMotor,
            Width = 50.0,
            Height = 50.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("PWM", "PWM (Signal)", ElectricalType.Input, -25.0, -15.0),
                new PinDefinition("VCC", "VCC (+5V)", ElectricalType.PowerIn, -25.0, 0.0),
                new PinDefinition("GND", "GND (Brown)", ElectricalType.PowerIn, -25.0, 15.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["operatingVoltage"] = "4.8V-6.0V",
                ["torque"] = "1.8 kg-cm",
                ["pulseRange"] = "1.0ms-2.0ms",
                ["mpn"] = "SG90"
            }
        });

        // Sixteen pins, eight per side. Width 70 gives x = ±35, and on both sides the y offsets
        // step by 10 from -35 to 35, inside a Height of 90. The left column holds only Input
        // control pins, while the right column holds the supplies and the four coil Outputs,
        // listed 2B, 2A, 1A, 1B from top to bottom. The two grounds get distinct Ids, GND_M and
        // GND_L, so every Id in the list is different, just as the ATmega328P entry uses GND1 and
        // GND2. The currentLimit and microstepping values are text, "2A" and "1/16", not numbers.
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:stepper_a4988",
            Name = "A4988 Stepper Motor Driver Carrier",
            Category = "Actuators & Audio",
            SubCategory = "Motor Drivers",
            Description = "Allegro A4988 microstepping bipolar stepper motor driver module with translator and overcurrent protection. Up to 1/16-step microstepping.",
            DefaultValue = "A4988",
            Prefix = "MOD",
            Symbol = SymbolType.MotorDriver,
            Width = 70.0,
            Height = 90.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("EN", "/ENABLE", ElectricalType.Input, -35.0, -35.0),
                new PinDefinition("MS1", "MS1", ElectricalType.Input, -35.0, -25.0),
                new PinDefinition("MS2", "MS2", ElectricalType.Input, -35.0, -15.0),
                new PinDefinition("MS3", "MS3", ElectricalType.Input, -35.0, -5.0),
                new PinDefinition("RST", "/RESET", ElectricalType.Input, -35.0, 5.0),
                new PinDefinition("SLP", "/SLEEP", ElectricalType.Input, -35.0, 15.0),
                new PinDefinition("STEP", "STEP", ElectricalType.Input, -35.0, 25.0),
                new PinDefinition("DIR", "DIR", ElectricalType.Input, -35.0, 35.0),
                new PinDefinition("VMOT", "VMOT (8-35V)", ElectricalType.PowerIn, 35.0, -35.0),
                new PinDefinition("GND_M", "GND (Motor)", ElectricalType.PowerIn, 35.0, -25.0),
                new PinDefinition("2B", "2B (Coil 2)", ElectricalType.Output, 35.0, -15.0),
                new PinDefinition("2A", "2A (Coil 2)", ElectricalType.Output, 35.0, -5.0),
                new PinDefinition("1A", "1A (Coil 1)", ElectricalType.Output, 35.0, 5.0),
                new PinDefinition("1B", "1B (Coil 1)", ElectricalType.Output, 35.0, 15.0),
                new PinDefinition("VDD", "VDD (Logic)", ElectricalType.PowerIn, 35.0, 25.0),
                new PinDefinition("GND_L", "GND (Logic)", ElectricalType.PowerIn, 35.0, 35.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["currentLimit"] = "2A",
                ["microstepping"] = "1/16",
                ["mpn"] = "A4988SETTR-T"
            }
        });

        // Width 120 and height 220 give x = ±60 and y = ±110. The GPB pins step by 15 from -90 to
        // 15. The next group leaves a 20 gap and starts at 35, which separates the power and bus
        // pins from the port. The right column repeats the same y steps for GPA7 down to GPA0,
        // then INTA, INTB, /RST, A2 and A1; A0 sits on the bottom edge. The only Passive pin is NC.
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:mcp23017",
            Name = "MCP23017 16-Bit I/O Expander (I2C)",
            Category = "Logic & ICs",
            SubCategory = "I/O Expanders",
            Description = "Microchip 16-bit remote bidirectional I/O port expander for the I2C bus. 16 GPIO pins organized into two 8-bit ports (PORTA/PORTB) with configurable interrupts.",
            DefaultValue = "MCP23017",
            Prefix = "U",
            Symbol = SymbolType.GenericIc,
            Width = 120.0,
            Height = 220.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("GPB0", "GPB0", ElectricalType.Bidirectional, -60.0, -90.0),
                new PinDefinition("GPB1", "GPB1", ElectricalType.Bidirectional, -60.0, -75.0),
                new PinDefinition("GPB2", "GPB2", ElectricalType.Bidirectional, -60.0, -60.0),
                new PinDefinition("GPB3", "GPB3", ElectricalType.Bidirectional, -60.0, -45.0),
                new PinDefinition("GPB4", "GPB4", ElectricalType.Bidirectional, -60.0, -30.0),
                new PinDefinition("GPB5", "GPB5", ElectricalType.Bidirectional, -60.0, -15.0),
                new PinDefinition("GPB6", "GPB6", ElectricalType.Bidirectional, -60.0, 0.0),
                new PinDefinition("GPB7", "GPB7", ElectricalType.Bidirectional, -60.0, 15.0),
                new PinDefinition("VDD", "VDD", ElectricalType.PowerIn, -60.0, 35.0),
                new PinDefinition("VSS", "VSS (GND)", ElectricalType.PowerIn, -60.0, 50.0),
                new PinDefinition("NC", "NC", ElectricalType.Passive, -60.0, 65.0),
                new PinDefinition("SCL", "SCL", ElectricalType.Input, -60.0, 80.0),
                new PinDefinition("SDA", "SDA", ElectricalType.Bidirectional, -60.0, 95.0),
                new PinDefinition("GPA7", "GPA7", ElectricalType.Bidirectional, 60.0, -90.0),
                new PinDefinition("GPA6", "GPA6", ElectricalType.Bidirectional, 60.0, -75.0),
                new PinDefinition("GPA5", "GPA5", ElectricalType.Bidirectional, 60.0, -60.0),
                new PinDefinition("GPA4", "GPA4", ElectricalType.Bidirectional, 60.0, -45.0),
                new PinDefinition("GPA3", "GPA3", ElectricalType.Bidirectional, 60.0, -30.0),
                new PinDefinition("GPA2", "GPA2", ElectricalType.Bidirectional, 60.0, -15.0),
                new PinDefinition("GPA1", "GPA1", ElectricalType.Bidirectional, 60.0, 0.0),
                new PinDefinition("GPA0", "GPA0", ElectricalType.Bidirectional, 60.0, 15.0),
                new PinDefinition("INTA", "INTA", ElectricalType.Output, 60.0, 35.0),
                new PinDefinition("INTB", "INTB", ElectricalType.Output, 60.0, 50.0),
                new PinDefinition("/RST", "/RESET", ElectricalType.Input, 60.0, 65.0),
                new PinDefinition("A2", "A2", ElectricalType.Input, 60.0, 80.0),
                new PinDefinition("A1", "A1", ElectricalType.Input, 60.0, 95.0),
                new PinDefinition("A0", "A0", ElectricalType.Input, 0.0, 110.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["package"] = "DIP-28",
                ["maxClock"] = "1.7MHz",
                ["mpn"] = "MCP23017-E/SP"
            }
        });

        // ─── REGULATORS & POWER ───────────────────────────────────────────────
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:lm317",
            Name = "LM317 Adjustable Linear Regulator",
            Category = "Logic & ICs",
            SubCategory = "Power Regulators",
            Description = "Texas Instruments adjustable 3-terminal positive voltage regulator capable of supplying in excess of 1.5A over an output range of 1.25V to 37V.",
            DefaultValue = "LM317",
            Prefix = "U",
            Symbol = SymbolType.VoltageRegulator,
            Width = 45.0,
            Height = 45.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("ADJ", "ADJ", ElectricalType.Input, 0.0, 22.5),
                new PinDefinition("OUT", "OUT", ElectricalType.PowerOut, 22.5, 0.0),
                new PinDefinition("IN", "IN", ElectricalType.PowerIn, -22.5, 0.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["package"] = "TO-220",
                ["vref"] = "1.25V",
                ["maxCurrent"] = "1.5A",
                ["mpn"] = "LM317T"
            }
        });

        // Width 60 and Height 70 put the two input pins on the left edge at x = -30 and the four
        // battery and output pins on the right edge at x = 30. The inputs sit at y = -25 and 25,
        // the two ends of the column, with nothing between them. The right column fills y = -25,
        // -10, 10 and 25. Every right-side pin is typed PowerOut, including the negative B- and
        // OUT- terminals, and both inputs are PowerIn. Pin Ids here contain + and - characters,
        // such as IN+ and B-, unlike the letter-and-digit Ids used elsewhere in the method.
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:tp4056_module",
            Name = "TP4056 1A Li-Ion Battery Charger",
            Category = "Connectors & Power",
            SubCategory = "Power Modules",
            Description = "Single-cell 3.7V Lithium-Ion/Polymer battery charging module with constant-current/constant-voltage algorithm and onboard DW01A + 8205A battery protection.",
            DefaultValue = "TP4056",
            Prefix = "MOD",
            Symbol = SymbolType.GenericIc,
            Width = 60.0,
            Height = 70.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("IN+", "IN+ (5V)", ElectricalType.PowerIn, -30.0, -25.0),
                new PinDefinition("IN-", "IN- (GND)", ElectricalType.PowerIn, -30.0, 25.0),
                new PinDefinition("B+", "B+ (BAT+)", ElectricalType.PowerOut, 30.0, -25.0),
                new PinDefinition("B-", "B- (BAT-)", ElectricalType.PowerOut, 30.0, -10.0),
                new PinDefinition("OUT+", "OUT+ (+)", ElectricalType.PowerOut, 30.0, 10.0),
                new PinDefinition("OUT-", "OUT- (-)", ElectricalType.PowerOut, 30.0, 25.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["chargeCurrent"] = "1A",
                ["cutOffVoltage"] = "4.2V",
                ["mpn"] = "TP4056-MODULE"
            }
        });

        // ─── MISC ─────────────────────────────────────────────────────────────
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:optocoupler_pc817",
            Name = "PC817 Phototransistor Optocoupler",
            Category = "Passives & Discretes",
            SubCategory = "Optoelectronics",
            Description = "Sharp PC817 4-pin single-channel photocoupler containing an infrared emitting diode optically coupled to a phototransistor. 5000Vrms galvanic isolation.",
            DefaultValue = "PC817",
            Prefix = "U",
            Symbol = SymbolType.Optocoupler,
            Width = 45.0,
            Height = 45.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("1", "ANODE (+)", ElectricalType.Input, -22.5, -12.0),
                new PinDefinition("2", "CATHODE (-)", ElectricalType.Input, -22.5, 12.0),
                new PinDefinition("4", "COLLECTOR", ElectricalType.Passive, 22.5, -12.0),
                new PinDefinition("3", "EMITTER", ElectricalType.Passive, 22.5, 12.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["package"] = "DIP-4",
                ["isolationVoltage"] = "5000Vrms",
                ["ctr"] = "50%-600%",
                ["mpn"] = "PC817X1NIP0F"
            }
        });

        // The two pins sit on opposite edges at mid-height. Width 40 gives x = -20 for POS and x =
        // 20 for NEG, both at y = 0. Both pins are typed Input, so neither terminal is marked as a
        // supply pin, unlike the PowerIn VCC and GND pins on the other modules. All four
        // parameters are strings with their unit attached, such as "5V", "2400Hz" and "85dB", so
        // the resonant frequency and the sound level are not stored as numbers.
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:piezo_buzzer",
            Name = "Piezo Buzzer / Sounder",
            Category = "Actuators & Audio",
            SubCategory = "Audio",
            Description = "Piezoelectric audio transducer beeper. Resonant frequency ≈2.4kHz, SPL 85dB @ 10cm. Driven by PWM square wave or DC 3–12V.",
            DefaultValue = "Piezo Buzzer",
            Prefix = "BZ",
            Symbol = SymbolType.Buzzer,
            Width = 40.0,
            Height = 40.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("POS", "+ (Positive)", ElectricalType.Input, -20.0, 0.0),
                new PinDefinition("NEG", "- (Negative)", ElectricalType.Input, 20.0, 0.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["nominalVoltage"] = "5V",
                ["resonantFrequency"] = "2400Hz",
                ["soundPressureLevel"] = "85dB",
                ["mpn"] = "PKM13EPYH4000-A0"
            }
        });

        // The last entry in the method. Width 50 and Height 60 put all five pins on the left edge
        // at x = -25, stepping by 10 from y = -20 to 20. CLK, DT and SW are typed Output, and VCC
        // and GND are PowerIn. DefaultParameters mixes three value types: pulsesPerRev 20 and
        // position 0 are ints, pressed false is a bool, and switchType and mpn are strings. Code
        // that reads these values must cast each one to its own type rather than treat them all as
        // text.
        AddOrUpdateComponent(new ComponentDefinition
        {
            Id = "std:rotary_encoder",
            Name = "KY-040 Rotary Encoder with Pushbutton",
            Category = "Passives & Discretes",
            SubCategory = "Switches & Controls",
            Description = "Incremental 2-bit quadrature rotary encoder module with integrated momentary pushbutton switch and onboard 10kΩ pull-up resistors.",
            DefaultValue = "KY-040",
            Prefix = "SW",
            Symbol = SymbolType.RotaryEncoder,
            Width = 50.0,
            Height = 60.0,
            Pins = new System.Collections.Generic.List<PinDefinition>
            {
                new PinDefinition("CLK", "CLK (Phase A)", ElectricalType.Output, -25.0, -20.0),
                new PinDefinition("DT", "DT (Phase B)", ElectricalType.Output, -25.0, -10.0),
                new PinDefinition("SW", "SW (Pushbutton)", ElectricalType.Output, -25.0, 0.0),
                new PinDefinition("VCC", "+ (+5V/3.3V)", ElectricalType.PowerIn, -25.0, 10.0),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -25.0, 20.0)
            },
            DefaultParameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["pulsesPerRev"] = 20,
                ["switchType"] = "Quadrature 2-bit",
                ["position"] = 0,
                ["pressed"] = false,
                ["mpn"] = "KY-040"
            }
        });
    }
}
