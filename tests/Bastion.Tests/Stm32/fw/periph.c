/* The peripherals against parts of the circuit: EXTI0 on PB0 counts the edges PA8 makes, TIM3 interrupts
   every 10 ms, TIM2 drives a 25 % PWM on PA0, ADC1 reads PA1, I2C1 writes "STM32 I2C" to a PCF8574 LCD
   at 0x27 and SPI1 paints red pixels on an ILI9341 (CS PA4, DC PA3). Results go out on USART1. */
#include "stm32f103.h"
#define RCC_APB1ENR  REG(0x4002101C)
#define GPIOA_CRL    REG(0x40010800)
#define GPIOA_BSRR   REG(0x40010810)
#define GPIOB_CRL    REG(0x40010C00)
#define AFIO_EXTICR1 REG(0x40010008)
#define EXTI(o)      REG(0x40010400 + (o))
#define NVIC_ISER0   REG(0xE000E100)
#define TIM2(o)      REG(0x40000000 + (o))
#define TIM3(o)      REG(0x40000400 + (o))
#define ADC1(o)      REG(0x40012400 + (o))
#define I2C1(o)      REG(0x40005400 + (o))
#define SPI1(o)      REG(0x40013000 + (o))

static volatile uint32_t ms, edges, updates;
void SysTick_Handler(void) { ms++; }
void EXTI0_IRQHandler(void) { EXTI(0x14) = 1; edges++; }
void TIM3_IRQHandler(void) { TIM3(0x10) = 0; updates++; }

static void wait(uint32_t n) { uint32_t start = ms; while (ms - start < n) ; }

static void i2c_write(uint8_t address, const uint8_t *data, int n)
{
    I2C1(0x00) |= 1 << 8;                                      /* START */
    while (!(I2C1(0x14) & 1)) ;
    I2C1(0x10) = address << 1;
    while (!(I2C1(0x14) & 2)) ;
    (void)I2C1(0x18);                                          /* clears ADDR */
    for (int i = 0; i < n; i++) { while (!(I2C1(0x14) & 0x80)) ; I2C1(0x10) = data[i]; }
    while (!(I2C1(0x14) & 4)) ;
    I2C1(0x00) |= 1 << 9;                                      /* STOP */
}

/* PCF8574 backpack: D4-D7 on P4-P7, backlight P3, EN P2, RS P0. */
static void lcd_nibble(uint8_t n, uint8_t rs)
{
    uint8_t pulse[2] = { (uint8_t)(n << 4 | 0x0C | rs), (uint8_t)(n << 4 | 0x08 | rs) };
    i2c_write(0x27, pulse, 2);
}
static void lcd_byte(uint8_t v, uint8_t rs) { lcd_nibble(v >> 4, rs); lcd_nibble(v & 15, rs); wait(1); }

static void spi(uint8_t v) { SPI1(0x0C) = v; while (!(SPI1(0x08) & 1)) ; (void)SPI1(0x0C); }
static void tft(uint8_t command, const uint8_t *args, int n)
{
    GPIOA_BSRR = 1 << (4 + 16); GPIOA_BSRR = 1 << (3 + 16);    /* CS low, DC command */
    spi(command);
    GPIOA_BSRR = 1 << 3;
    for (int i = 0; i < n; i++) spi(args[i]);
    GPIOA_BSRR = 1 << 4;
}

int main(void)
{
    clock_72mhz();
    usart1_init(115200);
    SYST_RVR = 72000 - 1; SYST_CVR = 0; SYST_CSR = 7;
    RCC_APB2ENR |= 1 << 0 | 1 << 2 | 1 << 3 | 1 << 9 | 1 << 12; /* AFIO, GPIOA, GPIOB, ADC1, SPI1 */
    RCC_APB1ENR |= 1 << 0 | 1 << 1 | 1 << 21;                  /* TIM2, TIM3, I2C1 */
    GPIOA_CRL = 0xB4B2200B;    /* PA0 AF, PA1 analog, PA3/PA4 outputs, PA5 SCK AF, PA6 input, PA7 MOSI AF */
    GPIOA_CRH = (GPIOA_CRH & ~0xFu) | 0x2;                     /* PA8 output */
    GPIOA_BSRR = 1 << 4;
    GPIOB_CRL = (GPIOB_CRL & 0x00FFFFF0u) | 0xFF000004u;      /* PB0 input, PB6/PB7 AF open-drain */

    TIM2(0x28) = 71; TIM2(0x2C) = 999; TIM2(0x34) = 250;      /* 1 kHz, CCR1 a quarter of it */
    TIM2(0x18) = 6 << 4 | 1 << 3; TIM2(0x20) = 1; TIM2(0x14) = 1; TIM2(0x00) = 1;
    TIM3(0x28) = 7199; TIM3(0x2C) = 99; TIM3(0x14) = 1; TIM3(0x10) = 0; TIM3(0x0C) = 1;
    AFIO_EXTICR1 = 1; EXTI(0x08) = 1; EXTI(0x0C) = 1; EXTI(0x00) = 1;
    NVIC_ISER0 = 1 << 29 | 1 << 6;
    TIM3(0x00) = 1;
    for (int i = 0; i < 10; i++) { GPIOA_BSRR = i & 1 ? 1 << (8 + 16) : 1 << 8; wait(5); }
    wait(55);
    usart1_put("edges "); usart1_number(edges);
    usart1_put(" updates "); usart1_number(updates);

    ADC1(0x08) = 1; wait(1);
    ADC1(0x08) |= 1 << 2; while (ADC1(0x08) & 4) ;             /* calibration */
    ADC1(0x34) = 1;                                            /* channel 1 first */
    ADC1(0x08) |= 7 << 17 | 1 << 20; ADC1(0x08) |= 1 << 22;    /* software trigger */
    while (!(ADC1(0x00) & 2)) ;
    usart1_put(" adc "); usart1_number(ADC1(0x4C)); usart1_put("\r\n");

    I2C1(0x04) = 36; I2C1(0x1C) = 180; I2C1(0x20) = 37; I2C1(0x00) = 1;
    wait(50);
    lcd_nibble(3, 0); wait(5); lcd_nibble(3, 0); wait(1); lcd_nibble(3, 0); lcd_nibble(2, 0);
    lcd_byte(0x28, 0); lcd_byte(0x0C, 0); lcd_byte(0x01, 0); wait(2); lcd_byte(0x06, 0);
    for (const char *s = "STM32 I2C"; *s; s++) lcd_byte(*s, 1);

    SPI1(0x00) = 1 << 2 | 2 << 3 | 1 << 9 | 1 << 8; SPI1(0x00) |= 1 << 6; /* master, 9 MHz, software NSS */
    tft(0x11, 0, 0); tft(0x29, 0, 0);
    static const uint8_t window[4] = { 0, 0, 0, 1 }, red[8] = { 0xF8, 0, 0xF8, 0, 0xF8, 0, 0xF8, 0 };
    tft(0x2A, window, 4); tft(0x2B, window, 4); tft(0x2C, red, 8);
    usart1_put("done\r\n");
    for (;;) ;
}
