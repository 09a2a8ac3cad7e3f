/* Reads ADC0 (GP26) every 10 ms, prints the reading and sets PWM slice 1 channel A (GP2) to a duty
   of reading / 4096. */
#include "pico.h"

int main(void)
{
    uart_init();
    unreset(1u << 0 | 1u << 14 | 1u << 21);     /* ADC, PWM, TIMER */
    REG(PADS_BANK0 + 4 + 26 * 4) = 0x80;        /* GP26 analog: digital input and output off */
    REG(ADC) = 1;                               /* CS: EN */
    while (!(REG(ADC) & 0x100)) {}
    gpio_function(2, 4);                        /* PWM */
    REG(PWM + 0x14 + 0x10) = 4095;              /* TOP */
    REG(PWM + 0x14 + 0x04) = 1 << 4;            /* DIV 1 */
    REG(PWM + 0x14) = 1;                        /* CSR: EN */
    for (;;)
    {
        REG(ADC) = 1 | 4;                       /* START_ONCE, input 0 */
        while (!(REG(ADC) & 0x100)) {}
        uint32_t v = REG(ADC + 4);
        REG(PWM + 0x14 + 0x0C) = v;             /* CC A */
        putu(v);
        putc_('\n');
        uint32_t t = REG(TIMER + 0x28);         /* TIMERAWL, in microseconds */
        while (REG(TIMER + 0x28) - t < 10000) {}
    }
}
