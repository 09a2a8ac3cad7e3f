// Mega, plain C: a string table and a function linked above 64 KiB of flash (the .fartable and
// .fartext sections at 0x10000 and 0x10100, see build.sh). The table is read with ELPM through RAMPZ (pgm_read_byte_far),
// the function is reached with a CALL that pushes a 3-byte return address; both print on USART0.
#include <avr/io.h>
#include <avr/pgmspace.h>

static const char far_table[] __attribute__((section(".fartable"), used)) = "far table";

static void put(char c)
{
    while (!(UCSR0A & _BV(UDRE0))) { }
    UDR0 = c;
}

__attribute__((section(".fartext"), noinline)) void far_call(void)
{
    static const char text[] = "far call\n";
    for (const char *c = text; *c; c++) put(*c);
}

int main(void)
{
    UCSR0A = _BV(U2X0);
    UBRR0 = 16;                      // 115200 baud
    UCSR0B = _BV(TXEN0);
    uint_farptr_t p = pgm_get_far_address(far_table);
    for (char c; (c = pgm_read_byte_far(p)) != 0; p++) put(c);
    put('\n');
    far_call();
    for (;;) { }
}
