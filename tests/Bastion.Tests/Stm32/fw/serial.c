/* USART1 at 115200: a greeting, a line of Thumb-2 arithmetic (IT blocks, TBB, UDIV/SDIV, UMULL, bitfields, CLZ),
   then every byte read comes back as "got <byte>". */
#include "stm32f103.h"

__attribute__((noinline)) static int clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }

__attribute__((noinline)) static int calc(unsigned op, int x, int y)
{
    switch (op)
    {
        case 0: return x + y; case 1: return x - y; case 2: return x * y; case 3: return x / y;
        case 4: return x % y; case 5: return x << y; case 6: return x >> y; case 7: return x & y;
        default: return ~x;
    }
}

static char *number(char *p, long long v)
{
    char digits[24];
    int n = 0;
    unsigned long long u = v < 0 ? -(unsigned long long)v : (unsigned long long)v;
    if (v < 0) *p++ = '-';
    do { digits[n++] = '0' + u % 10; u /= 10; } while (u);
    while (n) *p++ = digits[--n];
    *p++ = ' ';
    return p;
}

int main(void)
{
    static volatile int a = 1000003, b = 7, c = -250;
    static volatile uint32_t word = 0xDEADBEEF;
    char line[200], *p = line;
    clock_72mhz();
    usart1_init(115200);
    usart1_put("Blue Pill ready\r\n");
    p = number(p, (unsigned)a / (unsigned)b);
    p = number(p, a % b);
    p = number(p, c / b);
    p = number(p, clamp(c, -100, 100));
    p = number(p, clamp(a, -100, 100));
    p = number(p, (unsigned long long)(unsigned)a * 4000000000u);
    p = number(p, (word >> 8) & 0xFFF);
    p = number(p, __builtin_clz(b));
    for (unsigned op = 0; op < 9; op++) p = number(p, calc(op, c, b));
    p[-1] = '\r'; *p++ = '\n'; *p = 0;
    usart1_put(line);
    for (;;)
    {
        int ch = usart1_get();
        if (ch < 0) continue;
        char reply[] = "got ?\r\n";
        reply[4] = (char)ch;
        usart1_put(reply);
    }
}
