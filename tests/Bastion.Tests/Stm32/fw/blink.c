/* PC13 toggles every 100 ms, timed by the 1 ms SysTick interrupt at 72 MHz. */
#include "stm32f103.h"

static volatile uint32_t ticks;
void SysTick_Handler(void) { ticks++; }

static void delay_ms(uint32_t ms)
{
    uint32_t start = ticks;
    while (ticks - start < ms) __asm volatile ("wfi");
}

int main(void)
{
    clock_72mhz();
    RCC_APB2ENR |= 1 << 4;                                     /* GPIOC */
    GPIOC_CRH = (GPIOC_CRH & ~(0xFu << 20)) | (0x2u << 20);    /* PC13 push-pull output, 2 MHz */
    SYST_RVR = 72000 - 1;
    SYST_CVR = 0;
    SYST_CSR = 7;                                              /* core clock, interrupt, on */
    for (;;)
    {
        GPIOC_BSRR = 1 << 13; delay_ms(100);
        GPIOC_BRR = 1 << 13; delay_ms(100);
    }
}
