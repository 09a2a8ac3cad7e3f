#!/bin/sh
# Builds the STM32F103 test firmware beside this script (Debian's gcc-arm-none-eabi); the HEX files are kept,
# so the tests need no cross compiler.
set -e
cd "$(dirname "$0")"
for prog in blink serial fault periph usb; do
    arm-none-eabi-gcc -mcpu=cortex-m3 -mthumb -O2 -ffreestanding -nostdlib -T stm32f103.ld \
        -o "$prog.elf" startup.c "$prog.c" -lgcc
    arm-none-eabi-objcopy -O ihex "$prog.elf" "$prog.hex"
    rm "$prog.elf"
done
arm-none-eabi-gcc -mcpu=cortex-m3 -mthumb -nostdlib -T stm32f103.ld -o thumb2.elf thumb2.S
arm-none-eabi-objcopy -O ihex thumb2.elf thumb2.hex
rm thumb2.elf
