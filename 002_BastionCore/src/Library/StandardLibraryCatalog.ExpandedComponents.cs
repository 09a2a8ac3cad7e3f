/*
 * Adds a fixed batch of part definitions to the shared _catalog of the static partial
 * StandardLibraryCatalog class: microcontroller boards, logic ICs, sensors, discretes, connectors
 * and a relay. SeedExpandedComponents builds each ComponentDefinition with an object initializer
 * and passes it to _catalog.Add, one after another. Each definition pairs an Id with the "std:"
 * prefix, display text, a symbol kind with Width and Height, a pin list, and a DefaultParameters
 * dictionary. That dictionary's values are boxed ints, doubles or strings that carry a unit.
 * Nothing here reads or checks existing entries, so the caller decides when and how often this
 * runs.
 */
using Bastion.Core.Models;

namespace Bastion.Core.Library;

public static partial class StandardLibraryCatalog
{
    /// <summary>
    /// Runs straight through with no parameters or branches; each block below is one _catalog.Add
    /// call with a fully built definition. No Id is checked for presence first, so a second call
    /// would hand the same Ids to _catalog.Add again, with whatever result that collection gives.
    /// Every pin uses one argument shape. First comes an id with no slash or space. Next is a
    /// display label that may carry '/', '#', '~' or a package pin number in parentheses. Then come
    /// an ElectricalType and two integers. On most entries the first integer reaches exactly half
    /// of Width to the left or right.
    /// </summary>
    private static void SeedExpandedComponents()
    {
        // ═════════════ MICROCONTROLLERS ═════════════
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:rp2040_pico", Name = "Raspberry Pi Pico (RP2040)", Category = "Microcontrollers",
            SubCategory = "ARM Cortex-M0+", Description = "Dual-core ARM Cortex-M0+ at 133MHz, 264KB SRAM, 2MB Flash, 26 GPIO, SPI/I2C/UART/PWM/ADC. Runs sketches, or compiled firmware (ELF / HEX / BIN) on a register-level RP2040 model.",
            DefaultValue = "RP2040", Prefix = "MCU", Symbol = SymbolType.GenericIc, Width = 100, Height = 270,
            Pins = new List<PinDefinition> {
                new("VSYS","VSYS",ElectricalType.PowerIn,-50,-120), new("3V3","3V3_OUT",ElectricalType.PowerOut,-50,-105), new("GND","GND",ElectricalType.PowerIn,-50,-90),
                new("RUN","RUN",ElectricalType.Input,-50,-75),
                new("GP0_TX","GP0/TX",ElectricalType.Bidirectional,-50,-60), new("GP1_RX","GP1/RX",ElectricalType.Bidirectional,-50,-45),
                new("GP2","GP2",ElectricalType.Bidirectional,-50,-30), new("GP3","GP3",ElectricalType.Bidirectional,-50,-15),
                new("GP4_SDA","GP4/SDA",ElectricalType.Bidirectional,-50,0), new("GP5_SCL","GP5/SCL",ElectricalType.Bidirectional,-50,15),
                new("GP6","GP6",ElectricalType.Bidirectional,-50,30), new("GP7","GP7",ElectricalType.Bidirectional,-50,45),
                new("GP8","GP8",ElectricalType.Bidirectional,-50,60), new("GP9","GP9",ElectricalType.Bidirectional,-50,75),
                new("GP10","GP10",ElectricalType.Bidirectional,-50,90), new("GP11","GP11",ElectricalType.Bidirectional,-50,105),
                new("GP25_LED","GP25",ElectricalType.Output,50,-120), new("GP12","GP12",ElectricalType.Bidirectional,50,-105),
                new("GP13","GP13",ElectricalType.Bidirectional,50,-90), new("GP14","GP14",ElectricalType.Bidirectional,50,-75),
                new("GP15","GP15",ElectricalType.Bidirectional,50,-60), new("GP16_MISO","GP16/MISO",ElectricalType.Input,50,-45),
                new("GP17","GP17",ElectricalType.Bidirectional,50,-30), new("GP18_SCK","GP18/SCK",ElectricalType.Output,50,-15),
                new("GP19_MOSI","GP19/MOSI",ElectricalType.Output,50,0), new("GP20","GP20",ElectricalType.Bidirectional,50,15),
                new("GP21","GP21",ElectricalType.Bidirectional,50,30), new("GP22","GP22",ElectricalType.Bidirectional,50,45),
                new("GP26_ADC0","GP26/ADC0",ElectricalType.Input,50,60), new("GP27_ADC1","GP27/ADC1",ElectricalType.Input,50,75),
                new("GP28_ADC2","GP28/ADC2",ElectricalType.Input,50,90), new("SWDIO","SWDIO",ElectricalType.Bidirectional,50,105),
                new("SWCLK","SWCLK",ElectricalType.Input,50,120)
            },
            DefaultParameters = new Dictionary<string,object>{["clockHz"]=133000000,["flashBytes"]=2097152,["ramBytes"]=270336,["mpn"]="SC0915"}
        });
        // Side pins use x = -50 or 50 against Width 100. The y values run from -142 to 143 in
        // steps of 15, inside the ±150 that Height 300 spans, so one more left-column pin at 158
        // would pass that half-height. flashBytes 131072 is 128 × 1024, the larger of the two
        // flash sizes the Description names, and ramBytes 20480 is 20 × 1024. Alternate functions
        // appear after an underscore in the id and after a slash in the label, as with PA13_SWDIO
        // and "PA13/SWDIO".
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:stm32f103", Name = "STM32F103 Blue Pill", Category = "Microcontrollers",
            SubCategory = "ARM Cortex-M3", Description = "32-bit ARM Cortex-M3 at 72MHz, 20KB SRAM, 64/128KB Flash, 37 GPIO, USB, CAN, SPI/I2C/USART. Runs sketches, or compiled firmware (ELF / HEX / BIN) on a register-level STM32F103 model.",
            DefaultValue = "STM32F103C8T6", Prefix = "MCU", Symbol = SymbolType.GenericIc, Width = 100, Height = 300,
            Pins = new List<PinDefinition> {
                new("VDD","VDD (3.3V)",ElectricalType.PowerIn,-50,-142), new("GND","GND",ElectricalType.PowerIn,-50,-127),
                new("NRST","NRST",ElectricalType.Input,-50,-112), new("PA0_ADC0","PA0/ADC0",ElectricalType.Input,-50,-97),
                new("PA1","PA1",ElectricalType.Bidirectional,-50,-82), new("PA2_TX2","PA2/TX2",ElectricalType.Output,-50,-67),
                new("PA3_RX2","PA3/RX2",ElectricalType.Input,-50,-52), new("PA4","PA4",ElectricalType.Bidirectional,-50,-37),
                new("PA5","PA5",ElectricalType.Bidirectional,-50,-22), new("PA6","PA6",ElectricalType.Bidirectional,-50,-7),
                new("PA7","PA7",ElectricalType.Bidirectional,-50,8), new("PB0","PB0",ElectricalType.Bidirectional,-50,23),
                new("PB1","PB1",ElectricalType.Bidirectional,-50,38), new("PB3","PB3",ElectricalType.Bidirectional,-50,53),
                new("PB4","PB4",ElectricalType.Bidirectional,-50,68), new("PB5","PB5",ElectricalType.Bidirectional,-50,83),
                new("PB6_SCL","PB6/SCL",ElectricalType.Bidirectional,-50,98), new("PB7_SDA","PB7/SDA",ElectricalType.Bidirectional,-50,113),
                new("PB8","PB8",ElectricalType.Bidirectional,-50,128), new("PB9","PB9",ElectricalType.Bidirectional,-50,143),
                new("PA8","PA8",ElectricalType.Bidirectional,50,-142), new("PA9_TX1","PA9/TX1",ElectricalType.Output,50,-127),
                new("PA10_RX1","PA10/RX1",ElectricalType.Input,50,-112), new("PA11_USBDM","PA11/USB-DM",ElectricalType.Bidirectional,50,-97),
                new("PA12_USBDP","PA12/USB-DP",ElectricalType.Bidirectional,50,-82), new("PA13_SWDIO","PA13/SWDIO",ElectricalType.Bidirectional,50,-67),
                new("PA14_SWCLK","PA14/SWCLK",ElectricalType.Bidirectional,50,-52), new("PA15","PA15",ElectricalType.Bidirectional,50,-37),
                new("PB10","PB10",ElectricalType.Bidirectional,50,-22), new("PB11","PB11",ElectricalType.Bidirectional,50,-7),
                new("PB12","PB12",ElectricalType.Bidirectional,50,8), new("PB13_SCK","PB13/SCK",ElectricalType.Output,50,23),
                new("PB14_MISO","PB14/MISO",ElectricalType.Input,50,38), new("PB15_MOSI","PB15/MOSI",ElectricalType.Output,50,53),
                new("PC13_LED","PC13/LED",ElectricalType.Output,50,68), new("PC14","PC14",ElectricalType.Bidirectional,50,83),
                new("PC15","PC15",ElectricalType.Bidirectional,50,98)
            },
            DefaultParameters = new Dictionary<string,object>{["clockHz"]=72000000,["flashBytes"]=131072,["ramBytes"]=20480,["mpn"]="STM32F103C8T6"}
        });
        // Eight pins are split four per side at x = -25 and 25, matching Width 50, with y stepping
        // -20, -5, 10, 25 on both sides. Unlike every other entry in the Microcontrollers category
        // here, Prefix is "U" rather than "MCU". clockHz 8000000 takes the lower of the two clock
        // rates in the Description. flashBytes 8192 is 8 × 1024 and ramBytes 512 matches the
        // stated SRAM. The reset line is typed Input, while the five port pins PB0 to PB4 are
        // Bidirectional.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:attiny85", Name = "ATtiny85 (DIP-8)", Category = "Microcontrollers",
            SubCategory = "AVR 8-bit", Description = "8-pin 8-bit AVR RISC at 8/16MHz, 512B SRAM, 8KB Flash, 5 GPIO with PWM, ADC, USI (SPI/I2C).",
            DefaultValue = "ATtiny85", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 50, Height = 60,
            Pins = new List<PinDefinition> {
                new("PB5_RESET","PB5/RESET",ElectricalType.Input,-25,-20), new("PB3_ADC3","PB3/ADC3",ElectricalType.Bidirectional,-25,-5),
                new("PB4_ADC2","PB4/ADC2",ElectricalType.Bidirectional,-25,10), new("GND","GND",ElectricalType.PowerIn,-25,25),
                new("PB0_MOSI","PB0/MOSI",ElectricalType.Bidirectional,25,-20), new("PB1_MISO","PB1/MISO",ElectricalType.Bidirectional,25,-5),
                new("PB2_SCK","PB2/SCK",ElectricalType.Bidirectional,25,10), new("VCC","VCC",ElectricalType.PowerIn,25,25)
            },
            DefaultParameters = new Dictionary<string,object>{["clockHz"]=8000000,["flashBytes"]=8192,["ramBytes"]=512,["mpn"]="ATTINY85-20PU"}
        });
        // The list order does not match the layout order. GP6 to GP14 are appended after SWCLK but
        // sit lower in the left column, from y = 75 to 195 in steps of 15. GP20, GP21, GP22 and
        // GP29_ADC3 follow them and sit lower in the right column, from 90 to 135. The lowest pin,
        // at 195, stays inside the ±210 of Height 420. ramBytes 532480 is 520 × 1024 and
        // flashBytes 4194304 is 4 × 1024 × 1024. This Description, unlike the STM32F103 one above,
        // states that compiled firmware is not simulated; nothing in this definition itself
        // encodes that.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:rp2350_pico2", Name = "Raspberry Pi Pico 2 (RP2350)", Category = "Microcontrollers",
            SubCategory = "ARM Cortex-M33", Description = "Dual-core Arm Cortex-M33 at 150MHz, 520KB SRAM, 4MB flash, 26 GPIO, 3 ADC channels, PIO, HSTX. Pin-compatible successor of the Pico. Runs sketches; its compiled firmware is not simulated.",
            DefaultValue = "RP2350", Prefix = "MCU", Symbol = SymbolType.GenericIc, Width = 100, Height = 420,
            Pins = new List<PinDefinition> {
                new("VSYS","VSYS",ElectricalType.PowerIn,-50,-75), new("3V3","3V3_OUT",ElectricalType.PowerOut,-50,-60), new("GND","GND",ElectricalType.PowerIn,-50,-45),
                new("RUN","RUN",ElectricalType.Input,-50,-30),
                new("GP0_TX","GP0/TX",ElectricalType.Bidirectional,-50,-15), new("GP1_RX","GP1/RX",ElectricalType.Bidirectional,-50,0),
                new("GP2","GP2",ElectricalType.Bidirectional,-50,15), new("GP3","GP3",ElectricalType.Bidirectional,-50,30),
                new("GP4_SDA","GP4/SDA",ElectricalType.Bidirectional,-50,45), new("GP5_SCL","GP5/SCL",ElectricalType.Bidirectional,-50,60),
                new("GP25_LED","GP25 (LED)",ElectricalType.Output,50,-75), new("GP15","GP15",ElectricalType.Bidirectional,50,-60),
                new("GP16_MISO","GP16/MISO",ElectricalType.Input,50,-45), new("GP17_CS","GP17/CS",ElectricalType.Output,50,-30),
                new("GP18_SCK","GP18/SCK",ElectricalType.Output,50,-15), new("GP19_MOSI","GP19/MOSI",ElectricalType.Output,50,0),
                new("GP26_ADC0","GP26/ADC0",ElectricalType.Input,50,15), new("GP27_ADC1","GP27/ADC1",ElectricalType.Input,50,30),
                new("GP28_ADC2","GP28/ADC2",ElectricalType.Input,50,45), new("SWDIO","SWDIO",ElectricalType.Bidirectional,50,60),
                new("SWCLK","SWCLK",ElectricalType.Input,50,75),
                new("GP6","GP6",ElectricalType.Bidirectional,-50,75), new("GP7","GP7",ElectricalType.Bidirectional,-50,90),
                new("GP8","GP8",ElectricalType.Bidirectional,-50,105), new("GP9","GP9",ElectricalType.Bidirectional,-50,120),
                new("GP10","GP10",ElectricalType.Bidirectional,-50,135), new("GP11","GP11",ElectricalType.Bidirectional,-50,150),
                new("GP12","GP12",ElectricalType.Bidirectional,-50,165), new("GP13","GP13",ElectricalType.Bidirectional,-50,180),
                new("GP14","GP14",ElectricalType.Bidirectional,-50,195),
                new("GP20","GP20",ElectricalType.Bidirectional,50,90), new("GP21","GP21",ElectricalType.Bidirectional,50,105),
                new("GP22","GP22",ElectricalType.Bidirectional,50,120), new("GP29_ADC3","GP29/ADC3",ElectricalType.Bidirectional,50,135)
            },
            DefaultParameters = new Dictionary<string,object>{["clockHz"]=150000000,["flashBytes"]=4194304,["ramBytes"]=532480,["mpn"]="SC1631"}
        });
        // Uses the McuEsp32 symbol rather than GenericIc. 3V3 is typed PowerOut and 5V PowerIn, in
        // line with the Description's note that the board regulator feeds 3V3 from 5V. ramBytes
        // 409600 is 400 × 1024 and flashBytes 4194304 is 4 × 1024 × 1024. Like the next two
        // definitions, DefaultParameters has no "mpn" key. A Dictionary indexer lookup of "mpn" on
        // it would throw KeyNotFoundException, so readers of that key need TryGetValue or
        // ContainsKey. The ADC channel rides in the ids, such as GPIO0_ADC0, and the label shows
        // it as A0.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:esp32_c3", Name = "ESP32-C3 DevKit (RISC-V)", Category = "Microcontrollers",
            SubCategory = "Wireless SoC", Description = "Single-core 32-bit RISC-V at 160MHz with Wi-Fi 4 and Bluetooth 5 (LE), 400KB SRAM, 4MB flash, 6 ADC channels. 3.3 V logic; board LDO feeds 3V3 from 5V/USB.",
            DefaultValue = "ESP32-C3", Prefix = "MCU", Symbol = SymbolType.McuEsp32, Width = 100, Height = 175,
            Pins = new List<PinDefinition> {
                new("3V3","3V3",ElectricalType.PowerOut,-50,-60), new("5V","5V",ElectricalType.PowerIn,-50,-45),
                new("GND","GND",ElectricalType.PowerIn,-50,-30), new("EN","EN",ElectricalType.Input,-50,-15),
                new("GPIO0_ADC0","GPIO0/A0",ElectricalType.Bidirectional,-50,0), new("GPIO1_ADC1","GPIO1/A1",ElectricalType.Bidirectional,-50,15),
                new("GPIO2_ADC2","GPIO2/A2",ElectricalType.Bidirectional,-50,30), new("GPIO3_ADC3","GPIO3/A3",ElectricalType.Bidirectional,-50,45),
                new("GPIO4_ADC4","GPIO4/A4",ElectricalType.Bidirectional,-50,60),
                new("GPIO5","GPIO5",ElectricalType.Bidirectional,50,-60), new("GPIO6","GPIO6",ElectricalType.Bidirectional,50,-45),
                new("GPIO7","GPIO7",ElectricalType.Bidirectional,50,-30), new("GPIO8_LED","GPIO8 (LED)",ElectricalType.Bidirectional,50,-15),
                new("GPIO9_BOOT","GPIO9/BOOT",ElectricalType.Bidirectional,50,0), new("GPIO10","GPIO10",ElectricalType.Bidirectional,50,15),
                new("GPIO20_RX","GPIO20/RX",ElectricalType.Input,50,30), new("GPIO21_TX","GPIO21/TX",ElectricalType.Output,50,45)
            },
            DefaultParameters = new Dictionary<string,object>{["clockHz"]=160000000,["flashBytes"]=4194304,["ramBytes"]=409600}
        });
        // The ADC channel numbers appear only in the ids: GPIO4_ADC3 is labelled just "GPIO4", so
        // anything that shows labels does not show the channel. Both columns run from y = -90 to
        // 90 in steps of 15 at x = -50 and 50, within the ±117.5 that Height 235 gives. ramBytes
        // 524288 is 512 × 1024 and flashBytes 8388608 is 8 × 1024 × 1024. clockHz 240000000 is the
        // largest clock here and still fits in an int, whose maximum is 2147483647. There is no
        // "mpn" key.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:esp32_s3", Name = "ESP32-S3 DevKitC-1 (Xtensa LX7)", Category = "Microcontrollers",
            SubCategory = "Wireless SoC", Description = "Dual-core Xtensa LX7 at 240MHz with Wi-Fi 4, Bluetooth 5 (LE), vector instructions for AI, 512KB SRAM, 8MB flash, native USB. 3.3 V logic.",
            DefaultValue = "ESP32-S3", Prefix = "MCU", Symbol = SymbolType.McuEsp32, Width = 100, Height = 235,
            Pins = new List<PinDefinition> {
                new("3V3","3V3",ElectricalType.PowerOut,-50,-90), new("EN","EN",ElectricalType.Input,-50,-75), new("GND","GND",ElectricalType.PowerIn,-50,-60),
                new("GPIO4_ADC3","GPIO4",ElectricalType.Bidirectional,-50,-45), new("GPIO5_ADC4","GPIO5",ElectricalType.Bidirectional,-50,-30),
                new("GPIO6_ADC5","GPIO6",ElectricalType.Bidirectional,-50,-15), new("GPIO7_ADC6","GPIO7",ElectricalType.Bidirectional,-50,0),
                new("GPIO15","GPIO15",ElectricalType.Bidirectional,-50,15), new("GPIO16","GPIO16",ElectricalType.Bidirectional,-50,30),
                new("GPIO17","GPIO17",ElectricalType.Bidirectional,-50,45), new("GPIO18","GPIO18",ElectricalType.Bidirectional,-50,60),
                new("GPIO8_SDA","GPIO8/SDA",ElectricalType.Bidirectional,-50,75), new("GPIO9_SCL","GPIO9/SCL",ElectricalType.Bidirectional,-50,90),
                new("5V","5V",ElectricalType.PowerIn,50,-90), new("GPIO43_TX","GPIO43/TX",ElectricalType.Output,50,-75),
                new("GPIO44_RX","GPIO44/RX",ElectricalType.Input,50,-60), new("GPIO1_ADC0","GPIO1",ElectricalType.Bidirectional,50,-45),
                new("GPIO2_ADC1","GPIO2",ElectricalType.Bidirectional,50,-30), new("GPIO42","GPIO42",ElectricalType.Bidirectional,50,-15),
                new("GPIO41","GPIO41",ElectricalType.Bidirectional,50,0), new("GPIO40","GPIO40",ElectricalType.Bidirectional,50,15),
                new("GPIO39","GPIO39",ElectricalType.Bidirectional,50,30), new("GPIO38","GPIO38",ElectricalType.Bidirectional,50,45),
                new("GPIO0_BOOT","GPIO0/BOOT",ElectricalType.Bidirectional,50,60), new("GPIO48_LED","GPIO48 (LED)",ElectricalType.Bidirectional,50,75),
                new("GPIO21","GPIO21",ElectricalType.Bidirectional,50,90)
            },
            DefaultParameters = new Dictionary<string,object>{["clockHz"]=240000000,["flashBytes"]=8388608,["ramBytes"]=524288}
        });

        // ═════════════ ARDUINO / DEV BOARDS ═════════════
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:arduino_uno_r4", Name = "Arduino Uno R4 Minima (RA4M1)", Category = "Microcontrollers",
            SubCategory = "Development Boards", Description = "Renesas RA4M1 Arm Cortex-M4 at 48MHz, 256KB flash, 32KB SRAM, 5 V logic, 14-bit ADC, 12-bit DAC on A0. Uno R3 form factor and pinout.",
            DefaultValue = "Uno R4", Prefix = "MCU", Symbol = SymbolType.McuArduinoUno, Width = 100, Height = 250,
            Pins = new List<PinDefinition> {
                new("5V","5V",ElectricalType.PowerOut,-50,-98), new("3V3","3V3",ElectricalType.PowerOut,-50,-83),
                new("GND","GND",ElectricalType.PowerIn,-50,-68), new("VIN","VIN",ElectricalType.PowerIn,-50,-53),
                new("RESET","RESET",ElectricalType.Input,-50,-38), new("AREF","AREF",ElectricalType.Input,-50,-23),
                new("A0","A0",ElectricalType.Bidirectional,-50,-8), new("A1","A1",ElectricalType.Bidirectional,-50,7),
                new("A2","A2",ElectricalType.Bidirectional,-50,22), new("A3","A3",ElectricalType.Bidirectional,-50,37),
                new("A4_SDA","A4/SDA",ElectricalType.Bidirectional,-50,52), new("A5_SCL","A5/SCL",ElectricalType.Bidirectional,-50,67),
                new("D0_RX","D0/RX",ElectricalType.Input,50,-98), new("D1_TX","D1/TX",ElectricalType.Output,50,-83),
                new("D2","D2",ElectricalType.Bidirectional,50,-68), new("D3_PWM","D3~",ElectricalType.Bidirectional,50,-53),
                new("D4","D4",ElectricalType.Bidirectional,50,-38), new("D5_PWM","D5~",ElectricalType.Bidirectional,50,-23),
                new("D6_PWM","D6~",ElectricalType.Bidirectional,50,-8), new("D7","D7",ElectricalType.Bidirectional,50,7),
                new("D8","D8",ElectricalType.Bidirectional,50,22), new("D9_PWM","D9~",ElectricalType.Bidirectional,50,37),
                new("D10_CS","D10~/CS",ElectricalType.Bidirectional,50,52), new("D11_MOSI","D11~/MOSI",ElectricalType.Output,50,67),
                new("D12_MISO","D12/MISO",ElectricalType.Input,50,82), new("D13_SCK","D13/SCK",ElectricalType.Output,50,97)
            },
            DefaultParameters = new Dictionary<string,object>{["clockHz"]=48000000,["flashBytes"]=262144,["ramBytes"]=32768}
        });

        // ═════════════ ADDITIONAL ICS ═════════════
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:ne555", Name = "NE555 Timer IC", Category = "Logic & ICs",
            SubCategory = "Timers", Description = "Classic 555 timer IC. Monostable, astable, or bistable modes. VCC 4.5–16V. Output sinks/sources up to 200mA.",
            DefaultValue = "NE555", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 80, Height = 80,
            Pins = new List<PinDefinition> {
                new("GND","GND (1)",ElectricalType.PowerIn,-40,30), new("TRIG","TRIG (2)",ElectricalType.Input,-40,15),
                new("OUT","OUT (3)",ElectricalType.Output,40,15), new("RST","RST (4)",ElectricalType.Input,40,30),
                new("CV","CV (5)",ElectricalType.Passive,40,0), new("THRES","THR (6)",ElectricalType.Input,-40,0),
                new("DISCH","DIS (7)",ElectricalType.Output,-40,-15), new("VCC","VCC (8)",ElectricalType.PowerIn,40,-30)
            },
            DefaultParameters = new Dictionary<string,object>{["package"]="DIP-8",["vccMin"]=4.5,["vccMax"]=16.0,["outputCurrent"]="200mA",["mpn"]="NE555P"}
        });
        // Labels carry the DIP-16 pin number in parentheses, but the list does not follow that
        // order: EN2 (9) comes after IN4 (15). The four ground labels all read GND plus a pin
        // number, and the ids GND1 to GND4 are what set those pins apart. VCC and VS sit at x = 0
        // on the top and bottom edges, y = -50 and 50, which is half of Height 100. maxVoltage is
        // written 36.0, so it boxes as a double; without the ".0" it would box as an int.
        // maxCurrentPerChannel stays a string with its unit.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:l293d", Name = "L293D H-Bridge Motor Driver", Category = "Logic & ICs",
            SubCategory = "Motor Drivers", Description = "Quad half-H-bridge driver. Drives two DC motors or one stepper. 36V max motor supply, 600mA per channel, built-in flyback diodes.",
            DefaultValue = "L293D", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 80, Height = 100,
            Pins = new List<PinDefinition> {
                new("EN1","EN1 (1)",ElectricalType.Input,-40,-40), new("IN1","IN1 (2)",ElectricalType.Input,-40,-25),
                new("OUT1","OUT1 (3)",ElectricalType.Output,-40,-10), new("GND1","GND (4)",ElectricalType.PowerIn,-40,5),
                new("GND2","GND (5)",ElectricalType.PowerIn,-40,20), new("OUT2","OUT2 (6)",ElectricalType.Output,-40,35),
                new("IN2","IN2 (7)",ElectricalType.Input,-40,50), new("VS","VS (8)",ElectricalType.PowerIn,0,50),
                new("IN3","IN3 (10)",ElectricalType.Input,40,-40), new("OUT3","OUT3 (11)",ElectricalType.Output,40,-25),
                new("GND3","GND (12)",ElectricalType.PowerIn,40,-10), new("GND4","GND (13)",ElectricalType.PowerIn,40,5),
                new("OUT4","OUT4 (14)",ElectricalType.Output,40,20), new("IN4","IN4 (15)",ElectricalType.Input,40,35),
                new("EN2","EN2 (9)",ElectricalType.Input,40,50), new("VCC","VCC (16)",ElectricalType.PowerIn,0,-50)
            },
            DefaultParameters = new Dictionary<string,object>{["package"]="DIP-16",["maxVoltage"]=36.0,["maxCurrentPerChannel"]="600mA",["mpn"]="L293DNE"}
        });
        // Both eight-bit ports are typed Bidirectional, since the Description has DIR choosing
        // which side drives. A1 to A8 sit at x = -40 and B1 to B8 at x = 40 with matching y
        // values, so An faces Bn across the body. GND and VCC sit at x = 0 on the top and bottom
        // edges, y = -60 and 60. The label "OE#" marks the enable as active-low, while the id
        // stays "OE". The only defaults given are package and mpn.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc245", Name = "74HC245 Octal Bus Transceiver", Category = "Logic & ICs",
            SubCategory = "Buffers", Description = "8-bit bidirectional bus transceiver with 3-state outputs. Direction controlled by DIR pin; OE# enables output.",
            DefaultValue = "74HC245", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 80, Height = 120,
            Pins = new List<PinDefinition> {
                new("DIR","DIR",ElectricalType.Input,-40,-55),
                new("A1","A1",ElectricalType.Bidirectional,-40,-40), new("A2","A2",ElectricalType.Bidirectional,-40,-25),
                new("A3","A3",ElectricalType.Bidirectional,-40,-10), new("A4","A4",ElectricalType.Bidirectional,-40,5),
                new("A5","A5",ElectricalType.Bidirectional,-40,20), new("A6","A6",ElectricalType.Bidirectional,-40,35),
                new("A7","A7",ElectricalType.Bidirectional,-40,50), new("A8","A8",ElectricalType.Bidirectional,-40,65),
                new("GND","GND",ElectricalType.PowerIn,0,-60), new("VCC","VCC",ElectricalType.PowerIn,0,60),
                new("OE","OE#",ElectricalType.Input,40,-55),
                new("B1","B1",ElectricalType.Bidirectional,40,-40), new("B2","B2",ElectricalType.Bidirectional,40,-25),
                new("B3","B3",ElectricalType.Bidirectional,40,-10), new("B4","B4",ElectricalType.Bidirectional,40,5),
                new("B5","B5",ElectricalType.Bidirectional,40,20), new("B6","B6",ElectricalType.Bidirectional,40,35),
                new("B7","B7",ElectricalType.Bidirectional,40,50), new("B8","B8",ElectricalType.Bidirectional,40,65)
            },
            DefaultParameters = new Dictionary<string,object>{["package"]="DIP-20",["mpn"]="SN74HC245N"}
        });
        // D1 to D8 are Input pins on the left and Q1 to Q8 are Output pins on the right at the
        // same y values, so Dn faces Qn. OE, shown as active-low by the '#' in its label, and LE
        // head the two columns at y = -55. VCC sits at y = -60 and GND at 60 on the centre line,
        // the reverse of their placement in the 74HC245 entry above.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc373", Name = "74HC373 Octal Latch", Category = "Logic & ICs",
            SubCategory = "Latches", Description = "8-bit transparent D-type latch with 3-state outputs. Data captured on falling LE edge; outputs enabled by OE# low.",
            DefaultValue = "74HC373", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 80, Height = 120,
            Pins = new List<PinDefinition> {
                new("OE","OE#",ElectricalType.Input,-40,-55),
                new("D1","D1",ElectricalType.Input,-40,-40), new("D2","D2",ElectricalType.Input,-40,-25), new("D3","D3",ElectricalType.Input,-40,-10), new("D4","D4",ElectricalType.Input,-40,5),
                new("D5","D5",ElectricalType.Input,-40,20), new("D6","D6",ElectricalType.Input,-40,35), new("D7","D7",ElectricalType.Input,-40,50), new("D8","D8",ElectricalType.Input,-40,65),
                new("LE","LE",ElectricalType.Input,40,-55),
                new("GND","GND",ElectricalType.PowerIn,0,60), new("VCC","VCC",ElectricalType.PowerIn,0,-60),
                new("Q1","Q1",ElectricalType.Output,40,-40), new("Q2","Q2",ElectricalType.Output,40,-25), new("Q3","Q3",ElectricalType.Output,40,-10), new("Q4","Q4",ElectricalType.Output,40,5),
                new("Q5","Q5",ElectricalType.Output,40,20), new("Q6","Q6",ElectricalType.Output,40,35), new("Q7","Q7",ElectricalType.Output,40,50), new("Q8","Q8",ElectricalType.Output,40,65)
            },
            DefaultParameters = new Dictionary<string,object>{["package"]="DIP-20",["mpn"]="SN74HC373N"}
        });
        // Uses the same 20-pin layout as the latch entry above. A1 to A8 are inputs and Y1 to Y8
        // are outputs, facing each other at matching y values. The two active-low enables, OE1#
        // and OE2#, take the y = -55 slots on either side. The definition records pin types,
        // positions, package and mpn; the inverting behaviour appears only in the Name and
        // Description text.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:74hc540", Name = "74HC540 Octal Inverting Buffer", Category = "Logic & ICs",
            SubCategory = "Buffers", Description = "8-bit inverting 3-state buffer/line driver. OE1# and OE2# active-low output enable.",
            DefaultValue = "74HC540", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 80, Height = 120,
            Pins = new List<PinDefinition> {
                new("OE1","OE1#",ElectricalType.Input,-40,-55),
                new("A1","A1",ElectricalType.Input,-40,-40), new("A2","A2",ElectricalType.Input,-40,-25), new("A3","A3",ElectricalType.Input,-40,-10), new("A4","A4",ElectricalType.Input,-40,5),
                new("A5","A5",ElectricalType.Input,-40,20), new("A6","A6",ElectricalType.Input,-40,35), new("A7","A7",ElectricalType.Input,-40,50), new("A8","A8",ElectricalType.Input,-40,65),
                new("GND","GND",ElectricalType.PowerIn,0,60), new("VCC","VCC",ElectricalType.PowerIn,0,-60),
                new("OE2","OE2#",ElectricalType.Input,40,-55),
                new("Y1","Y1",ElectricalType.Output,40,-40), new("Y2","Y2",ElectricalType.Output,40,-25), new("Y3","Y3",ElectricalType.Output,40,-10), new("Y4","Y4",ElectricalType.Output,40,5),
                new("Y5","Y5",ElectricalType.Output,40,20), new("Y6","Y6",ElectricalType.Output,40,35), new("Y7","Y7",ElectricalType.Output,40,50), new("Y8","Y8",ElectricalType.Output,40,65)
            },
            DefaultParameters = new Dictionary<string,object>{["package"]="DIP-20",["mpn"]="SN74HC540N"}
        });

        // ═════════════ ENVIRONMENTAL & DISTANCE SENSORS ═════════════
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:ds18b20", Name = "DS18B20 1-Wire Temp Sensor", Category = "Displays & Sensors",
            SubCategory = "Temperature Sensors", Description = "1-Wire digital thermometer. -55°C to +125°C, ±0.5°C accuracy, 9–12 bit resolution. Requires 4.7kΩ pull-up to VDD.",
            DefaultValue = "DS18B20", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 40, Height = 40,
            Pins = new List<PinDefinition> {
                new("GND","GND",ElectricalType.PowerIn,-20,15), new("DQ","DQ",ElectricalType.Bidirectional,0,-20), new("VDD","VDD/VCC",ElectricalType.PowerIn,20,15)
            },
            DefaultParameters = new Dictionary<string,object>{["package"]="TO-92",["tempMin"]=-55.0,["tempMax"]=125.0,["mpn"]="DS18B20+"}
        });
        // rangeMin 0.02 and rangeMax 4.0 are the Description's 2 cm and 400 cm written in metres,
        // and distanceM 1.0 falls inside that span. All four pins lie on one row at y = -15,
        // spaced 20 apart from x = -30 to 30, which are the edges of Width 60. TRIG is typed Input
        // and ECHO Output, matching the Description's roles of trigger pulse in and echo level
        // out.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:hc_sr04", Name = "HC-SR04 Ultrasonic Sensor", Category = "Displays & Sensors",
            SubCategory = "Distance Sensors", Description = "Ultrasonic distance sensor. Range 2cm–400cm, ±3mm accuracy. Trigger with 10µs pulse; ECHO pin high for duration proportional to distance.",
            DefaultValue = "HC-SR04", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 60, Height = 40,
            Pins = new List<PinDefinition> {
                new("VCC","VCC",ElectricalType.PowerIn,-30,-15), new("TRIG","TRIG",ElectricalType.Input,-10,-15), new("ECHO","ECHO",ElectricalType.Output,10,-15), new("GND","GND",ElectricalType.PowerIn,30,-15)
            },
            DefaultParameters = new Dictionary<string,object>{["package"]="Module",["rangeMin"]=0.02,["rangeMax"]=4.0,["distanceM"]=1.0,["mpn"]="HC-SR04"}
        });
        // Pins sit on the side edges at x = -25 and 25 for Width 50. addr0 and addr1 are the
        // strings "0x76" and "0x77", not integers, so anything that needs a numeric bus address
        // has to parse the hex text. pressureHpa 1013.25 is a double that lies inside the 300–1100
        // hPa range the Description gives. SDA is the only Bidirectional pin; SCL, SDO and CSB are
        // typed Input.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:bmp280", Name = "BMP280 Pressure/Temp Sensor", Category = "Displays & Sensors",
            SubCategory = "Environmental Sensors", Description = "I2C/SPI barometric pressure (300–1100hPa) and temperature (-40 to +85°C) sensor. ±1hPa pressure accuracy. 1.8–3.6V supply.",
            DefaultValue = "BMP280", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 50, Height = 50,
            Pins = new List<PinDefinition> {
                new("VCC","VCC/VDDIO",ElectricalType.PowerIn,-25,-20), new("GND","GND",ElectricalType.PowerIn,-25,20),
                new("SDA","SDI/SDA",ElectricalType.Bidirectional,25,-20), new("SCL","SCK/SCL",ElectricalType.Input,25,-5),
                new("SDO","SDO",ElectricalType.Input,25,10), new("CSB","CSB",ElectricalType.Input,25,25)
            },
            DefaultParameters = new Dictionary<string,object>{["package"]="LGA-8",["interface"]="I2C/SPI",["addr0"]="0x76",["addr1"]="0x77",["pressureHpa"]=1013.25,["mpn"]="BMP280"}
        });

        // ═════════════ MORE PASSIVES & ACTIVES ═════════════
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:mosfet_pch", Name = "P-Channel MOSFET (IRF9540N)", Category = "Passives & Discretes",
            SubCategory = "Transistors", Description = "P-channel power MOSFET. Vgs(th) ≈ -2V to -4V. Rds(on) = 0.117Ω. Used for high-side switching and load switches.",
            DefaultValue = "IRF9540N", Prefix = "Q", Symbol = SymbolType.MosfetPch, Width = 30, Height = 40,
            Pins = new List<PinDefinition> { new("G","Gate",ElectricalType.Input,-15,0), new("D","Drain",ElectricalType.Passive,0,-20), new("S","Source",ElectricalType.Passive,0,20) },
            DefaultParameters = new Dictionary<string,object>{["package"]="TO-220",["vds"]="-100V",["ids"]="-23A",["rdsOn"]="0.117Ω",["mpn"]="IRF9540NPBF"}
        });
        // The three pins follow the layout of the P-channel MOSFET entry above. Base, the control
        // pin, is at (-15, 0) on the left edge of Width 30. Collector is at the top and Emitter at
        // the bottom, y = -20 and 20, half of Height 40. Base is Input, while Collector and
        // Emitter are Passive. vceo and ic keep their negative sign inside unit strings, "-40V"
        // and "-200mA", and hFE is the range string "100-300", so none of these is numeric.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:bjt_pnp_2n3906", Name = "PNP Transistor (2N3906)", Category = "Passives & Discretes",
            SubCategory = "Transistors", Description = "General-purpose PNP bipolar junction transistor. Vceo = -40V, Ic = -200mA, hFE = 100–300. Complement to 2N3904.",
            DefaultValue = "2N3906", Prefix = "Q", Symbol = SymbolType.BjtPnp, Width = 30, Height = 40,
            Pins = new List<PinDefinition> { new("B","Base",ElectricalType.Input,-15,0), new("C","Collector",ElectricalType.Passive,0,-20), new("E","Emitter",ElectricalType.Passive,0,20) },
            DefaultParameters = new Dictionary<string,object>{["package"]="TO-92",["vceo"]="-40V",["ic"]="-200mA",["hFE"]="100-300",["mpn"]="2N3906"}
        });
        // Both pins are Passive and sit at x = -15 and 15, the ends of Width 30, on the centre
        // line. The microcontroller entries store clock rate as an int in clockHz, but frequency
        // here is the string "16MHz". Any numeric use has to parse the value and scale its unit.
        // loadCapacitance is likewise a unit string.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:crystal_16mhz", Name = "16MHz Crystal Oscillator", Category = "Passives & Discretes",
            SubCategory = "Crystals", Description = "16MHz fundamental mode quartz crystal. Used with MCU XTAL1/XTAL2 pins (requires two 22pF load capacitors).",
            DefaultValue = "16MHz", Prefix = "Y", Symbol = SymbolType.Crystal, Width = 30, Height = 20,
            Pins = new List<PinDefinition> { new("1","XTAL1",ElectricalType.Passive,-15,0), new("2","XTAL2",ElectricalType.Passive,15,0) },
            DefaultParameters = new Dictionary<string,object>{["package"]="HC-49",["frequency"]="16MHz",["loadCapacitance"]="18pF",["mpn"]="CSTCE16M0V53-R0"}
        });
        // tripCurrent "1A" is twice holdCurrent "500mA"; these are the two thresholds the
        // Description gives. Both are unit strings, so comparing them means parsing each and
        // scaling to one unit first: 1 A becomes 1000 mA against 500 mA. Pins 1 and 2 are Passive
        // at x = -15 and 15 on Width 30.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:fuse_500ma", Name = "500mA Polyfuse (Resettable)", Category = "Passives & Discretes",
            SubCategory = "Protection", Description = "Resettable PPTC fuse. Hold current 500mA, trip current 1A. Automatically resets after fault condition is removed.",
            DefaultValue = "500mA", Prefix = "F", Symbol = SymbolType.Fuse, Width = 30, Height = 20,
            Pins = new List<PinDefinition> { new("1","1",ElectricalType.Passive,-15,0), new("2","2",ElectricalType.Passive,15,0) },
            DefaultParameters = new Dictionary<string,object>{["package"]="1812",["holdCurrent"]="500mA",["tripCurrent"]="1A",["mpn"]="MF-MSMF050-2"}
        });
        // WIPER sits at the bottom centre, (0, 15), between the end pins at (-20, -10) and (20,
        // -10), which are the edges of Width 40. The ids "1" and "2" carry the labels CW and CCW.
        // wiperPosition is the double 0.5, stored next to taper "Linear". DefaultValue "1k" holds
        // the total resistance only as text.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:trimpot_1k", Name = "1kΩ Trimpot", Category = "Passives & Discretes",
            SubCategory = "Resistors", Description = "Single-turn horizontal SMD trimpot (variable resistor). 1kΩ total resistance, adjustable wiper position.",
            DefaultValue = "1k", Prefix = "RV", Symbol = SymbolType.Potentiometer, Width = 40, Height = 30,
            Pins = new List<PinDefinition> { new("1","CW",ElectricalType.Passive,-20,-10), new("WIPER","WIPER",ElectricalType.Passive,0,15), new("2","CCW",ElectricalType.Passive,20,-10) },
            DefaultParameters = new Dictionary<string,object>{["package"]="3296W",["taper"]="Linear",["wiperPosition"]=0.5,["mpn"]="3296W-1-102LF"}
        });

        // ═════════════ MORE CONNECTORS & POWER ═════════════
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:usb_c_connector", Name = "USB-C Connector", Category = "Connectors & Power",
            SubCategory = "USB", Description = "USB Type-C receptacle connector. VBUS (5V power), D+ / D- (data), CC1/CC2 (orientation detection), GND.",
            DefaultValue = "USB-C", Prefix = "J", Symbol = SymbolType.Connector, Width = 50, Height = 60,
            Pins = new List<PinDefinition> {
                new("VBUS","VBUS (5V)",ElectricalType.PowerIn,-25,-25), new("DP","D+",ElectricalType.Bidirectional,-25,-10),
                new("DM","D-",ElectricalType.Bidirectional,-25,5), new("CC1","CC1",ElectricalType.Bidirectional,25,-25),
                new("CC2","CC2",ElectricalType.Bidirectional,25,-10), new("GND","GND",ElectricalType.PowerIn,0,30)
            },
            DefaultParameters = new Dictionary<string,object>{["package"]="SMD",["standard"]="USB 2.0 Type-C",["mpn"]="UJ20-C-H-G-SMT-TR"}
        });
        // Both pins sit on the left edge at x = -20 for Width 40, 20 apart vertically. VIN is
        // typed PowerIn like GND, and the centre-positive polarity the Description mentions is
        // recorded only in that text and in the "(+)" and "(-)" of the labels. outer and inner are
        // strings with millimetre units.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:dc_barrel_jack", Name = "DC Barrel Jack (5.5/2.1mm)", Category = "Connectors & Power",
            SubCategory = "Power Connectors", Description = "5.5mm outer / 2.1mm inner DC power jack. Center-positive convention. Accepts 5–24V wall adapter plugs.",
            DefaultValue = "5.5/2.1mm", Prefix = "J", Symbol = SymbolType.Connector, Width = 40, Height = 30,
            Pins = new List<PinDefinition> { new("VIN","VIN (+)",ElectricalType.PowerIn,-20,-10), new("GND","GND (-)",ElectricalType.PowerIn,-20,10) },
            DefaultParameters = new Dictionary<string,object>{["package"]="THT",["outer"]="5.5mm",["inner"]="2.1mm",["mpn"]="PJ-002A"}
        });
        // The ids "1" to "4" are digit strings, and each label is just "Pin" plus that digit. All
        // four pins are Passive on the left edge, x = -10, half of Width 20. Their y values, -22,
        // -7, 7 and 22, stay within the ±30 of Height 60. The I2C and UART roles listed in the
        // Description are not given to any pin, so which signal sits on which pin is left to the
        // schematic.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:header_4pin", Name = "4-Pin Male Header", Category = "Connectors & Power",
            SubCategory = "Headers", Description = "2.54mm pitch 4-pin male header strip. Used for I2C breakout (VCC, GND, SDA, SCL), UART, or general purpose connections.",
            DefaultValue = "4-Pin", Prefix = "J", Symbol = SymbolType.Connector, Width = 20, Height = 60,
            Pins = new List<PinDefinition> {
                new("1","Pin 1",ElectricalType.Passive,-10,-22), new("2","Pin 2",ElectricalType.Passive,-10,-7),
                new("3","Pin 3",ElectricalType.Passive,-10,7), new("4","Pin 4",ElectricalType.Passive,-10,22)
            },
            DefaultParameters = new Dictionary<string,object>{["package"]="2.54mm THT",["mpn"]="PEC04DAAN"}
        });
        // A 70 Ω coil on 5 V draws 5 / 70 ≈ 0.0714 A, which is the 71 mA in the Description. The
        // coil pins are Input on the left at x = -25, and the contacts COM, NO and NC are Passive
        // on the right at x = 25, for Width 50. COIL+ and COIL- are the only pin ids in this
        // method with '+' or '-' signs. coilVoltage, coilResistance and contactRating are unit
        // strings, not numbers. This is the last definition the method adds.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:relay_5v_spdt", Name = "5V SPDT Relay", Category = "Connectors & Power",
            SubCategory = "Relays", Description = "5V coil SPDT relay. Coil resistance ≈70Ω (71mA drive current). Contacts rated 10A/250VAC. Use flyback diode across coil.",
            DefaultValue = "5V SPDT", Prefix = "K", Symbol = SymbolType.Relay, Width = 50, Height = 60,
            Pins = new List<PinDefinition> {
                new("COIL+","Coil+",ElectricalType.Input,-25,-25), new("COIL-","Coil-",ElectricalType.Input,-25,-10),
                new("COM","COM",ElectricalType.Passive,25,-25), new("NO","NO",ElectricalType.Passive,25,-10), new("NC","NC",ElectricalType.Passive,25,5)
            },
            DefaultParameters = new Dictionary<string,object>{["package"]="THT",["coilVoltage"]="5V",["coilResistance"]="70Ω",["contactRating"]="10A/250VAC",["mpn"]="SRD-05VDC-SL-C"}
        });
    }
}
