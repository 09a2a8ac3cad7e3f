/* A CDC ACM serial port on the USB device controller, without the SDK: clk_usb at 48 MHz from PLL_USB, the
   requests of endpoint 0 answered from the USBCTRL interrupt, bulk IN 0x81 and bulk OUT 0x01 for the data.
   Once the host raises DTR it greets, then echoes what it receives. */
#include "pico.h"

#define USB 0x50110000
#define DPRAM ((volatile uint8_t *)0x50100000)
#define EP_CTRL(ep, out) REG(0x50100000 + 8 * (ep) + 4 * (out))     /* endpoints 1-15 */
#define BUF_CTRL(ep, out) REG(0x50100080 + 8 * (ep) + 4 * (out))
#define FULL (1 << 15)
#define PID1 (1 << 13)
#define STALL (1 << 11)
#define AVAILABLE (1 << 10)

static const uint8_t device[18] = { 18, 1, 0x00, 0x02, 0xEF, 2, 1, 64, 0x8A, 0x2E, 0x0A, 0x00, 0x00, 0x01, 1, 2, 0, 1 };
static const uint8_t config[75] = {
    9, 2, 75, 0, 2, 1, 0, 0x80, 50,
    8, 11, 0, 2, 2, 2, 1, 0,                                    /* interface association */
    9, 4, 0, 0, 1, 2, 2, 1, 0,                                  /* communication interface, AT commands */
    5, 36, 0, 0x10, 1, 5, 36, 1, 0, 1, 4, 36, 2, 2, 5, 36, 6, 0, 1,  /* header, call management, ACM, union */
    7, 5, 0x82, 3, 8, 0, 16,                                    /* notifications */
    9, 4, 1, 0, 2, 10, 0, 0, 0,                                 /* data interface */
    7, 5, 0x01, 2, 64, 0, 0, 7, 5, 0x81, 2, 64, 0, 0,
};
static const struct { uint8_t length, type; uint16_t text[12]; } strings[] = {
    { 4, 3, { 0x0409 } }, { 16, 3, u"Bastion" }, { 18, 3, u"Pico CDC" },
};
static const char greeting[] = "hello from the pico over usb\n";

static const uint8_t *ep0_data;
static int ep0_left, ep0_pid, ep0_status_out, line_coding, new_address;
static int in_pid, out_pid, in_busy, pending;

static void ep0_packet(void)
{
    int n = ep0_left < 64 ? ep0_left : 64;
    for (int i = 0; i < n; i++) DPRAM[0x100 + i] = ep0_data[i];
    ep0_data += n;
    ep0_left -= n;
    BUF_CTRL(0, 0) = FULL | ep0_pid * PID1 | AVAILABLE | n;
    ep0_pid ^= 1;
}

/* The IN data stage of a request, then the host's empty OUT status; with n = 0, the empty IN status alone. */
static void ep0_reply(const void *data, int n, int length)
{
    ep0_data = data;
    ep0_left = n < length ? n : length;
    ep0_status_out = ep0_left > 0;
    ep0_pid = 1;
    ep0_packet();
}

static void bulk_in(const volatile uint8_t *data, int n)
{
    for (int i = 0; i < n; i++) DPRAM[0x180 + i] = data[i];
    BUF_CTRL(1, 0) = FULL | in_pid * PID1 | AVAILABLE | n;
    in_pid ^= 1;
    in_busy = 1;
}

static void bulk_out(void)
{
    BUF_CTRL(1, 1) = out_pid * PID1 | AVAILABLE | 64;
    out_pid ^= 1;
}

static void setup(void)
{
    int type = DPRAM[0], request = DPRAM[1], value = DPRAM[2] | DPRAM[3] << 8, length = DPRAM[6] | DPRAM[7] << 8;
    if (type == 0x80 && request == 6 && value == 0x100) ep0_reply(device, sizeof device, length);
    else if (type == 0x80 && request == 6 && value == 0x200) ep0_reply(config, sizeof config, length);
    else if (type == 0x80 && request == 6 && value >> 8 == 3 && (value & 0xFF) < 3)
        ep0_reply(&strings[value & 0xFF], strings[value & 0xFF].length, length);
    else if (type == 0 && request == 5) { new_address = value; ep0_reply(0, 0, 0); }
    else if (type == 0 && request == 9)
    {
        EP_CTRL(1, 0) = 1u << 31 | 1 << 29 | 2 << 26 | 0x180;     /* enabled, interrupt per buffer, bulk */
        EP_CTRL(1, 1) = 1u << 31 | 1 << 29 | 2 << 26 | 0x1C0;
        in_pid = out_pid = in_busy = pending = 0;
        bulk_out();
        ep0_reply(0, 0, 0);
    }
    else if (type == 0x21 && request == 0x20) { line_coding = 1; BUF_CTRL(0, 1) = PID1 | AVAILABLE | 64; }
    else if (type == 0x21 && request == 0x22)
    {
        if ((value & 1) && !in_busy) bulk_in((const uint8_t *)greeting, sizeof greeting - 1);
        ep0_reply(0, 0, 0);
    }
    else
    {
        REG(USB + 0x68) = 3;                                    /* EP_STALL_ARM for both directions */
        BUF_CTRL(0, 0) = BUF_CTRL(0, 1) = STALL;
    }
}

void USBCTRL_Handler(void)
{
    uint32_t ints = REG(USB + 0x98);
    if (ints & 1u << 16) { REG(USB + 0x50) = 1u << 17; setup(); }       /* SETUP_REQ */
    if (ints & 1u << 4)                                                   /* BUFF_STATUS */
    {
        uint32_t done = REG(USB + 0x58);
        REG(USB + 0x58) = done;
        if (done & 1)
        {
            if (ep0_left > 0) ep0_packet();
            else if (ep0_status_out) { ep0_status_out = 0; BUF_CTRL(0, 1) = PID1 | AVAILABLE; }
            else if (new_address) { REG(USB) = new_address; new_address = 0; }
        }
        if ((done & 2) && line_coding) { line_coding = 0; ep0_reply(0, 0, 0); }
        if (done & 4)
        {
            in_busy = 0;
            if (pending) { bulk_in(DPRAM + 0x1C0, pending); pending = 0; bulk_out(); }
        }
        if (done & 8)
        {
            int n = BUF_CTRL(1, 1) & 0x3FF;
            if (in_busy) pending = n;
            else { bulk_in(DPRAM + 0x1C0, n); bulk_out(); }
        }
    }
    if (ints & 1u << 12) { REG(USB + 0x50) = 1u << 19; REG(USB) = 0; new_address = 0; }   /* BUS_RESET */
}

int main(void)
{
    REG(0x40024000 + 0x0C) = 47;                                /* XOSC: 12 MHz, about 1 ms to start */
    REG(0x40024000) = 0xFAB << 12 | 0xAA0;
    while (!(REG(0x40024000 + 4) & 1u << 31)) {}
    unreset(1u << 13 | 1u << 24);                               /* PLL_USB, USBCTRL */
    REG(0x4002C000 + 8) = 40;                                   /* 12 MHz x 40 = 480 MHz VCO */
    REG(0x4002C000 + 4) = 0x0C;                                 /* power up all but the post dividers */
    while (!(REG(0x4002C000) & 1u << 31)) {}
    REG(0x4002C000 + 0xC) = 5 << 16 | 2 << 12;                  /* / 5 / 2 = 48 MHz */
    REG(0x4002C000 + 4) = 0x04;
    REG(CLOCKS + 0x58) = 1 << 8;                                /* CLK_USB_DIV 1 */
    REG(CLOCKS + 0x54) = 1 << 11;                               /* CLK_USB_CTRL: enabled, from PLL_USB */

    for (int i = 0; i < 0x100; i++) DPRAM[i] = 0;
    REG(USB + 0x74) = 1 | 1 << 3;                               /* USB_MUXING: to the PHY, soft connect */
    REG(USB + 0x78) = 1 << 2 | 1 << 3;                          /* USB_PWR: VBUS detected, by override */
    REG(USB + 0x40) = 1;                                        /* MAIN_CTRL: controller on, device mode */
    REG(USB + 0x4C) = 1 << 29;                                  /* SIE_CTRL: EP0 interrupt per buffer */
    REG(USB + 0x90) = 1 << 4 | 1 << 12 | 1 << 16;               /* INTE: buffers, bus reset, SETUP */
    REG(NVIC_ISER) = 1 << 5;
    REG(USB + 0x4C) |= 1 << 16;                                 /* PULLUP_EN: the host sees the device */
    for (;;) __asm volatile("wfi");
}
