namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The ATmega32U4 of the Leonardo and Micro: 32 KiB of flash in 64-word pages (the last 2048 words
/// the boot section), 2.5 KiB of SRAM, 1 KiB of EEPROM; ports B–F; Timer0 (8-bit), Timer1/3
/// (16-bit) and the 10-bit Timer4; USART1 on PD2/PD3 (the board's Serial1); SPI on PB1–PB3; TWI on
/// PD1/PD0; the ADC on ports F, D and B; INT0–3, INT6 and one pin-change group; the watchdog; and
/// the USB device controller, whose CDC serial port is the board's Serial and reaches the serial
/// monitor through the virtual host. Its Arduino pin numbering (<see cref="ArduinoNumber"/>) is what
/// <see cref="McuProfile.NumberOf"/> needs.
/// </summary>
public sealed partial class Atmega32u4Soc : AvrChip
{
    public Atmega32u4Soc(double clockHz)
        : base("ATmega32U4", clockHz, 32 * 1024, 0xAFF, 0xFF, 1024, 64, 0x3800, [0x1E, 0x95, 0x87], 37)
    {
        AddPort('B', 0x23);
        AddPort('C', 0x26);
        AddPort('D', 0x29);
        AddPort('E', 0x2C);
        AddPort('F', 0x2F);
        Add(new AvrTimer(this, 0x44, 0x6E, 0x35, 21, false, [('B', 7), ('D', 0)]));
        Add(new AvrTimer(this, 0x80, 0x6F, 0x36, 16, true, [('B', 5), ('B', 6), ('B', 7)]));
        Add(new AvrTimer(this, 0x90, 0x71, 0x38, 31, true, [('C', 6), null, null]));
        Add(new AvrHighSpeedTimer(this));
        Add(new AvrUsart(this, 1, 0xC8, 25, ('D', 2), ('D', 3), monitor: false));
        Add(new AvrSpi(this, 24, ('B', 1), ('B', 3), ('B', 2)));
        Add(new AvrTwi(this, 36, ('D', 1), ('D', 0)));
        var adc = new (char, int)?[0x28];
        foreach (int i in new[] { 0, 1, 4, 5, 6, 7 }) adc[i] = ('F', i);
        (char, int)[] high = [('D', 4), ('D', 6), ('D', 7), ('B', 4), ('B', 5), ('B', 6)];
        for (int i = 0; i < high.Length; i++) adc[0x20 + i] = high[i];
        Add(new AvrAdc(this, 29, adc, 0x1E, 0, 2.56));
        Add(new AvrExternalInterrupts(this, [('D', 0), ('D', 1), ('D', 2), ('D', 3), null, null, ('E', 6)], [Bits('B', 8)], 9));
        Add(new AvrUsbController(this, 10, 11));
        Eeprom.Ready(30);
        Watchdog.Interrupt(12);
    }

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
