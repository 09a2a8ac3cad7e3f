namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The ATmega328P of the Uno and Nano: 32 KiB of flash in 64-word pages (the last 256 words the
/// boot section, as the boards' fuses set it), 2 KiB of SRAM, 1 KiB of EEPROM; ports B, C and D;
/// Timer0 and Timer2 (8-bit) and Timer1 (16-bit); USART0 on PD0/PD1, behind the board's USB serial;
/// SPI on PB3–PB5; TWI on PC4/PC5; ADC0–5 on port C; INT0/INT1 and three pin-change groups; the
/// watchdog.
/// </summary>
public sealed class Atmega328pSoc : AvrChip
{
    public Atmega328pSoc(double clockHz)
        : base("ATmega328P", clockHz, 32 * 1024, 0x8FF, 0xFF, 1024, 64, 0x3F00, [0x1E, 0x95, 0x0F], 25)
    {
        AddPort('B', 0x23);
        AddPort('C', 0x26);
        AddPort('D', 0x29);
        Add(new AvrTimer(this, 0x44, 0x6E, 0x35, 14, false, [('D', 6), ('D', 5)]));
        Add(new AvrTimer(this, 0x80, 0x6F, 0x36, 10, true, [('B', 1), ('B', 2)]));
        Add(new AvrTimer(this, 0xB0, 0x70, 0x37, 7, false, [('B', 3), ('D', 3)], asyncPrescaler: true));
        Add(new AvrUsart(this, 0, 0xC0, 18, ('D', 0), ('D', 1), monitor: true));
        Add(new AvrSpi(this, 17, ('B', 5), ('B', 4), ('B', 3)));
        Add(new AvrTwi(this, 24, ('C', 4), ('C', 5)));
        Add(new AvrAdc(this, 21, [('C', 0), ('C', 1), ('C', 2), ('C', 3), ('C', 4), ('C', 5)], 0x0E, 0, 1.1));
        Add(new AvrExternalInterrupts(this, [('D', 2), ('D', 3)], [Bits('B', 8), Bits('C', 7), Bits('D', 8)], 3));
        Eeprom.Ready(22);
        Watchdog.Interrupt(6);
    }
}
