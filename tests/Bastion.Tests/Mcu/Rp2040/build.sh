#!/bin/sh
# Builds the RP2040 test programs into the Intel HEX files beside them (needs arm-none-eabi-gcc and
# python3). blink carries a boot2 with its CRC, as SDK images do; the others start at 0x10000000.
# rules.S has its own vector table.
set -e
cd "$(dirname "$0")"
CC="arm-none-eabi-gcc -mcpu=cortex-m0plus -mthumb -Os -ffreestanding -nostartfiles -T rp2040.ld"
arm-none-eabi-gcc -mcpu=cortex-m0plus -mthumb -c boot2.S -o /tmp/boot2.o
arm-none-eabi-objcopy -O binary -j .text /tmp/boot2.o /tmp/boot2.bin
python3 - <<'PY'
data = open('/tmp/boot2.bin', 'rb').read().ljust(252, b'\0')
crc = 0xFFFFFFFF
for byte in data:                       # CRC-32/MPEG-2, as the boot ROM checks it
    crc ^= byte << 24
    for _ in range(8):
        crc = ((crc << 1) ^ 0x04C11DB7 if crc & 0x80000000 else crc << 1) & 0xFFFFFFFF
data += crc.to_bytes(4, 'little')
open('/tmp/boot2_padded.S', 'w').write('.section .boot2, "ax"\n.byte ' + ','.join(str(b) for b in data) + '\n')
PY
$CC /tmp/boot2_padded.S crt0.S blink.c -o /tmp/blink.elf
for p in serial rom analog fault usb; do $CC crt0.S $p.c -o /tmp/$p.elf; done
$CC rules.S -o /tmp/rules.elf
for p in blink serial rom analog fault rules usb; do arm-none-eabi-objcopy -O ihex /tmp/$p.elf $p.hex; done
