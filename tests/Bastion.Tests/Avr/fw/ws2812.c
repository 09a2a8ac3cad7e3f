// Uno: one WS2812 on PD7 (D7) lit #C04010. Each bit is a high pulse counted in cycles at 16 MHz,
// about 0.4 µs for a 0 and 0.9 µs for a 1: green, red, blue, most significant bit first.
#include <avr/io.h>

int main(void)
{
    static const uint8_t grb[] = { 0x40, 0xC0, 0x10 };
    DDRD |= _BV(PD7);
    for (uint8_t i = 0; i < 3; i++)
    {
        uint8_t b = grb[i];
        for (uint8_t n = 0; n < 8; n++, b <<= 1)
        {
            PORTD |= _BV(PD7);
            __builtin_avr_delay_cycles(3);
            if (!(b & 0x80)) PORTD &= ~_BV(PD7);   // a 0 ends here
            __builtin_avr_delay_cycles(8);
            PORTD &= ~_BV(PD7);
        }
    }
    for (;;) {}
}
