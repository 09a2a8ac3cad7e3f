/*
 * Fills the class's shared _catalog with built-in part definitions. One seeding method covers
 * logic chips, a timer, an op-amp and a regulator, and the other covers displays, sensors and
 * radio or infrared modules. Each entry is a ComponentDefinition built inline: a "std:"-prefixed
 * Id, display text, a Category and SubCategory pair for grouping, a symbol, a size, pins placed by
 * x and y offsets, and a dictionary of default parameters. The pin offsets line up with half the
 * Width and Height, so on a 40 by 40 part x = ±20 and y = ±20 land on its edges. Both methods only
 * call _catalog.Add, so entries appear in the order the calls run.
 */
using System.Collections.Generic;
using Bastion.Core.Models;

namespace Bastion.Core.Library;

public static partial class StandardLibraryCatalog
{
    /// <summary>
    /// Adds fourteen definitions in the order written, all with Category "Logic &amp; ICs" and
    /// prefix "U". A pin's first and second strings can differ: on the 74HC161, "D0" is shown as
    /// "A" and "EN" as "ENP", so code matching pins must pick one of the two consistently. The
    /// 74HC595 is filed under SubCategory "Flip-Flops &amp; Registers", so grouping by SubCategory
    /// puts it beside the 74HC74. Every entry here has an "mpn" default. "package" and "vcc" appear
    /// on only some entries, so no other key can be assumed for every chip.
    /// </summary>
    private static void SeedLogicAndICs()
    {
        // --- Logic Gates ---
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc08",
            Name = "2-Input AND Gate (74HC08)",
            Category = "Logic & ICs",
            SubCategory = "Logic Gates",
            Description = "Quad 2-input positive-AND gate.",
            DefaultValue = "74HC08",
            Prefix = "U",
            Symbol = SymbolType.GateAnd,
            Width = 40,
            Height = 40,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("A", "A", ElectricalType.Input, -20, -10),
                new PinDefinition("B", "B", ElectricalType.Input, -20, 10),
                new PinDefinition("Y", "Y", ElectricalType.Output, 20, 0),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, 0, -20),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 20)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "vcc", "5V" },
                { "package", "SOIC-14" },
                { "mpn", "SN74HC08DR" }
            }
        });

        // Copies the AND gate layout pin for pin, with A at (-20, -10), B at (-20, 10), Y at
        // (20, 0) and the supply pins VCC and GND at (0, -20) and (0, 20). The gate entries keep
        // the same names and offsets across symbols. Unlike the AND entry, it has no "vcc"
        // default, so code that reads that key cannot rely on it being present on every gate.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc32",
            Name = "2-Input OR Gate (74HC32)",
            Category = "Logic & ICs",
            SubCategory = "Logic Gates",
            Description = "Quad 2-input positive-OR gate.",
            DefaultValue = "74HC32",
            Prefix = "U",
            Symbol = SymbolType.GateOr,
            Width = 40,
            Height = 40,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("A", "A", ElectricalType.Input, -20, -10),
                new PinDefinition("B", "B", ElectricalType.Input, -20, 10),
                new PinDefinition("Y", "Y", ElectricalType.Output, 20, 0),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, 0, -20),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 20)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "package", "SOIC-14" },
                { "mpn", "SN74HC32DR" }
            }
        });

        // This symbol is 35 wide, so its edge pins sit at plus or minus 17.5. The offsets are
        // fractional because PinDefinition takes non-integer coordinates here. A and Y sit at y
        // = 0 because a single-input gate has nothing to stack vertically; VCC and GND sit on the
        // top and bottom edges, as on every gate.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc04",
            Name = "Hex Inverter (74HC04)",
            Category = "Logic & ICs",
            SubCategory = "Logic Gates",
            Description = "Hex inverter NOT gate.",
            DefaultValue = "74HC04",
            Prefix = "U",
            Symbol = SymbolType.GateNot,
            Width = 35,
            Height = 30,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("A", "A", ElectricalType.Input, -17.5, 0),
                new PinDefinition("Y", "Y", ElectricalType.Output, 17.5, 0),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, 0, -15),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 15)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "mpn", "SN74HC04DR" }
            }
        });

        // Uses the same 40 by 40 layout as the other two-input gates, so one gate
        // symbol can be swapped for another without moving any wires.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc00",
            Name = "2-Input NAND Gate (74HC00)",
            Category = "Logic & ICs",
            SubCategory = "Logic Gates",
            Description = "Quad 2-input positive-NAND gate.",
            DefaultValue = "74HC00",
            Prefix = "U",
            Symbol = SymbolType.GateNand,
            Width = 40,
            Height = 40,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("A", "A", ElectricalType.Input, -20, -10),
                new PinDefinition("B", "B", ElectricalType.Input, -20, 10),
                new PinDefinition("Y", "Y", ElectricalType.Output, 20, 0),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, 0, -20),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 20)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "mpn", "SN74HC00DR" }
            }
        });

        // Repeats the shared two-input gate offsets, so A, B and Y land where they do on the AND,
        // OR, NAND and XOR entries; only the Symbol value and the part text differ. Y is the only
        // Output pin. The two PowerIn pins sit at the middle of the top and bottom edges, at y =
        // -20 and 20 for a Height of 40. This entry's defaults hold only "mpn", so reading
        // "package" or "vcc" through the dictionary indexer would throw KeyNotFoundException,
        // while TryGetValue would return false.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc02",
            Name = "2-Input NOR Gate (74HC02)",
            Category = "Logic & ICs",
            SubCategory = "Logic Gates",
            Description = "Quad 2-input positive-NOR gate.",
            DefaultValue = "74HC02",
            Prefix = "U",
            Symbol = SymbolType.GateNor,
            Width = 40,
            Height = 40,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("A", "A", ElectricalType.Input, -20, -10),
                new PinDefinition("B", "B", ElectricalType.Input, -20, 10),
                new PinDefinition("Y", "Y", ElectricalType.Output, 20, 0),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, 0, -20),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 20)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "mpn", "SN74HC02DR" }
            }
        });

        // Closes the "Logic Gates" group of six entries, the inverter included. The next entry
        // switches to SymbolType.GenericIc, a taller box with pins spread down both sides. The Id
        // follows the pattern used throughout: "std:" plus the lowercase part number. DefaultValue
        // keeps the upper-case part number "74HC86", and "mpn" holds the longer "SN74HC86DR".
        // These three strings are independent values, so editing one does not update the others.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc86",
            Name = "2-Input XOR Gate (74HC86)",
            Category = "Logic & ICs",
            SubCategory = "Logic Gates",
            Description = "Quad 2-input exclusive-OR gate.",
            DefaultValue = "74HC86",
            Prefix = "U",
            Symbol = SymbolType.GateXor,
            Width = 40,
            Height = 40,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("A", "A", ElectricalType.Input, -20, -10),
                new PinDefinition("B", "B", ElectricalType.Input, -20, 10),
                new PinDefinition("Y", "Y", ElectricalType.Output, 20, 0),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, 0, -20),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 20)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "mpn", "SN74HC86DR" }
            }
        });

        // --- Flip-Flops & Registers ---
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc74",
            Name = "Dual D Flip-Flop (74HC74)",
            Category = "Logic & ICs",
            SubCategory = "Flip-Flops & Registers",
            Description = "Dual positive-edge-triggered D-type flip-flop with clear and preset.",
            DefaultValue = "74HC74",
            Prefix = "U",
            Symbol = SymbolType.GenericIc,
            Width = 60,
            Height = 160,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("PRE", "PRE", ElectricalType.Input, -30, -65),
                new PinDefinition("D", "D", ElectricalType.Input, -30, -50),
                new PinDefinition("CLK", "CLK", ElectricalType.Input, -30, -35),
                new PinDefinition("CLR", "CLR", ElectricalType.Input, -30, -20),
                new PinDefinition("Q", "Q", ElectricalType.Output, 30, -50),
                new PinDefinition("QBAR", "QBAR", ElectricalType.Output, 30, -35),
                new PinDefinition("PRE2", "2PRE", ElectricalType.Input, -30, 20),
                new PinDefinition("D2", "2D", ElectricalType.Input, -30, 35),
                new PinDefinition("CLK2", "2CLK", ElectricalType.Input, -30, 50),
                new PinDefinition("CLR2", "2CLR", ElectricalType.Input, -30, 65),
                new PinDefinition("Q2", "2Q", ElectricalType.Output, 30, 35),
                new PinDefinition("QBAR2", "2QBAR", ElectricalType.Output, 30, 50),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, 0, -80),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 80)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "mpn", "SN74HC74DR" }
            }
        });

        // --- Counters & Dividers ---
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc161",
            Name = "4-Bit Binary Counter (74HC161)",
            Category = "Logic & ICs",
            SubCategory = "Counters & Dividers",
            Description = "Synchronous 4-bit binary counter with asynchronous clear.",
            DefaultValue = "74HC161",
            Prefix = "U",
            Symbol = SymbolType.GenericIc,
            Width = 70,
            Height = 140,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("CLR", "CLR", ElectricalType.Input, -35, -60),
                new PinDefinition("CLK", "CLK", ElectricalType.Input, -35, -45),
                new PinDefinition("LOAD", "LOAD", ElectricalType.Input, -35, -30),
                new PinDefinition("EN", "ENP", ElectricalType.Input, -35, -15),
                new PinDefinition("ENT", "ENT", ElectricalType.Input, -35, 0),
                new PinDefinition("D0", "A", ElectricalType.Input, -35, 15),
                new PinDefinition("D1", "B", ElectricalType.Input, -35, 30),
                new PinDefinition("D2", "C", ElectricalType.Input, -35, 45),
                new PinDefinition("D3", "D", ElectricalType.Input, -35, 60),
                new PinDefinition("Q0", "Q0", ElectricalType.Output, 35, 15),
                new PinDefinition("Q1", "Q1", ElectricalType.Output, 35, 30),
                new PinDefinition("Q2", "Q2", ElectricalType.Output, 35, 45),
                new PinDefinition("Q3", "Q3", ElectricalType.Output, 35, 60),
                new PinDefinition("RCO", "RCO", ElectricalType.Output, 35, -30),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, 0, -70),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 70)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "mpn", "SN74HC161DR" }
            }
        });

        // --- Shift Registers ---
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc595",
            Name = "8-Bit Shift Register (74HC595)",
            Category = "Logic & ICs",
            SubCategory = "Flip-Flops & Registers",
            Description = "8-bit serial-in, parallel-out shift register with output latches.",
            DefaultValue = "74HC595",
            Prefix = "U",
            Symbol = SymbolType.ShiftRegister,
            Width = 70,
            Height = 110,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("SER_IN", "SER", ElectricalType.Input, -35, -30),
                new PinDefinition("CLK", "SRCLK", ElectricalType.Input, -35, -10),
                new PinDefinition("CLR", "SRCLR", ElectricalType.Input, -35, 10),
                new PinDefinition("RCLK", "RCLK", ElectricalType.Input, -35, 30),
                new PinDefinition("OE", "OE", ElectricalType.Input, -35, 50),
                new PinDefinition("Q0", "QA", ElectricalType.Output, 35, -35),
                new PinDefinition("Q1", "QB", ElectricalType.Output, 35, -25),
                new PinDefinition("Q2", "QC", ElectricalType.Output, 35, -15),
                new PinDefinition("Q3", "QD", ElectricalType.Output, 35, -5),
                new PinDefinition("Q4", "QE", ElectricalType.Output, 35, 5),
                new PinDefinition("Q5", "QF", ElectricalType.Output, 35, 15),
                new PinDefinition("Q6", "QG", ElectricalType.Output, 35, 25),
                new PinDefinition("Q7", "QH", ElectricalType.Output, 35, 35),
                new PinDefinition("SER_OUT", "QH'", ElectricalType.Output, 35, 50),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, 0, -55),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 55)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "mpn", "SN74HC595DR" }
            }
        });

        // --- Multiplexers & Decoders ---
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc157",
            Name = "2-to-1 Multiplexer (74HC157)",
            Category = "Logic & ICs",
            SubCategory = "Multiplexers & Decoders",
            Description = "Quad 2-line to 1-line data selector / multiplexer.",
            DefaultValue = "74HC157",
            Prefix = "U",
            Symbol = SymbolType.GenericIc,
            Width = 60,
            Height = 60,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("S0", "S", ElectricalType.Input, -30, -20),
                new PinDefinition("D0", "1A", ElectricalType.Input, -30, 0),
                new PinDefinition("D1", "1B", ElectricalType.Input, -30, 20),
                new PinDefinition("EN", "G", ElectricalType.Input, 0, -30),
                new PinDefinition("Y", "1Y", ElectricalType.Output, 30, 0),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, 30, -20),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 30)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "mpn", "SN74HC157DR" }
            }
        });

        // The eight outputs Y0 to Y7 are spaced 10 apart vertically from -35 to 35, as the
        // 74HC595's are; the select inputs A to C and the enables G1 (EN), G2A and G2B sit on the
        // left. The Name and Description text are separate from this pin list, so changing either
        // does not change what the schematic can connect to.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc138",
            Name = "3-to-8 Decoder / Demux (74HC138)",
            Category = "Logic & ICs",
            SubCategory = "Multiplexers & Decoders",
            Description = "3-line to 8-line inverting decoder/demultiplexer.",
            DefaultValue = "74HC138",
            Prefix = "U",
            Symbol = SymbolType.GenericIc,
            Width = 60,
            Height = 90,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("A", "A", ElectricalType.Input, -30, -35),
                new PinDefinition("B", "B", ElectricalType.Input, -30, -25),
                new PinDefinition("C", "C", ElectricalType.Input, -30, -15),
                new PinDefinition("EN", "G1", ElectricalType.Input, -30, 5),
                new PinDefinition("G2A", "G2A", ElectricalType.Input, -30, 15),
                new PinDefinition("G2B", "G2B", ElectricalType.Input, -30, 25),
                new PinDefinition("Y0", "Y0", ElectricalType.Output, 30, -35),
                new PinDefinition("Y1", "Y1", ElectricalType.Output, 30, -25),
                new PinDefinition("Y2", "Y2", ElectricalType.Output, 30, -15),
                new PinDefinition("Y3", "Y3", ElectricalType.Output, 30, -5),
                new PinDefinition("Y4", "Y4", ElectricalType.Output, 30, 5),
                new PinDefinition("Y5", "Y5", ElectricalType.Output, 30, 15),
                new PinDefinition("Y6", "Y6", ElectricalType.Output, 30, 25),
                new PinDefinition("Y7", "Y7", ElectricalType.Output, 30, 35),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, 0, -45),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 45)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "mpn", "SN74HC138DR" }
            }
        });

        // --- Timers & Oscillators ---
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:555_timer",
            Name = "555 Precision Timer",
            Category = "Logic & ICs",
            SubCategory = "Timers & Oscillators",
            Description = "Industry-standard precision monolithic timing circuit.",
            DefaultValue = "NE555",
            Prefix = "U",
            Symbol = SymbolType.Timer555,
            Width = 60,
            Height = 80,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("1", "GND", ElectricalType.PowerIn, -30, -30),
                new PinDefinition("2", "TRIG", ElectricalType.Input, -30, -10),
                new PinDefinition("3", "OUT", ElectricalType.Output, 30, -10),
                new PinDefinition("4", "RESET", ElectricalType.Input, -30, 10),
                new PinDefinition("5", "CTRL", ElectricalType.Input, 30, 10),
                new PinDefinition("6", "THRES", ElectricalType.Input, -30, 30),
                new PinDefinition("7", "DISCH", ElectricalType.Passive, 30, 30),
                new PinDefinition("8", "VCC", ElectricalType.PowerIn, 30, -30)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "package", "DIP-8" },
                { "mpn", "NE555P" },
                { "unitPrice", 0.35 }
            }
        });

        // --- Operational Amplifiers ---
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:lm358",
            Name = "LM358 Dual Op-Amp",
            Category = "Logic & ICs",
            SubCategory = "Operational Amplifiers",
            Description = "Low-power dual operational amplifier.",
            DefaultValue = "LM358",
            Prefix = "U",
            Symbol = SymbolType.OpAmp,
            Width = 40,
            Height = 40,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("IN+", "+", ElectricalType.Input, -20, -10),
                new PinDefinition("IN-", "-", ElectricalType.Input, -20, 10),
                new PinDefinition("OUT", "OUT", ElectricalType.Output, 20, 0),
                new PinDefinition("V+", "V+", ElectricalType.PowerIn, 0, -20),
                new PinDefinition("V-", "V-", ElectricalType.PowerIn, 0, 20)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "gainBandwidth", "1MHz" },
                { "package", "SOIC-8" },
                { "mpn", "LM358DR" }
            }
        });

        // --- Linear Regulators ---
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:lm7805",
            Name = "LM7805 (+5V Regulator)",
            Category = "Logic & ICs",
            SubCategory = "Linear Regulators",
            Description = "3-terminal 1.5A positive voltage regulator delivering clean 5V output.",
            DefaultValue = "+5V 1.5A",
            Prefix = "U",
            Symbol = SymbolType.VoltageRegulator,
            Width = 50,
            Height = 30,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("IN", "IN", ElectricalType.PowerIn, -25, 0),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 15),
                new PinDefinition("OUT", "OUT", ElectricalType.PowerOut, 25, 0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "package", "TO-220" },
                { "mpn", "LM7805CT" }
            }
        });
    }

    /// <summary>
    /// Adds seven definitions under Category "Displays &amp; Sensors", split by SubCategory into
    /// "Displays" and "Sensors"; the LoRa and IR transceivers are filed as "Sensors". The
    /// seven-segment display is added after the MPU6050, so in insertion order the displays are not
    /// contiguous. Prefixes vary by kind (LCD, DISP, U, GPS, RF, IR). The LCD's eight pins all sit
    /// on its bottom edge at y = 30, stepping 15 from x = -50 to 55 within the ±60 span of Width
    /// 120. The LCD, OLED and MPU6050 entries have no "mpn" key, so code reading part numbers here
    /// needs a missing-key path.
    /// </summary>
    private static void SeedDisplaysAndSensors()
    {
        // --- Displays ---
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:lcd_16x2",
            Name = "16x2 Character LCD (HD44780)",
            Category = "Displays & Sensors",
            SubCategory = "Displays",
            Description = "Standard alphanumeric dot matrix liquid crystal display with HD44780 controller.",
            DefaultValue = "16x2 LCD",
            Prefix = "LCD",
            Symbol = SymbolType.DisplayLcd16x2,
            Width = 120,
            Height = 60,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("VSS", "VSS", ElectricalType.PowerIn, -50, 30),
                new PinDefinition("VDD", "VDD", ElectricalType.PowerIn, -35, 30),
                new PinDefinition("RS", "RS", ElectricalType.Input, -20, 30),
                new PinDefinition("EN", "EN", ElectricalType.Input, -5, 30),
                new PinDefinition("D4", "D4", ElectricalType.Bidirectional, 10, 30),
                new PinDefinition("D5", "D5", ElectricalType.Bidirectional, 25, 30),
                new PinDefinition("D6", "D6", ElectricalType.Bidirectional, 40, 30),
                new PinDefinition("D7", "D7", ElectricalType.Bidirectional, 55, 30)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "backlight", "Blue/White" },
                { "interface", "4-bit parallel" }
            }
        });

        // All four pins sit on the top edge at y = -30, half of the 60 Height. They are spaced 20
        // apart from x = -30 to 30, inside the ±40 span given by Width 80. SCL is typed Input and
        // SDA Bidirectional, the same as on the MPU6050 entry that follows. "i2cAddress" is stored
        // as the text "0x3C", not a number, so code that needs a numeric address must parse it as
        // hexadecimal. The "resolution" string repeats the DefaultValue text but is a separate
        // value and does not follow edits to it.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:oled_ssd1306",
            Name = "0.96\" I2C OLED (SSD1306)",
            Category = "Displays & Sensors",
            SubCategory = "Displays",
            Description = "128x64 monochrome organic LED display module with I2C interface.",
            DefaultValue = "128x64 OLED",
            Prefix = "DISP",
            Symbol = SymbolType.DisplayOled128x64,
            Width = 80,
            Height = 60,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -30, -30),
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -10, -30),
                new PinDefinition("SCL", "SCL", ElectricalType.Input, 10, -30),
                new PinDefinition("SDA", "SDA", ElectricalType.Bidirectional, 30, -30)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "i2cAddress", "0x3C" },
                { "resolution", "128x64" }
            }
        });

        // --- Sensors ---
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:mpu6050",
            Name = "MPU6050 6-DOF IMU",
            Category = "Displays & Sensors",
            SubCategory = "Sensors",
            Description = "3-axis gyroscope and 3-axis accelerometer motion tracking sensor.",
            DefaultValue = "MPU6050",
            Prefix = "U",
            Symbol = SymbolType.SensorMpu6050,
            Width = 60,
            Height = 70,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -30, -25),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -30, -10),
                new PinDefinition("SCL", "SCL", ElectricalType.Input, -30, 5),
                new PinDefinition("SDA", "SDA", ElectricalType.Bidirectional, -30, 20),
                new PinDefinition("INT", "INT", ElectricalType.Output, 30, 20)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "i2cAddress", "0x68" },
                { "pitch", 0.0 },
                { "roll", 0.0 },
                { "yaw", 0.0 }
            }
        });

        // The segment pins go round the symbol. A, B and C run left to right along the top edge at
        // y = -35, and D, E and F run right to left along the bottom at y = 35. G sits on the left
        // edge at x = -25, and DP and COM sit on the right at x = 25; those edges are half of
        // Width 50 and Height 70. The nine pins are fixed, so raising "digitCount" adds no pins.
        // "isCommonCathode" is a boxed bool and "digitCount" a boxed int, so unboxing either as
        // another type, such as (long) on the int, throws InvalidCastException.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:seven_segment",
            Name = "7-Segment LED Display",
            Category = "Displays & Sensors",
            SubCategory = "Displays",
            Description = "1-digit / multi-digit 7-segment display with decimal point.",
            DefaultValue = "7-SEG",
            Prefix = "DISP",
            Symbol = SymbolType.Display7Segment,
            Width = 50,
            Height = 70,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("A", "A", ElectricalType.Input, -15, -35),
                new PinDefinition("B", "B", ElectricalType.Input, 0, -35),
                new PinDefinition("C", "C", ElectricalType.Input, 15, -35),
                new PinDefinition("D", "D", ElectricalType.Input, 15, 35),
                new PinDefinition("E", "E", ElectricalType.Input, 0, 35),
                new PinDefinition("F", "F", ElectricalType.Input, -15, 35),
                new PinDefinition("G", "G", ElectricalType.Input, -25, 0),
                new PinDefinition("DP", "DP", ElectricalType.Input, 25, 20),
                new PinDefinition("COM", "COM", ElectricalType.PowerIn, 25, -20)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "isCommonCathode", true },
                { "digitCount", 1 },
                { "mpn", "5161AS" }
            }
        });

        _catalog.Add(new ComponentDefinition
        {
            Id = "std:neo6m_gps",
            Name = "NEO-6M GPS Receiver",
            Category = "Displays & Sensors",
            SubCategory = "Sensors",
            Description = "u-blox NEO-6M GNSS positioning receiver module outputting NMEA 0183 sentences over UART.",
            DefaultValue = "NEO-6M",
            Prefix = "GPS",
            Symbol = SymbolType.SensorGpsNeo6m,
            Width = 70,
            Height = 70,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -35, -20),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -35, 0),
                new PinDefinition("TX", "TX", ElectricalType.Output, -35, 20),
                new PinDefinition("RX", "RX", ElectricalType.Input, 35, -10),
                new PinDefinition("PPS", "PPS", ElectricalType.Output, 35, 10)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "latitude", 37.7749 },
                { "longitude", -122.4194 },
                { "baudRate", 9600 },
                { "mpn", "NEO-6M-0-001" }
            }
        });

        // Two supply pins and three inputs run down the left edge at x = -35, from y = -30 to 30
        // in steps of 15. MISO, DIO0 and RST sit on the right at y = -15, 0 and 15, all inside the
        // ±40 span of Height 80. "frequencyHz" is a boxed double 915000000.0. The value would also
        // fit an int, being below 2,147,483,647, but it must still be unboxed as double.
        // "bandwidthKhz" is a double, while "spreadingFactor" is a boxed int 7. The "915M" in
        // DefaultValue is plain text and does not track frequencyHz.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:lora_sx1276",
            Name = "SX1276 / RFM95W LoRa Transceiver",
            Category = "Displays & Sensors",
            SubCategory = "Sensors",
            Description = "Semtech SX1276 long-range spread spectrum RF transceiver with SPI bus interface.",
            DefaultValue = "SX1276 915M",
            Prefix = "RF",
            Symbol = SymbolType.TransceiverLoraSx1276,
            Width = 70,
            Height = 80,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("3V3", "3V3", ElectricalType.PowerIn, -35, -30),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -35, -15),
                new PinDefinition("NSS", "NSS", ElectricalType.Input, -35, 0),
                new PinDefinition("SCK", "SCK", ElectricalType.Input, -35, 15),
                new PinDefinition("MOSI", "MOSI", ElectricalType.Input, -35, 30),
                new PinDefinition("MISO", "MISO", ElectricalType.Output, 35, -15),
                new PinDefinition("DIO0", "DIO0", ElectricalType.Output, 35, 0),
                new PinDefinition("RST", "RST", ElectricalType.Input, 35, 15)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "frequencyHz", 915000000.0 },
                { "bandwidthKhz", 125.0 },
                { "spreadingFactor", 7 },
                { "mpn", "RFM95W-915S2" }
            }
        });

        // VCC, GND and IN share the left edge at x = -25 (half of Width 50), at y = -15, 0 and 15.
        // OUT sits alone on the right at y = 0. IN is listed after OUT, so list order does not
        // follow position on the symbol. DefaultValue and "mpn" both hold "TSOP38238" but are
        // separate strings, so changing one leaves the other as it was. "carrierFrequencyHz" is a
        // boxed double 38000.0 and "protocol" is a string, so reading this entry needs both
        // numeric and text handling, as the LoRa entry does.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:ir_transceiver",
            Name = "38kHz IR Receiver & Emitter",
            Category = "Displays & Sensors",
            SubCategory = "Sensors",
            Description = "Infrared remote control receiver and emitter module with 38kHz carrier demodulation.",
            DefaultValue = "TSOP38238",
            Prefix = "IR",
            Symbol = SymbolType.IrTransceiver,
            Width = 50,
            Height = 50,
            Pins = new List<PinDefinition>
            {
                new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -25, -15),
                new PinDefinition("GND", "GND", ElectricalType.PowerIn, -25, 0),
                new PinDefinition("OUT", "OUT", ElectricalType.Output, 25, 0),
                new PinDefinition("IN", "IN", ElectricalType.Input, -25, 15)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                { "carrierFrequencyHz", 38000.0 },
                { "protocol", "NEC" },
                { "mpn", "TSOP38238" }
            }
        });
    }
}
