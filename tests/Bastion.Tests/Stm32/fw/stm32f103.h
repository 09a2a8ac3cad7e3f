/* The few STM32F103 registers the test programs use (RM0008), and the start-up they share. */
#include <stdint.h>
#define REG(a) (*(volatile uint32_t *)(a))
#define RCC_CR       REG(0x40021000)
#define RCC_CFGR     REG(0x40021004)
#define RCC_APB2ENR  REG(0x40021018)
#define FLASH_ACR    REG(0x40022000)
#define GPIOA_CRH    REG(0x40010804)
#define GPIOC_CRH    REG(0x40011004)
#define GPIOC_BSRR   REG(0x40011010)
#define GPIOC_BRR    REG(0x40011014)
#define USART1_SR    REG(0x40013800)
#define USART1_DR    REG(0x40013804)
#define USART1_BRR   REG(0x40013808)
#define USART1_CR1   REG(0x4001380C)
#define SYST_CSR     REG(0xE000E010)
#define SYST_RVR     REG(0xE000E014)
#define SYST_CVR     REG(0xE000E018)

void clock_72mhz(void);
void usart1_init(uint32_t baud);
void usart1_put(const char *s);
void usart1_number(uint32_t n);
int usart1_get(void);
