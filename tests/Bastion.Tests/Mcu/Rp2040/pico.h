/* Bare-metal RP2040 helpers for the test programs (no SDK): registers, resets, GPIO functions and
   UART0 at 115200 8N1 on GP0/GP1. The chip is left on its ring oscillator (clk_sys = clk_peri,
   about 6.5 MHz), which the UART divisor and the SysTick reloads are worked out for. */
#include <stdint.h>

#define REG(a) (*(volatile uint32_t *)(a))
#define CLR(a) (*(volatile uint32_t *)((a) + 0x3000))
#define CLOCKS 0x40008000
#define RESETS 0x4000C000
#define IO_BANK0 0x40014000
#define PADS_BANK0 0x4001C000
#define UART0 0x40034000
#define ADC 0x4004C000
#define PWM 0x40050000
#define TIMER 0x40054000
#define SIO 0xD0000000
#define SYST_CSR 0xE000E010
#define SYST_RVR 0xE000E014
#define SYST_CVR 0xE000E018
#define NVIC_ISER 0xE000E100

static inline void unreset(uint32_t bits)
{
    CLR(RESETS) = bits;
    while ((REG(RESETS + 8) & bits) != bits) {}
}

static inline void gpio_function(int gpio, int function) { REG(IO_BANK0 + 8 * gpio + 4) = function; }

static void uart_init(void)
{
    REG(CLOCKS + 0x48) = 1 << 11;               /* CLK_PERI_CTRL: enabled, from clk_sys */
    unreset(1u << 22 | 1u << 5 | 1u << 8);      /* UART0, IO_BANK0, PADS_BANK0 */
    REG(UART0 + 0x24) = 3;                      /* 6.5 MHz / (16 * 115200) = 3 + 34/64 */
    REG(UART0 + 0x28) = 34;
    REG(UART0 + 0x2C) = 0x70;                   /* LCR_H: 8 bits, FIFOs on */
    REG(UART0 + 0x30) = 0x301;                  /* CR: UARTEN, TXE, RXE */
    gpio_function(0, 2);
    gpio_function(1, 2);
}

static void putc_(char c)
{
    while (REG(UART0 + 0x18) & 0x20) {}         /* TXFF */
    REG(UART0) = c;
}

static void puts_(const char *s) { while (*s) putc_(*s++); }

static void putu(uint32_t v)
{
    char b[11];
    int i = 10;
    b[i] = 0;
    do { b[--i] = '0' + v % 10; v /= 10; } while (v);
    puts_(b + i);
}
