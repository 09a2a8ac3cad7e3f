/*
 * Builds catalog definitions for two AVR chips, the 100-pin ATmega2560 and the ATmega32U4, and for
 * the Mega 2560 and Leonardo boards. Each definition lists pins with an electrical type and a
 * position on a two-column symbol: x is a fixed negative offset on the left and positive on the
 * right, and y steps 15 per pin down each column. DigitalLabel turns the board pin ids into the
 * short labels shown on the symbol. AddOrUpdateComponent puts a definition into the shared
 * catalog, replacing any entry whose id matches.
 */
using System;
using System.Collections.Generic;
using Bastion.Core.Models;

namespace Bastion.Core.Library;

public static partial class StandardLibraryCatalog
{
    /// <summary>
    /// Works in two passes: pins are first sorted into side lists without positions, then copied
    /// with their coordinates, so a column's y depends only on the pin's index within that side.
    /// </summary>
    private static ComponentDefinition MegaChipDefinition()
    {
        var left = new List<PinDefinition>();
        var right = new List<PinDefinition>();

        // Reset, power and clock pins are added before the port loop, so they head the left column
        // above the port pins.
        left.Add(new PinDefinition("RESET", "RESET", ElectricalType.Input));
        left.Add(new PinDefinition("VCC", "VCC", ElectricalType.PowerIn));
        left.Add(new PinDefinition("GND", "GND", ElectricalType.PowerIn));
        left.Add(new PinDefinition("AVCC", "AVCC", ElectricalType.PowerIn));
        left.Add(new PinDefinition("AREF", "AREF", ElectricalType.PowerIn));
        left.Add(new PinDefinition("XTAL1", "XTAL1", ElectricalType.Input));
        left.Add(new PinDefinition("XTAL2", "XTAL2", ElectricalType.Output));

        foreach (var (port, num, label) in MegaPortPins)
        {
            // With port "PB", num 3 and an empty label, id and name are both "PB3". With label "L"
            // the id becomes "PB3_L" and the name "PB3 (L)".
            var id = label.Length > 0 ? $"{port}{num}_{label}" : $"{port}{num}";
            var name = label.Length > 0 ? $"{port}{num} ({label})" : $"{port}{num}";
            var pin = new PinDefinition(id, name, ElectricalType.Bidirectional);
            (port == "PA" || port == "PB" || port == "PC" || port == "PD" || port == "PE" ? left : right).Add(pin);
        }

        // 100-pin TQFP: pins on all four sides, but each simulated component is a two-sided
        // block, so the four sides are merged — PA/PB/PC/PD/PE down the left, everything
        // else down the right.
        var pins = new List<PinDefinition>();
        // Each side restarts at y = -350 and steps 15, so i = 0 gives -350 and i = 4 gives -290.
        // The x offset of ±65 is half the 130 Width.
        for (var i = 0; i < left.Count; i++)
            pins.Add(new PinDefinition(left[i].PinId, left[i].Name, left[i].ElectricalType, -65, -350 + 15 * i));
        for (var i = 0; i < right.Count; i++)
            pins.Add(new PinDefinition(right[i].PinId, right[i].Name, right[i].ElectricalType, 65, -350 + 15 * i));

        return new ComponentDefinition
        {
            Id = "std:atmega2560",
            Name = "ATmega2560 (100-pin TQFP)",
            Category = "Microcontrollers",
            SubCategory = "AVR 8-bit",
            Description = "High-density 8-bit AVR MCU: 256 KB flash, 8 KB SRAM, 4 KB EEPROM, 86 I/O pins, 4 USARTs, 6 timers, 16 ADC channels. Runs Intel HEX firmware (machine code) or sketches.",
            DefaultValue = "ATmega2560",
            Prefix = "U",
            Symbol = SymbolType.GenericIc,
            Width = 130,
            Height = 740,
            Pins = pins,
            DefaultParameters = new Dictionary<string, object>
            {
                ["clockHz"] = 16_000_000,
                ["flashBytes"] = 262144,
                ["ramBytes"] = 8192
            }
        };
    }

    // USB port pins (VBUS, D-, D+, UGND, UVCC, UCAP) lead the left-hand side,
    // followed by reset, power and clock pins.
    private static ComponentDefinition Atmega32u4ChipDefinition()
    {
        // The two y counters both start at -170 and advance independently, so the first left pin
        // and the first right pin line up. The x offset of ±47 is about half the 95 Width.
        var left = new List<PinDefinition>();
        var right = new List<PinDefinition>();
        int yl = -170, yr = -170;
        void L(string id, string label, ElectricalType t)
        {
            left.Add(new PinDefinition(id, label, t, -47, yl));
            yl += 15;
        }
        void R(string id, string label, ElectricalType t)
        {
            right.Add(new PinDefinition(id, label, t, 47, yr));
            yr += 15;
        }

        // These 13 left pins span y = -170 to y = 10.
        L("VBUS", "VBUS", ElectricalType.PowerIn);
        L("D_MINUS", "D-", ElectricalType.Bidirectional);
        L("D_PLUS", "D+", ElectricalType.Bidirectional);
        L("UGND", "UGND", ElectricalType.PowerIn);
        L("UVCC", "UVCC", ElectricalType.PowerIn);
        L("UCAP", "UCAP", ElectricalType.Passive);
        L("RESET", "RESET", ElectricalType.Input);
        L("VCC", "VCC", ElectricalType.PowerIn);
        L("GND", "GND", ElectricalType.PowerIn);
        L("AVCC", "AVCC", ElectricalType.PowerIn);
        L("AREF", "AREF", ElectricalType.Input);
        L("XTAL1", "XTAL1", ElectricalType.Input);
        L("XTAL2", "XTAL2", ElectricalType.Output);

        // Port B, C, D, E and F I/O pins down the right-hand side.
        foreach (var id in new[] { "PB0_SS", "PB1_SCK", "PB2_MOSI", "PB3_MISO", "PB4_ADC11", "PB5_ADC12",
            "PB6_ADC13", "PB7_OC0A", "PC6_OC3A", "PC7_ICP3", "PD0_SCL", "PD1_SDA", "PD2_RXD1", "PD3_TXD1",
            "PD4_ADC8", "PD5_XCK1", "PD6_ADC9", "PD7_ADC10", "PE2_HWB", "PE6_AIN0", "PF0_ADC0", "PF1_ADC1",
            "PF4_ADC4", "PF5_ADC5", "PF6_ADC6", "PF7_ADC7" })
            R(id, id.Replace('_', '/'), ElectricalType.Bidirectional);

        // Appending the right list to the left reuses the left list as the final Pins, so it holds
        // the left column first and then the right. The 26 right pins end at y = 205, inside the
        // ±210 of the 420 Height. Each right label swaps '_' for '/', so "PB0_SS" shows as
        // "PB0/SS".
        left.AddRange(right);
        return new ComponentDefinition
        {
            Id = "std:atmega32u4",
            Name = "ATmega32U4 (USB Leonardo)",
            Category = "Microcontrollers",
            SubCategory = "AVR 8-bit",
            Description = "8-bit AVR microcontroller with a full-speed USB 2.0 device controller: 32 KB flash, 2.5 KB SRAM, 26 I/O pins, Timer/Counter 0, 1, 3 and the 10-bit high-speed Timer 4, USART1, SPI, TWI, 12-channel ADC. Runs Intel HEX firmware (machine code) or sketches; the USB port is connected to a virtual host.",
            DefaultValue = "ATmega32U4",
            Prefix = "U",
            Symbol = SymbolType.GenericIc,
            Width = 95,
            Height = 420,
            Pins = left,
            DefaultParameters = new Dictionary<string, object>
            {
                ["clockHz"] = 16_000_000,
                ["flashBytes"] = 32768,
                ["ramBytes"] = 2560
            }
        };
    }

    // Arduino Leonardo: native-USB board — 20 digital pins (7 PWM), 12 analog inputs, UART, SPI, I2C.
    private static ComponentDefinition LeonardoBoardDefinition()
    {
        var pins = new List<PinDefinition>();
        // One y counter is shared by both sides. It steps 15 per pin from -140, so the 16 left
        // pins end at y = 85, within the 280-high body.
        int y = -140;
        // L and R differ only in x (-65 or 65). Both advance the same y, which is why the reset
        // further down is needed.
        void L(string id, string label, ElectricalType t)
        {
            pins.Add(new PinDefinition(id, label, t, -65, y));
            y += 15;
        }
        void R(string id, string label, ElectricalType t)
        {
            pins.Add(new PinDefinition(id, label, t, 65, y));
            y += 15;
        }

        L("IOREF", "IOREF", ElectricalType.PowerOut);
        L("RESET", "RESET", ElectricalType.Input);
        L("3V3", "3V3", ElectricalType.PowerOut);
        L("5V", "5V", ElectricalType.PowerOut);
        L("GND", "GND", ElectricalType.PowerOut);
        // The two ground pins keep distinct ids so each can be wired separately, while both
        // display the label "GND".
        L("GND2", "GND", ElectricalType.PowerOut);
        L("VIN", "VIN", ElectricalType.PowerIn);
        // The id keeps the chip port pin after the analog name, but the label shows only the A
        // number.
        L("A0_PF7", "A0", ElectricalType.Bidirectional);
        L("A1_PF6", "A1", ElectricalType.Bidirectional);
        L("A2_PF5", "A2", ElectricalType.Bidirectional);
        L("A3_PF4", "A3", ElectricalType.Bidirectional);
        L("A4_PF1", "A4", ElectricalType.Bidirectional);
        L("A5_PF0", "A5", ElectricalType.Bidirectional);
        L("D14_MISO_PB3", "D14/MISO", ElectricalType.Bidirectional);
        L("D15_SCK_PB1", "D15/SCK", ElectricalType.Bidirectional);
        L("D16_MOSI_PB2", "D16/MOSI", ElectricalType.Bidirectional);

        // Both columns share one y counter, so it is reset here to start the right column at the
        // top. Without the reset the right pins would continue below the left column's last pin at
        // y = 85.
        y = -140;
        // DigitalLabel turns "D0_RX_PD2" into "D0/RX", "D5_PWM_PC6" into "D5~" and "D13_LED_PC7"
        // into "D13".
        foreach (var id in new[] { "D0_RX_PD2", "D1_TX_PD3", "D2_SDA_PD1", "D3_SCL_PD0", "D4_PD4",
            "D5_PWM_PC6", "D6_PWM_PD7", "D7_PE6", "D8_PB4", "D9_PWM_PB5", "D10_PWM_PB6",
            "D11_PWM_PB7", "D12_PD6", "D13_LED_PC7" })
            R(id, DigitalLabel(id), ElectricalType.Bidirectional);
        // AREF follows D13 as the 15th right-hand pin, at y = 70.
        R("AREF", "AREF", ElectricalType.Input);

        return new ComponentDefinition
        {
            Id = "std:arduino_leonardo",
            Name = "Arduino Leonardo (ATmega32U4)",
            Category = "Microcontrollers",
            SubCategory = "Development Boards",
            Description = "Arduino Leonardo board: ATmega32U4 with native USB (a USB serial port, keyboard or mouse), 20 digital I/O pins (7 PWM), 12 analog inputs, UART, SPI, I2C. Runs Intel HEX firmware (machine code) on the ATmega32U4 model or sketches.",
            DefaultValue = "Leonardo",
            Prefix = "MCU",
            Symbol = SymbolType.McuArduinoUno,
            Width = 130,
            Height = 280,
            Pins = pins,
            DefaultParameters = new Dictionary<string, object>
            {
                ["clockHz"] = 16_000_000,
                ["flashBytes"] = 32768,
                ["ramBytes"] = 2560
            }
        };
    }

    private static ComponentDefinition MegaBoardDefinition()
    {
        // Each entry's array index equals its D number: digital[14] is D14 and digital[53] is D53.
        // The index ranges in the loops below rely on this order.
        var digital = new[]
        {
            "D0_RX0_PE0", "D1_TX0_PE1", "D2_PWM_PE4", "D3_PWM_PE5", "D4_PWM_PG5", "D5_PWM_PE3", "D6_PWM_PH3",
            "D7_PWM_PH4", "D8_PWM_PH5", "D9_PWM_PH6", "D10_PWM_PB4", "D11_PWM_PB5", "D12_PWM_PB6", "D13_LED_PB7",
            "D14_TX3_PJ1", "D15_RX3_PJ0", "D16_TX2_PH1", "D17_RX2_PH0", "D18_TX1_PD3", "D19_RX1_PD2",
            "D20_SDA_PD1", "D21_SCL_PD0", "D22_PA0", "D23_PA1", "D24_PA2", "D25_PA3", "D26_PA4", "D27_PA5",
            "D28_PA6", "D29_PA7", "D30_PC7", "D31_PC6", "D32_PC5", "D33_PC4", "D34_PC3", "D35_PC2", "D36_PC1",
            "D37_PC0", "D38_PD7", "D39_PG2", "D40_PG1", "D41_PG0", "D42_PL7", "D43_PL6", "D44_PL5", "D45_PL4",
            "D46_PL3", "D47_PL2", "D48_PL1", "D49_PL0", "D50_MISO_PB3", "D51_MOSI_PB2", "D52_SCK_PB1", "D53_SS_PB0"
        };

        var pins = new List<PinDefinition>();
        // One y counter serves both columns, starting at -350 to match the top of the 740-high
        // body.
        int y = -350;
        void Left(string id, string label, ElectricalType type)
        {
            pins.Add(new PinDefinition(id, label, type, -65, y));
            y += 15;
        }
        void Right(string id, string label, ElectricalType type)
        {
            pins.Add(new PinDefinition(id, label, type, 65, y));
            y += 15;
        }

        Left("IOREF", "IOREF", ElectricalType.PowerOut);
        Left("RESET", "RESET", ElectricalType.Input);
        Left("3V3", "3V3", ElectricalType.PowerOut);
        Left("5V", "5V", ElectricalType.PowerOut);
        Left("GND", "GND", ElectricalType.PowerOut);
        Left("GND2", "GND", ElectricalType.PowerOut);
        Left("VIN", "VIN", ElectricalType.PowerIn);
        // Indices 0 to 7 map to port F and 8 to 15 to port K, taking i % 8 as the bit. For
        // example, i = 3 gives "A3_PF3" and i = 10 gives "A10_PK2".
        for (var i = 0; i < 16; i++)
            Left($"A{i}_P{(i < 8 ? "F" : "K")}{i % 8}", $"A{i}", ElectricalType.Bidirectional);

        // D14-D21 (serial ports, I2C) continue the left-hand column; D0-D13, AREF, GND and
        // D22-D53 go down the right-hand side.
        for (int i = 14; i <= 21; i++)
            Left(digital[i], DigitalLabel(digital[i]), ElectricalType.Bidirectional);
        // The left column ends with 31 pins (7 power, 16 analog, 8 digital), the last at y = 100.
        // The reset starts the right column back at the top instead of below y = 100.
        y = -350;
        for (int i = 0; i <= 13; i++)
            Right(digital[i], DigitalLabel(digital[i]), ElectricalType.Bidirectional);
        // AREF and a third ground sit between D13 and D22 in the right column.
        Right("AREF", "AREF", ElectricalType.Input);
        Right("GND3", "GND", ElectricalType.PowerOut);
        // D22 to D53 bring the right column to 48 pins, ending at y = 355, inside the ±370 of the
        // 740 Height.
        for (int i = 22; i <= 53; i++)
            Right(digital[i], DigitalLabel(digital[i]), ElectricalType.Bidirectional);

        return new ComponentDefinition
        {
            Id = "std:arduino_mega",
            Name = "Arduino Mega 2560 R3",
            Category = "Microcontrollers",
            SubCategory = "Development Boards",
            Description = "Arduino Mega 2560 board: 54 digital I/O pins (15 PWM), 16 analog inputs, 4 UARTs, SPI, I2C. Runs Intel HEX firmware (machine code) on the ATmega2560 model or sketches.",
            DefaultValue = "Mega 2560",
            Prefix = "MCU",
            Symbol = SymbolType.McuArduinoUno,
            Width = 130,
            Height = 740,
            Pins = pins,
            DefaultParameters = new Dictionary<string, object>
            {
                ["clockHz"] = 16_000_000,
                ["flashBytes"] = 262144,
                ["ramBytes"] = 8192
            }
        };
    }

    /// <summary>
    /// Splits the id at '_'. The first part minus its leading letter gives the number. A middle
    /// part becomes a "/name" suffix only when there are at least three parts and it is not PWM or
    /// LED. PWM instead appends "~". For example, "D14_TX3_PJ1" gives "D14/TX3", "D2_PWM_PE4" gives
    /// "D2~" and "D22_PA0" gives "D22". The first part must be non-empty, or Substring(1) throws.
    /// </summary>
    private static string DigitalLabel(string id)
    {
        var parts = id.Split('_');
        var num = parts[0].Substring(1);
        var mode = parts.Length > 2 && parts[1] != "PWM" && parts[1] != "LED" ? "/" + parts[1] : "";
        return $"D{num}{mode}{(parts.Length > 1 && parts[1] == "PWM" ? "~" : "")}";
    }

    /// <summary>
    /// Finds the first catalog entry whose Id matches ignoring case and replaces it in place,
    /// keeping its position. If none matches, the definition is appended. When two entries differ
    /// only by case, only the first is replaced.
    /// </summary>
    private static void AddOrUpdateComponent(ComponentDefinition def)
    {
        var existing = _catalog.FindIndex(c => c.Id.Equals(def.Id, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0)
            _catalog[existing] = def;
        else
            _catalog.Add(def);
    }
}
