/* Vector table, reset (copy .data, clear .bss, main), the 72 MHz clock set-up and USART1 on PA9/PA10. */
#include "stm32f103.h"

extern uint32_t _etext, _sdata, _edata, _sbss, _ebss, _estack;
int main(void);

void Reset_Handler(void)
{
    uint32_t *src = &_etext, *dst = &_sdata;
    while (dst < &_edata) *dst++ = *src++;
    for (dst = &_sbss; dst < &_ebss; ) *dst++ = 0;
    main();
    for (;;) ;
}

void Default_Handler(void) { for (;;) ; }
void HardFault_Handler(void) __attribute__((weak, alias("Default_Handler")));
void SysTick_Handler(void) __attribute__((weak, alias("Default_Handler")));
void EXTI0_IRQHandler(void) __attribute__((weak, alias("Default_Handler")));
void TIM3_IRQHandler(void) __attribute__((weak, alias("Default_Handler")));
void USB_LP_CAN1_RX0_IRQHandler(void) __attribute__((weak));   /* 0 in the table unless a program has one */

__attribute__((section(".vectors"), used)) void (*const vectors[16 + 30])(void) = {
    (void (*)(void))&_estack, Reset_Handler, Default_Handler, HardFault_Handler,
    Default_Handler, Default_Handler, Default_Handler, 0, 0, 0, 0,
    Default_Handler, Default_Handler, 0, Default_Handler, SysTick_Handler,
    [16 + 6] = EXTI0_IRQHandler, [16 + 20] = USB_LP_CAN1_RX0_IRQHandler, [16 + 29] = TIM3_IRQHandler,
};

/* HSE 8 MHz x 9 by the PLL: 72 MHz core and APB2, APB1 halved, two flash wait states. */
void clock_72mhz(void)
{
    RCC_CR |= 1 << 16;
    while (!(RCC_CR & (1 << 17))) ;
    FLASH_ACR = 0x12;
    RCC_CFGR = (7 << 18) | (1 << 16) | (4 << 8);
    RCC_CR |= 1 << 24;
    while (!(RCC_CR & (1 << 25))) ;
    RCC_CFGR |= 2;
    while ((RCC_CFGR & 0xC) != 0x8) ;
}

void usart1_init(uint32_t baud)
{
    RCC_APB2ENR |= (1 << 14) | (1 << 2);                       /* USART1, GPIOA */
    GPIOA_CRH = (GPIOA_CRH & ~0xFF0) | 0x4B0;                  /* PA9 AF push-pull, PA10 input */
    USART1_BRR = 72000000 / baud;
    USART1_CR1 = (1 << 13) | (1 << 3) | (1 << 2);             /* UE, TE, RE */
}

void usart1_put(const char *s)
{
    for (; *s; s++) { while (!(USART1_SR & (1 << 7))) ; USART1_DR = *s; }
}

void usart1_number(uint32_t n)
{
    char digits[12], *p = digits + sizeof digits;
    *--p = 0;
    do *--p = '0' + n % 10; while (n /= 10);
    usart1_put(p);
}

int usart1_get(void) { return USART1_SR & (1 << 5) ? (int)USART1_DR : -1; }
