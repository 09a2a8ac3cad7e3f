namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The ATmega2560 of the Arduino Mega: 256 KiB of flash in 128-word pages (a 3-byte program
/// counter, EIND and RAMPZ; the last 4096 words the boot section), 8 KiB of SRAM, 4 KiB of EEPROM;
/// ports A–L; Timer0/Timer2 (8-bit) and Timer1/3/4/5 (16-bit, three compare channels); USART0–3
/// (USART0 behind the board's USB serial); SPI on PB1–PB3; TWI on PD1/PD0; ADC0–15 on ports F and
/// K; INT0–7 and three pin-change groups; the watchdog. Its Arduino pin numbering
/// (<see cref="ArduinoNumber"/>) is what <see cref="McuProfile.NumberOf"/> needs to turn a port bit
/// ("PB7") into the number sketches use (13).
/// </summary>
public sealed partial class Atmega2560Soc : AvrChip
{
    public Atmega2560Soc(double clockHz)
        : base("ATmega2560", clockHz, 256 * 1024, 0x21FF, 0x1FF, 4096, 128, 0x1F000, [0x1E, 0x98, 0x01], 40)
    {
        AddPort('A', 0x20);
        AddPort('B', 0x23);
        AddPort('C', 0x26);
        AddPort('D', 0x29);
        AddPort('E', 0x2C);
        AddPort('F', 0x2F);
        AddPort('G', 0x32);
        AddPort('H', 0x100);
        AddPort('J', 0x103);
        AddPort('K', 0x106);
        AddPort('L', 0x109);
        Add(new AvrTimer(this, 0x44, 0x6E, 0x35, 21, false, [('B', 7), ('G', 5)]));
        Add(new AvrTimer(this, 0x80, 0x6F, 0x36, 16, true, [('B', 5), ('B', 6), ('B', 7)]));
        Add(new AvrTimer(this, 0xB0, 0x70, 0x37, 13, false, [('B', 4), ('H', 6)], asyncPrescaler: true));
        Add(new AvrTimer(this, 0x90, 0x71, 0x38, 31, true, [('E', 3), ('E', 4), ('E', 5)]));
        Add(new AvrTimer(this, 0xA0, 0x72, 0x39, 41, true, [('H', 3), ('H', 4), ('H', 5)]));
        Add(new AvrTimer(this, 0x120, 0x73, 0x3A, 46, true, [('L', 3), ('L', 4), ('L', 5)]));
        Add(new AvrUsart(this, 0, 0xC0, 25, ('E', 0), ('E', 1), monitor: true));
        Add(new AvrUsart(this, 1, 0xC8, 36, ('D', 2), ('D', 3), monitor: false));
        Add(new AvrUsart(this, 2, 0xD0, 51, ('H', 0), ('H', 1), monitor: false));
        Add(new AvrUsart(this, 3, 0x130, 54, ('J', 0), ('J', 1), monitor: false));
        Add(new AvrSpi(this, 24, ('B', 1), ('B', 3), ('B', 2)));
        Add(new AvrTwi(this, 39, ('D', 1), ('D', 0)));
        var adc = new (char, int)?[40];
        for (int i = 0; i < 8; i++) { adc[i] = ('F', i); adc[0x20 + i] = ('K', i); }
        Add(new AvrAdc(this, 29, adc, 0x1E, 1.1, 2.56));
        (char, int)?[] ints = [('D', 0), ('D', 1), ('D', 2), ('D', 3), ('E', 4), ('E', 5), ('E', 6), ('E', 7)];
        (char, int)?[] group1 = [('E', 0), ('J', 0), ('J', 1), ('J', 2), ('J', 3), ('J', 4), ('J', 5), ('J', 6)];
        Add(new AvrExternalInterrupts(this, ints, [Bits('B', 8), group1, Bits('K', 8)], 9));
        Eeprom.Ready(30);
        Watchdog.Interrupt(12);
    }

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
