/*
 * Builds a process-wide catalog of component definitions and answers lookups on it by id, alias or
 * category. The static constructor fills the shared _catalog list once by calling the seed methods
 * in a fixed order, and every lookup afterwards reads that same list. FindById first tries an
 * exact, case-sensitive id match. Only on a miss does it map the id through a case-insensitive
 * alias table to a canonical id and search once more. Each seeded definition fixes its symbol,
 * size, pin offsets and a loosely typed bag of default parameters. The pin table and the
 * pin-function map are field initializers, so they already exist when the seed methods run.
 */
using Bastion.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bastion.Core.Library;

public static partial class StandardLibraryCatalog
{
    /// <summary>
    /// Shared store for the definitions, kept in the order the seed methods append them. That order
    /// is the order All and GetByCategory yield, and it decides which entry FindById returns when
    /// two entries share an id.
    /// </summary>
    private static readonly List<ComponentDefinition> _catalog = [];
    /// <summary>
    /// Maps alternate ids to canonical ids. The OrdinalIgnoreCase comparer lets alias keys match in
    /// any case, unlike the exact catalog search in FindById. The initializer uses indexer
    /// assignment, so a repeated key would overwrite the earlier value instead of throwing. Targets
    /// are not looked up again in this table, so an alias must point straight at a seeded id, not
    /// at another alias.
    /// </summary>
    private static readonly Dictionary<string, string> _idAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["std:mcu_arduino_uno"] = "std:atmega328p_uno",
        ["std:arduino_uno"] = "std:atmega328p_uno",
        ["std:mcu_esp32"] = "std:esp32_wroom_32",
        ["std:esp32"] = "std:esp32_wroom_32",
        ["std:mcu_arduino_mega"] = "std:arduino_mega",
        ["std:mcu_arduino_nano"] = "std:arduino_nano",
        ["std:rp2040"] = "std:rp2040_pico",
        ["std:pico"] = "std:rp2040_pico",
        ["std:raspberry_pi_pico"] = "std:rp2040_pico",
        ["std:stm32"] = "std:stm32f103",
        ["std:blue_pill"] = "std:stm32f103",
        ["std:stm32f103c8t6"] = "std:stm32f103",
        ["std:tiny85"] = "std:attiny85",
        ["std:mcu_attiny85"] = "std:attiny85",
        ["std:nodemcu"] = "std:esp8266",
        ["std:esp-12e"] = "std:esp8266",
        ["std:wemos_d1"] = "std:esp8266",
        ["std:teensy"] = "std:teensy40",
        ["std:teensy4"] = "std:teensy40",
        ["std:teensy4.0"] = "std:teensy40",
        ["std:picow"] = "std:pico_w",
        ["std:rp2040_w"] = "std:pico_w",
        ["std:atmega328p"] = "std:atmega328p_dip",
        ["std:atmega328"] = "std:atmega328p_dip",
        ["std:atmega328_dip"] = "std:atmega328p_dip",
        ["std:pico2"] = "std:rp2350_pico2",
        ["std:rp2350"] = "std:rp2350_pico2",
        ["std:raspberry_pi_pico_2"] = "std:rp2350_pico2",
        ["std:esp32c3"] = "std:esp32_c3",
        ["std:esp32_c3_devkit"] = "std:esp32_c3",
        ["std:esp32s3"] = "std:esp32_s3",
        ["std:esp32_s3_devkit"] = "std:esp32_s3",
        ["std:uno_r4"] = "std:arduino_uno_r4",
        ["std:arduino_uno_r4_minima"] = "std:arduino_uno_r4",
        ["std:ra4m1"] = "std:arduino_uno_r4",
        ["std:display_oled_ssd1306"] = "std:oled_ssd1306",
        ["std:oled_128x64"] = "std:oled_ssd1306",
        ["std:oled"] = "std:oled_ssd1306",
        ["std:ssd1306"] = "std:oled_ssd1306",
        ["std:lcd_16x2_hd44780"] = "std:lcd_1602_i2c",
        ["std:lcd_16x2"] = "std:lcd_1602_i2c",
        ["std:lcd1602"] = "std:lcd_1602_i2c",
        ["std:lcd_i2c"] = "std:lcd_1602_i2c",
        ["std:max7219"] = "std:max7219_matrix",
        ["std:led_matrix"] = "std:max7219_matrix",
        ["std:matrix_8x8"] = "std:max7219_matrix",
        ["std:sensor_mpu6050"] = "std:mpu6050",
        ["std:imu_mpu6050"] = "std:mpu6050",
        ["std:gyro"] = "std:mpu6050",
        ["std:accelerometer"] = "std:mpu6050",
        ["std:sensor_dht22"] = "std:dht22",
        ["std:gps_neo6m"] = "std:neo6m_gps",
        ["std:thermometer_ds18b20"] = "std:ds18b20",
        ["std:1wire_temp"] = "std:ds18b20",
        ["std:ultrasonic_hcsr04"] = "std:hc_sr04",
        ["std:hcsr04"] = "std:hc_sr04",
        ["std:pressure_bmp280"] = "std:bmp280",
        ["std:bme680_sensor"] = "std:bme680",
        ["std:voc_sensor"] = "std:bme680",
        ["std:air_quality"] = "std:bme680",
        ["std:servo"] = "std:servo_sg90",
        ["std:sg90"] = "std:servo_sg90",
        ["std:micro_servo"] = "std:servo_sg90",
        ["std:a4988"] = "std:stepper_a4988",
        ["std:stepper_driver"] = "std:stepper_a4988",
        ["std:pololu_a4988"] = "std:stepper_a4988",
        ["std:beeper"] = "std:piezo_buzzer",
        ["std:sounder"] = "std:piezo_buzzer",
        ["std:gate_and_74hc08"] = "std:74hc08",
        ["std:gate_or_74hc32"] = "std:74hc32",
        ["std:gate_not_74hc04"] = "std:74hc04",
        ["std:gate_nand_74hc00"] = "std:74hc00",
        ["std:gate_nor_74hc02"] = "std:74hc02",
        ["std:gate_xor_74hc86"] = "std:74hc86",
        ["std:mcp23017_dip"] = "std:mcp23017",
        ["std:i2c_gpio_expander"] = "std:mcp23017",
        ["std:io_expander"] = "std:mcp23017",
        ["std:timer_555"] = "std:ne555",
        ["std:timer_ne555"] = "std:ne555",
        ["std:555"] = "std:ne555",
        ["std:opamp_lm358"] = "std:lm358",
        ["std:7805"] = "std:lm7805",
        ["std:vreg_7805"] = "std:lm7805",
        ["std:lm317t"] = "std:lm317",
        ["std:adj_regulator"] = "std:lm317",
        ["std:tp4056"] = "std:tp4056_module",
        ["std:lipo_charger"] = "std:tp4056_module",
        ["std:battery_charger"] = "std:tp4056_module",
        ["std:hbridge_l293d"] = "std:l293d",
        ["std:motor_driver"] = "std:l293d",
        ["std:pc817"] = "std:optocoupler_pc817",
        ["std:optocoupler"] = "std:optocoupler_pc817",
        ["std:optoisolator"] = "std:optocoupler_pc817",
        ["std:ky040"] = "std:rotary_encoder",
        ["std:encoder"] = "std:rotary_encoder",
        ["std:rotary"] = "std:rotary_encoder",
        ["std:voltage_source"] = "std:dc_voltage_source",
        ["std:vdc"] = "std:dc_voltage_source",
        ["std:vac"] = "std:ac_voltage_source",
        ["std:cap"] = "std:capacitor",
        ["std:cap_polarized"] = "std:capacitor_polarized",
        ["std:res"] = "std:resistor",
        ["std:ind"] = "std:inductor",
        ["std:xtal"] = "std:crystal_16mhz",
        ["std:crystal"] = "std:crystal_16mhz",
        ["std:fuse"] = "std:fuse_500ma",
        ["std:diode"] = "std:diode_1n4148",
        ["std:npn"] = "std:bjt_npn",
        ["std:pnp"] = "std:bjt_pnp",
        ["std:nmos"] = "std:mosfet_nch",
        ["std:pmos"] = "std:mosfet_pch",
        ["std:p_mosfet"] = "std:mosfet_pch",
        ["std:2n3906"] = "std:bjt_pnp_2n3906",
        ["std:usb_c"] = "std:usb_c_connector",
        ["std:barrel_jack"] = "std:dc_barrel_jack",
        ["std:power_jack"] = "std:dc_barrel_jack",
        ["std:header_4p"] = "std:header_4pin",
        ["std:relay"] = "std:relay_5v_spdt"
    };
    /// <summary>
    /// Computed once during type initialization by BuildMegaPortPins. Field initializers run before
    /// the static constructor body, so this table is ready before any seed method runs.
    /// </summary>
    private static readonly (string Port, int Bit, string Function)[] MegaPortPins = BuildMegaPortPins();
    /// <summary>
    /// Keyed by pin names such as PA9 with the default case-sensitive comparer, so lookups must use
    /// this exact upper-case spelling. A pin with no entry simply has no function label. Several
    /// pins share the same label, so the map cannot be inverted one-to-one.
    /// </summary>
    private static readonly Dictionary<string, string> Stm32F4Functions = new()
    {
        ["PA0"] = "ADC0",
        ["PA1"] = "ADC1",
        ["PA2"] = "TX2",
        ["PA3"] = "RX2",
        ["PA4"] = "ADC4",
        ["PA5"] = "SCK1",
        ["PA6"] = "MISO1",
        ["PA7"] = "MOSI1",
        ["PA8"] = "TIM1",
        ["PA9"] = "TX1",
        ["PA10"] = "RX1",
        ["PA11"] = "USBDM",
        ["PA12"] = "USBDP",
        ["PA13"] = "SWDIO",
        ["PA14"] = "SWCLK",
        ["PA15"] = "TIM2",
        ["PB0"] = "ADC8",
        ["PB1"] = "ADC9",
        ["PB6"] = "SCL1",
        ["PB7"] = "SDA1",
        ["PB8"] = "SCL1B",
        ["PB9"] = "SDA1B",
        ["PB10"] = "SCL2",
        ["PB11"] = "SDA2",
        ["PB13"] = "SCK2",
        ["PB14"] = "MISO2",
        ["PB15"] = "MOSI2",
        ["PC0"] = "ADC10",
        ["PC1"] = "ADC11",
        ["PC2"] = "ADC12",
        ["PC3"] = "ADC13",
        ["PC4"] = "ADC14",
        ["PC5"] = "ADC15",
        ["PC6"] = "TX6",
        ["PC7"] = "RX6",
        ["PC10"] = "TX3",
        ["PC11"] = "RX3",
        ["PC13"] = "LED",
        ["PD12"] = "LED",
        ["PD13"] = "LED",
        ["PD14"] = "LED",
        ["PD15"] = "LED"
    };

    /// <summary>
    /// Runs once, before the first use of any member, and fills _catalog in the listed order. If
    /// any seed method throws, type initialization fails and every later use of the class throws
    /// TypeInitializationException. A single bad entry therefore breaks all lookups, not just its
    /// own.
    /// </summary>
    static StandardLibraryCatalog()
    {
        // Passive parts are appended first, so they lead All and are the ones FindById returns if
        // a later seed reuses one of their ids.
        SeedPassivesAndDiscretes();
        SeedLogicAndICs();
        SeedDisplaysAndSensors();
        SeedMicrocontrollers();
        SeedActuatorsAndAudio();
        SeedExpandedComponents();
        SeedModulesAndBoards();
        SeedDroneAndMarineParts();
    }

    /// <summary>
    /// Returns the backing list itself, typed as read-only, rather than a copy. Enumerating it
    /// yields definitions in seed order.
    /// </summary>
    public static IReadOnlyList<ComponentDefinition> All => _catalog;

    /// <summary>
    /// Returns the definition for an id or alias, or null when neither resolves. For example,
    /// "STD:Pico" misses the exact search because Id equality is ordinal and case-sensitive. It
    /// then matches the alias key "std:pico" case-insensitively, which gives "std:rp2040_pico", and
    /// that id is searched exactly. By contrast, "std:RESISTOR" returns null: it differs in case
    /// from the seeded id and is not an alias key.
    /// </summary>
    public static ComponentDefinition? FindById(string definitionId)
    {
        // An exact id beats any alias, so an alias key that equals a real id never takes effect.
        // With duplicate ids the earliest seeded entry is returned. Both searches scan the whole
        // list linearly.
        var found = _catalog.FirstOrDefault(c => c.Id == definitionId);
        if (found != null)
            return found;
        // A null definitionId gets past the first search and reaches this call, and
        // Dictionary.TryGetValue throws ArgumentNullException for a null key, so callers must pass
        // a non-null id. A resolved alias still yields null if no definition carries the canonical
        // id.
        if (_idAliases.TryGetValue(definitionId, out var canonicalId))
            return _catalog.FirstOrDefault(c => c.Id == canonicalId);
        return null;
    }
    /// <summary>
    /// Filters on exact, case-sensitive category text and is evaluated lazily on each enumeration.
    /// An unknown category yields an empty sequence, not null. For example, "Passives &amp;
    /// Discretes" includes the entries seeded below in seed order, while "passives &amp; discretes"
    /// yields nothing.
    /// </summary>
    public static IEnumerable<ComponentDefinition> GetByCategory(string category) =>
        _catalog.Where(c => c.Category == category);

    /// <summary>
    /// Appends the basic parts. In every entry here a pin's x offset is either 0 or half the Width,
    /// for example ±20 on a width of 40, so keep offsets in step when a width changes.
    /// DefaultParameters mix unit-suffixed strings with plain doubles, so readers must check each
    /// value's type and tolerate keys that are absent from some entries.
    /// </summary>
    private static void SeedPassivesAndDiscretes()
    {
        // The resistor sets tolerance and powerRating as strings with units, which need parsing
        // before numeric use, while unitPrice is already a double. Pins sit at ±20, half the width
        // of 40. The "std:res" alias resolves here.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:resistor",
            Name = "Resistor",
            Category = "Passives & Discretes",
            SubCategory = "Resistors",
            Description = "Standard two-terminal passive linear resistor.",
            DefaultValue = "10k",
            Prefix = "R",
            Symbol = SymbolType.Resistor,
            Width = 40.0,
            Height = 20.0,
            Pins = new List<PinDefinition>
            {
                new("1", "1", ElectricalType.Passive, -20.0, 0.0),
                new("2", "2", ElectricalType.Passive, 20.0, 0.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["package"] = "0805",
                ["tolerance"] = "1%",
                ["powerRating"] = "0.125W",
                ["mpn"] = "RC0805FR-0710KL",
                ["unitPrice"] = 0.01
            }
        });

        // The wiper sits at y 15, half the height of 30, on the opposite side from the two ends at
        // y -10. Its wiperPosition is stored as the double 0.5 rather than as text.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:potentiometer",
            Name = "Potentiometer",
            Category = "Passives & Discretes",
            SubCategory = "Resistors",
            Description = "Three-terminal variable resistor with adjustable wiper.",
            DefaultValue = "10k",
            Prefix = "RV",
            Symbol = SymbolType.Potentiometer,
            Width = 40.0,
            Height = 30.0,
            Pins = new List<PinDefinition>
            {
                new("1", "CW", ElectricalType.Passive, -20.0, -10.0),
                new("2", "WIPER", ElectricalType.Passive, 0.0, 15.0),
                new("3", "CCW", ElectricalType.Passive, 20.0, -10.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["taper"] = "Linear",
                ["wiperPosition"] = 0.5
            }
        });

        // Target of the "std:cap" alias. Its two pins at ±15 match half the width of 30.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:capacitor",
            Name = "Ceramic Capacitor",
            Category = "Passives & Discretes",
            SubCategory = "Capacitors",
            Description = "Non-polarized ceramic decoupling capacitor.",
            DefaultValue = "100nF",
            Prefix = "C",
            Symbol = SymbolType.Capacitor,
            Width = 30.0,
            Height = 20.0,
            Pins = new List<PinDefinition>
            {
                new("1", "1", ElectricalType.Passive, -15.0, 0.0),
                new("2", "2", ElectricalType.Passive, 15.0, 0.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["package"] = "0805",
                ["voltageRating"] = "50V",
                ["dielectric"] = "X7R",
                ["mpn"] = "CC0805KRX7R9BB104",
                ["unitPrice"] = 0.015
            }
        });

        // Polarity is carried only by the pin ids "+" and "-"; both pins are typed Passive. The
        // "std:cap_polarized" alias resolves here.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:capacitor_polarized",
            Name = "Electrolytic Capacitor",
            Category = "Passives & Discretes",
            SubCategory = "Capacitors",
            Description = "Polarized aluminum electrolytic filter capacitor.",
            DefaultValue = "100uF",
            Prefix = "C",
            Symbol = SymbolType.CapacitorPolarized,
            Width = 30.0,
            Height = 20.0,
            Pins = new List<PinDefinition>
            {
                new("+", "+", ElectricalType.Passive, -15.0, 0.0),
                new("-", "-", ElectricalType.Passive, 15.0, 0.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["package"] = "Radial-D6.3",
                ["voltageRating"] = "25V",
                ["mpn"] = "UVR1E101MDD",
                ["unitPrice"] = 0.08
            }
        });

        // Sets no package or unitPrice key, unlike the resistor and capacitors, so code reading
        // DefaultParameters must handle missing keys. The "std:ind" alias resolves here.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:inductor",
            Name = "Inductor",
            Category = "Passives & Discretes",
            SubCategory = "Inductors",
            Description = "Power choke / filter inductor.",
            DefaultValue = "10uH",
            Prefix = "L",
            Symbol = SymbolType.Inductor,
            Width = 40.0,
            Height = 20.0,
            Pins = new List<PinDefinition>
            {
                new("1", "1", ElectricalType.Passive, -20.0, 0.0),
                new("2", "2", ElectricalType.Passive, 20.0, 0.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["currentRating"] = "1.5A",
                ["mpn"] = "SRR1260-100M"
            }
        });

        // Pins use ids A and K with the full names Anode and Cathode. The zener and both LEDs
        // repeat this exact pin layout and size, so anode and cathode are found by the same ids
        // across all four.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:diode_1n4148",
            Name = "Diode (1N4148)",
            Category = "Passives & Discretes",
            SubCategory = "Diodes",
            Description = "High-speed small-signal switching diode.",
            DefaultValue = "1N4148",
            Prefix = "D",
            Symbol = SymbolType.Diode,
            Width = 30.0,
            Height = 20.0,
            Pins = new List<PinDefinition>
            {
                new("A", "Anode", ElectricalType.Passive, -15.0, 0.0),
                new("K", "Cathode", ElectricalType.Passive, 15.0, 0.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["forwardVoltage"] = "0.7V",
                ["maxCurrent"] = "200mA",
                ["mpn"] = "1N4148TR"
            }
        });

        // Same pins and size as the 1N4148 entry; only the symbol and parameters differ.
        // zenerVoltage repeats the DefaultValue text, so the two must be edited together.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:diode_zener",
            Name = "Zener Diode (5.1V)",
            Category = "Passives & Discretes",
            SubCategory = "Diodes",
            Description = "Voltage regulation and clamp zener diode.",
            DefaultValue = "5.1V",
            Prefix = "D",
            Symbol = SymbolType.ZenerDiode,
            Width = 30.0,
            Height = 20.0,
            Pins = new List<PinDefinition>
            {
                new("A", "Anode", ElectricalType.Passive, -15.0, 0.0),
                new("K", "Cathode", ElectricalType.Passive, 15.0, 0.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["zenerVoltage"] = "5.1V",
                ["powerRating"] = "0.5W",
                ["mpn"] = "BZX55C5V1"
            }
        });

        // Both LEDs share SymbolType.Led and differ only in text, forwardVoltage and color. The
        // color is stored as a hex string, not a numeric value.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:led_red",
            Name = "LED (Red)",
            Category = "Passives & Discretes",
            SubCategory = "Optoelectronics",
            Description = "Red indicator light-emitting diode.",
            DefaultValue = "RED 2.0V",
            Prefix = "D",
            Symbol = SymbolType.Led,
            Width = 30.0,
            Height = 20.0,
            Pins = new List<PinDefinition>
            {
                new("A", "Anode", ElectricalType.Passive, -15.0, 0.0),
                new("K", "Cathode", ElectricalType.Passive, 15.0, 0.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["forwardVoltage"] = "2.0V",
                ["color"] = "#ef4444",
                ["mpn"] = "LTST-C190KRKT"
            }
        });

        // Mirrors the red LED entry with green values. Its DefaultValue "GREEN 3.0V" is kept in
        // step with forwardVoltage only by hand.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:led_green",
            Name = "LED (Green)",
            Category = "Passives & Discretes",
            SubCategory = "Optoelectronics",
            Description = "Green indicator light-emitting diode.",
            DefaultValue = "GREEN 3.0V",
            Prefix = "D",
            Symbol = SymbolType.Led,
            Width = 30.0,
            Height = 20.0,
            Pins = new List<PinDefinition>
            {
                new("A", "Anode", ElectricalType.Passive, -15.0, 0.0),
                new("K", "Cathode", ElectricalType.Passive, 15.0, 0.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["forwardVoltage"] = "3.0V",
                ["color"] = "#22c55e",
                ["mpn"] = "LTST-C190KGKT"
            }
        });

        // The base is typed Input while collector and emitter stay Passive. Collector and emitter
        // sit at y -15 and 15, inside the height of 40 rather than at ±20. This differs from the
        // resistor, ground and sources, whose end pins sit at half the height. The "std:npn" alias
        // resolves here.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:bjt_npn",
            Name = "NPN BJT (2N3904)",
            Category = "Passives & Discretes",
            SubCategory = "Transistors",
            Description = "General-purpose NPN bipolar junction transistor.",
            DefaultValue = "2N3904",
            Prefix = "Q",
            Symbol = SymbolType.BjtNpn,
            Width = 30.0,
            Height = 40.0,
            Pins = new List<PinDefinition>
            {
                new("B", "Base", ElectricalType.Input, -15.0, 0.0),
                new("C", "Collector", ElectricalType.Passive, 15.0, -15.0),
                new("E", "Emitter", ElectricalType.Passive, 15.0, 15.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["hFE"] = "100",
                ["vceSat"] = "0.2V",
                ["mpn"] = "2N3904TA"
            }
        });

        // Same size and base position as the NPN entry, but the collector and emitter y offsets
        // are swapped: collector at 15, emitter at -15. There is no vceSat key here. The "std:pnp"
        // alias resolves here.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:bjt_pnp",
            Name = "PNP BJT (2N3906)",
            Category = "Passives & Discretes",
            SubCategory = "Transistors",
            Description = "General-purpose PNP bipolar junction transistor.",
            DefaultValue = "2N3906",
            Prefix = "Q",
            Symbol = SymbolType.BjtPnp,
            Width = 30.0,
            Height = 40.0,
            Pins = new List<PinDefinition>
            {
                new("B", "Base", ElectricalType.Input, -15.0, 0.0),
                new("C", "Collector", ElectricalType.Passive, 15.0, 15.0),
                new("E", "Emitter", ElectricalType.Passive, 15.0, -15.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["hFE"] = "100",
                ["mpn"] = "2N3906TA"
            }
        });

        // Laid out like the NPN entry, with gate, drain and source in the base, collector and
        // emitter positions. The "std:nmos" alias resolves here.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:mosfet_nch",
            Name = "N-Channel MOSFET (2N7000)",
            Category = "Passives & Discretes",
            SubCategory = "Transistors",
            Description = "N-channel enhancement-mode field-effect transistor.",
            DefaultValue = "2N7000",
            Prefix = "Q",
            Symbol = SymbolType.Nmos,
            Width = 30.0,
            Height = 40.0,
            Pins = new List<PinDefinition>
            {
                new("G", "Gate", ElectricalType.Input, -15.0, 0.0),
                new("D", "Drain", ElectricalType.Passive, 15.0, -15.0),
                new("S", "Source", ElectricalType.Passive, 15.0, 15.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["vgsTh"] = "2.1V",
                ["rdsOn"] = "5.3 Ohm",
                ["mpn"] = "2N7000"
            }
        });

        // The state is the string "Open", not a boolean, so code that reads or flips it must
        // compare text.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:spst_switch",
            Name = "SPST Switch",
            Category = "Passives & Discretes",
            SubCategory = "Switches",
            Description = "Single-pole single-throw toggle switch.",
            DefaultValue = "SPST",
            Prefix = "SW",
            Symbol = SymbolType.SwitchSpst,
            Width = 30.0,
            Height = 20.0,
            Pins = new List<PinDefinition>
            {
                new("1", "1", ElectricalType.Passive, -15.0, 0.0),
                new("2", "2", ElectricalType.Passive, 15.0, 0.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["state"] = "Open"
            }
        });

        // A single pin typed PowerOut at y -10, half the height of 20. No DefaultParameters are
        // assigned here, so this entry lacks the keys other entries set.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:ground",
            Name = "Ground (0V)",
            Category = "Passives & Discretes",
            SubCategory = "Power & Sources",
            Description = "Reference zero-potential node.",
            DefaultValue = "0V",
            Prefix = "GND",
            Symbol = SymbolType.Ground,
            Width = 20.0,
            Height = 20.0,
            Pins = new List<PinDefinition>
            {
                new("GND", "GND", ElectricalType.PowerOut, 0.0, -10.0)
            }
        });

        // The voltage is stored twice: as the text "5V" in DefaultValue and as the double 5.0 in
        // parameters, and editing one does not change the other. Both pins are typed PowerOut,
        // including the negative one. The aliases "std:voltage_source" and "std:vdc" resolve here.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:dc_voltage_source",
            Name = "DC Voltage Source",
            Category = "Passives & Discretes",
            SubCategory = "Power & Sources",
            Description = "Ideal constant DC voltage power source.",
            DefaultValue = "5V",
            Prefix = "V",
            Symbol = SymbolType.DcSource,
            Width = 30.0,
            Height = 40.0,
            Pins = new List<PinDefinition>
            {
                new("+", "+", ElectricalType.PowerOut, 0.0, -20.0),
                new("-", "-", ElectricalType.PowerOut, 0.0, 20.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["voltage"] = 5.0
            }
        });

        // The amplitude is 5.0 and frequencyHz is 1000.0, both doubles, matching the "5V 1kHz"
        // DefaultValue text, which must be updated alongside them. As with the DC source, both
        // terminals are PowerOut. The "std:vac" alias resolves here.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:ac_voltage_source",
            Name = "AC Sine Wave Source",
            Category = "Passives & Discretes",
            SubCategory = "Power & Sources",
            Description = "Sinusoidal alternating voltage source.",
            DefaultValue = "5V 1kHz",
            Prefix = "VAC",
            Symbol = SymbolType.AcSource,
            Width = 30.0,
            Height = 40.0,
            Pins = new List<PinDefinition>
            {
                new("+", "+", ElectricalType.PowerOut, 0.0, -20.0),
                new("-", "-", ElectricalType.PowerOut, 0.0, 20.0)
            },
            DefaultParameters = new Dictionary<string, object>
            {
                ["amplitude"] = 5.0,
                ["frequencyHz"] = 1000.0
            }
        });
    }
}
