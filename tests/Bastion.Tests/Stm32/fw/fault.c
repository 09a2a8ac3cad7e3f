/* A load from 0x60000000, where the F103C8 has no memory: a HardFault, whose handler stops at a breakpoint. */
#include "stm32f103.h"

void HardFault_Handler(void) { __asm volatile ("bkpt #0"); }

int main(void)
{
    return *(volatile uint32_t *)0x60000000;
}
