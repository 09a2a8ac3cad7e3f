/*
 * Registers four actuator and audio parts (a piezo buzzer, an addressable RGB LED, a micro servo
 * and a brushed DC motor) by appending ComponentDefinition objects to the static _catalog of the
 * partial StandardLibraryCatalog class. Each entry pairs its display and grouping text with a
 * symbol, a body size, pin offsets and a dictionary of default parameters.
 */
using Bastion.Core.Models;

namespace Bastion.Core.Library;

public static partial class StandardLibraryCatalog
{
    /// <summary>
    /// Adds the entries in a fixed order and makes no check for an existing Id before each Add, so
    /// how often it runs is left to the caller.
    /// </summary>
    private static void SeedActuatorsAndAudio()
    {
        // The pin offsets of -20 and 20 match half of the 40-unit width. The 2500.0 frequency is
        // the numeric form of the 2.5kHz default value.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:piezo_buzzer",
            Name = "Piezo Buzzer",
            Category = "Actuators & Audio",
            SubCategory = "Audio Emitters",
            Description = "Piezoelectric sound transducer for audible alerts and PWM tone synthesis.",
            DefaultValue = "2.5kHz",
            Prefix = "BZ",
            Symbol = SymbolType.Buzzer,
            Width = 40, Height = 40,
            Pins = new List<PinDefinition>
            {
                new("1", "+", ElectricalType.Passive, -20, 0),
                new("2", "-", ElectricalType.Passive, 20, 0)
            },
            DefaultParameters = new Dictionary<string, object> { 
                ["buzzerFrequency"] = 2500.0, 
                ["buzzerVolume"] = 0.8,
                ["mpn"] = "PKM22EPPH4007-B0"
            }
        });

        // The power pins sit at vertical offsets of ±20 and the data pins at horizontal offsets of
        // ±20, so DIN and DOUT face opposite sides of the symbol.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:ws2812",
            Name = "WS2812 NeoPixel LED",
            Category = "Actuators & Audio",
            SubCategory = "Visual Peripherals",
            Description = "Addressable 5050 RGB LED with integrated driver chip for single-wire chaining.",
            DefaultValue = "WS2812B",
            Prefix = "D",
            Symbol = SymbolType.Ws2812,
            Width = 40, Height = 40,
            Pins = new List<PinDefinition>
            {
                new("VDD", "VDD", ElectricalType.PowerIn, 0, -20),
                new("GND", "GND", ElectricalType.PowerIn, 0, 20),
                new("DIN", "DIN", ElectricalType.Input, -20, 0),
                new("DOUT", "DOUT", ElectricalType.Output, 20, 0)
            },
            DefaultParameters = new Dictionary<string, object> { 
                ["package"] = "5050 SMD",
                ["mpn"] = "WS2812B"
            }
        });

        // All three pins share x = -25, half of the 50-unit width, and are spaced 15 units apart
        // vertically. The 90.0 default angle is the midpoint of the 0° to 180° range given in the
        // description.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:servo_sg90",
            Name = "SG90 Micro Servo",
            Category = "Actuators & Audio",
            SubCategory = "Motors & Actuators",
            Description = "9g micro servo motor with 50Hz PWM pulse-width angle positioning (0° to 180°).",
            DefaultValue = "SG90",
            Prefix = "M",
            Symbol = SymbolType.ServoMotor,
            Width = 50, Height = 50,
            Pins = new List<PinDefinition>
            {
                new("GND", "GND", ElectricalType.PowerIn, -25, -15),
                new("VCC", "VCC", ElectricalType.PowerIn, -25, 0),
                new("PWM", "SIG", ElectricalType.Input, -25, 15)
            },
            DefaultParameters = new Dictionary<string, object> { 
                ["servoAngle"] = 90.0,
                ["mpn"] = "SG90-MICRO"
            }
        });

        // Shares Prefix M with the servo. motorRpm is written as the double literal 0.0, so the
        // boxed value is a double rather than an int.
        _catalog.Add(new ComponentDefinition
        {
            Id = "std:dc_motor",
            Name = "DC Motor",
            Category = "Actuators & Audio",
            SubCategory = "Motors & Actuators",
            Description = "Permanent magnet brushed DC motor with spinning rotor kinematics.",
            DefaultValue = "5V Motor",
            Prefix = "M",
            Symbol = SymbolType.DcMotor,
            Width = 50, Height = 50,
            Pins = new List<PinDefinition>
            {
                new("1", "A", ElectricalType.Passive, -25, 0),
                new("2", "B", ElectricalType.Passive, 25, 0)
            },
            DefaultParameters = new Dictionary<string, object> { 
                ["motorRpm"] = 0.0,
                ["mpn"] = "MABUCHI-130"
            }
        });
    }
}
