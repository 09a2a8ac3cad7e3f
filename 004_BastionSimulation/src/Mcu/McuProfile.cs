using System.Text.RegularExpressions;

namespace Bastion.Simulation.Mcu;

/// <summary>
/// Electrical and firmware personality of a board's MCU, inferred from its definition id.
/// </summary>
public sealed class McuProfile
{
    /// <summary>
    /// NumberOf tests Family with case-sensitive Contains ("ATtiny", "ATmega2560", "ATmega32U4") to
    /// pick the port-to-Arduino mapping. Renaming an AVR family changes its pin numbers.
    /// </summary>
    public string Family { get; init; } = "Generic MCU";

    /// <summary>Lower-case substrings that select this profile from a board's definition id. First match wins.</summary>
    public string[] Match { get; init; } = [];

    /// <summary>Nominal I/O supply.</summary>
    public double Vdd { get; init; } = 3.3;

    /// <summary>Definition-pin ids ganged into the I/O supply. One bare MCU may expose eight VDD pins.</summary>
    public string[] SupplyPins { get; init; } = ["3V3"];

    /// <summary>Below this core supply the MCU stops firmware and parks its pads. Conservative for 3.3 V cores, marginal for 5 V ones.</summary>
    public double BrownOutVolts { get; init; } = 2.4;

    // --- Pad electrical model -----------------------------------------------------------

    /// <summary>Effective ohms behind a high output — VOH = Vdd − Iload·ohms. A 30 Ω driver ≈ AVR; Cortex pads sit near 50–80 Ω.</summary>
    public double OutputHighOhms { get; init; } = 30.0;

    /// <summary>Effective ohms behind a low output — same idea as <see cref="OutputHighOhms"/>.</summary>
    public double OutputLowOhms { get; init; } = 25.0;

    /// <summary>Datasheet absolute maximum per pin.</summary>
    public double PinMaxAmps { get; init; } = 0.040;

    /// <summary>Digital-HIGH threshold as a fraction of Vdd.</summary>
    public double VihFraction { get; init; } = 0.6;

    /// <summary>Digital-LOW threshold as a fraction of Vdd.</summary>
    public double VilFraction { get; init; } = 0.3;

    /// <summary>Internal pull-up ohms.</summary>
    public double PullUpOhms { get; init; } = 35000.0;

    /// <summary>Internal pull-down ohms. Defaults equal to the pull-up so existing AVR behaviour is unchanged.</summary>
    public double PullDownOhms { get; init; } = 35000.0;

    /// <summary>ADC resolution.</summary>
    public int AdcBits { get; init; } = 10;

    /// <summary>Arduino's <c>analogRead()</c> width on boards running an explicit SDK shim. <c>0</c> means the native <see cref="AdcBits"/> setting.</summary>
    public int DefaultAdcReadBits { get; init; }

    /// <summary>Arduino-visible width used by <c>analogRead()</c>.</summary>
    public int EffectiveDefaultAdcReadBits =>
        DefaultAdcReadBits <= 0 ? AdcBits : DefaultAdcReadBits;

    /// <summary>
    /// Internal ADC reference in volts. Zero means use VDD (or VDDA where known). ESP8266's ADC tops
    /// out around 1.0 V of input (≈3.2 V across the TOUT network); Milk-V Duo's 1.8 V rail is its IOVDD,
    /// not a precision ADC reference.
    /// </summary>
    public double AdcReferenceVolts { get; init; }

    /// <summary>
    /// Reference voltage <c>analogRead()</c> is scaled against: the internal ADC reference when the MCU has
    /// one (<see cref="AdcReferenceVolts"/>), otherwise the I/O supply. ESP8266's 10-bit ADC over ~3.2 V and
    /// Milk-V Duo's 12-bit ADC over ~1.8 V; most MCUs reference VDD.
    /// </summary>
    public double AdcReference(double supplyVolts) =>
        AdcReferenceVolts > 0 ? AdcReferenceVolts : supplyVolts;

    // --- Firmware model -------------------------------------------------------------

    /// <summary>Average supply current while the firmware runs.</summary>
    public double ActiveCurrentAmps { get; init; } = 0.0055;

    /// <summary>Core clock.</summary>
    public double ClockHz { get; init; } = 16_000_000;

    /// <summary>Native integer width: 16-bit AVR compiles <c>long</c> as 4 bytes and <c>int</c> as 2. Cortex and RISC-V are 32-bit, so a direct port overflows where the MCU does not.</summary>
    public int IntBits { get; init; } = 32;

    /// <summary>Hardware PWM frequency.</summary>
    public double PwmHz { get; init; } = 1000d;

    /// <summary>Wall-clock cost of a digital read/write/mode call on this core.</summary>
    public double DigitalOpSeconds { get; init; } = 3e-6;

    /// <summary>Wall-clock cost of <c>analogRead()</c> on this core, including the full ADC conversion. ESP8266: ~40 µs. Milk-V Duo hosted Linux: ~5 µs.</summary>
    public double AnalogReadSeconds { get; init; } = 20e-6;

    /// <summary>Definition-pin names that carry the board LED on this MCU, tried in order.</summary>
    public string[] LedPins { get; init; } = [];

    /// <summary>True when the sketch's Serial port is the MCU's UART0.</summary>
    public bool SerialIsUart0 { get; init; }

    // --- Pin model -------------------------------------------------------------

    public bool ArduinoAvrNumbering { get; init; }
    /// <summary>
    /// This is the Arduino number of A0. An resolves to AnalogPinBase + n, so it must equal the
    /// count of digital pins numbered before the analog ones.
    /// </summary>
    public int AnalogPinBase { get; init; } = 14;

    /// <summary>
    /// SoC id for THIS profile's MCU on the RISC-V softcore toolchain, or <c>null</c> if it is not one
    /// of those. The binding follows the MCU and never the board definition id.
    /// </summary>
    public string? RiscVSoc { get; init; }

    /// <summary>
    /// SoC id for THIS profile's MCU on the ARM softcore toolchain, or <c>null</c> if it is not one of
    /// those. Same role as <see cref="RiscVSoc"/>: the binding follows the MCU, not the board definition id.
    /// </summary>
    public string? ArmSoc { get; init; }

    /// <summary>SoC id for THIS profile's MCU on the AVR core, or <c>null</c> if it is not one of those.
    /// Same contract as <see cref="RiscVSoc"/>.</summary>
    public string? AvrSoc { get; init; }

    /// <summary>True when the board can host a Linux userspace (the Milk-V Duo family).</summary>
    public bool SupportsLinux { get; init; }

    public static McuProfile? ForDefinition(string definitionId)
    {
        // Match keys are lower-case and compared ordinally, so the id is lowered once here. A null
        // definitionId throws rather than returning null.
        var id = definitionId.ToLowerInvariant();
        // Profiles are scanned in array order and the first substring hit wins, so a shorter key
        // placed earlier hides every longer id that contains it. "esp32" would catch "esp32s3" and
        // "esp32c3", "pico" would catch "pico2", "milkv" would catch "milkv_duos", and "stm32"
        // would catch every specific STM32 part. Keep specific profiles ahead of their generic
        // siblings when adding entries.
        foreach (var d in Profiles)
            if (d.Match.Any(m => id.Contains(m, StringComparison.Ordinal)))
                return d;
        return null;   // unknown definition: callers fall back to GenericFallback
    }

    /// <summary>The 3.3 V baseline used when a definition id matches no known family.</summary>
    public static McuProfile GenericFallback => Fallback;

    /// <summary>
    /// Every known MCU personality, ordered most-specific match first. The compatibility sweep
    /// iterates this; it deliberately omits the fallback.
    /// </summary>
    public static IReadOnlyList<McuProfile> All => Profiles;

    /// <summary>
    /// Classify returns these roles. Only Gpio pads are candidates for a number through NumberOf.
    /// </summary>
    public enum PinRole { Gpio, Supply, Ground, Reset, Other }

    public PinRole Classify(string pinId)
    {
        // SupplyPins are matched case-insensitively. "3V3_OUT" counts as supply on every profile,
        // including ones that do not list it. This check must stay ahead of the bare-rail test
        // below, so that a profile's own "5V" or "3V3" is Supply rather than Other.
        if (SupplyPins.Contains(pinId, StringComparer.OrdinalIgnoreCase) ||
            pinId.Equals("3V3_OUT", StringComparison.OrdinalIgnoreCase))
            return PinRole.Supply;
        // Ground, reset and other are tested in this order, and the first match decides.
        // "PB5_RESET" is therefore Reset, never Gpio.
        if (GroundRx.IsMatch(pinId))
            return PinRole.Ground;
        if (ResetRx.IsMatch(pinId))
            return PinRole.Reset;
        if (OtherRx.IsMatch(pinId))
            return PinRole.Other;
        // Bare rail names that are not this profile's supply.
        if (pinId.Equals("3V3", StringComparison.OrdinalIgnoreCase) || pinId.Equals("5V", StringComparison.OrdinalIgnoreCase))
            return PinRole.Other;
        // Anything unrecognised, including an empty id, is treated as GPIO.
        return PinRole.Gpio;
    }

    // Boards label one pin several ways ("PB5", "D13", "D13_SCK", "SCK"). Every spelling
    // resolves to the same pad; composite ids match any of their aliases.
    public IEnumerable<string> AliasesOf(string pinId)
    {
        // The full id comes first, so an exact match is tried before any fragment.
        yield return pinId;
        // RemoveEmptyEntries drops the empty parts left by doubled or trailing underscores. Every
        // part is therefore non-empty, and indexing part[0] cannot fail.
        foreach (var part in pinId.Split('_', StringSplitOptions.RemoveEmptyEntries))
        {
            // A lone digit is dropped so that suffixes like the "1" in "3V3_1" do not alias to pin
            // 1. A lone letter is kept.
            if (part.Length > 1 || char.IsLetter(part[0]))
                yield return part;
            // An ADCn token is also the analog pin An.
            if (part.StartsWith("ADC", StringComparison.OrdinalIgnoreCase) && part.Length > 3 && char.IsDigit(part[3]))
                yield return "A" + part[3..];
        }
    }

    /// <summary>Numeric pin for GPIO core classes; <c>-1</c> for rails and analog-only pads (those route elsewhere).</summary>
    public int NumberOf(string pinId)
    {
        // Only the text before the first underscore counts, so "D13_SCK" numbers as "D13". An
        // empty id leaves an empty token and ends at -1.
        var first = pinId.Split('_')[0];

        if (ArduinoAvrNumbering)
        {
            var analog = AnalogRx.Match(first);
            // An maps to AnalogPinBase + n. A0 gives 14 on the 328P, 54 on the 2560 and 18 on the
            // 32U4. A digit run too long for an int makes int.Parse throw.
            if (analog.Success) return AnalogPinBase + int.Parse(analog.Groups[1].Value);

            var portMatch = PortRx.Match(first);
            if (portMatch.Success)
            {
                var port = char.ToUpperInvariant(portMatch.Groups[1].Value[0]);
                var bit = int.Parse(portMatch.Groups[2].Value);
                // On ATtiny the port bit is the Arduino number, so "PB3" yields 3 whatever its
                // port letter.
                if (Family.Contains("ATtiny")) return bit; // ATtiny meta PB0~PB5 corresponds to D0~D5 directly
                if (Family.Contains("ATmega2560")) return Bastion.Simulation.Mcu.Avr.Atmega2560Soc.ArduinoNumber(port, bit);
                if (Family.Contains("ATmega32U4")) return Bastion.Simulation.Mcu.Avr.Atmega32u4Soc.ArduinoNumber(port, bit);
                // This is the 328P layout and the default for any other ArduinoAvrNumbering
                // profile, such as RA4M1. PD3 gives 3, PB5 gives 8+5 = 13 and PC2 gives 14+2 = 16.
                // Bits above 5 on B or C, and any other port letter, give -1.
                return port switch
                {
                    'D' => bit,
                    'B' => bit <= 5 ? 8 + bit : -1,    // PB6/PB7 are oscillator pins on 328P
                    'C' => bit <= 5 ? 14 + bit : -1,
                    _ => -1
                };
            }
        }

        // AVR names that are neither An nor Pxn, such as "D13", fall through to this shared
        // pattern. Cortex and ESP names take this path directly: "GP25" gives 25 and "GPIO48"
        // gives 48. A port-style name like "PA5" on a non-AVR profile fails the pattern and yields
        // -1.
        var m = NumberedRx.Match(first);
        return m.Success ? int.Parse(m.Groups[1].Value) : -1;
    }

    /// <summary>
    /// Order here is match priority for ForDefinition. Each more specific key must come before any
    /// shorter key it contains.
    /// </summary>
    private static readonly McuProfile[] Profiles =
    [
        new McuProfile
        {
            // The native ADC is 14-bit, but DefaultAdcReadBits = 10 makes analogRead() report
            // 0–1023 unless the sketch widens it. Supply is the 5 V rail, as on the 328P boards.
            Family = "Renesas RA4M1 (Uno R4)", Match = ["uno_r4", "ra4m1"], Vdd = 5.0,
            SupplyPins = ["5V"], BrownOutVolts = 2.4,
            OutputHighOhms = 45, OutputLowOhms = 35,
            PinMaxAmps = 0.02,
            VihFraction = 0.7, VilFraction = 0.3, PullUpOhms = 40000, PullDownOhms = 40000,
            // Renesas reference-manual ADC format; native MicroSharp AnalogRead.sketch exact readback.
            AdcBits = 14, DefaultAdcReadBits = 10, ActiveCurrentAmps = 0.014,
            ClockHz = 48000000, PwmHz = 490, DigitalOpSeconds = 600e-9,
            AnalogReadSeconds = 8e-6, LedPins = ["D13_SCK", "D13"],
            ArduinoAvrNumbering = true, AnalogPinBase = 14
        },
        new McuProfile
        {
            Family = "RP2350 (Cortex-M33)", Match = ["rp2350", "pico2"], ArmSoc = "rp2350", Vdd = 3.3,
            SupplyPins = ["3V3"], BrownOutVolts = 1.8,
            OutputHighOhms = 75, OutputLowOhms = 65, PinMaxAmps = 0.012,
            VihFraction = 0.65, VilFraction = 0.3, PullUpOhms = 60000, PullDownOhms = 60000,
            AdcBits = 12, DefaultAdcReadBits = 10, ActiveCurrentAmps = 0.025,
            ClockHz = 150000000, PwmHz = 1000, DigitalOpSeconds = 250e-9,
            AnalogReadSeconds = 2e-6, LedPins = ["GP25_LED", "GP25"]
        },
        new McuProfile
        {
            // Espressif publishes both the 12-bit ADC1 format and brownout threshold range,
            // but analogRead()'s DC/noise accuracy is window-limited, not thermal-simulator proof.
            Family = "ESP32-S3 (Xtensa LX7)", Match = ["esp32s3", "esp32_s3"], Vdd = 3.3,
            SupplyPins = ["3V3"], BrownOutVolts = 2.43,
            OutputHighOhms = 30, OutputLowOhms = 30, PinMaxAmps = 0.040,
            VihFraction = 0.75, VilFraction = 0.25, PullUpOhms = 45000, PullDownOhms = 45000,
            AdcBits = 12, DefaultAdcReadBits = 12, ActiveCurrentAmps = 0.045,
            ClockHz = 240000000, PwmHz = 1000, DigitalOpSeconds = 200e-9,
            AnalogReadSeconds = 12e-6, LedPins = ["GPIO48_LED", "GPIO48"]
        },
        new McuProfile
        {
            // ActiveCurrentAmps reproduces the measured 328P at 16 MHz ACTIVE, Vcc=5V.
            SerialIsUart0 = true,
            Family = "AVR ATmega328P", Match = ["atmega328", "arduino_uno", "arduino_nano"],
            Vdd = 5.0, SupplyPins = ["5V", "VCC"], BrownOutVolts = 2.7,
            OutputHighOhms = 30, OutputLowOhms = 25, PinMaxAmps = 0.040,
            VihFraction = 0.6, VilFraction = 0.3, PullUpOhms = 35000, AdcBits = 10,
            ActiveCurrentAmps = 0.0052,
            ClockHz = 16_000_000, IntBits = 16, PwmHz = 490,
            DigitalOpSeconds = 5e-6, AnalogReadSeconds = 112e-6,
            LedPins = ["D13_SCK", "D13", "PB5_SCK"],
            ArduinoAvrNumbering = true, AnalogPinBase = 14, AvrSoc = "atmega328p"
        },
        new McuProfile
        {
            SerialIsUart0 = true,
            Family = "AVR ATmega2560", Match = ["atmega2560", "arduino_mega", "mcu_arduino_mega"],
            Vdd = 5.0, SupplyPins = ["5V", "VCC"], BrownOutVolts = 2.7,
            OutputHighOhms = 30, OutputLowOhms = 25, PinMaxAmps = 0.040,
            VihFraction = 0.6, VilFraction = 0.3, PullUpOhms = 35000, AdcBits = 10,
            ActiveCurrentAmps = 0.009,
            ClockHz = 16_000_000, IntBits = 16, PwmHz = 490,
            DigitalOpSeconds = 5e-6, AnalogReadSeconds = 112e-6,
            LedPins = ["D13_LED_PB7", "D13_LED", "D13", "PB7"],
            ArduinoAvrNumbering = true, AnalogPinBase = 54, AvrSoc = "atmega2560"
        },
        new McuProfile
        {
            Family = "AVR ATmega32U4", Match = ["atmega32u4", "arduino_leonardo", "pro_micro"],
            Vdd = 5.0, SupplyPins = ["VCC", "5V"], BrownOutVolts = 2.7,
            OutputHighOhms = 30, OutputLowOhms = 25, PinMaxAmps = 0.040,
            VihFraction = 0.6, VilFraction = 0.3, PullUpOhms = 35000, AdcBits = 10,
            ActiveCurrentAmps = 0.011,
            ClockHz = 16_000_000, IntBits = 16, PwmHz = 490,
            DigitalOpSeconds = 5e-6, AnalogReadSeconds = 112e-6,
            LedPins = ["D13_LED", "D13"],
            ArduinoAvrNumbering = true, AnalogPinBase = 18, AvrSoc = "atmega32u4"
        },
        new McuProfile
        {
            // ATtiny85: 1.8–5.5V. ADC10 like the 328P but 6 pins.
            Family = "AVR ATtiny85", Match = ["attiny"],
            Vdd = 5.0, SupplyPins = ["VCC"], BrownOutVolts = 1.8,
            OutputHighOhms = 35, OutputLowOhms = 25, PinMaxAmps = 0.040,
            VihFraction = 0.6, VilFraction = 0.3, PullUpOhms = 35000, AdcBits = 10,
            ActiveCurrentAmps = 0.0033,
            ClockHz = 8_000_000, IntBits = 16, PwmHz = 490,
            DigitalOpSeconds = 6e-6, AnalogReadSeconds = 112e-6,
            LedPins = ["PB0_MOSI", "PB1_MISO"],
            ArduinoAvrNumbering = true, AnalogPinBase = 5
        },
        new McuProfile
        {
            Family = "Microchip PIC16", Match = ["pic16"], Vdd = 5.0,
            SupplyPins = ["VDD1", "VDD2", "VDD"], BrownOutVolts = 4.0,
            OutputHighOhms = 45, OutputLowOhms = 35, PinMaxAmps = 0.025,
            VihFraction = 0.55, VilFraction = 0.25, PullUpOhms = 50000, AdcBits = 10,
            ActiveCurrentAmps = 0.007,
            ClockHz = 20000000, IntBits = 16, PwmHz = 976,
            DigitalOpSeconds = 6e-6, AnalogReadSeconds = 50e-6
        },
        new McuProfile
        {
            Family = "Microchip PIC18", Match = ["pic18"], Vdd = 5.0,
            SupplyPins = ["VDD1", "VDD2", "VDD"], BrownOutVolts = 4.0,
            OutputHighOhms = 45, OutputLowOhms = 35, PinMaxAmps = 0.025,
            VihFraction = 0.55, VilFraction = 0.25, PullUpOhms = 50000, AdcBits = 10,
            ActiveCurrentAmps = 0.025,
            ClockHz = 48000000, IntBits = 16, PwmHz = 976,
            DigitalOpSeconds = 3e-6, AnalogReadSeconds = 30e-6
        },
        new McuProfile
        {
            Family = "RP2040 (Cortex-M0+)", Match = ["rp2040", "pico_w", "pico"], ArmSoc = "rp2040", Vdd = 3.3,
            SupplyPins = ["3V3"], BrownOutVolts = 1.8,
            OutputHighOhms = 75, OutputLowOhms = 65, PinMaxAmps = 0.012,
            VihFraction = 0.65, VilFraction = 0.3, PullUpOhms = 60000, PullDownOhms = 60000,
            AdcBits = 12, DefaultAdcReadBits = 10, ActiveCurrentAmps = 0.022,
            ClockHz = 133000000, PwmHz = 1000, DigitalOpSeconds = 300e-9,
            AnalogReadSeconds = 2e-6, LedPins = ["GP25_LED", "GP25"]
        },
        new McuProfile
        {
            // 12-bit grade. ActiveCurrentAmps at 72 MHz, Vdd=3.3V: 36 mA × 3.3V/3.3V.
            Family = "STM32F1 (Cortex-M3)", Match = ["stm32f103", "blue_pill"], ArmSoc = "stm32f103", Vdd = 3.3,
            SupplyPins = ["VDD", "3V3_OUT", "3V3"], BrownOutVolts = 2.0,
            OutputHighOhms = 45, OutputLowOhms = 40, PinMaxAmps = 0.025,
            VihFraction = 0.65, VilFraction = 0.3, PullUpOhms = 40000, PullDownOhms = 40000,
            AdcBits = 12, DefaultAdcReadBits = 10, ActiveCurrentAmps = 0.036,
            ClockHz = 72000000, PwmHz = 1000, DigitalOpSeconds = 500e-9,
            AnalogReadSeconds = 5e-6, LedPins = ["PC13_LED", "PC13"]
        },
        new McuProfile
        {
            Family = "STM32F407 (Cortex-M4F)", Match = ["stm32f407", "stm32f405"], ArmSoc = "stm32f407", Vdd = 3.3,
            SupplyPins = ["3V3", "VDD"], BrownOutVolts = 2.0,
            OutputHighOhms = 40, OutputLowOhms = 35, PinMaxAmps = 0.025,
            VihFraction = 0.65, VilFraction = 0.3, PullUpOhms = 40000, PullDownOhms = 40000,
            AdcBits = 12, DefaultAdcReadBits = 10, ActiveCurrentAmps = 0.050,
            ClockHz = 168000000, PwmHz = 1000, DigitalOpSeconds = 200e-9,
            AnalogReadSeconds = 2e-6, LedPins = ["PD12_LED", "PD12"]
        },
        new McuProfile
        {
            Family = "STM32F411 (Cortex-M4F)", Match = ["stm32f411"], ArmSoc = "stm32f411", Vdd = 3.3,
            SupplyPins = ["3V3", "VDD"], BrownOutVolts = 1.7,
            OutputHighOhms = 40, OutputLowOhms = 35, PinMaxAmps = 0.025,
            VihFraction = 0.65, VilFraction = 0.3, PullUpOhms = 40000, PullDownOhms = 40000,
            AdcBits = 12, DefaultAdcReadBits = 10, ActiveCurrentAmps = 0.025,
            ClockHz = 100000000, PwmHz = 1000, DigitalOpSeconds = 250e-9,
            AnalogReadSeconds = 2e-6, LedPins = ["PC13_LED", "C13_LED", "PC13"]
        },
        new McuProfile
        {
            Family = "STM32F401 (Cortex-M4F)", Match = ["stm32f401"], ArmSoc = "stm32f401", Vdd = 3.3,
            SupplyPins = ["3V3", "VDD"], BrownOutVolts = 1.7,
            OutputHighOhms = 40, OutputLowOhms = 35, PinMaxAmps = 0.025,
            VihFraction = 0.65, VilFraction = 0.3, PullUpOhms = 40000, PullDownOhms = 40000,
            AdcBits = 12, DefaultAdcReadBits = 10, ActiveCurrentAmps = 0.021,
            ClockHz = 84000000, PwmHz = 1000, DigitalOpSeconds = 300e-9,
            AnalogReadSeconds = 3e-6, LedPins = ["PC13_LED", "C13_LED", "PC13"]
        },
        new McuProfile
        {
            Family = "STM32F4 (Cortex-M4)", Match = ["stm32f4", "stm32"], Vdd = 3.3,
            SupplyPins = ["3V3", "VDD"], BrownOutVolts = 2.0,
            OutputHighOhms = 40, OutputLowOhms = 35, PinMaxAmps = 0.025,
            VihFraction = 0.65, VilFraction = 0.3, PullUpOhms = 40000, PullDownOhms = 40000,
            AdcBits = 12, DefaultAdcReadBits = 10, ActiveCurrentAmps = 0.030,
            ClockHz = 84000000, PwmHz = 1000, DigitalOpSeconds = 300e-9,
            AnalogReadSeconds = 3e-6, LedPins = ["C13_LED", "PC13_LED"]
        },
        new McuProfile
        {
            Family = "ESP32-C3 (RISC-V)", Match = ["esp32c3", "esp32_c3"], RiscVSoc = "esp32c3", Vdd = 3.3,
            SupplyPins = ["3V3", "5V"], BrownOutVolts = 2.5,
            OutputHighOhms = 30, OutputLowOhms = 30, PinMaxAmps = 0.040,
            VihFraction = 0.75, VilFraction = 0.25, PullUpOhms = 45000, PullDownOhms = 45000,
            AdcBits = 12, ActiveCurrentAmps = 0.032,
            ClockHz = 160000000, PwmHz = 1000, DigitalOpSeconds = 300e-9,
            AnalogReadSeconds = 12e-6, LedPins = ["GPIO8_LED", "GPIO8", "GPIO2"]
        },
        new McuProfile
        {
            // TRM: 2.43 V brownout accuracy/repeatability/hysteresis, but also no ADC
            // LINEARITY/NOISE spec — SIM<->HW analogRead DSP parity is unsupported.
            SerialIsUart0 = true,
            Family = "ESP32 (Xtensa LX6)", Match = ["esp32"], Vdd = 3.3,
            SupplyPins = ["3V3", "VCC", "5V"], BrownOutVolts = 2.43,
            OutputHighOhms = 30, OutputLowOhms = 30, PinMaxAmps = 0.040,
            VihFraction = 0.75, VilFraction = 0.25, PullUpOhms = 45000, PullDownOhms = 45000,
            AdcBits = 12, ActiveCurrentAmps = 0.050,
            ClockHz = 240000000, PwmHz = 1000, DigitalOpSeconds = 200e-9,
            AnalogReadSeconds = 12e-6, LedPins = ["GPIO2", "GPIO4_FLASH"]
        },
        new McuProfile
        {
            SerialIsUart0 = true,
            Family = "ESP8266 (Xtensa L106)", Match = ["esp8266", "nodemcu"], Vdd = 3.3,
            SupplyPins = ["3V3"], BrownOutVolts = 2.5,
            OutputHighOhms = 40, OutputLowOhms = 35, PinMaxAmps = 0.012,
            VihFraction = 0.75, VilFraction = 0.25, PullUpOhms = 40000, PullDownOhms = 40000,
            AdcBits = 10, AdcReferenceVolts = 3.2, ActiveCurrentAmps = 0.070,
            ClockHz = 80000000, PwmHz = 1000, DigitalOpSeconds = 500e-9,
            AnalogReadSeconds = 40e-6, LedPins = ["D4_LED"]
        },
        new McuProfile
        {
            Family = "Teensy 4.0 (Cortex-M7)", Match = ["teensy"], Vdd = 3.3,
            SupplyPins = ["3V3"], BrownOutVolts = 2.7,
            OutputHighOhms = 50, OutputLowOhms = 45, PinMaxAmps = 0.004,
            VihFraction = 0.70, VilFraction = 0.30, PullUpOhms = 22000, PullDownOhms = 100000,
            AdcBits = 12, DefaultAdcReadBits = 10, ActiveCurrentAmps = 0.100,
            ClockHz = 600000000, PwmHz = 4482, DigitalOpSeconds = 50e-9,
            AnalogReadSeconds = 2e-6, LedPins = ["D13"]
        },
        new McuProfile
        {
            // FE310-G002 (RV32IMAC, SiFive Freedom / HiFive1, 32 kB SRAM).
            Family = "SiFive FE310-G002 (RV32IMAC)", Match = ["hifive"], RiscVSoc = "fe310", Vdd = 3.3,
            SupplyPins = ["3V3"], BrownOutVolts = 2.4,
            OutputHighOhms = 55, OutputLowOhms = 45, PinMaxAmps = 0.018,
            VihFraction = 0.70, VilFraction = 0.30, PullUpOhms = 40000, PullDownOhms = 40000,
            AdcBits = 10, ActiveCurrentAmps = 0.030,
            ClockHz = 320000000, PwmHz = 490, DigitalOpSeconds = 100e-9,
            AnalogReadSeconds = 5e-6
        },
        new McuProfile
        {
            SerialIsUart0 = true,
            Family = "Milk-V Duo S (SG2000)", SupportsLinux = true, Match = ["milkv_duos", "duo_s"], Vdd = 3.3,
            SupplyPins = ["3V3_1", "3V3_2"], BrownOutVolts = 2.7,
            OutputHighOhms = 45, OutputLowOhms = 40, PinMaxAmps = 0.008,
            VihFraction = 0.70, VilFraction = 0.30, PullUpOhms = 50000, PullDownOhms = 50000,
            AdcBits = 12, DefaultAdcReadBits = 10, AdcReferenceVolts = 1.8, ActiveCurrentAmps = 0.35,
            ClockHz = 1000000000, PwmHz = 1000, DigitalOpSeconds = 500e-9,
            AnalogReadSeconds = 5e-6, LedPins = ["LED"]
        },
        new McuProfile
        {
            // Milk-V Duo CV1800B RISC-V64 (1 GHz): 12-bit SARADC (2 MHz) vs SG2002 Cortex-A7.
            // Analog read: ~2400 cycles @ 500 MHz ≈ 4.8 µs; digital GPIO ~0.5 µs.
            SerialIsUart0 = true,
            Family = "RISC-V (Milk-V Duo CV1800B)", SupportsLinux = true, Match = ["milkv_duo", "milkv"], Vdd = 3.3,
            SupplyPins = ["3V3"], BrownOutVolts = 2.7,
            OutputHighOhms = 45, OutputLowOhms = 40, PinMaxAmps = 0.008,
            VihFraction = 0.70, VilFraction = 0.30, PullUpOhms = 50000, PullDownOhms = 50000,
            AdcBits = 12, DefaultAdcReadBits = 10, AdcReferenceVolts = 1.8, ActiveCurrentAmps = 0.18,
            ClockHz = 1000000000, PwmHz = 1000, DigitalOpSeconds = 500e-9,
            AnalogReadSeconds = 5e-6, LedPins = ["GP25_LED"]
        }
    ];

    /// <summary>
    /// This profile has no Match keys, so ForDefinition can never select it and All omits it. It
    /// also leaves ArduinoAvrNumbering off, so pins number only through the numeric pattern. Its
    /// SupplyPins accept every common rail name, so an unknown board's power pins still classify as
    /// Supply.
    /// </summary>
    private static readonly McuProfile Fallback = new()
    {
        Family = "Generic 3.3 V MCU", Vdd = 3.3,
        SupplyPins = ["3V3", "VDD", "VCC", "5V"]
    };

    /// <summary>
    /// The pattern is anchored at both ends. It accepts GND, UGND and VSS with any word-character
    /// suffix, GND_ with a required suffix, and AGND.
    /// </summary>
    private static readonly Regex GroundRx =
        new(@"^(U?GND\w*|VSS\w*|GND_\w+|AGND)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// EN and RUN are enable and run inputs, classed with reset because they gate the core the same
    /// way. NRST and RSTn are covered by the optional N and trailing digits.
    /// </summary>
    private static readonly Regex ResetRx =
        new(@"^(N?RST\d*|RESET|MCLR|EN|RUN|PB5_RESET)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // AREF/AVCC/VUSB are non-GPIO rails on the populating 328P/32U4 footprints.
    private static readonly Regex OtherRx =
        new(@"^(XTAL\d|OSC\d|AREF|AVCC|IOREF|REF|VBAT|VBUS|UCAP|D_MINUS|D_PLUS|VUSB|SWDIO|SWCLK|ADC_VREF|3V3_EN|VIN|VSYS|5V_IN|RC[45]_V[MP]|.*USB(DM|DP)|PA1[12]_DM|PA1[12]_DP)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The prefix is optional, so a bare "13" also numbers as 13. A plain P prefix accepts "P7" but
    /// never "PA7".
    /// </summary>
    private static readonly Regex NumberedRx =
        new(@"^(?:D|GP|GPIO|IO|P|PIN)?(\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Port letters A–L cover the 2560's widest port set. The 328P switch uses only B, C and D, and
    /// the 2560 and 32U4 mappings receive the letter upper-cased.
    /// </summary>
    private static readonly Regex PortRx =
        new(@"^P([A-L])(\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// This pattern is tried only for ArduinoAvrNumbering profiles. On other profiles "A0" fails
    /// the numeric pattern as well and yields -1, which marks it as an analog-only pad.
    /// </summary>
    private static readonly Regex AnalogRx =
        new(@"^A(\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
