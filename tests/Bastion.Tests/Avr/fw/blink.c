// Uno: the LED on PB5 (D13) toggles every 100 ms, timed by avr-libc's busy-wait delay.
#include <avr/io.h>
#include <util/delay.h>

int main(void)
{
    DDRB |= _BV(PB5);
    for (;;)
    {
        PINB = _BV(PB5);   // writing a one to PINx toggles the PORTx bit
        _delay_ms(100);
    }
}
