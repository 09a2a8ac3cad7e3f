/* Loads from an address nothing is mapped at: a HardFault, whose default handler is a bkpt. */
#include <stdint.h>

int main(void) { return *(volatile uint32_t *)0x30000000; }
