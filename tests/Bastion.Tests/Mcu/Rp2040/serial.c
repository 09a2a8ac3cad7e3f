/* Prints a greeting on UART0, then echoes what it receives from its RX interrupt. */
#include "pico.h"

void UART0_Handler(void)
{
    while (!(REG(UART0 + 0x18) & 0x10)) putc_(REG(UART0));   /* until RXFE */
}

int main(void)
{
    uart_init();
    puts_("hello from the pico\n");
    REG(UART0 + 0x38) = 1 << 4 | 1 << 6;        /* IMSC: RX and RX timeout */
    REG(NVIC_ISER) = 1u << 20;
    for (;;) __asm volatile("wfi");
}
