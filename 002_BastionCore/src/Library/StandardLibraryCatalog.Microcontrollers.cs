/*
 * Builds the microcontroller and development-board part definitions and appends each one, in a
 * fixed order, to the shared `_catalog` collection. Most entries are written out inline as
 * `ComponentDefinition` objects. Each has a `std:` Id, category and subcategory strings, a symbol,
 * a body `Width` and `Height`, a pin list and a `DefaultParameters` dictionary. Some entries come
 * from helper calls such as `Stm32F4Definition` or `MegaBoardDefinition`, and their results are
 * added the same way. In the pin lists, each `PinDefinition` carries an Id, a label, an
 * `ElectricalType` and an x / y offset. Left-column pins use a negative x and right-column pins a
 * positive x. Rows mostly step by 15 along y: the Uno, with `Width` 100, has its pins at x = -50
 * and x = 50, and its rows run from y = -105 in steps of 15.
 */
#nullable disable
using System.Collections.Generic;
using Bastion.Core.Models;

namespace Bastion.Core.Library
{
    public static partial class StandardLibraryCatalog
    {
        /// <summary>
        /// Adds every microcontroller entry to `_catalog` in the order written, and that order is
        /// the order they appear in the collection. Pin Ids are kept distinct within one part while
        /// labels may repeat: the ATmega328P DIP has two pins labelled GND with the Ids GND1 and
        /// GND2, and the Milk-V Duo uses GND1 to GND9. The `DefaultParameters` values are boxed
        /// ints or strings, and switches like `diskReadOnly` are stored as the strings "false"
        /// rather than bools. Parameter keys differ between parts: the Duo S has `core` but no
        /// `flashBytes`, so code that reads these dictionaries cannot assume a key is present.
        /// </summary>
        private static void SeedMicrocontrollers()
        {
            // 1. Arduino Uno R3
            _catalog.Add(new ComponentDefinition {
                Id = "std:atmega328p_uno", Name = "Arduino Uno (ATmega328P)", Category = "Microcontrollers", SubCategory = "Development Boards",
                Description = "8-bit AVR RISC microcontroller board running at 16MHz.", DefaultValue = "Uno R3", Prefix = "MCU",
                Symbol = SymbolType.McuArduinoUno, Width = 100, Height = 240,
                Pins = new List<PinDefinition> {
                    new PinDefinition("VIN", "VIN", ElectricalType.PowerIn, -50, -105), new PinDefinition("5V", "5V", ElectricalType.PowerOut, -50, -90),
                    new PinDefinition("3V3", "3V3", ElectricalType.PowerOut, -50, -75), new PinDefinition("GND", "GND", ElectricalType.PowerOut, -50, -60),
                    new PinDefinition("RESET", "RESET", ElectricalType.Input, -50, -45), new PinDefinition("AREF", "AREF", ElectricalType.Input, -50, -30),
                    new PinDefinition("A0", "A0", ElectricalType.Input, -50, -15), new PinDefinition("A1", "A1", ElectricalType.Input, -50, 0),
                    new PinDefinition("A2", "A2", ElectricalType.Input, -50, 15), new PinDefinition("A3", "A3", ElectricalType.Input, -50, 30),
                    new PinDefinition("A4_SDA", "A4/SDA", ElectricalType.Bidirectional, -50, 45), new PinDefinition("A5_SCL", "A5/SCL", ElectricalType.Output, -50, 60),
                    new PinDefinition("D0_RX", "D0/RX", ElectricalType.Input, 50, -105), new PinDefinition("D1_TX", "D1/TX", ElectricalType.Output, 50, -90),
                    new PinDefinition("D2", "D2", ElectricalType.Bidirectional, 50, -75), new PinDefinition("D3_PWM", "D3~", ElectricalType.Output, 50, -60),
                    new PinDefinition("D4", "D4", ElectricalType.Bidirectional, 50, -45), new PinDefinition("D5_PWM", "D5~", ElectricalType.Output, 50, -30),
                    new PinDefinition("D6_PWM", "D6~", ElectricalType.Output, 50, -15), new PinDefinition("D7", "D7", ElectricalType.Bidirectional, 50, 0),
                    new PinDefinition("D8", "D8", ElectricalType.Bidirectional, 50, 15), new PinDefinition("D9_PWM", "D9~", ElectricalType.Output, 50, 30),
                    new PinDefinition("D10_SS", "D10~/SS", ElectricalType.Output, 50, 45), new PinDefinition("D11_MOSI", "D11~/MOSI", ElectricalType.Output, 50, 60),
                    new PinDefinition("D12_MISO", "D12/MISO", ElectricalType.Input, 50, 75), new PinDefinition("D13_SCK", "D13/SCK", ElectricalType.Output, 50, 90)
                }, DefaultParameters = new Dictionary<string, object> { { "clockHz", 16000000 }, { "flashBytes", 32768 }, { "ramBytes", 2048 } }
            });

            // 2. ESP32-WROOM-32
            _catalog.Add(new ComponentDefinition {
                Id = "std:esp32_wroom_32", Name = "ESP32-WROOM-32", Category = "Microcontrollers", SubCategory = "Wireless SoC",
                Description = "Dual-core Xtensa 32-bit LX6 microprocessor with integrated Wi-Fi and Bluetooth.", DefaultValue = "ESP32", Prefix = "U",
                Symbol = SymbolType.McuEsp32, Width = 100, Height = 160,
                Pins = new List<PinDefinition> {
                    new PinDefinition("3V3", "3V3", ElectricalType.PowerIn, -50, -60), new PinDefinition("GND", "GND", ElectricalType.PowerIn, -50, -45),
                    new PinDefinition("EN", "EN", ElectricalType.Input, -50, -30), new PinDefinition("GPIO34", "GPIO34", ElectricalType.Input, -50, -15),
                    new PinDefinition("GPIO35", "GPIO35", ElectricalType.Input, -50, 0), new PinDefinition("GPIO21_SDA", "GPIO21/SDA", ElectricalType.Bidirectional, -50, 15),
                    new PinDefinition("GPIO22_SCL", "GPIO22/SCL", ElectricalType.Bidirectional, -50, 30), new PinDefinition("TXD0", "TX0", ElectricalType.Output, 50, -60),
                    new PinDefinition("RXD0", "RX0", ElectricalType.Input, 50, -45), new PinDefinition("GPIO2", "GPIO2", ElectricalType.Bidirectional, 50, -30),
                    new PinDefinition("GPIO4", "GPIO4", ElectricalType.Bidirectional, 50, -15), new PinDefinition("GPIO18_SCK", "GPIO18/SCK", ElectricalType.Output, 50, 0),
                    new PinDefinition("GPIO19_MISO", "GPIO19/MISO", ElectricalType.Input, 50, 15), new PinDefinition("GPIO23_MOSI", "GPIO23/MOSI", ElectricalType.Output, 50, 30)
                }, DefaultParameters = new Dictionary<string, object> { { "clockHz", 240000000 }, { "flashBytes", 4194304 }, { "ramBytes", 524288 } }
            });

            // 3. ATmega328P DIP-28 (IC)
            _catalog.Add(new ComponentDefinition {
                Id = "std:atmega328p_dip", Name = "ATmega328P (DIP-28)", Category = "Microcontrollers", SubCategory = "AVR 8-bit",
                Description = "Standalone 8-bit AVR microcontroller chip in 28-pin DIP package.", DefaultValue = "ATmega328P", Prefix = "U",
                Symbol = SymbolType.GenericIc, Width = 90, Height = 160,
                Pins = new List<PinDefinition> {
                    new PinDefinition("RESET", "RESET", ElectricalType.Input, -45, -70), new PinDefinition("PD0_RXD", "PD0/RXD", ElectricalType.Input, -45, -55),
                    new PinDefinition("PD1_TXD", "PD1/TXD", ElectricalType.Output, -45, -40), new PinDefinition("PD2_INT0", "PD2/INT0", ElectricalType.Bidirectional, -45, -25),
                    new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, -45, -10), new PinDefinition("GND1", "GND", ElectricalType.PowerIn, -45, 5),
                    new PinDefinition("XTAL1", "XTAL1", ElectricalType.Input, -45, 20), new PinDefinition("XTAL2", "XTAL2", ElectricalType.Output, -45, 35),
                    new PinDefinition("PD5", "PD5/T1", ElectricalType.Bidirectional, -45, 50), new PinDefinition("PD6", "PD6/AIN0", ElectricalType.Bidirectional, -45, 65),
                    new PinDefinition("AVCC", "AVCC", ElectricalType.PowerIn, 45, -70), new PinDefinition("AREF", "AREF", ElectricalType.Input, 45, -55),
                    new PinDefinition("GND2", "GND", ElectricalType.PowerIn, 45, -40), new PinDefinition("PC5_SCL", "PC5/SCL", ElectricalType.Bidirectional, 45, -25),
                    new PinDefinition("PC4_SDA", "PC4/SDA", ElectricalType.Bidirectional, 45, -10), new PinDefinition("PC3", "PC3/ADC3", ElectricalType.Input, 45, 5),
                    new PinDefinition("PC2", "PC2/ADC2", ElectricalType.Input, 45, 20), new PinDefinition("PB5_SCK", "PB5/SCK", ElectricalType.Output, 45, 35),
                    new PinDefinition("PB4_MISO", "PB4/MISO", ElectricalType.Input, 45, 50), new PinDefinition("PB3_MOSI", "PB3/MOSI", ElectricalType.Output, 45, 65)
                }, DefaultParameters = new Dictionary<string, object> { { "clockHz", 16000000 }, { "flashBytes", 32768 }, { "ramBytes", 2048 } }
            });

            // 4. STM32F407VGT6 (an Arm Cortex-M part; no model runs its compiled firmware, so it runs sketches)
            _catalog.Add(Stm32F4Definition("std:stm32f407", "STM32F407VGT6 (Cortex-M4F)",
                "STM32F407 / F405, 168 MHz Cortex-M4F with FPU and DSP instructions, 1 MB flash, 192 KB SRAM (128 KB + 64 KB core-coupled), GPIO A-E, 6 USARTs, 3 SPI, 3 I2C, 14 timers, 12-bit ADC. Runs sketches; its compiled firmware is not simulated.",
                "STM32F407VGT6", "ABCDE", 168000000, 1048576, 196608, "U", SymbolType.GenericIc));

            // The STM32F411 Black Pill v3.1 board (user LED on PC13, USB-C).
            _catalog.Add(Stm32F4Definition("std:stm32f411",
                "STM32F411 Black Pill v3.1", "STM32F411CEU6 board: 100 MHz Cortex-M4F with FPU and DSP instructions, 512 KB flash, 128 KB SRAM, USB-C, user LED on PC13. Runs sketches; its compiled firmware is not simulated.",
                "STM32F411CEU6", "ABC", 100000000, 524288, 131072, "MCU", SymbolType.GenericIc));

            // ATmega: the ATmega2560 chip, the ATmega32U4 chip and the Arduino Leonardo board.
            _catalog.Add(MegaChipDefinition());
            // Added directly after the ATmega2560 chip from `MegaChipDefinition`. These three
            // helper results therefore sit between the STM32F411 entry and the inline Arduino Nano
            // definition in the catalog order.
            _catalog.Add(Atmega32u4ChipDefinition());
            // Added after the ATmega32U4 chip entry, which keeps the board listed next to its
            // chip. The Mega board entry, by contrast, is only added further down, after the Nano.
            _catalog.Add(LeonardoBoardDefinition());

            // ----------------------------------------------------------------
            // MORE TIME-TESTED AND PROVEN MICROCONTROLLERS
            // ----------------------------------------------------------------

            // 5. Arduino Nano (ATmega328P compact board)
            _catalog.Add(new ComponentDefinition {
                Id = "std:arduino_nano", Name = "Arduino Nano (ATmega328P)", Category = "Microcontrollers", SubCategory = "Development Boards",
                Description = "Compact breadboard-friendly ATmega328P development board with integrated USB-UART.", DefaultValue = "Nano v3", Prefix = "MCU",
                Symbol = SymbolType.McuArduinoUno, Width = 80, Height = 240,
                Pins = new List<PinDefinition> {
                    new PinDefinition("TX1", "TX", ElectricalType.Output, -40, -90), new PinDefinition("RX0", "RX", ElectricalType.Input, -40, -75),
                    new PinDefinition("RST1", "RST", ElectricalType.Input, -40, -60), new PinDefinition("GND1", "GND", ElectricalType.PowerIn, -40, -45),
                    new PinDefinition("D2", "D2", ElectricalType.Bidirectional, -40, -30), new PinDefinition("D3_PWM", "D3~", ElectricalType.Output, -40, -15),
                    new PinDefinition("D4", "D4", ElectricalType.Bidirectional, -40, 0), new PinDefinition("D5_PWM", "D5~", ElectricalType.Output, -40, 15),
                    new PinDefinition("D6_PWM", "D6~", ElectricalType.Output, -40, 30), new PinDefinition("D7", "D7", ElectricalType.Bidirectional, -40, 45),
                    new PinDefinition("D8", "D8", ElectricalType.Bidirectional, -40, 60), new PinDefinition("D9_PWM", "D9~", ElectricalType.Output, -40, 75),
                    new PinDefinition("D10_PWM", "D10~", ElectricalType.Output, -40, 90), new PinDefinition("VIN", "VIN", ElectricalType.PowerIn, 40, -105),
                    new PinDefinition("5V", "5V", ElectricalType.PowerOut, 40, -90), new PinDefinition("3V3", "3V3", ElectricalType.PowerOut, 40, -75),
                    new PinDefinition("REF", "AREF", ElectricalType.Input, 40, -60), new PinDefinition("A0", "A0", ElectricalType.Input, 40, -45),
                    new PinDefinition("A1", "A1", ElectricalType.Input, 40, -30), new PinDefinition("A2", "A2", ElectricalType.Input, 40, -15),
                    new PinDefinition("A3", "A3", ElectricalType.Input, 40, 0), new PinDefinition("A4_SDA", "A4/SDA", ElectricalType.Bidirectional, 40, 15),
                    new PinDefinition("A5_SCL", "A5/SCL", ElectricalType.Bidirectional, 40, 30), new PinDefinition("A6", "A6", ElectricalType.Input, 40, 45),
                    new PinDefinition("A7", "A7", ElectricalType.Input, 40, 60), new PinDefinition("D13_SCK", "D13", ElectricalType.Output, 40, 75),
                    new PinDefinition("D12_MISO", "D12", ElectricalType.Input, 40, 90), new PinDefinition("D11_MOSI", "D11~", ElectricalType.Output, 40, 105)
                }, DefaultParameters = new Dictionary<string, object> { { "clockHz", 16000000 }, { "flashBytes", 32768 }, { "ramBytes", 2048 } }
            });

            // --- Arduino Mega 2560 board (ATmega2560) ---
            _catalog.Add(MegaBoardDefinition());



            // 6. PIC16F877A (DIP-40 8-bit Harvard architecture PIC)
            _catalog.Add(new ComponentDefinition {
                Id = "std:pic16f877a", Name = "PIC16F877A (DIP-40)", Category = "Microcontrollers", SubCategory = "Microchip PIC",
                Description = "Classic 40-pin 8-bit PIC RISC microcontroller with 8KB Flash, 8-channel 10-bit ADC, and USART.", DefaultValue = "PIC16F877A", Prefix = "U",
                Symbol = SymbolType.GenericIc, Width = 95, Height = 170,
                Pins = new List<PinDefinition> {
                    new PinDefinition("MCLR", "MCLR/VPP", ElectricalType.Input, -47, -70), new PinDefinition("RA0", "RA0/AN0", ElectricalType.Bidirectional, -47, -55),
                    new PinDefinition("RA1", "RA1/AN1", ElectricalType.Bidirectional, -47, -40), new PinDefinition("RA2", "RA2/AN2", ElectricalType.Bidirectional, -47, -25),
                    new PinDefinition("RA3", "RA3/AN3", ElectricalType.Bidirectional, -47, -10), new PinDefinition("OSC1", "OSC1/CLKIN", ElectricalType.Input, -47, 5),
                    new PinDefinition("OSC2", "OSC2/CLKOUT", ElectricalType.Output, -47, 20), new PinDefinition("RC0", "RC0/T1OSO", ElectricalType.Bidirectional, -47, 35),
                    new PinDefinition("VSS1", "VSS", ElectricalType.PowerIn, -47, 50), new PinDefinition("VDD1", "VDD", ElectricalType.PowerIn, -47, 65),
                    new PinDefinition("RB7", "RB7/PGD", ElectricalType.Bidirectional, 47, -70), new PinDefinition("RB6", "RB6/PGC", ElectricalType.Bidirectional, 47, -55),
                    new PinDefinition("RB0_INT", "RB0/INT", ElectricalType.Bidirectional, 47, -40), new PinDefinition("RC7_RX", "RC7/RX", ElectricalType.Input, 47, -25),
                    new PinDefinition("RC6_TX", "RC6/TX", ElectricalType.Output, 47, -10), new PinDefinition("RC4_SDA", "RC4/SDI/SDA", ElectricalType.Bidirectional, 47, 5),
                    new PinDefinition("RC3_SCL", "RC3/SCK/SCL", ElectricalType.Bidirectional, 47, 20), new PinDefinition("RD0", "RD0/PSP0", ElectricalType.Bidirectional, 47, 35),
                    new PinDefinition("VSS2", "VSS", ElectricalType.PowerIn, 47, 50), new PinDefinition("VDD2", "VDD", ElectricalType.PowerIn, 47, 65)
                }, DefaultParameters = new Dictionary<string, object> { { "clockHz", 20000000 }, { "flashBytes", 14336 }, { "ramBytes", 368 } }
            });

            // 7. PIC18F4550 (DIP-40 High-performance PIC with Full-Speed USB controller)
            _catalog.Add(new ComponentDefinition {
                Id = "std:pic18f4550", Name = "PIC18F4550 (USB DIP-40)", Category = "Microcontrollers", SubCategory = "Microchip PIC",
                Description = "High-performance 8-bit PIC MCU with integrated Full-Speed USB 2.0 transceiver and 48MHz core.", DefaultValue = "PIC18F4550", Prefix = "U",
                Symbol = SymbolType.GenericIc, Width = 95, Height = 170,
                Pins = new List<PinDefinition> {
                    new PinDefinition("MCLR", "MCLR/VPP", ElectricalType.Input, -47, -70), new PinDefinition("RA0", "RA0/AN0", ElectricalType.Bidirectional, -47, -55),
                    new PinDefinition("VUSB", "VUSB", ElectricalType.PowerIn, -47, -40), new PinDefinition("RC4_VM", "RC4/D-", ElectricalType.Bidirectional, -47, -25),
                    new PinDefinition("RC5_VP", "RC5/D+", ElectricalType.Bidirectional, -47, -10), new PinDefinition("OSC1", "OSC1/CLKI", ElectricalType.Input, -47, 5),
                    new PinDefinition("OSC2", "OSC2/CLKO", ElectricalType.Output, -47, 20), new PinDefinition("VSS1", "VSS", ElectricalType.PowerIn, -47, 35),
                    new PinDefinition("VDD1", "VDD", ElectricalType.PowerIn, -47, 50), new PinDefinition("RB0_INT0", "RB0/INT0", ElectricalType.Bidirectional, 47, -70),
                    new PinDefinition("RB1_INT1", "RB1/INT1", ElectricalType.Bidirectional, 47, -55), new PinDefinition("RC7_RX", "RC7/RX/DT", ElectricalType.Input, 47, -40),
                    new PinDefinition("RC6_TX", "RC6/TX/CK", ElectricalType.Output, 47, -25), new PinDefinition("RB7_PGD", "RB7/PGD", ElectricalType.Bidirectional, 47, -10),
                    new PinDefinition("RB6_PGC", "RB6/PGC", ElectricalType.Bidirectional, 47, 5), new PinDefinition("RD0", "RD0", ElectricalType.Bidirectional, 47, 20),
                    new PinDefinition("VSS2", "VSS", ElectricalType.PowerIn, 47, 35), new PinDefinition("VDD2", "VDD", ElectricalType.PowerIn, 47, 50)
                }, DefaultParameters = new Dictionary<string, object> { { "clockHz", 48000000 }, { "flashBytes", 32768 }, { "ramBytes", 2048 } }
            });

            // 8. STM32F103C8 (Blue Pill ARM Cortex-M3 Board)
            _catalog.Add(new ComponentDefinition {
                Id = "std:stm32f103c8", Name = "STM32F103C8 (Blue Pill)", Category = "Microcontrollers", SubCategory = "ARM Cortex-M",
                Description = "32-bit ARM Cortex-M3 72MHz microcontroller development board with 64KB/128KB Flash and USB.", DefaultValue = "Blue Pill", Prefix = "MCU",
                Symbol = SymbolType.GenericIc, Width = 90, Height = 170,
                Pins = new List<PinDefinition> {
                    new PinDefinition("VBAT", "VBAT", ElectricalType.PowerIn, -45, -70), new PinDefinition("PC13", "PC13/LED", ElectricalType.Output, -45, -55),
                    new PinDefinition("NRST", "NRST", ElectricalType.Input, -45, -40), new PinDefinition("PA0", "PA0/ADC0", ElectricalType.Bidirectional, -45, -25),
                    new PinDefinition("PA1", "PA1/ADC1", ElectricalType.Bidirectional, -45, -10), new PinDefinition("PA2_TX2", "PA2/TX2", ElectricalType.Output, -45, 5),
                    new PinDefinition("PA3_RX2", "PA3/RX2", ElectricalType.Input, -45, 20), new PinDefinition("PA9_TX1", "PA9/TX1", ElectricalType.Output, -45, 35),
                    new PinDefinition("PA10_RX1", "PA10/RX1", ElectricalType.Input, -45, 50), new PinDefinition("GND1", "GND", ElectricalType.PowerIn, -45, 65),
                    new PinDefinition("3V3_OUT", "3V3", ElectricalType.PowerOut, 45, -70), new PinDefinition("5V_IN", "5V", ElectricalType.PowerIn, 45, -55),
                    new PinDefinition("PB6_SCL1", "PB6/SCL1", ElectricalType.Bidirectional, 45, -40), new PinDefinition("PB7_SDA1", "PB7/SDA1", ElectricalType.Bidirectional, 45, -25),
                    new PinDefinition("PB12_NSS", "PB12/NSS2", ElectricalType.Bidirectional, 45, -10), new PinDefinition("PB13_SCK", "PB13/SCK2", ElectricalType.Output, 45, 5),
                    new PinDefinition("PB14_MISO", "PB14/MISO2", ElectricalType.Input, 45, 20), new PinDefinition("PB15_MOSI", "PB15/MOSI2", ElectricalType.Output, 45, 35),
                    new PinDefinition("SWDIO", "PA13/SWDIO", ElectricalType.Bidirectional, 45, 50), new PinDefinition("SWCLK", "PA14/SWCLK", ElectricalType.Input, 45, 65)
                }, DefaultParameters = new Dictionary<string, object> { { "clockHz", 72000000 }, { "flashBytes", 65536 }, { "ramBytes", 20480 } }
            });

            // 9. STM32F401 Black Pill
            _catalog.Add(new ComponentDefinition {
                Id = "std:stm32f401", Name = "STM32F401 (Black Pill)", Category = "Microcontrollers", SubCategory = "ARM Cortex-M",
                Description = "32-bit ARM Cortex-M4 84MHz with FPU, 256KB Flash, 64KB SRAM, and USB-C OTG interface.", DefaultValue = "Black Pill", Prefix = "MCU",
                Symbol = SymbolType.GenericIc, Width = 90, Height = 170,
                Pins = new List<PinDefinition> {
                    new PinDefinition("B12", "PB12", ElectricalType.Bidirectional, -45, -70), new PinDefinition("B13", "PB13", ElectricalType.Bidirectional, -45, -55),
                    new PinDefinition("A0_KEY", "PA0/KEY", ElectricalType.Input, -45, -40), new PinDefinition("A1", "PA1", ElectricalType.Bidirectional, -45, -25),
                    new PinDefinition("A2_TX2", "PA2/TX2", ElectricalType.Output, -45, -10), new PinDefinition("A3_RX2", "PA3/RX2", ElectricalType.Input, -45, 5),
                    new PinDefinition("A9_TX1", "PA9/TX1", ElectricalType.Output, -45, 20), new PinDefinition("A10_RX1", "PA10/RX1", ElectricalType.Input, -45, 35),
                    new PinDefinition("NRST", "NRST", ElectricalType.Input, -45, 50), new PinDefinition("3V3", "3V3", ElectricalType.PowerOut, -45, 65),
                    new PinDefinition("5V", "5V", ElectricalType.PowerIn, 45, -70), new PinDefinition("GND", "GND", ElectricalType.PowerIn, 45, -55),
                    new PinDefinition("B10_SCL", "PB10/SCL", ElectricalType.Bidirectional, 45, -40), new PinDefinition("B3_SDA", "PB3/SDA", ElectricalType.Bidirectional, 45, -25),
                    new PinDefinition("A5_SCK", "PA5/SCK1", ElectricalType.Output, 45, -10), new PinDefinition("A6_MISO", "PA6/MISO1", ElectricalType.Input, 45, 5),
                    new PinDefinition("A7_MOSI", "PA7/MOSI1", ElectricalType.Output, 45, 20), new PinDefinition("C13_LED", "PC13/LED", ElectricalType.Output, 45, 35),
                    new PinDefinition("PA11_DM", "PA11/USB_DM", ElectricalType.Bidirectional, 45, 50), new PinDefinition("PA12_DP", "PA12/USB_DP", ElectricalType.Bidirectional, 45, 65)
                }, DefaultParameters = new Dictionary<string, object> { { "clockHz", 84000000 }, { "flashBytes", 262144 }, { "ramBytes", 65536 } }
            });

            // 10. ESP8266 NodeMCU v2 (Wi-Fi Development Board)
            _catalog.Add(new ComponentDefinition {
                Id = "std:esp8266_nodemcu", Name = "ESP8266 NodeMCU v2", Category = "Microcontrollers", SubCategory = "Wireless SoC",
                Description = "Wi-Fi enabled 32-bit Tensilica L106 80MHz/160MHz development board with onboard USB.", DefaultValue = "NodeMCU", Prefix = "MCU",
                Symbol = SymbolType.McuEsp32, Width = 90, Height = 160,
                Pins = new List<PinDefinition> {
                    new PinDefinition("A0_ADC", "A0", ElectricalType.Input, -45, -60), new PinDefinition("D0_GPIO16", "D0/GPIO16", ElectricalType.Bidirectional, -45, -45),
                    new PinDefinition("D1_SCL", "D1/GPIO5", ElectricalType.Bidirectional, -45, -30), new PinDefinition("D2_SDA", "D2/GPIO4", ElectricalType.Bidirectional, -45, -15),
                    new PinDefinition("D3_GPIO0", "D3/GPIO0", ElectricalType.Bidirectional, -45, 0), new PinDefinition("D4_LED", "D4/GPIO2", ElectricalType.Bidirectional, -45, 15),
                    new PinDefinition("3V3", "3V3", ElectricalType.PowerOut, -45, 30), new PinDefinition("GND1", "GND", ElectricalType.PowerIn, -45, 45),
                    new PinDefinition("VIN", "VIN", ElectricalType.PowerIn, 45, -60), new PinDefinition("D5_SCK", "D5/GPIO14", ElectricalType.Output, 45, -45),
                    new PinDefinition("D6_MISO", "D6/GPIO12", ElectricalType.Input, 45, -30), new PinDefinition("D7_MOSI", "D7/GPIO13", ElectricalType.Output, 45, -15),
                    new PinDefinition("D8_CS", "D8/GPIO15", ElectricalType.Output, 45, 0), new PinDefinition("RXD0", "RX/GPIO3", ElectricalType.Input, 45, 15),
                    new PinDefinition("TXD0", "TX/GPIO1", ElectricalType.Output, 45, 30), new PinDefinition("GND2", "GND", ElectricalType.PowerIn, 45, 45)
                }, DefaultParameters = new Dictionary<string, object> { { "clockHz", 80000000 }, { "flashBytes", 4194304 }, { "ramBytes", 81920 } }
            });

            // 11. ESP32-CAM AI-Thinker (Camera Vision)
            _catalog.Add(new ComponentDefinition {
                Id = "std:esp32_cam", Name = "ESP32-CAM AI-Thinker", Category = "Microcontrollers", SubCategory = "Wireless SoC",
                Description = "ESP32 board featuring OV2640 2MP camera connector, MicroSD socket, and onboard flash LED.", DefaultValue = "ESP32-CAM", Prefix = "MCU",
                Symbol = SymbolType.McuEsp32, Width = 95, Height = 160,
                Pins = new List<PinDefinition> {
                    new PinDefinition("5V", "5V", ElectricalType.PowerIn, -47, -60), new PinDefinition("GND1", "GND", ElectricalType.PowerIn, -47, -45),
                    new PinDefinition("GPIO12", "GPIO12", ElectricalType.Bidirectional, -47, -30), new PinDefinition("GPIO13", "GPIO13", ElectricalType.Bidirectional, -47, -15),
                    new PinDefinition("GPIO15", "GPIO15", ElectricalType.Bidirectional, -47, 0), new PinDefinition("GPIO14", "GPIO14", ElectricalType.Bidirectional, -47, 15),
                    new PinDefinition("GPIO2", "GPIO2", ElectricalType.Bidirectional, -47, 30), new PinDefinition("GPIO4_FLASH", "GPIO4/FLASH", ElectricalType.Output, -47, 45),
                    new PinDefinition("3V3", "3V3", ElectricalType.PowerOut, 47, -60), new PinDefinition("GPIO16", "GPIO16/RX2", ElectricalType.Bidirectional, 47, -45),
                    new PinDefinition("GPIO0_BOOT", "GPIO0/BOOT", ElectricalType.Input, 47, -30), new PinDefinition("GND2", "GND", ElectricalType.PowerIn, 47, -15),
                    new PinDefinition("VCC", "VCC", ElectricalType.PowerIn, 47, 0), new PinDefinition("U0R", "U0R/RX0", ElectricalType.Input, 47, 15),
                    new PinDefinition("U0T", "U0T/TX0", ElectricalType.Output, 47, 30)
                }, DefaultParameters = new Dictionary<string, object> { { "clockHz", 240000000 }, { "flashBytes", 4194304 }, { "ramBytes", 524288 } }
            });

            // --- Milk-V Duo (CV1800B RISC-V board) ---
            _catalog.Add(new ComponentDefinition {
                Id = "std:milkv_duo", Name = "Milk-V Duo (CV1800B RISC-V)", Category = "Microcontrollers", SubCategory = "RISC-V",
                Description = "SOPHGO CV1800B: 64-bit RISC-V C906 at 1 GHz (plus a 700 MHz C906 and an 8051 core) on a 22 x 36 mm board with 64 MB DDR2, 40-pin castellated header (pin 1 top left, pins 40 to 21 down the right side), 3.3 V GPIO, 1.8 V ADC inputs GP26 / GP27, 5 V supply on VSYS / VBUS. In Bastion it runs Arduino-style sketches (the Arduino-Duo core: pinMode / digitalWrite / analogRead / Wire / SPI / Serial on UART0 = GP12 / GP13) or, with the parameter os = linux a real Linux kernel on a 64-bit RISC-V computer model (run python firmware/fetch-linux.py once to download a Debian kernel and a BusyBox RAM disk, which are then found by themselves, or give kernel = the path of your own RISC-V Linux Image plus initrd): the shell is on the Serial Monitor and the GPIO lines of the kernel (gpio_out 4 1, /sys/class/gpio) drive the header pins. The Linux guest can have a virtio disk (disk = the path of an image file or blank:16M; diskReadOnly, diskPersist) and a virtio network card on a virtual Ethernet segment (lan = a name; boards with the same name are on one segment with a DHCP / ping / web gateway at 10.0.2.2). Pins are named as on the board: GP0 / GP1 = I2C0, GP6 - GP9 = SPI2, GP12 / GP13 = UART0, GP25 = the user LED.",
                DefaultValue = "Milk-V Duo", Prefix = "MCU", Symbol = SymbolType.GenericIc, Width = 95, Height = 330,
                Pins = new List<PinDefinition> {
                    new PinDefinition("GP0_SCL", "GP0/I2C0_SCL", ElectricalType.Bidirectional, -47, -142), new PinDefinition("GP1_SDA", "GP1/I2C0_SDA", ElectricalType.Bidirectional, -47, -127),
                    new PinDefinition("GND1", "GND", ElectricalType.PowerIn, -47, -112), new PinDefinition("GP2", "GP2/PWM10/UART4_TX", ElectricalType.Bidirectional, -47, -97),
                    new PinDefinition("GP3", "GP3/PWM11/UART4_RX", ElectricalType.Bidirectional, -47, -82), new PinDefinition("GP4", "GP4/PWM5/I2C1_SCL", ElectricalType.Bidirectional, -47, -67),
                    new PinDefinition("GP5", "GP5/PWM6/I2C1_SDA", ElectricalType.Bidirectional, -47, -52), new PinDefinition("GND2", "GND", ElectricalType.PowerIn, -47, -37),
                    new PinDefinition("GP6_SCK", "GP6/SPI2_SCK", ElectricalType.Bidirectional, -47, -22), new PinDefinition("GP7_MOSI", "GP7/SPI2_SDO", ElectricalType.Bidirectional, -47, -7),
                    new PinDefinition("GP8_MISO", "GP8/SPI2_SDI", ElectricalType.Bidirectional, -47, 8), new PinDefinition("GP9_CS", "GP9/SPI2_CS", ElectricalType.Bidirectional, -47, 23),
                    new PinDefinition("GND3", "GND", ElectricalType.PowerIn, -47, 38), new PinDefinition("GP10", "GP10/I2C1_SDA", ElectricalType.Bidirectional, -47, 53),
                    new PinDefinition("GP11", "GP11/I2C1_SCL", ElectricalType.Bidirectional, -47, 68), new PinDefinition("GP12_TX", "GP12/UART0_TX", ElectricalType.Bidirectional, -47, 83),
                    new PinDefinition("GP13_RX", "GP13/UART0_RX", ElectricalType.Bidirectional, -47, 98), new PinDefinition("GND4", "GND", ElectricalType.PowerIn, -47, 113),
                    new PinDefinition("GP14", "GP14", ElectricalType.Bidirectional, -47, 128), new PinDefinition("GP15", "GP15", ElectricalType.Bidirectional, -47, 143),
                    new PinDefinition("VBUS", "VBUS (5V)", ElectricalType.PowerIn, 47, -142), new PinDefinition("VSYS", "VSYS (5V)", ElectricalType.PowerIn, 47, -127),
                    new PinDefinition("GND9", "GND", ElectricalType.PowerIn, 47, -112), new PinDefinition("3V3_EN", "3V3_EN", ElectricalType.Input, 47, -97),
                    new PinDefinition("3V3", "3V3 (OUT)", ElectricalType.PowerOut, 47, -82), new PinDefinition("ADC_VREF", "ADC_VREF", ElectricalType.Input, 47, -67),
                    new PinDefinition("GND8", "GND", ElectricalType.PowerIn, 47, -52), new PinDefinition("GND7", "GND", ElectricalType.PowerIn, 47, -37),
                    new PinDefinition("GP27_ADC2", "GP27/ADC2 (1.8V)", ElectricalType.Input, 47, -22), new PinDefinition("GP26_ADC1", "GP26/ADC1 (1.8V)", ElectricalType.Input, 47, -7),
                    new PinDefinition("RUN", "RUN", ElectricalType.Input, 47, 8), new PinDefinition("GP22", "GP22", ElectricalType.Bidirectional, 47, 23),
                    new PinDefinition("GND6", "GND", ElectricalType.PowerIn, 47, 38), new PinDefinition("GP21", "GP21", ElectricalType.Bidirectional, 47, 53),
                    new PinDefinition("GP20", "GP20", ElectricalType.Bidirectional, 47, 68), new PinDefinition("GP19", "GP19", ElectricalType.Bidirectional, 47, 83),
                    new PinDefinition("GP18", "GP18", ElectricalType.Bidirectional, 47, 98), new PinDefinition("GND5", "GND", ElectricalType.PowerIn, 47, 113),
                    new PinDefinition("GP17", "GP17", ElectricalType.Bidirectional, 47, 128), new PinDefinition("GP16", "GP16", ElectricalType.Bidirectional, 47, 143),
                    new PinDefinition("GP25_LED", "GP25/LED", ElectricalType.Output, 0, 160)
                }, DefaultParameters = new Dictionary<string, object> {
                    { "clockHz", 1000000000 }, { "flashBytes", 16777216 }, { "ramBytes", 67108864 },
                    { "os", "arduino" }, { "kernel", "" }, { "initrd", "" },
                    { "bootargs", "console=ttyS0 earlycon=sbi cryptomgr.notests initcall_blacklist=jent_mod_init" }, { "opensbi", "" },
                    { "disk", "" }, { "diskReadOnly", "false" }, { "diskPersist", "false" }, { "lan", "" },
                    { "harts", 1 }, { "nat", "false" }, { "machine", "virt" }, { "rng", "false" }, { "gpu", "" },
                    { "sd", "" }, { "sdReadOnly", "false" }, { "sdPersist", "false" },
                    { "share", "" }, { "shareTag", "share" }, { "shareReadOnly", "false" },
                    { "hvc", "false" }, { "hvcRx", -1 }, { "hvcTx", -1 }
                }
            });

            // --- Milk-V Duo S (SG2000 board) ---
            _catalog.Add(new ComponentDefinition {
                Id = "std:milkv_duos", Name = "Milk-V Duo S (SG2000)", Category = "Microcontrollers", SubCategory = "RISC-V",
                Description = "SOPHGO SG2000: a 1 GHz RISC-V C906 or ARM Cortex-A53 (the board has a switch for it), 512 MB DDR3, 0.5 TOPS TPU, 100 Mbit Ethernet, Wi-Fi 6 / Bluetooth 5, USB 2.0 host, two MIPI CSI and one MIPI DSI connector. The 26-pin 3.3 V header J3 is modelled (pin numbers as printed on the board, which are also the wiringX numbers; labels give the SoC port bit and the functions): I2C1 on pins 7 / 11, UART0 on pins 8 / 10, SPI3 on pins 19 / 21 / 23 / 24, 5 V supply on VSYS. In Bastion it runs Arduino-style sketches or, with os = linux a real Linux kernel on a 64-bit RISC-V computer model (run python firmware/fetch-linux.py once to download a Debian kernel and a BusyBox RAM disk, or give kernel = the path of your own RISC-V Linux Image plus initrd): the shell is on the Serial Monitor and the GPIO lines of the kernel drive the header pins (the Cortex-A53 core is not emulated). The Linux guest can have a virtio disk (disk = the path of an image file or blank:16M; diskReadOnly, diskPersist) and a virtio network card on a virtual Ethernet segment (lan = a name; boards with the same name are on one segment with a DHCP / ping / web gateway at 10.0.2.2). The 1.8 V connector J4 is not modelled.",
                DefaultValue = "Milk-V Duo S", Prefix = "MCU", Symbol = SymbolType.GenericIc, Width = 110, Height = 230,
                Pins = new List<PinDefinition> {
                    new PinDefinition("3V3_1", "3V3", ElectricalType.PowerOut, -47, -90), new PinDefinition("P3_B20", "3/B20 I2C4_SCL PWM3", ElectricalType.Bidirectional, -47, -75),
                    new PinDefinition("P5_B21", "5/B21 I2C4_SDA", ElectricalType.Bidirectional, -47, -60), new PinDefinition("P7_B18_SCL", "7/B18 I2C1_SCL", ElectricalType.Bidirectional, -47, -45),
                    new PinDefinition("GND_9", "9 GND (V1.2)", ElectricalType.PowerIn, -47, -30), new PinDefinition("P11_B11_SDA", "11/B11 I2C1_SDA UART2_TX PWM1", ElectricalType.Bidirectional, -47, -15),
                    new PinDefinition("P13_B12", "13/B12 I2C1_SCL UART2_RX PWM2", ElectricalType.Bidirectional, -47, 0), new PinDefinition("P15_B22", "15/B22 UART2_RX", ElectricalType.Bidirectional, -47, 15),
                    new PinDefinition("3V3_2", "3V3", ElectricalType.PowerOut, -47, 30), new PinDefinition("P19_B13_MOSI", "19/B13 SPI3_SDO I2C2_SCL PWM3", ElectricalType.Bidirectional, -47, 45),
                    new PinDefinition("P21_B14_MISO", "21/B14 SPI3_SDI I2C2_SDA", ElectricalType.Bidirectional, -47, 60), new PinDefinition("P23_B15_SCK", "23/B15 SPI3_SCK UART2_TX", ElectricalType.Bidirectional, -47, 75),
                    new PinDefinition("GND_25", "25 GND", ElectricalType.PowerIn, -47, 90), new PinDefinition("VSYS_1", "VSYS (5V)", ElectricalType.PowerIn, 47, -90),
                    new PinDefinition("VSYS_2", "VSYS (5V)", ElectricalType.PowerIn, 47, -75), new PinDefinition("GND_6", "6 GND", ElectricalType.PowerIn, 47, -60),
                    new PinDefinition("P8_A16_TX", "8/A16 UART0_TX PWM4", ElectricalType.Bidirectional, 47, -45), new PinDefinition("P10_A17_RX", "10/A17 UART0_RX PWM5", ElectricalType.Bidirectional, 47, -30),
                    new PinDefinition("P12_B19", "12/B19 UART2_TX PWM2", ElectricalType.Bidirectional, 47, -15), new PinDefinition("GND_14", "14 GND", ElectricalType.PowerIn, 47, 0),
                    new PinDefinition("P16_A20", "16/A20 JTAG_TRST", ElectricalType.Bidirectional, 47, 15), new PinDefinition("P18_A19", "18/A19 UART1_TX PWM7", ElectricalType.Bidirectional, 47, 30),
                    new PinDefinition("GND_20", "20 GND", ElectricalType.PowerIn, 47, 45), new PinDefinition("P22_A18", "22/A18 UART1_RX PWM6", ElectricalType.Bidirectional, 47, 60),
                    new PinDefinition("P24_B16_CS", "24/B16 SPI3_CS UART2_RX", ElectricalType.Bidirectional, 47, 75), new PinDefinition("P26_A28", "26/A28 UART1_TX", ElectricalType.Bidirectional, 47, 90),
                    new PinDefinition("LED", "LED (A29)", ElectricalType.Output, 0, 110)
                }, DefaultParameters = new Dictionary<string, object> {
                    { "clockHz", 1000000000 }, { "core", "riscv" }, { "ramBytes", 536870912 },
                    { "os", "arduino" }, { "kernel", "" }, { "initrd", "" },
                    { "bootargs", "console=ttyS0 earlycon=sbi cryptomgr.notests initcall_blacklist=jent_mod_init" }, { "opensbi", "" },
                    { "disk", "" }, { "diskReadOnly", "false" }, { "diskPersist", "false" }, { "lan", "" },
                    { "harts", 1 }, { "nat", "false" }, { "machine", "virt" }, { "rng", "false" }, { "gpu", "" },
                    { "sd", "" }, { "sdReadOnly", "false" }, { "sdPersist", "false" },
                    { "share", "" }, { "shareTag", "share" }, { "shareReadOnly", "false" },
                    { "hvc", "false" }, { "hvcRx", -1 }, { "hvcTx", -1 }
                }
            });

            // --- SiFive HiFive1 Rev B (FE310-G002, an Arduino header microcontroller board) ---
            _catalog.Add(new ComponentDefinition {
                Id = "std:sifive_hifive1", Name = "SiFive HiFive1 Rev B", Category = "Microcontrollers", SubCategory = "RISC-V",
                Description = "FE310-G002 32-bit RISC-V (RV32IMAC, up to 320 MHz) development board, 3.3 V logic, Arduino header IO0-IO19 (IO0/IO1 UART0, IO2-IO13 SPI1 / PWM, IO18/IO19 I2C). Runs real machine code: assembly, a bare-metal Rust / C ELF or an Intel HEX file in the firmware parameter (the simulator models the RV32IMAC core with compressed instructions, CLINT timer, PLIC, PRCI clock tree / PLL, GPIO with I/O function mux, UART0/1, PWM0-2, SPI1 and the OpenCores I2C master). An Arduino-style sketch also works. 16 KiB data RAM, QSPI flash at 0x20000000, user code usually at 0x20010000 or 0x20400000.",
                DefaultValue = "HiFive1", Prefix = "MCU", Symbol = SymbolType.GenericIc, Width = 110, Height = 230,
                Pins = new List<PinDefinition> {
                    new PinDefinition("5V", "5V", ElectricalType.PowerOut, -55, -90), new PinDefinition("3V3", "3V3", ElectricalType.PowerOut, -55, -75),
                    new PinDefinition("GND1", "GND", ElectricalType.PowerIn, -55, -60), new PinDefinition("VIN", "VIN", ElectricalType.PowerIn, -55, -45),
                    new PinDefinition("RESET", "RESET", ElectricalType.Input, -55, -30), new PinDefinition("IO0_RX", "IO0/RX", ElectricalType.Input, -55, -15),
                    new PinDefinition("IO1_TX", "IO1/TX", ElectricalType.Output, -55, 0), new PinDefinition("IO2", "IO2", ElectricalType.Bidirectional, -55, 15),
                    new PinDefinition("IO3_PWM", "IO3~", ElectricalType.Bidirectional, -55, 30), new PinDefinition("IO4_PWM", "IO4~", ElectricalType.Bidirectional, -55, 45),
                    new PinDefinition("IO5_PWM", "IO5~", ElectricalType.Bidirectional, -55, 60), new PinDefinition("IO6_PWM", "IO6~", ElectricalType.Bidirectional, -55, 75),
                    new PinDefinition("IO7", "IO7", ElectricalType.Bidirectional, -55, 90), new PinDefinition("GND2", "GND", ElectricalType.PowerIn, 55, -90),
                    new PinDefinition("IO8_PWM", "IO8~", ElectricalType.Bidirectional, 55, -75), new PinDefinition("IO9_PWM", "IO9~", ElectricalType.Bidirectional, 55, -60),
                    new PinDefinition("IO10_SS", "IO10/SS", ElectricalType.Bidirectional, 55, -45), new PinDefinition("IO11_MOSI", "IO11/MOSI", ElectricalType.Bidirectional, 55, -30),
                    new PinDefinition("IO12_MISO", "IO12/MISO", ElectricalType.Bidirectional, 55, -15), new PinDefinition("IO13_SCK", "IO13/SCK", ElectricalType.Bidirectional, 55, 0),
                    new PinDefinition("IO14", "IO14", ElectricalType.Bidirectional, 55, 15), new PinDefinition("IO15", "IO15", ElectricalType.Bidirectional, 55, 30),
                    new PinDefinition("IO16", "IO16", ElectricalType.Bidirectional, 55, 45), new PinDefinition("IO17", "IO17", ElectricalType.Bidirectional, 55, 60),
                    new PinDefinition("IO18_SDA", "IO18/SDA", ElectricalType.Bidirectional, 55, 75), new PinDefinition("IO19_SCL", "IO19/SCL", ElectricalType.Bidirectional, 55, 90)
                }, DefaultParameters = new Dictionary<string, object> { { "clockHz", 320000000 }, { "flashBytes", 4194304 }, { "ramBytes", 16384 } }
            });
        }
    }
}
