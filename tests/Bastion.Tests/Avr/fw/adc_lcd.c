// Uno, plain C on the registers: reads A0 with the ADC every 20 ms and shows it as "A0=nnnn" on a
// 16x2 LCD behind a PCF8574 I2C backpack at 0x27 (P0 RS, P2 E, P3 backlight, P4-P7 D4-D7),
// written through the TWI at 100 kHz.
#include <avr/io.h>
#include <util/delay.h>

#define LCD (0x27 << 1)
#define RS 0x01
#define EN 0x04
#define BACKLIGHT 0x08

static void twi_go(uint8_t twcr)
{
    TWCR = twcr | _BV(TWINT) | _BV(TWEN);
    while (!(TWCR & _BV(TWINT))) { }
}

static void twi_write(uint8_t b)
{
    TWDR = b;
    twi_go(0);
}

static void lcd_nibble(uint8_t high, uint8_t rs)
{
    uint8_t b = (high & 0xF0) | BACKLIGHT | rs;
    twi_write(b | EN);
    twi_write(b);
}

static void lcd_send(uint8_t v, uint8_t rs)
{
    twi_go(_BV(TWSTA));
    twi_write(LCD);
    lcd_nibble(v, rs);
    lcd_nibble(v << 4, rs);
    TWCR = _BV(TWINT) | _BV(TWEN) | _BV(TWSTO);
    _delay_us(50);
}

int main(void)
{
    TWBR = 72;                       // (16 MHz / 100 kHz - 16) / 2
    _delay_ms(50);
    twi_go(_BV(TWSTA));              // three times 8-bit mode, then 4-bit mode
    twi_write(LCD);
    lcd_nibble(0x30, 0);
    _delay_ms(5);
    lcd_nibble(0x30, 0);
    lcd_nibble(0x30, 0);
    lcd_nibble(0x20, 0);
    TWCR = _BV(TWINT) | _BV(TWEN) | _BV(TWSTO);
    lcd_send(0x28, 0);               // two lines, 5x8
    lcd_send(0x0C, 0);               // display on
    lcd_send(0x01, 0);               // clear
    _delay_ms(2);
    lcd_send(0x06, 0);               // increment

    ADMUX = _BV(REFS0);              // AVCC reference, channel 0
    ADCSRA = _BV(ADEN) | 7;          // ADC clock 16 MHz / 128
    for (;;)
    {
        ADCSRA |= _BV(ADSC);
        while (ADCSRA & _BV(ADSC)) { }
        uint16_t v = ADC;
        char text[] = "A0=0000";
        for (uint8_t i = 6; i >= 3; i--, v /= 10) text[i] = '0' + v % 10;
        lcd_send(0x80, 0);           // first line, first column
        for (char *c = text; *c; c++) lcd_send(*c, RS);
        _delay_ms(20);
    }
}
