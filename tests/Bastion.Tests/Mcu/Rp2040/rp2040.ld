/* Flash (XIP) at 0x10000000 with boot2, when linked in, in its first 256 bytes; SRAM at 0x20000000. */
MEMORY
{
    FLASH (rx) : ORIGIN = 0x10000000, LENGTH = 2048k
    RAM (rwx)  : ORIGIN = 0x20000000, LENGTH = 256k
}
ENTRY(reset_handler)
SECTIONS
{
    .boot2 : { KEEP(*(.boot2)) } > FLASH
    .text : { KEEP(*(.vectors)) *(.text*) *(.rodata*) . = ALIGN(4); } > FLASH
    .data : { __data_start = .; *(.data*) . = ALIGN(4); __data_end = .; } > RAM AT > FLASH
    __data_load = LOADADDR(.data);
    .bss (NOLOAD) : { __bss_start = .; *(.bss*) *(COMMON) . = ALIGN(4); __bss_end = .; } > RAM
    __stack_top = ORIGIN(RAM) + LENGTH(RAM);
    /DISCARD/ : { *(.ARM.exidx*) *(.ARM.attributes) *(.comment) }
}
