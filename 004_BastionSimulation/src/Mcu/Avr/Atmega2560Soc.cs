namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The ATmega2560 of the Arduino Mega. So far only its Arduino pin numbering, which
/// <see cref="McuProfile.NumberOf"/> needs to turn a port bit ("PB7") into the number sketches use
/// (13); the SoC itself comes with the AVR core.
/// </summary>
public sealed partial class Atmega2560Soc
{
    /// <summary>
    /// Port bits in Arduino pin order (the Mega variant table): index = Arduino number. Analog
    /// inputs A0–A15 are 54–69 on ports F and K.
    /// </summary>
    private static readonly string[] MegaPins =
    [
        "E0", "E1", "E4", "E5", "G5", "E3", "H3", "H4", "H5", "H6",       // D0–D9
        "B4", "B5", "B6", "B7", "J1", "J0", "H1", "H0", "D3", "D2",       // D10–D19
        "D1", "D0", "A0", "A1", "A2", "A3", "A4", "A5", "A6", "A7",       // D20–D29
        "C7", "C6", "C5", "C4", "C3", "C2", "C1", "C0", "D7", "G2",       // D30–D39
        "G1", "G0", "L7", "L6", "L5", "L4", "L3", "L2", "L1", "L0",       // D40–D49
        "B3", "B2", "B1", "B0",                                           // D50–D53
        "F0", "F1", "F2", "F3", "F4", "F5", "F6", "F7",                   // A0–A7
        "K0", "K1", "K2", "K3", "K4", "K5", "K6", "K7",                   // A8–A15
    ];

    /// <summary>The Arduino number of port bit (port, bit), or −1 when the Mega has no header pin there.</summary>
    public static int ArduinoNumber(char port, int bit)
        => Array.IndexOf(MegaPins, $"{char.ToUpperInvariant(port)}{bit}");
}
