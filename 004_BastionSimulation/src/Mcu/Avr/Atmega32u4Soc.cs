namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The ATmega32U4 of the Leonardo and Micro. So far only its Arduino pin numbering, which
/// <see cref="McuProfile.NumberOf"/> needs; the SoC itself comes with the AVR core.
/// </summary>
public sealed partial class Atmega32u4Soc
{
    /// <summary>
    /// Port bits in Arduino pin order (the Leonardo variant table): index = Arduino number.
    /// A0–A5 are 18–23; 24–29 are the A6–A11 aliases of pins already numbered, and 30 is the TX LED.
    /// </summary>
    private static readonly string[] LeonardoPins =
    [
        "D2", "D3", "D1", "D0", "D4", "C6", "D7", "E6", "B4", "B5",       // D0–D9
        "B6", "B7", "D6", "C7", "B3", "B1", "B2", "B0",                   // D10–D17
        "F7", "F6", "F5", "F4", "F1", "F0",                               // A0–A5
        "D4", "D7", "B4", "B5", "B6", "D6", "D5",                         // D24–D30
    ];

    /// <summary>The first Arduino number of port bit (port, bit), or −1 when the board has no pin there.</summary>
    public static int ArduinoNumber(char port, int bit)
        => Array.IndexOf(LeonardoPins, $"{char.ToUpperInvariant(port)}{bit}");
}
