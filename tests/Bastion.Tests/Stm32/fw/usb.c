/* A CDC ACM serial port on the USB device block (RM0008 chapter 23), no vendor library: 72 MHz from the PLL
   with the USB clock at 48 MHz, endpoint 0's requests answered from the USB_LP interrupt by the direction
   ISTR reports, bulk IN 0x81 and bulk OUT 0x01 on endpoint 1. The Blue Pill's D+ pull-up is on the board.
   Once the host raises DTR it greets, then echoes what it receives. */
#include "stm32f103.h"

#define RCC_APB1ENR  REG(0x4002101C)
#define NVIC_ISER0   REG(0xE000E100)
#define EPR(n)       REG(0x40005C00 + 4 * (n))
#define USB_CNTR     REG(0x40005C40)
#define USB_ISTR     REG(0x40005C44)
#define USB_DADDR    REG(0x40005C4C)
#define USB_BTABLE   REG(0x40005C50)
#define PMA(at)      REG(0x40006000 + 2 * (at))     /* packet memory: 16-bit words, each at a 32-bit step */
#define CTR_RX 0x8000
#define CTR_TX 0x0080
#define EP_SETUP 0x0800
#define EP_PLAIN 0x070F                             /* type, kind and address: the bits a write sets as is */
#define RX_VALID 0x3000
#define TX_VALID 0x0030

/* Packet memory: the buffer table at 0, then endpoint 0's TX and RX buffers and endpoint 1's, 64 bytes each. */
enum { EP0_TX = 0x40, EP0_RX = 0x80, EP1_TX = 0xC0, EP1_RX = 0x100 };

static const uint8_t device[18] = { 18, 1, 0x00, 0x02, 0xEF, 2, 1, 64, 0x83, 0x04, 0x40, 0x57, 0x00, 0x01, 1, 2, 0, 1 };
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
    { 4, 3, { 0x0409 } }, { 16, 3, u"Bastion" }, { 20, 3, u"Blue Pill" },
};
static const char greeting[] = "hello from the blue pill over usb\n";

static const uint8_t *ep0_data;
static int ep0_left, ep0_status_out, line_coding, new_address, in_busy, pending;

/* STAT_RX and STAT_TX under mask set to value: a write of 1 toggles them, the CTR bits are kept by writing 1. */
static void stat(int ep, uint32_t mask, uint32_t value)
{
    uint32_t r = EPR(ep);
    EPR(ep) = ((r & (EP_PLAIN | mask)) ^ value) | CTR_RX | CTR_TX;
}

/* An endpoint's type and address, receive valid, transmit NAK, both toggles back to DATA0. */
static void ep_init(int ep, uint32_t type) { EPR(ep) = ((EPR(ep) & 0x7070) ^ (RX_VALID | 0x0020)) | type | ep; }

static void pma_write(int at, const uint8_t *data, int n)
{
    for (int i = 0; i < n; i += 2) PMA(at + i) = data[i] | data[i + 1] << 8;
}

static void ep0_packet(void)
{
    int n = ep0_left < 64 ? ep0_left : 64;
    pma_write(EP0_TX, ep0_data, n);
    PMA(2) = n;
    ep0_data += n;
    ep0_left -= n;
    /* With the last packet the receiver is readied for the host's empty status packet. */
    stat(0, ep0_left == 0 && ep0_status_out ? RX_VALID | TX_VALID : TX_VALID, RX_VALID | TX_VALID);
}

/* The IN data stage of a request, then the host's empty OUT status; with n = 0, the empty IN status alone. */
static void ep0_reply(const void *data, int n, int length)
{
    ep0_data = data;
    ep0_left = n < length ? n : length;
    ep0_status_out = ep0_left > 0;
    ep0_packet();
}

/* Bulk IN from the packet memory's endpoint 1 receive buffer (the echo) or from memory. */
static void bulk_in(const uint8_t *data, int n)
{
    if (data) pma_write(EP1_TX, data, n);
    else for (int i = 0; i < n; i += 2) PMA(EP1_TX + i) = PMA(EP1_RX + i);
    PMA(8 + 2) = n;
    stat(1, TX_VALID, TX_VALID);
    in_busy = 1;
}

static void setup(void)
{
    uint32_t w0 = PMA(EP0_RX), value = PMA(EP0_RX + 2), length = PMA(EP0_RX + 6);
    int type = w0 & 0xFF, request = w0 >> 8;
    if (type == 0x80 && request == 6 && value == 0x100) ep0_reply(device, sizeof device, length);
    else if (type == 0x80 && request == 6 && value == 0x200) ep0_reply(config, sizeof config, length);
    else if (type == 0x80 && request == 6 && value >> 8 == 3 && (value & 0xFF) < 3)
        ep0_reply(&strings[value & 0xFF], strings[value & 0xFF].length, length);
    else if (type == 0 && request == 5) { new_address = value; ep0_reply(0, 0, 0); }
    else if (type == 0 && request == 9)
    {
        ep_init(1, 0x0000);                                     /* bulk */
        in_busy = pending = 0;
        ep0_reply(0, 0, 0);
    }
    else if (type == 0x21 && request == 0x20) { line_coding = 1; stat(0, RX_VALID, RX_VALID); }
    else if (type == 0x21 && request == 0x22)
    {
        if ((value & 1) && !in_busy) bulk_in((const uint8_t *)greeting, sizeof greeting - 1);
        ep0_reply(0, 0, 0);
    }
    else stat(0, RX_VALID | TX_VALID, 0x1010);                  /* STALL both ways */
}

void USB_LP_CAN1_RX0_IRQHandler(void)
{
    uint32_t istr;
    if (USB_ISTR & 0x0400)                                      /* RESET: endpoint 0 and address 0 again */
    {
        USB_ISTR = (uint16_t)~0x0400;
        USB_BTABLE = 0;
        PMA(0) = EP0_TX; PMA(4) = EP0_RX; PMA(6) = 0x8400;      /* 64-byte receive buffers */
        PMA(8) = EP1_TX; PMA(12) = EP1_RX; PMA(14) = 0x8400;
        ep_init(0, 0x0200);                                     /* control */
        USB_DADDR = 0x80;
        new_address = 0;
    }
    while ((istr = USB_ISTR) & 0x8000)                          /* CTR: endpoint and direction in ISTR */
    {
        int ep = istr & 0xF;
        uint32_t r = EPR(ep);
        if (istr & 0x10)
        {
            EPR(ep) = (r & EP_PLAIN) | CTR_TX;                  /* CTR_RX cleared */
            if (ep == 1)
            {
                int n = PMA(12 + 2) & 0x3FF;
                if (in_busy) pending = n;
                else { bulk_in(0, n); stat(1, RX_VALID, RX_VALID); }
            }
            else if (r & EP_SETUP) setup();
            else if (line_coding) { line_coding = 0; ep0_reply(0, 0, 0); }
        }
        else
        {
            EPR(ep) = (r & EP_PLAIN) | CTR_RX;                  /* CTR_TX cleared */
            if (ep == 1)
            {
                in_busy = 0;
                if (pending) { bulk_in(0, pending); pending = 0; stat(1, RX_VALID, RX_VALID); }
            }
            else if (ep0_left > 0) ep0_packet();
            else if (new_address) { USB_DADDR = 0x80 | new_address; new_address = 0; }
        }
    }
}

int main(void)
{
    clock_72mhz();                                              /* USBPRE 0: 72 MHz / 1.5 = 48 MHz */
    RCC_APB1ENR |= 1 << 23;
    USB_CNTR = 1;                                               /* powered up, still in reset */
    USB_CNTR = 0;
    USB_ISTR = 0;
    USB_CNTR = 0x8400;                                          /* CTRM, RESETM */
    NVIC_ISER0 = 1 << 20;
    for (;;) __asm volatile("wfi");
}
