/* Looks up popcount32 and memcpy in the boot ROM through rom_func_lookup and prints what they give. */
#include "pico.h"

typedef uint32_t (*lookup_fn)(uint16_t *table, uint32_t code);

static void *rom_func(char a, char b)
{
    lookup_fn lookup = (lookup_fn)(uintptr_t)*(volatile uint16_t *)0x18;
    return (void *)(uintptr_t)lookup((uint16_t *)(uintptr_t)*(volatile uint16_t *)0x14, a | b << 8);
}

int main(void)
{
    uart_init();
    uint32_t (*popcount)(uint32_t) = rom_func('P', '3');
    void *(*copy)(void *, const void *, uint32_t) = rom_func('M', 'C');
    char text[16];
    copy(text, "copied by rom", 14);
    puts_("popcount ");
    putu(popcount(0xF00FF001));
    puts_(", ");
    puts_(text);
    puts_("\n");
    for (;;) __asm volatile("wfi");
}
