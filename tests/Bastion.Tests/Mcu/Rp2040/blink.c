/* Blinks GP25 (the Pico's LED): SysTick interrupts every 1 ms of the 6.5 MHz clock, and every
   100th toggles the pin through SIO; the core sleeps in WFI in between. */
#include "pico.h"

static volatile uint32_t left = 100;

void SysTick_Handler(void)
{
    if (--left == 0) { left = 100; REG(SIO + 0x1C) = 1u << 25; }   /* GPIO_OUT_XOR */
}

int main(void)
{
    unreset(1u << 5 | 1u << 8);
    gpio_function(25, 5);                       /* SIO */
    REG(SIO + 0x24) = 1u << 25;                 /* GPIO_OE_SET */
    REG(SYST_RVR) = 6500 - 1;
    REG(SYST_CVR) = 0;
    REG(SYST_CSR) = 7;                          /* enabled, interrupt, processor clock */
    for (;;) __asm volatile("wfi");
}
