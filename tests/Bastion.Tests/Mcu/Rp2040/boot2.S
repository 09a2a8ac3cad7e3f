/* Second stage boot loader: the boot ROM copies these 256 bytes to SRAM and runs them after checking
   their CRC. They put the flash in XIP read mode through the ROM's flash_enter_cmd_xip, then start
   the vector table that follows them. (The simulated RP2040 checks the CRC and starts that vector
   table itself.) build.sh pads this to 252 bytes and appends the CRC. */
.syntax unified
.cpu cortex-m0plus
.thumb
.text
    movs r0, #0x14
    ldrh r0, [r0]           /* the ROM's function table */
    movs r3, #0x18
    ldrh r3, [r3]           /* rom_table_lookup */
    ldr r1, =('C' | 'X' << 8)
    blx r3
    blx r0                  /* flash_enter_cmd_xip */
    ldr r0, =0x10000100
    ldr r1, =0xE000ED08
    str r0, [r1]            /* VTOR */
    ldmia r0, {r0, r1}
    msr msp, r0
    bx r1
